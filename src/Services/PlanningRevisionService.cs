/*
 * Turns a project's planning rows, work calendar and optional cashflow into a review snapshot,
 * then hashes a canonical JSON form of that snapshot into a revision fingerprint. Capture and
 * CaptureForHorizon check row identities, build outline paths, and turn predecessor text into
 * dependencies between stable ids. Predecessors that cannot be resolved are kept as diagnostics.
 * They also fix the review horizon and the holiday exceptions inside it. Compute passes the
 * snapshot through WriteCanonical and its writer helpers in a fixed field order and returns the
 * SHA-256 of those bytes as lowercase hex. Nothing is stored between calls, so the same snapshot
 * always gives the same revision.
 */
using Bribenia.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace Bribenia.Services;

/// <summary>
/// Deterministic, UI-agnostic semantic fingerprint for one captured CPM planning corpus.
/// </summary>
public static class PlanningRevisionService
{
    /// <summary>
    /// Written into the hashed JSON and returned with each revision, so changing it changes every
    /// computed revision even when the plan is unchanged.
    /// </summary>
    public const int EngineContractVersion = 1;

    /// <summary>
    /// With no requested horizon, CaptureCore uses the span from the earliest to the latest modeled
    /// date, always including the project start.
    /// </summary>
    public static PlanningReviewSnapshot Capture(
        string projectId,
        IReadOnlyList<PlanningEntry> entries,
        WorkCalendar calendar,
        PlanningCashflowSnapshot? cashflow)
       => CaptureCore(projectId, entries, calendar, cashflow, null, null);

    public static PlanningReviewSnapshot CaptureForHorizon(
        string projectId,
        IReadOnlyList<PlanningEntry> entries,
        WorkCalendar calendar,
        PlanningCashflowSnapshot? cashflow,
        DateTime horizonStart,
        DateTime horizonEnd)
    {
        // Time of day is dropped so that it cannot shift the horizon bounds or change which
        // automatic holidays fall inside them.
        horizonStart = horizonStart.Date;
        horizonEnd = horizonEnd.Date;
        // Equal start and end is accepted and gives a one-day horizon.
        if (horizonStart > horizonEnd)
            throw new ArgumentException("Review horizon start must be on or before its end.", nameof(horizonEnd));

        return CaptureCore(projectId, entries, calendar, cashflow, horizonStart, horizonEnd);
    }

    private static PlanningReviewSnapshot CaptureCore(
        string projectId,
        IReadOnlyList<PlanningEntry> entries,
        WorkCalendar calendar,
        PlanningCashflowSnapshot? cashflow,
        DateTime? requestedHorizonStart,
        DateTime? requestedHorizonEnd)
    {
        // Blank or whitespace project ids are rejected because the id is part of the hashed output
        // and of the returned revision.
        if (string.IsNullOrWhiteSpace(projectId)) throw new ArgumentException("Project identity is required.", nameof(projectId));
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(calendar);

        // Summary rows are left out of the identity checks and dependency resolution; in the
        // snapshot they get an empty stable id.
        var activities = entries.Where(entry => !entry.IsSummary).ToArray();
        if (activities.Any(entry => string.IsNullOrWhiteSpace(entry.StableId)))
            throw new ArgumentException("Every task and milestone must have a stable identity.", nameof(entries));

        // Ids are compared ordinally, so "A1" and "a1" count as distinct and are not duplicates.
        var duplicate = activities.GroupBy(entry => entry.StableId, StringComparer.Ordinal)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null) throw new ArgumentException($"Duplicate task identity: {duplicate.Key}", nameof(entries));

        // The returned array lines up index for index with entries, which the projection below
        // relies on through paths[index].
        var paths = BuildHierarchyPaths(entries);
        // Position is the original row index, so moving rows changes the hash. Summary takes
        // precedence over milestone when both flags are set. Every date is cut to its day.
        var tasks = entries.Select((entry, index) => new PlanningTaskSnapshot(
            index,
            entry.IsSummary ? PlanningTaskKind.Summary : entry.IsMilestone ? PlanningTaskKind.Milestone : PlanningTaskKind.Task,
            entry.IsSummary ? "" : entry.StableId,
            paths[index],
            entry.AnchorStableId ?? "",
            entry.ItemCode ?? "",
            entry.Name ?? "",
            entry.Depth,
            entry.Duration,
            entry.IsManualDuration,
            entry.Workers,
            entry.HH,
            entry.ProgressPercent,
            entry.DateConstraint,
            entry.ConstraintDate?.Date,
            entry.DeadlineDate?.Date,
            entry.StartDate?.Date,
            entry.EndDate?.Date,
            entry.BaselineStart?.Date,
            entry.BaselineEnd?.Date,
            entry.HasDateCalculationError,
            entry.Zone?.Id,
            entry.Zone?.Label,
            entry.Stage?.Id,
            entry.Stage?.Label)).ToArray();

        // Rows are grouped by RowId so that a RowId shared by several rows can be detected as
        // ambiguous below.
        var rowToEntries = entries.GroupBy(entry => entry.RowId).ToDictionary(group => group.Key, group => group.ToArray());
        var dependencies = new List<PlanningStableDependency>();
        var diagnostics = new List<PlanningSnapshotDiagnostic>();
        foreach (var entry in activities)
        {
            // Unparseable tokens become diagnostics instead of exceptions, so a plan with bad
            // predecessor text still yields a revision that records the bad text.
            var parsed = PredecessorLink.ParseDetailed(entry.Predecessors);
            diagnostics.AddRange(parsed.InvalidTokens.Select(token =>
                new PlanningSnapshotDiagnostic(PlanningSnapshotDiagnosticKind.InvalidDependencyToken, entry.StableId, token)));
            foreach (var link in parsed.Links)
            {
                // A link resolves only when its RowId names exactly one non-summary row that has a
                // stable id. Unknown, shared or summary targets all fall into the
                // missing-predecessor diagnostic.
                if (!rowToEntries.TryGetValue(link.PredecessorId, out var matches) || matches.Length != 1 || matches[0].IsSummary
                    || string.IsNullOrWhiteSpace(matches[0].StableId))
                {
                    diagnostics.Add(new PlanningSnapshotDiagnostic(
                        PlanningSnapshotDiagnosticKind.MissingPredecessor,
                        entry.StableId,
                        link.ToString()));
                    // Unresolved links are left out of the dependencies, so they affect the hash
                    // only through their diagnostic.
                    continue;
                }
                // The current entry is the successor and the matched row is the predecessor; the
                // link type and lag are carried over as parsed.
                dependencies.Add(new PlanningStableDependency(
                    entry.StableId,
                    matches[0].StableId,
                    link.Type,
                    link.LagDays));
            }
        }

        // Include the reviewed project start even in the degenerate no-activity edge case.
        var dates = tasks.SelectMany(task => new DateTime?[]
        {
            task.ConstraintDate,
            task.DeadlineDate,
            task.CalculatedStart,
            task.CalculatedFinish,
            task.BaselineStart,
            task.BaselineFinish
        })
            .Where(date => date.HasValue).Select(date => date!.Value.Date)
            .Append(calendar.ProjectStart.Date)
            .ToArray();
        // The project start is appended, so the array is never empty and Min/Max cannot throw.
        var modeledStart = dates.Min();
        var modeledEnd = dates.Max();
        var horizonStart = requestedHorizonStart ?? modeledStart;
        var horizonEnd = requestedHorizonEnd ?? modeledEnd;
        // With no requested horizon this check cannot fail. With one, a single baseline finish one
        // day past the requested end is enough to reject the capture.
        if (horizonStart > modeledStart || horizonEnd < modeledEnd)
            throw new ArgumentException("Review horizon must contain the project start and every original scheduling date.");

        // Explicit holidays are always kept; automatic Chilean legal holidays are added only
        // when they fall inside the review horizon.
        var exceptions = calendar.CustomHolidays.Select(date => new PlanningCalendarExceptionSnapshot(
                date.Date, false, PlanningCalendarExceptionOrigin.Explicit))
            .ToList();
        // Disabling automatic holidays also changes the hashed policy name, not just the exception
        // list.
        var autoHolidayPolicy = calendar.DisableAutoHolidays
            ? PlanningAutoHolidayPolicy.Disabled
            : PlanningAutoHolidayPolicy.ChileanLegalHolidays;
        if (autoHolidayPolicy == PlanningAutoHolidayPolicy.ChileanLegalHolidays)
        {
            // Each calendar year the horizon touches is queried and then filtered to the horizon.
            // A horizon running across a new year pulls both years and keeps only the days in
            // range. Custom holidays are not filtered, and a custom date that matches an automatic
            // one appears twice, with different origins.
            for (var year = horizonStart.Year; year <= horizonEnd.Year; year++)
            {
                exceptions.AddRange(ChileanHolidays.GetForYear(year)
                    .Select(date => date.Date)
                    .Where(date => date >= horizonStart && date <= horizonEnd)
                    .Select(date => new PlanningCalendarExceptionSnapshot(
                        date,
                        false,
                        PlanningCalendarExceptionOrigin.Automatic)));
            }
        }

        // ProjectStart is passed through with its time part, but WriteDate writes only the day, so
        // the time never reaches the hash.
        var reviewedCalendar = new PlanningCalendarSnapshot(
            calendar.ProjectStart,
            calendar.HoursPerDay,
            calendar.WorkDays,
            horizonStart,
            horizonEnd,
            autoHolidayPolicy,
            exceptions);
        // The cashflow is rebuilt from the same members; a null cashflow stays null and is written
        // as an explicit JSON null.
        var reviewedCashflow = cashflow is null ? null : new PlanningCashflowSnapshot(
            cashflow.GgTotal,
            cashflow.CurrencyCode,
            cashflow.Parameters,
            cashflow.Finance,
            cashflow.Costs,
            cashflow.StatusDate);
        return new PlanningReviewSnapshot(
            projectId,
            EngineContractVersion,
            reviewedCalendar,
            tasks,
            dependencies,
            diagnostics,
            reviewedCashflow);
    }

    public static PlanningRevision Compute(PlanningReviewSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The writer sits in its own using block so it is disposed, and so flushed, before the
        // stream bytes are read. Reading while it is still open could hash a partial buffer.
        using var memory = new MemoryStream();
        using (var json = new Utf8JsonWriter(memory, new JsonWriterOptions { Indented = false }))
            WriteCanonical(json, snapshot);
        var hash = SHA256.HashData(memory.ToArray());
        // Lowercase hex of the 32-byte digest gives a 64-character revision string.
        return new PlanningRevision(snapshot.ProjectId, snapshot.EngineContractVersion, Convert.ToHexString(hash).ToLowerInvariant());
    }

    /// <summary>Builds an outline path for every row from its depth and per-parent ordinal.</summary>
    private static string[] BuildHierarchyPaths(IReadOnlyList<PlanningEntry> entries)
    {
        var result = new string[entries.Count];
        // Maps each depth to the path of the most recent summary at that depth, which makes that
        // summary the parent for rows one level deeper.
        var stack = new Dictionary<int, string>();
        // Counters are kept per parent and per kind, so tasks, milestones and summaries under one
        // parent are numbered separately from zero.
        var ordinals = new Dictionary<(string Parent, char Kind), int>();
        for (var index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];
            // Negative depths are treated as top level.
            var depth = Math.Max(0, entry.Depth);
            // Returning to a shallower or equal depth closes every summary at that depth or
            // deeper. Without this, a later row could attach to a closed branch.
            foreach (var key in stack.Keys.Where(key => key >= depth).ToArray()) stack.Remove(key);
            // If no summary is open at depth-1, the row falls back to the root instead of failing.
            // For rows summary(0), task(1), task(1), milestone(1), summary(0), task(1), the paths
            // are s0, s0.t0, s0.t1, s0.m0, s1, s1.t0.
            var parent = depth == 0 ? "" : stack.TryGetValue(depth - 1, out var parentPath) ? parentPath : "";
            var kind = entry.IsSummary ? 's' : entry.IsMilestone ? 'm' : 't';
            var ordinalKey = (parent, kind);
            // A missing key leaves ordinal at 0, so the first row of each kind under a parent gets
            // index 0.
            ordinals.TryGetValue(ordinalKey, out var ordinal);
            ordinals[ordinalKey] = ordinal + 1;
            var segment = $"{kind}{ordinal.ToString(CultureInfo.InvariantCulture)}";
            result[index] = parent.Length == 0 ? segment : parent + "." + segment;
            // Only summary rows are pushed, so tasks and milestones never become parents.
            if (entry.IsSummary) stack[depth] = result[index];
        }

        return result;
    }

    /// <summary>
    /// Property order and names here are part of the hash. Reordering, renaming or adding a field
    /// changes every revision.
    /// </summary>
    private static void WriteCanonical(Utf8JsonWriter json, PlanningReviewSnapshot snapshot)
    {
        json.WriteStartObject();
        json.WriteString("projectId", snapshot.ProjectId);
        json.WriteNumber("contractVersion", snapshot.EngineContractVersion);
        WriteCalendar(json, snapshot.Calendar);

        json.WriteStartArray("tasks");
        foreach (var task in snapshot.Tasks) WriteTask(json, task);
        json.WriteEndArray();

        json.WriteStartArray("dependencies");
        foreach (var link in snapshot.Dependencies)
        {
            json.WriteStartObject();
            json.WriteString("successorId", link.SuccessorId);
            json.WriteString("predecessorId", link.PredecessorId);
            // Enum values are written by their names throughout, so renaming an enum member
            // changes revisions even though the numeric values stay the same.
            json.WriteString("type", link.Type.ToString());
            json.WriteNumber("lagWorkDays", link.LagWorkDays);
            json.WriteEndObject();
        }
        json.WriteEndArray();

        json.WriteStartArray("diagnostics");
        foreach (var diagnostic in snapshot.Diagnostics)
        {
            json.WriteStartObject();
            json.WriteString("kind", diagnostic.Kind.ToString());
            json.WriteString("taskStableId", diagnostic.TaskStableId);
            json.WriteString("token", diagnostic.Token);
            json.WriteEndObject();
        }
        json.WriteEndArray();

        WriteCashflow(json, snapshot.Cashflow);
        json.WriteEndObject();
    }

    private static void WriteCalendar(Utf8JsonWriter json, PlanningCalendarSnapshot calendar)
    {
        json.WriteStartObject("calendar");
        WriteDate(json, "projectStart", calendar.ProjectStart);
        json.WriteNumber("hoursPerDay", calendar.HoursPerDay);
        json.WriteStartArray("workDays");
        // Work days are written as their integer values, in the order the calendar lists them.
        foreach (var day in calendar.WorkDays) json.WriteNumberValue((int)day);
        json.WriteEndArray();
        WriteDate(json, "horizonStart", calendar.HorizonStart);
        WriteDate(json, "horizonEnd", calendar.HorizonEnd);
        json.WriteString("autoHolidayPolicy", calendar.AutoHolidayPolicy.ToString());
        json.WriteStartArray("exceptions");
        // Exceptions keep their build order: custom holidays first, then automatic holidays year
        // by year.
        foreach (var exception in calendar.Exceptions)
        {
            json.WriteStartObject();
            WriteDate(json, "date", exception.Date);
            json.WriteBoolean("isWorking", exception.IsWorking);
            json.WriteString("origin", exception.Origin.ToString());
            json.WriteEndObject();
        }
        json.WriteEndArray();
        json.WriteEndObject();
    }

    private static void WriteTask(Utf8JsonWriter json, PlanningTaskSnapshot task)
    {
        json.WriteStartObject();
        json.WriteNumber("position", task.Position);
        json.WriteString("kind", task.Kind.ToString());
        json.WriteString("stableId", task.StableId);
        json.WriteString("hierarchyPath", task.HierarchyPath);
        json.WriteString("anchorStableId", task.AnchorStableId);
        json.WriteString("displayCode", task.DisplayCode);
        json.WriteString("displayName", task.DisplayName);
        json.WriteNumber("depth", task.Depth);
        json.WriteNumber("duration", task.Duration);
        json.WriteBoolean("isManualDuration", task.IsManualDuration);
        json.WriteNumber("workers", task.Workers);
        // Floating-point fields go through WriteDouble, so they are written as quoted round-trip
        // strings rather than JSON numbers.
        WriteDouble(json, "hh", task.HH);
        WriteDouble(json, "progressPercent", task.ProgressPercent);
        json.WriteString("dateConstraint", task.DateConstraint.ToString());
        WriteNullableDate(json, "constraintDate", task.ConstraintDate);
        WriteNullableDate(json, "deadlineDate", task.DeadlineDate);
        WriteNullableDate(json, "calculatedStart", task.CalculatedStart);
        WriteNullableDate(json, "calculatedFinish", task.CalculatedFinish);
        WriteNullableDate(json, "baselineStart", task.BaselineStart);
        WriteNullableDate(json, "baselineFinish", task.BaselineFinish);
        json.WriteBoolean("hasDateCalculationError", task.HasDateCalculationError);
        WriteNullableString(json, "zoneId", task.ZoneId);
        WriteNullableString(json, "zoneLabel", task.ZoneLabel);
        WriteNullableString(json, "stageId", task.StageId);
        WriteNullableString(json, "stageLabel", task.StageLabel);
        json.WriteEndObject();
    }

    private static void WriteCashflow(Utf8JsonWriter json, PlanningCashflowSnapshot? cashflow)
    {
        // Writing an explicit null keeps the property present, so snapshots with and without a
        // cashflow always hash differently.
        if (cashflow is null) { json.WriteNull("cashflow"); return; }
        json.WriteStartObject("cashflow");
        WriteDouble(json, "ggTotal", cashflow.GgTotal);
        json.WriteString("currencyCode", cashflow.CurrencyCode);
        WriteNullableDate(json, "statusDate", cashflow.StatusDate);
        json.WriteStartObject("parameters");
        WriteDouble(json, "anticipoPct", cashflow.Parameters.AnticipoPct);
        WriteDouble(json, "retencionPct", cashflow.Parameters.RetencionPct);
        json.WriteEndObject();
        json.WriteStartObject("finance");
        WriteDouble(json, "overheadPct", cashflow.Finance.OverheadPct);
        WriteDouble(json, "profitPct", cashflow.Finance.ProfitPct);
        WriteDouble(json, "ivaTotal", cashflow.Finance.IvaTotal);
        WriteDouble(json, "factoresPreIvaTotal", cashflow.Finance.FactoresPreIvaTotal);
        WriteDouble(json, "factoresPostIvaTotal", cashflow.Finance.FactoresPostIvaTotal);
        WriteDouble(json, "ivaPct", cashflow.Finance.IvaPct);
        json.WriteEndObject();
        json.WriteStartArray("costs");
        // Cost lines are written in the order the cashflow lists them, so reordering them changes
        // the revision.
        foreach (var cost in cashflow.Costs)
        {
            json.WriteStartObject();
            json.WriteString("stableId", cost.StableId);
            WriteNullableString(json, "planningStableId", cost.PlanningStableId);
            json.WriteString("itemPath", cost.ItemPath);
            json.WriteString("chapterPath", cost.ChapterPath);
            WriteDouble(json, "directCost", cost.DirectCost);
            json.WriteEndObject();
        }
        json.WriteEndArray();
        json.WriteEndObject();
    }

    private static void WriteDate(Utf8JsonWriter json, string name, DateTime value) =>
        json.WriteString(name, value.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

    private static void WriteNullableDate(Utf8JsonWriter json, string name, DateTime? value)
    {
        if (value.HasValue) WriteDate(json, name, value.Value);
        else json.WriteNull(name);
    }

    private static void WriteNullableString(Utf8JsonWriter json, string name, string? value)
    {
        if (value is null) json.WriteNull(name);
        else json.WriteString(name, value);
    }

    /// <summary>Writes a finite double as an invariant round-trip string, independent of serializer settings and culture.</summary>
    private static void WriteDouble(Utf8JsonWriter json, string name, double value)
    {
        // NaN and infinities are rejected because they have no stable round-trip form to hash.
        if (!double.IsFinite(value)) throw new ArgumentException($"{name} must be finite.");
        json.WritePropertyName(name);
        // The quotes are added by hand, and validation can be skipped because an invariant "R"
        // string contains no quote or backslash. For example, 0.1 is written as "0.1".
        json.WriteRawValue($"\"{value.ToString("R", CultureInfo.InvariantCulture)}\"", skipInputValidation: true);
    }
}
