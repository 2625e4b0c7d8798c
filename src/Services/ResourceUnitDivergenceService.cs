/*
 * Data types that describe one resource used with different units across budget items. Each
 * occurrence records one use of the resource in one item. Occurrences that share a normalized unit
 * form a group. A divergence holds the groups for one resource identity, along with its severity
 * and price range.
 */
using Bribenia.Models;

namespace Bribenia.Services;

public sealed class ResourceUnitOccurrence
{
    public string ItemPath { get; init; } = "";
    public string ItemLabel { get; init; } = "";
    public string ResourceName { get; init; } = "";
    public string Unit { get; init; } = "";
    public string CodePrefix { get; init; } = "";
    public int CodeNumber { get; init; }
    public string DisplayCode { get; init; } = "";
    public int ResourceIndex { get; init; }
    public ResourceType ResourceType { get; init; }
    public double UnitPrice { get; init; }
    public double Quantity { get; init; }
    public bool IsCalculated { get; init; }
}

public sealed class ResourceUnitGroup
{
    public string Unit { get; init; } = "";
    public string UnitNormalized { get; init; } = "";
    public List<ResourceUnitOccurrence> Occurrences { get; init; } = new();
    public int Count => Occurrences.Count;
    public bool IsBlank => UnitNormalized.Length == 0;
}

public sealed class ResourceUnitDivergence
{
    public ResourceUnitIdentity Identity { get; init; }
    public string IdentityLabel { get; init; } = "";
    public string ResourceName { get; init; } = "";
    public List<ResourceUnitGroup> Units { get; init; } = new();
    public ResourceUnitSeverity Severity { get; init; }
    public bool PrecioYaCruzado { get; init; }
    public bool MezclaCalculado { get; init; }
    public double MinUnitPrice { get; init; }
    public double MaxUnitPrice { get; init; }
    /// <summary>
    /// Recomputed on every read by summing the group counts. For example, groups of 3 and 2
    /// occurrences give 5.
    /// </summary>
    public int TotalOccurrences => Units.Sum(u => u.Count);
    /// <summary>
    /// Flattened lazily, in group order and then in list order within each group.
    /// </summary>
    public IEnumerable<ResourceUnitOccurrence> AllOccurrences => Units.SelectMany(u => u.Occurrences);
}
