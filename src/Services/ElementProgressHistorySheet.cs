/*
 * Saves each budget item's element-progress history into a hidden worksheet and restores it,
 * guarding the data with a per-item record count and a SHA-256 digest on the _ElementProgress
 * index sheet. Items are addressed by positional paths built from the chapter tree. The same
 * Digest of model key, measured-on text and records is computed both when writing and when reading
 * back. Write needs the _ElementProgress sheet to exist and adds or reuses that sheet's row for
 * each item. Restore parses and checks everything before assigning anything, and reports a
 * malformed workbook as an IOException.
 */
using System.Text.Json;
using ClosedXML.Excel;
using Bribenia.Models;

namespace Bribenia.Services;

internal static class ElementProgressHistorySheet
{
    private const string Sheet = "_ElementProgressHistory";

    /// <summary>
    /// One exception for every rejected input, carrying the localized history-invalid message.
    /// </summary>
    private static IOException Invalid()
        => new(Bribenia.Helpers.L10n.Get("L_Pertenencia_HistoryInvalid"));

    /// <summary>
    /// Keys are positional: for chapters [A with items x, y and subchapter B holding z], x gets
    /// "c0.i0", y gets "c0.i1" and z gets "c0.s0.i0". Reordering chapters or items therefore
    /// changes the keys that link the two sheets.
    /// </summary>
    private static Dictionary<string, BudgetItem> Items(IEnumerable<BudgetChapter> chapters)
    {
        var result = new Dictionary<string, BudgetItem>(StringComparer.Ordinal);
        void Visit(BudgetChapter chapter, string path)
        {
            for (var i = 0; i < chapter.Items.Count; i++)
                result.Add(path + ".i" + i, chapter.Items[i]);
            for (var i = 0; i < chapter.SubChapters.Count; i++)
                Visit(chapter.SubChapters[i], path + ".s" + i);
        }
        var c = 0;
        foreach (var chapter in chapters)
            Visit(chapter, "c" + c++);
        return result;
    }

    /// <summary>
    /// Hex SHA-256 of the JSON of an anonymous object. Both sides must pass the records in the same
    /// order and with the same values, because any difference changes the hash.
    /// </summary>
    private static string Digest(
        string model,
        string measured,
        List<ElementProgressRecord> records)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
                new { ModelKey = model, MeasuredOn = measured, Records = records }))));

    /// <summary>
    /// Rejects null records, blank keys or keys longer than 30000 characters, progress that is
    /// non-finite or outside 0..100, and a repeated (ModelKey, UniqueId) pair within one item's
    /// history.
    /// </summary>
    private static void Validate(List<ElementProgressRecord> records)
    {
        var keys = new HashSet<(string Model, string Unique)>();
        foreach (var record in records)
        {
            if (record == null ||
                string.IsNullOrWhiteSpace(record.ModelKey) ||
                string.IsNullOrWhiteSpace(record.UniqueId) ||
                record.ModelKey.Length > 30000 ||
                record.UniqueId.Length > 30000 ||
                !double.IsFinite(record.ProgressPercent) ||
                record.ProgressPercent is < 0 or > 100 ||
                !keys.Add((record.ModelKey, record.UniqueId)))
                throw Invalid();
        }
    }

    public static void Write(
        XLWorkbook workbook,
        IEnumerable<BudgetChapter> chapters)
    {
        // The history sheet is rebuilt from scratch on each write, so records of items no longer
        // present disappear.
        if (workbook.Worksheets.Contains(Sheet))
            workbook.Worksheet(Sheet).Delete();
        var records = workbook.Worksheets.Add(Sheet);
        string[] headers = ["ItemPath", "ModelKey", "UniqueId", "ProgressPercent"];
        for (var i = 0; i < headers.Length; i++)
            records.Cell(1, i + 1).Value = headers[i];
        // Columns 6 to 8 of the index sheet hold count, digest and measured-on; column 4 holds the
        // item path and column 5 the model key, all of which RestoreCore reads back.
        var index = workbook.Worksheet("_ElementProgress");
        index.Cell(1, 6).Value = "HistoryRecords";
        index.Cell(1, 7).Value = "HistorySha256";
        index.Cell(1, 8).Value = "MeasuredOn";
        var row = 2;
        foreach (var (path, item) in Items(chapters))
        {
            var history = item.ElementProgressHistory;
            var measured = item.ElementProgressMedidoSobre ?? "";
            var model = item.ElementProgressModelKey ?? "";
            // An item with neither history nor a measured-on value gets no index values and no
            // records.
            if (history.Count == 0 && measured.Length == 0)
                continue;
            Validate(history);
            if (measured.Length > 30000 ||
                model.Length > 30000)
                throw Invalid();
            var destino = 0;
            // An existing index row for the path is reused; otherwise a new row is appended after
            // the last used one.
            var ultima = index.LastRowUsed()?.RowNumber() ?? 1;
            for (var scan = 2; scan <= ultima; scan++)
                if (index.Cell(scan, 4).GetString() == path)
                {
                    destino = scan;
                    break;
                }
            if (destino == 0)
            {
                destino = ultima + 1;
                index.Cell(destino, 1).Value = item.Code;
                index.Cell(destino, 4).Value = path;
                index.Cell(destino, 5).Value = item.ElementProgressModelKey;
            }
            // These cells receive the same model and measured strings passed to Digest, so
            // RestoreCore can recompute the digest from the cells alone.
            index.Cell(destino, 5).Value = model;
            index.Cell(destino, 6).Value = history.Count;
            index.Cell(destino, 7).Value = Digest(model, measured, history);
            index.Cell(destino, 8).Value = measured;
            foreach (var record in history)
            {
                records.Cell(row, 1).Value = path;
                records.Cell(row, 2).Value = record.ModelKey;
                records.Cell(row, 3).Value = record.UniqueId;
                // Round-trip format in the invariant culture, so parsing in RestoreCore gives back
                // the same double and therefore the same digest.
                records.Cell(row, 4).Value = record.ProgressPercent.ToString("R",
                    System.Globalization.CultureInfo.InvariantCulture);
                row++;
            }
        }
        records.Hide();
    }

    public static void Restore(
        XLWorkbook workbook,
        IEnumerable<BudgetChapter> chapters)
    {
        // Every failure that is not already an IOException, including ClosedXML or parse errors,
        // is rewrapped as an IOException with the same message and kept as the inner exception.
        try { RestoreCore(workbook, chapters); }
        catch (IOException) { throw; }
        catch (Exception e)
        { throw new IOException(Bribenia.Helpers.L10n.Get("L_Pertenencia_HistoryInvalid"), e); }
    }

    private static string Text(IXLWorksheet ws, int row, int col)
    {
        var cell = ws.Cell(row, col);
        // Formula and error cells are refused, so only literal stored values are read.
        if (cell.HasFormula || cell.DataType == XLDataType.Error)
            throw Invalid();
        return cell.GetString();
    }

    private static void RestoreCore(
        XLWorkbook workbook,
        IEnumerable<BudgetChapter> chapters)
    {
        var parsed = new Dictionary<string, List<ElementProgressRecord>>(StringComparer.Ordinal);
        if (workbook.Worksheets.Contains(Sheet))
        {
            var records = workbook.Worksheet(Sheet);
            string[] headers = ["ItemPath", "ModelKey", "UniqueId", "ProgressPercent"];
            for (var i = 0; i < headers.Length; i++)
                if (Text(records, 1, i + 1) != headers[i])
                    throw Invalid();
            // Rows are grouped by path in sheet order, and that order becomes the record order
            // that Digest sees later.
            for (var row = 2; row <= (records.LastRowUsed()?.RowNumber() ?? 1); row++)
            {
                var path = Text(records, row, 1);
                if (!double.TryParse(Text(records, row, 4),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var progress))
                    throw Invalid();
                if (!parsed.TryGetValue(path, out var stored))
                    parsed[path] = stored = [];
                stored.Add(new ElementProgressRecord
                {
                    ModelKey = Text(records, row, 2),
                    UniqueId = Text(records, row, 3),
                    ProgressPercent = progress
                });
            }
        }
        // Without an index sheet there is no count or digest to check history rows against, so any
        // parsed row makes the workbook invalid.
        if (!workbook.Worksheets.Contains("_ElementProgress"))
        {
            if (parsed.Count > 0)
                throw Invalid();
            return;
        }
        var index = workbook.Worksheet("_ElementProgress");
        var colHistory = 0;
        var colDigest = 0;
        var colMeasured = 0;
        // Each of the three header names may appear at most once, because a duplicate would make
        // the column choice ambiguous.
        for (var col = 1; col <= (index.LastColumnUsed()?.ColumnNumber() ?? 0); col++)
        {
            var name = Text(index, 1, col);
            if (name == "HistoryRecords")
            {
                if (colHistory != 0)
                    throw Invalid();
                colHistory = col;
            }
            if (name == "HistorySha256")
            {
                if (colDigest != 0)
                    throw Invalid();
                colDigest = col;
            }
            if (name == "MeasuredOn")
            {
                if (colMeasured != 0)
                    throw Invalid();
                colMeasured = col;
            }
        }
        // No history headers means no history was written, which is accepted only if the history
        // sheet had no rows; finding some headers but not all is rejected.
        var haveAny = colHistory != 0 || colDigest != 0 || colMeasured != 0;
        if (!haveAny)
        {
            if (parsed.Count > 0)
                throw Invalid();
            return;
        }
        if (colHistory == 0 || colDigest == 0 || colMeasured == 0)
            throw Invalid();

        var items = Items(chapters);
        var seenPaths = new HashSet<string>(StringComparer.Ordinal);
        var assignments = new List<(BudgetItem Item, List<ElementProgressRecord> History, string Model, string Measured)>();
        for (var row = 2; row <= (index.LastRowUsed()?.RowNumber() ?? 1); row++)
        {
            var countText = Text(index, row, colHistory);
            var digest = Text(index, row, colDigest);
            var measured = Text(index, row, colMeasured);
            // Index rows with all three history cells empty belong to items without history and
            // are skipped.
            if (countText == "" && digest == "" && measured == "")
                continue;
            var path = Text(index, row, 4);
            var pointerModel = Text(index, row, 5);
            // A row is rejected if its path repeats, matches no current item, the history sheet is
            // missing, or the count is not a plain unsigned integer (NumberStyles.None allows no
            // sign, spaces or separators).
            if (!seenPaths.Add(path) ||
                !items.TryGetValue(path, out var item) ||
                !workbook.Worksheets.Contains(Sheet) ||
                !int.TryParse(countText, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var expectedCount) ||
                expectedCount < 0)
                throw Invalid();
            // Removing the path's records marks them as consumed; a count of 0 with no rows gives
            // an empty history.
            var history = parsed.Remove(path, out var rows)
                ? rows
                : [];
            Validate(history);
            // For example, a count of 3 with only 2 parsed rows fails, as does any edited cell
            // that changes the recomputed digest.
            if (history.Count != expectedCount ||
                !string.Equals(Digest(pointerModel, measured, history), digest,
                    StringComparison.Ordinal))
                throw Invalid();
            assignments.Add((item, history, pointerModel, measured));
        }
        // Leftover records whose path had no index row are rejected.
        if (parsed.Count > 0)
            throw Invalid();
        // Items are assigned only after every row has passed, so a rejected workbook leaves no
        // item half restored.
        foreach (var assignment in assignments)
        {
            assignment.Item.ElementProgressModelKey = assignment.Model;
            assignment.Item.ElementProgressHistory = assignment.History;
            assignment.Item.ElementProgressMedidoSobre = assignment.Measured;
        }
    }
}
