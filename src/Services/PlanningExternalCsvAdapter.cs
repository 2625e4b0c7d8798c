/*
 * Turns raw CSV bytes into a table of rows with external IDs, then compares such a table with a
 * planning snapshot to build a reviewable import preview. Parse decodes the bytes, splits records
 * with the lazy ReadRecords state machine, and enforces size, shape and ID uniqueness, throwing
 * PlanningExchangeException with one blocking diagnostic. Preview collects diagnostics instead of
 * throwing. It checks options, calendar consent and a one-to-one mapping from source IDs to
 * non-summary tasks. It then turns mapped editable columns into field changes and patches, lists
 * protected and unmapped columns as non-applied differences, and applies the patches to report
 * recalculated dates.
 */
namespace Bribenia.Services;

using System.Globalization;
using System.Text;
using System.Text.Json;
using Bribenia.Models;

public static partial class PlanningExternalCsvAdapter
{
    /// <summary>
    /// Checked against the raw byte count before decoding: 32 × 1024 × 1024 = 33,554,432 bytes.
    /// </summary>
    public const int MaxFileBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Counts data records only; the header is not included, so a file can hold up to 100,001
    /// records.
    /// </summary>
    public const int MaxRows = 100_000;
    /// <summary>
    /// Enforced per record by ReadRecords' Commit, which refuses a 65th field.
    /// </summary>
    public const int MaxColumns = 64;
    /// <summary>
    /// Counted in UTF-16 chars of the unescaped cell text, so a doubled quote inside a quoted field
    /// counts as one.
    /// </summary>
    public const int MaxCellCharacters = 32_767;

    /// <summary>
    /// The first record is the header, and each later record becomes a row. Every failure throws
    /// PlanningExchangeException carrying one blocking diagnostic, located by record and, where
    /// known, by column.
    /// </summary>
    public static PlanningExternalCsvTable Parse(byte[] content, PlanningExternalCsvSourceOptions options)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(options);
        // Validation and all later reads use the result of Copy(), not the caller's instance.
        options = options.Copy();
        ValidateOptions(options);
        if (content.Length > MaxFileBytes)
        {
            throw Invalid("Document", "CSV file size limit exceeded.", PlanningExchangeDiagnosticKind.LimitExceeded);
        }

        string text;
        try
        {
            // Only the exact name "utf-8" selects strict UTF-8, and any other value selects code
            // page 1252. Both decoders throw instead of substituting characters, and the catch
            // turns that into an InvalidFormat diagnostic.
            text = (options.EncodingName == "utf-8" ? new UTF8Encoding(false, true) : CodePagesEncodingProvider.Instance.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback))!.GetString(content);
        }
        catch (DecoderFallbackException)
        {
            throw Invalid("Document", "The file does not use the selected encoding.", PlanningExchangeDiagnosticKind.InvalidFormat);
        }
        // GetString keeps a UTF-8 byte-order mark as U+FEFF; dropping it keeps it out of the first
        // header name.
        if (text.StartsWith('\uFEFF')) { text = text[1..]; }
        // ReadRecords is an iterator, so its limit and quoting errors are thrown from the MoveNext
        // calls below. Only the first character of Delimiter is used.
        using var enumerator = ReadRecords(text, options.Delimiter[0]).GetEnumerator();
        // Empty text yields no record at all and is reported as a missing header.
        if (!enumerator.MoveNext()) { throw Invalid("Headers", "A CSV header record is required.", PlanningExchangeDiagnosticKind.MissingValue); }
        var headers = enumerator.Current;
        // Selected column indexes must lie inside the header, and every row must match the header
        // width, so later Cell lookups stay in range.
        ValidateColumns(options, headers.Length);
        var rows = new List<PlanningExternalCsvRow>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        while (enumerator.MoveNext())
        {
            // Record numbers are 1-based with the header as record 1, so the first data row is
            // record 2, matching ReadRecords' own counter.
            var record = rows.Count + 2;
            // Checked before adding, so the 100,001st data row fails.
            if (rows.Count >= MaxRows) { throw Invalid($"Rows[{record}]", "CSV row limit exceeded.", PlanningExchangeDiagnosticKind.LimitExceeded); }
            var cells = enumerator.Current;
            // A blank line between records reads as one empty field, so it fails here unless the
            // header has a single column.
            if (cells.Length != headers.Length) { throw Invalid($"Rows[{record}]", "The number of fields differs from the header.", PlanningExchangeDiagnosticKind.InvalidFormat); }
            // Without a SourceId column, the third data row gets "row:3". With one, the cell is
            // trimmed before the blank and duplicate checks.
            string sourceId = options.Columns.ContainsKey("SourceId") ? Cell(cells, options, "SourceId").Trim() : $"row:{rows.Count + 1}";
            if (string.IsNullOrWhiteSpace(sourceId)) { throw Invalid(Location(record, options, "SourceId"), "An explicitly selected external ID cannot be blank.", PlanningExchangeDiagnosticKind.MissingStableId); }
            // Comparison is ordinal, so "A1" and "a1" are different IDs.
            if (!seen.Add(sourceId)) { throw Invalid(Location(record, options, "SourceId"), "External IDs must be unique within the file.", PlanningExchangeDiagnosticKind.DuplicateStableId); }
            // Name and DisplayCode are stored untrimmed, or as "" when their column is not
            // selected.
            rows.Add(new PlanningExternalCsvRow(sourceId, Cell(cells, options, "Name"), Cell(cells, options, "DisplayCode"), cells, record));
        }
        return new PlanningExternalCsvTable(headers, rows);
    }

    /// <summary>
    /// A character-by-character state machine. quoted means inside a quoted field, afterQuote means
    /// a closing quote was just read, and any means the current record has at least one character.
    /// Each record is yielded as a copy of fields, which is then cleared and reused.
    /// </summary>
    private static IEnumerable<string[]> ReadRecords(string text, char delimiter)
    {
        var fields = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false, afterQuote = false, any = false;
        // record gives the logical record number used in locations; a line break inside quotes
        // does not advance it.
        int record = 1, position = 0;
        void Commit()
        {
            // Checked before adding, so 64 fields is the most a record can hold.
            if (fields.Count >= MaxColumns) { throw Invalid($"Rows[{record}]", "CSV column limit exceeded.", PlanningExchangeDiagnosticKind.LimitExceeded); }
            fields.Add(cell.ToString()); cell.Clear();
        }

        while (position < text.Length)
        {
            var value = text[position]; any = true;
            if (quoted)
            {
                // Inside quotes, a doubled quote is one literal quote and a single quote ends the
                // field. Delimiters and line breaks are kept as text here.
                if (value == '"')
                {
                    if (position + 1 < text.Length && text[position + 1] == '"') { Append('"'); position++; }
                    else { quoted = false; afterQuote = true; }
                }
                else { Append(value); }
            }
            else if (value == delimiter) { Commit(); afterQuote = false; }
            else if (value is '\n' or '\r')
            {
                // LF, CR and CRLF each end a record; for CRLF the LF is skipped so it does not
                // yield an extra empty record.
                Commit(); yield return [.. fields]; fields.Clear();
                if (value == '\r' && position + 1 < text.Length && text[position + 1] == '\n') { position++; }
                // Clearing any means a final line break does not produce a trailing empty record
                // at the end of the text.
                afterQuote = false; any = false; record++;
            }
            else if (value == '"' && cell.Length == 0 && !afterQuote) { quoted = true; }
            else if (value == '"' || afterQuote) { throw Invalid($"Rows[{record}].Columns[{fields.Count + 1}]", "Invalid quoting in CSV record.", PlanningExchangeDiagnosticKind.InvalidFormat); }
            else { Append(value); }
            position++;
        }
        if (quoted) { throw Invalid($"Rows[{record}].Columns[{fields.Count + 1}]", "Unterminated quoted CSV field.", PlanningExchangeDiagnosticKind.InvalidFormat); }
        // Text without a final line break still yields its last record; text that ended right
        // after a line break yields nothing more.
        if (any) { Commit(); yield return [.. fields]; }
        void Append(char value)
        {
            // Checked before appending, so no cell grows past MaxCellCharacters.
            if (cell.Length >= MaxCellCharacters) { throw Invalid($"Rows[{record}].Columns[{fields.Count + 1}]", "CSV cell limit exceeded.", PlanningExchangeDiagnosticKind.LimitExceeded); }
            cell.Append(value);
        }
    }

    /// <summary>
    /// Content errors come back as diagnostics on the returned preview rather than as exceptions.
    /// Work stops at three checkpoints when any diagnostic is blocking: after the mapping checks,
    /// after the rows, and after patch application. The revision computed from current goes into
    /// every result.
    /// </summary>
    public static PlanningImportPreview Preview(
        PlanningExternalCsvTable table,
        PlanningExternalCsvSourceOptions options,
        PlanningReviewSnapshot current,
        string exportId,
        IReadOnlyDictionary<string, string>? explicitMappings = null)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(current);
        options = options.Copy();
        var revision = PlanningRevisionService.Compute(current);
        var diagnostics = new List<PlanningExchangeDiagnostic>();
        var differences = new List<PlanningImportDifference>();
        var patches = new List<PlanningTaskPatch>();
        // Maps CSV source ID to task StableId; the ordinal copy keeps lookups case-sensitive
        // whatever comparer the caller used.
        var mappings = explicitMappings?.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal) ?? new Dictionary<string, string>(StringComparer.Ordinal);
        // Options and column indexes are rechecked against this table's header, and a failure
        // returns at once.
        try { ValidateOptions(options); ValidateColumns(options, table.Headers.Count); }
        catch (PlanningExchangeException exception) { diagnostics.AddRange(exception.Diagnostics); return Result(); }
        // Blocking unless the caller opts in to the current project calendar.
        if (!options.UseCurrentCalendar) { diagnostics.Add(new(PlanningExchangeDiagnosticKind.CalendarMismatch, "Options.UseCurrentCalendar", "Review requires explicitly using the current project calendar and work days; the CSV provides no calendar.", true)); }
        if (table.Rows.Count == 0) { diagnostics.Add(new(PlanningExchangeDiagnosticKind.MissingValue, "Rows", "At least one source record is required.", true)); }
        // Only non-summary tasks can be targets; ToDictionary throws if two of them share a
        // StableId.
        var targets = current.Tasks.Where(task => task.Kind != PlanningTaskKind.Summary).ToDictionary(task => task.StableId, StringComparer.Ordinal);
        var sourceIds = table.Rows.Select(row => row.SourceId).ToHashSet(StringComparer.Ordinal);
        if (mappings.Count == 0 && table.Rows.Count > 0) { diagnostics.Add(new(PlanningExchangeDiagnosticKind.MappingRequired, "Mapping", "Every CSV record requires an explicit mapping to an existing task.", true)); }
        // One blocking diagnostic covers every mapping fault. Each row needs a unique, non-blank
        // ID, and the mapping keys must equal the source IDs. Each value must name a distinct
        // non-summary task, so two rows mapped to the same task fail.
        if (sourceIds.Count != table.Rows.Count || table.Rows.Any(row => string.IsNullOrWhiteSpace(row.SourceId)) || mappings.Count != table.Rows.Count || !sourceIds.SetEquals(mappings.Keys) || mappings.Values.Any(id => string.IsNullOrWhiteSpace(id) || !targets.ContainsKey(id)) || mappings.Values.Distinct(StringComparer.Ordinal).Count() != mappings.Count)
        { diagnostics.Add(new(PlanningExchangeDiagnosticKind.InvalidMapping, "Mapping", "Mappings must cover every CSV record once and target distinct existing tasks; names and codes are not identity.", true)); }
        if (diagnostics.Any(value => value.IsBlocking)) { return Result(); }
        // Existing predecessors grouped by successor, for comparison with the Predecessors column.
        var dependenciesByTarget = current.Dependencies.ToLookup(value => value.SuccessorId, StringComparer.Ordinal);
        // Column indexes selected for any field; all other columns are reported as ignored.
        var exposedColumns = options.Columns.Values.ToHashSet();
        foreach (var row in table.Rows)
        {
            // These lookups cannot miss, because the mapping checks above require every row ID to
            // map to an existing target.
            var targetId = mappings[row.SourceId];
            var before = targets[targetId];
            // A row whose width differs from the header is skipped with a blocking diagnostic.
            if (row.Cells.Count != table.Headers.Count) { diagnostics.Add(new(PlanningExchangeDiagnosticKind.InvalidFormat, $"Rows[{row.SourceRowNumber}]", "The record does not match the table header.", true)); continue; }
            // A parse error ends work on this row only. The catch collects it and the loop moves
            // on, so one preview lists faults from every row. Differences already added for the
            // failed row stay in the list.
            try
            {
                // An empty cell keeps the current value. Duration reports its difference as
                // DurationWorkDays, and like Workers it rejects negatives.
                var duration = ParseChange("Duration", before.Duration, text => Integer(text, Location(row.SourceRowNumber, options, "Duration"), false), "DurationWorkDays");
                var manual = ParseChange("IsManualDuration", before.IsManualDuration, text => Boolean(text, Location(row.SourceRowNumber, options, "IsManualDuration")));
                // With no IsManualDuration column and ManualDurations on, any non-empty Duration
                // cell marks the task manual. Change yields Keep if it already was.
                if (!options.Columns.ContainsKey("IsManualDuration") && options.ManualDurations && Value("Duration").Length > 0) { manual = Change("IsManualDuration", before.IsManualDuration, true); }
                var workers = ParseChange("Workers", before.Workers, text => Integer(text, Location(row.SourceRowNumber, options, "Workers"), false));
                var constraint = ParseChange("DateConstraint", before.DateConstraint, text => Constraint(text, Location(row.SourceRowNumber, options, "DateConstraint")));
                var constraintDate = ParseChange("ConstraintDate", before.ConstraintDate, text => Date(text, options.DateFormat, Location(row.SourceRowNumber, options, "ConstraintDate")));
                var deadline = ParseChange("DeadlineDate", before.DeadlineDate, text => Date(text, options.DateFormat, Location(row.SourceRowNumber, options, "DeadlineDate")));
                // Uses the incoming constraint if one is given, otherwise the current one. Setting
                // a date on a task that stays Automatic fails, while "#CLEAR" (a null date)
                // passes.
                if ((constraint.IsSpecified ? constraint.Value : before.DateConstraint) == PlanningDateConstraint.Automatic && constraintDate.IsSpecified && constraintDate.Value.HasValue)
                { throw Invalid(Location(row.SourceRowNumber, options, "ConstraintDate"), "An Automatic constraint cannot retain a constraint date.", PlanningExchangeDiagnosticKind.InvalidDateConstraint); }
                // Switching to Automatic clears any stored constraint date, even when the
                // ConstraintDate cell is empty.
                if (constraint.IsSpecified && constraint.Value == PlanningDateConstraint.Automatic) { constraintDate = Change("ConstraintDate", before.ConstraintDate, (DateTime?)null); }
                FieldChange<IReadOnlyList<StableDependency>> dependencies = FieldChange<IReadOnlyList<StableDependency>>.Keep;
                // An empty Predecessors cell leaves dependencies untouched, while "#CLEAR" yields
                // an empty list and removes them all.
                if (Value("Predecessors").Length > 0)
                {
                    // Both sides are in Sort order, so the comparison ignores the order in which
                    // predecessors were written.
                    var location = Location(row.SourceRowNumber, options, "Predecessors"); var parsed = ParseDependencies(Value("Predecessors"), options.DependencyFormat, mappings, location); var existing = Sort(dependenciesByTarget[targetId].Select(value => new StableDependency(value.PredecessorId, value.Type, value.LagWorkDays)));
                    if (!existing.SequenceEqual(parsed)) { dependencies = FieldChange<IReadOnlyList<StableDependency>>.Set(Array.AsReadOnly(parsed)); differences.Add(new(row.SourceId, targetId, "Predecessors", Relations(existing), Relations(parsed), true, "")); }
                }
                // A row whose cells all match current values adds no patch.
                if (duration.IsSpecified || manual.IsSpecified || workers.IsSpecified || constraint.IsSpecified || constraintDate.IsSpecified || deadline.IsSpecified || dependencies.IsSpecified)
                {
                    patches.Add(new(targetId, duration, manual, workers, dependencies, constraint, constraintDate, deadline));
                }
                // Selected read-only columns are shown next to the current value but never
                // patched. Cost has no current value, so its before value is null.
                ContextOnly("Name", before.DisplayName); ContextOnly("DisplayCode", before.DisplayCode); ContextOnly("HH", before.HH); ContextOnly("ProgressPercent", before.ProgressPercent); ContextOnly("Start", before.CalculatedStart); ContextOnly("Finish", before.CalculatedFinish); ContextOnly<string?>("Cost", null);
                // Reported once per row with the 1-based index and header name, for example
                // "IgnoredColumn[5]:Notes".
                for (var index = 0; index < table.Headers.Count; index++) { if (!exposedColumns.Contains(index)) { differences.Add(new(row.SourceId, targetId, $"IgnoredColumn[{index + 1}]:{table.Headers[index]}", null, row.Cells[index], false, "UnmappedColumnNotImported")); } }
            }
            catch (PlanningExchangeException exception) { diagnostics.AddRange(exception.Diagnostics); }
            // The trimmed selected cell, or "" when the field has no column, which ParseChange
            // treats as Keep.
            string Value(string field) => Cell(row.Cells, options, field).Trim();
            FieldChange<T> ParseChange<T>(string field, T before, Func<string, T> parse, string? diffField = null)
            {
                var text = Value(field);
                // diffField lets the reported difference use a different name from the cell field.
                return text.Length == 0 ? FieldChange<T>.Keep : Change(diffField ?? field, before, parse(text));
            }
            FieldChange<T> Change<T>(string field, T before, T after)
            {
                // Equal values return Keep and record no difference, so restating a current value
                // changes nothing.
                if (EqualityComparer<T>.Default.Equals(before, after)) { return FieldChange<T>.Keep; }
                differences.Add(new(row.SourceId, targetId, field, Display(before), Display(after), true, ""));
                return FieldChange<T>.Set(after);
            }
            void ContextOnly<T>(string field, T before) { if (options.Columns.ContainsKey(field)) { differences.Add(new(row.SourceId, targetId, field, Display(before), Cell(row.Cells, options, field), false, "ProtectedContextNotImported")); } }
        }
        if (diagnostics.Any(value => value.IsBlocking)) { return Result(); }
        // The new dates come from the entries ApplyToClone returns, not from current.
        var applied = PlanningPatchApplier.ApplyToClone(current, patches, null);
        // Keys are unique because mapping values were checked to be distinct.
        var sourceByTarget = table.Rows.ToDictionary(row => mappings[row.SourceId], StringComparer.Ordinal);
        if (!applied.IsValid)
        {
            // Applier diagnostics are placed on the CSV row mapped to the task when there is one,
            // otherwise on Tasks[id]. All of them become blocking PatchInvalid entries.
            diagnostics.AddRange(applied.Diagnostics.Select(value => new PlanningExchangeDiagnostic(PlanningExchangeDiagnosticKind.PatchInvalid, sourceByTarget.TryGetValue(value.StableId, out var row) ? $"Rows[{row.SourceRowNumber}]" : "Tasks[" + value.StableId + "]", $"{value.Kind}: {value.Token}", true)));
            return Result();
        }
        // Every non-summary entry is compared, not only mapped ones, so a task moved only through
        // dependencies appears with an empty source ID.
        foreach (var calculated in applied.Entries.Where(entry => !entry.IsSummary))
        {
            var target = targets[calculated.StableId]; var sourceId = sourceByTarget.TryGetValue(calculated.StableId, out var row) ? row.SourceId : "";
            ExportDate("RecalculatedStart", target.CalculatedStart, calculated.StartDate);
            ExportDate("RecalculatedFinish", target.CalculatedFinish, calculated.EndDate);
            // Equal dates, including both null, are skipped; these differences are informational
            // and marked as not applied.
            void ExportDate(string field, DateTime? oldDate, DateTime? newDate) { if (oldDate == newDate) { return; } differences.Add(new(sourceId, calculated.StableId, field, Display(oldDate), Display(newDate), false, "DerivedFromReviewedSchedule")); }
        }
        return Result();
        // Built on every return path. Whenever any blocking diagnostic exists, the patches are
        // swapped for an empty list, so a preview with errors carries no patches.
        PlanningImportPreview Result() => new(revision, "", exportId, "", true, mappings, differences, diagnostics.Any(value => value.IsBlocking) ? new List<PlanningTaskPatch>() : patches, diagnostics);
    }

    /// <summary>
    /// Predecessors are written as CSV source IDs and turned into task IDs through mappings, so a
    /// predecessor must itself be a row in the file. "Json" expects an array of objects and
    /// "IdList" a plain ID list. Any other format expects typed entries.
    /// </summary>
    private static StableDependency[] ParseDependencies(string text, string format, IReadOnlyDictionary<string, string> mappings, string location)
    {
        if (text == "#CLEAR") { return []; }
        var result = new List<StableDependency>();
        void Add(string id, string type, int lag)
        {
            // A blank predecessor ID, or one that names no row in this file, is a MissingTask
            // error.
            if (string.IsNullOrWhiteSpace(id) || !mappings.TryGetValue(id, out var target)) { throw Invalid(location, "A predecessor ID has no mapped source record.", PlanningExchangeDiagnosticKind.MissingTask); }
            // Only these exact uppercase codes are accepted, and Enum.Parse then maps them to
            // PredecessorType.
            if (type is not ("FC" or "CC" or "FF")) { throw Invalid(location, "Dependency type must be FC, CC or FF.", PlanningExchangeDiagnosticKind.UnknownType); }
            result.Add(new(target, Enum.Parse<PredecessorType>(type), lag));
        }
        if (format == "Json")
        {
            // The Invalid errors thrown inside pass through unchanged; only parser failures become
            // "Malformed dependency JSON".
            try
            {
                // MaxDepth 8 limits nesting; the expected shape needs only depth 2.
                using var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 8 });
                if (document.RootElement.ValueKind != JsonValueKind.Array) { throw Invalid(location, "Dependencies require a JSON array.", PlanningExchangeDiagnosticKind.InvalidFormat); }
                foreach (var value in document.RootElement.EnumerateArray())
                {
                    if (value.ValueKind != JsonValueKind.Object) { throw Invalid(location, "Dependencies require JSON objects.", PlanningExchangeDiagnosticKind.InvalidFormat); }
                    var propertyNames = value.EnumerateObject().Select(property => property.Name).ToArray();
                    // EnumerateObject lists repeated names, so an object with PredecessorId twice
                    // fails the Distinct count. Extra or missing properties fail the count of
                    // three.
                    if (propertyNames.Length != 3 || propertyNames.Distinct(StringComparer.Ordinal).Count() != 3 || !propertyNames.Contains("PredecessorId", StringComparer.Ordinal) || !propertyNames.Contains("Type", StringComparer.Ordinal) || !propertyNames.Contains("LagWorkDays", StringComparer.Ordinal)) { throw Invalid(location, "Dependency JSON requires exactly PredecessorId, Type and LagWorkDays.", PlanningExchangeDiagnosticKind.InvalidFormat); }
                    var id = value.GetProperty("PredecessorId"); var type = value.GetProperty("Type"); var lag = value.GetProperty("LagWorkDays");
                    // TryGetInt32 rejects fractional or out-of-range lags such as 1.5, while
                    // negative integers pass.
                    if (id.ValueKind != JsonValueKind.String || type.ValueKind != JsonValueKind.String || lag.ValueKind != JsonValueKind.Number || !lag.TryGetInt32(out var lagValue)) { throw Invalid(location, "Dependency ID and type must be strings and lag must be an integer number of work days.", PlanningExchangeDiagnosticKind.InvalidFormat); }
                    Add(id.GetString()!, type.GetString()!, lagValue);
                }
            }
            catch (JsonException) { throw Invalid(location, "Malformed dependency JSON.", PlanningExchangeDiagnosticKind.InvalidFormat); }
        }
        else
        {
            // A trailing ';' leaves an empty item, which fails as a missing predecessor.
            foreach (var item in text.Split(';'))
            {
                // Each IdList entry is finish-to-start with zero lag, so "A;B" gives two FC
                // relations with lag 0.
                if (format == "IdList") { Add(item.Trim(), "FC", 0); continue; }
                var parts = item.Split('|');
                // Typed entries look like "A|CC|-2": exactly three parts, with a negative lag
                // allowed.
                if (parts.Length != 3) { throw Invalid(location, "Typed dependencies require ID|FC/CC/FF|integer work-day lag.", PlanningExchangeDiagnosticKind.InvalidFormat); }
                Add(parts[0].Trim(), parts[1].Trim(), Integer(parts[2].Trim(), location, true));
            }
        }
        // Duplicates are compared on mapped task IDs, so the same predecessor listed with two
        // different types is still rejected.
        if (result.Select(value => value.PredecessorId).Distinct(StringComparer.Ordinal).Count() != result.Count) { throw Invalid(location, "A predecessor cannot be repeated.", PlanningExchangeDiagnosticKind.DuplicateDependency); }
        // Sorted so the result can be compared element by element with the existing relations.
        return Sort(result);
    }

    private static int Integer(string text, string location, bool allowNegative = false)
    {
        // Only an optional leading sign is allowed, read in invariant culture. "+5" gives 5, while
        // " 5", "1,000" and "5d" fail, and "-2" fails unless allowNegative.
        if (!int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var parsed) || (!allowNegative && parsed < 0)) { throw Invalid(location, "An integer without units, decimal or thousands separators is required.", PlanningExchangeDiagnosticKind.InvalidValue); }
        return parsed;
    }
    /// <summary>
    /// bool.TryParse accepts "true" or "false" in any letter case; "1" or "yes" fail.
    /// </summary>
    private static bool Boolean(string text, string location) { if (!bool.TryParse(text, out var value)) { throw Invalid(location, "Expected true or false.", PlanningExchangeDiagnosticKind.InvalidValue); } return value; }
    /// <summary>
    /// The four names are matched case-sensitively before Enum.Parse, so numeric strings such as
    /// "2" are rejected.
    /// </summary>
    private static PlanningDateConstraint Constraint(string text, string location) { if (text is not ("Automatic" or "StartNoEarlierThan" or "FixedStart" or "FinishNoLaterThan")) { throw Invalid(location, "Unsupported date constraint.", PlanningExchangeDiagnosticKind.InvalidDateConstraint); } return Enum.Parse<PlanningDateConstraint>(text); }
    /// <summary>
    /// "#CLEAR" means null. Otherwise the whole text must match the format in invariant culture,
    /// and .Date drops any time part.
    /// </summary>
    private static DateTime? Date(string text, string format, string location) => text == "#CLEAR" ? null : DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value.Date : throw Invalid(location, "Date does not match the selected exact format.", PlanningExchangeDiagnosticKind.InvalidDate);
    /// <summary>
    /// An unselected field yields ""; a selected index stays in range for any row that matches the
    /// header width.
    /// </summary>
    private static string Cell(IReadOnlyList<string> cells, PlanningExternalCsvSourceOptions options, string field) => options.Columns.TryGetValue(field, out var index) ? cells[index] : "";
    /// <summary>
    /// Columns are shown 1-based, so index 0 on record 3 gives "Rows[3].Columns[1]"; unselected
    /// fields use the field name instead.
    /// </summary>
    private static string Location(int row, PlanningExternalCsvSourceOptions options, string field) => options.Columns.TryGetValue(field, out var index) ? $"Rows[{row}].Columns[{index + 1}]" : $"Rows[{row}].{field}";
    /// <summary>
    /// Turns an InvalidDataException from the options into a blocking diagnostic located at
    /// "Options".
    /// </summary>
    private static void ValidateOptions(PlanningExternalCsvSourceOptions options) { try { options.Validate(); } catch (InvalidDataException exception) { throw Invalid("Options", exception.Message, PlanningExchangeDiagnosticKind.InvalidValue); } }
    /// <summary>
    /// Only the upper bound of each selected index is checked here.
    /// </summary>
    private static void ValidateColumns(PlanningExternalCsvSourceOptions options, int columnCount) { if (options.Columns.Values.Any(index => index >= columnCount)) { throw Invalid("Options.Columns", "A selected column is outside the CSV header.", PlanningExchangeDiagnosticKind.InvalidValue); } }
    /// <summary>
    /// Canonical order: ordinal ID, then type, then lag.
    /// </summary>
    private static StableDependency[] Sort(IEnumerable<StableDependency> relations) => relations.OrderBy(value => value.PredecessorId, StringComparer.Ordinal).ThenBy(value => value.Type).ThenBy(value => value.LagWorkDays).ToArray();
    /// <summary>
    /// Type is written by name, so the difference text shows FC, CC or FF.
    /// </summary>
    private static string Relations(IEnumerable<StableDependency> relations) => JsonSerializer.Serialize(relations.Select(value => new { value.PredecessorId, Type = value.Type.ToString(), value.LagWorkDays }));
    /// <summary>
    /// Every diagnostic made here is blocking; the kind defaults to InvalidFormat.
    /// </summary>
    private static PlanningExchangeException Invalid(string location, string detail, PlanningExchangeDiagnosticKind kind = PlanningExchangeDiagnosticKind.InvalidFormat) => new(detail, [new PlanningExchangeDiagnostic(kind, location, detail, true)]);
}
