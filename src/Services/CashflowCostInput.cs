namespace Bribenia.Services;

/// <summary>
/// Costo directo de una partida con sus fechas, como entrada del cashflow.
/// </summary>
public sealed record CashflowCostInput(
    string StableId,
    string Code,
    string ChapterPath,
    double DirectCost,
    DateTime? StartDate,
    DateTime? EndDate);
