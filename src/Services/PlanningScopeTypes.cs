/*
 * Declares execution-state filters with All as the zero value, resource and scope identity
 * problems, and distribution kinds.
 */
namespace Bribenia.Services;

public enum PlanningExecutionState
{
    All,
    NotStarted,
    InProgress,
    Completed
}

public enum PlanningResourceIdentityProblem
{
    MissingItemId,
    DuplicateItemId
}

public enum PlanningScopeDistributionKind
{
    Classified,
    Unassigned,
    UnknownIdentity,
    UnmatchedCertificate
}

public enum PlanningScopeIdentity
{
    Unique,
    MissingBudgetId,
    DuplicateBudgetId,
    MissingPlanning,
    DuplicatePlanningId,
    NotTask
}
