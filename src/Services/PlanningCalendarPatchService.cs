/*
 * Validates a full calendar replacement, hashes it, and rebuilds the stored WorkCalendar from it.
 * RebuildPersistentCalendar throws unless Validate passes. Validate and ComputeHash both build
 * their input through ToExchange and Exceptions, so a hash describes the same calendar that was
 * validated.
 */
using Bribenia.Models;
using System;
using System.Linq;
namespace Bribenia.Services;

/// <summary>Validación, hash y reconstrucción del calendario persistente a partir de un reemplazo completo.</summary>
public static class PlanningCalendarPatchService
{
    public static PlanningExchangeValidationResult Validate(PlanningCalendarPatch patch)
    {
        // A null patch and a patch with no Target return the same single diagnostic, so the
        // helpers below, which dereference Target, are never reached.
        if (patch?.Target is null)
            return new PlanningExchangeValidationResult(new[] { new PlanningExchangeDiagnostic(PlanningExchangeDiagnosticKind.InvalidCalendar, "Calendar", "A complete calendar replacement is required.", true) });
        // This check runs before conversion because ToExchange casts every weekday to an ISO
        // number, and an undefined value would pass through unnoticed.
        if (patch.Target.WorkDays.Any(day => !Enum.IsDefined(day)))
            return new PlanningExchangeValidationResult(new[] { new PlanningExchangeDiagnostic(PlanningExchangeDiagnosticKind.InvalidCalendar, "Calendar.WorkWeek", "Unknown weekday cannot be converted to ISO 1..7.", true) });
        return PlanningExchangeValidator.ValidateCalendar(ToExchange(patch), Exceptions(patch));
    }
    public static WorkCalendar RebuildPersistentCalendar(PlanningCalendarPatch patch)
    {
        var result = Validate(patch);
        if (!result.IsValid) throw new PlanningExchangeException("Invalid calendar replacement.", result.Diagnostics);
        var target = patch.Target!;
        // Only explicit exceptions become custom holidays, with duplicate dates removed. Automatic
        // ones are left to the auto-holiday rules, which are turned off only when the policy is
        // Disabled.
        return new WorkCalendar { ProjectStart = target.ProjectStart, HoursPerDay = target.HoursPerDay, WorkDays = target.WorkDays.ToHashSet(), CustomHolidays = target.Exceptions.Where(value => value.Origin == PlanningCalendarExceptionOrigin.Explicit).Select(value => value.Date).Distinct().ToList(), DisableAutoHolidays = target.AutoHolidayPolicy == PlanningAutoHolidayPolicy.Disabled };
    }
    public static string ComputeHash(PlanningCalendarPatch patch) => PlanningExchangeFactory.ComputeCalendarHash(ToExchange(patch), Exceptions(patch));
    /// <summary>
    /// DayOfWeek numbers Sunday as 0, so Sunday becomes 7 while Monday to Saturday keep 1 to 6. For
    /// example, Saturday and Sunday become 6 and 7.
    /// </summary>
    private static PlanningExchangeCalendar ToExchange(PlanningCalendarPatch patch) => new() { ProjectStart = patch.Target.ProjectStart, HoursPerDay = patch.Target.HoursPerDay, WorkWeek = patch.Target.WorkDays.Select(day => day == DayOfWeek.Sunday ? 7 : (int)day).ToArray(), AutoHolidayPolicy = patch.Target.AutoHolidayPolicy.ToString(), ExceptionRangeStart = patch.Target.HorizonStart, ExceptionRangeEnd = patch.Target.HorizonEnd, AutoHolidayRuleVersion = patch.AutoHolidayRuleVersion };
    /// <summary>
    /// Other origins are passed on by their enum name.
    /// </summary>
    private static PlanningExchangeCalendarException[] Exceptions(PlanningCalendarPatch patch) => patch.Target.Exceptions.Select(value => new PlanningExchangeCalendarException(value.Date, value.IsWorking, value.Origin == PlanningCalendarExceptionOrigin.Explicit ? "Explicit" : value.Origin == PlanningCalendarExceptionOrigin.Automatic ? "Auto" : value.Origin.ToString())).ToArray();
}
