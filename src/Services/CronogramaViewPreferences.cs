/*
 * Keeps the schedule view's visual preferences (left panel width, per-column width, star sizing,
 * order and visibility, duration unit, and the analysis panel's kind, open state and height) in a
 * versioned JSON file inside a data folder. Load calls Read, which sorts the file into Missing,
 * Supported, Corrupt, Future or Unavailable, and parses only recognised, valid values through
 * ParsePreferences and ParseColumn. Unknown keys are kept as cloned JsonElements in ExtraFields.
 * Save reads the file again and refuses when it is unreadable, or when it is a later version and
 * no reset was asked for. Otherwise it merges through Serialize and writes a unique temp file that
 * File.Move puts in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using Bribenia.Helpers;

namespace Bribenia.Services;

// Preferencias visuales del cronograma, nunca parte del JSON de proyecto.
// Incluyen la elección de curva (interpretación P vs S) y la posición/estado
// del panel de análisis. Las claves nuevas son opcionales y su ausencia usa un
// valor seguro; el esquema posterior se respeta al leer y se conserva en un reemplazo
// autorizado. Una versión posterior registrada nunca se modifica sin esa autorización.
/// <summary>Preferencias visuales re-aplicables.</summary>
public sealed class CronogramaViewPreferences
{
    // Null = sin ancho explícito guardado.
    public double? LeftPanelWidthDip { get; set; }
    /// <summary>
    /// Keys are column names compared ordinally. When a file repeats a column name, ParseColumn
    /// keeps only the first one.
    /// </summary>
    public Dictionary<string, CronogramaColumnPreference> Columns { get; set; } =
        new(StringComparer.Ordinal);

    /// <summary>"days" | "hours"; desconocido o ausente = días.</summary>
    public string DurationUnit { get; set; } = "days";
    /// <summary>"workload" | "curve" | "cashflow"; desconocido = workload.</summary>
    public string AnalysisKind { get; set; } = "workload";
    public bool AnalysisOpen { get; set; } = true;
    /// <summary>
    /// Serialize also falls back to 160 whenever this value is not a positive finite number.
    /// </summary>
    public double AnalysisHeightDip { get; set; } = 160;

    /// <summary>
    /// Holds top-level keys the parser does not recognise so a later save can write them back. A
    /// reset drops them. Being internal, only this assembly's service fills it.
    /// </summary>
    internal Dictionary<string, JsonElement> ExtraFields { get; } =
        new(StringComparer.Ordinal);
}

/// <summary>
/// Every field is nullable: null means the file had no valid value for it, and SerializeColumn then
/// leaves the key out.
/// </summary>
public sealed class CronogramaColumnPreference
{
    /// <summary>
    /// Whenever IsStar is true this width is discarded, both when parsing and when serializing.
    /// </summary>
    public double? WidthDip { get; set; }
    public bool? IsStar { get; set; }
    public int? DisplayOrder { get; set; }
    public bool? Visible { get; set; }

    internal Dictionary<string, JsonElement> ExtraFields { get; } =
        new(StringComparer.Ordinal);
}

/// <summary>
/// Result of Load: the preferences to apply, plus whether a later Save should be allowed.
/// </summary>
public sealed class CronogramaViewPreferencesLoadResult
{
    public CronogramaViewPreferences Preferences { get; init; } = new();
    /// <summary>
    /// False cuando el archivo pertenecía a una versión posterior o no pudo leerse:
    /// aplicar la vista inicial está permitido, pero guardar desde ese estado NO
    /// sobrescribe el archivo.
    /// </summary>
    public bool CanSave { get; init; } = true;
}

/// <summary>Persistencia UTF-8 atómica en la carpeta de datos, nunca en el modelo/proyecto.</summary>
public static class CronogramaViewPreferencesService
{
    private const string FileName = "cronograma-view.json";
    /// <summary>
    /// A file whose numeric Version is above this is treated as Future. Every save writes this
    /// value as its Version.
    /// </summary>
    private const int CurrentVersion = 1;

    /// <summary>
    /// A null folder resolves to CarpetaDeDatos.Raiz in FilePath. Missing and Corrupt files stay
    /// saveable so the next save can replace them. Any unexpected exception gives default
    /// preferences with CanSave false.
    /// </summary>
    public static CronogramaViewPreferencesLoadResult Load(string? folder = null)
    {
        try
        {
            var stored = Read(FilePath(folder));
            return new CronogramaViewPreferencesLoadResult
            {
                Preferences = stored.Preferences,
                CanSave = stored.Kind != ReadKind.Future &&
                          stored.Kind != ReadKind.Unavailable
            };
        }
        catch (Exception ex)
        {
            Warn("No se pudieron leer las preferencias de vista", ex);
            return new CronogramaViewPreferencesLoadResult { CanSave = false };
        }
    }

    /// <summary>
    /// Escribe con un nombre temporal único y <c>File.Move(REPLACE_EXISTING)</c>.
    /// Nunca hace <c>File.Delete</c> antes del reemplazo, así un fallo no deja el
    /// archivo oficial vacío. Un archivo corrupto o con esquema posterior se conserva
    /// con un nombre único; solo un reemplazo explícito también preserva el posterior.
    /// </summary>
    public static bool Save(
        CronogramaViewPreferences preferences,
        string? folder = null,
        bool reset = false)
    {
        // Tracks a temp file that still needs deleting. It is cleared right after the move
        // succeeds, so the finally block only removes leftovers.
        string? temp = null;
        try
        {
            if (preferences == null) throw new ArgumentNullException(nameof(preferences));
            var file = FilePath(folder);
            // The file is read again here instead of trusting an earlier Load, so the decision
            // reflects what is on disk now. The caller's CanSave flag is not checked by this
            // method.
            var existing = Read(file);
            if (existing.Kind == ReadKind.Unavailable) return false;
            if (existing.Kind == ReadKind.Future && !reset)
            {
                Logger.LogWarning("[CronogramaView] La configuración pertenece a una versión posterior. No se sobrescribió.");
                return false;
            }

            // Extras and columns from disk are merged only for a Supported file when not
            // resetting. Missing and Corrupt files contribute nothing, and Future is reached here
            // only with reset.
            var json = Serialize(
                preferences,
                !reset && existing.Kind == ReadKind.Supported ? existing.Preferences : null,
                reset);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Before the official file is replaced, a corrupt file's bytes, or a later-version
            // file's bytes on reset, are copied aside so nothing unreadable is lost.
            if (existing.Original != null &&
                (existing.Kind == ReadKind.Corrupt ||
                 (reset && existing.Kind == ReadKind.Future)))
            {
                var suffix = existing.Kind == ReadKind.Corrupt
                    ? ".corrupt."
                    : ".reset.";
                // WriteNewFile uses CreateNew, so the Guid in "N" format (32 hex digits) keeps
                // each backup name unique, for example cronograma-view.json.corrupt.<guid>.
                WriteNewFile(file + suffix + Guid.NewGuid().ToString("N"), existing.Original);
            }

            temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // Written as UTF-8 without a BOM. Read also strips a BOM if one is present.
            WriteNewFile(temp, new UTF8Encoding(false).GetBytes(json));
            // With overwrite the official file is swapped in one call and never deleted first. If
            // this throws, the old file remains and the finally block removes the temp.
            File.Move(temp, file, overwrite: true);
            temp = null;
            return true;
        }
        catch (Exception ex)
        {
            Warn("No se pudieron guardar las preferencias de vista; el archivo anterior se conserva", ex);
            return false;
        }
        finally
        {
            // Errors while deleting the temp file are swallowed so cleanup cannot mask the result
            // already returned.
            if (temp != null)
            {
                try { File.Delete(temp); }
                catch { }
            }
        }
    }

    private static string FilePath(string? folder)
        => Path.Combine(CarpetaDeDatos.Destino(folder ?? CarpetaDeDatos.Raiz, nameof(CronogramaViewPreferencesService)), FileName);

    /// <summary>
    /// Two separate try blocks: access failures return Unavailable with no bytes. Decoding or JSON
    /// failures return Corrupt and keep the bytes so Save can back them up.
    /// </summary>
    private static Stored Read(string file)
    {
        byte[] originalBytes;
        try
        {
            if (!File.Exists(file))
            {
                return new Stored(ReadKind.Missing, new CronogramaViewPreferences());
            }
            originalBytes = File.ReadAllBytes(file);
        }
        catch (Exception ex)
        {
            Warn("No se pudo acceder a la configuración; no se reemplazará", ex);
            return new Stored(ReadKind.Unavailable, new CronogramaViewPreferences());
        }
        try
        {
            // The throwing UTF8Encoding raises DecoderFallbackException on invalid bytes, which
            // the filter below turns into Corrupt.
            var text = new UTF8Encoding(false, true).GetString(originalBytes).TrimStart('\uFEFF');
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new JsonException("La raíz de preferencias debe ser un objeto.");
            }

            var future = false;
            var versionInvalid = false;
            // Every Version property is checked, duplicates included, and Future takes priority
            // over invalid. Version 1.5 is greater than 1, so it is Future. Version 0.5 fails
            // TryGetInt32, so it is invalid and Corrupt. A string "1" or -1 is also invalid, and a
            // missing Version counts as supported.
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (property.Name != "Version") continue;
                if (property.Value.ValueKind == JsonValueKind.Number &&
                    property.Value.TryGetDouble(out var version) && version > CurrentVersion)
                {
                    future = true;
                    continue;
                }
                if (property.Value.ValueKind != JsonValueKind.Number ||
                    !property.Value.TryGetInt32(out var parsed) || parsed < 0)
                {
                    versionInvalid = true;
                }
            }
            if (future)
            {
                Logger.LogWarning("[CronogramaView] Esquema posterior al admitido. Se usa la vista inicial sin modificar el archivo.");
                return new Stored(ReadKind.Future, new CronogramaViewPreferences(), originalBytes);
            }
            if (versionInvalid) throw new JsonException("Versión de preferencias inválida.");
            return new Stored(
                ReadKind.Supported,
                ParsePreferences(document.RootElement),
                originalBytes);
        }
        catch (Exception ex) when (ex is JsonException or DecoderFallbackException)
        {
            Warn("Configuración de vista ilegible; se usa la vista inicial y se conservan sus bytes", ex);
            return new Stored(ReadKind.Corrupt, new CronogramaViewPreferences(), originalBytes);
        }
    }

    /// <summary>
    /// Invalid or out-of-range values are ignored and the defaults stay. Unknown keys are cloned
    /// because the JsonDocument is disposed when Read returns.
    /// </summary>
    private static CronogramaViewPreferences ParsePreferences(JsonElement root)
    {
        var preferences = new CronogramaViewPreferences();
        foreach (var property in root.EnumerateObject())
        {
            switch (property.Name)
            {
                case "Version":
                    break;
                case "LeftPanelWidthDip":
                    if (PositiveNumber(property.Value) is { } width)
                    {
                        preferences.LeftPanelWidthDip = width;
                    }
                    break;
                case "Columns":
                    if (property.Value.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var column in property.Value.EnumerateObject())
                        {
                            // Columns with blank names or non-object values are skipped, and a
                            // repeated name keeps its first entry.
                            if (!string.IsNullOrWhiteSpace(column.Name) &&
                                column.Value.ValueKind == JsonValueKind.Object &&
                                !preferences.Columns.ContainsKey(column.Name))
                            {
                                preferences.Columns[column.Name] = ParseColumn(column.Value);
                            }
                        }
                    }
                    break;
                case "DurationUnit":
                    if (IsOneOf(property.Value, "days", "hours"))
                    {
                        preferences.DurationUnit = property.Value.GetString()!;
                    }
                    break;
                case "AnalysisKind":
                    if (IsOneOf(property.Value, "workload", "curve", "cashflow"))
                    {
                        preferences.AnalysisKind = property.Value.GetString()!;
                    }
                    break;
                case "AnalysisOpen":
                    if (Boolean(property.Value) is { } open)
                    {
                        preferences.AnalysisOpen = open;
                    }
                    break;
                case "AnalysisHeightDip":
                    if (PositiveNumber(property.Value) is { } height)
                    {
                        preferences.AnalysisHeightDip = height;
                    }
                    break;
                default:
                    // TryAdd keeps the first occurrence of a duplicated unknown key.
                    preferences.ExtraFields.TryAdd(property.Name, property.Value.Clone());
                    break;
            }
        }
        return preferences;
    }

    private static CronogramaColumnPreference ParseColumn(JsonElement element)
    {
        var column = new CronogramaColumnPreference();
        foreach (var property in element.EnumerateObject())
        {
            switch (property.Name)
            {
                case "WidthDip":
                    if (PositiveNumber(property.Value) is { } width)
                    {
                        column.WidthDip = width;
                    }
                    break;
                case "IsStar":
                    if (Boolean(property.Value) is { } star)
                    {
                        column.IsStar = star;
                    }
                    break;
                case "Visible":
                    if (Boolean(property.Value) is { } visible)
                    {
                        column.Visible = visible;
                    }
                    break;
                case "DisplayOrder":
                    if (property.Value.ValueKind == JsonValueKind.Number &&
                        property.Value.TryGetInt32(out var order) && order >= 0)
                    {
                        column.DisplayOrder = order;
                    }
                    break;
                default:
                    column.ExtraFields.TryAdd(property.Name, property.Value.Clone());
                    break;
            }
        }
        // A star column's explicit width is dropped, so a star-sized column never carries a fixed
        // width.
        if (column.IsStar == true) column.WidthDip = null;
        return column;
    }

    /// <summary>
    /// Extras go in first, so the known keys written afterwards win any name clash. The existing
    /// file's extras overwrite same-named extras from the in-memory preferences. On reset no extras
    /// are copied at all.
    /// </summary>
    private static string Serialize(
        CronogramaViewPreferences preferences,
        CronogramaViewPreferences? existing,
        bool reset)
    {
        var root = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (!reset)
        {
            CopyExtras(root, preferences.ExtraFields);
            if (existing != null) CopyExtras(root, existing.ExtraFields);
        }
        root["Version"] = CurrentVersion;
        // Unknown units, kinds and non-positive sizes are normalised to defaults. For example,
        // AnalysisHeightDip NaN or 0 is written as 160, and an AnalysisKind of "gantt" is written
        // as "workload".
        root["DurationUnit"] = preferences.DurationUnit is "days" or "hours"
            ? preferences.DurationUnit
            : "days";
        if (Positive(preferences.LeftPanelWidthDip))
        {
            root["LeftPanelWidthDip"] = preferences.LeftPanelWidthDip!.Value;
        }
        root["AnalysisKind"] = preferences.AnalysisKind is
            "workload" or "curve" or "cashflow" ? preferences.AnalysisKind : "workload";
        root["AnalysisOpen"] = preferences.AnalysisOpen;
        root["AnalysisHeightDip"] = Positive(preferences.AnalysisHeightDip)
            ? preferences.AnalysisHeightDip
            : 160;

        // Columns from disk are written first and then overwritten by same-named in-memory
        // columns, so a column only on disk survives. If the file has A and B and the preferences
        // only A, both are saved.
        var columns = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (existing != null)
        {
            foreach (var entry in existing.Columns)
            {
                columns[entry.Key] = SerializeColumn(entry.Value, null, false);
            }
        }
        if (preferences.Columns != null)
        {
            foreach (var entry in preferences.Columns)
            {
                // Null entries and blank names are skipped rather than written.
                if (string.IsNullOrWhiteSpace(entry.Key) || entry.Value == null) continue;
                CronogramaColumnPreference? previous = null;
                existing?.Columns.TryGetValue(entry.Key, out previous);
                columns[entry.Key] = SerializeColumn(entry.Value, previous, reset);
            }
        }
        root["Columns"] = columns;
        return JsonSerializer.Serialize(root, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Only fields with valid values are emitted. Extras from the in-memory column are copied
    /// before the previous column's, so on a clash the on-disk value wins.
    /// </summary>
    private static Dictionary<string, object?> SerializeColumn(
        CronogramaColumnPreference column,
        CronogramaColumnPreference? previous,
        bool reset)
    {
        var json = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (!reset)
        {
            CopyExtras(json, column.ExtraFields);
            if (previous != null) CopyExtras(json, previous.ExtraFields);
        }
        if (column.IsStar != true && Positive(column.WidthDip)) json["WidthDip"] = column.WidthDip;
        if (column.IsStar.HasValue) json["IsStar"] = column.IsStar.Value;
        // Only non-negative orders are written. A null or negative DisplayOrder leaves the key
        // out.
        if (column.DisplayOrder is >= 0) json["DisplayOrder"] = column.DisplayOrder.Value;
        if (column.Visible.HasValue) json["Visible"] = column.Visible.Value;
        return json;
    }

    private static void CopyExtras(
        Dictionary<string, object?> destination,
        Dictionary<string, JsonElement> source)
    {
        foreach (var entry in source) destination[entry.Key] = entry.Value;
    }

    /// <summary>
    /// Rejects null, zero, negatives, NaN and infinities. +Infinity passes the &gt; 0 test but
    /// fails IsFinite.
    /// </summary>
    private static bool Positive(double? value) => value is > 0 && double.IsFinite(value.Value);

    private static double? PositiveNumber(JsonElement element)
        => element.ValueKind == JsonValueKind.Number &&
           element.TryGetDouble(out var value) && Positive(value)
            ? value
            : null;

    /// <summary>
    /// Only JSON literals count. A string such as "true" yields null, so the field keeps its
    /// default.
    /// </summary>
    private static bool? Boolean(JsonElement element)
        => element.ValueKind == JsonValueKind.True ? true :
           element.ValueKind == JsonValueKind.False ? false : null;

    /// <summary>
    /// Matching is exact and ordinal, so "Days" is not accepted.
    /// </summary>
    private static bool IsOneOf(JsonElement element, params string[] candidates)
        => element.ValueKind == JsonValueKind.String && Array.Exists(candidates, candidate => candidate == element.GetString());
    /// <summary>
    /// CreateNew fails if the path already exists, and Flush(true) pushes the bytes to disk before
    /// the caller moves or keeps the file.
    /// </summary>
    private static void WriteNewFile(string path, byte[] bytes)
    {
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(bytes);
        stream.Flush(true);
    }

    private static void Warn(string message, Exception ex)
        => Logger.LogWarning($"[CronogramaView] {message}: {ex.Message}");

    /// <summary>
    /// Missing and Supported allow a save. Corrupt allows one after a backup copy. Future needs a
    /// reset. Unavailable always blocks saving.
    /// </summary>
    private enum ReadKind { Missing, Supported, Corrupt, Future, Unavailable }
    /// <summary>
    /// Original is null for Missing and Unavailable, so no backup copy is made in those cases.
    /// </summary>
    private sealed record Stored(
        ReadKind Kind,
        CronogramaViewPreferences Preferences,
        byte[]? Original = null);
}
