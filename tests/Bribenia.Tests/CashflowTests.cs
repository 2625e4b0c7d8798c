/*
 * Checks the money side of the plan: the monthly cash flow and its what-if delta, payment
 * statements split into accumulated, previous and period amounts, scope summaries and
 * distributions, and progress curves. Every test starts from the same two-item budget from Budget,
 * the calendar from Cal and statements from Edp, so each expected figure traces back to A's 1000
 * of direct cost over 10 work days and B's unplanned 200.
 */
using System.Collections.ObjectModel;
using Bribenia.Models;
using Bribenia.Services;
using Xunit;

namespace Bribenia.Tests;

public class CashflowTests
{
    /// <summary>
    /// Mar24 to Apr4 spans two five-day weeks, 10 work days, with 6 in the first month and 4 in the
    /// second.
    /// </summary>
    private static readonly DateTime Mar24 = new(2025, 3, 24), Apr4 = new(2025, 4, 4);
    /// <summary>
    /// Automatic holidays are off so that the work-day counts above hold exactly.
    /// </summary>
    private static WorkCalendar Cal() => new() { ProjectStart = Mar24, DisableAutoHolidays = true };

    /// <summary>A: 10 x (material 60 + labour 40), planned over 10 work days; B: 2 x 100 by hand, not planned.</summary>
    private static (BudgetChapter chapter, BudgetItem a) Budget()
    {
        // A costs 10 × (60 + 40) = 1000 and B costs 2 × 100 = 200, so the budget totals 1200.
        var a = new BudgetItem { Code = "A", Quantity = 10 };
        a.Resources.Add(new BudgetResource { Name = "Hormigón", ResourceType = ResourceType.Material, Quantity = 1, UnitPrice = 60 });
        a.Resources.Add(new BudgetResource { Name = "Jornal", ResourceType = ResourceType.Labor, Quantity = 1, UnitPrice = 40 });
        // The recorded 50 % is what gives the scope summary's 500 of covered amount.
        a.PlanningData = new PlanningEntry { RowId = 1, StableId = a.Id, ItemCode = "A", Duration = 10,
            StartDate = Mar24, EndDate = Apr4, ProgressPercent = 50, BudgetReference = a };
        var chapter = new BudgetChapter { Name = "Obra gruesa" };
        chapter.Items.Add(a);
        chapter.Items.Add(new BudgetItem { Code = "B", Quantity = 2, UnitCost = 100 });
        return (chapter, a);
    }

    /// <summary>
    /// Each statement freezes 600 of material and 400 of labour on A's line, so 1000 is its direct
    /// cost at 100 %, scaled by the accumulated percent, with 10 %, 5 % and 19 % frozen.
    /// </summary>
    private static PaymentState Edp(int number, DateTime date, double percent, string id, bool issued = true) => new()
    {
        Number = number, Date = date, IsIssued = issued, AmountsFrozen = true, CoefficientsFrozen = true,
        FrozenOverheadPercent = 10, FrozenProfitPercent = 5, FrozenTaxPercent = 19,
        Lines = { new PaymentStateLine { ItemCode = "A", StableId = id, AccumulatedPercent = percent, FrozenMaterial = 600, FrozenLabor = 400 } }
    };

    // The monthly cashflow and a statement's accumulated, previous and period amounts.
    [Fact]
    public void CashflowSpreadsByWorkDaysAndStatementsSplitIntoPeriods()
    {
        var (chapter, a) = Budget();
        var table = CashflowService.Build(new[] { chapter }, Cal(), new CashflowParams { AnticipoPct = 10, RetencionPct = 5 },
            new CashflowFinance(10, 5, 190, 0, 0, 19));
        // A's 1000 is spread by work days: 6/10 gives 600 in the first month and 4/10 gives 400 in
        // the second; B is unplanned and does not appear.
        Assert.Equal(new[] { new DateTime(2025, 3, 1), new DateTime(2025, 4, 1) }, table.Months);
        Assert.Equal(new[] { 600.0, 400.0 }, table.CostoDirecto);
        // 600 + 10 % overhead + 5 % profit + the IVA share of 600 in 1200 of direct cost.
        Assert.Equal(785, table.Total[0], 6);
        // The amount to invoice keeps 1 − 0.10 advance − 0.05 retention = 0.85 of the month.
        Assert.Equal(785 * 0.85, table.TotalFacturar[0], 6);
        // The grand total covers the whole 1200, B included: 1200 + 120 + 60 + 190 = 1570, and the
        // first month's 785 is its 600/1200 half.
        Assert.Equal(1570, table.TotalGeneral, 6);
        // The chapter's unscheduled 200 is B, which is also the only code listed as unscheduled.
        Assert.Equal(("Obra gruesa", 200.0), (table.Chapters[0].Name, table.Chapters[0].SinProgramar));
        Assert.Equal(new[] { "B" }, table.CodigosSinProgramar);

        var input = new CashflowCostInput(a.Id, "A", "c0", 1000, Mar24, Apr4);
        Assert.Equal(10, CashflowService.CountPlanWorkDays(new[] { input }, Cal()));
        var none = new CashflowFinance(0, 0, 0, 0, 0, 0);
        // Moving the end out a week spreads the same 1000 over 15 work days: 6/15 gives 400 in the
        // first month and 9/15 gives 600 in the second.
        var later = CashflowService.Build(new[] { input with { EndDate = new DateTime(2025, 4, 11) } }, Cal(), new CashflowParams(), none);
        // The base peak is 600 in the first month and the simulated peak is 600 in the second, so
        // the peak changes month while keeping its amount.
        var delta = CashflowService.ComputeDelta(CashflowService.Build(new[] { input }, Cal(), new CashflowParams(), none), later, 120, 5, 10)!;
        Assert.Equal((12.0, 60.0, true), (delta.GGDiario, delta.DeltaGGEstimado, delta.PeakCambia));
        Assert.Equal((new DateTime(2025, 4, 1), 600.0), (delta.PeakSimuladoMes, delta.PeakSimuladoMonto));

        PaymentState first = Edp(1, new DateTime(2025, 3, 31), 40, a.Id), second = Edp(2, new DateTime(2025, 4, 30), 100, a.Id);
        // The list is passed out of order, and the statement before number 2 is still found.
        var previous = PaymentStateService.FindPrevious(new[] { second, first }, second);
        Assert.Same(first, previous);
        // Accumulated is 100 % of 1000, previous is first's 40 % = 400, and the period is the 600
        // difference.
        var result = PaymentStateService.Calculate(second, previous, [chapter], new PaymentCoefficients());
        Assert.Equal((1000.0, 400.0, 600.0), (result.Accumulated.DirectCost, result.Previous.DirectCost, result.Period.DirectCost));
        // Frozen 10 % overhead, 5 % profit and 19 % IVA on the direct cost only: 1150 + 190.
        Assert.Equal(1340, result.Accumulated.GrossTotal, 6);
        // The period applies the same frozen percentages to 600: 600 × 1.15 = 690, plus 19 % of
        // 600 = 114, gives 804.
        Assert.Equal(804, result.Period.GrossTotal, 6);
    }

    // The planning scope summary, and the budget split by resource type with the undistributed rest.
    [Fact]
    public void ScopeSplitsMoneyByResourceTypeWithTheUndistributedRest()
    {
        var (chapter, a) = Budget();
        // The split reads 1200 in total, A's 600 of material and 400 of labour, two empty types,
        // and B's 200 entered by hand with no resources.
        var summary = PlanningScopeSummaryService.Build([chapter], [a.PlanningData!], Cal(), new DateTime(2025, 3, 28));
        Assert.Equal(new PlanningScopeBudget(1200, 600, 400, 0, 0, 200), summary.Budget);
        Assert.Equal(new[] { PlanningScopeIdentity.Unique, PlanningScopeIdentity.MissingPlanning }, summary.Items.Select(i => i.Identity));
        // The status date closes the first work week, 5 of A's 10 work days, so 50 % is scheduled.
        Assert.Equal(50, summary.Items[0].ScheduledPercent);
        // A's 50 % of 1000 covers 500, and the record is incomplete because B has no planning to
        // record against.
        Assert.Equal((false, 500.0), (summary.Recorded.Complete, summary.Recorded.CoveredAmount));
        // Limited to A's id, the scope is fully recorded at 500 of 1000.
        var scoped = PlanningScopeSummaryService.Build([chapter], [a.PlanningData!], Cal(), new DateTime(2025, 3, 28), new HashSet<string> { a.Id });
        Assert.Equal((true, 50.0), (scoped.Recorded.Complete, scoped.Recorded.Percent));

        var resources = PlanningResourceScopeService.Build([chapter]);
        // A's resources hold 1000, split 600 material and 400 labour, and B's 200 has no
        // resources.
        Assert.Equal((1000.0, 200.0), (resources.ResourceCost, resources.CostWithoutResources));
        Assert.Equal(new[] { 600.0, 400.0 }, resources.Groups.Select(g => g.Cost));
    }

    [Fact]
    public void CertificateCountsOnlyIssuedStatements()
    {
        var (chapter, a) = Budget();
        // Only the first statement is issued; the second is a draft.
        var documents = new[] { Edp(1, new DateTime(2025, 3, 31), 40, a.Id), Edp(2, new DateTime(2025, 4, 30), 100, a.Id, issued: false) };
        var summary = PlanningScopeSummaryService.Build([chapter], [a.PlanningData!], Cal(), new DateTime(2025, 5, 5), documents: documents);
        Assert.Equal((PlanningCertificateStatus.Verified, (int?)1), (summary.Certification.Status, summary.Certification.DocumentNumber));
        // The certificate uses the issued statement's 40 % of 1000.
        Assert.Equal(400, summary.Certification.Scope.Accumulated, 6);
        var byZone = PlanningScopeDistributionService.Build(summary, PlanningClassificationKind.Zone);
        // By zone, A has no zone and lands in Unassigned with 1000 direct and 400 certified, while
        // B, with no planning identity, lands in UnknownIdentity with 200 and nothing certified.
        Assert.Equal(new[] { (PlanningScopeDistributionKind.Unassigned, 1000.0, 400.0), (PlanningScopeDistributionKind.UnknownIdentity, 200.0, 0.0) },
            byZone.Groups.Where(g => g.Items.Count > 0).Select(g => (g.Key.Kind, g.Budget.Direct, g.Certificate!.Accumulated)));
        // Selecting the draft number 2 is refused as ineligible instead of being certified.
        var draft = PlanningScopeSummaryService.Build([chapter], [a.PlanningData!], Cal(), new DateTime(2025, 5, 5), documents: documents, selectedDocumentNumber: 2);
        Assert.Equal(PlanningCertificateStatus.IneligibleSelection, draft.Certification.Status);
    }

    // Planned and observed curves by cost, the contractual cashflow and the certified statements.
    [Fact]
    public void CurvesFollowPlanSnapshotsCashflowAndIssuedStatements()
    {
        var (chapter, a) = Budget();
        // The snapshot records 30 % on A by its stable id.
        var photo = new ProgressSnapshot { Date = new DateTime(2025, 3, 28), ByStableId = { [a.Id] = 30 } };
        var documents = new[] { Edp(1, new DateTime(2025, 3, 31), 40, a.Id), Edp(2, new DateTime(2025, 4, 30), 100, a.Id, issued: false) };
        var series = ProgressCurveService.Build(new ObservableCollection<PlanningEntry> { a.PlanningData! }, [photo], Cal(), [chapter],
            documents, new PaymentCoefficients(), new CashflowParams(), new CashflowFinance(0, 0, 0, 0, 0, 0),
            new DateTime(2025, 4, 30), CurveGranularity.Week).ToDictionary(s => s.Id);
        // At the snapshot date half of A's work days have passed, so the plan expects 500; the
        // observed 30 % gives 300.
        Assert.Equal(500, series["planned-cost"].Samples.Single(s => s.Date == photo.Date).Value);
        Assert.Equal(300, series["observed-cost"].Samples.Single().Value);
        // With every finance figure at zero the gross equals direct cost, accumulating 0, 600 and
        // 1000; B's 200 is left out, hence the unscheduled note.
        Assert.Equal(new double?[] { 0, 600, 1000 }, series["contractual-gross"].Samples.Select(s => s.Value));
        Assert.Contains("L_Curves_NoteUnscheduled", series["contractual-gross"].Note);
        // Only the issued statement: 400 + 10 % + 5 % + 19 % IVA on 400.
        Assert.Equal(536, series["certified-gross"].Samples.Single().Value!.Value, 6);
    }

    // The certified curve's reference is the latest statement's contract, here grown from 1000 to 1600 direct.
    [Fact]
    public void CertifiedCurveTakesTheLatestStatementsContract()
    {
        var (chapter, a) = Budget();
        var grown = Edp(2, new DateTime(2025, 4, 30), 100, a.Id);
        // Raising material to 1200 makes the second statement's direct cost 1200 + 400 = 1600.
        grown.Lines[0].FrozenMaterial = 1200;
        var series = ProgressCurveService.Build(new ObservableCollection<PlanningEntry> { a.PlanningData! }, [], Cal(), [chapter],
            new[] { Edp(1, new DateTime(2025, 3, 31), 40, a.Id), grown }, new PaymentCoefficients(), new CashflowParams(),
            new CashflowFinance(0, 0, 0, 0, 0, 0), null, CurveGranularity.Week).Single(s => s.Id == "certified-gross");
        // 1600 + 10 % + 5 % + 19 % IVA on 1600.
        Assert.Equal(2144, series.ReferenceTotal!.Value, 6);
    }
}
