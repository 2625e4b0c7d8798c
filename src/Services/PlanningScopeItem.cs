using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// One current cost item with its planning-zone and work-stage assignments.
/// </summary>
public sealed record PlanningScopeItem(
    string ItemPath,
    string? ItemId,
    PlanningScopeBudget Budget,
    PlanningScopeIdentity Identity,
    PlanningClassification? Zone,
    PlanningClassification? Stage,
    double? ScheduledPercent,
    double? RecordedPercent);
