using System.Collections.Generic;

namespace Bribenia.Helpers;

/// <summary>
/// Read-only planning row returned by the Bribenia MCP project scheduler tool.
/// This is a DTO only: it contains no Revit resolution logic.
/// </summary>
public sealed record McpPlanningRow(
    int Position,
    int RowId,
    string StableId,
    string ItemPath,
    string Kind,
    string Code,
    string Name,
    int Depth,
    string Phase,
    int DurationDays,
    int CalendarHoursPerDay,
    bool IsManualDuration,
    bool IsManualDates,
    string StartDate,
    string EndDate,
    string DateConstraint,
    string? ConstraintDate,
    string? DeadlineDate,
    string? BaselineStart,
    string? BaselineEnd,
    string? LateStart,
    string? LateEnd,
    double? HH,
    int Workers,
    double? Quantity,
    string Unit,
    double? Cost,
    McpPlanningClassification Zone,
    McpPlanningClassification Stage,
    string? AnchorStableId,
    double? ActualProgressPercent,
    double? PlannedProgressPercent,
    string? PlannedProgressUnavailableReason,
    int? TotalFloatDays,
    bool? IsCritical,
    bool HasDateCalculationError,
    string? RawPredecessors,
    IReadOnlyList<McpPlanningPredecessor> Predecessors,
    IReadOnlyList<string> InvalidPredecessorTokens,
    string? Warning,
    IReadOnlyList<string> Diagnostics);
