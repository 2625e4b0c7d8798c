using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// Helpers for what-if schedules: copies of a plan that can be changed freely, the current plan
/// laid over them as baseline, and the crew peak of a plan.
/// </summary>
public static class PlanningSimulationService
{
    public sealed record CrewPeak(int Pico);

    /// <summary>
    /// Field-by-field copy of every row; the budget link is shared, the predecessor links are new.
    /// </summary>
    public static List<PlanningEntry> ClonePlanning(IEnumerable<PlanningEntry> source)
        => source.Select(entry =>
        {
            var clone = new PlanningEntry
            {
                RowId = entry.RowId,
                StableId = entry.StableId,
                ItemCode = entry.ItemCode,
                Name = entry.Name,
                Phase = entry.Phase,
                AnchorStableId = entry.AnchorStableId,
                Depth = entry.Depth,
                IsSummary = entry.IsSummary,
                IsMilestone = entry.IsMilestone,
                IsExpanded = entry.IsExpanded,
                IsVisible = entry.IsVisible,
                BudgetReference = entry.BudgetReference,
                Predecessors = entry.Predecessors,
                CalendarHoursPerDay = entry.CalendarHoursPerDay,
                ProgressPercent = entry.ProgressPercent,
                HH = entry.HH,
                Workers = entry.Workers,
                Duration = entry.Duration,
                IsManualDuration = entry.IsManualDuration,
                IsManualDates = entry.IsManualDates,
                StartDate = entry.StartDate,
                EndDate = entry.EndDate,
                BaselineStart = entry.BaselineStart,
                BaselineEnd = entry.BaselineEnd,
                LateStart = entry.LateStart,
                LateEnd = entry.LateEnd,
                DeadlineDate = entry.DeadlineDate,
                IsCritical = entry.IsCritical,
                TotalFloat = entry.TotalFloat,
                Warning = entry.Warning,
                HasDateCalculationError = entry.HasDateCalculationError
            };
            clone.SetDateConstraint(entry.DateConstraint, entry.ConstraintDate);
            clone.SetClassification(entry.Zone, entry.Stage);
            clone.SetMissingPredecessorOwners(entry.MissingPredecessorOwners);
            clone.ParsedPredecessors = entry.ParsedPredecessors
                .Select(link => new PredecessorLink
                {
                    PredecessorId = link.PredecessorId,
                    Type = link.Type,
                    LagDays = link.LagDays
                })
                .ToList();
            return clone;
        }).ToList();

    /// <summary>
    /// Sets each simulated row's baseline to the current dates of the row with the same stable id,
    /// so the simulation shows its shift against today's plan. Rows with no match keep theirs.
    /// </summary>
    public static void OverlayCurrentAsBaseline(IEnumerable<PlanningEntry> simulated, IEnumerable<PlanningEntry> current)
    {
        var byId = current.Where(e => !string.IsNullOrEmpty(e.StableId))
            .GroupBy(e => e.StableId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        foreach (var entry in simulated)
        {
            if (string.IsNullOrEmpty(entry.StableId) || !byId.TryGetValue(entry.StableId, out var now)) continue;
            entry.BaselineStart = now.StartDate;
            entry.BaselineEnd = now.EndDate;
        }
    }

    /// <summary>
    /// Largest number of workers on site on one work day, summed over the dated non-summary rows
    /// that carry a crew; null when no row does.
    /// </summary>
    public static CrewPeak? ComputeCrewPeak(IEnumerable<PlanningEntry> entries, WorkCalendar calendar)
    {
        var crews = entries.Where(e => !e.IsSummary && e.Workers > 0 && e.StartDate.HasValue && e.EndDate.HasValue)
            .Select(e => (start: e.StartDate!.Value.Date, end: e.EndDate!.Value.Date, workers: e.Workers))
            .ToList();
        if (crews.Count == 0) return null;
        CrewPeak? peak = null;
        var last = crews.Max(c => c.end);
        for (var day = crews.Min(c => c.start); day <= last; day = day.AddDays(1))
        {
            if (!calendar.IsWorkDay(day)) continue;
            int total = crews.Where(c => c.start <= day && day <= c.end).Sum(c => c.workers);
            if (peak is null || total > peak.Pico) peak = new CrewPeak(total);
        }
        return peak;
    }
}
