using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// Reads the predecessors of an AI proposal, written with task codes ("A1.02FC+2; B3"), against the
/// schedule's row ids.
/// </summary>
public static class ProposalApplier
{
    /// <summary>The relation after a code: type and optional lag, with the advisory "d" of days.</summary>
    private static readonly Regex RelationSuffix = new(
        "^(FC|CC|FF)([+-][0-9]+)?d?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Code (trimmed, any case) to RowId. A code two rows share is left out, so it never names a task.
    /// </summary>
    public static IReadOnlyDictionary<string, int> BuildCodeToRowId(IEnumerable<PlanningEntry> entries)
        => entries
            .Where(entry => !string.IsNullOrWhiteSpace(entry.ItemCode))
            .GroupBy(entry => entry.ItemCode.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single().RowId, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Translates each token (split on ';' or ',') to "RowId[type][lag]" joined by ';'. A token whose code
    /// is unknown, that several codes could read differently, with a bad relation, or that names
    /// <paramref name="selfRowId"/> fails, and <paramref name="traza"/> says which. Blank text is an
    /// empty list.
    /// </summary>
    public static bool TryTranslatePredecessorCodes(
        string? codes, IReadOnlyDictionary<string, int> codeMap, int selfRowId,
        out string translated, out string traza)
    {
        translated = "";
        traza = "";
        var result = new List<string>();
        foreach (var token in (codes ?? "").Split([';', ','], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var readings = new HashSet<string>(StringComparer.Ordinal);
            int rowId = 0;
            foreach (var (code, id) in codeMap)
            {
                // A code that prefixes the token is tried; the rest must be a relation or nothing.
                if (!token.StartsWith(code, StringComparison.OrdinalIgnoreCase)) continue;
                var rest = token[code.Length..].Trim();
                var match = RelationSuffix.Match(rest);
                int lag = 0;
                if (rest.Length > 0 && (!match.Success
                        || (match.Groups[2].Success && !int.TryParse(match.Groups[2].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out lag))))
                    continue;
                string type = rest.Length == 0 ? "FC" : match.Groups[1].Value.ToUpperInvariant();
                readings.Add(id.ToString(CultureInfo.InvariantCulture) + type
                    + (lag == 0 ? "" : lag.ToString("+0;-0", CultureInfo.InvariantCulture)));
                rowId = id;
            }
            if (readings.Count != 1)
            {
                traza = readings.Count == 0
                    ? $"el predecesor '{token}' no identifica una tarea existente con código único."
                    : $"el predecesor '{token}' admite más de una lectura.";
                return false;
            }
            if (rowId == selfRowId)
            {
                traza = $"el predecesor '{token}' es la propia tarea.";
                return false;
            }
            result.Add(readings.Single());
        }
        translated = string.Join(";", result);
        return true;
    }
}
