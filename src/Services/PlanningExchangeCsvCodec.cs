/*
 * Converts planning exchange documents to and from a flat CSV made of one header row, one manifest
 * row and one row per task. Write validates the document, builds the 18 manifest cells once and
 * repeats them on every task row, followed by the task cells and the task's predecessors as JSON.
 * Read reverses this under strict rules: UTF-8, CRLF-only line endings, the exact header set in
 * any order, a manifest row first, and task rows whose manifest cells match it. Text cells are
 * Base64-escaped behind a prefix when they could be misread. FromDocument replaces the full
 * calendar with a hash, and WriteAtomic writes the file, reads it back, then replaces the target.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.VisualBasic.FileIO;
using Bribenia.Models;

namespace Bribenia.Services;

public static class PlanningExchangeCsvCodec
{
    /// <summary>
    /// Written into the EscapeScheme cell of every row. Read rejects any other value before it
    /// unescapes anything.
    /// </summary>
    public const string EscapeScheme = "Base64TextV1";
    /// <summary>
    /// Escape also encodes any value that already starts with this prefix, so Unescape never
    /// mistakes plain text for an escaped cell.
    /// </summary>
    private const string EscapePrefix = "~QCSV1~";
    /// <summary>
    /// 128 MiB. Checked against the builder length after each task row, the encoded output, the
    /// input size and every single cell.
    /// </summary>
    private const int MaxFileBytes = 134_217_728;
    /// <summary>
    /// The encoder writes no BOM and throws on invalid text. Write and Read catch the resulting
    /// fallback exceptions and turn them into diagnostics.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    /// <summary>
    /// Columns 0 to 17 (RecordType through ExceptionRangeEnd) belong to the manifest. Task fields
    /// start at index 18, which is where ParseTask slices.
    /// </summary>
    private const int ManifestColumns = 18;
    /// <summary>
    /// This order sets the written column order and the canonical order that Read maps headers
    /// onto. PredecessorsJson must stay last because Read takes it with row[^1]. The list has 36
    /// columns: 18 manifest and 18 task.
    /// </summary>
    private static readonly string[] Columns =
    [
        "RecordType","SchemaVersion","ProjectId","ExportId","SourceRevision","EngineContractVersion",
        "ExportedAtUtc","ProducerVersion","TaskCount","DependencyCount","ExceptionCount","CurrencyCode",
        "CapabilitiesJson","ScopeJson","CalendarHash","EscapeScheme","ExceptionRangeStart","ExceptionRangeEnd",
        "StableId","Kind","DisplayCode","Name","ParentPath","AnchorStableId","DurationWorkDays","IsManualDuration",
        "Workers","DateConstraint","ConstraintDate","DeadlineDate","Start","Finish","HH","ProgressPercent",
        "CalculationStatus","PredecessorsJson"
    ];

    public static byte[] Write(PlanningExchangeCsvDocument document)
    {
        // Validation runs before any text is built, so an invalid document produces no bytes.
        RequireValid(PlanningExchangeValidator.ValidateCsv(document));
        var manifest = document.Manifest;
        // The timestamp is written with seven fractional digits, which UtcDate's FFFFFFF pattern
        // accepts. The JSON cells are not escaped; AppendRow quotes them because they contain
        // commas and quotes.
        var manifestFixed = new[]
        {
            "Manifest", Number(manifest.SchemaVersion), Escape(manifest.ProjectId), Escape(manifest.ExportId),
            Escape(manifest.SourceRevision), Number(manifest.EngineContractVersion),
            manifest.ExportedAtUtc.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", Invariant),
            Escape(manifest.ProducerVersion), Number(manifest.TaskCount), Number(manifest.DependencyCount),
            Number(manifest.ExceptionCount), Escape(manifest.CurrencyCode),
            JsonSerializer.Serialize(manifest.Capabilities), JsonSerializer.Serialize(document.Scope),
            Escape(document.CalendarHash), EscapeScheme, Date(document.HorizonStart), Date(document.HorizonEnd)
        };
        var text = new StringBuilder();
        AppendRow(text, Columns);
        // Pads the manifest row with 18 empty task cells to full width. Read rejects a manifest
        // row with any non-empty task cell.
        AppendRow(text, manifestFixed.Concat(Enumerable.Repeat("", Columns.Length - ManifestColumns)));
        // Groups dependencies by successor, using ordinal comparison. A task with no entry gets an
        // empty sequence, which serializes as "[]".
        var predecessors = document.Dependencies.ToLookup(value => value.SuccessorStableId, StringComparer.Ordinal);
        foreach (var task in document.Tasks)
        {
            // The order must match Columns from index 18. Doubles use the round-trip "R" format,
            // so Decimal parses back the same value.
            var row = new[]
            {
                Escape(task.StableId), Escape(task.Kind), Escape(task.DisplayCode), Escape(task.Name),
                Escape(task.ParentPath), Escape(task.AnchorStableId), Number(task.DurationWorkDays),
                task.IsManualDuration ? "true" : "false", Number(task.Workers), Escape(task.DateConstraint),
                Date(task.ConstraintDate), Date(task.DeadlineDate), Date(task.Start), Date(task.Finish),
                task.HH.ToString("R", Invariant), task.ProgressPercent.ToString("R", Invariant),
                Escape(task.CalculationStatus), JsonSerializer.Serialize(predecessors[task.StableId]
                    .Select(value => new { value.PredecessorStableId, value.Type, value.LagWorkDays }))
            };
            // Every task row repeats manifest cells 1 to 17. This lets Read reject rows taken from
            // another export by comparing them with the manifest row.
            AppendRow(text, new[] { "Task" }.Concat(manifestFixed.Skip(1)).Concat(row));
            // Each UTF-16 char encodes to at least one UTF-8 byte. A character count over the
            // limit therefore already means the bytes are over it, so oversized output stops
            // early.
            if (text.Length > MaxFileBytes)
                throw Invalid("Document", "CSV file size limit exceeded.", PlanningExchangeDiagnosticKind.LimitExceeded);
        }
        try
        {
            // A lone surrogate throws here because the encoder was built to throw on invalid
            // input.
            var bytes = Utf8.GetBytes(text.ToString());
            if (bytes.Length > MaxFileBytes)
                throw Invalid("Document", "CSV file size limit exceeded.", PlanningExchangeDiagnosticKind.LimitExceeded);
            return bytes;
        }
        catch (EncoderFallbackException)
        {
            throw Invalid("Document", "Invalid Unicode text cannot be encoded as UTF-8.");
        }
    }

    public static PlanningExchangeCsvDocument Read(byte[] content)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Rejects oversized input before decoding.
        if (content.Length > MaxFileBytes)
            throw Invalid("Document", "CSV file size limit exceeded.", PlanningExchangeDiagnosticKind.LimitExceeded);
        try
        {
            var text = Utf8.GetString(content);
            // GetString keeps a leading BOM as U+FEFF, so it is dropped here to keep the first
            // header name intact.
            if (text.StartsWith('\uFEFF')) text = text[1..];
            // Every CR must be followed by LF, and every LF preceded by CR. Escape Base64-encodes
            // text containing a lone CR or LF, so "a\nb" anywhere in the raw file means it was not
            // produced by Write.
            for (var index = 0; index < text.Length; index++)
                if ((text[index] == '\r' && (index + 1 >= text.Length || text[index + 1] != '\n')) ||
                    (text[index] == '\n' && (index == 0 || text[index - 1] != '\r')))
                    throw Invalid("Document", "CSV uses CRLF; lone line endings require the declared reversible text escape.");
            // Quoted fields are honoured and whitespace is kept, so leading or trailing spaces in
            // cells survive the round trip.
            using var parser = new TextFieldParser(new StringReader(text))
            {
                HasFieldsEnclosedInQuotes = true,
                TrimWhiteSpace = false
            };
            parser.SetDelimiters(",");
            var headers = parser.ReadFields();
            // The header must hold exactly the 36 known names, each once, in any order.
            if (headers == null || headers.Length != Columns.Length || headers.Distinct(StringComparer.Ordinal).Count() != Columns.Length ||
                Columns.Any(column => !headers.Contains(column, StringComparer.Ordinal)))
                throw Invalid("Headers", "This is not the declared Bribenia CSV contract; external columns require explicit mapping.");
            // positions[i] is the file column holding Columns[i]. For example, if ProjectId is the
            // first header, positions[2] is 0, and ReadRow reorders each record into canonical
            // order.
            var positions = Columns.Select(column => Array.IndexOf(headers, column)).ToArray();
            // The record number only labels diagnostics. The manifest counts as 1 and task rows
            // follow from 2.
            var manifestRow = ReadRow(parser, positions, 1);
            if (manifestRow == null || manifestRow[0] != "Manifest")
                throw Invalid("Manifest", "A manifest record must precede the task records.", PlanningExchangeDiagnosticKind.MissingValue);
            if (manifestRow.Skip(ManifestColumns).Any(value => value.Length != 0))
                throw Invalid("Manifest", "Manifest records cannot contain task data.");
            // The scheme is checked before ParseManifest unescapes any cell.
            if (manifestRow[15] != EscapeScheme)
                throw Invalid("EscapeScheme", "Unsupported reversible text escape scheme.");
            var manifest = ParseManifest(manifestRow);
            // Each scope entry must be a JSON object with exactly these three string properties.
            var scope = ParseArray(manifestRow[13], "ScopeJson", ["Field","Access","Detail"], value => new PlanningExchangeScopeEntry(JsonText(value, "Field"), JsonText(value, "Access"), JsonText(value, "Detail")));
            var tasks = new List<PlanningExchangeTask>();
            var dependencies = new List<PlanningExchangeDependency>();
            string[]? row;
            while ((row = ReadRow(parser, positions, tasks.Count + 2)) != null)
            {
                if (row[0] != "Task") throw Invalid("RecordType", "Expected exactly one manifest followed by task records.");
                // Comparison uses the raw cells with ordinal comparison, so a matching value
                // encoded differently still counts as a mismatch.
                for (var index = 1; index < ManifestColumns; index++)
                    if (!string.Equals(row[index], manifestRow[index], StringComparison.Ordinal))
                        throw Invalid(Columns[index], "Rows from different manifests cannot be combined.");
                // Checked before adding, so at most MaxTasks tasks are accepted.
                if (tasks.Count >= PlanningExchangeValidator.MaxTasks)
                    throw Invalid("Tasks", "Task limit exceeded.", PlanningExchangeDiagnosticKind.LimitExceeded);
                var task = ParseTask(row);
                tasks.Add(task);
                // The current task is the successor for every entry in its own PredecessorsJson
                // cell.
                dependencies.AddRange(ParseArray(row[^1], "PredecessorsJson", ["PredecessorStableId","Type","LagWorkDays"],
                    value => new PlanningExchangeDependency(task.StableId, JsonText(value, "PredecessorStableId"), JsonText(value, "Type"), JsonInteger(value, "LagWorkDays"))));
                if (dependencies.Count > PlanningExchangeValidator.MaxDependencies)
                    throw Invalid("Dependencies", "Dependency limit exceeded.", PlanningExchangeDiagnosticKind.LimitExceeded);
            }
            // Both horizon dates are required here even though ParseDate allows empty cells
            // elsewhere.
            var document = new PlanningExchangeCsvDocument
            {
                Manifest = manifest,
                CalendarHash = Unescape(manifestRow[14]),
                HorizonStart = ParseDate(manifestRow[16], "ExceptionRangeStart") ?? throw Invalid("ExceptionRangeStart", "The calendar hash horizon is required."),
                HorizonEnd = ParseDate(manifestRow[17], "ExceptionRangeEnd") ?? throw Invalid("ExceptionRangeEnd", "The calendar hash horizon is required."),
                Tasks = tasks,
                Dependencies = dependencies,
                Scope = scope
            };
            // Cross-row rules such as counts and references are left to the validator, which
            // checks the fully assembled document.
            RequireValid(PlanningExchangeValidator.ValidateCsv(document));
            return document;
        }
        catch (DecoderFallbackException) { throw Invalid("Document", "CSV must be valid UTF-8."); }
        catch (MalformedLineException exception) { throw Invalid("Document", $"Malformed CSV record at line {exception.LineNumber}."); }
        catch (JsonException) { throw Invalid("Document", "Malformed JSON payload in CSV."); }
    }

    /// <summary>
    /// Checks the file length before allocating. The checked cast cannot overflow after that check,
    /// and reads are shared with other readers.
    /// </summary>
    public static PlanningExchangeCsvDocument Read(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > MaxFileBytes) throw Invalid("Document", "CSV file size limit exceeded.", PlanningExchangeDiagnosticKind.LimitExceeded);
        var bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        return Read(bytes);
    }
    /// <summary>
    /// Projects a full document into a CSV document. Validation diagnostics for unknown optional
    /// capabilities are rejected because the CSV has no place to carry their payload.
    /// </summary>
    public static PlanningExchangeCsvDocument FromDocument(PlanningExchangeDocument document)
    {
        var validation = PlanningExchangeValidator.Validate(document);
        RequireValid(validation);
        if (validation.Diagnostics.Any(value => value.Kind == PlanningExchangeDiagnosticKind.UnknownOptionalCapability))
            throw Invalid("Manifest.Capabilities", "Unknown optional source payload cannot be preserved in a CSV projection.", PlanningExchangeDiagnosticKind.UnsupportedExtension);
        // Drops the calendar-related capabilities and appends one required CalendarHash entry, so
        // the result holds exactly one CalendarHash capability.
        var capabilities = document.Manifest.Capabilities
            .Where(value => value.Name is not ("MaterializedCalendar" or "CalendarHash" or "PlanningCalendarPatch.v1"))
            .Append(new PlanningExchangeCapability("CalendarHash", true)).ToArray();
        // Any Calendar scope entries are replaced by a single Omitted entry that records that only
        // the hash travels.
        var scope = document.Scope.Where(value => value.Field != "Calendar")
            .Append(new PlanningExchangeScopeEntry("Calendar", "Omitted", "CalendarHash only; full calendar retained in source.")).ToArray();
        // Tasks and dependencies are passed on as the same collections, not copies.
        return new PlanningExchangeCsvDocument
        {
            Manifest = document.Manifest with { Capabilities = capabilities },
            CalendarHash = PlanningExchangeFactory.ComputeCalendarHash(document.Calendar, document.CalendarExceptions),
            HorizonStart = document.Calendar.ExceptionRangeStart,
            HorizonEnd = document.Calendar.ExceptionRangeEnd,
            Tasks = document.Tasks,
            Dependencies = document.Dependencies,
            Scope = scope
        };
    }
    /// <summary>
    /// The temporary name sits beside the target with a random suffix, and CreateNew fails if that
    /// name already exists. The bytes are flushed to disk and parsed again by Read before
    /// AtomicReplace, so a file that fails to read back never replaces the target. The finally
    /// block deletes the temporary file if it still exists.
    /// </summary>
    public static void WriteAtomic(PlanningExchangeDocument document, string path)
    {
        var bytes = Write(FromDocument(document));
        var fullPath = Path.GetFullPath(path);
        var temporaryPath = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            Read(temporaryPath);
            ExportService.AtomicReplace(temporaryPath, fullPath);
        }
        finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
    }

    /// <summary>
    /// Returns null at end of input. Otherwise it returns the cells in canonical Columns order,
    /// after checking the field count and the per-cell size.
    /// </summary>
    private static string[]? ReadRow(TextFieldParser parser, int[] positions, int record)
    {
        var fields = parser.ReadFields();
        if (fields == null) return null;
        if (fields.Length != Columns.Length)
            throw Invalid($"Record[{record}]", "Field count differs from the header.");
        if (fields.Any(value => value.Length > MaxFileBytes))
            throw Invalid($"Record[{record}]", "Cell size limit exceeded.", PlanningExchangeDiagnosticKind.LimitExceeded);
        return positions.Select(position => fields[position]).ToArray();
    }
    /// <summary>
    /// Indices follow the manifest part of Columns. ExportedAtUtc is parsed through UtcDate and
    /// capabilities need exactly a string Name and a boolean Required.
    /// </summary>
    private static PlanningExchangeManifest ParseManifest(string[] row) => new()
    {
        SchemaVersion = Integer(row[1], "SchemaVersion"), ProjectId = Unescape(row[2]), ExportId = Unescape(row[3]),
        SourceRevision = Unescape(row[4]), EngineContractVersion = Integer(row[5], "EngineContractVersion"),
        ExportedAtUtc = UtcDate(row[6]), ProducerVersion = Unescape(row[7]), TaskCount = Integer(row[8], "TaskCount"),
        DependencyCount = Integer(row[9], "DependencyCount"), ExceptionCount = Integer(row[10], "ExceptionCount"),
        CurrencyCode = Unescape(row[11]), Capabilities = ParseArray(row[12], "CapabilitiesJson", ["Name","Required"],
            value => new PlanningExchangeCapability(JsonText(value, "Name"), JsonBoolean(value, "Required")))
    };
    /// <summary>
    /// Slices from index 18, so value[0] is StableId. The last cell, PredecessorsJson, is left to
    /// the caller.
    /// </summary>
    private static PlanningExchangeTask ParseTask(string[] row)
    {
        var value = row.AsSpan(ManifestColumns);
        return new PlanningExchangeTask
        {
            StableId = Unescape(value[0]), Kind = Unescape(value[1]), DisplayCode = Unescape(value[2]),
            Name = Unescape(value[3]), ParentPath = Unescape(value[4]), AnchorStableId = Unescape(value[5]),
            DurationWorkDays = Integer(value[6], "DurationWorkDays"), IsManualDuration = Boolean(value[7], "IsManualDuration"),
            Workers = Integer(value[8], "Workers"), DateConstraint = Unescape(value[9]),
            ConstraintDate = ParseDate(value[10], "ConstraintDate"), DeadlineDate = ParseDate(value[11], "DeadlineDate"),
            Start = ParseDate(value[12], "Start"), Finish = ParseDate(value[13], "Finish"),
            HH = Decimal(value[14], "HH"), ProgressPercent = Decimal(value[15], "ProgressPercent"),
            CalculationStatus = Unescape(value[16])
        };
    }
    /// <summary>
    /// Depth is capped at 16. Each element must be an object whose property names equal the given
    /// set exactly, so {"Name":"x","Required":true,"Extra":1} is rejected.
    /// </summary>
    private static List<T> ParseArray<T>(string json, string location, string[] properties, Func<JsonElement, T> parse)
    {
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
        if (document.RootElement.ValueKind != JsonValueKind.Array) throw Invalid(location, "Expected a JSON array.");
        var result = new List<T>();
        foreach (var element in document.RootElement.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object) throw Invalid(location, "Expected a JSON object.");
            var names = element.EnumerateObject().Select(value => value.Name).ToArray();
            if (names.Length != properties.Length || names.Distinct(StringComparer.Ordinal).Count() != properties.Length ||
                properties.Any(value => !names.Contains(value, StringComparer.Ordinal)))
                throw Invalid(location, "JSON properties are missing, duplicated or unsupported.");
            result.Add(parse(element));
        }
        return result;
    }
    private static string JsonText(JsonElement value, string field) =>
        value.GetProperty(field).ValueKind is JsonValueKind.String ? value.GetProperty(field).GetString()! : throw Invalid(field, "Expected a JSON string.");
    /// <summary>
    /// TryGetInt32 fails for values like 1.5 or 3000000000, so no rounding or clamping happens.
    /// </summary>
    private static int JsonInteger(JsonElement value, string field) =>
        value.GetProperty(field) is { ValueKind: JsonValueKind.Number } number && number.TryGetInt32(out var result)
            ? result : throw Invalid(field, "Expected an integer, without rounding or unit conversion.");
    private static bool JsonBoolean(JsonElement value, string field) =>
        value.GetProperty(field).ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw Invalid(field, "Expected a JSON boolean.")
        };
    /// <summary>
    /// Only a leading sign is allowed. Inputs such as " 5", "1,000" and "1e3" are rejected.
    /// </summary>
    private static int Integer(string value, string field) =>
        int.TryParse(value, NumberStyles.AllowLeadingSign, Invariant, out var result) ? result : throw Invalid(field, "Expected an integer, without rounding or unit conversion.");
    private static bool Boolean(string value, string field) => value switch
    {
        "true" => true,
        "false" => false,
        _ => throw Invalid(field, "Expected true or false.")
    };
    /// <summary>
    /// Whitespace is rejected explicitly, and overflow to infinity fails IsFinite.
    /// </summary>
    private static double Decimal(string value, string field)
    {
        if (value.Length == 0 || value.Any(char.IsWhiteSpace) ||
            !double.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, Invariant, out var result) || !double.IsFinite(result))
            throw Invalid(field, "Expected a finite invariant number without thousands separators or unit symbols.");
        // Catches underflow. If "1e-400" parses to zero while its mantissa has a non-zero digit,
        // it is rejected, but "0.0e5" is accepted.
        if (result == 0 && value.TakeWhile(character => character is not ('E' or 'e')).Any(character => character is >= '1' and <= '9'))
            throw Invalid(field, "The decimal value is too small to represent without losing it to zero.");
        return result;
    }
    /// <summary>
    /// An empty cell means null, and anything else must match yyyy-MM-dd exactly.
    /// </summary>
    private static DateTime? ParseDate(string value, string field) =>
        value.Length == 0 ? null : DateTime.TryParseExact(value, "yyyy-MM-dd", Invariant, DateTimeStyles.None, out var result)
            ? result : throw Invalid(field, "Expected yyyy-MM-dd or an empty nullable date.");
    /// <summary>
    /// Accepts whole seconds or one to seven fractional digits, and the value must end in Z.
    /// </summary>
    private static DateTimeOffset UtcDate(string value) =>
        DateTimeOffset.TryParseExact(value, ["yyyy-MM-dd'T'HH:mm:ss'Z'","yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'"], Invariant,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var result)
            ? result : throw Invalid("ExportedAtUtc", "Expected an ISO UTC timestamp ending in Z.");
    private static string Number(int value) => value.ToString(Invariant);
    private static string Date(DateTime? value) => value?.ToString("yyyy-MM-dd", Invariant) ?? "";

    /// <summary>
    /// A value is escaped if it starts with the prefix, starts with a control character, has =, +,
    /// - or @ as its first non-whitespace character, or contains a lone CR or LF. For example, "
    /// =SUM(A1)" has '=' at index 2 and is escaped. CRLF pairs stay plain and are protected by
    /// quoting in AppendRow.
    /// </summary>
    private static string Escape(string value)
    {
        var first = 0;
        while (first < value.Length && char.IsWhiteSpace(value[first])) first++;
        if (value.StartsWith(EscapePrefix, StringComparison.Ordinal) || value.Length > 0 && char.IsControl(value[0]) ||
            (first < value.Length && "=+-@".Contains(value[first])) ||
            value.Select((character, index) => (character, index)).Any(item => item.character == '\r' && (item.index + 1 >= value.Length || value[item.index + 1] != '\n') ||
                item.character == '\n' && (item.index == 0 || value[item.index - 1] != '\r')))
            try { return EscapePrefix + Convert.ToBase64String(Utf8.GetBytes(value)); }
            catch (EncoderFallbackException) { throw Invalid("Text", "Invalid Unicode text cannot be encoded as UTF-8."); }
        return value;
    }
    /// <summary>
    /// Re-encoding must reproduce the text exactly, so each string has a single accepted escaped
    /// form. Invalid UTF-8 bytes throw DecoderFallbackException, which Read reports as invalid
    /// UTF-8.
    /// </summary>
    private static string Unescape(string value)
    {
        if (!value.StartsWith(EscapePrefix, StringComparison.Ordinal)) return value;
        try
        {
            var encoded = value[EscapePrefix.Length..];
            var bytes = Convert.FromBase64String(encoded);
            if (Convert.ToBase64String(bytes) != encoded) throw Invalid("Text", "Noncanonical reversible text escape.");
            return Utf8.GetString(bytes);
        }
        catch (FormatException) { throw Invalid("Text", "Invalid reversible text escape."); }
    }
    /// <summary>
    /// A cell containing a comma, quote, CR or LF is wrapped in quotes, with each quote doubled.
    /// Rows end in CRLF, so Write's output passes Read's line-ending check.
    /// </summary>
    private static void AppendRow(StringBuilder text, IEnumerable<string> fields) =>
        text.AppendJoin(',', fields.Select(value => value.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value)).Append("\r\n");
    /// <summary>
    /// Wraps all validator diagnostics in one exception.
    /// </summary>
    private static void RequireValid(PlanningExchangeValidationResult result)
    {
        if (!result.IsValid) throw new PlanningExchangeException("Invalid planning exchange document.", result.Diagnostics);
    }
    /// <summary>
    /// Builds a single diagnostic for one location, with the kind defaulting to InvalidFormat.
    /// </summary>
    private static PlanningExchangeException Invalid(string location, string detail, PlanningExchangeDiagnosticKind kind = PlanningExchangeDiagnosticKind.InvalidFormat) =>
        new("Invalid planning CSV.", new[] { new PlanningExchangeDiagnostic(kind, location, detail, true) });
}
