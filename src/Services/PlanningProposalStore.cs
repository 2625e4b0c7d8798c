/*
 * Loads a project's planning proposals from one JSON file when constructed, checks them, and keeps
 * the list with a SHA-256 hash of the bytes read. If loading fails, the list stays null and the
 * failure is kept. Both Proposals and Save then throw NotLoaded, with that failure as the inner
 * exception. Save checks the new list, serializes it to indented UTF-8 and compares the file's
 * current hash with the kept one. It then writes and flushes a temporary file, moves it over the
 * target, and only then adopts the new list and hash. The static ValidateImport and clone helpers
 * work on single proposals, and the nested converter carries calendar snapshots through a plain
 * record.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// The planning proposals of a project, kept in one versioned JSON file
/// (<c>{"version":1,"proposals":[...]}</c>). Every save replaces the whole file atomically through a
/// temporary file beside it, and is refused when the file changed on disk since it was read.
/// A store whose file could not be read stays write-blocked.
/// </summary>
public sealed class PlanningProposalStore
{
    /// <summary>
    /// Written as "version" on every save; Read rejects any other number with UnsupportedVersion.
    /// </summary>
    private const int FormatVersion = 1;
    /// <summary>
    /// Used both to serialize and to deserialize the proposals, so calendar snapshots go through
    /// the same converter in both directions.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { Converters = { new CalendarSnapshotConverter() } };
    private readonly string _path;
    /// <summary>
    /// Null exactly when loading failed; WriteBlocked reads this, and a successful Save replaces it
    /// with a fresh copy.
    /// </summary>
    private List<PlanningProposal>? _proposals;
    /// <summary>
    /// Set only when the constructor catches a store exception.
    /// </summary>
    private readonly PlanningProposalStoreException? _loadFailure;
    /// <summary>Hash of the file as last read or written; empty when there was no file.</summary>
    private string _diskHash = "";

    public PlanningProposalStore(string path)
    {
        // A blank path throws at once instead of being kept as a load failure.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
        try
        {
            (_proposals, _diskHash) = Read();
        }
        catch (PlanningProposalStoreException error)
        {
            _loadFailure = error;
        }
    }

    /// <summary>
    /// The read-only wrapper views the list held at call time; a later Save assigns a new list, so
    /// a wrapper already handed out keeps showing the old proposals.
    /// </summary>
    public IReadOnlyList<PlanningProposal> Proposals => _proposals?.AsReadOnly()
        ?? throw new PlanningProposalStoreException(PlanningProposalStoreFailure.NotLoaded,
            "The planning proposal file could not be loaded.", _loadFailure);

    public bool WriteBlocked => _proposals is null;

    public void Save(IReadOnlyList<PlanningProposal> proposals)
    {
        ArgumentNullException.ThrowIfNull(proposals);
        if (_proposals is null)
            throw new PlanningProposalStoreException(PlanningProposalStoreFailure.NotLoaded,
                "The planning proposal file was not loaded, so it cannot be written.", _loadFailure);
        // Checking comes before any I/O, so invalid data throws InvalidData and leaves both the
        // file and the loaded list untouched.
        Validate(proposals);
        var root = new JsonObject
        {
            ["version"] = FormatVersion,
            ["proposals"] = JsonSerializer.SerializeToNode(proposals.ToList(), Json)
        };
        // These exact bytes are hashed after the move, so the kept hash matches the file just
        // written.
        var bytes = System.Text.Encoding.UTF8.GetBytes(root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        // The temporary file sits beside the target, for example "plans.json.tmp" for
        // "plans.json".
        var temp = _path + ".tmp";
        try
        {
            // Example: the file was read with hash H and another process rewrote it; DiskHash now
            // differs from H and the save is refused. If no file existed at load, the kept hash is
            // "", so a file created since then also causes a refusal.
            if (DiskHash() != _diskHash)
                throw new PlanningProposalStoreException(PlanningProposalStoreFailure.ConcurrentChange,
                    "The planning proposal file was changed by someone else since it was read.");
            var folder = Path.GetDirectoryName(Path.GetFullPath(_path));
            // GetDirectoryName returns null for a root path, which skips creating a folder.
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                // Flushing through to disk before the move means the renamed file holds the
                // complete content.
                stream.Flush(true);
            }
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A failed cleanup is ignored so that the caller sees the original write error,
            // wrapped as IoError.
            try { File.Delete(temp); } catch (Exception) { }
            throw new PlanningProposalStoreException(PlanningProposalStoreFailure.IoError,
                "The planning proposal file could not be written.", error);
        }
        // The caller's list is copied, so later changes to it do not reach the store.
        _proposals = proposals.ToList();
        _diskHash = Hash(bytes);
    }

    /// <summary>
    /// Checks a proposal's import provenance: only file imports (Excel, CSV, project XML) carry
    /// one, a CSV one carries valid source options and the others none, and its horizon is in
    /// order. With <paramref name="requireProvenance"/> a file import without provenance fails too.
    /// </summary>
    public static void ValidateImport(PlanningProposal proposal, bool requireProvenance)
    {
        ArgumentNullException.ThrowIfNull(proposal);
        var import = proposal.Import;
        bool fromFile = proposal.SourceKind is PlanningProposalSourceKind.Excel
            or PlanningProposalSourceKind.Csv or PlanningProposalSourceKind.ProjectXml;
        // Load checking passes requireProvenance as false, so stored file imports without
        // provenance are accepted.
        if (import is null)
        {
            if (fromFile && requireProvenance) throw Invalid("A file import must record its provenance.");
            return;
        }
        if (!fromFile) throw Invalid("Only file imports carry import provenance.");
        // The source file hash is read from the proposal, not from the provenance. A horizon whose
        // start equals its end passes.
        if (string.IsNullOrWhiteSpace(import.SourceFileName) || string.IsNullOrWhiteSpace(proposal.SourceFileHash)
            || import.ExplicitMappings is null || import.HorizonStart > import.HorizonEnd)
            throw Invalid("The import provenance is incomplete.");
        if (proposal.SourceKind == PlanningProposalSourceKind.Csv)
        {
            if (import.SourceOptions is null) throw Invalid("A CSV import must record its source options.");
            // The options' own InvalidDataException is rethrown as InvalidData with the same
            // message.
            try { import.SourceOptions.Validate(); }
            catch (InvalidDataException error) { throw Invalid(error.Message); }
        }
        else if (import.SourceOptions is not null)
            throw Invalid("Only a CSV import carries CSV source options.");
    }

    /// <summary>A copy that shares no mutable part with <paramref name="import"/>.</summary>
    public static PlanningImportProvenance? CloneImport(PlanningImportProvenance? import)
        => import is null ? null : import with
        {
            ExplicitMappings = import.ExplicitMappings is null ? null! : new ReadOnlyDictionary<string, string>(
                new Dictionary<string, string>(import.ExplicitMappings, StringComparer.Ordinal)),
            SourceOptions = import.SourceOptions?.Copy()!
        };

    /// <summary>
    /// Rebuilds only Target through its constructor; the other members of the patch are carried
    /// over by the record's with expression.
    /// </summary>
    public static PlanningCalendarPatch? CloneCalendar(PlanningCalendarPatch? patch)
    {
        if (patch is null) return null;
        var t = patch.Target;
        return patch with
        {
            Target = new PlanningCalendarSnapshot(t.ProjectStart, t.HoursPerDay, t.WorkDays,
                t.HorizonStart, t.HorizonEnd, t.AutoHolidayPolicy, t.Exceptions)
        };
    }

    private (List<PlanningProposal>, string) Read()
    {
        byte[] bytes;
        try
        {
            // A missing file counts as an empty list with an empty hash, so the first save creates
            // the file.
            if (!File.Exists(_path)) return (new List<PlanningProposal>(), "");
            bytes = File.ReadAllBytes(_path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new PlanningProposalStoreException(PlanningProposalStoreFailure.IoError,
                "The planning proposal file could not be read.", error);
        }
        List<PlanningProposal>? proposals;
        try
        {
            // Valid JSON that is not an object, such as an array, fails the cast and is reported
            // as Corrupt.
            var root = JsonNode.Parse(bytes) as JsonObject
                ?? throw new PlanningProposalStoreException(PlanningProposalStoreFailure.Corrupt,
                    "The planning proposal file is not a JSON object.");
            // A version that is not an integer, such as a string, counts as no version.
            if (root["version"] is not JsonValue version || !version.TryGetValue<int>(out var number))
                throw new PlanningProposalStoreException(PlanningProposalStoreFailure.Corrupt,
                    "The planning proposal file has no version.");
            if (number != FormatVersion)
                throw new PlanningProposalStoreException(PlanningProposalStoreFailure.UnsupportedVersion,
                    "Unsupported planning proposal file version " + number + ".");
            // A missing or null "proposals" member leaves the list null; that case is reported as
            // InvalidData just below.
            proposals = root["proposals"]?.Deserialize<List<PlanningProposal>>(Json);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or NotSupportedException)
        {
            throw new PlanningProposalStoreException(PlanningProposalStoreFailure.Corrupt,
                "The planning proposal file is not valid JSON.", error);
        }
        if (proposals is null) throw Invalid("The planning proposal file has no proposal list.");
        // Loaded data must pass the same checks that Save applies.
        Validate(proposals);
        return (proposals, Hash(bytes));
    }

    private static void Validate(IReadOnlyList<PlanningProposal> proposals)
    {
        foreach (var p in proposals)
        {
            // Enum.IsDefined rejects numbers outside the declared members, which deserialization
            // would otherwise accept.
            if (p is null || string.IsNullOrWhiteSpace(p.ProjectId) || string.IsNullOrWhiteSpace(p.ProposalId)
                || p.BaseRevision is null || p.Patches is null || p.Diagnostics is null
                || !Enum.IsDefined(p.Coverage) || !Enum.IsDefined(p.Status) || !Enum.IsDefined(p.SourceKind))
                throw Invalid("A planning proposal is incomplete.");
            ValidateImport(p, false);
        }
        // The key is the pair, so the same ProposalId may appear under two different projects.
        if (proposals.GroupBy(p => (p.ProjectId, p.ProposalId)).Any(g => g.Count() > 1))
            throw Invalid("A planning proposal is stored twice.");
    }

    /// <summary>
    /// Returns "" when the file is absent, which matches the kept hash of a store that loaded no
    /// file.
    /// </summary>
    private string DiskHash() => File.Exists(_path) ? Hash(File.ReadAllBytes(_path)) : "";

    /// <summary>
    /// Gives the SHA-256 digest as uppercase hexadecimal text.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    private static PlanningProposalStoreException Invalid(string message)
        => new(PlanningProposalStoreFailure.InvalidData, message);

    /// <summary>
    /// The calendar snapshot takes its lists as sequences in its constructor, which the serializer
    /// cannot bind by itself: it goes through a plain shape of the same fields.
    /// </summary>
    private sealed class CalendarSnapshotConverter : JsonConverter<PlanningCalendarSnapshot>
    {
        private sealed record Shape(DateTime ProjectStart, int HoursPerDay, DayOfWeek[] WorkDays,
            DateTime HorizonStart, DateTime HorizonEnd, PlanningAutoHolidayPolicy AutoHolidayPolicy,
            PlanningCalendarExceptionSnapshot[] Exceptions);

        public override PlanningCalendarSnapshot Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var s = JsonSerializer.Deserialize<Shape>(ref reader, options)
                ?? throw new JsonException("A calendar snapshot is empty.");
            // A list that is missing from the JSON becomes empty rather than null.
            return new PlanningCalendarSnapshot(s.ProjectStart, s.HoursPerDay, s.WorkDays ?? [], s.HorizonStart,
                s.HorizonEnd, s.AutoHolidayPolicy, s.Exceptions ?? []);
        }

        /// <summary>
        /// Lists are copied to arrays so that Write produces the same shape Read expects.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, PlanningCalendarSnapshot value, JsonSerializerOptions options)
            => JsonSerializer.Serialize(writer, new Shape(value.ProjectStart, value.HoursPerDay, value.WorkDays.ToArray(),
                value.HorizonStart, value.HorizonEnd, value.AutoHolidayPolicy, value.Exceptions.ToArray()), options);
    }
}
