namespace Bribenia.Models;

/// <summary>
/// Locator that survives Revit ElementId changes and schedule reordering:
/// schedule UniqueId + parameter FieldId (the real identity of the column)
/// + element UniqueId (the row).
/// </summary>
public sealed record StableCellReference(
    string ModelKey,
    string ScheduleUniqueId,
    int FieldId,
    string ElementUniqueId,
    string ScheduleName,
    string ColumnName,
    string RowLabel);
