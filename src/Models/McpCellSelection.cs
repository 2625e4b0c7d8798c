/*
 * Carries one chosen schedule cell: where it sits, its row key, the table hash and its numeric
 * value.
 */
namespace Bribenia.Models;

public sealed record McpCellSelection(
    string ModelKey,
    string ScheduleUniqueId,
    string ScheduleName,
    int FieldId,
    string ColumnName,
    int RowIndex,
    string RowKey,
    string TableHash,
    double Value);
