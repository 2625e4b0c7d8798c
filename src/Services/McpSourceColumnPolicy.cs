using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Bribenia.Services;

/// <summary>
/// Checks that a stable field identity and a column name point at the same
/// column of a schedule table.
/// </summary>
public static class McpSourceColumnPolicy
{
    public static bool Matches(
        int? fieldId,
        string? columnName,
        DataTable? table,
        IReadOnlyList<int>? fieldIds)
    {
        // With no field identity, there is nothing to check and the match passes.
        if (fieldId == null) return true;
        // Columns and ids must pair one to one by ordinal with no repeated id. A column name that
        // appears twice never matches.
        if (fieldId.Value < 0 || string.IsNullOrWhiteSpace(columnName)
            || table == null || fieldIds == null
            || table.Columns.Count != fieldIds.Count
            || fieldIds.Distinct().Count() != fieldIds.Count)
            return false;

        var matches = table.Columns.Cast<DataColumn>()
            .Where(column => string.Equals(column.ColumnName, columnName, System.StringComparison.Ordinal))
            .ToList();
        return matches.Count == 1 && fieldIds[matches[0].Ordinal] == fieldId.Value;
    }
}
