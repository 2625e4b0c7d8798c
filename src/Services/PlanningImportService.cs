/*
 * Builds a read-only preview of importing a planning exchange document into the current project
 * snapshot. Both public Preview overloads check their arguments, validate the source and hand off
 * to PreviewCore. PreviewCore checks that the calendar and horizon are equivalent, checks the
 * source revision and resolves each source task ID to a target ID. Whenever a blocking diagnostic
 * appears it returns early through its local Result function. Otherwise it records editable field
 * changes as patches and protected fields as non-importable differences, applies the patches to a
 * clone through PlanningPatchApplier.ApplyToClone, and compares the recalculated dates with the
 * dates the source observed.
 */
using System.Text.Json;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>Previews a planning import without mutating the current project.</summary>
public static partial class PlanningImportService
{
    /// <summary>
    /// Only this overload can propose a calendar change, and only when allowCalendar is set, the
    /// manifest marks the "PlanningCalendarPatch.v1" capability as required and the scope lists
    /// Calendar as Editable.
    /// </summary>
    public static PlanningImportPreview Preview(
        PlanningExchangeDocument source,
        PlanningReviewSnapshot current,
        IReadOnlyDictionary<string, string>? explicitMappings = null,
        bool allowRebase = false,
        bool allowCalendar = false)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(current);
        var validation = PlanningExchangeValidator.Validate(source);
        PlanningCalendarPatch? calendarPatch = null;
        if (validation.IsValid && allowCalendar
            && source.Manifest.Capabilities.Any(c => c.Name == "PlanningCalendarPatch.v1" && c.Required)
            && source.Scope.Any(s => s.Field == "Calendar" && s.Access == "Editable"))
        {
            var sourceHash = PlanningExchangeFactory.ComputeCalendarHash(source.Calendar, source.CalendarExceptions);
            // When the source calendar hashes the same as the current one, no patch is built and
            // calendarPatch stays null, so PreviewCore's plain hash comparison then passes.
            if (sourceHash != PlanningExchangeFactory.ComputeCalendarHash(current.Calendar))
            {
                var c = source.Calendar;
                // A WorkWeek value of 7 becomes DayOfWeek.Sunday (0) and other values are cast
                // directly, so 1..5 give Monday..Friday. An exception origin of "Auto" becomes
                // Automatic and any other text becomes Explicit. Enum.Parse throws on an unknown
                // policy name.
                calendarPatch = new PlanningCalendarPatch(new PlanningCalendarSnapshot(c.ProjectStart, c.HoursPerDay,
                    c.WorkWeek.Select(day => day == 7 ? DayOfWeek.Sunday : (DayOfWeek)day), c.ExceptionRangeStart,
                    c.ExceptionRangeEnd, Enum.Parse<PlanningAutoHolidayPolicy>(c.AutoHolidayPolicy),
                    source.CalendarExceptions.Select(e => new PlanningCalendarExceptionSnapshot(e.Date, e.IsWorking,
                        e.Origin == "Auto" ? PlanningCalendarExceptionOrigin.Automatic
                            : PlanningCalendarExceptionOrigin.Explicit))), c.AutoHolidayRuleVersion);
                // Only explicit exceptions count against MaxCustomHolidays, and a date listed
                // twice counts once; automatic holidays are not limited here.
                if (calendarPatch.Target.Exceptions.Where(e => e.Origin == PlanningCalendarExceptionOrigin.Explicit)
                    .Select(e => e.Date).Distinct().Count() > AiCalendarChangeService.MaxCustomHolidays)
                {
                    // The added diagnostic is blocking, so the blocking checks in PreviewCore stop
                    // the preview at the latest before task processing, and Result then drops the
                    // calendar patch.
                    validation = new(validation.Diagnostics.Append(new PlanningExchangeDiagnostic(
                        PlanningExchangeDiagnosticKind.InvalidCalendar, "Calendar.CustomHolidays",
                        "The holiday list exceeds the budget file storage limit.", true)));
                }
            }
        }
        // An invalid validation sends an empty hash, and PreviewCore returns before it would
        // compare that hash.
        return PreviewCore(source.Manifest, source.Tasks, source.Dependencies, current, explicitMappings, allowRebase,
            validation, validation.IsValid ? PlanningExchangeFactory.ComputeCalendarHash(source.Calendar, source.CalendarExceptions) : "",
            source.Calendar.ExceptionRangeStart, source.Calendar.ExceptionRangeEnd, calendarPatch);
    }

    /// <summary>
    /// The CSV overload never builds a calendar patch, so the CSV's calendar hash and horizon must
    /// match the current calendar or a blocking CalendarMismatch follows.
    /// </summary>
    public static PlanningImportPreview Preview(
        PlanningExchangeCsvDocument source,
        PlanningReviewSnapshot current,
        IReadOnlyDictionary<string, string>? explicitMappings = null,
        bool allowRebase = false)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(current);
        return PreviewCore(source.Manifest, source.Tasks, source.Dependencies, current, explicitMappings, allowRebase,
            PlanningExchangeValidator.ValidateCsv(source), source.CalendarHash, source.HorizonStart, source.HorizonEnd);
    }

    private static PlanningImportPreview PreviewCore(
        PlanningExchangeManifest manifest,
        IReadOnlyList<PlanningExchangeTask> sourceTasks,
        IReadOnlyList<PlanningExchangeDependency> sourceDependencies,
        PlanningReviewSnapshot current,
        IReadOnlyDictionary<string, string>? explicitMappings,
        bool allowRebase,
        PlanningExchangeValidationResult validation,
        string calendarHash,
        DateTime horizonStart,
        DateTime horizonEnd,
        PlanningCalendarPatch? calendarPatch = null)
    {
        // Hash of the current snapshot, compared with manifest.SourceRevision and returned in
        // every result.
        var revision = PlanningRevisionService.Compute(current);
        var diagnostics = validation.Diagnostics.ToList();
        var differences = new List<PlanningImportDifference>();
        var patches = new List<PlanningTaskPatch>();
        // A null mapping becomes an empty ordinal map, and the supplied map is echoed in the
        // result whether or not it was accepted.
        var suppliedMap = explicitMappings?.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal)
            ?? new Dictionary<string, string>(StringComparer.Ordinal);
        var sameProject = string.Equals(manifest.ProjectId, current.ProjectId, StringComparison.Ordinal);
        // A revision change is only detected within the same project. A foreign project is always
        // treated as rebased. For example, with the same project, a different revision and
        // allowRebase false, rebased is false and the SourceRevisionMismatch diagnostic below is
        // blocking.
        var revisionChanged = sameProject
            && !string.Equals(manifest.SourceRevision, revision.Sha256, StringComparison.OrdinalIgnoreCase);
        var rebased = !sameProject || (revisionChanged && allowRebase);
        if (!validation.IsValid)
            return Result();
        // The horizon must match exactly. The calendar hash is only compared when no patch exists,
        // because a patch replaces the calendar with the source's.
        if (horizonStart != current.Calendar.HorizonStart || horizonEnd != current.Calendar.HorizonEnd
            || (calendarPatch is null && !string.Equals(calendarHash,
                PlanningExchangeFactory.ComputeCalendarHash(current.Calendar), StringComparison.OrdinalIgnoreCase)))
        {
            diagnostics.Add(new(PlanningExchangeDiagnosticKind.CalendarMismatch, "Calendar",
                "B1 requires an equivalent calendar and the identical materialized horizon.", true));
        }
        if (calendarPatch is not null)
            AddCalendarDifferences(current.Calendar, calendarPatch.Target, differences);
        if (revisionChanged)
        {
            diagnostics.Add(new(PlanningExchangeDiagnosticKind.SourceRevisionMismatch, "Manifest.SourceRevision",
                "The source was exported from another revision; an explicit fresh review is required.", !allowRebase));
        }
        // Summary tasks can never be patch targets. ToDictionary throws if two non-summary tasks
        // share a StableId.
        var targets = current.Tasks.Where(task => task.Kind != PlanningTaskKind.Summary)
            .ToDictionary(task => task.StableId, StringComparer.Ordinal);
        var sourceIds = sourceTasks.Select(task => task.StableId).ToHashSet(StringComparer.Ordinal);
        var effectiveMap = new Dictionary<string, string>(StringComparer.Ordinal);
        
        if (sameProject)
        {
            // SetEquals ignores order and duplicates, so it only requires both sides to name the
            // same IDs.
            if (!sourceIds.SetEquals(targets.Keys))
                diagnostics.Add(new(PlanningExchangeDiagnosticKind.IncompleteTaskSet, "Tasks",
                    "The same-project task set must be complete; adding, removing or replacing stable IDs is unsupported.", true));
            // Within the same project a mapping entry is accepted only as an identity pair for a
            // known source ID, such as "A" to "A".
            if (suppliedMap.Any(pair => !sourceIds.Contains(pair.Key) || pair.Key != pair.Value))
                diagnostics.Add(new(PlanningExchangeDiagnosticKind.InvalidMapping, "Mapping",
                    "Same-project tasks resolve only by their unchanged stable identity.", true));
            foreach (var source in sourceTasks)
                effectiveMap.Add(source.StableId, source.StableId);
        }
        else
        {
            if (suppliedMap.Count == 0 && sourceTasks.Count > 0)
            {
                diagnostics.Add(new(PlanningExchangeDiagnosticKind.MappingRequired, "Mapping", "Every external task requires an explicit human mapping to an existing task.", true));
            }
            // The mapping must cover exactly the source IDs, point at existing non-blank targets
            // and be one-to-one. For example, mapping A to X and B to X gives 1 distinct value
            // against a count of 2, so it is rejected.
            if (suppliedMap.Count != sourceTasks.Count || !sourceIds.SetEquals(suppliedMap.Keys)
                || suppliedMap.Values.Any(value => string.IsNullOrWhiteSpace(value) || !targets.ContainsKey(value))
                || suppliedMap.Values.Distinct(StringComparer.Ordinal).Count() != suppliedMap.Count)
            {
                diagnostics.Add(new(PlanningExchangeDiagnosticKind.InvalidMapping, "Mapping", "External mappings must be complete, unambiguous and target distinct existing stable IDs.", true));
            }
            else
            {
                foreach (var mapping in suppliedMap)
                    effectiveMap.Add(mapping.Key, mapping.Value);
            }
        }
        // This stop is required: with a rejected mapping or an incomplete task set, the
        // effectiveMap and targets lookups below would throw KeyNotFoundException.
        if (diagnostics.Any(value => value.IsBlocking))
            return Result();
        foreach (var task in sourceTasks)
        {
            // The target kind's enum name is compared with the source's kind text, so a mapping
            // that changes kind blocks the import.
            if (targets[effectiveMap[task.StableId]].Kind.ToString() != task.Kind)
            {
                diagnostics.Add(new(
                    PlanningExchangeDiagnosticKind.InvalidMapping, $"Tasks[{task.StableId}].Kind",
                    "The mapped task kind cannot be changed.",
                    true));
            }
        }
        if (diagnostics.Any(value => value.IsBlocking)) return Result();
        // ToLookup returns an empty sequence for a successor without dependencies, so tasks
        // without predecessors need no special case.
        var sourceDependenciesBySuccessor = sourceDependencies.ToLookup(value => value.SuccessorStableId, StringComparer.Ordinal);
        var currentDependenciesBySuccessor = current.Dependencies.ToLookup(value => value.SuccessorId, StringComparer.Ordinal);
        foreach (var task in sourceTasks)
        {
            var targetId = effectiveMap[task.StableId];
            var target = targets[targetId];
            // When the calendar is patched, a non-manual task that is not FixedStart and has
            // workers and HH never gets a duration patch. Its duration difference is only recorded
            // as protected, leaving the engine to derive the duration under the new calendar.
            var preserveFixedDateDerivedDuration = calendarPatch is not null && !task.IsManualDuration
                && task.DateConstraint != nameof(PlanningDateConstraint.FixedStart) && task.Workers > 0 && target.HH > 0;
            var duration = preserveFixedDateDerivedDuration ? FieldChange<int>.Keep : Field("DurationWorkDays", target.Duration, task.DurationWorkDays, task, targetId);
            if (preserveFixedDateDerivedDuration) Observe("DurationWorkDays", target.Duration, task.DurationWorkDays, task, targetId);
            var manual = Field("IsManualDuration", target.IsManualDuration, task.IsManualDuration, task, targetId);
            var workers = Field("Workers", target.Workers, task.Workers, task, targetId);
            var constraint = Field("DateConstraint", target.DateConstraint, Enum.Parse<PlanningDateConstraint>(task.DateConstraint), task, targetId);
            var constraintDate = Field("ConstraintDate", target.ConstraintDate, task.ConstraintDate, task, targetId);
            var deadlineDate = Field("DeadlineDate", target.DeadlineDate, task.DeadlineDate, task, targetId);
            // Both dependency lists are put in the same canonical order, so a reordering alone
            // does not count as a change.
            var predecessors = Sort(currentDependenciesBySuccessor[targetId]
                .Select(value => new StableDependency(value.PredecessorId, value.Type, value.LagWorkDays)));
            // Predecessor stable IDs are translated through effectiveMap, so each predecessor must
            // itself be a mapped source task.
            var proposedPredecessors = Sort(sourceDependenciesBySuccessor[task.StableId]
                .Select(value => new StableDependency(effectiveMap[value.PredecessorStableId],
                    Enum.Parse<PredecessorType>(value.Type), value.LagWorkDays)));
            FieldChange<IReadOnlyList<StableDependency>> predecessorsChange = FieldChange<IReadOnlyList<StableDependency>>.Keep;
            if (!predecessors.SequenceEqual(proposedPredecessors))
            {
                predecessorsChange = FieldChange<IReadOnlyList<StableDependency>>.Set(Array.AsReadOnly(proposedPredecessors));
                differences.Add(new(task.StableId, targetId, "Predecessors",
                    RelationsText(predecessors), RelationsText(proposedPredecessors), true, ""));
            }
            // A task whose editable fields all match produces no patch.
            if (duration.IsSpecified || manual.IsSpecified || workers.IsSpecified || constraint.IsSpecified
                || constraintDate.IsSpecified || deadlineDate.IsSpecified || predecessorsChange.IsSpecified)
            {
                patches.Add(new(
                    targetId,
                    duration,
                    manual,
                    workers,
                    predecessorsChange,
                    constraint,
                    constraintDate,
                    deadlineDate));
            }
            // These fields are reported for review but are never written to a patch.
            Observe("DisplayCode", target.DisplayCode, task.DisplayCode, task, targetId);
            Observe("Name", target.DisplayName, task.Name, task, targetId);
            // The current parent path is the hierarchy path without its last segment, for example
            // "1.2.3" becomes "1.2".
            Observe("ParentPath", Parent(target.HierarchyPath), task.ParentPath, task, targetId);
            Observe("AnchorStableId", target.AnchorStableId, task.AnchorStableId, task, targetId);
            Observe("HH", target.HH, task.HH, task, targetId);
            Observe("ProgressPercent", target.ProgressPercent, task.ProgressPercent, task, targetId);
            Observe("Start", target.CalculatedStart, task.Start, task, targetId);
            Observe("Finish", target.CalculatedFinish, task.Finish, task, targetId);
            Observe("CalculationStatus",
                target.HasDateCalculationError || target.CalculatedStart is null || target.CalculatedFinish is null
                    ? "NotCalculable" : "Calculated", task.CalculationStatus, task, targetId);
        }
        // A project without cashflow compares as an empty currency code; a currency difference is
        // only reported, never imported.
        var currentCurrency = current.Cashflow?.CurrencyCode ?? "";
        if (!string.Equals(currentCurrency, manifest.CurrencyCode, StringComparison.Ordinal))
        {
            differences.Add(new(
                "", "", "CurrencyCode", currentCurrency, manifest.CurrencyCode, false,
                "ProtectedContextNotImported"));
        }
        // The patches are applied to a copy, so the current snapshot stays unchanged. Each applier
        // error becomes a blocking PatchInvalid diagnostic keyed by task.
        var applied = PlanningPatchApplier.ApplyToClone(current, patches, calendarPatch);
        if (!applied.IsValid)
        {
            diagnostics.AddRange(applied.Diagnostics.Select(value => new PlanningExchangeDiagnostic(
                PlanningExchangeDiagnosticKind.PatchInvalid,
                $"Tasks[{value.StableId}]",
                $"{value.Kind}: {value.Token}",
                true)));
            return Result();
        }
        var entriesById = applied.Entries.Where(entry => !entry.IsSummary)
            .ToDictionary(entry => entry.StableId, StringComparer.Ordinal);
        // A calendar change can move any task, so every non-summary task is compared here, not
        // just the mapped ones.
        if (calendarPatch is not null)
        {
            foreach (var target in current.Tasks.Where(task => task.Kind != PlanningTaskKind.Summary))
            {
                var entry = entriesById[target.StableId];
                ObserveImpact("ImpactStart", target.CalculatedStart, entry.StartDate, target.StableId);
                ObserveImpact("ImpactFinish", target.CalculatedFinish, entry.EndDate, target.StableId);
                ObserveImpact("ImpactDuration", target.Duration, entry.Duration, target.StableId);
            }
        }
        foreach (var task in sourceTasks)
        {
            var targetId = effectiveMap[task.StableId];
            var entry = entriesById[targetId];
            ObserveDerived("RecalculatedStart", task.Start, entry.StartDate, task, targetId);
            ObserveDerived("RecalculatedFinish", task.Finish, entry.EndDate, task, targetId);
        }
        return Result();
        // Differences and diagnostics are always returned, including after an early return.
        // Patches and the calendar patch are only returned when no diagnostic is blocking.
        PlanningImportPreview Result() => new(revision, manifest.ProjectId, manifest.ExportId, manifest.SourceRevision,
            rebased, suppliedMap, differences, diagnostics.Any(value => value.IsBlocking) ? [] : patches, diagnostics,
            diagnostics.Any(value => value.IsBlocking) ? null : calendarPatch);
        // Equal values keep the field unchanged. A different value records an importable
        // difference and sets the field to the source value.
        FieldChange<T> Field<T>(string field, T before, T after, PlanningExchangeTask task, string targetId)
        {
            if (EqualityComparer<T>.Default.Equals(before, after))
                return FieldChange<T>.Keep;
            differences.Add(new(task.StableId, targetId, field, Display(before), Display(after), true, ""));
            return FieldChange<T>.Set(after);
        }
        void Observe<T>(string field, T before, T after, PlanningExchangeTask task, string targetId)
        {
            if (!EqualityComparer<T>.Default.Equals(before, after))
            {
                differences.Add(new(task.StableId, targetId, field,
                    Display(before), Display(after), false, "ProtectedContextNotImported"));
            }
        }
        void ObserveImpact<T>(string field, T before, T value, string targetId)
        {
            if (!EqualityComparer<T>.Default.Equals(before, value))
            {
                differences.Add(new("", targetId, field,
                    Display(before), Display(value), false, "DerivedFromReviewedSchedule"));
            }
        }
        // Non-blocking check of the source's observed dates against the engine result. With a
        // calendar patch, an observed date that still equals the current calculated date is
        // skipped, because the source saw the schedule before the calendar change.
        void ObserveDerived(string field, DateTime? observed, DateTime? computed, PlanningExchangeTask task, string targetId)
        {
            if (Equals(observed, computed))
                return;
            if (calendarPatch is not null && Equals(observed, field == "RecalculatedStart"
                ? targets[targetId].CalculatedStart
                : targets[targetId].CalculatedFinish))
                return;
            differences.Add(new(task.StableId, targetId, field,
                Display(observed), Display(computed), false, "DerivedFromReviewedSchedule"));
            diagnostics.Add(new(PlanningExchangeDiagnosticKind.DerivedDateMismatch,
                $"Tasks[{task.StableId}].{field}", "The observed source date differs from the current engine result for the proposed changes.", false));
        }
    }
    /// <summary>
    /// Canonical order: predecessor ID in ordinal order, then dependency type, then lag.
    /// </summary>
    private static StableDependency[] Sort(IEnumerable<StableDependency> values) =>
        values.OrderBy(value => value.PredecessorId, StringComparer.Ordinal)
            .ThenBy(value => value.Type).ThenBy(value => value.LagWorkDays).ToArray();

    /// <summary>
    /// Calendar fields are compared by their display text and recorded as importable differences.
    /// The horizon line is always added as protected context, even when unchanged.
    /// </summary>
    private static void AddCalendarDifferences(PlanningCalendarSnapshot before,
        PlanningCalendarSnapshot after, List<PlanningImportDifference> differences)
    {
        void Compare(string field, string left, string right)
        {
            if (left != right)
                differences.Add(new("", "", field, left, right, true, ""));
        }

        Compare("Calendar.ProjectStart", Display(before.ProjectStart), Display(after.ProjectStart));
        Compare("Calendar.HoursPerDay", Display(before.HoursPerDay), Display(after.HoursPerDay));
        Compare("Calendar.WorkDays", string.Join(",", before.WorkDays.Select(day => (int)day)),
            string.Join(",", after.WorkDays.Select(day => (int)day)));
        Compare("Calendar.AutoHolidayPolicy", before.AutoHolidayPolicy.ToString(), after.AutoHolidayPolicy.ToString());
        // Explicit exceptions are listed as CustomHolidays and every other origin as
        // AutomaticHolidays. Dates keep their list order, so a reordering alone shows as a
        // difference.
        foreach (var origin in Enum.GetValues<PlanningCalendarExceptionOrigin>())
        {
            Compare(origin == PlanningCalendarExceptionOrigin.Explicit ? "Calendar.CustomHolidays" : "Calendar.AutomaticHolidays",
                string.Join(", ", before.Exceptions.Where(e => e.Origin == origin).Select(e => Display(e.Date))),
                string.Join(", ", after.Exceptions.Where(e => e.Origin == origin).Select(e => Display(e.Date))));
        }
        differences.Add(new("", "", "Calendar.Horizon",
            $"{Display(before.HorizonStart)} / {Display(before.HorizonEnd)}",
            $"{Display(after.HorizonStart)} / {Display(after.HorizonEnd)}", false, "ProtectedContextNotImported"));
    }

    /// <summary>
    /// Serializes dependencies as a JSON array with the type written as its enum name, for display
    /// in a difference.
    /// </summary>
    private static string RelationsText(IEnumerable<StableDependency> values) =>
        JsonSerializer.Serialize(values.Select(value => new { value.PredecessorId, type = value.Type.ToString(), value.LagWorkDays }));

    /// <summary>
    /// A path without a dot has no parent and yields an empty string.
    /// </summary>
    private static string Parent(string path)
    {
        var index = path.LastIndexOf('.');
        return index >= 0 ? path[..index] : "";
    }
}
