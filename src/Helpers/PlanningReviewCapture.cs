/*
 * Builds an immutable review snapshot from a budget view model. When no review horizon is
 * supplied, it derives one from every date on the planning rows plus the project start, widened by
 * two years on each side. It flattens the chapter cost items into a cashflow snapshot together
 * with the finance and cashflow parameters. It then hands the planning entries, work calendar,
 * cashflow and horizon to PlanningRevisionService.CaptureForHorizon.
 */
using System;
using System.Linq;
using Bribenia.Models;
using Bribenia.Services;

namespace Bribenia.Helpers;

/// <summary>
/// Converts the complete planning/budget read model into an immutable review snapshot.
/// </summary>
public static class PlanningReviewCapture
{
    public static PlanningReviewSnapshot Capture(
        Bribenia.ViewModels.BudgetViewModel budget,
        DateTime? horizonStart = null,
        DateTime? horizonEnd = null)
    {
        ArgumentNullException.ThrowIfNull(budget);
        // The bounds are all-or-nothing: one supplied without the other raises ArgumentException
        // before any snapshot work starts.
        if (horizonStart.HasValue != horizonEnd.HasValue)
            throw new ArgumentException("Both review horizon bounds must be supplied together.");
        var entries = budget.PlanningEntries;
        if (!horizonStart.HasValue)
        {
            // Gathers the six optional dates of every row, drops nulls and strips time of day. The
            // project start is appended so the array is never empty, which keeps Min and Max from
            // throwing when there are no rows or no dated fields.
            var rowDates = entries
                .SelectMany(row => new DateTime?[]
                {
                    row.StartDate, row.EndDate, row.ConstraintDate,
                    row.DeadlineDate, row.BaselineStart, row.BaselineEnd
                })
                .Where(date => date.HasValue)
                .Select(date => date!.Value.Date)
                .Append(budget.WorkCalendar.ProjectStart.Date)
                .ToArray();
            var earliest = rowDates.Min();
            var latest = rowDates.Max();
            // Example: an earliest date of 2024-03-15 gives a start of 2022-03-15, and a latest
            // date of 2025-06-01 gives an end of 2027-06-01.
            horizonStart = AddYearsClamped(earliest, -2);
            horizonEnd = AddYearsClamped(latest, 2);
        }
        (string pathKey, Bribenia.Models.BudgetItem item)[] costItems =
            BudgetHtmlSerializer.EnumerateItems(budget.Chapters.ToList()).ToArray();
        // Each cost row's parent key is its path key cut at the last ".i". For example, "c1.c2.i3"
        // gives "c1.c2". Every path key must contain ".i", because LastIndexOf returns -1
        // otherwise and the range slice throws.
        var cashflow = new PlanningCashflowSnapshot(
            budget.OverheadAmount,
            budget.CurrencyCode,
            new PlanningCashflowParametersSnapshot(
                budget.CashflowParams.AnticipoPct,
                budget.CashflowParams.RetencionPct),
            new PlanningCashflowFinanceSnapshot(
                budget.OverheadPercent,
                budget.ProfitPercent,
                budget.TaxAmount,
                budget.CustomFactorsBeforeTaxTotal,
                budget.CustomFactorsAfterTaxTotal,
                budget.TaxPercent),
            costItems.Select(pair => new PlanningBudgetCostSnapshot(
                    pair.item.Id,
                    pair.item.PlanningData?.StableId,
                    pair.pathKey,
                    pair.pathKey[..pair.pathKey.LastIndexOf(".i", StringComparison.Ordinal)],
                    pair.item.TotalCost))
                .ToArray(),
            budget.StatusDate);
        // Both bounds hold values here, because they were either supplied together or derived
        // above.
        return PlanningRevisionService.CaptureForHorizon(
            budget.CurrentProjectId,
            entries,
            budget.WorkCalendar,
            cashflow,
            horizonStart!.Value,
            horizonEnd!.Value);
    }

    /// <summary>
    /// DateTime.AddYears throws outside years 1 to 9999, so the result is clamped to the date part
    /// of MinValue or MaxValue first. For example, year 0001 shifted by -2 returns 0001-01-01.
    /// </summary>
    private static DateTime AddYearsClamped(DateTime date, int years)
    {
        if (years < 0 && date.Year + years < DateTime.MinValue.Year)
            return DateTime.MinValue.Date;
        if (years > 0 && date.Year + years > DateTime.MaxValue.Year)
            return DateTime.MaxValue.Date;
        return date.AddYears(years);
    }
}
