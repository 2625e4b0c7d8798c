/*
 * Declares the value sets used in planning exchange: diagnostic kinds for rejected or questionable
 * input, classification kinds, date-constraint modes, the automatic holiday policy and the origin
 * of calendar exceptions.
 */
namespace Bribenia.Models;

/// <summary>
/// Kinds of problem an exchange check can report, spanning version, identity, dependency, calendar,
/// date, capability, protected-field and mapping checks.
/// </summary>
public enum PlanningExchangeDiagnosticKind
{
    InvalidSchemaVersion, InvalidEngineVersion, CountMismatch, MissingValue,
    InvalidValue, MissingStableId, DuplicateStableId, UnknownType, MissingTask,
    SelfDependency, DuplicateDependency, DependencyCycle, InvalidCalendar,
    CalendarHorizonExceeded, InvalidDate, InvalidDateConstraint,
    UnsupportedRequiredCapability, UnknownOptionalCapability,
    UnsupportedExtension, LimitExceeded, ProtectedField, InvalidScope,
    InvalidFormat, FormulaNotAllowed, DerivedDateMismatch, SourceRevisionMismatch,
    CalendarMismatch, MappingRequired, InvalidMapping, IncompleteTaskSet, PatchInvalid
}

public enum PlanningClassificationKind
{
    Zone,
    Stage
}

/// <summary>
/// Automatic is member zero, so it is the default of any unset value of this type.
/// </summary>
public enum PlanningDateConstraint
{
    Automatic,
    StartNoEarlierThan,
    FixedStart,
    FinishNoLaterThan
}

public enum PlanningAutoHolidayPolicy
{
    Disabled,
    ChileanLegalHolidays
}

public enum PlanningCalendarExceptionOrigin
{
    Explicit,
    Automatic
}
