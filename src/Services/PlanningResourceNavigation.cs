using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// Identity for one occurrence path: the item, its path, and the resource index within it.
/// </summary>
public sealed record PlanningResourceNavigation(
    string? ItemId,
    string ItemPath,
    int ResourceIndex,
    BudgetItem ItemReference,
    BudgetResource ResourceReference);
