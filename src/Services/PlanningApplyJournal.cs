/*
 * Declares why an import cannot be prepared and the possible results of applying a planning
 * alternative. It also declares the journal contract that records an apply intent.
 */
using System.Text.Json;
using Bribenia.Models;

namespace Bribenia.Services;

public enum PlanningImportPreparationFailure
{
    InvalidPreview,
    Stale,
    AlreadyApplied,
    ArchiveCorrupt,
    UnreconciledIntent
}

public enum PlanningApplyStatus
{
    Applied,
    Rejected,
    Failed,
    ReconciliationRequired,
    AppliedNeedsReconciliation
}

/// <summary>
/// PreparePending and Complete take the review token and the alternative; CancelPending takes the
/// token and a diagnostic string.
/// </summary>
public interface IPlanningApplyJournal
{
    bool HasUnreconciledIntent(string projectId, string proposalId);
    void PreparePending(PlanningReviewToken token, PlanningScenarioAlternative alternative);
    void Complete(PlanningReviewToken token, PlanningScenarioAlternative alternative);
    void CancelPending(PlanningReviewToken token, string diagnostic);
}
