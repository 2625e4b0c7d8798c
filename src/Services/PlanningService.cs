using System.Collections.ObjectModel;
using System.Globalization;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// The schedule engine: a critical-path pass over the calendar's work days. Tasks and milestones
/// are placed from their FC/CC/FF links and lags, their date constraints and deadlines; summary
/// rows take their dates and progress from the rows under them.
/// </summary>
public sealed class PlanningService
{
    private readonly WorkCalendar _calendar;

    public PlanningService(WorkCalendar calendar)
    {
        ArgumentNullException.ThrowIfNull(calendar);
        _calendar = calendar;
    }

    /// <summary>
    /// Recomputes Start/End, LateStart/LateEnd, TotalFloat, IsCritical, Warning and the error flag
    /// of every task and milestone, then rolls the summary rows up. Positions are counted in work
    /// days from the first work day on or after the project start; a row occupies
    /// [start, start + duration) and a milestone has duration 0. A malformed token, or a link to a
    /// RowId that no single task holds, is left out and named in the row's Warning; rows on a
    /// predecessor cycle, and rows after one, get no dates and HasDateCalculationError.
    /// </summary>
    public void RecalculateDates(ObservableCollection<PlanningEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var rows = entries.ToList();
        var tasks = rows.Where(e => !e.IsSummary).ToList();
        var predecessors = tasks.ToDictionary(t => t, _ => new List<(PlanningEntry From, PredecessorLink Link)>());
        var successors = tasks.ToDictionary(t => t, _ => new List<(PlanningEntry To, PredecessorLink Link)>());
        var byRowId = tasks.GroupBy(t => t.RowId).ToDictionary(g => g.Key, g => g.ToList());
        foreach (var task in tasks)
        {
            task.HasDateCalculationError = false;
            var notes = new List<string>();
            var parsed = PredecessorLink.ParseDetailed(task.Predecessors);
            notes.AddRange(parsed.InvalidTokens.Select(token => $"Invalid predecessor '{token}'."));
            foreach (var link in parsed.Links)
            {
                if (!byRowId.TryGetValue(link.PredecessorId, out var matches))
                    notes.Add($"Missing predecessor {link.PredecessorId}.");
                else if (matches.Count > 1)
                    notes.Add($"Ambiguous predecessor {link.PredecessorId}.");
                else
                {
                    predecessors[task].Add((matches[0], link));
                    successors[matches[0]].Add((task, link));
                }
            }
            task.Warning = string.Join(" ", notes);
        }

        // Kahn's order: a row is placed once all its predecessors are. Rows left over sit on a
        // cycle or after one.
        var pending = tasks.ToDictionary(t => t, t => predecessors[t].Count);
        var ready = new Queue<PlanningEntry>(tasks.Where(t => pending[t] == 0));
        var order = new List<PlanningEntry>();
        while (ready.Count > 0)
        {
            var task = ready.Dequeue();
            order.Add(task);
            foreach (var (to, _) in successors[task])
                if (--pending[to] == 0) ready.Enqueue(to);
        }
        var placed = order.ToHashSet();
        var blocked = tasks.Where(t => !placed.Contains(t)).ToHashSet();
        // Peeling blocked rows with no blocked successor leaves the rows on (or between) cycles.
        var onCycle = new HashSet<PlanningEntry>(blocked);
        for (var changed = true; changed;)
        {
            changed = false;
            foreach (var task in onCycle.Where(t => !successors[t].Any(s => onCycle.Contains(s.To))).ToList())
                changed |= onCycle.Remove(task);
        }
        foreach (var task in blocked)
            Fail(task, onCycle.Contains(task) ? "Predecessor cycle." : "Follows a predecessor cycle.");

        if (_calendar.WorkDays.Count == 0)
        {
            foreach (var task in order) Fail(task, "The calendar has no work days.");
            RollUp(rows);
            return;
        }

        var days = new WorkDayIndex(_calendar);
        var early = new Dictionary<PlanningEntry, int>();
        var late = new Dictionary<PlanningEntry, int>();
        foreach (var task in order)
        {
            try
            {
                var duration = DurationOf(task);
                var start = 0;
                foreach (var (from, link) in predecessors[task])
                {
                    if (!early.TryGetValue(from, out var fromStart)) throw new OverflowException();
                    start = Math.Max(start, link.Type switch
                    {
                        PredecessorType.CC => fromStart + link.LagDays,
                        PredecessorType.FF => fromStart + DurationOf(from) + link.LagDays - duration,
                        _ => fromStart + DurationOf(from) + link.LagDays
                    });
                }
                if (task.DateConstraint == PlanningDateConstraint.StartNoEarlierThan && task.ConstraintDate is { } notBefore)
                    start = Math.Max(start, days.IndexOnOrAfter(notBefore));
                if (FixedStart(task) is { } fixedStart)
                {
                    var fixedIndex = days.IndexOnOrAfter(fixedStart);
                    if (fixedIndex < start && predecessors[task].Count > 0)
                        AddWarning(task, "Fixed start is earlier than its predecessors allow.");
                    start = fixedIndex;
                }
                early[task] = start;
            }
            catch (Exception exception) when (exception is OverflowException or ArgumentOutOfRangeException)
            {
                Fail(task, "Dates out of range.");
            }
        }

        var finish = early.Count == 0 ? 0 : early.Max(pair => pair.Value + DurationOf(pair.Key));
        for (var i = order.Count - 1; i >= 0; i--)
        {
            var task = order[i];
            if (!early.TryGetValue(task, out var start)) continue;
            try
            {
                var duration = DurationOf(task);
                var latest = finish - duration;
                foreach (var (to, link) in successors[task])
                {
                    if (!late.TryGetValue(to, out var toStart)) continue;
                    latest = Math.Min(latest, link.Type switch
                    {
                        PredecessorType.CC => toStart - link.LagDays,
                        PredecessorType.FF => toStart + DurationOf(to) - link.LagDays - duration,
                        _ => toStart - link.LagDays - duration
                    });
                }
                // A deadline or a finish-no-later-than date bounds the last work day of the row.
                foreach (var limit in new[]
                         {
                             task.DeadlineDate,
                             task.DateConstraint == PlanningDateConstraint.FinishNoLaterThan ? task.ConstraintDate : null
                         })
                    if (limit is { } finishBy)
                        latest = Math.Min(latest, days.IndexOnOrBefore(finishBy) - Math.Max(duration - 1, 0));
                if (FixedStart(task) is not null) latest = Math.Min(latest, start);
                late[task] = latest;

                task.StartDate = days.DateOf(start);
                task.EndDate = days.DateOf(start + Math.Max(duration - 1, 0));
                task.LateStart = days.DateOf(latest);
                task.LateEnd = days.DateOf(latest + Math.Max(duration - 1, 0));
                task.TotalFloat = latest - start;
                task.IsCritical = task.TotalFloat <= 0;
            }
            catch (Exception exception) when (exception is OverflowException or ArgumentOutOfRangeException)
            {
                Fail(task, "Dates out of range.");
            }
        }
        RollUp(rows);
    }

    /// <summary>
    /// Text matches the name, item code or phase ignoring case and accents; each flag, when set,
    /// keeps only critical rows, late rows (negative float or finishing after the baseline) or rows
    /// with a warning or a date error.
    /// </summary>
    public static bool MatchesQuickFilter(PlanningEntry entry, string? text, bool onlyCritical, bool onlyLate, bool onlyWarning)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (onlyCritical && !entry.IsCritical) return false;
        if (onlyLate && !(entry.TotalFloat < 0 || entry.EndDate?.Date > entry.BaselineEnd?.Date)) return false;
        if (onlyWarning && string.IsNullOrWhiteSpace(entry.Warning) && !entry.HasDateCalculationError) return false;
        if (string.IsNullOrWhiteSpace(text)) return true;
        var compare = CultureInfo.CurrentCulture.CompareInfo;
        var needle = text.Trim();
        return new[] { entry.Name, entry.ItemCode, entry.Phase }.Any(field =>
            !string.IsNullOrEmpty(field)
            && compare.IndexOf(field, needle, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0);
    }

    /// <summary>
    /// Planned percent at the end of <paramref name="date"/>: the share of the row's work days from
    /// its start to that date; 0 before the start, 100 from the end on.
    /// </summary>
    public static double ScheduledProgressAt(PlanningEntry entry, DateTime date, WorkCalendar cal)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(cal);
        if (entry.StartDate is not { } start || entry.EndDate is not { } end) return 0;
        date = date.Date;
        if (date < start.Date) return 0;
        if (date >= end.Date) return 100;
        var total = cal.CountWorkDaysInclusive(start, end);
        return total <= 0 ? 0 : 100.0 * cal.CountWorkDaysInclusive(start, date) / total;
    }

    /// <summary>A leaf's weight in a progress curve: its cost, its HH or its work days.</summary>
    public static double LeafWeight(PlanningEntry entry, CurveWeightBasis basis)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return basis switch
        {
            CurveWeightBasis.Cost => entry.BudgetReference is BudgetItem item ? item.TotalCost : 0.0,
            CurveWeightBasis.HH => entry.HH,
            CurveWeightBasis.Days => entry.IsMilestone ? 0.0 : Math.Max(0, entry.Duration),
            _ => 0.0
        };
    }

    private static int DurationOf(PlanningEntry task) => task.IsMilestone ? 0 : Math.Max(0, task.Duration);

    /// <summary>A FixedStart constraint, or the start of a row whose dates were set by hand.</summary>
    private static DateTime? FixedStart(PlanningEntry task) =>
        task.DateConstraint == PlanningDateConstraint.FixedStart ? task.ConstraintDate
        : task.IsManualDates ? task.StartDate
        : null;

    private static void AddWarning(PlanningEntry task, string text) =>
        task.Warning = string.IsNullOrEmpty(task.Warning) ? text : task.Warning + " " + text;

    private static void Fail(PlanningEntry task, string text)
    {
        task.HasDateCalculationError = true;
        task.StartDate = task.EndDate = task.LateStart = task.LateEnd = null;
        task.TotalFloat = 0;
        task.IsCritical = false;
        AddWarning(task, text);
    }

    /// <summary>
    /// Each summary row spans the rows after it with a greater Depth: it takes their earliest start
    /// and latest end, its work days between them, the least float, critical when any row is, a date
    /// error when any row has one, and progress weighted by the rows' work days (a plain average
    /// when they have none).
    /// </summary>
    private void RollUp(List<PlanningEntry> rows)
    {
        for (var i = 0; i < rows.Count; i++)
        {
            var summary = rows[i];
            if (!summary.IsSummary) continue;
            var leaves = rows.Skip(i + 1).TakeWhile(e => e.Depth > summary.Depth).Where(e => !e.IsSummary).ToList();
            var dated = leaves.Where(e => !e.HasDateCalculationError && e.StartDate.HasValue && e.EndDate.HasValue).ToList();
            summary.HasDateCalculationError = leaves.Any(e => e.HasDateCalculationError);
            summary.StartDate = dated.Count == 0 ? null : dated.Min(e => e.StartDate);
            summary.EndDate = dated.Count == 0 ? null : dated.Max(e => e.EndDate);
            summary.LateStart = dated.Count == 0 ? null : dated.Min(e => e.LateStart);
            summary.LateEnd = dated.Count == 0 ? null : dated.Max(e => e.LateEnd);
            summary.Duration = dated.Count == 0 ? 0 : _calendar.CountWorkDaysInclusive(summary.StartDate!.Value, summary.EndDate!.Value);
            summary.TotalFloat = dated.Count == 0 ? 0 : dated.Min(e => e.TotalFloat);
            summary.IsCritical = dated.Any(e => e.IsCritical);
            if (leaves.Count == 0) continue;
            var weight = leaves.Sum(e => (double)DurationOf(e));
            summary.ProgressPercent = weight > 0
                ? leaves.Sum(e => e.ProgressPercent * DurationOf(e)) / weight
                : leaves.Average(e => e.ProgressPercent);
        }
    }

    /// <summary>
    /// Numbers the calendar's work days: 0 is the first work day on or after the project start,
    /// negative numbers run back before it. Days are found as they are asked for, within 200 years
    /// of the start.
    /// </summary>
    private sealed class WorkDayIndex
    {
        private const int MaxYears = 200;
        private readonly WorkCalendar _calendar;
        private readonly List<DateTime> _forward = new();
        private readonly List<DateTime> _backward = new();

        public WorkDayIndex(WorkCalendar calendar)
        {
            _calendar = calendar;
            var day = calendar.ProjectStart.Date;
            while (!calendar.IsWorkDay(day)) day = Step(day, 1);
            _forward.Add(day);
        }

        public DateTime DateOf(int index)
        {
            if (index >= 0)
            {
                while (_forward.Count <= index) _forward.Add(Next(_forward[^1], 1));
                return _forward[index];
            }
            while (_backward.Count < -index) _backward.Add(Next(_backward.Count == 0 ? _forward[0] : _backward[^1], -1));
            return _backward[-index - 1];
        }

        /// <summary>The number of the first work day on or after <paramref name="date"/>.</summary>
        public int IndexOnOrAfter(DateTime date)
        {
            date = date.Date;
            if (date > _forward[0])
            {
                var index = 0;
                while (DateOf(index) < date) index++;
                return index;
            }
            var back = 0;
            while (DateOf(back - 1) >= date) back--;
            return back;
        }

        /// <summary>The number of the last work day on or before <paramref name="date"/>.</summary>
        public int IndexOnOrBefore(DateTime date)
        {
            var index = IndexOnOrAfter(date);
            return DateOf(index) == date.Date ? index : index - 1;
        }

        private DateTime Next(DateTime day, int step)
        {
            do day = Step(day, step); while (!_calendar.IsWorkDay(day));
            return day;
        }

        private DateTime Step(DateTime day, int step)
        {
            day = day.AddDays(step);
            if (Math.Abs((day - _calendar.ProjectStart.Date).TotalDays) > MaxYears * 366) throw new OverflowException();
            return day;
        }
    }
}
