namespace Bribenia.Services;

/// <summary>
/// Numerator and denominator specific to one indicator basis.
/// </summary>
public sealed record PlanningScopeProgress(
    int RequiredItems,
    int CoveredItems,
    double CoveredCost,
    double CoveredAmount,
    bool Complete,
    double? TotalAmount,
    double? Percent);
