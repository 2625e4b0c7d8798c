/*
 * Immutable record that bundles resource groups, global and included item counts, identity issues
 * and omissions, unknown task ids, items without resources, three cost totals and ignored
 * milestone ids.
 */
using System.Collections.Generic;

namespace Bribenia.Services
{
    /// <summary>
    /// Generated equality compares the list members by reference, so results holding equal but
    /// separate lists are not equal.
    /// </summary>
    public sealed record PlanningResourceScopeResult(
        IReadOnlyList<PlanningResourceGroup> Groups,
        int GlobalItemCount,
        int IncludedItemCount,
        IReadOnlyList<PlanningResourceIdentityIssue> GlobalIdentityIssues,
        IReadOnlyList<PlanningResourceIdentityOmission> ScopedIdentityOmissions,
        IReadOnlyList<string> UnknownTaskIds,
        IReadOnlyList<PlanningResourceWithoutBreakdown> ItemsWithoutResources,
        double ResourceCost,
        double OmittedIdentityResourceCost,
        double CostWithoutResources,
        IReadOnlyList<string> IgnoredMilestoneIds);
}
