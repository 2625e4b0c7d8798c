/*
 * Encodes a StableCellReference as versioned JSON inside a hex string wrapped in a bracketed
 * marker token. It decodes such tokens back with bounds on length, version and UTF-8 validity.
 * IsValid gates both directions, so only references with bounded, control-free, trimmed
 * identifiers are produced or accepted.
 */
using System;
using System.Text;
using System.Text.Json;
using Bribenia.Models;
using Bribenia.Services;

namespace Bribenia.Helpers;

/// <summary>Hidden schedule row/column sentinel used by the V1 protocol.</summary>
public static class StableCellToken
{
    public const string Marker = "@QTK-cell";
    private const string VersionColumn = "v1";
    /// <summary>
    /// The limit applies to the JSON bytes; the hex row key may therefore be at most twice as many
    /// characters (32768).
    /// </summary>
    private const int MaxPayloadBytes = 16 * 1024;
    /// <summary>
    /// throwOnInvalidBytes is true, so malformed UTF-8 raises DecoderFallbackException, which
    /// TryDecodeRow catches.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Trims and ignores case; a null table is never a marker.
    /// </summary>
    public static bool IsMarker(string? table)
        => string.Equals(table?.Trim(), Marker, StringComparison.OrdinalIgnoreCase);

    public static string Build(StableCellReference reference)
    {
        if (!IsValid(reference))
            throw new ArgumentException(
                "La referencia de celda no es válida.", nameof(reference));
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new Payload(1, reference));
        if (bytes.Length > MaxPayloadBytes)
            throw new ArgumentException(
                "La referencia de celda es demasiado extensa.", nameof(reference));
        // Convert.ToHexString emits two uppercase characters per byte, so a 100-byte payload
        // yields 200 hex characters between "#" and "]".
        return $"[{Marker}:{VersionColumn}#{Convert.ToHexString(bytes)}]";
    }

    public static bool TryDecode(
        string? table, string? column, string? rowKey,
        out StableCellReference? reference)
    {
        reference = null;
        // The column must match the version tag, ignoring case, before the row key is decoded.
        return string.Equals(column, VersionColumn, StringComparison.OrdinalIgnoreCase) &&
            TryDecodeRow(table, rowKey, out reference);
    }

    /// <summary>
    /// Decodes the hex-encoded payload carried in the row key of a marker row.
    /// </summary>
    public static bool TryDecodeRow(
        string? table, string? rowKey,
        out StableCellReference? reference)
    {
        reference = null;
        // Odd lengths and keys over 32768 characters are rejected before any allocation or
        // parsing.
        if (!IsMarker(table) || string.IsNullOrEmpty(rowKey) ||
            rowKey.Length > MaxPayloadBytes * 2 || (rowKey.Length & 1) != 0)
            return false;
        try
        {
            var bytes = Convert.FromHexString(rowKey);
            var payload = JsonSerializer.Deserialize<Payload>(StrictUtf8.GetString(bytes));
            // A null payload, any version other than 1, or a reference that fails IsValid is
            // treated as undecodable.
            if (payload?.Version != 1 || !IsValid(payload.Reference))
                return false;
            reference = payload.Reference;
            return true;
        }
        catch (Exception ex) when (
            ex is FormatException or JsonException or DecoderFallbackException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// ModelKey and both unique IDs must be non-blank, free of surrounding whitespace and
    /// UniqueId-like within their limits. FieldId must be zero or more. RowLabel may be empty but
    /// not null.
    /// </summary>
    public static bool IsValid(StableCellReference? reference)
        => reference is not null &&
           ValidText(reference.ModelKey, 128, true) &&
           reference.ModelKey == reference.ModelKey.Trim() &&
           ValidText(reference.ScheduleUniqueId, 64, true) &&
           reference.ScheduleUniqueId == reference.ScheduleUniqueId.Trim() &&
           ScheduleIdentityMap.IsUniqueIdLike(reference.ScheduleUniqueId) &&
           reference.FieldId >= 0 &&
           ValidText(reference.ElementUniqueId, 64, true) &&
           reference.ElementUniqueId == reference.ElementUniqueId.Trim() &&
           ScheduleIdentityMap.IsUniqueIdLike(reference.ElementUniqueId) &&
           ValidText(reference.ScheduleName, 1024, true) &&
           ValidText(reference.ColumnName, 1024, true) &&
           ValidText(reference.RowLabel, 2048, false);

    private static bool ValidText(
        string? value, int maximum, bool required)
    {
        // Length is counted in UTF-16 characters, and any control character (such as a tab or
        // newline) fails validation.
        if (value is null || value.Length > maximum ||
            (required && string.IsNullOrWhiteSpace(value)))
            return false;
        foreach (var ch in value)
            if (char.IsControl(ch))
                return false;
        return true;
    }

    private sealed record Payload(int Version, StableCellReference Reference);
}

/// <summary>
/// IsSuccess requires both a None failure and a non-null token.
/// </summary>
public readonly record struct LiveTokenResult(
    string? Token, LiveTokenFailure Failure)
{
    public bool IsSuccess => Failure == LiveTokenFailure.None && Token is not null;
}
