/*
 * Defines two read-only results for planning patches: a resolution that pairs task patches and an
 * optional calendar patch with diagnostics and coverage, and the outcome of applying a resolution,
 * which carries a validity flag, entries, a calendar and diagnostics.
 */
namespace Bribenia.Models;

/// <summary>Immutable, all-or-nothing resolution between correlated model applications and rows.</summary>
public sealed class PlanningPatchResolution
{
    public IReadOnlyList<PlanningTaskPatch> Patches { get; }
    public IReadOnlyList<PlanningPatchDiagnostic> Diagnostics { get; }
    public PlanningPatchCoverage Coverage { get; }
    public PlanningCalendarPatch? CalendarPatch { get; }
    /// <summary>
    /// Only patches count here: a resolution that holds diagnostics alone reports no changes.
    /// </summary>
    public bool HasChanges => Patches.Count > 0 || CalendarPatch != null;

    public PlanningPatchResolution(
        IEnumerable<PlanningTaskPatch> patches,
        IEnumerable<PlanningPatchDiagnostic> diagnostics,
        PlanningPatchCoverage coverage,
        PlanningCalendarPatch? calendarPatch = null)
    {
        // Each input sequence is enumerated once into a new array, so later changes to the source
        // collections do not reach this object.
        Patches = Array.AsReadOnly(patches.ToArray());
        Diagnostics = Array.AsReadOnly(diagnostics.ToArray());
        Coverage = coverage;
        CalendarPatch = calendarPatch;
    }
}

/// <summary>Result of applying a resolution to cloned, compatibility-locked state.</summary>
public sealed class PlanningPatchApplicationResult
{
    public bool IsValid { get; }
    public IReadOnlyList<PlanningEntry> Entries { get; }
    public WorkCalendar Calendar { get; }
    public IReadOnlyList<PlanningPatchDiagnostic> Diagnostics { get; }

    public PlanningPatchApplicationResult(
        bool isValid,
        IEnumerable<PlanningEntry> entries,
        WorkCalendar calendar,
        IEnumerable<PlanningPatchDiagnostic> diagnostics)
    {
        IsValid = isValid;
        Entries = Array.AsReadOnly(entries.ToArray());
        Calendar = calendar;
        Diagnostics = Array.AsReadOnly(diagnostics.ToArray());
    }
}
