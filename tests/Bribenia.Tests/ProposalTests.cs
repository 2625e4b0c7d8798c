/*
 * Runs an AI proposal through planning review against an in-memory session of two tasks. A
 * proposal row is resolved against a snapshot into patches keyed by stable id and compared with
 * the current plan as a second column. The result becomes a review token of base revision and
 * hashes. Applying goes through a journal backed by a store file. The journal refuses a session
 * whose plan moved since review and asks for reconciliation when the same proposal returns.
 */
using System.Collections.ObjectModel;
using Bribenia.Models;
using Bribenia.Services;
using Bribenia.ViewModels;
using Xunit;

namespace Bribenia.Tests;

public class ProposalTests
{
    private static readonly DateTime Mon = new(2025, 3, 3);

    /// <summary>The open plan the coordinator edits: A1 (5 days) then A2 (3 days).</summary>
    private sealed class Session : IPlanningEditSession
    {
        /// <summary>
        /// Holidays are off, so only weekends move dates: A1 runs 3–7 March and A2 runs 10–12
        /// March.
        /// </summary>
        public readonly WorkCalendar Calendar = new() { ProjectStart = Mon, DisableAutoHolidays = true };
        public ObservableCollection<PlanningEntry> Entries = new()
        {
            new() { RowId = 1, StableId = "t1", ItemCode = "A1", Duration = 5 },
            new() { RowId = 2, StableId = "t2", ItemCode = "A2", Duration = 3, Predecessors = "1" }
        };

        public Session() => Recalculate();
        public void Recalculate() => new PlanningService(Calendar).RecalculateDates(Entries);

        /// <summary>
        /// Takes a snapshot for project P with a cost of 1000 on task t2 and a horizon one year
        /// either side of the start. The 100 is the overhead the comparison spreads.
        /// </summary>
        public PlanningReviewSnapshot CaptureCurrent() => PlanningRevisionService.CaptureForHorizon("P", Entries, Calendar,
            new PlanningCashflowSnapshot(100, "CLP", new(0, 0), new(0, 0, 0, 0, 0, 0),
                [new PlanningBudgetCostSnapshot("i2", "t2", "c0.i1", "c0", 1000)], null),
            Mon.AddYears(-1), Mon.AddYears(1));
        public object CaptureUndo() => PlanningSimulationService.ClonePlanning(Entries);
        public void ApplyValidated(IReadOnlyList<PlanningTaskPatch> patches)
        {
            // Each patch goes to the writer together with a map from StableId to RowId, because
            // patch dependencies name stable ids.
            var rows = Entries.ToDictionary(e => e.StableId, e => e.RowId);
            foreach (var patch in patches) PlanningPatchWriter.ApplyFields(Entries.Single(e => e.StableId == patch.StableId), patch, rows);
            Recalculate();
        }
        /// <summary>
        /// Replaces the collection with the cloned list from CaptureUndo; CommitUndo has nothing to
        /// keep.
        /// </summary>
        public void RestoreUndo(object snapshot) => Entries = new((List<PlanningEntry>)snapshot);
        public void CommitUndo(object snapshot) { }
    }

    /// <summary>
    /// One accepted row gives the target item six days and a finish-to-start link with lag 1 after
    /// the item coded A1.
    /// </summary>
    private static AiProposal Proposal(string target) => new()
    {
        ProjectId = "P",
        Items = { new ProposedItem { Accepted = true, TargetItemCode = target, Planning = new() { Duration = 6, Predecessors = "A1FC+1" } } }
    };

    /// <summary>
    /// Resolves the proposal, wraps it as an alternative on the snapshot's computed revision and
    /// compares it. The token is then minted from the proposal column's hashes; column 0 is the
    /// current plan.
    /// </summary>
    private static (PlanningScenarioAlternative alternative, PlanningScenarioComparison comparison, PlanningReviewToken token) Review(Session session)
    {
        var snapshot = session.CaptureCurrent();
        var resolution = PlanningPatchResolver.ResolveLegacy(Proposal("A2"), snapshot,
            new Dictionary<int, PlanningLegacyBudgetImpact> { [0] = PlanningLegacyBudgetImpact.Unchanged });
        var alternative = new PlanningScenarioAlternative("P", "g", "p1", "Longer A2", resolution, PlanningRevisionService.Compute(snapshot));
        var comparison = PlanningScenarioComparisonService.Compare(snapshot, [alternative], CancellationToken.None);
        var column = comparison.Columns[1];
        return (alternative, comparison, new PlanningReviewToken(alternative.BaseRevision, "p1", column.AcceptedPatchHash!, column.PreviewHash!));
    }

    // An AI proposal row becomes a patch on the task's stable id; a target that is gone resolves to nothing.
    [Fact]
    public void ProposalResolvesToStablePatchesAndRefusesAGoneTarget()
    {
        var snapshot = new Session().CaptureCurrent();
        // Lowercase "a2" still finds A2.
        var resolved = PlanningPatchResolver.ResolveLegacy(Proposal("a2"), snapshot,
            new Dictionary<int, PlanningLegacyBudgetImpact> { [0] = PlanningLegacyBudgetImpact.Unchanged });
        Assert.Equal(PlanningPatchCoverage.Complete, resolved.Coverage);
        var patch = Assert.Single(resolved.Patches);
        // The duration arrives marked manual, and the A1 link becomes a dependency on t1.
        Assert.Equal(("t2", 6, true), (patch.StableId, patch.Duration.Value, patch.IsManualDuration.Value));
        Assert.Equal(new StableDependency("t1", PredecessorType.FC, 1), Assert.Single(patch.Predecessors.Value!));

        var gone = PlanningPatchResolver.ResolveLegacy(Proposal("A9"), snapshot);
        Assert.Equal((PlanningPatchCoverage.Invalid, 0), (gone.Coverage, gone.Patches.Count));
        Assert.Equal(PlanningPatchDiagnosticKind.MissingTarget, Assert.Single(gone.Diagnostics).Kind);
        var chapter = new BudgetChapter { Id = "c", Code = "1" };
        // Chapter c has no items, so deleting item i by code 1.1 under it is rejected.
        var plan = ProposalTargetGuard.Prepare([chapter], [new SyncChange { IsDelete = true, TargetItemId = "i", DeleteCode = "1.1", TargetOwnerChapterId = "c" }], false);
        Assert.Equal((true, "TargetNotFound"), (plan.Rejected, plan.ReasonCode));
    }

    // The proposal's column next to the current plan: finish shift, overhead and billing peak.
    [Fact]
    public void ScenarioComparisonShowsShiftOverheadAndPeak()
    {
        var (_, comparison, _) = Review(new Session());
        Assert.Equal(2, comparison.Columns.Count);
        var current = new PlanningScenarioColumnView(comparison.Columns[0]);
        var longer = comparison.Columns[1];
        Assert.Equal("0", current.DeltaText);
        // A1 ends Friday 7 March and lag 1 spends Monday 10. Six days from Tuesday 11 then end
        // Tuesday 18, four work days past the current 12 March.
        Assert.Equal((new DateTime(2025, 3, 18), 4), (longer.EndDate, longer.DeltaWorkDays));
        // 100 of overhead over the 3 work days of the costed task, times 4 more days.
        Assert.Equal(400.0 / 3, longer.DeltaGg!.Value, 6);
        // The 1000 of the only costed task falls in March, keyed by the month's first day.
        Assert.Equal((1000.0, new DateTime(2025, 3, 1)), (longer.PeakBillingAmount, longer.PeakBillingMonth));
        Assert.Equal("+4", new PlanningScenarioColumnView(longer).DeltaText);
    }

    // A reviewed proposal is applied through the journal, with a stale review refused and the same proposal applied twice.
    [Fact]
    public void ReviewedProposalIsAppliedOnceThroughTheJournal()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(folder, "proposals.json");
        var session = new Session();
        var (alternative, comparison, token) = Review(session);

        var stale = new Session();
        // Shortening A1 changes the plan that the revision was computed on.
        stale.Entries[0].Duration = 4;
        stale.Recalculate();
        var journal = new PlanningProposalJournal(new PlanningProposalStore(path), [alternative], comparison);
        var refused = PlanningImportApplyCoordinator.ApplyReviewed(token, alternative, stale, journal);
        Assert.Equal((PlanningApplyStatus.Rejected, "ReviewRevisionChanged", 4), (refused.Status, refused.Diagnostic, stale.Entries[0].Duration));
        // A refusal leaves the session and the store file untouched.
        Assert.False(File.Exists(path));

        var applied = PlanningImportApplyCoordinator.ApplyReviewed(token, alternative, session, journal);
        // A2 now lasts six days and ends 18 March, matching the comparison.
        Assert.Equal((PlanningApplyStatus.Applied, 6, new DateTime(2025, 3, 18)), (applied.Status, session.Entries[1].Duration, session.Entries[1].EndDate));
        // A new store on the same path reads back one proposal, so the journal wrote it.
        var stored = Assert.Single(new PlanningProposalStore(path).Proposals);
        Assert.Equal((PlanningProposalStatus.Applied, token), (stored.Status, stored.AppliedReviewToken));

        // Reusing the token on the already-updated session needs reconciliation rather than a
        // second apply.
        var twice = PlanningImportApplyCoordinator.ApplyReviewed(token, alternative, session, journal);
        Assert.Equal((PlanningApplyStatus.ReconciliationRequired, "UnreconciledIntent", false), (twice.Status, twice.Diagnostic, twice.Applied));
    }
}
