/*
 * Converts a planning exchange document to and from an xlsx workbook with exactly six sheets, one
 * table per sheet. The header row of each sheet holds the names of the row type's writable public
 * properties. Write validates the document, fills the sheets by reflection, saves them with
 * ClosedXML, then patches the raw worksheet XML for strings that need exact preservation. Read
 * first checks the package limits and collects raw cell text from the package XML. It then reads
 * each row through ClosedXML into a JsonObject keyed by property name, deserializes it and
 * validates the whole document. WriteAtomic chains Write with two Read checks before replacing the
 * target file.
 */
using System.Collections;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Linq;
using ClosedXML.Excel;
using Bribenia.Models;

namespace Bribenia.Services;

public static class PlanningExchangeExcelCodec {
    /// <summary>
    /// Limit on the compressed workbook size (32 MiB), checked when writing and again on every read
    /// path.
    /// </summary>
    public const int MaxFileBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Caps the sum of declared uncompressed part sizes in CheckPackage and the characters per XML
    /// part in LoadXml.
    /// </summary>
    private const long MaxExpandedBytes = 192L * 1024 * 1024;
    /// <summary>
    /// Read requires exactly this set of sheet names. PreserveLiteralText derives the part name
    /// sheetN.xml from a name's index here, so the order must match the order in which Write adds
    /// the sheets.
    /// </summary>
    private static readonly string[] Sheets = ["Manifest", "Tasks", "Dependencies", "Calendar", "CalendarExceptions", "Scope"];
    /// <summary>
    /// Deserialization fails on any JSON member the target type does not map, including members
    /// inside list cells; WriteCell also uses these options to serialize complex values.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };

    public static byte[] Write(PlanningExchangeDocument document) {
        RequireValid(document);
        // A document that passed RequireValid can still carry UnknownOptionalCapability
        // diagnostics. These are re-raised as blocking UnsupportedExtension diagnostics, so Write
        // throws instead of producing a workbook.
        var optional = PlanningExchangeValidator.Validate(document).Diagnostics
            .Where(static diagnostic => diagnostic.Kind == PlanningExchangeDiagnosticKind.UnknownOptionalCapability)
            .ToArray();
        if (optional.Length > 0) {
            throw new PlanningExchangeException(
                "The original file is required to retain unknown optional extension data.",
                optional.Select(static diagnostic => diagnostic with {
                    Kind = PlanningExchangeDiagnosticKind.UnsupportedExtension,
                    IsBlocking = true
                }));
        }
        using var book = new XLWorkbook();
        // Sheet name to cell address (for example "B3") to the original string. WriteTable fills
        // it and PreserveLiteralText applies it after saving.
        var literalTexts = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        // Single-object tables are wrapped in a one-element collection so every sheet goes through
        // the same row writer.
        WriteTable(book, "Manifest", [document.Manifest], literalTexts);
        WriteTable(book, "Tasks", document.Tasks, literalTexts);
        WriteTable(book, "Dependencies", document.Dependencies, literalTexts);
        WriteTable(book, "Calendar", [document.Calendar], literalTexts);
        WriteTable(book, "CalendarExceptions", document.CalendarExceptions, literalTexts);
        WriteTable(book, "Scope", document.Scope, literalTexts);
        using var stream = new MemoryStream();
        book.SaveAs(stream, new ClosedXML.Excel.SaveOptions {
            EvaluateFormulasBeforeSaving = false
        });
        // Only the saved size is checked here; the patching in PreserveLiteralText happens after
        // this check.
        if (stream.Length > MaxFileBytes) throw Error(PlanningExchangeDiagnosticKind.LimitExceeded, "Workbook", "File size");
        return PreserveLiteralText(stream.ToArray(), literalTexts);
    }

    public static PlanningExchangeDocument Read(string path) {
        // Checks the length before loading the whole file into memory; the byte overload repeats
        // the check.
        if (new FileInfo(path).Length > MaxFileBytes) throw Error(PlanningExchangeDiagnosticKind.LimitExceeded, "Workbook", "File size");
        return Read(File.ReadAllBytes(path));
    }

    public static PlanningExchangeDocument Read(byte[] bytes) {
        ArgumentNullException.ThrowIfNull(bytes);
        try {
            CheckPackage(bytes);
            // Raw text is collected before ClosedXML opens the workbook. ReadTable prefers it over
            // ClosedXML's cell values for text cells.
            var rawStrings = ReadPackageStrings(bytes);
            using var stream = new MemoryStream(bytes, writable: false);
            using var book = new XLWorkbook(stream);
            // Set equality rejects both missing sheets and any extra sheet.
            if (!book.Worksheets.Select(static sheet => sheet.Name).ToHashSet(StringComparer.Ordinal).SetEquals(Sheets))
                throw Error(PlanningExchangeDiagnosticKind.InvalidFormat, "Workbook", "Expected planning exchange sheets only");
            foreach (var sheet in book.Worksheets)
                foreach (var cell in sheet.CellsUsed(XLCellsUsedOptions.Contents))
                    if (cell.HasFormula) throw Error(PlanningExchangeDiagnosticKind.FormulaNotAllowed, $"{sheet.Name}!{cell.Address}", "Formula");
            // A row cap of 1 makes ReadTable reject a second data row. The count check below
            // catches a sheet with only a header.
            var manifest = ReadTable<PlanningExchangeManifest>(book, "Manifest", 1, rawStrings);
            var calendar = ReadTable<PlanningExchangeCalendar>(book, "Calendar", 1, rawStrings);
            if (manifest.Count != 1 || calendar.Count != 1) throw Error(PlanningExchangeDiagnosticKind.CountMismatch, "Workbook", "Manifest and Calendar require one row");
            var document = new PlanningExchangeDocument {
                Manifest = manifest[0], Calendar = calendar[0],
                Tasks = ReadTable<PlanningExchangeTask>(book, "Tasks", PlanningExchangeValidator.MaxTasks, rawStrings),
                Dependencies = ReadTable<PlanningExchangeDependency>(book, "Dependencies", PlanningExchangeValidator.MaxDependencies, rawStrings),
                CalendarExceptions = ReadTable<PlanningExchangeCalendarException>(book, "CalendarExceptions", PlanningExchangeValidator.MaxExceptions, rawStrings),
                Scope = ReadTable<PlanningExchangeScopeEntry>(book, "Scope", 1_000, rawStrings)
            };
            // Documents that were read pass the same validation that Write requires.
            RequireValid(document);
            return document;
        }
        catch (PlanningExchangeException) {
            // Rethrown unchanged so its diagnostics are not replaced by the generic InvalidFormat
            // below.
            throw;
        }
        catch (Exception ex) when (ex is InvalidDataException or FormatException or JsonException or ArgumentException or XmlException) {
            // Only the listed exception types are mapped, with the type name as the detail; any
            // other exception propagates as is.
            throw Error(PlanningExchangeDiagnosticKind.InvalidFormat, "Workbook", ex.GetType().Name);
        }
    }

    public static void WriteAtomic(PlanningExchangeDocument document, string path) {
        // The bytes are parsed back in memory before touching disk, and the temporary file is
        // parsed again after writing. This confirms both the output and the written copy can be
        // read.
        var bytes = Write(document);
        Read(bytes);
        var full = Path.GetFullPath(path);
        // The temporary name sits in the target's directory, starts with a dot and carries a
        // random GUID, for example ".plan.3f2a….xlsx".
        var temporary = Path.Combine(Path.GetDirectoryName(full)!, $".{Path.GetFileNameWithoutExtension(full)}.{Guid.NewGuid():N}.xlsx");
        try {
            File.WriteAllBytes(temporary, bytes);
            Read(temporary);
            ExportService.AtomicReplace(temporary, full);
        }
        finally {
            // Runs after success or after any failed step, removing the temporary file whenever it
            // still exists.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static void CheckPackage(byte[] bytes) {
        if (bytes.Length == 0 || bytes.Length > MaxFileBytes) throw Error(PlanningExchangeDiagnosticKind.LimitExceeded, "Workbook", "File size");
        // Reads only the zip central directory and entry names; no part content is opened here.
        using var archive = new ZipArchive(new MemoryStream(bytes, writable: false), ZipArchiveMode.Read);
        long expanded = 0;
        if (archive.Entries.Count > 2048) throw Error(PlanningExchangeDiagnosticKind.LimitExceeded, "Workbook", "Package parts");
        foreach (var entry in archive.Entries) {
            // Adds each entry's declared uncompressed Length and fails as soon as the running
            // total passes 192 MiB.
            expanded += entry.Length;
            if (expanded > MaxExpandedBytes) throw Error(PlanningExchangeDiagnosticKind.LimitExceeded, "Workbook", "Expanded package size");
            // Part names are compared case-insensitively, so "XL/VbaProject.bin" is rejected too.
            if (entry.FullName.StartsWith("xl/externalLinks/", StringComparison.OrdinalIgnoreCase) ||
                entry.FullName.Equals("xl/vbaProject.bin", StringComparison.OrdinalIgnoreCase))
                throw Error(PlanningExchangeDiagnosticKind.InvalidFormat, "Workbook", "External links or macros");
        }
    }

    /// <summary>
    /// Both WriteTable and ReadTable use this list. Metadata-token order keeps the column order
    /// stable for a given compiled type, and ReadTable requires the column count to equal the
    /// length of this list.
    /// </summary>
    private static PropertyInfo[] Properties<T>() => typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public)
        .Where(static property => property.CanRead && property.CanWrite).OrderBy(static property => property.MetadataToken).ToArray();

    /// <summary>
    /// Row 1 holds property names and data starts at row 2, so item n lands on row n + 1.
    /// </summary>
    private static void WriteTable<T>(XLWorkbook book, string name, IEnumerable<T> rows, Dictionary<string, Dictionary<string, string>> literalTexts) {
        var sheet = book.AddWorksheet(name);
        var properties = Properties<T>();
        for (var i = 0; i < properties.Length; ++i) sheet.Cell(1, i + 1).Value = properties[i].Name;
        var row = 2;
        foreach (var item in rows) {
            if (row > XLHelper.MaxRowNumber) throw Error(PlanningExchangeDiagnosticKind.LimitExceeded, name, "Rows");
            for (var column = 0; column < properties.Length; ++column) {
                var cell = sheet.Cell(row, column + 1);
                var value = properties[column].GetValue(item);
                WriteCell(cell, value);
                // Strings with a leading apostrophe or a carriage return are recorded by cell
                // address. PreserveLiteralText then rewrites them as inline strings in the saved
                // XML.
                if (value is string text && (text.StartsWith('\'') || text.Contains('\r'))) {
                    if (!literalTexts.TryGetValue(name, out var replacements)) literalTexts[name] = replacements = new(StringComparer.Ordinal);
                    replacements[cell.Address.ToString()!] = text;
                }
            }
            row++;
        }
        sheet.Row(1).Style.Font.Bold = true;
        sheet.Row(1).Style.Fill.BackgroundColor = XLColor.FromHtml("#E8EFF4");
        sheet.SheetView.FreezeRows(1);
        sheet.Columns(1, properties.Length).Width = 22;
        // Widens the task Name column to 48 after all columns were set to 22.
        if (name == "Tasks") sheet.Column(Array.FindIndex(properties, static p => p.Name == nameof(PlanningExchangeTask.Name)) + 1).Width = 48;
    }

    /// <summary>
    /// Reopens the saved package in update mode and, for each sheet with recorded cells, rewrites
    /// matching c elements as inline strings. Returns the input unchanged when nothing was
    /// recorded.
    /// </summary>
    private static byte[] PreserveLiteralText(byte[] bytes, Dictionary<string, Dictionary<string, string>> replacements) {
        if (replacements.Count == 0) return bytes;
        using var output = new MemoryStream();
        output.Write(bytes);
        using (var archive = new ZipArchive(output, ZipArchiveMode.Update, leaveOpen: true)) {
            var ns = (XNamespace)"http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            foreach (var (name, cells) in replacements) {
                var part = $"xl/worksheets/sheet{Array.IndexOf(Sheets, name) + 1}.xml";
                var entry = archive.GetEntry(part) ?? throw new InvalidDataException("Missing worksheet part.");
                XDocument document;
                using (var stream = entry.Open()) document = XDocument.Load(stream, System.Xml.Linq.LoadOptions.PreserveWhitespace);
                foreach (var element in document.Descendants(ns + "c")) {
                    // Cells are matched by their r attribute; a cell without r looks up "" and is
                    // skipped.
                    if (!cells.TryGetValue((string?)element.Attribute("r") ?? "", out var text)) continue;
                    element.SetAttributeValue("t", "inlineStr");
                    // Removes the previous value children (such as a shared-string v) before
                    // adding the inline is/t content.
                    element.Elements().Remove();
                    element.Add(new XElement(ns + "is", new XElement(ns + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), EncodeSpreadsheetString(text))));
                }
                // Deleting and recreating the entry replaces the whole part instead of overwriting
                // its bytes in place.
                entry.Delete();
                using var writeStream = archive.CreateEntry(part).Open();
                // Entitize writes line feeds as character references, so XML line-end
                // normalization on read cannot alter them. Carriage returns are already escaped by
                // EncodeSpreadsheetString.
                using var writer = XmlWriter.Create(writeStream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), NewLineHandling = NewLineHandling.Entitize });
                document.Save(writer);
            }
        }
        return output.ToArray();
    }

    /// <summary>
    /// Applies the spreadsheet _xHHHH_ escape. A literal "_x0041_" gets its underscore escaped to
    /// "_x005F_x0041_", which DecodeSpreadsheetString turns back into "_x0041_" rather than "A".
    /// </summary>
    private static string EncodeSpreadsheetString(string text) {
        var output = new StringBuilder(text.Length);
        for (var index = 0; index < text.Length; ++index) {
            var character = text[index];
            if (character == '_' && index + 6 < text.Length && text[index + 1] == 'x' && text[index + 6] == '_' &&
                text.AsSpan(index + 2, 4).ToString().All(Uri.IsHexDigit)) {
                output.Append("_x005F_");
            }
            else if (char.IsHighSurrogate(character) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1])) {
                // A valid surrogate pair is copied as is; both halves are consumed by advancing
                // the index.
                output.Append(character).Append(text[++index]);
            }
            else if (character == '\r' || !XmlConvert.IsXmlChar(character)) {
                // Carriage returns and characters XML cannot hold are escaped, for example '\r'
                // becomes "_x000D_" and U+0001 becomes "_x0001_". A lone surrogate also fails
                // IsXmlChar and is escaped.
                output.Append("_x").Append(((int)character).ToString("X4", CultureInfo.InvariantCulture)).Append('_');
            }
            else output.Append(character);
        }
        return output.ToString();
    }

    /// <summary>
    /// Builds a map from "Sheet!A1" to the exact text of every string-typed cell (inlineStr, shared
    /// s, or str), resolving each sheet through the workbook relationships. Duplicate relationship
    /// Ids make ToDictionary throw ArgumentException, which Read maps to InvalidFormat.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadPackageStrings(byte[] bytes) {
        using var archive = new ZipArchive(new MemoryStream(bytes, writable: false), ZipArchiveMode.Read);
        XNamespace sheetNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        XNamespace relNs = "http://schemas.openxmlformats.org/package/2006/relationships";
        XNamespace officeRel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        // Concatenates direct t children and t elements inside rich-text r runs; other children
        // such as phonetic runs are ignored.
        static string ReadString(XElement? root, XNamespace sheetNs) => root is null ? "" : string.Concat(root.Elements().SelectMany(
            element => element.Name == sheetNs + "t" ? [element] : element.Name == sheetNs + "r" ? element.Elements(sheetNs + "t") : Enumerable.Empty<XElement>()).Select(
            element => DecodeSpreadsheetString(element.Value)));
        var sharedEntry = archive.GetEntry("xl/sharedStrings.xml");
        // Shared strings are kept in document order because a cell's v value is an index into this
        // array.
        var shared = sharedEntry is null ? [] : LoadXml(sharedEntry).Root!.Elements(sheetNs + "si").Select(si => ReadString(si, sheetNs)).ToArray();
        var workbookEntry = archive.GetEntry("xl/workbook.xml");
        var workbookRelationships = archive.GetEntry("xl/_rels/workbook.xml.rels");
        if (workbookEntry is null || workbookRelationships is null) throw Error(PlanningExchangeDiagnosticKind.InvalidFormat, "Workbook", "Missing workbook relationships");
        var relationships = LoadXml(workbookRelationships).Root!.Elements(relNs + "Relationship")
            .ToDictionary(element => (string?)element.Attribute("Id") ?? "", StringComparer.Ordinal);
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var sheet in LoadXml(workbookEntry).Descendants(sheetNs + "sheet")) {
            var sheetName = (string?)sheet.Attribute("name") ?? "";
            var relationshipId = (string?)sheet.Attribute(officeRel + "id") ?? "";
            if (!relationships.TryGetValue(relationshipId, out var relationship) || (string?)relationship.Attribute("TargetMode") == "External")
                throw Error(PlanningExchangeDiagnosticKind.InvalidFormat, sheetName, "Invalid worksheet relationship");
            var target = (string?)relationship.Attribute("Target") ?? "";
            // Resolves the target against a synthetic base: "worksheets/sheet1.xml" becomes path
            // /xl/worksheets/sheet1.xml. A target carrying its own scheme or host changes the host
            // and is rejected.
            var uri = new Uri(new Uri("https://package.invalid/xl/workbook.xml"), target);
            if (uri.Host != "package.invalid") throw Error(PlanningExchangeDiagnosticKind.InvalidFormat, sheetName, "External worksheet relationship");
            // Unescapes percent-encoded names, for example "%20" becomes a space, before looking
            // up the entry.
            var worksheetEntry = archive.GetEntry(Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'))) ??
                throw Error(PlanningExchangeDiagnosticKind.InvalidFormat, sheetName, "Missing worksheet part");
            foreach (var cell in LoadXml(worksheetEntry).Descendants(sheetNs + "c")) {
                var type = (string?)cell.Attribute("t");
                var reference = (string?)cell.Attribute("r") ?? "";
                string? value = null;
                if (type == "inlineStr") value = ReadString(cell.Element(sheetNs + "is"), sheetNs);
                else if (type == "s") {
                    if (!int.TryParse(cell.Element(sheetNs + "v")?.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var index) ||
                        index < 0 || index >= shared.Length) throw Error(PlanningExchangeDiagnosticKind.InvalidFormat, sheetName + "!" + reference, "Invalid shared string index");
                    value = shared[index];
                }
                else if (type == "str") value = DecodeSpreadsheetString(cell.Element(sheetNs + "v")?.Value ?? "");
                // A repeated reference in the same sheet fails. Text cells lacking r all share the
                // key "Sheet!", so a second such cell fails as well.
                if (value is not null && !values.TryAdd(sheetName + "!" + reference, value))
                    throw Error(PlanningExchangeDiagnosticKind.InvalidFormat, sheetName + "!" + reference, "Duplicate text cell");
            }
        }
        return values;
    }

    private static XDocument LoadXml(ZipArchiveEntry part) {
        using var stream = part.Open();
        // DTDs are prohibited and no resolver is set, so parts cannot pull in external entities;
        // the character cap bounds each part.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaxExpandedBytes,
            IgnoreWhitespace = false
        });
        return XDocument.Load(reader, System.Xml.Linq.LoadOptions.PreserveWhitespace);
    }

    /// <summary>
    /// Replaces each _xHHHH_ sequence with its UTF-16 unit, for example "_x000D_" becomes '\r'. Any
    /// other underscore is kept as is.
    /// </summary>
    private static string DecodeSpreadsheetString(string text) {
        var output = new StringBuilder(text.Length);
        for (var index = 0; index < text.Length; ++index) {
            if (text[index] == '_' && index + 6 < text.Length && text[index + 1] == 'x' && text[index + 6] == '_' && ushort.TryParse(text.AsSpan(index + 2, 4),
                NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value)) {
                output.Append((char)value);
                index += 6;
            }
            else output.Append(text[index]);
        }
        return output.ToString();
    }

    private static void WriteCell(IXLCell cell, object? value) {
        // Null values leave the cell blank, which ReadValue turns into null for nullable
        // properties.
        if (value is null) return;
        switch (value) {
            case int integer:
                cell.Value = integer;
                return;
            case double number:
                // Doubles are stored as round-trip text in a text-formatted cell, so 0.1 stays
                // "0.1". ReadValue parses this text back.
                cell.Style.NumberFormat.Format = "@";
                cell.Value = number.ToString("R", CultureInfo.InvariantCulture);
                return;
            case bool logical:
                cell.Value = logical;
                return;
        }
        // Dates become yyyy-MM-dd and offsets become UTC with seven fractional digits. Anything
        // else, such as lists, is written as JSON using the strict options.
        var text = value switch {
            string literal => literal,
            DateTime date => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            DateTimeOffset offset => offset.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture),
            _ => JsonSerializer.Serialize(value, Json)
        };
        if (text.Length > PlanningExchangeValidator.MaxCellCharacters) throw Error(PlanningExchangeDiagnosticKind.LimitExceeded, cell.Address.ToString()!, "Cell text");
        cell.Style.NumberFormat.Format = "@";
        cell.Value = XLCellValue.FromObject(text);
    }

    /// <summary>
    /// Headers are located by name, so columns may appear in any order. The column count must match
    /// exactly, and maxRows counts data rows only, excluding the header.
    /// </summary>
    private static IReadOnlyList<T> ReadTable<T>(XLWorkbook book, string name, int maxRows, IReadOnlyDictionary<string, string> rawStrings) {
        var sheet = book.Worksheet(name);
        var properties = Properties<T>();
        var columns = sheet.LastColumnUsed(XLCellsUsedOptions.Contents)?.ColumnNumber() ?? 0;
        var rows = sheet.LastRowUsed(XLCellsUsedOptions.Contents)?.RowNumber() ?? 0;
        if (columns != properties.Length || rows < 1) throw Error(PlanningExchangeDiagnosticKind.InvalidFormat, name, "Missing or extra columns");
        if (rows - 1 > maxRows) throw Error(PlanningExchangeDiagnosticKind.LimitExceeded, name, "Rows");
        var headers = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var column = 1; column <= columns; ++column) if (!headers.TryAdd(sheet.Cell(1, column).GetString(), column))
                throw Error(PlanningExchangeDiagnosticKind.InvalidFormat, name, "Duplicate header");
        if (!properties.All(property => headers.ContainsKey(property.Name))) throw Error(PlanningExchangeDiagnosticKind.InvalidFormat, name, "Unknown or missing header");
        var items = new List<T>();
        for (var row = 2; row <= rows; ++row) {
            var json = new JsonObject();
            foreach (var property in properties) {
                var cell = sheet.Cell(row, headers[property.Name]);
                var location = $"{name}!{cell.Address}";
                // Raw package text wins when present. Cells that are not string-typed in the XML
                // fall back to ClosedXML's value in ReadValue.
                rawStrings.TryGetValue(location, out var text);
                json[property.Name] = ReadValue(cell, property.PropertyType, location, text);
            }
            // Deserialization failures report the sheet and row, for example "Tasks:7".
            try { items.Add(json.Deserialize<T>(Json)!); } catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException)
                    { throw Error(PlanningExchangeDiagnosticKind.InvalidFormat, $"{name}:{row}", ex.GetType().Name); }
        }
        return items;
    }

    /// <summary>
    /// Numeric cells are rendered with "R", so an int cell holding 5 yields "5". A cell holding 5.5
    /// fails int parsing and reaches the final throw.
    /// </summary>
    private static JsonNode? ReadValue(IXLCell cell, Type declaredType, string location, string? rawText) {
        var text = rawText ?? (cell.DataType != XLDataType.Number ? cell.GetString() : cell.GetDouble().ToString("R", CultureInfo.InvariantCulture));
        if (text.Length > PlanningExchangeValidator.MaxCellCharacters) throw Error(PlanningExchangeDiagnosticKind.LimitExceeded, location, "Cell text");
        var nullable = Nullable.GetUnderlyingType(declaredType);
        // For a nullable property, an empty cell yields JSON null before any type check.
        if (nullable is not null && text.Length == 0) return null;
        var type = nullable ?? declaredType;
        if (type == typeof(string)) {
            // A string property accepts only a text cell or an empty one, which yields "".
            if (cell.DataType != XLDataType.Text && !cell.IsEmpty()) throw Error(PlanningExchangeDiagnosticKind.InvalidValue, location,
                "Expected explicit text; numeric identifiers may have lost precision or leading zeros");
            return JsonValue.Create(text);
        }
        // Only an optional sign is allowed, so "5.0" and "1e3" fall through to the error.
        if (type == typeof(int) && int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var integer))
                return JsonValue.Create(integer);
        if (type == typeof(double) && double.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
            CultureInfo.InvariantCulture, out var number) && double.IsFinite(number) && (number != 0 || !text.Split('e', 'E')[0].Any(static character => character is >= '1' and <= '9'))) return JsonValue.Create(number);
        if (type == typeof(bool) && bool.TryParse(text, out var logical)) return JsonValue.Create(logical);
        if (type == typeof(DateTime)) {
            // A native date cell is accepted only at midnight; both branches emit yyyy-MM-dd text
            // for the deserializer.
            if (cell.DataType == XLDataType.DateTime && cell.GetDateTime().TimeOfDay == TimeSpan.Zero) return JsonValue.Create(cell.GetDateTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            if (DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                return JsonValue.Create(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        // The text must end in Z and have either no fraction or up to seven fractional digits.
        if (type == typeof(DateTimeOffset) && text.EndsWith('Z') && DateTimeOffset.TryParseExact(text,
            ["yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var offset))
                return JsonValue.Create(offset);
        if (type == typeof(IReadOnlyList<int>) || type == typeof(IReadOnlyList<PlanningExchangeCapability>)) try {
            var array = JsonNode.Parse(text, documentOptions: new() { MaxDepth = 8 });
            if (array is not JsonArray) throw new JsonException();
            // Each capability item must be an object with exactly the keys Name and Required.
            if (type == typeof(IReadOnlyList<PlanningExchangeCapability>)) foreach (var item in (JsonArray)array)
                if (item is not JsonObject obj || obj.Count != 2 || !obj.ContainsKey("Name") || !obj.ContainsKey("Required")) throw new JsonException();
            return array;
        }
        catch (JsonException) { }
        throw Error(PlanningExchangeDiagnosticKind.InvalidValue, location, "Expected " + declaredType.Name);
    }

    private static void RequireValid(PlanningExchangeDocument document) {
        var result = PlanningExchangeValidator.Validate(document);
        if (!result.IsValid) throw new PlanningExchangeException("Invalid planning exchange document.", result.Diagnostics);
    }

    /// <summary>
    /// Wraps a single blocking diagnostic for the given location and detail.
    /// </summary>
    private static PlanningExchangeException Error(PlanningExchangeDiagnosticKind kind, string location, string detail)
        => new("Invalid planning exchange workbook.", [new(kind, location, detail, true)]);
}
