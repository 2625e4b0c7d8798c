namespace Bribenia.Helpers;

/// <summary>Status do elemento no cronograma 4D.</summary>
public enum ElementStatus4D
{
    /// <summary>
    /// Zero, so a default or unset status reads as NotStarted.
    /// </summary>
    NotStarted = 0,
    InProgress = 1,
    Completed  = 2,
    Overdue    = 3,
}
