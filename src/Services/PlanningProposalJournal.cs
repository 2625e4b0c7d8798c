/*
 * Records durable apply intent for one reviewed batch of planning scenario alternatives in a
 * shared proposal store. The constructor checks that the alternatives, the optional source
 * proposals and the final comparison agree on project, group, base revision and proposal
 * identities. It then freezes the reviewed proposals and one review token per proposal, with a
 * null token for any column whose coverage is not Complete. Callers run PreparePending, which
 * writes the batch and tags the selected proposal with the token, then either Complete (Applied)
 * or CancelPending (token cleared). Each store read-modify-save runs under a lock on the store
 * object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Bribenia.Models;

namespace Bribenia.Services;

public sealed class PlanningProposalJournal : IPlanningApplyJournal
{
    private readonly PlanningProposalStore _store;
    /// <summary>
    /// Reviewed proposals in alternative order, carrying the comparison column's coverage, merged
    /// patch diagnostics and a copy of the column diagnostics.
    /// </summary>
    private readonly IReadOnlyList<PlanningProposal> _reviewed;
    /// <summary>
    /// Captured sources keyed by ordinal proposal id; RequireReviewed rebuilds an alternative
    /// against its entry and compares the two as JSON.
    /// </summary>
    private readonly IReadOnlyDictionary<string, PlanningProposal> _sources;
    /// <summary>
    /// A null value marks a proposal whose column was not Complete, so RequireReviewed rejects
    /// every token for that proposal.
    /// </summary>
    private readonly IReadOnlyDictionary<string, PlanningReviewToken?> _tokens;

    /// <summary>
    /// Carries source kind, file hash and import from stored proposals, which CaptureSources
    /// requires to match the alternatives exactly.
    /// </summary>
    public PlanningProposalJournal(
        PlanningProposalStore store,
        IReadOnlyList<PlanningScenarioAlternative> alternatives,
        PlanningScenarioComparison comparison,
        IReadOnlyList<PlanningProposal> sourceProposals)
        : this(store, alternatives, comparison, sourceProposals, hasExplicitSources: true)
    {
    }

    /// <summary>
    /// Without sources, each proposal is built from its alternative alone, with source kind
    /// AiScenario and no file hash or import.
    /// </summary>
    public PlanningProposalJournal(
        PlanningProposalStore store,
        IReadOnlyList<PlanningScenarioAlternative> alternatives,
        PlanningScenarioComparison comparison)
        : this(store, alternatives, comparison, sourceProposals: null, hasExplicitSources: false)
    {
    }

    private PlanningProposalJournal(
        PlanningProposalStore store,
        IReadOnlyList<PlanningScenarioAlternative> alternatives,
        PlanningScenarioComparison comparison,
        IReadOnlyList<PlanningProposal>? sourceProposals,
        bool hasExplicitSources)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(alternatives);
        ArgumentNullException.ThrowIfNull(comparison);
        // An empty batch is rejected here because the checks below read sources[0].
        if (alternatives.Count == 0) throw Invalid("A reviewed scenario batch is required.");
        _store = store;
        _ = store.Proposals;
        var sources = CaptureSources(alternatives, sourceProposals, hasExplicitSources);

        var first = sources[0];
        // Every proposal must share the first one's project, group and base revision, and proposal
        // ids must be distinct under ordinal comparison.
        if (sources.Any(p => p.ProjectId != first.ProjectId || p.ScenarioGroup != first.ScenarioGroup
            || p.BaseRevision != first.BaseRevision)
            || sources.Select(p => p.ProposalId).Distinct(StringComparer.Ordinal).Count() != sources.Length)
        {
            throw Invalid("The reviewed batch must have one project, group, revision and unique proposal identities.");
        }

        // The comparison needs one current column without a proposal id plus one non-current
        // column per source, each with a distinct id. For example, three sources require four
        // columns: one current and three mutable.
        var mutable = comparison.Columns.Where(column => !column.IsCurrent).ToArray();
        if (comparison.ProjectId != first.ProjectId || comparison.ScenarioGroup != first.ScenarioGroup
            || comparison.BaseRevision != first.BaseRevision || comparison.Columns.Count != sources.Length + 1
            || comparison.Columns.Count(column => column.IsCurrent && column.ProposalId is null) != 1
            || comparison.Columns.Any(column => column.BaseRevision != first.BaseRevision
                || !Enum.IsDefined(column.Coverage)) || mutable.Length != sources.Length
            || mutable.Any(column => column.ProposalId is null)
            || mutable.Select(column => column.ProposalId!).Distinct(StringComparer.Ordinal).Count() != mutable.Length)
        {
            throw Invalid("The final comparison must match the reviewed project, group, revision and column identities.");
        }

        var columns = mutable.ToDictionary(column => column.ProposalId!, StringComparer.Ordinal);
        var reviewed = new List<PlanningProposal>();
        var tokens = new Dictionary<string, PlanningReviewToken?>(StringComparer.Ordinal);
        foreach (var source in sources)
        {
            // A column whose coverage value is below the source's is rejected, so a column's
            // coverage can only equal or exceed it.
            if (!columns.TryGetValue(source.ProposalId, out var column) || column.Label != source.Label
                || column.Coverage < source.Coverage)
            {
                throw Invalid("A comparison column is missing, relabelled or promotes unresolved coverage.");
            }

            // The hashes of a Complete column become the review token built below, so they cannot
            // be missing.
            if (column.Coverage == PlanningPatchCoverage.Complete)
            {
                if (column.AcceptedPatchHash is null || column.PreviewHash is null)
                {
                    throw Invalid("A complete comparison column requires its reviewed hashes.");
                }
            }

            // Comparison diagnostics that carry a PatchKind are turned into patch diagnostics and
            // merged with the source's, and Distinct drops duplicates. The full comparison
            // diagnostics are kept separately for the payload checks.
            var proposal = source with
            {
                Coverage = column.Coverage,
                Diagnostics = Array.AsReadOnly(source.Diagnostics.Concat(
                        column.Diagnostics.Where(diagnostic => diagnostic.PatchKind is not null)
                            .Select(diagnostic => new PlanningPatchDiagnostic(
                                diagnostic.PatchKind!.Value, diagnostic.StableId, diagnostic.ItemIndex,
                                diagnostic.Detail)))
                    .Distinct()
                    .ToArray()),
                ComparisonDiagnostics = Array.AsReadOnly(column.Diagnostics
                    .Select(diagnostic => diagnostic with { })
                    .ToArray())
            };
            reviewed.Add(proposal);
            tokens.Add(source.ProposalId, column.Coverage == PlanningPatchCoverage.Complete
                ? new PlanningReviewToken(source.BaseRevision with { }, source.ProposalId,
                    column.AcceptedPatchHash!, column.PreviewHash!)
                : null);
        }
        _sources = sources.ToDictionary(source => source.ProposalId, StringComparer.Ordinal);
        _reviewed = reviewed.ToArray();
        _tokens = tokens;
    }

    /// <summary>
    /// Returns false when no record matches the ordinal project and proposal ids. Returns true when
    /// a matching record holds a pending token or has left Pending status. A write-blocked store
    /// throws instead of answering.
    /// </summary>
    public bool HasUnreconciledIntent(string projectId, string proposalId)
    {
        lock (_store)
        {
            if (_store.WriteBlocked)
                throw Invalid("The journal store must be loaded and writable.");
            var record = _store.Proposals.FirstOrDefault(p => p.ProjectId == projectId && p.ProposalId == proposalId);
            return record is not null && (record.PendingReviewToken is not null || record.Status != PlanningProposalStatus.Pending);
        }
    }

    /// <summary>
    /// Upserts every reviewed proposal, not only the selected one, and then sets the token on the
    /// selected record. All of this goes out in one Save, so a throw partway through leaves the
    /// store unchanged.
    /// </summary>
    public void PreparePending(PlanningReviewToken token, PlanningScenarioAlternative alternative)
    {
        lock (_store)
        {
            var selected = RequireReviewed(token, alternative);
            var records = _store.Proposals.ToList();
            foreach (var reviewed in _reviewed)
            {
                var index = records.FindIndex(p => SameIdentity(p, reviewed));
                if (index < 0)
                {
                    records.Add(reviewed);
                }
                else
                {
                    var stored = records[index];
                    if (stored.Status != PlanningProposalStatus.Pending
                        || stored.ScenarioGroup != reviewed.ScenarioGroup
                        || !SameSource(stored, reviewed))
                    {
                        // Only Pending records with the same group and source can be overwritten
                        // by this review.
                        throw Invalid("A terminal proposal or a different source/group cannot be replaced by this review.");
                    }
                    if (stored.PendingReviewToken is not null)
                    {
                        // A record with an outstanding token is left as it is, token included.
                        // This holds only when it is a sibling whose payload still equals the
                        // reviewed one; preparing the selected proposal again, or changing a
                        // sibling's payload, throws.
                        if (SameIdentity(stored, selected) || !SamePayload(stored, reviewed))
                            throw Invalid("The proposal has an unreconciled application intent.");
                    }
                    else
                    {
                        // Keeps stored ScheduleCalculationFailed diagnostics, the kind
                        // CancelPending appends, so a cancellation note survives a later prepare.
                        records[index] = reviewed with
                        {
                            Diagnostics = Array.AsReadOnly(reviewed.Diagnostics.Concat(stored.Diagnostics.Where(diagnostic =>
                                    diagnostic.Kind == PlanningPatchDiagnosticKind.ScheduleCalculationFailed))
                                .Distinct().ToArray())
                        };
                    }
                }
            }

            // The loop above made sure the selected identity is present, so this index is never
            // negative.
            var selectedIndex = records.FindIndex(p => SameIdentity(p, selected));
            records[selectedIndex] = records[selectedIndex] with { PendingReviewToken = token };
            _store.Save(records);
        }
    }

    /// <summary>
    /// Requires both the reviewed pairing from RequireReviewed and the exact outstanding token in
    /// the store before marking the record Applied.
    /// </summary>
    public void Complete(PlanningReviewToken token, PlanningScenarioAlternative alternative)
    {
        lock (_store)
        {
            var selected = RequireReviewed(token, alternative);
            var records = _store.Proposals.ToList();
            var index = RequirePending(records, token);
            var pending = records[index];
            // The comparison uses the reviewed copy, so a stored record whose payload changed
            // after PreparePending cannot be completed.
            if (!SamePayload(pending, selected))
                throw Invalid("The durable intent payload no longer matches the reviewed alternative.");

            records[index] = pending with
            {
                Status = PlanningProposalStatus.Applied,
                PendingReviewToken = null,
                AppliedReviewToken = token
            };
            // Supersede only pending alternatives that still carry the exact reviewed final patch and
            // basis. Similar proposals with different patches remain reviewable.
            for (var i = 0; i < records.Count; i++)
            {
                var sibling = records[i];
                // A sibling that holds its own pending token survives, and so does one whose
                // payload no longer equals any proposal in this batch.
                if (i != index && sibling.ProjectId == pending.ProjectId
                    && sibling.ScenarioGroup == pending.ScenarioGroup
                    && sibling.Status == PlanningProposalStatus.Pending
                    && sibling.PendingReviewToken is null
                    && _reviewed.Any(reviewedSibling => SamePayload(sibling, reviewedSibling)))
                {
                    records[i] = sibling with { Status = PlanningProposalStatus.Discarded };
                }
            }
            _store.Save(records);
        }
    }

    /// <summary>
    /// Does not call RequireReviewed, so any journal on the same store can cancel a matching
    /// outstanding token. The record stays Pending and can be prepared again.
    /// </summary>
    public void CancelPending(PlanningReviewToken token, string diagnostic)
    {
        ArgumentNullException.ThrowIfNull(token);
        lock (_store)
        {
            var records = _store.Proposals.ToList();
            var index = RequirePending(records, token);
            var pending = records[index];
            // Adds a ScheduleCalculationFailed diagnostic with an empty stable id and item index
            // -1; a null diagnostic text becomes "Cancelled".
            records[index] = pending with
            {
                PendingReviewToken = null,
                Diagnostics = Array.AsReadOnly(pending.Diagnostics.Append(new PlanningPatchDiagnostic(
                    PlanningPatchDiagnosticKind.ScheduleCalculationFailed, "", -1, diagnostic ?? "Cancelled")).ToArray())
            };
            _store.Save(records);
        }
    }

    /// <summary>
    /// Rebuilds the alternative together with its captured source and compares the JSON to that
    /// source, so an alternative changed after construction is rejected. The token must also equal
    /// the one stored for that proposal.
    /// </summary>
    private PlanningProposal RequireReviewed(PlanningReviewToken token, PlanningScenarioAlternative alternative)
    {
        ArgumentNullException.ThrowIfNull(token);
        ArgumentNullException.ThrowIfNull(alternative);
        if (!_sources.TryGetValue(alternative.ProposalId, out var source))
            throw Invalid("The alternative must belong to the exact constructor review batch.");
        var proposal = ToProposal(alternative, source);
        var selected = _reviewed.FirstOrDefault(p => SameIdentity(p, proposal));
        if (selected is null
            || JsonSerializer.Serialize(source) != JsonSerializer.Serialize(proposal)
            || !_tokens.TryGetValue(proposal.ProposalId, out var reviewToken)
            || reviewToken is null || token != reviewToken)
        {
            throw Invalid("The token and alternative must belong to the exact constructor review batch.");
        }
        return selected;
    }

    private static int RequirePending(List<PlanningProposal> records, PlanningReviewToken token)
    {
        // Finds the record by the token's base revision project id and its proposal id; the record
        // must still be Pending and hold this very token.
        var index = records.FindIndex(p => p.ProjectId == token.BaseRevision?.ProjectId
            && p.ProposalId == token.ProposalId);
        if (index < 0 || records[index].Status != PlanningProposalStatus.Pending
            || records[index].PendingReviewToken != token)
        {
            throw Invalid("Only the exact outstanding review intent can be completed or cancelled.");
        }
        return index;
    }

    private static bool SameIdentity(PlanningProposal a, PlanningProposal b) =>
        a.ProjectId == b.ProjectId && a.ProposalId == b.ProposalId;

    /// <summary>
    /// The patch Diagnostics list is not compared, so records that differ only there, for example
    /// after a cancellation note, still count as the same payload.
    /// </summary>
    private static bool SamePayload(PlanningProposal a, PlanningProposal b) =>
        SameIdentity(a, b) && a.BaseRevision == b.BaseRevision && a.ScenarioGroup == b.ScenarioGroup
        && SameSource(a, b) && a.Label == b.Label && a.Coverage == b.Coverage
        && JsonSerializer.Serialize(a.Patches) == JsonSerializer.Serialize(b.Patches)
        && SameCalendar(a.CalendarPatch, b.CalendarPatch)
        && JsonSerializer.Serialize(a.ComparisonDiagnostics) == JsonSerializer.Serialize(b.ComparisonDiagnostics);

    /// <summary>
    /// Two nulls match, one null does not, and two patches match when their ComputeHash values are
    /// equal.
    /// </summary>
    private static bool SameCalendar(PlanningCalendarPatch? a, PlanningCalendarPatch? b) =>
        a is null && b is null || a is not null && b is not null && PlanningCalendarPatchService.ComputeHash(a) == PlanningCalendarPatchService.ComputeHash(b);

    /// <summary>
    /// Import values are compared through their JSON serialization.
    /// </summary>
    private static bool SameSource(PlanningProposal a, PlanningProposal b) =>
        a.SourceKind == b.SourceKind && a.SourceFileHash == b.SourceFileHash
        && JsonSerializer.Serialize(a.Import) == JsonSerializer.Serialize(b.Import);

    private static PlanningProposal[] CaptureSources(
        IReadOnlyList<PlanningScenarioAlternative> alternatives,
        IReadOnlyList<PlanningProposal>? sources,
        bool hasExplicitSources)
    {
        if (!hasExplicitSources)
            return alternatives.Select(alternative => ToProposal(alternative)).ToArray();

        ArgumentNullException.ThrowIfNull(sources);
        // Rejects a count mismatch, null entries, blank ids and duplicate ids before indexing by
        // id.
        if (sources.Count != alternatives.Count || sources.Any(source => source is null
            || string.IsNullOrWhiteSpace(source.ProposalId))
            || sources.Select(source => source.ProposalId).Distinct(StringComparer.Ordinal).Count() != sources.Count)
        {
            throw Invalid("The source proposals must match the reviewed alternative identities exactly.");
        }

        var byId = sources.ToDictionary(source => source.ProposalId, StringComparer.Ordinal);
        return alternatives.Select(alternative =>
        {
            // Each source must be a Pending record with no applied token, and its identity,
            // revision, label, coverage, patches, calendar and diagnostics must match the
            // alternative's resolution. Patches and diagnostics are compared as JSON.
            if (!byId.TryGetValue(alternative.ProposalId, out var source)
                || source.ProjectId != alternative.ProjectId
                || source.ScenarioGroup != alternative.ScenarioGroup
                || source.BaseRevision != alternative.BaseRevision
                || source.Label != alternative.Label
                || source.Coverage != alternative.Resolution.Coverage
                || source.Status != PlanningProposalStatus.Pending
                || source.AppliedReviewToken is not null
                || JsonSerializer.Serialize(source.Patches) != JsonSerializer.Serialize(alternative.Resolution.Patches)
                || !SameCalendar(source.CalendarPatch, alternative.Resolution.CalendarPatch)
                || JsonSerializer.Serialize(source.Diagnostics) != JsonSerializer.Serialize(alternative.Resolution.Diagnostics))
            {
                throw Invalid("Source values must be the exact pending identity, revision and patches that were reviewed.");
            }
            PlanningProposalStore.ValidateImport(source, true);
            // The result is rebuilt from the alternative, so only source kind, file hash and
            // import come from the stored record. Its status is set to Pending.
            return ToProposal(alternative, source);
        }).ToArray();
    }

    /// <summary>
    /// Builds a Pending proposal from the alternative. The base revision, patches, predecessor
    /// lists and diagnostics are copied with record copies, and the calendar and import are copied
    /// through the store's clone helpers.
    /// </summary>
    private static PlanningProposal ToProposal(PlanningScenarioAlternative alternative,
        PlanningProposal? source = null)
    {
        ArgumentNullException.ThrowIfNull(alternative);
        return new PlanningProposal(alternative.ProjectId, alternative.ProposalId,
            alternative.ScenarioGroup, alternative.Label,
            source?.SourceKind ?? PlanningProposalSourceKind.AiScenario, source?.SourceFileHash,
            alternative.BaseRevision with { },
            Array.AsReadOnly(alternative.Resolution.Patches
                .Select(p => p with { Predecessors = new FieldChange<IReadOnlyList<StableDependency>>(
                    p.Predecessors.IsSpecified,
                    p.Predecessors.Value is null
                        ? null
                        : Array.AsReadOnly(p.Predecessors.Value.Select(d => d with { }).ToArray())) })
                .ToArray()),
            Array.AsReadOnly(alternative.Resolution.Diagnostics.Select(d => d with { }).ToArray()),
            alternative.Resolution.Coverage, PlanningProposalStatus.Pending)
        {
            Import = PlanningProposalStore.CloneImport(source?.Import),
            CalendarPatch = PlanningProposalStore.CloneCalendar(alternative.Resolution.CalendarPatch)
        };
    }

    /// <summary>
    /// Every validation failure in this class surfaces as a store exception with the InvalidData
    /// failure kind.
    /// </summary>
    private static PlanningProposalStoreException Invalid(string message) => new(
        PlanningProposalStoreFailure.InvalidData, message, null);
}
