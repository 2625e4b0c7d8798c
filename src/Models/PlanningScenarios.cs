/*
 * Declares the value sets for planning scenarios and proposals. They cover diagnostics raised on
 * snapshots, scenarios and patches, and a review status. They also cover whether a legacy budget
 * impact is known, how much of a patch is covered, where a proposal came from, and its status.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Dynamic;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using ClosedXML.Excel;
using NPOI.SS.UserModel;

namespace Bribenia.Models;

public enum PlanningSnapshotDiagnosticKind
{
    InvalidDependencyToken,
    MissingPredecessor
}

public enum PlanningScenarioDiagnosticKind
{
    Patch,
    MissingCalculatedFinish,
    MissingCrewData,
    MissingCashflow,
    CashflowUnavailable,
    ScheduleWarning,
    NegativeFloat,
    CrewHorizonExceeded
}

public enum PlanningReviewStatus
{
    Ready,
    Stale,
    ChangedPayload,
    Invalid,
    Incomplete
}

/// <summary>
/// Unknown is member zero, so an unset impact reads as Unknown rather than Unchanged.
/// </summary>
public enum PlanningLegacyBudgetImpact
{
    Unknown,
    Unchanged,
    Changed
}

/// <summary>
/// Complete is member zero, so a defaulted coverage value reads as Complete.
/// </summary>
public enum PlanningPatchCoverage
{
    Complete,
    Partial,
    Invalid
}

public enum PlanningPatchDiagnosticKind
{
    ProjectMismatch,
    MissingTarget,
    AmbiguousTarget,
    MissingPredecessor,
    AmbiguousPredecessor,
    InvalidPredecessorToken,
    UnknownBudgetImpact,
    BudgetMayAffectSchedule,
    UnsupportedBudgetChange,
    UnsupportedProgress,
    NewBudgetItemHasNoTask,
    NewMilestoneUnsupported,
    MilestoneRenameUnsupported,
    MilestoneReanchorUnsupported,
    MissingStableId,
    DuplicateStableId,
    InvalidPatchValue,
    InvalidBaseDependency,
    CalendarHorizonExceeded,
    ScheduleCalculationFailed,
    UnknownPredecessor
}

public enum PlanningProposalSourceKind
{
    AiScenario,
    Excel,
    Csv,
    ProjectXml,
    Manual
}

/// <summary>
/// Pending is member zero, so a defaulted proposal status is Pending.
/// </summary>
public enum PlanningProposalStatus
{
    Pending,
    Applied,
    Discarded
}
