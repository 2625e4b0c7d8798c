/*
 * Checks planning exchange payloads, in structured or CSV form, and collects every problem found
 * as a diagnostic instead of throwing. Each entry point checks the manifest, then applies the row
 * limits as a gate that ends validation early, then checks tasks and dependencies (including a
 * topological cycle check), then scope, and finally calendar or horizon rules. The structured form
 * is checked against a materialized calendar and its exception rows, while the CSV form carries
 * only a calendar hash and a declared horizon. All checks append to one shared list that is
 * wrapped in the returned result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bribenia.Models;

namespace Bribenia.Services;

public static class PlanningExchangeValidator
{
    /// <summary>
    /// Version 1 is required of both the manifest schema and the engine contract.
    /// </summary>
    public const int SchemaVersion = 1;
    /// <summary>
    /// When this capability is declared as required, a structured document may mark the whole
    /// Calendar as editable in scope; the CSV path rejects it in any form.
    /// </summary>
    public const string CalendarPatchCapability = "PlanningCalendarPatch.v1";
    /// <summary>
    /// These three row caps are checked by WithinLimits before any per-row work or graph building.
    /// </summary>
    public const int MaxTasks = 100_000;
    public const int MaxDependencies = 500_000;
    public const int MaxExceptions = 100_000;
    /// <summary>
    /// Text applies this cap to every checked string, counted in UTF-16 characters.
    /// </summary>
    public const int MaxCellCharacters = 32_767;
    /// <summary>
    /// Required as the rule version whenever the auto-holiday policy is ChileanLegalHolidays, and
    /// it gates the holiday re-derivation.
    /// </summary>
    public const string AutoHolidayRuleVersion = "Bribenia.ChileanHolidays.v1";

    /// <summary>
    /// Capability names match ordinally and are case-sensitive; an unknown name produces a
    /// diagnostic whose kind and trailing flag follow the capability's Required value.
    /// </summary>
    private static readonly HashSet<string> KnownCapabilities = new(StringComparer.Ordinal)
    {
        "PlanningB1", "StableDependencies", "MaterializedCalendar", "RequestedDates", "CalendarHash", CalendarPatchCapability
    };

    public static PlanningExchangeValidationResult Validate(PlanningExchangeDocument document)
    {
        // The manifest is checked before the limit gate, so its diagnostics are reported even when
        // the document is rejected for size.
        ArgumentNullException.ThrowIfNull(document);
        var diagnostics = new List<PlanningExchangeDiagnostic>();
        // The real exception row count is passed so that the declared ExceptionCount must match it
        // exactly.
        ValidateManifest(document.Manifest, document.Tasks.Count, document.Dependencies.Count,
            document.CalendarExceptions.Count, csv: false, diagnostics);
        // On exceeding a limit, validation stops here, so no task, scope or calendar diagnostics
        // are produced and no large graph is built.
        if (!WithinLimits(document.Tasks.Count, document.Dependencies.Count, document.CalendarExceptions.Count, diagnostics))
            return new PlanningExchangeValidationResult(diagnostics);

        ValidateTasks(document.Tasks, document.Dependencies, diagnostics);
        // The comparison with true turns a null manifest into false, so Calendar editing needs a
        // manifest that declares the patch capability with Required set.
        ValidateScope(document.Scope, diagnostics, allowCalendar: document.Manifest?.Capabilities.Any(value => value?.Name == CalendarPatchCapability && value.Required) == true);
        // The task list is passed so each task date is also checked against the calendar's
        // exception range.
        ValidateCalendar(document.Calendar, document.CalendarExceptions, document.Tasks, diagnostics);
        return new PlanningExchangeValidationResult(diagnostics);
    }

    public static PlanningExchangeValidationResult ValidateCsv(PlanningExchangeCsvDocument document)
    {
        // CSV carries no exception rows, so the manifest's exception count is only range-checked,
        // and zero is used for the limit gate.
        ArgumentNullException.ThrowIfNull(document);
        var diagnostics = new List<PlanningExchangeDiagnostic>();
        ValidateManifest(document.Manifest, document.Tasks.Count, document.Dependencies.Count, null, csv: true, diagnostics);
        // IsHash needs exactly 64 hex digits in either case, so null or empty fails.
        if (!IsHash(document.CalendarHash))
            diagnostics.Add(new(PlanningExchangeDiagnosticKind.InvalidValue, "CalendarHash", "Expected SHA-256 hexadecimal fingerprint.", true));
        if (!WithinLimits(document.Tasks.Count, document.Dependencies.Count, 0, diagnostics))
            return new PlanningExchangeValidationResult(diagnostics);

        ValidateTasks(document.Tasks, document.Dependencies, diagnostics);
        ValidateScope(document.Scope, diagnostics);
        // The horizon bounds reuse the structured calendar's location names, so both transports
        // report the same field paths.
        Date(document.HorizonStart, "Calendar.ExceptionRangeStart", diagnostics);
        Date(document.HorizonEnd, "Calendar.ExceptionRangeEnd", diagnostics);
        // A default value means the bound was never set; equal bounds are allowed, giving a
        // one-day horizon.
        if (document.HorizonStart == default || document.HorizonEnd == default || document.HorizonStart > document.HorizonEnd)
            diagnostics.Add(new(PlanningExchangeDiagnosticKind.InvalidCalendar, "Calendar.Horizon", "CSV must declare its nonempty, ordered calendar hash horizon.", true));
        // Null dates compare false with lifted operators and are never flagged; a task with
        // several out-of-range dates gets one diagnostic per date, all at the same StableId
        // location.
        foreach (var task in document.Tasks.Where(task => task is not null))
            foreach (var date in new[] { task.ConstraintDate, task.DeadlineDate, task.Start, task.Finish })
                if (date < document.HorizonStart || date > document.HorizonEnd)
                    diagnostics.Add(new(PlanningExchangeDiagnosticKind.CalendarHorizonExceeded, $"Tasks[{task.StableId}]", "Date exceeds the declared calendar hash horizon.", true));
        return new PlanningExchangeValidationResult(diagnostics);
    }

    private static void ValidateManifest(PlanningExchangeManifest? manifest, int taskCount, int dependencyCount,
        int? exceptionCount, bool csv, List<PlanningExchangeDiagnostic> diagnostics)
    {
        // With no manifest, one diagnostic is recorded and none of the manifest field checks run.
        if (manifest is null)
        {
            diagnostics.Add(new(PlanningExchangeDiagnosticKind.MissingValue, "Manifest", "Manifest is required.", true));
            return;
        }
        if (manifest.SchemaVersion != SchemaVersion)
            diagnostics.Add(new(PlanningExchangeDiagnosticKind.InvalidSchemaVersion, "Manifest.SchemaVersion", manifest.SchemaVersion.ToString(), true));
        if (manifest.EngineContractVersion != SchemaVersion)
            diagnostics.Add(new(PlanningExchangeDiagnosticKind.InvalidEngineVersion, "Manifest.EngineContractVersion", manifest.EngineContractVersion.ToString(), true));
        Required(manifest.ProjectId, "Manifest.ProjectId", diagnostics);
        Required(manifest.ExportId, "Manifest.ExportId", diagnostics);
        Required(manifest.ProducerVersion, "Manifest.ProducerVersion", diagnostics);
        if (!IsHash(manifest.SourceRevision))
            diagnostics.Add(new(PlanningExchangeDiagnosticKind.InvalidValue, "Manifest.SourceRevision", "Expected SHA-256 hexadecimal revision.", true));
        // The timestamp must be set and carry a zero offset; a value with any non-zero offset
        // fails even if it denotes the same instant.
        if (manifest.ExportedAtUtc == default || manifest.ExportedAtUtc.Offset != TimeSpan.Zero)
            diagnostics.Add(new(PlanningExchangeDiagnosticKind.InvalidValue, "Manifest.ExportedAtUtc", "Expected a nonempty UTC timestamp.", true));
        if (manifest.TaskCount != taskCount)
            diagnostics.Add(new(PlanningExchangeDiagnosticKind.CountMismatch, "Manifest.TaskCount", $"Declared {manifest.TaskCount}; observed {taskCount}.", true));
        if (manifest.DependencyCount != dependencyCount)
            diagnostics.Add(new(PlanningExchangeDiagnosticKind.CountMismatch, "Manifest.DependencyCount", $"Declared {manifest.DependencyCount}; observed {dependencyCount}.", true));
        // The range check runs even when nothing is transported (CSV), so a declared count above
        // 100000 or below zero fails in both forms.
        if (manifest.ExceptionCount is < 0 or > MaxExceptions || (exceptionCount.HasValue && manifest.ExceptionCount != exceptionCount.Value))
            diagnostics.Add(new(PlanningExchangeDiagnosticKind.CountMismatch, "Manifest.ExceptionCount", $"Declared {manifest.ExceptionCount}; observed {exceptionCount?.ToString() ?? "not transported"}.", true));
        // Text only rejects null or overlong values, so an empty currency code passes.
        Text(manifest.CurrencyCode, "Manifest.CurrencyCode", diagnostics);
        var capabilities = new HashSet<string>(StringComparer.Ordinal);
        foreach (var capability in manifest.Capabilities)
        {
            if (capability is null) { diagnostics.Add(new(PlanningExchangeDiagnosticKind.MissingValue, "Manifest.Capabilities", "Null capability.", true)); continue; }
            // A null or blank name is flagged here but still goes through the duplicate and
            // known-name checks below.
            Required(capability.Name, "Manifest.Capabilities", diagnostics);
            if (!capabilities.Add(capability.Name))
                diagnostics.Add(new(PlanningExchangeDiagnosticKind.InvalidValue, "Manifest.Capabilities", $"Duplicate capability: {capability.Name}", true));
            if (!KnownCapabilities.Contains(capability.Name))
                diagnostics.Add(new(capability.Required ? PlanningExchangeDiagnosticKind.UnsupportedRequiredCapability : PlanningExchangeDiagnosticKind.UnknownOptionalCapability, "Manifest.Capabilities", capability.Name, capability.Required));
            // In CSV the patch capability is rejected whether optional or required, while
            // MaterializedCalendar is rejected only when required.
            if (csv && ((capability.Name == CalendarPatchCapability) || (capability.Name == "MaterializedCalendar" && capability.Required)))
                diagnostics.Add(new(PlanningExchangeDiagnosticKind.UnsupportedRequiredCapability, "Manifest.Capabilities", "CSV carries only CalendarHash, not a materialized calendar.", true));
        }
    }

    private static bool WithinLimits(int tasks, int dependencies, int exceptions, List<PlanningExchangeDiagnostic> diagnostics)
    {
        // Counts exactly at a cap pass; any single count above its cap fails the document.
        if (tasks <= MaxTasks && dependencies <= MaxDependencies && exceptions <= MaxExceptions) return true;
        diagnostics.Add(new(PlanningExchangeDiagnosticKind.LimitExceeded, "Document", "Task, dependency or exception row limit exceeded.", true));
        return false;
    }

    private static void ValidateTasks(IReadOnlyList<PlanningExchangeTask> tasks, IReadOnlyList<PlanningExchangeDependency> dependencies, List<PlanningExchangeDiagnostic> diagnostics)
    {
        // Only the first occurrence of each non-blank StableId enters this set, and it serves
        // later as the node set for the anchor and dependency checks.
        var identities = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < tasks.Count; i++)
        {
            var task = tasks[i];
            // Row locations are 1-based.
            var location = $"Tasks[{i + 1}]";
            if (task is null) { diagnostics.Add(new(PlanningExchangeDiagnosticKind.MissingValue, location, "Null task.", true)); continue; }
            if (string.IsNullOrWhiteSpace(task.StableId))
                diagnostics.Add(new(PlanningExchangeDiagnosticKind.MissingStableId, $"{location}.StableId", "A stable identity is required.", true));
            else if (!identities.Add(task.StableId))
                diagnostics.Add(new(PlanningExchangeDiagnosticKind.DuplicateStableId, $"{location}.StableId", task.StableId, true));
            // A null StableId yields both MissingStableId and MissingValue diagnostics.
            Text(task.StableId, $"{location}.StableId", diagnostics);
            Text(task.DisplayCode, $"{location}.DisplayCode", diagnostics);
            Text(task.Name, $"{location}.Name", diagnostics);
            Text(task.ParentPath, $"{location}.ParentPath", diagnostics);
            // The anchor must be non-null but may be empty, which later counts as no anchor.
            Text(task.AnchorStableId, $"{location}.AnchorStableId", diagnostics);
            if (task.Kind is not ("Task" or "Milestone"))
                diagnostics.Add(new(PlanningExchangeDiagnosticKind.UnknownType, $"{location}.Kind", task.Kind, true));
            // TryParse alone also accepts numeric text such as "1" and comma-joined names, so
            // IsDefined and the exact ToString round-trip leave only exact member names.
            if (!Enum.TryParse<PlanningDateConstraint>(task.DateConstraint, false, out var constraint) || !Enum.IsDefined(constraint) || constraint.ToString() != task.DateConstraint)
                diagnostics.Add(new(PlanningExchangeDiagnosticKind.UnknownType, $"{location}.DateConstraint", task.DateConstraint, true));
            else if ((constraint != PlanningDateConstraint.Automatic && task.ConstraintDate is null) || (constraint == PlanningDateConstraint.Automatic && task.ConstraintDate is not null))
                diagnostics.Add(new(PlanningExchangeDiagnosticKind.InvalidDateConstraint, $"{location}.ConstraintDate", "Automatic requires null; every explicit constraint requires its original requested date.", true));
            if (task.CalculationStatus is not ("Calculated" or "NotCalculable"))
                diagnostics.Add(new(PlanningExchangeDiagnosticKind.UnknownType, $"{location}.CalculationStatus", task.CalculationStatus, true));
            // Negative or non-finite values fail, progress must lie in 0 to 100, and a milestone
            // must carry zero duration, workers and HH and not be manual.
            if (task.DurationWorkDays < 0 || task.DurationWorkDays > MaximumRepresentableDays || task.Workers < 0 || !double.IsFinite(task.HH) || task.HH < 0 || !double.IsFinite(task.ProgressPercent) || task.ProgressPercent is < 0 or > 100 || (task.Kind == "Milestone" && (task.DurationWorkDays != 0 || task.IsManualDuration || task.Workers != 0 || task.HH != 0)))
                diagnostics.Add(new(PlanningExchangeDiagnosticKind.InvalidValue, location, "Invalid duration, crew, HH, progress or milestone payload.", true));
            Date(task.ConstraintDate, $"{location}.ConstraintDate", diagnostics);
            Date(task.DeadlineDate, $"{location}.DeadlineDate", diagnostics);
            Date(task.Start, $"{location}.Start", diagnostics);
            Date(task.Finish, $"{location}.Finish", diagnostics);
            // Start equal to Finish is valid because finish is inclusive; a Calculated task needs
            // both dates, and a milestone with both dates must have them equal.
            if ((task.Start.HasValue && task.Finish.HasValue && task.Start.Value > task.Finish.Value) ||
                (((task.CalculationStatus == "Calculated" && (task.Start is null || task.Finish is null)) ||
                  (task.Kind == "Milestone" && task.Start.HasValue && task.Finish.HasValue && task.Start.Value != task.Finish.Value))))
                diagnostics.Add(new(PlanningExchangeDiagnosticKind.InvalidDate, location, "Calculated dates must be present and finish is inclusive; milestones occupy one date.", true));
        }
        // An anchor must name a known identity other than the task's own.
        foreach (var task in tasks.Where(task => task is not null && !string.IsNullOrEmpty(task.AnchorStableId)))
            if (!identities.Contains(task.AnchorStableId) || task.AnchorStableId == task.StableId)
                diagnostics.Add(new(PlanningExchangeDiagnosticKind.MissingTask, $"Tasks[{task.StableId}].AnchorStableId", task.AnchorStableId, true));

        // The key includes the relation type, so the same pair linked as FC and FF is not a
        // duplicate.
        var seenRelations = new HashSet<(string, string, string)>();
        // The graph maps each predecessor to its successors, and incoming holds each task's
        // in-degree.
        var successors = identities.ToDictionary(id => id, _ => new List<string>(), StringComparer.Ordinal);
        var incoming = identities.ToDictionary(id => id, _ => 0, StringComparer.Ordinal);
        for (var i = 0; i < dependencies.Count; i++)
        {
            var dependency = dependencies[i];
            var location = $"Dependencies[{i + 1}]";
            if (dependency is null) { diagnostics.Add(new(PlanningExchangeDiagnosticKind.MissingValue, location, "Null dependency.", true)); continue; }
            Required(dependency.SuccessorStableId, $"{location}.SuccessorStableId", diagnostics);
            Required(dependency.PredecessorStableId, $"{location}.PredecessorStableId", diagnostics);
            if (dependency.Type is not ("FC" or "CC" or "FF"))
                diagnostics.Add(new(PlanningExchangeDiagnosticKind.UnknownType, $"{location}.Type", dependency.Type, true));
            // The lag's magnitude is compared as a long against the whole-day span of DateTime.
            if (Math.Abs((long)dependency.LagWorkDays) > MaximumRepresentableDays)
                diagnostics.Add(new(PlanningExchangeDiagnosticKind.InvalidValue, $"{location}.LagWorkDays", "Lag cannot be represented as whole workdays.", true));
            // The key is recorded even for rows whose endpoints fail the checks below.
            if (!seenRelations.Add((dependency.SuccessorStableId, dependency.PredecessorStableId, dependency.Type)))
                diagnostics.Add(new(PlanningExchangeDiagnosticKind.DuplicateDependency, location, "Repeated predecessor and relation type.", true));
            // A self-dependency between existing tasks is still added as an edge, so it also shows
            // up as a cycle, since its in-degree never reaches zero.
            if (dependency.SuccessorStableId == dependency.PredecessorStableId)
                diagnostics.Add(new(PlanningExchangeDiagnosticKind.SelfDependency, location, dependency.SuccessorStableId, true));
            // Edges with an unknown endpoint are left out of the graph, so they cannot create or
            // hide a cycle.
            if (!identities.Contains(dependency.SuccessorStableId) || !identities.Contains(dependency.PredecessorStableId))
                diagnostics.Add(new(PlanningExchangeDiagnosticKind.MissingTask, location, "Both relation endpoints must exist by stable identity.", true));
            else
            {
                successors[dependency.PredecessorStableId].Add(dependency.SuccessorStableId);
                incoming[dependency.SuccessorStableId]++;
            }
        }

        // Kahn's algorithm starts from every task with no incoming edges. Example: A→B and B→C
        // process A, B and C (3 of 3); adding C→B keeps B and C above zero, so only A is processed
        // and 1 ≠ 3 reports a cycle.
        var queue = new Queue<string>(incoming.Where(pair => pair.Value == 0).Select(pair => pair.Key));
        var processed = 0;
        while (queue.TryDequeue(out var id))
        {
            processed++;
            // Duplicate relations add one in-degree per edge and are decremented once per edge, so
            // the counts still balance.
            foreach (var successor in successors[id])
                if (--incoming[successor] == 0) queue.Enqueue(successor);
        }
        if (processed != identities.Count)
            diagnostics.Add(new(PlanningExchangeDiagnosticKind.DependencyCycle, "Dependencies", "The imported task graph contains a cycle.", true));
    }

    /// <summary>
    /// Standalone entry for calendar data alone: the exception cap is checked first, and no task
    /// dates are compared with the horizon.
    /// </summary>
    public static PlanningExchangeValidationResult ValidateCalendar(PlanningExchangeCalendar calendar, IReadOnlyList<PlanningExchangeCalendarException> exceptions)
    {
        var diagnostics = new List<PlanningExchangeDiagnostic>();
        if (exceptions.Count > MaxExceptions)
            diagnostics.Add(new(PlanningExchangeDiagnosticKind.LimitExceeded, "CalendarExceptions", "Too many exceptions.", true));
        else
            ValidateCalendar(calendar, exceptions, Array.Empty<PlanningExchangeTask>(), diagnostics);
        return new(diagnostics);
    }

    private static void ValidateCalendar(PlanningExchangeCalendar calendar,
        IReadOnlyList<PlanningExchangeCalendarException> exceptions, IReadOnlyList<PlanningExchangeTask> tasks,
        List<PlanningExchangeDiagnostic> diagnostics)
    {
        // A null calendar records one diagnostic and returns, so exception rows are not examined.
        if (calendar is null) { diagnostics.Add(new(PlanningExchangeDiagnosticKind.MissingValue, "Calendar", "A complete materialized calendar is required.", true)); return; }
        Date(calendar.ProjectStart, "Calendar.ProjectStart", diagnostics);
        Date(calendar.ExceptionRangeStart, "Calendar.ExceptionRangeStart", diagnostics);
        Date(calendar.ExceptionRangeEnd, "Calendar.ExceptionRangeEnd", diagnostics);
        // Kept to skip the holiday re-derivation when the range is reversed, which then reports
        // only the combined calendar diagnostic.
        var hasValidHorizon = calendar.ExceptionRangeStart <= calendar.ExceptionRangeEnd;
        // All shape rules share one diagnostic: id "project", 1 to 24 hours, one to seven distinct
        // weekdays numbered 1 to 7, ProjectStart inside the range, and a policy paired with its
        // matching rule version ("None" when disabled).
        if (calendar.CalendarId != "project" || calendar.HoursPerDay is < 1 or > 24 ||
            calendar.WorkWeek.Count == 0 || calendar.WorkWeek.Count > 7 ||
            calendar.WorkWeek.Any(day => day is < 1 or > 7) ||
            calendar.WorkWeek.Distinct().Count() != calendar.WorkWeek.Count ||
            hasValidHorizon is false || calendar.ProjectStart < calendar.ExceptionRangeStart ||
            calendar.ProjectStart > calendar.ExceptionRangeEnd ||
            calendar.AutoHolidayPolicy is not ("Disabled" or "ChileanLegalHolidays") ||
            (calendar.AutoHolidayPolicy == "Disabled" && calendar.AutoHolidayRuleVersion != "None") ||
            (calendar.AutoHolidayPolicy == "ChileanLegalHolidays" && calendar.AutoHolidayRuleVersion != AutoHolidayRuleVersion))
            diagnostics.Add(new(PlanningExchangeDiagnosticKind.InvalidCalendar, "Calendar", "Unsupported workweek, hours, horizon or holiday policy/version.", true));

        // Uniqueness is per date and origin, so one date may appear once as Explicit and once as
        // Auto.
        var keys = new HashSet<(DateTime, string)>();
        var automaticHolidayDates = new HashSet<DateTime>();
        for (var i = 0; i < exceptions.Count; i++)
        {
            var exception = exceptions[i];
            var location = $"CalendarExceptions[{i + 1}]";
            if (exception is null) { diagnostics.Add(new(PlanningExchangeDiagnosticKind.MissingValue, location, "Null exception.", true)); continue; }
            Date(exception.Date, $"{location}.Date", diagnostics);
            // Working-day exceptions are rejected, so each exception marks a whole nonworking day.
            if (exception.IsWorking || exception.Origin is not ("Explicit" or "Auto") || !keys.Add((exception.Date, exception.Origin)))
                diagnostics.Add(new(PlanningExchangeDiagnosticKind.InvalidCalendar, location, "Only unique, whole nonworking days with Explicit/Auto origin are supported.", true));
            // Only Auto exceptions are range-checked and collected; Explicit exceptions may lie
            // outside the range.
            if (exception.Origin == "Auto")
            {
                automaticHolidayDates.Add(exception.Date);
                if (exception.Date < calendar.ExceptionRangeStart || exception.Date > calendar.ExceptionRangeEnd)
                    diagnostics.Add(new(PlanningExchangeDiagnosticKind.CalendarHorizonExceeded, location, "Automatic exception lies outside materialized horizon.", true));
            }
        }
        if (calendar.AutoHolidayPolicy == "Disabled" && automaticHolidayDates.Count > 0)
            diagnostics.Add(new(PlanningExchangeDiagnosticKind.InvalidCalendar, "CalendarExceptions", "Disabled automatic holidays cannot declare Auto exceptions.", true));
        // Expected holidays are rebuilt for each year the range touches and trimmed to the range.
        // Example: a range spanning two years iterates both and keeps only in-range dates.
        // SetEquals then flags Auto dates that are missing as well as extra ones.
        if (hasValidHorizon &&
            calendar.AutoHolidayPolicy == "ChileanLegalHolidays" &&
            calendar.AutoHolidayRuleVersion == AutoHolidayRuleVersion)
        {
            var expectedHolidayDates = new HashSet<DateTime>();
            for (var year = calendar.ExceptionRangeStart.Year; year <= calendar.ExceptionRangeEnd.Year; year++)
                foreach (var holiday in ChileanHolidays.GetForYear(year))
                    if (holiday >= calendar.ExceptionRangeStart && holiday <= calendar.ExceptionRangeEnd)
                        expectedHolidayDates.Add(holiday);
            if (!expectedHolidayDates.SetEquals(automaticHolidayDates))
                diagnostics.Add(new(PlanningExchangeDiagnosticKind.InvalidCalendar, "CalendarExceptions", "Automatic holiday materialization does not match the declared policy, version and horizon.", true));
        }
        // The local function reads the calendar range, and null dates skip the check through
        // lifted comparison.
        foreach (var task in tasks.Where(task => task is not null))
        {
            void CheckHorizon(DateTime? date, string id, string field)
            {
                if (date < calendar.ExceptionRangeStart || date > calendar.ExceptionRangeEnd)
                    diagnostics.Add(new(PlanningExchangeDiagnosticKind.CalendarHorizonExceeded, $"Tasks[{id}].{field}", "Date exceeds the declared materialized calendar horizon.", true));
            }
            CheckHorizon(task.ConstraintDate, task.StableId, nameof(task.ConstraintDate));
            CheckHorizon(task.DeadlineDate, task.StableId, nameof(task.DeadlineDate));
            CheckHorizon(task.Start, task.StableId, nameof(task.Start));
            CheckHorizon(task.Finish, task.StableId, nameof(task.Finish));
        }
    }
    /// <summary>
    /// Matched against only the last dot-separated segment of a scope field, so a path ending in
    /// Workers counts as Workers.
    /// </summary>
    private static readonly HashSet<string> EditableFields = new(StringComparer.Ordinal)
    {
        "DurationWorkDays", "IsManualDuration", "Workers", "Predecessors", "Dependencies", "DateConstraint", "ConstraintDate", "DeadlineDate"
    };

    /// <summary>
    /// Only the structured path passes allowCalendar; CSV scope can never make Calendar editable.
    /// </summary>
    private static void ValidateScope(IReadOnlyList<PlanningExchangeScopeEntry> scope, List<PlanningExchangeDiagnostic> diagnostics, bool allowCalendar = false)
    {
        var fields = new HashSet<string>(StringComparer.Ordinal);
        // Above 256 entries, the whole scope gets one diagnostic and no entry is checked.
        if (scope.Count > 256) { diagnostics.Add(new(PlanningExchangeDiagnosticKind.LimitExceeded, "Scope", "Too many scope declarations.", true)); return; }
        foreach (var entry in scope)
        {
            if (entry is null) { diagnostics.Add(new(PlanningExchangeDiagnosticKind.MissingValue, "Scope", "Null scope declaration.", true)); continue; }
            Required(entry.Field, "Scope.Field", diagnostics);
            Text(entry.Detail, "Scope.Detail", diagnostics);
            // An Omitted entry needs a non-blank Detail explaining it; duplicate fields and
            // unknown access values share this diagnostic.
            if (!fields.Add(entry.Field) || entry.Access is not ("Editable" or "Informational" or "Omitted") || (entry.Access == "Omitted" && string.IsNullOrWhiteSpace(entry.Detail)))
                diagnostics.Add(new(PlanningExchangeDiagnosticKind.InvalidScope, $"Scope[{entry.Field}]", "Invalid, duplicate or unexplained scope declaration.", true));
            // A null field gives an empty root, which is not in EditableFields; for example, a
            // field ending in ".ConstraintDate" gives the root ConstraintDate.
            var root = entry.Field?.Split('.').Last() ?? string.Empty;
            // Informational and Omitted entries may name any field; Calendar is editable only
            // under that exact name and only with allowCalendar.
            if (entry.Access == "Editable" && !EditableFields.Contains(root) && (!allowCalendar || entry.Field != "Calendar"))
                diagnostics.Add(new(PlanningExchangeDiagnosticKind.ProtectedField, $"Scope[{entry.Field}]", "The field is not editable in planning exchange B1.", true));
        }
    }

    /// <summary>
    /// The whole-day span between DateTime's minimum and maximum dates, recomputed on each access,
    /// bounds durations and lags.
    /// </summary>
    private static int MaximumRepresentableDays => (DateTime.MaxValue.Date - DateTime.MinValue.Date).Days;

    private static bool IsHash(string? value) => value?.Length == 64 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// A null value gets two MissingValue diagnostics: one here and one from Text.
    /// </summary>
    private static void Required(string? value, string location, List<PlanningExchangeDiagnostic> diagnostics)
    {
        if (string.IsNullOrWhiteSpace(value))
            diagnostics.Add(new(PlanningExchangeDiagnosticKind.MissingValue, location, "A nonempty value is required.", true));
        Text(value, location, diagnostics);
    }

    private static void Text(string? value, string location, List<PlanningExchangeDiagnostic> diagnostics)
    {
        if (value is null) { diagnostics.Add(new(PlanningExchangeDiagnosticKind.MissingValue, location, "Null text is not part of this field's contract.", true)); return; }
        if (value.Length > MaxCellCharacters)
            diagnostics.Add(new(PlanningExchangeDiagnosticKind.LimitExceeded, location, "Cell text exceeds the transport limit.", true));
    }

    /// <summary>
    /// Null is allowed; any nonzero time of day fails, and DateTime kind is not checked.
    /// </summary>
    private static void Date(DateTime? value, string location, List<PlanningExchangeDiagnostic> diagnostics)
    {
        if (value.HasValue && value.Value.TimeOfDay != TimeSpan.Zero)
            diagnostics.Add(new(PlanningExchangeDiagnosticKind.InvalidDate, location, "Dates must contain a whole calendar day without time.", true));
    }
}
