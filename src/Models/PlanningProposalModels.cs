/*
 * Immutable records describing a planning proposal: its base revision, task patches, diagnostics,
 * coverage, status and review tokens, plus provenance for imported data.
 */
namespace Bribenia.Models;

public sealed record PlanningImportProvenance(
    string SourceProjectId,
    string ExportId,
    string SourceRevision,
    DateTime HorizonStart,
    DateTime HorizonEnd,
    DateTimeOffset PreparedAtUtc,
    string SourceFileName,
    IReadOnlyDictionary<string, string> ExplicitMappings,
    bool WasRebased)
{
    /// <summary>
    /// Init-only and outside the positional constructor, so it is set by an initializer or
    /// with-expression and absent from Deconstruct, but still part of record equality.
    /// </summary>
    public PlanningExternalCsvSourceOptions SourceOptions { get; init; }
}

/// <summary>
/// Review tokens and comparison diagnostics default to null when omitted.
/// </summary>
public sealed record PlanningProposal(
    string ProjectId,
    string ProposalId,
    string ScenarioGroup,
    string Label,
    PlanningProposalSourceKind SourceKind,
    string SourceFileHash,
    PlanningRevision BaseRevision,
    IReadOnlyList<PlanningTaskPatch> Patches,
    IReadOnlyList<PlanningPatchDiagnostic> Diagnostics,
    PlanningPatchCoverage Coverage,
    PlanningProposalStatus Status,
    PlanningReviewToken PendingReviewToken = null,
    PlanningReviewToken AppliedReviewToken = null,
    IReadOnlyList<PlanningScenarioDiagnostic> ComparisonDiagnostics = null)
{
    public PlanningImportProvenance Import { get; init; }

    public PlanningCalendarPatch CalendarPatch { get; init; }
}

/// <summary>
/// Two revisions are equal when project, contract version and hash string all match.
/// </summary>
public sealed record PlanningRevision(string ProjectId, int ContractVersion, string Sha256);
