/*
 * Keeps one JSON file per MCP session, named by its 32-character lowercase hex id. Publish
 * validates a record and writes it atomically through a temporary file that is moved into place
 * without overwriting. Ensure creates the file or compares it with an existing one. TryParse
 * validates a file's text strictly, including that its name matches the session id inside it.
 * Serialization uses camelCase, so the written property names are the ones TryParse looks for.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Bribenia.Services;

/// <summary>
/// Ensure compares records by value equality across all five fields, token included.
/// </summary>
internal sealed record McpSessionRecord(
    int ProtocolVersion,
    string SessionId,
    int Port,
    int Pid,
    string Token);

internal static class McpSessionRegistry
{
    internal const int ProtocolVersion = 2;
    private const string Extension = ".json";
    /// <summary>
    /// camelCase turns ProtocolVersion into protocolVersion, matching the names TryParse reads.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    internal static string DefaultDirectory()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".bribenia-mcp", "sessions");

    internal static string PathFor(string directory, string sessionN)
        => Path.Combine(directory, sessionN + Extension);

    internal static string Serialize(McpSessionRecord record)
        => JsonSerializer.Serialize(record, Json);

    internal static void Publish(string directory, McpSessionRecord record)
    {
        Validate(record);
        Directory.CreateDirectory(directory);
        string path = PathFor(directory, record.SessionId);
        // The random suffix keeps concurrent publishers from colliding. The leading dot and .tmp
        // ending mean the name never equals a session file name.
        string temp = Path.Combine(directory, "." + record.SessionId + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (FileStream stream = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(Serialize(record));
                stream.Write(bytes, 0, bytes.Length);
                // The bytes are flushed to disk before the move, so a visible session file is
                // complete.
                stream.Flush(flushToDisk: true);
            }
            // With overwrite false, an existing file for this session makes Move throw
            // IOException. The catch then deletes the temporary file and rethrows.
            File.Move(temp, path, overwrite: false);
        }
        catch
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Returns Created, Identical, Different or Unreadable. If another writer creates the file
    /// between the existence check and Publish, the IOException is swallowed and the existing file
    /// is compared instead.
    /// </summary>
    internal static McpSessionEnsureResult Ensure(string directory, McpSessionRecord record)
    {
        string path = PathFor(directory, record.SessionId);
        if (!File.Exists(path))
        {
            try
            {
                Publish(directory, record);
                return McpSessionEnsureResult.Created;
            }
            catch (IOException) when (File.Exists(path))
            {
            }
        }

        string current;
        try
        {
            current = File.ReadAllText(path, Encoding.UTF8);
        }
        catch
        {
            // Any failure to read the existing file is reported as Unreadable, not thrown.
            return McpSessionEnsureResult.Unreadable;
        }

        if (!TryParse(current, Path.GetFileName(path), out McpSessionRecord? existing))
            return McpSessionEnsureResult.Unreadable;
        return existing == record ? McpSessionEnsureResult.Identical : McpSessionEnsureResult.Different;
    }

    internal static bool TryParse(string json, string fileName, out McpSessionRecord? record)
    {
        record = null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            // Only the current protocol version, 2, is accepted. Records with any other version
            // are rejected rather than migrated.
            if (!root.TryGetProperty("protocolVersion", out JsonElement pv) || pv.ValueKind != JsonValueKind.Number || !pv.TryGetInt32(out int protocolVersion) || protocolVersion != ProtocolVersion) return false;
            if (!root.TryGetProperty("sessionId", out JsonElement sid) || sid.ValueKind != JsonValueKind.String) return false;
            string sessionId = sid.GetString() ?? "";
            // The file name must equal sessionId plus .json exactly, so a record copied under
            // another name is rejected.
            if (!IsGuidN(sessionId) || !string.Equals(fileName, sessionId + Extension, StringComparison.Ordinal)) return false;
            if (!root.TryGetProperty("port", out JsonElement po) || po.ValueKind != JsonValueKind.Number || !po.TryGetInt32(out int port) || port is < 1 or > 65535) return false;
            // The pid only needs to fit in an Int32; its range is not checked here or in Validate.
            if (!root.TryGetProperty("pid", out JsonElement pidElement) || pidElement.ValueKind != JsonValueKind.Number || !pidElement.TryGetInt32(out int pid)) return false;
            if (!root.TryGetProperty("token", out JsonElement tok) || tok.ValueKind != JsonValueKind.String || string.IsNullOrEmpty(tok.GetString())) return false;
            record = new McpSessionRecord(protocolVersion, sessionId, port, pid, tok.GetString()!);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Uses the same character rule as McpProposalOwnership.TryParseCanonical, but an all-zero id
    /// still passes here.
    /// </summary>
    internal static bool IsGuidN(string? value)
    {
        if (value is null || value.Length != 32) return false;
        foreach (char c in value)
            if (c is (< '0' or > '9') and (< 'a' or > 'f')) return false;
        return true;
    }

    /// <summary>
    /// Mirrors the checks TryParse applies, so a published record can be read back, provided its
    /// SessionId is the name it is stored under.
    /// </summary>
    private static void Validate(McpSessionRecord record)
    {
        if (record.ProtocolVersion != ProtocolVersion
            || !IsGuidN(record.SessionId)
            || record.Port is < 1 or > 65535
            || string.IsNullOrEmpty(record.Token))
            throw new ArgumentException("Registro de sesión MCP inválido.", nameof(record));
    }
}
