using System.Globalization;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>Búsqueda en los recursos ya usados del presupuesto.</summary>
public static class BudgetElementCatalog
{
    /// <summary>
    /// Los aciertos cuyo nombre, unidad o clase contienen cada término del filtro (en cualquier
    /// orden, sin distinguir mayúsculas ni tildes), en el orden en que llegan.
    /// </summary>
    public static List<ResourceSearchHit> SearchResources(IEnumerable<ResourceSearchHit> hits, string? filter)
    {
        var terms = BudgetSearch.SplitTerms(filter);
        var cmp = CultureInfo.InvariantCulture.CompareInfo;
        const CompareOptions opts = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
        return hits.Where(h => terms.All(t =>
            cmp.IndexOf(h.Name, t, opts) >= 0 || cmp.IndexOf(h.Unit, t, opts) >= 0 ||
            cmp.IndexOf(h.TypeDisplay, t, opts) >= 0)).ToList();
    }
}
