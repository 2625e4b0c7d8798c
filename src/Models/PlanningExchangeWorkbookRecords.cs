/*
 * Immutable records that carry one planning workbook's content: tasks, dependencies between tasks,
 * the project calendar with its dated exceptions, and scope entries. Dependencies and task anchors
 * refer to tasks only through stable id strings, not object references, so matching them up is
 * left to whoever reads these records.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bribenia.Models;

/// <summary>
/// Every string property starts as an empty string, so an unset field reads as "" rather than null.
/// </summary>
public sealed record PlanningExchangeTask
{
    public string StableId { get; init; } = "";
    public string Kind { get; init; } = "";
    public string DisplayCode { get; init; } = "";
    public string Name { get; init; } = "";
    public string ParentPath { get; init; } = "";
    public string AnchorStableId { get; init; } = "";
    public int DurationWorkDays { get; init; }
    public bool IsManualDuration { get; init; }
    public int Workers { get; init; }
    public string DateConstraint { get; init; } = "";
    public DateTime? ConstraintDate { get; init; }
    public DateTime? DeadlineDate { get; init; }
    public DateTime? Start { get; init; }
    public DateTime? Finish { get; init; }
    public double HH { get; init; }
    public double ProgressPercent { get; init; }
    public string CalculationStatus { get; init; } = "";
}

/// <summary>
/// Record equality compares all four values, so two identical dependency rows are equal.
/// </summary>
public sealed record PlanningExchangeDependency(
    string SuccessorStableId,
    string PredecessorStableId,
    string Type,
    int LagWorkDays);

public sealed record PlanningExchangeCalendar
{
    /// <summary>
    /// Starts empty, so a calendar built without WorkWeek returns an empty list rather than null.
    /// </summary>
    private IReadOnlyList<int> _workWeek = Array.Empty<int>();

    public string CalendarId { get; init; } = "project";
    public DateTime ProjectStart { get; init; }
    public int HoursPerDay { get; init; }
    public IReadOnlyList<int> WorkWeek
    {
        get => _workWeek;
        // Copying into a new array means later edits to the caller's collection do not show
        // through; a null value throws in ToArray.
        init => _workWeek = Array.AsReadOnly(value.ToArray());
    }
    public string AutoHolidayPolicy { get; init; } = "";
    public DateTime ExceptionRangeStart { get; init; }
    public DateTime ExceptionRangeEnd { get; init; }
    public string AutoHolidayRuleVersion { get; init; } = "";
}

public sealed record PlanningExchangeCalendarException(
    DateTime Date,
    bool IsWorking,
    string Origin);

public sealed record PlanningExchangeScopeEntry(
    string Field,
    string Access,
    string Detail);
