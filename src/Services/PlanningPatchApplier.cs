/*
 * Applies per-task patches, and optionally a replacement calendar, to a review snapshot by
 * building fresh planning entries rather than editing the snapshot's rows. ApplyToClone runs
 * validation first: blocking calendar-patch problems, then Validate, which checks the snapshot
 * contract, each patch, the merged state of every patchable task and the dependency graph. Only
 * when all of that is clean does it rebuild entries, let PlanningPatchWriter write the patched
 * fields, recompute automatic durations and recalculate dates with a rebuilt WorkCalendar. A final
 * pass checks the calculated dates against the horizon. Any diagnostic at any stage yields a
 * failed result with no entries and no calendar.
 */
using System.Collections.ObjectModel;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// Stateless: every member is static and nothing is shared between calls, so calls are independent.
/// </summary>
public static class PlanningPatchApplier
{
    /// <summary>
    /// Succeeds only when every stage, including the check after date recalculation, adds no
    /// diagnostic. The returned entries are the working collection that PlanningService
    /// recalculated.
    /// </summary>
    public static PlanningPatchApplicationResult ApplyToClone(
        PlanningReviewSnapshot snapshot,
        IReadOnlyList<PlanningTaskPatch> patches,
        PlanningCalendarPatch? calendarPatch = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(patches);

        // A calendar patch replaces the whole calendar, so its HoursPerDay drives duration checks,
        // entry rebuilding and recalculation from here on.
        PlanningCalendarSnapshot effectiveCalendar = calendarPatch?.Target ?? snapshot.Calendar;
        List<PlanningPatchDiagnostic> diagnostics = [];
        if (calendarPatch != null)
        {
            // Only blocking calendar diagnostics are carried over; non-blocking ones are dropped.
            // Each becomes an InvalidPatchValue with no task id, -1 and "location: detail" as its
            // text.
            diagnostics.AddRange(PlanningCalendarPatchService.Validate(calendarPatch).Diagnostics
                .Where(value => value.IsBlocking)
                .Select(value => new PlanningPatchDiagnostic(
                    PlanningPatchDiagnosticKind.InvalidPatchValue,
                    string.Empty,
                    -1,
                    $"{value.Location}: {value.Detail}")));
            // The horizon must stay exactly as in the snapshot, so moving either bound is
            // rejected, even when the range only widens.
            if (effectiveCalendar.HorizonStart != snapshot.Calendar.HorizonStart ||
                effectiveCalendar.HorizonEnd != snapshot.Calendar.HorizonEnd)
                diagnostics.Add(new PlanningPatchDiagnostic(
                    PlanningPatchDiagnosticKind.CalendarHorizonExceeded,
                    string.Empty,
                    -1,
                    "calendar-patch-horizon"));
        }

        // Task validation is skipped while calendar problems exist, so durations are never checked
        // against a rejected calendar's hours per day.
        if (diagnostics.Count == 0)
            diagnostics.AddRange(Validate(snapshot, patches, effectiveCalendar.HoursPerDay));
        if (diagnostics.Count > 0)
            return Invalid(diagnostics);

        // Summaries are left out of byStable, because ValidateSnapshot requires unique, non-blank
        // ids only for non-summary supported rows.
        List<PlanningEntry> entries = RebuildEntries(snapshot, patches, effectiveCalendar.HoursPerDay);
        Dictionary<string, PlanningEntry> byStable = entries
            .Where(entry => !entry.IsSummary)
            .ToDictionary(entry => entry.StableId, StringComparer.Ordinal);
        // Maps stable ids to 1-based row ids, which the writer receives alongside the entry and
        // patch.
        Dictionary<string, int> rowByStable = byStable.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.RowId,
            StringComparer.Ordinal);
        // The lookup cannot miss: Validate reported any patch whose id is not a patchable task,
        // and it reported duplicate patch ids. Either report stops the method before this point,
        // so each entry is written at most once.
        foreach (PlanningTaskPatch patch in patches)
            PlanningPatchWriter.ApplyFields(byStable[patch.StableId], patch, rowByStable);
        // Durations are recomputed after the writer runs, so they reflect patched workers and
        // flags. Manual-duration or manual-date rows keep their stored value, and so do rows with
        // zero workers or zero HH.
        foreach (PlanningEntry entry in entries.Where(entry => !entry.IsSummary && !entry.IsMilestone))
        {
            if (!entry.IsManualDuration && !entry.IsManualDates && entry.Workers > 0 && entry.HH > 0d)
                entry.Duration = PlanningDurationCalculator.CalculateWorkDays(
                    entry.HH,
                    entry.Workers,
                    effectiveCalendar.HoursPerDay);
        }

        // Built from the effective calendar, so a calendar patch takes effect in the date
        // recalculation.
        WorkCalendar calendar = RebuildCalendar(effectiveCalendar);
        ObservableCollection<PlanningEntry> working = new(entries);
        new PlanningService(calendar).RecalculateDates(working);
        // Summary rows get their snapshot progress back after recalculation, replacing whatever
        // RecalculateDates left there. Indexing by Position is valid because ValidateSnapshot
        // required positions 0, 1, 2 and so on in row order, which is also the entry order.
        foreach (PlanningTaskSnapshot summary in snapshot.Tasks.Where(task =>
                     task.Kind == PlanningTaskKind.Summary))
            working[summary.Position].ProgressPercent = summary.ProgressPercent;

        // A single row can collect both a calculation failure and a horizon diagnostic.
        foreach (PlanningEntry entry in working.Where(entry => !entry.IsSummary))
        {
            if (entry.HasDateCalculationError || !entry.StartDate.HasValue || !entry.EndDate.HasValue)
                diagnostics.Add(new PlanningPatchDiagnostic(
                    PlanningPatchDiagnosticKind.ScheduleCalculationFailed,
                    entry.StableId));
            // Outside ignores null dates, so unset optional dates such as a missing deadline or
            // baseline never fail this check.
            if (Outside(effectiveCalendar, entry.StartDate) ||
                Outside(effectiveCalendar, entry.EndDate) ||
                Outside(effectiveCalendar, entry.ConstraintDate) ||
                Outside(effectiveCalendar, entry.DeadlineDate) ||
                Outside(effectiveCalendar, entry.LateStart) ||
                Outside(effectiveCalendar, entry.LateEnd) ||
                Outside(effectiveCalendar, entry.BaselineStart) ||
                Outside(effectiveCalendar, entry.BaselineEnd))
                diagnostics.Add(new PlanningPatchDiagnostic(
                    PlanningPatchDiagnosticKind.CalendarHorizonExceeded,
                    entry.StableId));
        }

        // On success the diagnostics list is empty, but it is still passed through.
        return diagnostics.Count == 0
            ? new PlanningPatchApplicationResult(true, working, calendar, diagnostics)
            : Invalid(diagnostics);
    }

    /// <summary>
    /// Checks run in stages, and the first stage returns early because the dictionaries below are
    /// built with ToDictionary. That call throws on the duplicate or null ids that ValidateSnapshot
    /// rejects.
    /// </summary>
    private static List<PlanningPatchDiagnostic> Validate(
        PlanningReviewSnapshot snapshot,
        IReadOnlyList<PlanningTaskPatch> patches,
        int effectiveHoursPerDay)
    {
        List<PlanningPatchDiagnostic> diagnostics = [];
        ValidateSnapshot(snapshot, diagnostics);
        if (diagnostics.Count > 0)
            return diagnostics;
        // Only tasks that are neither Unsupported nor Summary can be patched or act as
        // predecessors. A patch aimed at a summary therefore reports MissingStableId.
        Dictionary<string, PlanningTaskSnapshot> byId = snapshot.Tasks
            .Where(task => task.Kind is not (PlanningTaskKind.Unsupported or PlanningTaskKind.Summary))
            .ToDictionary(task => task.StableId, StringComparer.Ordinal);
        // Each duplicated id is reported once. Comparison is ordinal, so ids differing only in
        // case are distinct.
        IEnumerable<IGrouping<string, PlanningTaskPatch>> duplicateGroups = patches
            .GroupBy(patch => patch.StableId, StringComparer.Ordinal)
            .Where(group => group.Count() > 1);
        diagnostics.AddRange(duplicateGroups.Select(group =>
            new PlanningPatchDiagnostic(
                PlanningPatchDiagnosticKind.DuplicateStableId,
                group.Key)));
        // Keeps the first patch per id for the merged-state pass. A duplicate already fails the
        // result, so the choice only affects which extra diagnostics appear.
        Dictionary<string, PlanningTaskPatch> patchById = patches
            .GroupBy(patch => patch.StableId, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.First(),
                StringComparer.Ordinal);
        // Tasks whose patch specifies predecessors get their whole predecessor list replaced
        // rather than merged.
        HashSet<string> patchedPredecessors = patches
            .Where(patch => patch.Predecessors.IsSpecified)
            .Select(patch => patch.StableId)
            .ToHashSet(StringComparer.Ordinal);
        // Unresolved dependency tokens from the base snapshot block the patch unless that task's
        // predecessor list is replaced, because the replacement discards the base tokens.
        foreach (PlanningSnapshotDiagnostic discarded in snapshot.Diagnostics.Where(diagnostic =>
                     diagnostic.Kind is PlanningSnapshotDiagnosticKind.MissingPredecessor or
                         PlanningSnapshotDiagnosticKind.InvalidDependencyToken &&
                     !patchedPredecessors.Contains(diagnostic.TaskStableId)))
            diagnostics.Add(new PlanningPatchDiagnostic(
                PlanningPatchDiagnosticKind.InvalidBaseDependency,
                discarded.TaskStableId,
                -1,
                discarded.Token));

        // An unknown id skips the remaining checks, because they read the task from byId.
        foreach (PlanningTaskPatch patch in patches)
        {
            if (!byId.ContainsKey(patch.StableId))
            {
                diagnostics.Add(new PlanningPatchDiagnostic(
                    PlanningPatchDiagnosticKind.MissingStableId,
                    patch.StableId));
                continue;
            }
            // && binds tighter than ||, so each clause tests a value only when the patch specifies
            // it.
            if (patch.Duration.IsSpecified && patch.Duration.Value < 0 ||
                patch.Workers.IsSpecified && patch.Workers.Value < 0 ||
                patch.DateConstraint.IsSpecified && !Enum.IsDefined(patch.DateConstraint.Value))
                diagnostics.Add(new PlanningPatchDiagnostic(
                    PlanningPatchDiagnosticKind.InvalidPatchValue,
                    patch.StableId));
            PlanningTaskSnapshot current = byId[patch.StableId];
            // A milestone may not be given a positive duration, positive workers or manual
            // duration; setting them to zero or false is allowed.
            if (current.Kind == PlanningTaskKind.Milestone &&
                (patch.Duration.IsSpecified && patch.Duration.Value > 0 ||
                 patch.Workers.IsSpecified && patch.Workers.Value > 0 ||
                 patch.IsManualDuration.IsSpecified && patch.IsManualDuration.Value))
                diagnostics.Add(new PlanningPatchDiagnostic(
                    PlanningPatchDiagnosticKind.InvalidPatchValue,
                    patch.StableId));
            // A result of int.MaxValue from CalculateWorkDays counts as overflow, which the merged
            // pass labels target-duration-overflow. The worker count is the patched value when
            // given, otherwise the current one.
            if (!double.IsFinite(current.HH) ||
                current.HH > 0d && PlanningDurationCalculator.CalculateWorkDays(
                    current.HH,
                    patch.Workers.IsSpecified ? patch.Workers.Value : current.Workers,
                    effectiveHoursPerDay) == int.MaxValue)
                diagnostics.Add(new PlanningPatchDiagnostic(
                    PlanningPatchDiagnosticKind.InvalidPatchValue,
                    patch.StableId));
            bool effectiveManual = patch.IsManualDuration.IsSpecified
                ? patch.IsManualDuration.Value
                : current.IsManualDuration;
            int effectiveWorkers = patch.Workers.IsSpecified ? patch.Workers.Value : current.Workers;
            PlanningDateConstraint effectiveConstraint = patch.DateConstraint.IsSpecified
                ? patch.DateConstraint.Value
                : current.DateConstraint;
            // An explicit duration on an automatic task must equal the computed one, since it
            // would be recomputed anyway. Manual tasks, FixedStart tasks, tasks with zero workers
            // and tasks with no HH may take any non-negative duration.
            if (patch.Duration.IsSpecified &&
                !effectiveManual &&
                effectiveConstraint != PlanningDateConstraint.FixedStart &&
                effectiveWorkers > 0 &&
                current.HH > 0d &&
                patch.Duration.Value != PlanningDurationCalculator.CalculateWorkDays(
                    current.HH,
                    effectiveWorkers,
                    effectiveHoursPerDay))
                diagnostics.Add(new PlanningPatchDiagnostic(
                    PlanningPatchDiagnosticKind.InvalidPatchValue,
                    patch.StableId));
            if (patch.Predecessors.IsSpecified)
            {
                // A specified but null list is rejected, while an empty list is accepted and
                // leaves the task with no predecessors.
                if (patch.Predecessors.Value == null)
                    diagnostics.Add(new PlanningPatchDiagnostic(
                        PlanningPatchDiagnosticKind.InvalidPatchValue,
                        patch.StableId));
                else
                    foreach (StableDependency dependency in patch.Predecessors.Value)
                    {
                        // A predecessor must be a patchable task; summaries, unsupported rows and
                        // unknown ids are reported under the predecessor's id.
                        if (!byId.ContainsKey(dependency.PredecessorId))
                            diagnostics.Add(new PlanningPatchDiagnostic(
                                PlanningPatchDiagnosticKind.MissingStableId,
                                dependency.PredecessorId));
                        if (dependency.PredecessorId == patch.StableId ||
                            !Enum.IsDefined(dependency.Type))
                            diagnostics.Add(new PlanningPatchDiagnostic(
                                PlanningPatchDiagnosticKind.InvalidPatchValue,
                                patch.StableId));
                        // The lag is widened to long first so that Math.Abs(int.MinValue) cannot
                        // throw. Its magnitude may not exceed the day span of the DateTime range,
                        // 3,652,058 days.
                        if (Math.Abs((long)dependency.LagWorkDays) >
                            (DateTime.MaxValue.Date - DateTime.MinValue.Date).Days)
                            diagnostics.Add(new PlanningPatchDiagnostic(
                                PlanningPatchDiagnosticKind.InvalidPatchValue,
                                patch.StableId));
                    }
            }
        }

        // This pass checks the merged state of every supported task, patched or not, so a
        // constraint change that leaves a required date missing is caught. Only Automatic
        // may have no constraint date.
        foreach (PlanningTaskSnapshot task in byId.Values)
        {
            // Unpatched tasks get a null patch, and the "?.IsSpecified == true" tests then fall
            // back to the snapshot values.
            patchById.TryGetValue(task.StableId, out PlanningTaskPatch? patch);
            PlanningDateConstraint constraint = patch?.DateConstraint.IsSpecified == true
                ? patch.DateConstraint.Value
                : task.DateConstraint;
            DateTime? date = patch?.ConstraintDate.IsSpecified == true
                ? patch.ConstraintDate.Value
                : task.ConstraintDate;
            int duration = patch?.Duration.IsSpecified == true ? patch.Duration.Value : task.Duration;
            int workers = patch?.Workers.IsSpecified == true ? patch.Workers.Value : task.Workers;
            bool manual = patch?.IsManualDuration.IsSpecified == true
                ? patch.IsManualDuration.Value
                : task.IsManualDuration;
            // Overflow is checked again with merged workers and the effective hours per day.
            // ValidateSnapshot used the snapshot's own hours, so a calendar patch or a worker
            // change can cause overflow even for an unpatched task.
            if (task.HH > 0d && workers > 0 &&
                PlanningDurationCalculator.CalculateWorkDays(
                    task.HH,
                    workers,
                    effectiveHoursPerDay) == int.MaxValue)
                diagnostics.Add(new PlanningPatchDiagnostic(
                    PlanningPatchDiagnosticKind.InvalidPatchValue,
                    task.StableId,
                    -1,
                    "target-duration-overflow"));
            // The else-if keeps a task to one diagnostic from this pair. A milestone must also
            // have HH exactly 0, on top of the per-patch milestone checks.
            if (!Enum.IsDefined(constraint) ||
                (constraint != PlanningDateConstraint.Automatic && date == null))
                diagnostics.Add(new PlanningPatchDiagnostic(
                    PlanningPatchDiagnosticKind.InvalidPatchValue,
                    task.StableId));
            else if ((duration < 0 || workers < 0) ||
                     (task.Kind == PlanningTaskKind.Milestone &&
                      (duration > 0 || workers > 0 || manual || task.HH != 0d)))
                diagnostics.Add(new PlanningPatchDiagnostic(
                    PlanningPatchDiagnosticKind.InvalidPatchValue,
                    task.StableId));
        }

        // The graph is built even when diagnostics exist, so bad edges are reported too. The cycle
        // search runs only on a clean list, because invalid edges were left out of the graph.
        Dictionary<string, List<string>> graph = BuildEffectiveGraph(snapshot, patches, byId.Keys, diagnostics);
        if (diagnostics.Count == 0 && HasCycle(graph))
            diagnostics.Add(new PlanningPatchDiagnostic(
                PlanningPatchDiagnosticKind.InvalidPatchValue,
                string.Empty,
                -1,
                "cycle"));
        return diagnostics;
    }

    /// <summary>
    /// Adds at most one contract diagnostic and one rows diagnostic, plus one per bad row. Each
    /// calendar check is on the snapshot's own calendar, not on a patched one.
    /// </summary>
    private static void ValidateSnapshot(
        PlanningReviewSnapshot snapshot,
        List<PlanningPatchDiagnostic> diagnostics)
    {
        // Requirements: the engine version must match, hours per day must be 1 to 24, ProjectStart
        // must lie inside the horizon, at least one valid work day must exist, and every exception
        // must be non-working.
        if (snapshot.EngineContractVersion != PlanningRevisionService.EngineContractVersion ||
            snapshot.Calendar.HoursPerDay is < 1 or > 24 ||
            snapshot.Calendar.HorizonEnd < snapshot.Calendar.HorizonStart ||
            snapshot.Calendar.ProjectStart < snapshot.Calendar.HorizonStart ||
            snapshot.Calendar.ProjectStart > snapshot.Calendar.HorizonEnd ||
            snapshot.Calendar.WorkDays.Count == 0 ||
            snapshot.Calendar.WorkDays.Any(day => !Enum.IsDefined(day)) ||
            !Enum.IsDefined(snapshot.Calendar.AutoHolidayPolicy) ||
            snapshot.Calendar.Exceptions.Any(exception =>
                exception.IsWorking || !Enum.IsDefined(exception.Origin)))
            diagnostics.Add(new PlanningPatchDiagnostic(
                PlanningPatchDiagnosticKind.InvalidPatchValue,
                string.Empty,
                -1,
                "snapshot-contract"));
        // Positions must run 0, 1, 2 and so on without gaps, because later code indexes rows by
        // position; supported rows other than summaries need unique, non-blank ids.
        if (!snapshot.Tasks.Select(task => task.Position).SequenceEqual(Enumerable.Range(0, snapshot.Tasks.Count)) ||
            snapshot.Tasks.Any(task => !Enum.IsDefined(task.Kind)) ||
            snapshot.Tasks.Where(task => task.Kind is not (PlanningTaskKind.Unsupported or PlanningTaskKind.Summary))
                .Any(task => string.IsNullOrWhiteSpace(task.StableId)) ||
            snapshot.Tasks.Where(task => task.Kind is not (PlanningTaskKind.Unsupported or PlanningTaskKind.Summary))
                .GroupBy(task => task.StableId, StringComparer.Ordinal)
                .Any(group => group.Count() > 1))
            diagnostics.Add(new PlanningPatchDiagnostic(
                PlanningPatchDiagnosticKind.InvalidPatchValue,
                string.Empty,
                -1,
                "snapshot-rows"));
        // Every row, summaries and unsupported rows included, needs a finite HH and a finite
        // progress from 0 to 100. Unsupported rows must have a null or empty StableId.
        foreach (PlanningTaskSnapshot task in snapshot.Tasks)
        {
            if (!double.IsFinite(task.HH) || !double.IsFinite(task.ProgressPercent) ||
                task.ProgressPercent is < 0d or > 100d ||
                task.HH > 0d && task.Workers > 0 &&
                PlanningDurationCalculator.CalculateWorkDays(
                    task.HH,
                    task.Workers,
                    snapshot.Calendar.HoursPerDay) == int.MaxValue ||
                task.Kind == PlanningTaskKind.Unsupported && !string.IsNullOrEmpty(task.StableId))
                diagnostics.Add(new PlanningPatchDiagnostic(
                    PlanningPatchDiagnosticKind.InvalidPatchValue,
                    task.StableId,
                    -1,
                    "snapshot-row"));
        }
    }

    /// <summary>
    /// Edges point from successor to predecessor. Base dependencies are kept for tasks whose list
    /// is not replaced, and patched lists are added in their place; a null patched list adds no
    /// edges, as it was already reported.
    /// </summary>
    private static Dictionary<string, List<string>> BuildEffectiveGraph(
        PlanningReviewSnapshot snapshot,
        IReadOnlyList<PlanningTaskPatch> patches,
        IEnumerable<string> ids,
        List<PlanningPatchDiagnostic> diagnostics)
    {
        Dictionary<string, List<string>> graph = ids.ToDictionary(
            id => id,
            _ => new List<string>(),
            StringComparer.Ordinal);
        HashSet<string> replacements = patches
            .Where(value => value.Predecessors.IsSpecified)
            .Select(value => value.StableId)
            .ToHashSet(StringComparer.Ordinal);
        foreach (PlanningStableDependency dependency in snapshot.Dependencies
                     .Where(value => !replacements.Contains(value.SuccessorId))
                     .Concat(patches.Where(value => value.Predecessors.IsSpecified)
                         .SelectMany(patch => (patch.Predecessors.Value ?? [])
                             .Select(dependency => new PlanningStableDependency(
                                 patch.StableId,
                                 dependency.PredecessorId,
                                 dependency.Type,
                                 dependency.LagWorkDays)))))
        {
            // The graph only has keys for patchable ids, so any edge touching a summary, an
            // unsupported row or an unknown id is reported as "graph" and left out. Self-edges and
            // undefined types are treated the same way.
            if (!graph.ContainsKey(dependency.SuccessorId) ||
                !graph.ContainsKey(dependency.PredecessorId) ||
                dependency.SuccessorId == dependency.PredecessorId ||
                !Enum.IsDefined(dependency.Type))
            {
                diagnostics.Add(new PlanningPatchDiagnostic(
                    PlanningPatchDiagnosticKind.InvalidPatchValue,
                    dependency.SuccessorId,
                    -1,
                    "graph"));
                continue;
            }

            graph[dependency.SuccessorId].Add(dependency.PredecessorId);
        }

        return graph;
    }

    /// <summary>
    /// Depth-first search in which state 1 marks a node on the current path and state 2 marks a
    /// finished one. For edges A→B and B→A, Visit(A) marks A, Visit(B) marks B, and then meets A
    /// still at 1, so it returns true.
    /// </summary>
    private static bool HasCycle(IReadOnlyDictionary<string, List<string>> graph)
    {
        Dictionary<string, int> state = new(StringComparer.Ordinal);
        bool Visit(string id)
        {
            if (state.TryGetValue(id, out int value))
                return value == 1;
            state[id] = 1;
            foreach (string predecessor in graph[id])
                if (Visit(predecessor))
                    return true;
            state[id] = 2;
            return false;
        }

        // Any stops at the first cycle found. Finished nodes return false immediately, so each
        // node is expanded at most once; recursion depth grows with the longest dependency chain.
        return graph.Keys.Any(Visit);
    }

    /// <summary>
    /// Builds one new entry per snapshot row in position order, with RowId = Position + 1, so
    /// position 0 becomes row 1. Calculated dates seed StartDate and EndDate.
    /// </summary>
    private static List<PlanningEntry> RebuildEntries(
        PlanningReviewSnapshot snapshot,
        IReadOnlyList<PlanningTaskPatch> patches,
        int effectiveHoursPerDay)
    {
        List<PlanningEntry> entries = new(snapshot.Tasks.Count);
        foreach (PlanningTaskSnapshot task in snapshot.Tasks)
        {
            PlanningEntry entry = new()
            {
                RowId = task.Position + 1,
                StableId = task.StableId,
                ItemCode = task.DisplayCode,
                Name = task.DisplayName,
                IsSummary = task.Kind == PlanningTaskKind.Summary,
                IsMilestone = task.Kind == PlanningTaskKind.Milestone,
                AnchorStableId = task.AnchorStableId,
                Depth = task.Depth,
                CalendarHoursPerDay = effectiveHoursPerDay,
                ProgressPercent = task.ProgressPercent,
                BaselineStart = task.BaselineStart,
                BaselineEnd = task.BaselineFinish,
                HH = task.HH,
                Workers = task.Workers,
                IsManualDuration = task.IsManualDuration,
                Duration = task.Duration,
                StartDate = task.CalculatedStart,
                EndDate = task.CalculatedFinish,
                BudgetReference = null
            };
            entry.SetDateConstraint(task.DateConstraint, task.ConstraintDate);
            entry.DeadlineDate = task.DeadlineDate;
            // Classification is set only when at least one pair has both an id and a label. A pair
            // missing either part becomes null.
            if ((task.ZoneId != null && task.ZoneLabel != null) ||
                (task.StageId != null && task.StageLabel != null))
                entry.SetClassification(
                    task.ZoneId != null && task.ZoneLabel != null
                        ? new PlanningClassification(task.ZoneId, task.ZoneLabel)
                        : null,
                    task.StageId != null && task.StageLabel != null
                        ? new PlanningClassification(task.StageId, task.StageLabel)
                        : null);
            entries.Add(entry);
        }

        Dictionary<string, int> rowByStable = entries
            .Where(entry => !entry.IsSummary)
            .ToDictionary(entry => entry.StableId, entry => entry.RowId, StringComparer.Ordinal);
        HashSet<string> replacements = patches
            .Where(patch => patch.Predecessors.IsSpecified)
            .Select(patch => patch.StableId)
            .ToHashSet(StringComparer.Ordinal);
        // Base dependencies are grouped by successor and joined with ";" using each
        // PredecessorLink's string form. Tasks with a replaced list are skipped, so their
        // predecessors come only from the writer. Single and the rowByStable lookup succeed
        // because BuildEffectiveGraph already rejected base edges whose ends are not unique
        // patchable tasks.
        foreach (IGrouping<string, PlanningStableDependency> predecessorGroup in snapshot.Dependencies
                     .Where(dependency => !replacements.Contains(dependency.SuccessorId))
                     .GroupBy(dependency => dependency.SuccessorId, StringComparer.Ordinal))
            entries.Single(entry => entry.StableId == predecessorGroup.Key).Predecessors =
                string.Join(";", predecessorGroup.Select(dependency => new PredecessorLink
                {
                    PredecessorId = rowByStable[dependency.PredecessorId],
                    Type = dependency.Type,
                    LagDays = dependency.LagWorkDays
                }));
        return entries;
    }

    /// <summary>
    /// Auto holidays are disabled, so the holidays are exactly the distinct dates of the
    /// non-working exceptions.
    /// </summary>
    private static WorkCalendar RebuildCalendar(PlanningCalendarSnapshot source) => new()
    {
        ProjectStart = source.ProjectStart,
        HoursPerDay = source.HoursPerDay,
        WorkDays = source.WorkDays.ToHashSet(),
        CustomHolidays = source.Exceptions
            .Where(value => !value.IsWorking)
            .Select(value => value.Date)
            .Distinct()
            .ToList(),
        DisableAutoHolidays = true
    };

    /// <summary>
    /// Only the date part is compared and both bounds are inclusive, so a time late on HorizonEnd
    /// still counts as inside.
    /// </summary>
    private static bool Outside(PlanningCalendarSnapshot calendar, DateTime? date) =>
        date != null && (date.Value.Date < calendar.HorizonStart || date.Value.Date > calendar.HorizonEnd);

    /// <summary>
    /// A failed result always has an empty entry list and a null calendar, whatever stage produced
    /// the diagnostics.
    /// </summary>
    private static PlanningPatchApplicationResult Invalid(
        IEnumerable<PlanningPatchDiagnostic> diagnostics) =>
        new(false, Array.Empty<PlanningEntry>(), null, diagnostics);
}
