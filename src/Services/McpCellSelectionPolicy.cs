/*
 * Decides whether a cell chosen earlier still points at the same value in a schedule table.
 * Fingerprint hashes the field ids, column names and every cell's text. TryResolve requires the
 * same model, schedule, an in-range row and an identical fingerprint. It then locates the column
 * by field id and compares its name and parsed value. TryResolveLegacy instead matches a row by
 * its built row key and a column by name.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using Bribenia.Helpers;
using Bribenia.Models;

namespace Bribenia.Services;

public static class McpCellSelectionPolicy
{
    public static string Fingerprint(DataTable table, IReadOnlyList<int> fields)
    {
        // Null cells become "", so a null cell and an empty one hash alike. The result is
        // uppercase hex of SHA-256.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            fields,
            columns = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray(),
            rows = table.Rows.Cast<DataRow>().Select(r => r.ItemArray.Select(v => v?.ToString() ?? "").ToArray()).ToArray()
        });
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    public static bool TryResolve(McpCellSelection selection, string modelKey, string scheduleUid, DataTable table, IReadOnlyList<int> fields, out int column, out string error)
    {
        // Preset so that every early false reports stale_cell.
        column = -1; error = "stale_cell";
        if (string.IsNullOrWhiteSpace(modelKey) || selection.ModelKey != modelKey || selection.ScheduleUniqueId != scheduleUid ||
            fields.Count != table.Columns.Count || selection.RowIndex < 0 || selection.RowIndex >= table.Rows.Count ||
            selection.TableHash != Fingerprint(table, fields))
            return false;
        // The field id must occur exactly once; a duplicate or absent id fails.
        var columns = fields.Select((id, index) => (Id: id, Index: index)).Where(x => x.Id == selection.FieldId).ToList();
        if (columns.Count != 1) return false;
        column = columns[0].Index;
        if (table.Columns[column].ColumnName != selection.ColumnName ||
            !TableRefHelper.TryParseLiveCellValue(table.Rows[selection.RowIndex][column]?.ToString(), out var value) || value != selection.Value)
            return false;
        error = ""; return true;
    }

    public static bool TryResolveLegacy(DataTable table, string rowKey, string columnName, out int rowIndex, out int columnIndex, out string error)
    {
        rowIndex = columnIndex = -1; error = "not_found";
        if (string.IsNullOrWhiteSpace(rowKey)) return false;
        // Trimmed, case-insensitive key match: zero matches leave not_found, and more than one
        // gives ambiguous.
        var matches = table.Rows.Cast<DataRow>().Select((r, i) => (Row: r, Index: i)).Where(x => string.Equals(LinkingHelper.BuildRowKey(x.Row).Trim(), rowKey.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        if (matches.Count != 1) { if (matches.Count > 1) error = "ambiguous"; return false; }
        // Once the row is found, later failures report no_qty_column instead.
        rowIndex = matches[0].Index; error = "no_qty_column";
        if (string.IsNullOrWhiteSpace(columnName) || !table.Columns.Contains(columnName)) return false;
        columnIndex = table.Columns[columnName].Ordinal;
        if (!TableRefHelper.TryParseLiveCellValue(table.Rows[rowIndex][columnIndex]?.ToString(), out _)) return false;
        error = ""; return true;
    }
}
