using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Bribenia.Helpers;

/// <summary>
/// Row identity for schedule links, and the naming of budget backup copies ("Obra_backup.xlsx").
/// </summary>
public static class LinkingHelper
{
    private const string BackupSuffix = "_backup";

    /// <summary>The row's key is the text of its first column, the label the row shows.</summary>
    public static string BuildRowKey(DataRow row)
        => row.Table.Columns.Count == 0 ? "" : Convert.ToString(row[0], CultureInfo.InvariantCulture) ?? "";

    /// <summary>SHA-256 of the cells in order, as hex; any changed, added or moved cell changes it.</summary>
    public static string ComputeRowHash(IEnumerable<string> cells)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(cells))));

    public static bool IsBackupFile(string path)
        => Path.GetFileNameWithoutExtension(path).EndsWith(BackupSuffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>The path of the budget a backup copy was taken from; any other path is returned as is.</summary>
    public static string StripBackupSuffix(string path)
    {
        if (!IsBackupFile(path)) return path;
        string name = Path.GetFileNameWithoutExtension(path);
        return Path.Combine(Path.GetDirectoryName(path) ?? "",
            name[..^BackupSuffix.Length] + Path.GetExtension(path));
    }
}
