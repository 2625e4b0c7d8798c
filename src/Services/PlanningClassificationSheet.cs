/*
 * Saves and restores the zone and stage classifications of planning entries in a hidden worksheet
 * of a ClosedXML workbook, keyed to each entry's row in the _Planning sheet. Write records only
 * entries that have a zone or stage. Apply reads the sheet back and checks its layout and each
 * row's identity against both the entry list and the _Planning cells. Only then does it assign
 * classifications, restoring the old ones if an assignment throws. ValidateExisting opens a saved
 * file and runs Apply, optionally followed by the constraint sheet's Apply, on freshly parsed
 * entries. Apply reports any read failure as PlanningClassificationFormatException with a short
 * detail.
 */
using System.IO;
using ClosedXML.Excel;
using Bribenia.Models;

namespace Bribenia.Services;

public static class PlanningClassificationSheet
{
    public const string SheetName = "_PlanningClassification";
    /// <summary>
    /// These are the row-2 column titles; Apply requires exactly these texts, in this order, with
    /// column 7 as the last used column.
    /// </summary>
    private static readonly string[] Headers =
    {
        "PlanningSheetRow", "RowId", "StableId", "ZoneId", "ZoneLabel", "StageId", "StageLabel"
    };

    /// <summary>
    /// Replaces the classification sheet with one record per classified entry, or removes it when
    /// no entry is classified. The workbook must already hold a _Planning sheet whose row index+2
    /// carries each classified entry's RowId and StableId.
    /// </summary>
    public static void Write(XLWorkbook workbook, IReadOnlyList<PlanningEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(workbook);
        PlanningClassificationService.ValidateClassifications(entries);
        var records = entries
            .Select((entry, index) => (entry, index))
            .Where(v => v.entry.Zone is not null || v.entry.Stage is not null)
            .ToArray();
        foreach (var (entry, index) in records)
        {
            // Each record is checked against _Planning before the old sheet is deleted, so a
            // mismatch throws and leaves the existing sheet in place.
            ValidateJoin(workbook, entries, index + 2, entry.RowId, entry.StableId);
        }
        if (workbook.Worksheets.Contains(SheetName))
            workbook.Worksheets.Delete(SheetName);
        // With nothing classified the sheet stays deleted, and Apply treats its absence as "no
        // data".
        if (records.Length == 0)
            return;
        var ws = workbook.AddWorksheet(SheetName);
        // Row 1 holds metadata pairs in columns 1 to 4, row 2 holds the headers, and records start
        // on row 3.
        ws.Cell(1, 1).Value = "SchemaVersion";
        ws.Cell(1, 2).Value = 1;
        ws.Cell(1, 3).Value = "RecordCount";
        ws.Cell(1, 4).Value = records.Length;
        for (int col = 0; col < Headers.Length; col++)
            ws.Cell(2, col + 1).Value = Headers[col];
        var row = 3;
        foreach (var (entry, index) in records)
        {
            // Entry index 0 maps to _Planning row 2, the row just below that sheet's header row.
            ws.Cell(row, 1).Value = index + 2;
            ws.Cell(row, 2).Value = entry.RowId;
            ws.Cell(row, 3).Value = entry.StableId;
            // A missing zone or stage is written as an empty id and label, which Pair reads back
            // as null.
            ws.Cell(row, 4).Value = entry.Zone?.Id ?? "";
            ws.Cell(row, 5).Value = entry.Zone?.Label ?? "";
            ws.Cell(row, 6).Value = entry.Stage?.Id ?? "";
            ws.Cell(row, 7).Value = entry.Stage?.Label ?? "";
            row++;
        }
        ws.Hide();
    }

    /// <summary>
    /// Entries without a record end up with no zone or stage, because staging starts from copies
    /// that carry only RowId, StableId and IsSummary.
    /// </summary>
    public static void Apply(XLWorkbook workbook, IReadOnlyList<PlanningEntry> entries)
    {
        if (!workbook.Worksheets.Contains(SheetName)) return;
        try
        {
            var ws = workbook.Worksheet(SheetName);
            if (Text(ws.Cell(1, 1)) != "SchemaVersion" || Integer(ws.Cell(1, 2)) != 1)
                throw Invalid("Unsupported schema version");
            if (Text(ws.Cell(1, 3)) != "RecordCount") throw Invalid("Missing record count");
            var count = Integer(ws.Cell(1, 4));
            // The count must lie between 1 and the number of entries; Write never saves an empty
            // sheet.
            if (count <= 0 || count > entries.Count) throw Invalid("Invalid record count");
            // The last used column must be 7, and row 1 may use no column past 4.
            if (ws.LastColumnUsed(XLCellsUsedOptions.Contents)?.ColumnNumber() != Headers.Length ||
                ws.Row(1).CellsUsed(XLCellsUsedOptions.Contents).Any(c => c.Address.ColumnNumber > 4)) throw Invalid("Unsupported metadata");
            for (int col = 0; col < Headers.Length; col++)
                if (Text(ws.Cell(2, col + 1)) != Headers[col]) throw Invalid("Unexpected header");
            var last = ws.LastRowUsed(XLCellsUsedOptions.Contents)?.RowNumber() ?? 0;
            // Records must fill rows 3 through last without gaps; for example, a count of 3 means
            // the last used row is 5. A blank row in between fails in Integer.
            if (last - 2 != count) throw Invalid("Missing or additional classification records");
            var staged = entries.Select(e => new PlanningEntry
            {
                RowId = e.RowId,
                StableId = e.StableId,
                IsSummary = e.IsSummary
            }).ToArray();
            // Rejects two records that point at the same entry, which would otherwise overwrite
            // each other in staged.
            var seen = new HashSet<int>();
            for (int r = 3; r <= last; r++)
            {
                var row = Integer(ws.Cell(r, 1));
                if (!seen.Add(row)) throw Invalid("Repeated planning row");
                ValidateJoin(workbook, entries, row, Integer(ws.Cell(r, 2)), Text(ws.Cell(r, 3)));
                var zone = Pair(ws.Cell(r, 4), ws.Cell(r, 5));
                var stage = Pair(ws.Cell(r, 6), ws.Cell(r, 7));
                if (zone is null && stage is null) throw Invalid("Empty classification record");
                // ValidateJoin has already confirmed that row - 2 is a valid entry index.
                staged[row - 2].SetClassification(zone, stage);
            }
            // The whole staged set is validated before any real entry is touched.
            PlanningClassificationService.ValidateClassifications(staged);
            // This snapshot is used to restore every entry if an assignment throws partway
            // through.
            var originals = entries.Select(e => (e.Zone, e.Stage)).ToArray();
            try
            {
                for (int i = 0; i < entries.Count; i++)
                    entries[i].SetClassification(staged[i].Zone, staged[i].Stage);
            }
            catch
            {
                // Restores every entry while ignoring restore errors, so the first failure is the
                // one rethrown; the outer catch then wraps it.
                for (int i = 0; i < entries.Count; i++)
                    try { entries[i].SetClassification(originals[i].Zone, originals[i].Stage); }
                    catch { }
                throw;
            }
        }
        catch (PlanningClassificationFormatException)
        {
            // Errors that are already of this format type pass through unchanged; anything else is
            // wrapped below.
            throw;
        }
        catch (Exception ex)
        {
            throw Invalid("Unreadable classification data", ex);
        }
    }

    /// <summary>
    /// Checks a saved file without touching loaded data: the entries come from the file's own
    /// _Planning sheet and are discarded afterwards. A missing file passes, as does a file with no
    /// classification sheet and no constraint sheet to check.
    /// </summary>
    public static void ValidateExisting(string path, bool validateConstraints = true)
    {
        if (!File.Exists(path)) return;
        try
        {
            using var workbook = new XLWorkbook(path);
            if (!workbook.Worksheets.Contains(SheetName)
                && !(validateConstraints && workbook.Worksheets.Contains(PlanningConstraintSheet.SheetName)))
                return;
            // The exception type depends on which side sheet made _Planning necessary.
            if (!workbook.Worksheets.Contains("_Planning"))
            {
                if (workbook.Worksheets.Contains(SheetName))
                    throw Invalid("Missing _Planning");
                throw new PlanningConstraintsFormatException("Missing _Planning");
            }
            var entries = ExportService.ParsePlanningSheet(workbook.Worksheet("_Planning"));
            // Apply returns at once when the classification sheet is absent, so constraint-only
            // files still reach the constraint check.
            Apply(workbook, entries);
            if (validateConstraints)
                PlanningConstraintSheet.Apply(workbook, entries);
        }
        catch (PlanningClassificationFormatException)
        {
            throw;
        }
        catch (PlanningConstraintsFormatException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Failures to open or parse the file are reported as classification errors, even when
            // only the constraint sheet triggered the check.
            throw Invalid("Unreadable existing workbook", ex);
        }
    }

    /// <summary>
    /// Confirms that a record's _Planning row exists and that both the entry list and that row's
    /// cells (RowId in column 1, StableId in column 13) match the record. A null StableId compares
    /// equal to an empty one.
    /// </summary>
    private static void ValidateJoin(XLWorkbook workbook, IReadOnlyList<PlanningEntry> entries,
        int physical, int rowId, string? stableId)
    {
        int index = physical - 2;
        if (!workbook.Worksheets.Contains("_Planning") || index < 0 || index >= entries.Count)
            throw Invalid("Missing planning row");
        var sheet = workbook.Worksheet("_Planning");
        if (entries[index].RowId != rowId ||
            (entries[index].StableId ?? "") != (stableId ?? "") ||
            Integer(sheet.Cell(physical, 1)) != rowId ||
            Text(sheet.Cell(physical, 13)) != (stableId ?? ""))
            throw Invalid("Planning identity mismatch");
    }

    private static PlanningClassification? Pair(IXLCell id, IXLCell label)
    {
        string left = Text(id), right = Text(label);
        // Only two empty cells mean no classification; a lone id or a lone label still yields a
        // value, with the other part empty.
        return left.Length == 0 && right.Length == 0 ? null : new PlanningClassification(left, right);
    }

    /// <summary>
    /// Accepts only a stored whole number within int range: 4 and 4.0 give 4, while 4.5, blanks,
    /// formulas and error cells throw.
    /// </summary>
    private static int Integer(IXLCell cell)
    {
        if (cell.HasFormula || cell.IsEmpty() || cell.DataType == XLDataType.Error ||
            !cell.TryGetValue<double>(out var value) || !double.IsFinite(value) ||
            value != Math.Truncate(value) || value < int.MinValue || value > int.MaxValue)
            throw Invalid("Invalid integer");
        return (int)value;
    }

    private static string Text(IXLCell cell)
    {
        // Formulas and error cells throw, and an empty cell gives an empty string, which callers
        // treat as absent.
        if (cell.HasFormula || cell.DataType == XLDataType.Error)
            throw Invalid("Invalid text");
        return cell.GetString();
    }

    private static PlanningClassificationFormatException Invalid(string detail, Exception? inner = null)
        => new(detail, inner);
}
