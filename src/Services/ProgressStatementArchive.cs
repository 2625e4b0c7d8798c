/*
 * Keeps a per-project folder of committed progress statements, one JSON envelope file per
 * document, and uses it to restore statements missing from an embedded set. SaveCommitted skips
 * drafts and wraps each other statement with the project id, its document id and a SHA-256 of its
 * payload. It checks the batch against what ReadArchive returns, then writes only documents whose
 * ids are not yet archived, while holding a lock file. Recover checks the embedded statements
 * against the archive and returns the archived ones they lack, ordered by number then revision.
 * ReadArchive fails the whole read if any single file disagrees with its envelope, hash, name or
 * status.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Bribenia.Helpers;
using Bribenia.Models;

namespace Bribenia.Services;

public static class ProgressStatementArchive
{
    /// <summary>
    /// Limit on one serialized envelope, enforced both when writing and when reading a file.
    /// </summary>
    public const int MaxDocumentBytes = 32 * 1024 * 1024;
    public const int MaxDocumentsPerProject = 10000;
    /// <summary>
    /// ReadArchive rejects any envelope carrying a different version.
    /// </summary>
    private const int ArchiveVersion = 1;
    private const string FolderName = "progress-statements";

    public static void SaveCommitted(string projectId, System.Collections.Generic.IEnumerable<ProgressStatement> documents)
    {
        string normalizedId = NormalizeProjectId(projectId);
        ArgumentNullException.ThrowIfNull(documents);
        var normalized = new System.Collections.Generic.List<ArchivedDocument>();
        foreach (ProgressStatement document in documents)
        {
            // A null entry or an undefined status fails the whole save instead of being skipped.
            if (document == null || !Enum.IsDefined(document.Status))
                throw Invalid("Corrupt");
            // Drafts are never archived.
            if (document.Status == ProgressStatementStatus.Draft)
                continue;
            ProgressStatementService.Validate(document);
            string payload = JsonSerializer.Serialize(document);
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new ArchiveEnvelope
            {
                Version = ArchiveVersion,
                ProjectId = normalizedId,
                DocumentId = document.Id,
                PayloadJson = payload,
                Sha256 = Hash(payload)
            });
            if (bytes.Length > MaxDocumentBytes) throw Invalid("TooLarge");
            // The stored document is a fresh deserialized copy of the payload, so later payload
            // comparisons use one string for both sides.
            normalized.Add(new ArchivedDocument(JsonSerializer.Deserialize<ProgressStatement>(payload)!, payload, bytes));
        }
        // Duplicate ids or duplicate (Number, Revision) pairs within the batch are rejected before
        // the disk is touched.
        ValidateUniqueHistory(normalized);
        string folder = ProjectFolder(normalizedId);
        // With nothing to save, the archive is still read so a corrupt archive surfaces as an
        // exception, but no folder is created.
        if (normalized.Count == 0)
        {
            ReadArchive(normalizedId);
            return;
        }
        Directory.CreateDirectory(folder);
        // FileShare.None makes a second open of the lock fail instead of waiting. The lock is held
        // until the method returns, so the read, the checks and the writes see one state.
        using var mutex = new FileStream(Path.Combine(folder, ".archive.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var existing = ReadArchive(normalizedId);
        // An id that is already archived must carry a byte-identical payload.
        ValidateCompatible(existing, normalized);
        var existingIds = existing.Select(a => a.Document.Id).ToHashSet(StringComparer.Ordinal);
        var missing = normalized.Where(p => !existingIds.Contains(p.Document.Id)).ToList();
        // For example, 9,998 archived plus 3 new gives 10,001, which is over the cap, so TooLarge
        // is thrown before any file is written.
        if (existing.Count + missing.Count > MaxDocumentsPerProject) throw Invalid("TooLarge");
        foreach (var item in missing)
        {
            string target = DocumentPath(folder, item.Document.Id);
            // The temp name does not end in .json, so leftovers are ignored by ReadArchive's file
            // filter.
            string temp = Path.Combine(folder, ".pending-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(item.EnvelopeBytes);
                    // The bytes reach the disk before the rename makes the file visible under its
                    // final name.
                    stream.Flush(flushToDisk: true);
                }
                // Same-volume rename preserves one complete archive object and refuses overwrite.
                File.Move(temp, target, overwrite: false);
            }
            finally
            {
                // After a successful move the temp file is gone, so this deletes only when the
                // write or the move failed, for example when the target already exists.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }

    public static ProgressStatementRecovery Recover(string projectId,
        System.Collections.Generic.IEnumerable<ProgressStatement> embedded)
    {
        string normalizedId = NormalizeProjectId(projectId);
        ArgumentNullException.ThrowIfNull(embedded);
        // Embedded statements are cloned and validated but get no envelope bytes, since they are
        // never written.
        var embeddedDocuments = embedded.Select(document =>
        {
            var clone = ProgressStatementService.Clone(document);
            ProgressStatementService.Validate(clone);
            return new ArchivedDocument(clone, JsonSerializer.Serialize(clone), Array.Empty<byte>());
        }).ToList();
        // Two embedded statements with the same id are a conflict.
        if (embeddedDocuments.Select(c => c.Document.Id)
            .Distinct(StringComparer.Ordinal).Count() != embeddedDocuments.Count)
            throw Invalid("ConflictingSnapshot");

        var archived = ReadArchive(normalizedId);
        ValidateCompatible(archived, embeddedDocuments);
        var embeddedIds = embeddedDocuments.Select(c => c.Document.Id)
            .ToHashSet(StringComparer.Ordinal);
        // Only archived statements whose ids are absent from the embedded set are returned.
        var recovered = archived.Where(a => !embeddedIds.Contains(a.Document.Id))
            .OrderBy(a => a.Document.Number)
            .ThenBy(a => a.Document.Revision)
            .Select(a => a.Document).ToList();
        return new ProgressStatementRecovery(
            embeddedDocuments.Select(c => c.Document).ToList(), recovered);
    }

    /// <summary>
    /// Shape of each file on disk; Sha256 holds uppercase hex of the UTF-8 payload.
    /// </summary>
    private sealed class ArchiveEnvelope
    {
        public int Version { get; set; }
        public string ProjectId { get; set; } = "";
        public string DocumentId { get; set; } = "";
        public string PayloadJson { get; set; } = "";
        public string Sha256 { get; set; } = "";
    }

    private static System.Collections.Generic.List<ArchivedDocument> ReadArchive(string normalizedId)
    {
        string folder = ProjectFolder(normalizedId);
        if (!Directory.Exists(folder)) return new();
        var result = new System.Collections.Generic.List<ArchivedDocument>();
        foreach (string file in Directory.EnumerateFiles(folder, "*.json", SearchOption.TopDirectoryOnly))
        {
            // Checked before opening, so the 10,001st file throws.
            if (result.Count >= MaxDocumentsPerProject) throw Invalid("TooLarge");
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length <= 0) throw Invalid("Corrupt");
            if (stream.Length > MaxDocumentBytes) throw Invalid("TooLarge");
            var bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            try
            {
                var envelope = JsonSerializer.Deserialize<ArchiveEnvelope>(bytes);
                // The file name must equal the hash of the envelope's document id, compared
                // case-insensitively, so a file copied or renamed to another name is rejected.
                if (envelope == null || envelope.Version != ArchiveVersion ||
                    envelope.ProjectId != normalizedId ||
                    string.IsNullOrWhiteSpace(envelope.DocumentId) ||
                    string.IsNullOrEmpty(envelope.PayloadJson) ||
                    !string.Equals(envelope.Sha256, Hash(envelope.PayloadJson), StringComparison.Ordinal) ||
                    !string.Equals(Path.GetFileName(file), Path.GetFileName(DocumentPath(folder, envelope.DocumentId)),
                    StringComparison.OrdinalIgnoreCase))
                    throw Invalid("Corrupt");
                var document = JsonSerializer.Deserialize<ProgressStatement>(envelope.PayloadJson);
                // Only Issued or Rectified statements are valid in the archive.
                if (document == null || document.Id != envelope.DocumentId ||
                    document.Status is not (ProgressStatementStatus.Issued or ProgressStatementStatus.Rectified))
                    throw Invalid("Corrupt");
                ProgressStatementService.Validate(document);
                // The payload must be exactly what the serializer produces for the parsed
                // document, so any hand edit is caught even if its hash was updated.
                if (!string.Equals(JsonSerializer.Serialize(document),
                    envelope.PayloadJson, StringComparison.Ordinal))
                    throw Invalid("Corrupt");
                result.Add(new ArchivedDocument(document, envelope.PayloadJson, Array.Empty<byte>()));
            }
            catch (JsonException ex)
            {
                // Malformed JSON is reported with the same Corrupt key.
                throw Invalid("Corrupt", ex);
            }
        }
        // Catches duplicate ids or numbers spread across different files.
        ValidateUniqueHistory(result);
        return result;
    }

    private static void ValidateCompatible(System.Collections.Generic.List<ArchivedDocument> archived,
        System.Collections.Generic.List<ArchivedDocument> incoming)
    {
        // Among incoming statements, only Issued ones must have unique ids and numbers here.
        ValidateUniqueHistory(incoming.Where(d => d.Document.Status == ProgressStatementStatus.Issued).ToList());
        var byId = archived.ToDictionary(a => a.Document.Id, StringComparer.Ordinal);
        // The keys are unique because ReadArchive already ran ValidateUniqueHistory, so
        // ToDictionary does not throw on duplicates.
        var byIssued = archived.ToDictionary(a => (a.Document.Number, a.Document.Revision));
        foreach (var current in incoming)
        {
            if (byId.TryGetValue(current.Document.Id, out var old) &&
                !string.Equals(old.Payload, current.Payload, StringComparison.Ordinal))
                throw Invalid("ConflictingSnapshot");
            // An incoming Issued statement may not reuse a number and revision already owned by a
            // different archived id.
            if (current.Document.Status == ProgressStatementStatus.Issued &&
                byIssued.TryGetValue((current.Document.Number, current.Document.Revision), out var owner) &&
                owner.Document.Id != current.Document.Id)
                throw Invalid("ConflictingNumber");
        }
    }

    private static void ValidateUniqueHistory(System.Collections.Generic.List<ArchivedDocument> documents)
    {
        var ids = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        var issued = new System.Collections.Generic.HashSet<(int, int)>();
        foreach (var document in documents)
        {
            if (!ids.Add(document.Document.Id)) throw Invalid("ConflictingSnapshot");
            if (!issued.Add((document.Document.Number, document.Document.Revision)))
                throw Invalid("ConflictingNumber");
        }
    }

    private static string NormalizeProjectId(string projectId)
    {
        // Any Guid spelling is accepted; the empty Guid is not.
        if (!Guid.TryParse(projectId, out Guid id) || id == Guid.Empty)
            throw Invalid("InvalidProjectId");
        // The "N" form is 32 hex digits without braces or hyphens, so braced and hyphenated
        // spellings of one Guid map to the same folder.
        return id.ToString("N");
    }

    private static string ProjectFolder(string normalizedId)
        => CarpetaDeDatos.En(FolderName, normalizedId);
    /// <summary>
    /// Hashing the id keeps any id string out of the path itself.
    /// </summary>
    private static string DocumentPath(string folder, string documentId)
        => Path.Combine(folder, Hash(documentId) + ".json");
    private static string Hash(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// The message is a lookup key built from the L_ProgressArchive_ prefix and the case name.
    /// </summary>
    private static InvalidDataException Invalid(string key, Exception? inner = null)
        => new("L_ProgressArchive_" + key, inner);

    /// <summary>
    /// EnvelopeBytes is filled only for documents being saved; read and embedded entries carry an
    /// empty array.
    /// </summary>
    private sealed record ArchivedDocument(ProgressStatement Document, string Payload,
        byte[] EnvelopeBytes);
}
