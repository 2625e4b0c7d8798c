/*
 * Turns a budget item's element-measurement state into a SHA-256 hex fingerprint, so a later call
 * can tell whether that state has changed. Capture puts the item id, model key, measured-on text,
 * progress pairs and history records into one JSON string array and hashes its UTF-8 bytes.
 * Matches captures again and compares the two records by their fingerprints.
 */
namespace Bribenia.Models;

using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public sealed record ElementMeasurementSnapshot
{
    private ElementMeasurementSnapshot(string fingerprint)
    {
        Fingerprint = fingerprint;
    }

    private string Fingerprint { get; }

    public static ElementMeasurementSnapshot Capture(BudgetItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // Pairs are sorted by key and history by model key, unique id and percent, so the same
        // contents in any order give the same hash.
        var parts = new string[]
        {
            item.Id,
            item.ElementProgressModelKey,
            item.ElementProgressMedidoSobre,
            JsonSerializer.Serialize(item.ElementProgress
                .OrderBy(pair => pair.Key)
                .Select(pair => new[] { pair.Key.ToString(CultureInfo.InvariantCulture), Number(pair.Value) })),
            JsonSerializer.Serialize(item.ElementProgressHistory?
                .OrderBy(record => record?.ModelKey, StringComparer.Ordinal)
                .ThenBy(record => record?.UniqueId, StringComparer.Ordinal)
                .ThenBy(record => record?.ProgressPercent)
                .Select(record => record is null
                    ? null
                    : new[] { record.ModelKey, record.UniqueId, Number(record.ProgressPercent) })),
        };

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(parts)));
        return new ElementMeasurementSnapshot(Convert.ToHexString(hash));
    }

    public bool Matches(BudgetItem item)
        => this == Capture(item);

    /// <summary>
    /// Uses round-trip "R" text in invariant culture. Negative zero also fails the != test, so 0.0
    /// and -0.0 both become "0".
    /// </summary>
    private static string Number(double value)
        => value != 0d ? value.ToString("R", CultureInfo.InvariantCulture) : "0";
}
