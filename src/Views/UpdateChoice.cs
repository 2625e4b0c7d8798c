namespace Bribenia.Views;

/// <summary>
/// Three update choices; Later, being first, is the enum's zero default.
/// </summary>
public enum UpdateChoice
{
    Later,
    UpdateNow,
    Skip,
}
