/*
 * Checks a proposed change from one work calendar configuration to another and turns it into a
 * calendar patch. ValidateConfiguration enforces shape rules on each side. ComputeHash reduces a
 * configuration to an order-independent fingerprint. BuildPatch and Resolve use that fingerprint
 * to confirm the proposal's Original still equals the calendar captured from the current review
 * snapshot. BuildPatch throws on any failed check, while Resolve reports the same failures as
 * diagnostics and calls BuildPatch only once they pass.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Bribenia.Models;

namespace Bribenia.Services;

public static class AiCalendarChangeService
{
    public const int MaxHolidayCellCharacters = 32767;
    public const int MaxCustomHolidays = 2978;

    public static PlanningExchangeValidationResult Validate(AiCalendarChange? change)
    {
        // A null change yields one diagnostic. Otherwise both sides are validated, so errors from
        // Original and Target are reported together.
        if (change == null)
            return Invalid("CalendarChange", "A complete original and target calendar are required.");
        var originalValidation = ValidateConfiguration(change.Original);
        var targetValidation = ValidateConfiguration(change.Target);
        return new PlanningExchangeValidationResult(
            originalValidation.Diagnostics.Concat(targetValidation.Diagnostics).ToArray());
    }

    public static PlanningExchangeValidationResult ValidateConfiguration(WorkCalendarSnapshot? calendar)
    {
        if (calendar == null)
            return Invalid("Calendar", "A complete calendar configuration is required.");
        // Rejects any time-of-day on ProjectStart or on holidays, weekday values not defined in
        // their enum, and duplicates in either list. An empty list or more than seven work days is
        // also rejected.
        if (calendar.HoursPerDay < 1 || calendar.HoursPerDay > 24 ||
            calendar.ProjectStart != calendar.ProjectStart.Date ||
            calendar.WorkDays.Count is < 1 or > 7 ||
            calendar.WorkDays.Any(day => !Enum.IsDefined(day)) ||
            calendar.WorkDays.Distinct().Count() != calendar.WorkDays.Count ||
            calendar.CustomHolidays.Any(date => date != date.Date) ||
            calendar.CustomHolidays.Distinct().Count() != calendar.CustomHolidays.Count)
            return Invalid("Calendar", "Use integer hours 1..24, unique weekdays and unique whole holiday dates.");
        // The count limit is checked only after the shape rules pass, so a list that is both
        // duplicated and too long reports the shape message.
        if (calendar.CustomHolidays.Count > MaxCustomHolidays)
            return Invalid("Calendar.CustomHolidays", "The holiday list exceeds the budget file storage limit.");
        return new PlanningExchangeValidationResult(Array.Empty<PlanningExchangeDiagnostic>());
    }

    public static string ComputeHash(WorkCalendarSnapshot? calendar)
    {
        // A null or invalid calendar throws PlanningExchangeException here, which is why the
        // null-forgiving access below is reached only with a valid calendar.
        RequireValid(ValidateConfiguration(calendar));
        using var stream = new MemoryStream();
        // The writer must be disposed, which flushes it, before stream.ToArray runs; reading the
        // stream inside this block could hash incomplete output.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("hoursPerDay", calendar!.HoursPerDay);
            writer.WriteString("projectStart", calendar.ProjectStart.ToString("yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteBoolean("disableAutoHolidays", calendar.DisableAutoHolidays);
            writer.WriteStartArray("workDays");
            // Work days are sorted by numeric value and holidays by date, so two calendars listing
            // the same days in different orders hash identically.
            foreach (var day in calendar.WorkDays.OrderBy(day => (int)day)) writer.WriteNumberValue((int)day);
            writer.WriteEndArray();
            writer.WriteStartArray("customHolidays");
            foreach (var date in calendar.CustomHolidays.OrderBy(date => date))
                writer.WriteStringValue(date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        // SHA-256 of the canonical JSON, rendered as 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(stream.ToArray())).ToLowerInvariant();
    }

    /// <summary>
    /// Rebuilds both snapshots through their constructor. A null change or a null side stays null.
    /// </summary>
    public static AiCalendarChange? Clone(AiCalendarChange? change) =>
        change == null ? null : new AiCalendarChange(CloneConfiguration(change.Original), CloneConfiguration(change.Target));

    private static WorkCalendarSnapshot? CloneConfiguration(WorkCalendarSnapshot? value) =>
        value == null ? null : new WorkCalendarSnapshot(value.HoursPerDay, value.ProjectStart, value.WorkDays,
            value.CustomHolidays, value.DisableAutoHolidays);

    public static WorkCalendarSnapshot CaptureConfiguration(PlanningCalendarSnapshot source)
    {
        // Only explicit exceptions become custom holidays, deduplicated and sorted. A Disabled
        // auto-holiday policy maps to DisableAutoHolidays = true.
        return new WorkCalendarSnapshot(source.HoursPerDay, source.ProjectStart, source.WorkDays,
            source.Exceptions.Where(value => value.Origin == PlanningCalendarExceptionOrigin.Explicit)
                .Select(value => value.Date).Distinct().OrderBy(date => date).ToArray(),
            source.AutoHolidayPolicy == PlanningAutoHolidayPolicy.Disabled);
    }

    public static PlanningCalendarPatch BuildPatch(AiCalendarChange? change, PlanningReviewSnapshot current)
    {
        RequireValid(Validate(change));
        // If the live calendar differs from the proposal's Original, the proposal is stale and is
        // refused rather than applied over newer settings.
        if (ComputeHash(change!.Original) != ComputeHash(CaptureConfiguration(current.Calendar)))
            throw new InvalidOperationException("CalendarOriginalChanged");
        // Both horizon bounds are inclusive.
        if (change.Target!.ProjectStart < current.Calendar.HorizonStart ||
            change.Target.ProjectStart > current.Calendar.HorizonEnd)
            throw new InvalidOperationException("CalendarHorizonExceeded");
        // The target calendar is captured over the current horizon with no entries, and only the
        // resulting Calendar is kept.
        var calendar = PlanningRevisionService.CaptureForHorizon(
            current.ProjectId, Array.Empty<PlanningEntry>(), change.Target.CreateCalendar(),
            null, current.Calendar.HorizonStart, current.Calendar.HorizonEnd).Calendar;
        var provider = change.Target.DisableAutoHolidays ? "None" : "Bribenia.ChileanHolidays.v1";
        var patch = new PlanningCalendarPatch(calendar!, provider);
        // The built patch is validated again, so BuildPatch can still throw even after every input
        // check passed.
        RequireValid(PlanningCalendarPatchService.Validate(patch));
        return patch;
    }

    public static PlanningPatchResolution Resolve(AiCalendarChange? change, PlanningReviewSnapshot current)
    {
        // Runs the same checks in the same order as BuildPatch, but returns Invalid coverage with
        // a diagnostic instead of throwing.
        if (!Validate(change).IsValid)
            return new PlanningPatchResolution(Array.Empty<PlanningTaskPatch>(),
                new[] { new PlanningPatchDiagnostic(PlanningPatchDiagnosticKind.InvalidPatchValue, "", -1, "CalendarInvalid") },
                PlanningPatchCoverage.Invalid, null);
        if (ComputeHash(change!.Original) != ComputeHash(CaptureConfiguration(current.Calendar)))
            return new PlanningPatchResolution(Array.Empty<PlanningTaskPatch>(),
                new[] { new PlanningPatchDiagnostic(PlanningPatchDiagnosticKind.InvalidPatchValue, "", -1, "CalendarOriginalChanged") },
                PlanningPatchCoverage.Invalid, null);
        if (change.Target!.ProjectStart < current.Calendar.HorizonStart ||
            change.Target.ProjectStart > current.Calendar.HorizonEnd)
            return new PlanningPatchResolution(Array.Empty<PlanningTaskPatch>(),
                new[] { new PlanningPatchDiagnostic(PlanningPatchDiagnosticKind.CalendarHorizonExceeded, "", -1, "CalendarHorizonExceeded") },
                PlanningPatchCoverage.Invalid, null);
        // Task patches are always empty here. BuildPatch repeats the checks and can still throw if
        // patch validation fails.
        return new PlanningPatchResolution(Array.Empty<PlanningTaskPatch>(), Array.Empty<PlanningPatchDiagnostic>(),
            PlanningPatchCoverage.Complete, BuildPatch(change, current));
    }

    /// <summary>
    /// Builds a single InvalidCalendar diagnostic at the given location.
    /// </summary>
    private static PlanningExchangeValidationResult Invalid(string location, string message) =>
        new(new[] { new PlanningExchangeDiagnostic(PlanningExchangeDiagnosticKind.InvalidCalendar, location, message, true) });

    private static void RequireValid(PlanningExchangeValidationResult validation)
    {
        if (!validation.IsValid)
            throw new PlanningExchangeException("Invalid calendar proposal.", validation.Diagnostics);
    }
}
