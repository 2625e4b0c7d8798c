/*
 * Decides which rows of a depth-ordered planning outline to render. Each non-summary entry must
 * pass the quick filter, a progress-based execution state, an optional date window starting at the
 * status date, and an optional set of allowed task ids. Summary rows are not tested themselves;
 * they appear only when some descendant passes.
 */
using System.Collections.Frozen;
using Bribenia.Models;

namespace Bribenia.Services;

public static class PlanningWindowFilterService
{
    /// <summary>
    /// Gives the last included day of a window starting at the status date; for 2 weeks that is the
    /// start plus 13 days.
    /// </summary>
    public static DateTime HorizonEndInclusive(DateTime statusDate, int weeks)
    {
        if (weeks is not (2 or 4 or 6))
        {
            throw new ArgumentOutOfRangeException(nameof(weeks));
        }

        DateTime start = statusDate.Date;
        int days = weeks * 7 - 1;
        // Clamping keeps AddDays from overflowing when the status date lies near
        // DateTime.MaxValue.
        return start.AddDays(Math.Min(days, (DateTime.MaxValue.Date - start).Days));
    }

    /// <summary>
    /// Computes which entries must be rendered while keeping the visible ancestors of every
    /// matching task.
    /// </summary>
    public static bool[] ComputeVisibility(
        IReadOnlyList<PlanningEntry> entries,
        string? text,
        bool onlyCritical,
        bool onlyLate,
        bool onlyWarning,
        PlanningExecutionState state,
        int horizonWeeks,
        DateTime statusDate)
        => ComputeVisibility(entries, text, onlyCritical, onlyLate, onlyWarning,
            state, horizonWeeks, statusDate, null);

    public static bool[] ComputeVisibility(
        IReadOnlyList<PlanningEntry> entries,
        string? text,
        bool onlyCritical,
        bool onlyLate,
        bool onlyWarning,
        PlanningExecutionState state,
        int horizonWeeks,
        DateTime statusDate,
        IReadOnlySet<string>? allowedTaskIds)
    {
        ArgumentNullException.ThrowIfNull(entries);
        if (!Enum.IsDefined(state))
        {
            throw new ArgumentOutOfRangeException(nameof(state));
        }

        if (horizonWeeks is not (0 or 2 or 4 or 6))
        {
            throw new ArgumentOutOfRangeException(nameof(horizonWeeks));
        }

        IReadOnlySet<string>? allowed = null;
        if (allowedTaskIds != null)
        {
            var valid = PlanningScopeService.CollectUniqueTaskIds(entries, out _);
            // Requested ids are cut down to the ids present in the entries, using ordinal
            // comparison; an empty result still filters and hides every task.
            allowed = allowedTaskIds.Where(valid.Contains).ToFrozenSet(StringComparer.Ordinal);
        }

        // With no active criterion every row is visible, so the outline walk is skipped.
        if (string.IsNullOrWhiteSpace(text) && !onlyCritical && !onlyLate && !onlyWarning
            && state == PlanningExecutionState.All && horizonWeeks <= 0 && allowed == null)
        {
            return Enumerable.Repeat(true, entries.Count).ToArray();
        }

        bool[] result = new bool[entries.Count];
        Stack<int> ancestors = new();
        DateTime start = statusDate.Date;
        DateTime end = horizonWeeks > 0 ? HorizonEndInclusive(start, horizonWeeks) : start;

        for (int i = 0; i < entries.Count; i++)
        {
            PlanningEntry entry = entries[i];
            // Popping every summary at the same or greater depth leaves on the stack only the
            // summaries enclosing the current entry.
            while (ancestors.Count > 0 && entries[ancestors.Peek()].Depth >= entry.Depth)
            {
                ancestors.Pop();
            }

            if (entry.IsSummary)
            {
                ancestors.Push(i);
                continue;
            }

            bool visible = PlanningService.MatchesQuickFilter(entry, text, onlyCritical, onlyLate, onlyWarning);
            // The 99.995 threshold counts progress that rounds to 100 percent as completed.
            visible = visible && state switch
            {
                PlanningExecutionState.NotStarted => entry.ProgressPercent <= 0.0,
                PlanningExecutionState.InProgress => entry.ProgressPercent > 0.0 && entry.ProgressPercent < 99.995,
                PlanningExecutionState.Completed => entry.ProgressPercent >= 99.995,
                _ => true
            };
            if (horizonWeeks > 0)
            {
                // A task stays only if it has both dates, does not end before it starts, and
                // overlaps the window from start to end inclusive.
                visible = visible && entry.StartDate is { } taskStart && entry.EndDate is { } taskEnd
                    && taskEnd.Date >= taskStart.Date && taskEnd.Date >= start && taskStart.Date <= end;
            }
            if (allowed != null)
            {
                visible = visible && allowed.Contains(entry.StableId);
            }

            result[i] = visible;
            if (visible)
            {
                // A visible task forces all of its enclosing summaries visible.
                foreach (int ancestor in ancestors)
                {
                    result[ancestor] = true;
                }
            }
        }

        return result;
    }
}
