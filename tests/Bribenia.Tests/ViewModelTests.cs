using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Bribenia.Models;
using Bribenia.Services;
using Bribenia.ViewModels;
using Xunit;
using RevitApp = Autodesk.Revit.ApplicationServices.Application;

namespace Bribenia.Tests;

[Collection("Índice de presupuestos")]
public class ViewModelTests
{
    private static (Document Doc, UIApplication UiApp, string Folder) Modelo(string title = "Casa")
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        var app = new RevitApp();
        var doc = new Document(app, title, Path.Combine(folder, title + ".rvt"));
        app.ActiveUIDocument = new UIDocument(doc, doc.Add(new View3D()));
        return (doc, new UIApplication(app), folder);
    }

    private static BudgetItem Partida(BudgetViewModel vm, string name, double qty, double price)
    {
        var item = vm.CreateChildInChapter(vm.Chapters[0])!;
        item.CustomName = name;
        item.Quantity = qty;
        item.UnitCost = price;
        return item;
    }

    private static IEnumerable<BudgetItem> Items(BudgetViewModel vm) => vm.Chapters.SelectMany(c => c.GetAllItems());

    // The start finds the budget saved for the model and opens it whole (cover fields too);
    // another model finds none.
    [Fact]
    public void StartOpensTheBudgetSavedForTheModel()
    {
        var (doc, uiApp, folder) = Modelo();
        var vm = new BudgetViewModel(doc, uiApp);
        Partida(vm, "Radier", 12, 1500);
        vm.ClientName = "Inmobiliaria Sur";
        vm.OverheadPercent = 10;
        vm.CoverEnabled = true;
        vm.CoverCompanyOverride = "Constructora Andes";
        vm.BudgetNotes.Add(new BudgetNote { Text = "Valores netos" });
        vm.PaymentStates.Add(new PaymentState { Number = 1, Date = new DateTime(2026, 3, 31), IsIssued = true,
            Lines = { new PaymentStateLine { ItemCode = "01.01", AccumulatedPercent = 40 } } });
        vm.CurrentFilePath = Path.Combine(folder, "Casa.xlsx");
        vm.SaveBudgetCommand.Execute(null);
        Assert.False(vm.HasUnsavedChanges);

        var start = new BudgetViewModel(doc.NewWrapper(), uiApp);
        string? linked = start.FindLinkedFile();
        Assert.Equal(vm.CurrentFilePath, linked);
        start.OpenLinkedFile(linked!);
        var item = Assert.Single(Items(start));
        Assert.Equal(("Radier", 12.0, 18000.0), (item.DisplayName, item.Quantity, item.TotalCost));
        Assert.Equal(("Inmobiliaria Sur", 10.0, "Valores netos"), (start.ClientName, start.OverheadPercent, start.BudgetNotes.Single().Text));
        Assert.Equal((vm.CurrentProjectId, true, "Constructora Andes"), (start.CurrentProjectId, start.CoverEnabled, start.CoverCompanyOverride));
        var edp = Assert.Single(start.PaymentStates);
        Assert.Equal((1, new DateTime(2026, 3, 31), true, 40.0), (edp.Number, edp.Date, edp.IsIssued, edp.Lines.Single().AccumulatedPercent));
        Assert.Equal(18000 * 1.1, start.GrandTotal, 6);

        var (other, otherUi, _) = Modelo("Bodega");
        Assert.Null(new BudgetViewModel(other, otherUi).FindLinkedFile());
    }

    // In a second window, "Nueva ventana" gives a view-model of the same model with a new budget;
    // "Abrir en nueva ventana" opens a saved budget in it (ExecuteLoadBudget's OpenLinkedFile), and
    // the first window keeps its own.
    [Fact]
    public void SecondWindowHoldsItsOwnBudgetOfTheSameModel()
    {
        var (doc, uiApp, folder) = Modelo();
        var saved = new BudgetViewModel(doc, uiApp);
        Partida(saved, "Radier", 2, 100);
        saved.CurrentFilePath = Path.Combine(folder, "Casa.xlsx");
        saved.SaveBudgetCommand.Execute(null);
        var first = new BudgetViewModel(doc, uiApp);
        Partida(first, "Muro", 1, 50);

        var second = first.ParaElMismoModelo();
        Assert.Equal(("General", 0, (string?)null), (second.Chapters.Single().Name, second.Chapters[0].ItemCount, second.CurrentFilePath));
        second.OpenLinkedFile(saved.CurrentFilePath);
        Assert.Equal(("Radier", "Casa", false), (Items(second).Single().DisplayName, second.ProjectDocTitle, second.IsModelMismatch));
        Assert.Equal("Muro", Items(first).Single().DisplayName);

        // A workbook with no budget opens nothing and leaves the status as it was, not "opening…".
        string empty = Path.Combine(folder, "Vacio.xlsx");
        using (var wb = new ClosedXML.Excel.XLWorkbook()) { wb.AddWorksheet("Hoja1"); wb.SaveAs(empty); }
        second.StatusMessage = "listo";
        second.OpenLinkedFile(empty);
        Assert.Equal(("listo", "Radier"), (second.StatusMessage, Items(second).Single().DisplayName));
    }

    // Inserting, converting a resource into an item, moving; a reused resource takes its twin's code;
    // a sub-chapter takes a code no item has; a resource added and an item deleted from the window take
    // the commands' steps (undo, codes, totals).
    [Fact]
    public void TreeEditsKeepCodesAndTotals()
    {
        var (doc, uiApp, _) = Modelo();
        var vm = new BudgetViewModel(doc, uiApp);
        var muro = Partida(vm, "Muro", 10, 0);
        var cemento = new BudgetResource { Name = "Cemento", Unit = "saco", ResourceType = ResourceType.Material, Quantity = 2, UnitPrice = 5000 };
        vm.AssignResourceCodeIfNeeded(cemento);
        muro.Resources.Add(cemento);
        muro.RefreshCosts();
        var losa = vm.CreateNewRowAfter(muro)!;
        var twin = new BudgetResource { Name = " CEMÉNTO", Unit = "Saco.", ResourceType = ResourceType.Material, Quantity = 1, UnitPrice = 5000 };
        vm.AssignResourceCodeIfNeeded(twin);
        Assert.Equal((cemento.CodePrefix, cemento.CodeNumber), (twin.CodePrefix, twin.CodeNumber));
        var bolsa = new BudgetResource { Name = "Cemento", Unit = "kg", ResourceType = ResourceType.Material };
        vm.AssignResourceCodeIfNeeded(bolsa);
        Assert.NotEqual(cemento.CodeNumber, bolsa.CodeNumber);

        Assert.Equal(new[] { "01.01", "01.02" }, vm.Chapters[0].Items.Select(i => i.Code));
        vm.ConvertRowType(cemento, "Par");
        Assert.Empty(muro.Resources);
        Assert.Equal(new[] { muro, vm.Chapters[0].Items[1], losa }, vm.Chapters[0].Items);
        Assert.Equal(20, vm.Chapters[0].Items[1].Quantity);
        Assert.Equal(100000, vm.DirectCost);

        var sub = vm.CreateSubChapterInside(vm.Chapters[0]);
        var nuevo = vm.CreateChapterAfter(vm.Chapters[0]);
        Assert.Equal(("01.01", "02"), (sub.Code, nuevo.Code));
        Assert.Equal(new[] { "01.02", "01.03", "01.04" }, vm.Chapters[0].Items.Select(i => i.Code));
        vm.SelectedChapter = vm.Chapters[0];
        vm.SelectedBudgetItem = losa;
        vm.MoveItemUpCommand.Execute(null);
        Assert.Equal(("01.03", "01.04"), (losa.Code, vm.Chapters[0].Items[2].Code));

        vm.HasUnsavedChanges = false;
        losa.Quantity = 2;
        var arena = new BudgetResource { Name = "Arena", Unit = "m3", ResourceType = ResourceType.Material, Quantity = 1, UnitPrice = 300 };
        vm.AddResourceToItem(losa, arena);
        Assert.Equal((100000.0 + 600, true, "MA"), (vm.DirectCost, vm.HasUnsavedChanges, arena.CodePrefix));
        vm.UndoCommand.Execute(null);
        Assert.Equal(100000, vm.DirectCost);
        var rows = vm.Chapters[0].Items.Take(2).Select(i => i.PlanningData = new PlanningEntry { ItemCode = i.Code, BudgetReference = i }).ToList();
        foreach (var row in rows) vm.PlanningEntries.Add(row);
        Assert.True(vm.ApplyTreeEdit(() => vm.Chapters[0].Items.Remove(vm.Chapters[0].Items[0])));
        Assert.Equal(new[] { "01.02", "01.03" }, vm.Chapters[0].Items.Select(i => i.Code));
        Assert.Equal(("", "01.02"), (rows[0].ItemCode, rows[1].ItemCode));   // the deleted item's row lets go of its code

        // A sub-chapter after a gap (01.02 alone) and a duplicated item keep every code unique; the duplicate marks the budget unsaved.
        sub.Code = "01.02";
        vm.CreateSubChapterInside(vm.Chapters[0]);
        vm.HasUnsavedChanges = false;
        (vm.SelectedChapter, vm.SelectedBudgetItem) = (vm.Chapters[0], losa);
        vm.DuplicateItemCommand.Execute(null);
        var codes = vm.Chapters[0].GetAllChapters().Select(c => c.Code).Concat(Items(vm).Select(i => i.Code)).ToList();
        Assert.Equal((codes.Count, true), (codes.Distinct().Count(), vm.HasUnsavedChanges));
    }

    // Undo after a tree edit restores the tree (planning follows the restored item); redo brings the edit back.
    [Fact]
    public void UndoRestoresTheTreeAndRedoReappliesIt()
    {
        var (doc, uiApp, _) = Modelo();
        var vm = new BudgetViewModel(doc, uiApp);
        var first = Partida(vm, "Excavación", 3, 100);
        var entry = new PlanningEntry { ItemCode = first.Code, BudgetReference = first };
        vm.PlanningEntries.Add(entry);
        Partida(vm, "Relleno", 2, 50);

        vm.UndoCommand.Execute(null);
        var kept = Assert.Single(Items(vm));
        Assert.Equal((first.Id, "Excavación", 300.0), (kept.Id, kept.DisplayName, vm.DirectCost));
        Assert.Same(kept, entry.BudgetReference);
        vm.RedoCommand.Execute(null);
        Assert.Equal(new[] { "Excavación", "Relleno" }, Items(vm).Select(i => i.DisplayName));
        Assert.False(vm.RedoCommand.CanExecute(null));
    }

    // The built-in template replaces the tree (coded by position) and can be undone.
    [Fact]
    public void BuiltInTemplateLoadsAndUndoes()
    {
        var (doc, uiApp, _) = Modelo();
        var vm = new BudgetViewModel(doc, uiApp);
        vm.UseBuiltInTemplateCommand.Execute(null);
        Assert.True(vm.Chapters.Count > 1);
        Assert.Equal("01", vm.Chapters[0].Code);
        Assert.All(Items(vm), i => Assert.Equal(0, i.Quantity));
        vm.UndoCommand.Execute(null);
        Assert.Equal("General", Assert.Single(vm.Chapters).Name);
    }

    // The licence server stand-in refuses every key, so the add-in runs in trial mode: no premium,
    // duplication stops at the trial limit and the 5D columns do not reopen.
    [Fact]
    public void LicenceRefusedSoTrialLimitsHold()
    {
        bool had = File.Exists(LicenseService.KeyFile);
        string? before = had ? File.ReadAllText(LicenseService.KeyFile) : null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LicenseService.KeyFile)!);
            File.WriteAllText(LicenseService.KeyFile, "AAAA-BBBB-CCCC-DDDD");
            Assert.False(LicenseService.Comprobar().Valid);
        }
        finally
        {
            if (had) File.WriteAllText(LicenseService.KeyFile, before!); else File.Delete(LicenseService.KeyFile);
        }

        var (doc, uiApp, folder) = Modelo();
        var vm = new BudgetViewModel(doc, uiApp);
        Assert.False(vm.IsPremium);
        var item = Partida(vm, "Pintura", 1, 10);
        vm.SelectedChapter = vm.Chapters[0];
        vm.SelectedBudgetItem = item;
        vm.DuplicateItemCommand.Execute(null);
        Assert.Equal(2, vm.Chapters[0].ItemCount);
        while (vm.Chapters[0].ItemCount < BudgetViewModel.LimiteDePartidasEnPrueba)
            vm.CreateChildInChapter(vm.Chapters[0]);
        Assert.Null(vm.CreateChildInChapter(vm.Chapters[0]));
        vm.SelectedBudgetItem = item;
        vm.DuplicateItemCommand.Execute(null);
        Assert.Equal(BudgetViewModel.LimiteDePartidasEnPrueba, vm.Chapters[0].ItemCount);
        // A budget saved with the 5D columns open reopens without them.
        vm.Show5DCols = true;
        vm.CurrentFilePath = Path.Combine(folder, "Casa.xlsx");
        vm.SaveBudgetCommand.Execute(null);
        var reopened = new BudgetViewModel(doc.NewWrapper(), uiApp);
        reopened.OpenLinkedFile(vm.CurrentFilePath);
        Assert.Equal((BudgetViewModel.LimiteDePartidasEnPrueba, false), (reopened.Chapters[0].ItemCount, reopened.Show5DCols));
    }

    // Overhead, profit, IVA with an exempt category and custom factors give the totals.
    [Fact]
    public void CoefficientsExemptionsAndFactorsMakeTheTotal()
    {
        var (doc, uiApp, _) = Modelo();
        var vm = new BudgetViewModel(doc, uiApp);
        var item = Partida(vm, "Tabique", 1, 0);
        item.Resources.Add(new BudgetResource { Name = "Placa", Unit = "u", ResourceType = ResourceType.Material, Quantity = 1, UnitPrice = 600 });
        item.Resources.Add(new BudgetResource { Name = "Maestro", Unit = "h", ResourceType = ResourceType.Labor, Quantity = 1, UnitPrice = 400 });
        item.RefreshCosts();
        vm.CustomFactors.Add(new BudgetCustomFactor { Name = "Seguro", Percent = 2, AppliesBeforeTax = true });
        vm.IvaApplyLabor = false;
        vm.OverheadPercent = 10;
        vm.ProfitPercent = 5;
        vm.TaxPercent = 19;
        Assert.True(vm.IvaHasExemptions);
        Assert.Equal((1000.0, 100.0, 50.0, 20.0), (vm.DirectCost, vm.OverheadAmount, vm.ProfitAmount, vm.CustomFactorsBeforeTaxTotal));
        Assert.Equal(vm.DirectCost + 170 + vm.TaxAmount, vm.GrandTotal, 6);
        Assert.Equal((600 + 20) * 0.19, vm.TaxAmount, 6);   // labour exempt: IVA on the material and the pre-tax factor

        // None exempt: IVA on the direct cost and pre-tax factors, as the saved sheet has it, so an item
        // priced without resources counts; a factor added from the window moves the total at once.
        vm.IvaApplyLabor = true;
        Partida(vm, "Flete", 1, 1000);
        Assert.Equal((2000 + 40) * 0.19, vm.TaxAmount, 6);
        vm.CustomFactors.Add(new BudgetCustomFactor { Name = "Imprevistos", Percent = 5, AppliesBeforeTax = false });
        Assert.Equal((2000 * 1.17 + vm.TaxAmount) * 1.05, vm.GrandTotal, 6);   // after tax: 5 % of net plus IVA
    }

    // The linked-models audit reads the model's RVT links and the items' schedule links.
    [Fact]
    public void AuditListsLinksAndLinkedItems()
    {
        var (doc, uiApp, _) = Modelo();
        var wall = doc.Add(new Element());
        var link = new Document(doc.Application, "Estructura", "/obras/estructura.rvt", isLinked: true);
        doc.Add(new RevitLinkInstance(link) { Name = "Estructura.rvt" });
        var vm = new BudgetViewModel(doc, uiApp);
        var linked = Partida(vm, "Muros", 1, 1);
        linked.SourceScheduleUniqueId = "tabla-muros";
        linked.LinkedElementIds.Add(wall.Id.Value);
        linked.LinkedElementUniqueIds.Add(wall.UniqueId);
        Partida(vm, "Aseo", 1, 1);

        var audit = vm.AuditLinkedModels();
        Assert.Equal(("Estructura.rvt", true), (audit.VinculosRvt.Single().Name, audit.VinculosRvt.Single().Loaded));
        Assert.Equal((2, 1, 1, 1), (audit.ItemsTotal, audit.ItemsVinculadas, audit.ItemsSinVinculo, audit.ElementosTotal));
        Assert.Equal("tabla-muros", audit.Tablas.Single().TableUniqueId);
        Assert.Contains(audit.Modelos, m => m.Origen == ModelOrigen.Activo && m.ElementUniqueIds.Contains(wall.UniqueId));
        Assert.False(vm.IsModelMismatch);
        Assert.Single(vm.CoberturaDeModelosParaExport().Con3D);
    }

    // At the start, with no budget for the active model, the budgets that link a model open in
    // the session are offered, and the offered one opens.
    [Fact]
    public void StartOffersTheBudgetOfAnotherOpenModel()
    {
        var (oficinas, uiApp, folder) = Modelo("Oficinas " + Guid.NewGuid().ToString("N")[..8]);
        var owner = new BudgetViewModel(oficinas, uiApp);
        Partida(owner, "Tabiques", 3, 10);
        owner.CurrentFilePath = Path.Combine(folder, "Oficinas.xlsx");
        owner.SaveBudgetCommand.Execute(null);
        var galpon = new Document(oficinas.Application, "Galpón", Path.Combine(Directory.CreateTempSubdirectory().FullName, "Galpón.rvt"));

        var start = new BudgetViewModel(galpon, uiApp);
        Assert.Null(start.FindLinkedFile());
        var offer = Assert.Single(start.BuscarPresupuestosQueEnlazanUnModeloAbierto(""));
        Assert.Equal((owner.CurrentFilePath, true), (offer.Ruta, offer.AbiertoEsElDuenio));
        start.OpenLinkedFile(offer.Ruta);
        Assert.Equal("Tabiques", Items(start).Single().DisplayName);
    }

    // The interactive HTML export carries the tree to the chosen depth, with the 3D badge
    // for items whose elements are in an open model.
    [Fact]
    public void InteractiveHtmlHoldsTheTreeToItsDepth()
    {
        var (doc, uiApp, folder) = Modelo();
        var wall = doc.Add(new Element());
        var vm = new BudgetViewModel(doc, uiApp);
        var muro = Partida(vm, "Muro <perimetral>", 4, 250);
        muro.LinkedElementIds.Add(wall.Id.Value);
        Partida(vm, "Aseo final", 1, 80);

        string html = Path.Combine(folder, "ppto.html");
        vm.ExportarHtmlInteractivo(html, HtmlExportDepth.Partidas);
        string text = File.ReadAllText(html);
        Assert.DoesNotContain("/*__PAYLOAD__*/", text);
        Assert.Contains("Aseo final", text);
        Assert.Contains("\"con3D\":true", text);
        Assert.DoesNotContain("Muro <perimetral>", text);

        vm.ExportarHtmlInteractivo(html, HtmlExportDepth.Capitulos);
        Assert.DoesNotContain("Aseo final", File.ReadAllText(html));
    }
}
