/*
 * Immutable positional records carry planning resource results, with value equality; an omission
 * wraps an identity issue alongside two cost figures, and a group exposes its occurrences as a
 * read-only list.
 */
using System.Collections.Generic;

namespace Bribenia.Services
{
    /// <summary>
    /// BudgetQuantity is nullable, so a group can have no budget quantity while Cost is always set.
    /// </summary>
    public sealed record PlanningResourceGroup(
        PlanningResourceGroupKey Key,
        string DisplayCode,
        string Name,
        string Unit,
        double? BudgetQuantity,
        double Cost,
        bool HasCodeDivergence,
        IReadOnlyList<PlanningResourceOccurrence> Occurrences);

    /// <summary>
    /// ItemId may be null, while ItemPath is non-nullable.
    /// </summary>
    public sealed record PlanningResourceIdentityIssue(
        string? ItemId,
        string ItemPath,
        PlanningResourceIdentityProblem Problem);

    public sealed record PlanningResourceIdentityOmission(
        PlanningResourceIdentityIssue Identity,
        double ResourceCost,
        double CostWithoutResources);

    public sealed record PlanningResourceWithoutBreakdown(
        PlanningResourceNavigation Navigation,
        double Quantity,
        double UnitCost,
        double Cost);
}
