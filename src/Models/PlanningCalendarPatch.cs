/*
 * Pairs a target calendar snapshot with an auto-holiday rule version string.
 */
namespace Bribenia.Models;

public sealed record PlanningCalendarPatch(PlanningCalendarSnapshot Target, string AutoHolidayRuleVersion);
