namespace Bribenia.Views;

/// <summary>
/// Four recovery choices; Open, being first, is the enum's zero default.
/// </summary>
public enum RecoveryChoice
{
    Open,
    IgnoreAll,
    DeleteAll,
    Dismiss,
}
