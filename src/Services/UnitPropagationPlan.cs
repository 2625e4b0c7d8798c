using Bribenia.Models;

namespace Bribenia.Services;

public sealed class UnitPropagationPlan
{
    public UnitPropagationBlock Block { get; init; }

    public string Unit { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public string ResourceName { get; init; } = string.Empty;

    /// <summary>Items donde cambiará el campo de unidad (update directo).</summary>
    public IReadOnlyList<BudgetResource> Targets { get; init; } = Array.Empty<BudgetResource>();

    /// <summary>
    /// Kept separately from Targets.Count, so it can differ from the number of targets.
    /// </summary>
    public int ItemsAffected { get; init; }

    /// <summary>Insumos del mismo código omitidos en la selección de destinos (estaban calculados).</summary>
    public int SkippedCalculated { get; init; }

    /// <summary>Candidatos en obra con el mismo código (calculados + ya correctos + skipped).</summary>
    public int CandidatesFound { get; init; }

    /// <summary>
    /// An empty target list means applying the plan updates no unit field.
    /// </summary>
    public bool WillChangeAnything => Targets.Count > 0;
}
