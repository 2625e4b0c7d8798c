using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// Aggregation key for planning resource occurrences.
/// </summary>
public sealed record PlanningResourceGroupKey(
    string CodePrefix,
    int CodeNumber,
    ResourceType ResourceType,
    bool IsCalculated,
    string NormalizedUnit,
    string NormalizedName,
    string OccurrenceItemId,
    int? ResourceIndex);
