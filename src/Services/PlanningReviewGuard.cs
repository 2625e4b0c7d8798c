/*
 * Decides whether a human review token still holds for the current planning snapshot and one
 * scenario alternative, and returns a status with a diagnostic code. Checks run in a fixed order
 * and the first failure wins: review identity fields, then revision and project, then proposal id,
 * then the alternative's declared coverage, and then a fresh simulation's coverage, accepted patch
 * hash and preview hash. Only a run that passes every check returns Ready, with an empty
 * diagnostic.
 */
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// Pure owner of side-effect-free human review invalidation.
/// Callers must pass one coherent immutable revision and its side-effect-free
/// simulation result. This type performs no Revit, host, storage, or clock work.
/// </summary>
public static class PlanningReviewGuard
{
    public static PlanningReviewValidationResult Validate(
        PlanningReviewToken token,
        PlanningReviewSnapshot currentSnapshot,
        PlanningScenarioAlternative alternative)
    {
        ArgumentNullException.ThrowIfNull(token);
        ArgumentNullException.ThrowIfNull(currentSnapshot);
        ArgumentNullException.ThrowIfNull(alternative);

        if (token.BaseRevision == null || string.IsNullOrWhiteSpace(token.ProposalId) ||
            string.IsNullOrWhiteSpace(token.AcceptedPatchHash) || string.IsNullOrWhiteSpace(token.PreviewHash))
        {
            return Result(PlanningReviewStatus.Invalid, "MissingReviewIdentity");
        }

        // The revision is recomputed from the snapshot, and both the token and the alternative
        // must equal it, so any change after review yields Stale before payloads are compared.
        var currentRevision = PlanningRevisionService.Compute(currentSnapshot);
        if (token.BaseRevision != currentRevision || alternative.BaseRevision != currentRevision ||
            !StringComparer.Ordinal.Equals(alternative.ProjectId, currentSnapshot.ProjectId))
        {
            return Result(PlanningReviewStatus.Stale, "ReviewRevisionChanged");
        }
        if (!StringComparer.Ordinal.Equals(token.ProposalId, alternative.ProposalId))
            return Result(PlanningReviewStatus.ChangedPayload, "ProposalIdentityChanged");

        // Partial coverage maps to Incomplete; any value other than Partial or Complete maps to
        // Invalid.
        if (alternative.Resolution.Coverage == PlanningPatchCoverage.Partial)
            return Result(PlanningReviewStatus.Incomplete, "IncompletePatchCoverage");
        if (alternative.Resolution.Coverage != PlanningPatchCoverage.Complete)
            return Result(PlanningReviewStatus.Invalid, "InvalidPatchCoverage");

        // The simulation is rerun here with no cancellation, and Columns[1] is taken as the result
        // for the single alternative passed in.
        var comparison = PlanningScenarioComparisonService.Compare(currentSnapshot, new[] { alternative }, CancellationToken.None);
        var simulated = comparison.Columns[1];
        if (simulated.Coverage == PlanningPatchCoverage.Invalid || simulated.PreviewHash == null)
            return Result(PlanningReviewStatus.Invalid, "InvalidScenarioSimulation");
        // Invalid coverage and a null preview hash have already returned Invalid, so any remaining
        // coverage other than Complete maps to Incomplete.
        if (simulated.Coverage != PlanningPatchCoverage.Complete)
            return Result(PlanningReviewStatus.Incomplete, "IncompleteScenarioSimulation");
        if (!StringComparer.Ordinal.Equals(token.AcceptedPatchHash, simulated.AcceptedPatchHash))
            return Result(PlanningReviewStatus.ChangedPayload, "AcceptedPatchChanged");
        // Reproduce the same immutable preview the reviewer saw. PatchHash alone cannot
        // prove that a repeated replacement of the same cell preserves visible order.
        if (!StringComparer.Ordinal.Equals(token.PreviewHash, simulated.PreviewHash))
            return Result(PlanningReviewStatus.Invalid, "ReviewedPreviewChanged");

        return Result(PlanningReviewStatus.Ready, string.Empty);
    }

    private static PlanningReviewValidationResult Result(
        PlanningReviewStatus status, string diagnostic)
        => new(status, diagnostic);
}
