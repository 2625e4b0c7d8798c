/*
 * Persists each planning entry's date constraint, constraint date and deadline in a hidden
 * _PlanningConstraints worksheet, keyed by its _Planning row number plus its RowId and StableId.
 * Write saves records only for entries that differ from the Automatic, undated default. Apply
 * checks layout, record count, identity and the date rules for every row before assigning
 * anything, and it also requires a record for each entry with manual dates. Dates are stored as
 * yyyy-MM-dd text in the invariant culture, and the constraint type as its integer value. Entries
 * without a record keep their current values.
 */
using System.Globalization;
using System.IO;
using ClosedXML.Excel;
using Bribenia.Models;

namespace Bribenia.Services;

public static class PlanningConstraintSheet
{
    public const string SheetName = "_PlanningConstraints";
    /// <summary>
    /// These are the row-2 titles; Apply demands exactly these six, with column 6 as the last used
    /// column.
    /// </summary>
    private static readonly string[] Headers =
        { "PlanningSheetRow", "RowId", "StableId", "DateConstraint", "ConstraintDate", "DeadlineDate" };

    /// <summary>
    /// Drops any old sheet first, then adds one only when some entry has a non-Automatic type, a
    /// constraint date or a deadline. Each record points at _Planning row index+2.
    /// </summary>
    public static void Write(XLWorkbook workbook, IReadOnlyList<PlanningEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(workbook);
        ArgumentNullException.ThrowIfNull(entries);
        if (workbook.Worksheets.Contains(SheetName))
            workbook.Worksheets.Delete(SheetName);

        var records = entries
            .Select((entry, index) => (entry, index))
            .Where(x => x.entry.DateConstraint != PlanningDateConstraint.Automatic
                || x.entry.ConstraintDate.HasValue
                || x.entry.DeadlineDate.HasValue)
            .ToList();
        if (records.Count == 0) return;

        var ws = workbook.AddWorksheet(SheetName);
        ws.Cell(1, 1).Value = "SchemaVersion";
        ws.Cell(1, 2).Value = 1;
        ws.Cell(1, 3).Value = "RecordCount";
        ws.Cell(1, 4).Value = records.Count;
        for (int col = 0; col < Headers.Length; col++)
            ws.Cell(2, col + 1).Value = Headers[col];

        var row = 3;
        foreach (var (entry, index) in records)
        {
            // The type must be defined, and a date must be present exactly when the type is not
            // Automatic; a violation throws.
            ValidateDates(entry.DateConstraint, entry.ConstraintDate);
            ws.Cell(row, 1).Value = index + 2;
            ws.Cell(row, 2).Value = entry.RowId;
            ws.Cell(row, 3).Value = entry.StableId ?? "";
            // The type is stored as the enum's integer; Apply casts it back and rejects undefined
            // values.
            ws.Cell(row, 4).Value = (int)entry.DateConstraint;
            ws.Cell(row, 5).Value = FormatDate(entry.ConstraintDate);
            ws.Cell(row, 6).Value = FormatDate(entry.DeadlineDate);
            row++;
        }
        ws.Hide();
    }

    /// <summary>
    /// Entries change only after every record passes, through SetDateConstraint and DeadlineDate;
    /// entries with no record keep whatever they had.
    /// </summary>
    public static void Apply(XLWorkbook workbook, IReadOnlyList<PlanningEntry> entries)
    {
        if (!workbook.Worksheets.Contains(SheetName)) return;
        try
        {
            if (!workbook.Worksheets.Contains("_Planning"))
                throw Invalid("Missing _Planning");
            var ws = workbook.Worksheet(SheetName);
            if (Text(ws.Cell(1, 1)) != "SchemaVersion" || Integer(ws.Cell(1, 2)) != 1)
                throw Invalid("Unsupported schema version");
            // Content beyond column 6, or a layout narrower than six columns, is rejected.
            if (ws.LastColumnUsed(XLCellsUsedOptions.Contents)?.ColumnNumber() != Headers.Length)
                throw Invalid("Unsupported columns");
            if (Text(ws.Cell(1, 3)) != "RecordCount")
                throw Invalid("Missing record count");
            var count = Integer(ws.Cell(1, 4));
            if (count <= 0 || count > entries.Count)
                throw Invalid("Invalid record count");
            // Row 1 may carry only the two metadata pairs in columns 1 to 4.
            if (ws.Row(1).CellsUsed(XLCellsUsedOptions.Contents).Any(c => c.Address.ColumnNumber > 4))
                throw Invalid("Unsupported version metadata");
            for (int i = 0; i < Headers.Length; i++)
                if (Text(ws.Cell(2, i + 1)) != Headers[i])
                    throw Invalid("Unexpected header");

            var last = ws.LastRowUsed(XLCellsUsedOptions.Contents)?.RowNumber() ?? 0;
            // Records must run without gaps from row 3; for example, a count of 2 requires the
            // last used row to be 4.
            if (last - 2 != count)
                throw Invalid("Missing or additional constraint records");
            var rows = new HashSet<int>();
            var parsed = new List<Row>();
            for (int rowNumber = 3; rowNumber <= last; rowNumber++)
            {
                int sheetRow = Integer(ws.Cell(rowNumber, 1));
                int entryIndex = sheetRow - 2;
                // The entry index is the _Planning row minus 2; rows out of range and repeated
                // rows are both rejected.
                if (entryIndex < 0 || entryIndex >= entries.Count || !rows.Add(sheetRow))
                    throw Invalid("Missing or repeated planning row");
                var entry = entries[entryIndex];
                // Identity is checked only against the in-memory entries, comparing StableId
                // ordinally with null treated as empty.
                if (Integer(ws.Cell(rowNumber, 2)) != entry.RowId ||
                    !string.Equals(Text(ws.Cell(rowNumber, 3)), entry.StableId ?? "", StringComparison.Ordinal))
                    throw Invalid("Planning identity mismatch");
                var type = (PlanningDateConstraint)Integer(ws.Cell(rowNumber, 4));
                var date = Date(ws.Cell(rowNumber, 5));
                var deadline = Date(ws.Cell(rowNumber, 6));
                ValidateDates(type, date);
                // An Automatic record with no deadline carries no information, and Write never
                // produces one.
                if (type == PlanningDateConstraint.Automatic && deadline is null)
                    throw Invalid("Empty constraint record");
                parsed.Add(new Row(entry, type, date, deadline));
            }

            // Each entry with manual dates needs a record; for example, such an entry at index 0
            // requires a record for row 2.
            for (int i = 0; i < entries.Count; i++)
                if (entries[i].IsManualDates && !rows.Contains(i + 2))
                    throw Invalid("Fixed start is missing its constraint record");
            // Assignment uses the buffered Row values, after the whole sheet has passed.
            foreach (var p in parsed)
            {
                p.Target.SetDateConstraint(p.Type, p.Date);
                p.Target.DeadlineDate = p.Deadline;
            }
        }
        catch (PlanningConstraintsFormatException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw Invalid("Unreadable constraint data", ex);
        }
    }

    /// <summary>
    /// Checks a saved file by parsing its _Planning sheet into throwaway entries and applying the
    /// constraint sheet to them. A missing file or a missing constraint sheet passes.
    /// </summary>
    public static void ValidateExisting(string path)
    {
        if (!File.Exists(path)) return;
        try
        {
            using var workbook = new XLWorkbook(path);
            if (!workbook.Worksheets.Contains(SheetName)) return;
            if (!workbook.Worksheets.Contains("_Planning"))
                throw Invalid("Missing _Planning");
            var entries = ExportService.ParsePlanningSheet(workbook.Worksheet("_Planning"));
            Apply(workbook, entries);
        }
        catch (PlanningConstraintsFormatException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw Invalid("Unreadable existing workbook", ex);
        }
    }

    private static void ValidateDates(PlanningDateConstraint type, DateTime? date)
    {
        if (!Enum.IsDefined(type)) throw Invalid("Unknown constraint type");
        // Automatic must have no date and every other type must have one: Automatic with a date
        // throws, and so does any other type without a date.
        if ((type == PlanningDateConstraint.Automatic) == date.HasValue)
            throw Invalid("Constraint date does not match type");
    }

    /// <summary>
    /// Accepts only whole numbers within int range: 2.0 gives 2, while 2.5, blanks, formulas and
    /// non-numeric cells throw.
    /// </summary>
    private static int Integer(IXLCell cell)
    {
        if (cell.HasFormula || cell.IsEmpty() ||
            !cell.TryGetValue<double>(out var value) || !double.IsFinite(value) ||
            value != Math.Truncate(value) || value < int.MinValue || value > int.MaxValue)
            throw Invalid("Invalid integer");
        return (int)value;
    }

    private static string Text(IXLCell cell)
    {
        if (cell.HasFormula || cell.DataType == XLDataType.Error)
            throw Invalid("Invalid text");
        return cell.GetString();
    }

    /// <summary>
    /// Empty text means no date; anything else must match yyyy-MM-dd exactly, so other separators
    /// or a time part throw.
    /// </summary>
    private static DateTime? Date(IXLCell cell)
    {
        string text = Text(cell);
        if (text.Length == 0) return null;
        if (!DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var date)) throw Invalid("Invalid date");
        return date.Date;
    }

    private static string FormatDate(DateTime? value) => value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
    private static PlanningConstraintsFormatException Invalid(string detail, Exception? inner = null)
        => new(detail, inner);

    /// <summary>
    /// Buffers one parsed record so that entries are modified only after all rows are checked.
    /// </summary>
    private sealed record Row(
        PlanningEntry Target,
        PlanningDateConstraint Type,
        DateTime? Date,
        DateTime? Deadline);
}
