namespace Bribenia.Services;

/// <summary>
/// Lists reasons reading a stable cell value can fail; None is member zero, so a defaulted value
/// reports no failure.
/// </summary>
public enum StableCellValueFailure
{
    None,
    InvalidReference,
    MissingBody,
    MissingDataCells,
    IncompleteRead,
    MissingFieldIdentity,
    MissingColumn,
    AmbiguousColumn,
    MissingElement,
    AmbiguousElement,
    InvalidValue,
    ModelMismatch,
    MissingSchedule,
    ScheduleNotItemized,
    MaterialTakeoff
}
