using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// The resource data for ONE row/occurrence: quantities, unit, unit price, percentage and
/// calculation base, together with the navigation back to its parent item and resource.
/// </summary>
public sealed record PlanningResourceOccurrence(
    PlanningResourceNavigation Navigation,
    string Name,
    string Unit,
    string NormalizedUnit,
    ResourceType ResourceType,
    bool IsCalculated,
    bool IsPercentage,
    bool PercentageFlagMismatch,
    string CodePrefix,
    int CodeNumber,
    string DisplayCode,
    double ItemQuantity,
    double ResourceQuantity,
    double UnitPrice,
    double? BudgetQuantity,
    double? Percentage,
    string CalculationBase,
    double? CalculationBasePerItemUnit,
    double Cost);
