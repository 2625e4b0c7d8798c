using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Bribenia.Helpers;
using Bribenia.Models;
using Bribenia.Services;
using Bribenia.ViewModels;
using ClosedXML.Excel;
using Xunit;
using RevitApp = Autodesk.Revit.ApplicationServices.Application;

namespace Bribenia.Tests;

/// <summary>
/// Tests that read back the shared index of saved budgets (WindowTests, ViewModelTests) run alone: a budget
/// saved at the same time by another test rewrites the index and can drop the entry just written.
/// </summary>
[CollectionDefinition("Índice de presupuestos", DisableParallelization = true)]
public class IndiceCollection { }

/// <summary>The main window's jobs, through the code its handlers call (no window opens here).</summary>
[Collection("Índice de presupuestos")]
public class WindowTests
{
    private static BudgetViewModel Budget()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        var app = new RevitApp();
        var doc = new Document(app, "Casa", Path.Combine(folder, "Casa.rvt"));
        app.ActiveUIDocument = new UIDocument(doc, doc.Add(new View3D()));
        var vm = new BudgetViewModel(doc, new UIApplication(app));
        var item = vm.CreateChildInChapter(vm.Chapters[0])!;
        item.CustomName = "Muro";
        item.Quantity = 10;
        item.Resources.Add(new BudgetResource { Name = "Cemento", Unit = "kg", ResourceType = ResourceType.Material, Quantity = 2, UnitPrice = 95 });
        item.RefreshCosts();
        return vm;
    }

    // The resource search matches every term, accents and case aside.
    [Fact]
    public void ResourceSearchMatchesAllTerms()
    {
        var hits = new List<ResourceSearchHit>
        {
            new() { Name = "Cemento gris", Unit = "kg", ResourceType = ResourceType.Material, UsageCount = 3 },
            new() { Name = "Albañil", Unit = "hr", ResourceType = ResourceType.Labor, UsageCount = 2 },
            new() { Name = "Grúa torre", Unit = "mes", ResourceType = ResourceType.Equipment, UsageCount = 1 },
        };
        Assert.Equal(new[] { "Albañil" }, BudgetElementCatalog.SearchResources(hits, "albanil HR").Select(h => h.Name));
        Assert.Equal(new[] { "Grúa torre" }, BudgetElementCatalog.SearchResources(hits, "GRUA").Select(h => h.Name));
        Assert.Empty(BudgetElementCatalog.SearchResources(hits, "cemento hr"));
        Assert.Equal(3, BudgetElementCatalog.SearchResources(hits, " ").Count);
    }

    // The export dialog's choices (chapters only, another currency at a typed rate) drive the
    // Excel export; the dialog reads the rate with PriceInput, where "1.520" is 1520.
    [Fact]
    public void ExportOptionsShapeTheWorkbook()
    {
        var vm = Budget();
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "p.xlsx");
        Assert.True(PriceInput.TryParse("1.520", out double rate));
        vm.ExportReport(path, "Chapters", includeAnalysis: false, includeCover: false, rate, "USD");
        using var wb = new XLWorkbook(path);
        var cells = wb.Worksheet(1).CellsUsed().Select(x => x.GetString()).ToList();
        Assert.DoesNotContain(cells, t => t.Contains("Muro") || t.Contains("Cemento"));
        Assert.Contains(cells, t => t.Contains($"1 USD = {1520:N0} CLP"));
        Assert.Contains(wb.Worksheet(1).CellsUsed(), x => x.DataType == XLDataType.Number && Math.Abs(x.GetDouble() - 1900.0 / 1520) < 1e-9);
    }

    // The report shows the window's IVA and grand total (an after-tax factor included), as the
    // saved budget does, with a category exempt and without; the analysis and the cover follow a quantity typed in a cell, and the
    // cover keeps its band colour.
    [Fact]
    public void ReportMatchesTheWindowAndTheSavedBudget()
    {
        var vm = Budget();
        var muro = vm.Chapters[0].Items[0];
        vm.AddResourceToItem(muro, new BudgetResource { Name = "Maestro", Unit = "h", ResourceType = ResourceType.Labor, Quantity = 1, UnitPrice = 100 });
        vm.OverheadPercent = 10;
        vm.TaxPercent = 19;
        vm.ProjectSquareMeters = 100;
        vm.CoverBandColorOverride = "#112233";
        vm.CustomFactors.Add(new BudgetCustomFactor { Name = "Seguro", Percent = 3, AppliesBeforeTax = false });
        string dir = Directory.CreateTempSubdirectory().FullName, report = Path.Combine(dir, "r.xlsx");
        vm.CurrentFilePath = Path.Combine(dir, "Casa.xlsx");
        foreach (bool laborExempt in new[] { true, false })
        {
            vm.IvaApplyLabor = !laborExempt;
            muro.Quantity += 10;
            vm.ExportReport(report, "All", includeAnalysis: true, includeCover: true, 0, "");
            vm.SaveBudgetCommand.Execute(null);
            Assert.Equal(laborExempt ? 0.19 * 190 * muro.Quantity : 0.19 * vm.DirectCost, vm.TaxAmount, 6);
            foreach (var file in new[] { report, vm.CurrentFilePath })
            {
                using var wb = new XLWorkbook(new MemoryStream(File.ReadAllBytes(file)));
                var sheet = wb.Worksheet("Presupuesto").Column(4).CellsUsed().ToList();
                Assert.Equal(vm.TaxAmount, sheet.First(c => c.GetString().StartsWith("IVA (")).CellRight(3).GetDouble(), 6);
                Assert.Equal(vm.GrandTotal, sheet.First(c => c.GetString() == "TOTAL PRESUPUESTO").CellRight(3).GetDouble(), 6);
            }
            using var book = new XLWorkbook(report);
            var analysis = book.Worksheet("Presupuesto").Column(4).CellsUsed().ToList();
            Assert.Equal(vm.TaxAmount, analysis.First(c => c.GetString() == "IVA").CellRight(2).GetDouble(), 6);
            Assert.Equal(vm.GrandTotal, analysis.First(c => c.GetString() == "TOTAL").CellRight(2).GetDouble(), 6);
            var cover = book.Worksheet(CoverPageService.SheetName);
            Assert.Equal(vm.GrandTotal, cover.Column(2).CellsUsed().First(c => c.GetString() == "Total").CellRight(2).GetDouble(), 6);
            Assert.Equal(XLColor.FromHtml("#112233"), cover.Cell(1, 1).Style.Fill.BackgroundColor);
        }
    }

    // The schedule export writes the current alternative in the exchange format, which reads back.
    [Fact]
    public void ScheduleExportWritesTheExchangeFiles()
    {
        var vm = Budget();
        var item = vm.Chapters[0].Items[0];
        var entry = new PlanningEntry { RowId = 1, StableId = "t1", ItemCode = item.Code, Name = "Muro", Duration = 5,
            StartDate = new DateTime(2026, 3, 2), EndDate = new DateTime(2026, 3, 6), BudgetReference = item };
        item.PlanningData = entry;
        vm.PlanningEntries.Add(entry);
        vm.CurrentProjectId = "obra-1";
        string dir = Directory.CreateTempSubdirectory().FullName;
        Views.PlanningScheduleExport.Write(vm, Views.PlanningScheduleExportFormat.ExchangeExcel, Path.Combine(dir, "c.xlsx"));
        Views.PlanningScheduleExport.Write(vm, Views.PlanningScheduleExportFormat.ExchangeCsv, Path.Combine(dir, "c.csv"));
        var xlsx = PlanningExchangeExcelCodec.Read(Path.Combine(dir, "c.xlsx"));
        var csv = PlanningExchangeCsvCodec.Read(Path.Combine(dir, "c.csv"));
        foreach (var task in new[] { Assert.Single(xlsx.Tasks), Assert.Single(csv.Tasks) })
            Assert.Equal(("t1", "Muro", 5), (task.StableId, task.Name, task.DurationWorkDays));
    }

    // Baselines ("Guardar versión", "Comparar con última versión"): the versions are saved with the
    // budget; reopened, the latest is compared with the current direct cost.
    [Fact]
    public void BaselineSavedReopenedAndCompared()
    {
        var vm = Budget();
        Assert.False(vm.CompararConUltimaLineaBase());
        vm.GuardarLineaBase("Oferta");
        vm.Chapters[0].Items[0].Quantity = 20;
        vm.GuardarLineaBase("Oferta");   // a second version of the same name is saved under its own
        vm.CurrentFilePath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Casa.xlsx");
        vm.SaveBudgetCommand.Execute(null);

        var reopened = new BudgetViewModel(null!);
        reopened.OpenLinkedFile(vm.CurrentFilePath);
        reopened.Chapters[0].Items[0].Quantity = 30;
        Assert.True(reopened.CompararConUltimaLineaBase());
        var entry = reopened.ActiveBaseline!.Entries.Single();
        Assert.Equal(("Oferta (2)", "Muro", "01 General", 3800.0), (reopened.ActiveBaseline.Name, entry.Name, entry.ChapterPath, entry.Total));
        Assert.Equal(("Cemento", "Material", 190.0), (entry.Resources.Single().Name, entry.Resources.Single().Type, entry.Resources.Single().Total));
        Assert.Equal($"Oferta (2): {3800:N0} → {5700:N0}", reopened.BaselineComparisonSummary);
    }

    // "Estados de pago": a statement that froze its figures, read back from the saved budget, gives
    // its rows against the statement before it and its totals at its frozen coefficients.
    [Fact]
    public void PaymentStateReadBackGivesItsRowsAndTotals()
    {
        var vm = Budget();
        PaymentState Edp(int number, double percent) => new()
        {
            Number = number, Date = new DateTime(2026, number, 28), IsIssued = true, AmountsFrozen = true, CoefficientsFrozen = true,
            FrozenOverheadPercent = 10, FrozenTaxPercent = 19,
            Lines = { new PaymentStateLine { ItemCode = "01.01", AccumulatedPercent = percent, FrozenMaterial = 1000, FrozenItemName = "Muro (oferta)", FrozenQuantity = 5 } }
        };
        vm.PaymentStates.Add(Edp(1, 40));
        vm.PaymentStates.Add(Edp(2, 100));
        vm.CurrentFilePath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Casa.xlsx");
        vm.SaveBudgetCommand.Execute(null);

        var reopened = new BudgetViewModel(null!);
        reopened.OpenLinkedFile(vm.CurrentFilePath);
        var second = reopened.PaymentStates[1];
        var previous = PaymentStateService.FindPrevious(reopened.PaymentStates, second);
        Assert.Same(reopened.PaymentStates[0], previous);
        Assert.True(PaymentStateService.HasFinancialSnapshot(second));
        var row = Assert.Single(PaymentStateService.BuildDocumentRows(second, previous, reopened.Chapters));
        Assert.Equal(("Muro (oferta)", (double?)5, 1000.0, 400.0, 600.0), (row.Name, row.Quantity, row.AccumulatedAmount, row.PreviousAmount, row.PeriodAmount));
        // The frozen 1000 of material, not today's 1900: 600 + 10 % overhead + 19 % IVA on the material.
        Assert.Equal(600 * 1.1 + 600 * 0.19, PaymentStateService.Calculate(second, previous, reopened.Chapters, new PaymentCoefficients()).Period.GrossTotal, 6);
    }

    // "Portfolio de Proyectos": saving puts the budget in the index; each of this test's budgets is a
    // row with the figures its file saved, and one removed from disk stays as a missing row.
    [Fact]
    public void PortfolioRowsComeFromTheIndexAndTheSavedFiles()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        var casa = Budget();
        casa.ClientName = "Inmobiliaria Sur";
        casa.CurrentFilePath = Path.Combine(dir, "Casa.xlsx");
        casa.SaveBudgetCommand.Execute(null);
        var bodega = Budget();
        bodega.CurrentFilePath = Path.Combine(dir, "Bodega.xlsx");
        bodega.SaveBudgetCommand.Execute(null);
        File.Delete(bodega.CurrentFilePath);

        var rows = PortfolioRow.FromIndex(IndiceModelosEnlazados.Fichas().Where(f => f.Ruta.StartsWith(dir))).OrderBy(r => r.FilePath).ToList();
        Assert.Equal(new[] { bodega.CurrentFilePath, casa.CurrentFilePath }, rows.Select(r => r.FilePath));
        Assert.Equal((true, "", "—"), (rows[0].IsMissing, rows[0].ProjectName, rows[0].TotalDisplay));
        Assert.Equal((false, "Casa", "Inmobiliaria Sur", casa.GrandTotal.ToString("N2")), (rows[1].IsMissing, rows[1].ProjectName, rows[1].ClientName, rows[1].TotalDisplay));
        Assert.NotEmpty(rows[1].SavedDisplay);
    }

    // The bounds captured when the window closes come back when it opens; an unreadable file gives none.
    [Fact]
    public void WindowBoundsComeBackOnOpen()
    {
        WindowBoundsStore.Save(new WindowBoundsData { Left = 40, Top = 30, Width = 900, Height = 600, Maximized = true });
        WindowBoundsStore.Save(null);
        var b = WindowBoundsStore.Load()!;
        Assert.Equal((40.0, 30.0, 900.0, 600.0, true), (b.Left, b.Top, b.Width, b.Height, b.Maximized));
        File.WriteAllText(WindowBoundsStore.FilePath, "{");
        Assert.Null(WindowBoundsStore.Load());
    }
}
