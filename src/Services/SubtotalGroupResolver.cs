using System.Globalization;
using System.Text.Json;
using Bribenia.Models;

namespace Bribenia.Services;

public static class SubtotalGroupResolver
{
    /// <summary>
    /// El desglose por elemento de un vínculo como JSON {ElementId → cantidad}, p. ej.
    /// {"2208141":1,"2208142":2.5}. Un elemento repetido suma sus cantidades; las no finitas se
    /// omiten. Sin desglose, "".
    /// </summary>
    public static string SerializeBreakdown(IEnumerable<LinkedElementDetail>? breakdown)
    {
        var map = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var d in breakdown ?? Enumerable.Empty<LinkedElementDetail>())
        {
            if (d == null || !double.IsFinite(d.Quantity)) continue;
            var key = d.ElementId.ToString(CultureInfo.InvariantCulture);
            map[key] = map.TryGetValue(key, out var q) ? q + d.Quantity : d.Quantity;
        }
        return map.Count == 0 ? "" : JsonSerializer.Serialize(map);
    }
}
