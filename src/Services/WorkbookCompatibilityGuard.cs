/*
 * Detects workbooks that carry internal sheets this build does not know, and lets the writer
 * record which internal sheets it produced. On write, DeclareWrittenSheets stores a JSON array of
 * underscore-prefixed sheet names in a custom document property, so it must run after every sheet
 * has been added. On read, Inspect opens the file as a zip package, validates xl/workbook.xml and
 * collects all sheet names. ReadManifest then parses that property from docProps/custom.xml.
 * Sheets named in the manifest but absent from SupportedSheets are reported, and AssertSupported
 * turns any such report into UnsupportedWorkbookDataException.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace Bribenia.Services;

public static class WorkbookCompatibilityGuard
{
    /// <summary>
    /// The property name is matched ignoring case, both when it is replaced on write and when it is
    /// found on read.
    /// </summary>
    public const string InternalSheetsPropertyName = "Bribenia.InternalSheets";
    private const string CustomPropertiesNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/custom-properties";
    private const string PropertyValueNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes";
    /// <summary>
    /// Size caps on the uncompressed zip entry, checked by ReadXml before parsing; the same numbers
    /// also limit the characters the XmlReader will read.
    /// </summary>
    private const int MaximumWorkbookMetadataBytes = 4194304;
    private const int MaximumCustomPropertiesBytes = 262144;
    private const string MainNamespace = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string StrictNamespace = "http://purl.oclc.org/ooxml/spreadsheetml/main";
    /// <summary>
    /// Internal sheet names this build can read; the lookup ignores case, so a declared "_diary"
    /// counts as known.
    /// </summary>
    private static readonly HashSet<string> SupportedSheets =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "_BribeniaExport","_BudgetMeta","_ItemLinks","_ElementProgress","_ElementProgressHistory","_Baseline","_BaselineAPU",
            "_Accounts","_Planning","_ResourceCodes","_Notes","_WorkCalendar","_PaymentStates","_PaymentLines","_ProgressHistory",
            "_Diary","_Materiales","_ItemIdentity","_ItemIds","_ItemFormulas","_Models","_LinksCompartidos","_ProgressStatements",
            "_CoverAssets","_PlanningConstraints","_PlanningClassification","_ChapterIds"
        };

    /// <summary>
    /// Only names starting with "_" are recorded, sorted ignoring case; for example, sheets
    /// "Resumen", "_Notes" and "_Baseline" give ["_Baseline","_Notes"].
    /// </summary>
    public static void DeclareWrittenSheets(ClosedXML.Excel.XLWorkbook workbook)
    {
        ArgumentNullException.ThrowIfNull(workbook);
        string[] written = workbook.Worksheets.Select(sheet => sheet.Name)
            .Where(name => name.StartsWith("_", StringComparison.Ordinal))
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();
        // Matches are copied with ToList before deleting, so the collection is not changed while
        // it is enumerated; removing every case variant leaves a single manifest, which
        // ReadManifest requires.
        foreach (ClosedXML.Excel.IXLCustomProperty property in workbook.CustomProperties
            .Where(p => string.Equals(p.Name, InternalSheetsPropertyName, StringComparison.OrdinalIgnoreCase)).ToList())
            workbook.CustomProperties.Delete(property.Name);
        workbook.CustomProperties.Add(InternalSheetsPropertyName, System.Text.Json.JsonSerializer.Serialize(written));
    }

    /// <summary>
    /// Returns every sheet name in the workbook, not only internal ones. A missing file or
    /// directory yields an empty list instead of an exception.
    /// </summary>
    public static IReadOnlyList<string> AssertSupported(string sourcePath)
    {
        IReadOnlyList<string> unknown = Inspect(sourcePath, out IReadOnlyList<string> present);
        if (unknown.Count > 0) throw new UnsupportedWorkbookDataException(unknown);
        return present;
    }

    public static IReadOnlyList<string> GetUnknownSheets(string sourcePath) => Inspect(sourcePath, out _);

    private static IReadOnlyList<string> Inspect(string sourcePath, out IReadOnlyList<string> present)
    {
        present = Array.Empty<string>();
        FileStream stream;
        // A file that exists but is locked or denied is wrapped by Unreadable rather than treated
        // as absent.
        try { stream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read); }
        catch (FileNotFoundException) { return Array.Empty<string>(); }
        catch (DirectoryNotFoundException) { return Array.Empty<string>(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw Unreadable(ex); }
        // Every validation failure below, including malformed XML or JSON, is rewrapped by
        // Unreadable, so callers get one exception type that carries a localized message and the
        // original cause.
        try
        {
            using FileStream file = stream;
            using ZipArchive archive = new(stream, ZipArchiveMode.Read);
            // Exactly one entry with this exact, case-sensitive path is accepted; zero or
            // duplicate entries make the package unreadable.
            ZipArchiveEntry[] workbookEntries = archive.Entries
                .Where(e => string.Equals(e.FullName, "xl/workbook.xml", StringComparison.Ordinal)).ToArray();
            if (workbookEntries.Length != 1)
                throw new InvalidDataException("Missing or duplicate workbook metadata.");
            // Both the transitional and the strict SpreadsheetML namespaces are accepted; child
            // lookups then use whichever one the root declared.
            XElement? root = ReadXml(workbookEntries[0], MaximumWorkbookMetadataBytes).Root;
            if (root is null || root.Name.LocalName != "workbook" ||
                (root.Name.NamespaceName != MainNamespace && root.Name.NamespaceName != StrictNamespace))
                throw new InvalidDataException("Unsupported workbook metadata structure.");
            XNamespace ns = root.Name.Namespace;
            XElement[] sheetCollections = root.Elements(ns + "sheets").ToArray();
            if (sheetCollections.Length != 1)
                throw new InvalidDataException("Missing or duplicate sheets collection.");
            XElement[] declaredSheets = sheetCollections[0].Elements().ToArray();
            // The whole file is rejected if the collection is empty, if any child is not a sheet
            // element, or if any sheet lacks a nonblank name.
            if (declaredSheets.Length == 0 || declaredSheets.Any(s =>
                s.Name != ns + "sheet" || string.IsNullOrWhiteSpace((string?)s.Attribute("name"))))
                throw new InvalidDataException("Invalid sheet metadata.");
            string[] all = declaredSheets.Select(s => (string?)s.Attribute("name")!).ToArray();
            // Names that differ only by case count as duplicates, which matches the
            // case-insensitive lookups used later.
            if (all.Distinct(StringComparer.OrdinalIgnoreCase).Count() != all.Length)
                throw new InvalidDataException("Duplicate sheet names.");
            // present is assigned only after validation succeeds, so it stays empty when any
            // exception is thrown.
            present = Array.AsReadOnly(all);

            HashSet<string>? declared = ReadManifest(archive);
            // Without a manifest, nothing is reported as unknown, so files written without
            // DeclareWrittenSheets pass whatever their sheet names.
            if (declared is null) return Array.Empty<string>();
            // Only sheets that are both in the workbook and declared in the manifest are checked.
            // For example, manifest ["_Diary","_Extra"] with sheets "_Diary", "_Extra" and "_Old"
            // yields ["_Extra"]; "_Old" is undeclared and ignored.
            return Array.AsReadOnly(all.Where(name => declared.Contains(name)
                && !SupportedSheets.Contains(name)).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray());
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or XmlException
            or JsonException or UnauthorizedAccessException)
        { throw Unreadable(ex); }
    }

    /// <summary>
    /// Returns null when either the custom properties part or the manifest property is absent, and
    /// throws InvalidDataException for any malformed or ambiguous form.
    /// </summary>
    private static HashSet<string>? ReadManifest(ZipArchive archive)
    {
        ZipArchiveEntry[] entries = archive.Entries
            .Where(e => string.Equals(e.FullName, "docProps/custom.xml", StringComparison.Ordinal)).ToArray();
        if (entries.Length == 0) return null;
        if (entries.Length != 1) throw new InvalidDataException("Duplicate custom properties metadata.");
        XDocument document = ReadXml(entries[0], MaximumCustomPropertiesBytes);
        XNamespace custom = CustomPropertiesNamespace, vt = PropertyValueNamespace;
        XElement? properties = document.Root;
        if (properties is null || properties.Name != custom + "Properties")
            throw new InvalidDataException("Invalid custom properties metadata.");
        XElement[] matches = properties.Elements(custom + "property")
            .Where(p => string.Equals((string?)p.Attribute("name"), InternalSheetsPropertyName, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (matches.Length == 0) return null;
        if (matches.Length != 1) throw new InvalidDataException("Duplicate Bribenia internal sheets manifest.");
        XElement[] values = matches[0].Elements().ToArray();
        // The property must hold a single vt:lpwstr element containing only text; other value
        // types are rejected rather than converted.
        if (values.Length != 1 || values[0].Name != vt + "lpwstr" || values[0].HasElements)
            throw new InvalidDataException("The Bribenia internal sheets manifest must be a string.");
        // Strict JSON only: no trailing commas, no comments, and a nesting depth of at most 3.
        using var json = JsonDocument.Parse(values[0].Value,
            new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 3 });
        if (json.RootElement.ValueKind != JsonValueKind.Array) throw new InvalidDataException("Invalid Bribenia internal sheets manifest.");
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (JsonElement value in json.RootElement.EnumerateArray())
        {
            if (value.ValueKind != JsonValueKind.String) throw new InvalidDataException("Invalid declared internal sheet name.");
            string? name = value.GetString();
            // Each entry must start with "_", have at most 31 characters, contain none of [ ] : *
            // ? / \, and not repeat an earlier entry ignoring case.
            if (string.IsNullOrWhiteSpace(name) || !name.StartsWith("_", StringComparison.Ordinal) ||
                name.Length > 31 || name.IndexOfAny(new[] { '[', ']', ':', '*', '?', '/', '\\' }) >= 0 || !result.Add(name))
                throw new InvalidDataException("Invalid or duplicate declared internal sheet name.");
        }
        return result;
    }

    private static XDocument ReadXml(ZipArchiveEntry entry, int maximumBytes)
    {
        // The entry's declared uncompressed size is checked before it is opened; an empty entry is
        // rejected as well as an oversized one.
        if (entry.Length <= 0 || entry.Length > maximumBytes) throw new InvalidDataException("Workbook metadata exceeds the supported size.");
        using Stream stream = entry.Open();
        using XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = maximumBytes
        });
        return XDocument.Load(reader);
    }

    private static InvalidDataException Unreadable(Exception cause) =>
        new(Helpers.L10n.Get("L_Workbook_CompatibilityUnreadable"), cause);
}

/// <summary>
/// Carries the unknown sheet names. Sheets holds its own array copy, so later changes to the passed
/// list do not show through. Because it derives from IOException, an IOException handler placed
/// before it will also catch it.
/// </summary>
public sealed class UnsupportedWorkbookDataException : IOException
{
    public IReadOnlyList<string> Sheets { get; }
    internal UnsupportedWorkbookDataException(IReadOnlyList<string> sheets)
        : base(MessageFor(sheets)) =>
        Sheets = Array.AsReadOnly(sheets.ToArray());

    private static string MessageFor(IReadOnlyList<string> sheets)
    {
        string template = Helpers.L10n.Get("L_Workbook_UnsupportedInternalSheets");
        string list = string.Join(", ", sheets);
        // If the lookup returns the key itself, the key and the list are joined directly;
        // otherwise the list, for example "_Extra, _Other", is formatted into the template as
        // argument {0}.
        return template == "L_Workbook_UnsupportedInternalSheets"
            ? "L_Workbook_UnsupportedInternalSheets: " + list
            : string.Format(System.Globalization.CultureInfo.CurrentCulture, template, list);
    }
}
