/*
 * Immutable positional records hold the figures of a budget summary: totals, a per-category cost
 * breakdown, tax details, positioned factors and currency conversion data, each compared by value.
 */
using System.Collections.Generic;

namespace Bribenia.Helpers;

public sealed record McpBudgetSummaryTotals(
    double DirectCost,
    double OverheadPercent,
    double OverheadAmount,
    double ProfitPercent,
    double ProfitAmount,
    double SubtotalBeforeTax,
    double Total);

public sealed record McpBudgetSummaryBreakdown(
    double Material,
    double Labor,
    double Equipment,
    double Subcontract,
    double Unclassified);

public sealed record McpBudgetSummaryTax(
    double Percent,
    double Amount,
    bool HasExemptions,
    IReadOnlyList<string> IncludedCategories,
    bool IncludesOverheadAndProfit);

public sealed record McpBudgetSummaryFactor(
    int Position,
    string Name,
    double Percent,
    double Amount);

/// <summary>
/// The rate is nullable, so a conversion can exist without one, and the record itself does not tie
/// Available to it.
/// </summary>
public sealed record McpBudgetSummaryConversion(
    string CurrencyCode,
    double? BaseCurrencyUnitsPerUnit,
    bool Available,
    bool SelectedForPerSquareMeter);
