/*
 * Builds task rows, recalculates them in place with PlanningService.RecalculateDates over a
 * WorkCalendar, and checks dates, float, criticality and row warnings. Other tests call the
 * classification and window-filter services directly, including refusal of a prepared change whose
 * rows moved on.
 */
using System.Collections.ObjectModel;
using Bribenia.Models;
using Bribenia.Services;
using Xunit;

namespace Bribenia.Tests;

public class PlanningTests
{
    /// <summary>
    /// A Monday, so offsets 0 to 4 are weekdays and +7 is the next Monday.
    /// </summary>
    private static readonly DateTime Mon = new(2025, 3, 3);

    /// <summary>
    /// Predecessor text names rows by RowId, with several separated by ';'.
    /// </summary>
    private static PlanningEntry Row(int id, int days, string preds = "", int depth = 1, bool milestone = false) =>
        new() { RowId = id, StableId = "t" + id, Name = "Task " + id, Duration = days, Predecessors = preds, Depth = depth, IsMilestone = milestone };

    private static ObservableCollection<PlanningEntry> Plan(WorkCalendar cal, params PlanningEntry[] rows)
    {
        var list = new ObservableCollection<PlanningEntry>(rows);
        new PlanningService(cal).RecalculateDates(list);
        return list;
    }

    // Early dates, float and the critical path; the summary spans its rows.
    [Fact]
    public void CpmGivesDatesFloatAndCriticalPath()
    {
        var summary = new PlanningEntry { RowId = 10, IsSummary = true, Depth = 0 };
        var p = Plan(new WorkCalendar { ProjectStart = Mon }, summary,
            Row(1, 3), Row(2, 2, "1"), Row(3, 1, "1"), Row(4, 0, "2;3", milestone: true));
        // Task 1 takes three work days, Monday to Wednesday inclusive, and task 2 follows on
        // Thursday +3.
        Assert.Equal((Mon, Mon.AddDays(2)), (p[1].StartDate, p[1].EndDate));
        Assert.Equal((Mon.AddDays(3), Mon.AddDays(4)), (p[2].StartDate, p[2].EndDate));
        // Task 3 can slip one day before the milestone, so it alone has float.
        Assert.Equal(new[] { 0, 0, 1, 0 }, p.Skip(1).Select(e => e.TotalFloat));
        Assert.Equal(new[] { true, true, false, true }, p.Skip(1).Select(e => e.IsCritical));
        Assert.Equal(Mon.AddDays(4), p[3].LateStart);
        // The zero-day milestone after Friday's finish lands on Monday +7, which ends the summary.
        Assert.Equal((Mon, Mon.AddDays(7), true), (summary.StartDate, summary.EndDate, summary.IsCritical));
    }

    [Fact]
    public void LagsCcFfLinksAndDeadlineGiveNegativeFloat()
    {
        var late = Row(4, 1, "1FC+2");
        late.DeadlineDate = Mon.AddDays(7);
        var p = Plan(new WorkCalendar { ProjectStart = Mon }, Row(1, 4), Row(2, 2, "1CC+1"), Row(3, 2, "1ff+2"), late);
        Assert.Equal((Mon.AddDays(1), Mon.AddDays(2)), (p[1].StartDate, p[1].EndDate));
        // Start-to-start lag 1 moves task 2 to +1. Finish-to-finish lag 2 after Thursday +3 ends
        // task 3 on Monday +7, and the lowercase form is accepted.
        Assert.Equal((Mon.AddDays(4), Mon.AddDays(7)), (p[2].StartDate, p[2].EndDate));
        // Finish-to-start lag 2 spends Friday and Monday, so task 4 starts Tuesday +8. That is a
        // day past its +7 deadline, giving float -1.
        Assert.Equal(Mon.AddDays(8), late.StartDate);
        Assert.Equal(-1, late.TotalFloat);
        Assert.True(late.IsCritical);
        Assert.True(PlanningService.MatchesQuickFilter(late, null, true, true, false));
        Assert.False(PlanningService.MatchesQuickFilter(p[1], "task 4", false, false, false));
    }

    [Fact]
    public void LegalHolidayIsSkippedUnlessDisabled()
    {
        // Good Friday 2025 is 18 April.
        var start = new DateTime(2025, 4, 16);
        Assert.Contains(new DateTime(2025, 4, 18), ChileanHolidays.GetForYear(2025));
        // From Wednesday 16 April the work days are the 16th and the 17th, then past the holiday
        // and the weekend to the 21st.
        Assert.Equal(new DateTime(2025, 4, 21), Plan(new WorkCalendar { ProjectStart = start }, Row(1, 3))[0].EndDate);
        var off = new WorkCalendar { ProjectStart = start, DisableAutoHolidays = true, CustomHolidays = { new DateTime(2025, 4, 17) } };
        // With auto holidays off the 18th is a work day, but the custom holiday on the 17th is
        // skipped, so the end is still the 21st.
        Assert.Equal(new DateTime(2025, 4, 21), Plan(off, Row(1, 3))[0].EndDate);
        Assert.Equal(3, off.CountWorkDaysInclusive(start, new DateTime(2025, 4, 21)));
    }

    [Fact]
    public void CycleAndMissingPredecessorAreReportedOnTheRow()
    {
        // Rows 1 and 2 name each other and row 3 follows row 2, so none of them get dates. Row 4's
        // bad references only warn, so it still starts at +0.
        var p = Plan(new WorkCalendar { ProjectStart = Mon }, Row(1, 1, "2"), Row(2, 1, "1"), Row(3, 1, "2"), Row(4, 2, "9;x"));
        Assert.All(p.Take(3), e => Assert.True(e.HasDateCalculationError && e.StartDate is null));
        Assert.Contains("cycle", p[0].Warning);
        Assert.Contains("Missing predecessor 9", p[3].Warning);
        Assert.Contains("'x'", p[3].Warning);
        Assert.Equal(Mon, p[3].StartDate);
    }

    // A zone assigned to two tasks; a change prepared against old values is refused.
    [Fact]
    public void ZoneAssignmentAppliesAndRefusesStaleChanges()
    {
        var rows = new[] { Row(1, 1), Row(2, 1), Row(3, 1) };
        // The label is trimmed, and the later lookup of "norte" returns the same instance.
        var zone = PlanningClassificationService.ResolveOrCreate(rows, PlanningClassificationKind.Zone, " Norte ");
        var ids = new HashSet<string> { "t1", "t2" };
        var changes = PlanningClassificationService.PrepareAssignment(rows, ids, PlanningClassificationEdit.Set(zone), PlanningClassificationEdit.Keep);
        Assert.Equal(2, PlanningClassificationService.Apply(rows, changes));
        Assert.Equal(("Norte", null), (rows[1].Zone?.Label, rows[2].Zone));
        Assert.Same(zone, PlanningClassificationService.ResolveOrCreate(rows, PlanningClassificationKind.Zone, "norte"));
        Assert.True(PlanningClassificationService.InspectSelection(rows, new HashSet<string> { "t2", "t3" }, PlanningClassificationKind.Zone).IsMixed);
        // This change is prepared while t1 holds the zone. Clearing row 0 afterwards makes it
        // stale, so Apply throws.
        var stale = PlanningClassificationService.PrepareAssignment(rows, ids, PlanningClassificationEdit.Clear, PlanningClassificationEdit.Keep);
        rows[0].SetClassification(null, null);
        Assert.Throws<InvalidOperationException>(() => PlanningClassificationService.Apply(rows, stale));
    }

    // A critical-only filter keeps the matching task and the summary above it.
    [Fact]
    public void WindowFilterKeepsMatchesAndTheirSummaries()
    {
        var p = Plan(new WorkCalendar { ProjectStart = Mon }, new PlanningEntry { RowId = 9, IsSummary = true, Depth = 0 },
            Row(1, 3), Row(2, 1), new PlanningEntry { RowId = 8, IsSummary = true, Depth = 0 }, Row(3, 1, "", 1));
        // Only the three-day task 1 sets the finish, so it alone is critical and only its summary
        // stays visible.
        var visible = PlanningWindowFilterService.ComputeVisibility(p, null, true, false, false, PlanningExecutionState.All, 0, Mon);
        Assert.Equal(new[] { true, true, false, false, false }, visible);
        Assert.Equal(new[] { false, false, false, true, true },
            PlanningWindowFilterService.ComputeVisibility(p, "TASK 3", false, false, false, PlanningExecutionState.All, 2, Mon));
    }
}
