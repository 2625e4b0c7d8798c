/*
 * Declares task kinds and progress statement states, the latter pinned to 0–2.
 */
namespace Bribenia.Models;

public enum PlanningTaskKind
{
    Summary,
    Task,
    Milestone,
    VirtualRoot,
    BudgetDerived,
    Unsupported
}

public enum ProgressStatementStatus
{
    Draft = 0,
    Issued = 1,
    Rectified = 2
}
