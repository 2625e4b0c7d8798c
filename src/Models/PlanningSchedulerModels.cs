/*
 * Declares three immutable positional records for planning data: task snapshots, dependencies
 * between tasks by stable id, and diagnostics tied to a task.
 */
namespace Bribenia.Models;

/// <summary>
/// Records compare by value over every field, so snapshots differing only in Position or a nullable
/// date are unequal.
/// </summary>
public sealed record PlanningTaskSnapshot(
    int Position,
    PlanningTaskKind Kind,
    string StableId,
    string HierarchyPath,
    string AnchorStableId,
    string DisplayCode,
    string DisplayName,
    int Depth,
    int Duration,
    bool IsManualDuration,
    int Workers,
    double HH,
    double ProgressPercent,
    PlanningDateConstraint DateConstraint,
    DateTime? ConstraintDate,
    DateTime? DeadlineDate,
    DateTime? CalculatedStart,
    DateTime? CalculatedFinish,
    DateTime? BaselineStart,
    DateTime? BaselineFinish,
    bool HasDateCalculationError,
    string ZoneId,
    string ZoneLabel,
    string StageId,
    string StageLabel);

/// <summary>
/// Successor and predecessor are matched by StableId strings, not by Position.
/// </summary>
public sealed record PlanningStableDependency(
    string SuccessorId,
    string PredecessorId,
    PredecessorType Type,
    int LagWorkDays);

/// <summary>
/// TaskStableId ties the diagnostic to a task.
/// </summary>
public sealed record PlanningSnapshotDiagnostic(
    PlanningSnapshotDiagnosticKind Kind,
    string TaskStableId,
    string Token);
