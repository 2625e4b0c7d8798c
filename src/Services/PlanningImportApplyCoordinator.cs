/*
 * Applies a reviewed planning alternative to an edit session, with a journal that tracks the
 * attempt. It first checks for a leftover intent, then validates the review token against a fresh
 * session snapshot and takes an undo snapshot. Next it records a pending intent, validates again,
 * applies the patches and commits the undo, and finally completes the journal. Each step maps
 * failure to a status; once the intent is pending, exits that leave the session unchanged cancel
 * it, and exits that leave journal or session state open return ReconciliationRequired.
 */
using System.Collections.Generic;

namespace Bribenia.Services;

public interface IPlanningEditSession
{
    Bribenia.Models.PlanningReviewSnapshot CaptureCurrent();
    object CaptureUndo();
    void ApplyValidated(IReadOnlyList<Bribenia.Models.PlanningTaskPatch> patches);
    void RestoreUndo(object snapshot);
    void CommitUndo(object snapshot);

    /// <summary>
    /// Sessions that implement only the task-patch overload throw NotSupportedException for any
    /// non-null calendar patch; the coordinator catches this as ApplicationFailed and rolls back.
    /// </summary>
    void ApplyValidated(
        IReadOnlyList<Bribenia.Models.PlanningTaskPatch> patches,
        Bribenia.Models.PlanningCalendarPatch calendarPatch)
    {
        if (calendarPatch is not null)
            throw new System.NotSupportedException("This planning session does not support calendar changes.");
        ApplyValidated(patches);
    }
}

/// <summary>
/// Applied is true only for the Applied and AppliedNeedsReconciliation outcomes.
/// </summary>
public sealed record PlanningApplyResult(
    PlanningApplyStatus Status,
    string Diagnostic,
    bool Applied);

public static class PlanningImportApplyCoordinator
{
    public static PlanningApplyResult ApplyReviewed(
        Bribenia.Models.PlanningReviewToken token,
        Bribenia.Models.PlanningScenarioAlternative alternative,
        IPlanningEditSession session,
        IPlanningApplyJournal journal)
    {
        System.ArgumentNullException.ThrowIfNull(token);
        System.ArgumentNullException.ThrowIfNull(alternative);
        System.ArgumentNullException.ThrowIfNull(session);
        System.ArgumentNullException.ThrowIfNull(journal);

        try
        {
            // A leftover intent for the same project and proposal blocks a new apply; a check that
            // throws is treated the same way.
            if (journal.HasUnreconciledIntent(alternative.ProjectId, alternative.ProposalId))
                return Result(PlanningApplyStatus.ReconciliationRequired, "UnreconciledIntent");
        }
        catch (System.Exception error)
        {
            return Result(PlanningApplyStatus.ReconciliationRequired,
                Failure("IntentCheckFailed", error));
        }

        object undoSnapshot;
        try
        {
            // This first validation runs before the journal is touched, so a stale review is
            // rejected without writing anything.
            var firstValidation = PlanningReviewGuard.Validate(
                token, session.CaptureCurrent(), alternative);
            if (firstValidation.Status != Bribenia.Models.PlanningReviewStatus.Ready)
                return Result(PlanningApplyStatus.Rejected, firstValidation.Diagnostic);

            // A null undo snapshot stops the attempt before any pending intent is recorded.
            undoSnapshot = session.CaptureUndo();
            if (undoSnapshot is null)
                return Result(PlanningApplyStatus.Failed, "MissingUndoSnapshot");
        }
        catch (System.Exception error)
        {
            return Result(PlanningApplyStatus.Failed,
                Failure("ReviewPreparationFailed", error));
        }

        try
        {
            // From here on, any exit that leaves the session unchanged goes through
            // CancelUnapplied to clear this pending entry.
            journal.PreparePending(token, alternative);
        }
        catch (System.Exception error)
        {
            return Result(PlanningApplyStatus.ReconciliationRequired,
                Failure("PreparePendingFailed", error));
        }

        Bribenia.Models.PlanningReviewValidationResult finalValidation;
        try
        {
            // Validates again after the pending write, so changes to the session made since the
            // first check are still caught.
            finalValidation = PlanningReviewGuard.Validate(
                token, session.CaptureCurrent(), alternative);
        }
        catch (System.Exception error)
        {
            return CancelUnapplied(journal, token, PlanningApplyStatus.Failed,
                Failure("FinalReviewFailed", error));
        }

        if (finalValidation.Status != Bribenia.Models.PlanningReviewStatus.Ready)
            return CancelUnapplied(journal, token, PlanningApplyStatus.Rejected,
                finalValidation.Diagnostic);

        try
        {
            // Undo is committed only after both kinds of patch apply. If RestoreUndo also throws,
            // the pending entry is kept and both diagnostics are joined with ';'.
            session.ApplyValidated(
                alternative.Resolution.Patches,
                alternative.Resolution.CalendarPatch);
            session.CommitUndo(undoSnapshot);
        }
        catch (System.Exception error)
        {
            var applyFailure = Failure("ApplicationFailed", error);
            try { session.RestoreUndo(undoSnapshot); }
            catch (System.Exception rollbackError)
            {
                return Result(PlanningApplyStatus.ReconciliationRequired,
                    applyFailure + ";" + Failure("RollbackFailed", rollbackError));
            }
            return CancelUnapplied(journal, token, PlanningApplyStatus.Failed, applyFailure);
        }

        try
        {
            // The session already holds the changes here, so a Complete failure still reports
            // applied as true.
            journal.Complete(token, alternative);
        }
        catch (System.Exception error)
        {
            return Result(PlanningApplyStatus.AppliedNeedsReconciliation,
                Failure("CompleteFailed", error), applied: true);
        }

        return Result(PlanningApplyStatus.Applied, "", applied: true);
    }

    /// <summary>
    /// If cancelling throws, the status becomes ReconciliationRequired, e.g. "FinalReviewFailed:
    /// a;CancelPendingFailed: b".
    /// </summary>
    private static PlanningApplyResult CancelUnapplied(
        IPlanningApplyJournal journal,
        Bribenia.Models.PlanningReviewToken token,
        PlanningApplyStatus status,
        string diagnostic)
    {
        try
        {
            journal.CancelPending(token, diagnostic);
            return Result(status, diagnostic);
        }
        catch (System.Exception error)
        {
            return Result(PlanningApplyStatus.ReconciliationRequired,
                diagnostic + ";" + Failure("CancelPendingFailed", error));
        }
    }

    /// <summary>
    /// For example, code "CompleteFailed" with message "timeout" gives "CompleteFailed: timeout".
    /// </summary>
    private static string Failure(string code, System.Exception error) =>
        code + ": " + error.Message;

    private static PlanningApplyResult Result(
        PlanningApplyStatus status,
        string diagnostic,
        bool applied = false) =>
        new(status, diagnostic, applied);
}

/// <summary>
/// Carries a preparation failure value, exposed as Failure, alongside the exception.
/// </summary>
public sealed class PlanningImportPreparationException : System.Exception
{
    public PlanningImportPreparationFailure Failure { get; }
}

public sealed record PlanningImportSourceRow(
    string StableId,
    string Name,
    string DisplayCode);
