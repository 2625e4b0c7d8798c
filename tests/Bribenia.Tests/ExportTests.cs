/*
 * Round-trips budgets through the ExportService file formats and the workbook guards: CSV and
 * Excel reports, the editable .qtk workbook with its hidden data sheets, template imports,
 * progress statement exports and their archive, and a file lock shared across threads. Most tests
 * use the tree from Budget, whose items total 200, 21 and 10, so the expected 221 and 231 come
 * from there. OpenAndSave repeats the window's open-then-save path, and tests call it twice to
 * check that a second save keeps what the first one wrote.
 */
using System.Text.Json;
using Bribenia.Helpers;
using Bribenia.Models;
using Bribenia.Services;
using Bribenia.ViewModels;
using ClosedXML.Excel;
using Xunit;

namespace Bribenia.Tests;

public class ExportTests
{
    private static string Tmp(string name)
    {
        // A new folder per call keeps the folder-level file checks limited to what the test itself
        // wrote; the folders are not deleted here.
        var dir = Path.Combine(Path.GetTempPath(), "bribenia-exports-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, name);
    }

    // Opens a saved budget through the view-model, as the window does, and saves it again.
    internal static BudgetViewModel OpenAndSave(string path)
    {
        var vm = new BudgetViewModel(null!);
        vm.OpenLinkedFile(path);
        vm.SaveBudgetCommand.Execute(null);
        // A save right after opening must leave nothing unsaved.
        Assert.False(vm.HasUnsavedChanges);
        return vm;
    }

    private static BudgetResource Res(string name, ResourceType type, double qty, double price, string unit = "u")
        => new() { Name = name, Unit = unit, ResourceType = type, Quantity = qty, UnitPrice = price };

    // 01 Obra gruesa: item 1.1 (10 × (2·5 + 0.5·20) = 200) and sub-chapter 02 with item 1.2 (3 × 7 = 21);
    // 02 Terminaciones holds only sub-chapter A with item 2.1 (4 × 2.5 = 10).
    private static List<BudgetChapter> Budget()
    {
        var wall = new BudgetItem { Code = "1.1", CustomName = "Muro", TypeName = "Muro", Unit = "m2", Quantity = 10 };
        wall.Resources.Add(Res("Ladrillo", ResourceType.Material, 2, 5));
        wall.Resources.Add(Res("Albañil", ResourceType.Labor, 0.5, 20, "hh"));
        var gruesa = new BudgetChapter { Code = "01", Name = "Obra gruesa", Note = "nota cap" };
        gruesa.Items.Add(wall);
        var sub = new BudgetChapter { Code = "02", Name = "Losas" };
        // This item has no resources, so its 3 × 7 = 21 comes from UnitCost alone.
        sub.Items.Add(new BudgetItem { Code = "1.2", CustomName = "Losa", TypeName = "Losa", Unit = "m3", Quantity = 3, UnitCost = 7, Notes = "nota partida" });
        gruesa.SubChapters.Add(sub);
        // The sub-chapter of 01 is also coded "02"; the Excel export shows it as 01.02 by its
        // place.
        var term = new BudgetChapter { Code = "02", Name = "Terminaciones" };
        var a = new BudgetChapter { Code = "A", Name = "Pinturas" };
        a.Items.Add(new BudgetItem { Code = "2.1", CustomName = "Pintura", TypeName = "Pintura", Unit = "m2", Quantity = 4, UnitCost = 2.5 });
        term.SubChapters.Add(a);
        return new List<BudgetChapter> { gruesa, term };
    }

    // The chapter subtotal sits under "Costo Total", like the items' totals.
    [Fact]
    public void CsvPutsChapterSubtotalsUnderTheTotalColumn()
    {
        var path = Tmp("p.csv");
        new ExportService().ExportToCsv(Budget(), path);
        // Lines are split on plain commas, which works only because no field in this budget holds
        // a comma.
        var rows = File.ReadAllLines(path).Where(l => l.Length > 0).Select(l => l.Split(',')).ToList();
        // The total column is found from the header row instead of being fixed.
        int total = Array.IndexOf(rows[0], "Costo Total");
        // The banner for 01 carries 200 + 21 from its sub-chapter = 221, and the last row carries
        // the grand total 221 + 10 = 231.
        Assert.Equal("221.00", rows.Single(r => r[0] == "--- 01 Obra gruesa ---")[total]);
        Assert.Equal("200.00", rows.Single(r => r[1] == "1.1")[total]);
        Assert.Equal("231.00", rows[^1][total]);
        // Every row, banners included, has as many fields as the header.
        Assert.All(rows, r => Assert.Equal(rows[0].Length, r.Length));
    }

    // A chapter name holding a comma stays one field in its banner row.
    [Fact]
    public void CsvQuotesAChapterBannerHoldingAComma()
    {
        var path = Tmp("p.csv");
        var chapters = Budget();
        chapters[1].Name = "Techumbre, hojalatería";
        new ExportService().ExportToCsv(chapters, path);
        // TextFieldParser honours quoted fields, so the comma inside the banner does not split it.
        using var csv = new Microsoft.VisualBasic.FileIO.TextFieldParser(path) { Delimiters = new[] { "," } };
        var rows = new List<string[]>();
        while (!csv.EndOfData) rows.Add(csv.ReadFields()!);
        Assert.All(rows, r => Assert.Equal(10, r.Length));
        // The quoted banner still has all 10 fields, and index 8 holds its 4 × 2.5 = 10.00.
        Assert.Equal("10.00", rows.Single(r => r[0] == "--- 02 Techumbre, hojalatería ---")[8]);
    }

    // A chapter's live total covers its sub-chapters once, and a chapter
    // holding only sub-chapters is no circular reference.
    [Fact]
    public void ExcelChapterTotalsCoverSubChaptersWithoutCircularReference()
    {
        var path = Tmp("p.xlsx");
        new ExportService().ExportToExcel(Budget(), "Casa", path, overheadPercent: 10, taxPercent: 19);
        using var wb = new XLWorkbook(path);
        // The totals are written as formulas; recalculating evaluates them so that GetDouble reads
        // numbers.
        wb.RecalculateAllFormulas();
        var ws = wb.Worksheet("Presupuesto");
        // Finds the code in column A and reads the total six cells to the right, in column G.
        double G(string code) => ws.Column(1).CellsUsed().First(c => c.GetString() == code).CellRight(6).GetDouble();
        Assert.Equal(221, G("01"));
        // The sub-chapter built with code "02" is written as 01.02, and its 21 is counted once in
        // 01's 221.
        Assert.Equal(21, G("01.02"));
        Assert.Equal(10, G("02"));
        Assert.Equal("m2", ws.Column(1).CellsUsed().First(c => c.GetString() == "1.1").CellRight(2).GetString());
        var total = ws.Column(4).CellsUsed().First(c => c.GetString() == "TOTAL PRESUPUESTO");
        // The grand total sits three cells right of its label: 231 × 1.1 overhead × 1.19 tax.
        Assert.Equal(231 * 1.1 * 1.19, total.CellRight(3).GetDouble(), 6);
    }

    private static double ExcelTotal(XLWorkbook wb, string code)
    {
        wb.RecalculateAllFormulas();
        return wb.Worksheet("Presupuesto").Column(1).CellsUsed().First(c => c.GetString() == code).CellRight(6).GetDouble();
    }

    // At level "SubChapters" a chapter total keeps its own (unshown) items, and so does the project.
    [Fact]
    public void ExcelSubChaptersLevelKeepsTheChaptersOwnItems()
    {
        var path = Tmp("p.xlsx");
        new ExportService().ExportToExcel(Budget(), "Casa", path, level: "SubChapters");
        using var wb = new XLWorkbook(path);
        Assert.Equal(221, ExcelTotal(wb, "01"));
        // The project row, labelled with the project name, also keeps the full 231.
        Assert.Equal(231, ExcelTotal(wb, "Casa"));
    }

    // Opening the resources' "+" leaves the chapter total as it was.
    [Fact]
    public void ExcelChapterTotalLeavesOutShownResources()
    {
        var path = Tmp("p.xlsx");
        new ExportService().ExportToExcel(Budget(), "Casa", path);
        using var wb = new XLWorkbook(path);
        // Unhiding every row shows the resource rows, and the chapter total still reads 221.
        wb.Worksheet("Presupuesto").Rows().Unhide();
        Assert.Equal(221, ExcelTotal(wb, "01"));
    }

    // In a conversion currency the totals are not rounded to whole units of that currency.
    [Fact]
    public void ExcelInAConversionCurrencyKeepsTheCents()
    {
        var path = Tmp("p.xlsx");
        // With a divisor of 100, item 1.2's 21 becomes 0.21 and the project's 231 becomes 2.31,
        // checked to nine decimals.
        new ExportService().ExportToExcel(Budget(), "Casa", path, moneyDivisor: 100, bodyCurrencySymbol: "UF");
        using var wb = new XLWorkbook(path);
        Assert.Equal(0.21, ExcelTotal(wb, "1.2"), 9);
        Assert.Equal(2.31, ExcelTotal(wb, "Casa"), 9);
    }

    // The editable budget keeps its ".qtk" name and reopens with what it was saved with.
    [Fact]
    public void SavedQtkReopensWithTreeSidecarsAndMetadata()
    {
        var path = Tmp("casa.qtk");
        var chapters = Budget();
        chapters[0].Items[0].Resources[0].EnSetDeMateriales = true;
        chapters[0].Items[0].Resources[0].CodePrefix = "MA";
        chapters[0].Items[0].Resources[0].CodeNumber = 12;
        chapters[0].Items[0].QuantityFormula = "=2*5";
        var linked = chapters[1].SubChapters[0].Items[0];
        linked.SourceScheduleIdValue = 42;
        // Ids run from 1000000 to 1004999, so the last unique id reads "u1004999".
        linked.LinkedElementIds = Enumerable.Range(1_000_000, 5000).Select(i => (long)i).ToList(); // past one cell
        linked.LinkedElementUniqueIds = linked.LinkedElementIds.Select(i => "u" + i).ToList();
        // The breakdown row gives only an element id; after reading back it carries the unique id
        // paired with that element.
        linked.LinkedElementBreakdown = new() { new LinkedElementDetail { ElementId = 1_000_001, Quantity = 2.5 } };
        linked.AcceptedRefValues = new() { ["k"] = 4 };
        // Chapter ids are taken before saving so that the reopened tree can be checked against
        // them.
        var ids = chapters.SelectMany(c => c.GetAllChapters()).Select(c => c.Id).ToList();
        var meta = new ExportService.BudgetFileMetadata { ProjectName = "Casa", ProjectGuid = "g-1", OverheadPercent = 12.5, IvaApplyLabor = false, TaxPercent = 19, Cover3DImageBytes = new byte[] { 1, 2, 3 }, CoverEnabled = true, ClientName = "Ana" };
        var plan = new List<PlanningEntry> { new() { RowId = 1, ItemCode = "1.1", StableId = "s1", Workers = 2, IsManualDates = true } };
        var cal = new WorkCalendar { HoursPerDay = 9, ProjectStart = new DateTime(2026, 3, 2), CustomHolidays = { new DateTime(2026, 3, 9) } };
        new ExportService().SaveToFile(chapters, path, meta, new[] { new AccountingAccount { Code = "A1", Name = "Obra", Cost = 5 } },
            plan, cal, show5D: true);

        // Everything saved above lives inside the one workbook, with no other file in the folder.
        Assert.Equal(new[] { "casa.qtk" }, Directory.GetFiles(Path.GetDirectoryName(path)!).Select(Path.GetFileName));
        var (back, m, accounts, planning, calendar, show5D) = new ExportService().OpenFromFile(path);
        Assert.Equal(new[] { "01", "02" }, back.Select(c => c.Code));
        Assert.Equal("Losas", back[0].SubChapters[0].Name);
        Assert.Equal("Pinturas", back[1].SubChapters[0].Name);
        Assert.Equal(231, back.Sum(c => c.Subtotal), 9);
        var wall = back[0].Items[0];
        Assert.Equal(("Muro", "m2", 10.0, "=2*5"), (wall.CustomName, wall.Unit, wall.Quantity, wall.QuantityFormula));
        Assert.Equal(new[] { ("Ladrillo", "u", ResourceType.Material), ("Albañil", "hh", ResourceType.Labor) },
            wall.Resources.Select(r => (r.Name, r.Unit, r.ResourceType)));
        Assert.Equal(12, wall.Resources[0].CodeNumber);
        var link = back[1].SubChapters[0].Items[0];
        Assert.Equal((42L, 5000, "u1004999", 4.0), (link.SourceScheduleIdValue, link.LinkedElementIds.Count, link.LinkedElementUniqueIds[^1], link.AcceptedRefValues["k"]));
        Assert.Equal(("u1000001", 2.5), (link.LinkedElementBreakdown.Single().UniqueId, link.LinkedElementBreakdown.Single().Quantity));
        // The material set marks the brick resource under its lowercase key.
        Assert.True(MaterialSetTilde.EstaTildado(back, "ladrillo"));
        Assert.Equal(("nota cap", "nota partida"), (back[0].Note, back[0].SubChapters[0].Items[0].Notes));
        Assert.Equal(ids, back.SelectMany(c => c.GetAllChapters()).Select(c => c.Id));
        Assert.Equal(("Casa", "g-1", 12.5, false, true), (m.ProjectName, m.ProjectGuid, m.OverheadPercent, m.IvaApplyLabor, m.BudgetMetaSheetFound));
        Assert.Equal(new byte[] { 1, 2, 3 }, m.Cover3DImageBytes);
        Assert.Equal("A1", accounts.Single().Code);
        Assert.Equal(("s1", 2, true), (planning.Single().StableId, planning.Single().Workers, planning.Single().IsManualDates));
        Assert.Equal((9, new DateTime(2026, 3, 2), true), (calendar!.HoursPerDay, calendar.ProjectStart, show5D));
        Assert.Equal(new DateTime(2026, 3, 9), calendar.CustomHolidays.Single());
        Assert.Equal(new[] { "ladrillo" }, new ExportService().ReadMateriales(path).Select(e => e.Clave));
        var future = Tmp("futuro.qtk");
        // The workbook is loaded from a copy of the bytes, so the .qtk file is not held open while
        // it is edited.
        using (var wb = new XLWorkbook(new MemoryStream(File.ReadAllBytes(path))))
        {
            // The cover is the first sheet and holds the client's name in row 7, column 2.
            Assert.Equal(("Portada", "Ana"), (wb.Worksheet(1).Name, wb.Worksheet(1).Cell(7, 2).GetString()));
            wb.AddWorksheet("_Presupuesto5D");
            // Declaring the written sheets lists "_Presupuesto5D" as data of the file, which the
            // opening below does not know.
            WorkbookCompatibilityGuard.DeclareWrittenSheets(wb);
            using var fs = File.Create(future);
            wb.SaveAs(fs);
        }
        // Through the view-model and a second save, resource codes keep their class prefix.
        OpenAndSave(path);
        // MA keeps its number 12, shown as MA0012, and the labour resource is shown as MO0001.
        Assert.Equal(new[] { "MA0012", "MO0001" }, OpenAndSave(path).Chapters[0].Items[0].Resources.Select(r => r.DisplayCode));
        // A workbook declaring data this version does not know is not opened, so no save can drop it.
        var vm = new BudgetViewModel(null!);
        vm.OpenLinkedFile(future);
        // The refused file leaves no current path and only the default "General" chapter, and the
        // status names the unknown sheet.
        Assert.Equal((null, "General"), (vm.CurrentFilePath, vm.Chapters.Single().Name));
        Assert.Contains("_Presupuesto5D", vm.StatusMessage);
    }

    // Partial IVA scope: only the taxed categories enter the base of the saved budget's IVA row.
    [Fact]
    public void SavedBudgetTaxesOnlyTheCategoriesInScope()
    {
        var path = Tmp("iva.qtk");
        var meta = new ExportService.BudgetFileMetadata { ProjectName = "Casa", TaxPercent = 10, IvaApplyLabor = false };
        new ExportService().SaveToFile(Budget(), path, meta);
        using var wb = new XLWorkbook(new MemoryStream(File.ReadAllBytes(path)));
        var row = wb.Worksheet("Presupuesto").Column(4).CellsUsed().First(c => c.GetString().StartsWith("IVA (10.0%)"));
        Assert.Equal("IVA (10.0%) (Material, Equipos, Subcontratos)", row.GetString());
        // Labour is out of scope, and items 1.2 and 2.1 have no resources, so the base is only
        // 1.1's material: 10 × (2 × 5) = 100, and 10 % of it is 10.
        Assert.Equal(10 * 10 * 0.1, row.CellRight(3).GetDouble(), 9); // material 100 of item 1.1
    }

    // A failed save leaves the earlier file as it was and no temporary copy behind.
    [Fact]
    public void FailedSaveKeepsTheOriginalFile()
    {
        var path = Tmp("casa.qtk");
        new ExportService().SaveToFile(Budget(), path, new ExportService.BudgetFileMetadata { ProjectName = "Casa" });
        var before = File.ReadAllBytes(path);
        var bad = Budget();
        bad[0].Items[0].ElementProgressHistory.Add(new ElementProgressRecord { ModelKey = "m", UniqueId = "u", ProgressPercent = 150 });
        bad[0].Items[0].ElementProgressMedidoSobre = "x";
        // This history row and measurement text make the save fail with an IOException.
        Assert.ThrowsAny<IOException>(() => new ExportService().SaveToFile(bad, path, new ExportService.BudgetFileMetadata()));
        Assert.Equal(before, File.ReadAllBytes(path));
        // The earlier bytes are intact, and the folder holds only the one file.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    // An .xls template with a comma-decimal price text ("12,5"), quantities cleared.
    [Fact]
    public void XlsTemplateImportsChaptersItemsAndResources()
    {
        var path = Tmp("plantilla.xls");
        var hw = new NPOI.HSSF.UserModel.HSSFWorkbook();
        var sh = hw.CreateSheet("Hoja1");
        string[][] rows =
        {
            new[] { "Código", "Nat", "Ud", "Resumen", "CanPres", "PrPres" },
            new[] { "01", "Capítulo", "", "Obra gruesa", "", "" },
            new[] { "01.01", "Subcapítulo", "", "Muros", "", "" },
            new[] { "M1", "Partida", "m2", "Muro", "4", "" },
            new[] { "", "Material", "u", "Ladrillo", "3", "12,5" },
            new[] { "", "Mano de obra", "%", "Leyes sociales", "20", "100" },
        };
        for (int r = 0; r < rows.Length; r++)
        {
            // Rows start two below the top of the sheet, so the import has to find the header
            // lower down.
            var row = sh.CreateRow(r + 2);
            for (int c = 0; c < rows[r].Length; c++) row.CreateCell(c).SetCellValue(rows[r][c]);
        }
        using (var fs = File.Create(path)) hw.Write(fs);

        var chapters = new ExportService().ImportTemplate(path);
        var muros = Assert.Single(Assert.Single(chapters).SubChapters);
        Assert.Equal("Muros", muros.Name);
        var item = Assert.Single(muros.Items);
        // The item's quantity of 4 is cleared to 0 while its unit is kept.
        Assert.Equal(("M1", 0.0, "m2"), (item.Code, item.Quantity, item.Unit));
        Assert.Equal(12.5, item.Resources[0].UnitPrice);
        // The "%" labour line of 20 over 100 becomes a calculated resource on the labour base.
        Assert.True(item.Resources[1].IsCalculated);
        Assert.Equal("Labor", item.Resources[1].CalculationBase);
    }

    // .xlsx templates go through ImportFromExcel: an exported budget reads back as a template.
    [Fact]
    public void XlsxTemplateReadsAnExportedBudget()
    {
        var path = Tmp("plantilla.xlsx");
        new ExportService().ExportToExcel(Budget(), "Casa", path);
        var chapters = new ExportService().ImportTemplate(path);
        Assert.Equal(new[] { "1.1", "1.2", "2.1" }, chapters.SelectMany(c => c.GetAllItems()).Select(i => i.Code));
        Assert.All(chapters.SelectMany(c => c.GetAllItems()), i => Assert.Equal(0, i.Quantity));
        // Quantities are cleared, but 1.1's resources still price it at 2 × 5 + 0.5 × 20 = 20 per
        // unit.
        Assert.Equal(20, chapters[0].Items[0].ComputedUnitCost, 9);
    }

    /// <summary>
    /// Only a draft has no issue time, and every statement carries one line, one observed curve and
    /// one diary note.
    /// </summary>
    private static ProgressStatement Statement(ProgressStatementStatus status = ProgressStatementStatus.Issued, int number = 1)
        => new()
        {
            Status = status, Number = number, ProjectName = "Casa", CutoffDate = new DateTime(2026, 5, 31),
            IssuedAtUtc = status == ProgressStatementStatus.Draft ? null : new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc),
            Responsible = "Ana", WeightBasis = CurveWeightBasis.Cost, CurrencyCode = "CLP", ReferenceTotal = 231, CurrentPercent = 40,
            Lines = { new ProgressStatementLine { Code = "1.1", Name = "Muro", Unit = "m2", Quantity = 10, Weight = 200, CurrentPercent = 40, PreviousPercent = 20 } },
            Curves = { new ProgressCurveSeries { Id = "c", LabelKey = "Real", Unit = "CLP", ReferenceTotal = 231, IsObserved = true,
                Samples = { new ProgressCurveSample { Date = new DateTime(2026, 5, 1), Value = 20 }, new ProgressCurveSample { Date = new DateTime(2026, 5, 31), Value = 92 } } } },
            DiaryNotes = { new ProgressStatementDiaryNote { DateUtc = "2026-05-10", Text = "Hormigonado" } },
        };

    // The statement workbook needs System.Drawing (Windows only in .NET 8) for its chart;
    // elsewhere the export fails before anything is written. Validation runs first everywhere.
    [Fact]
    public void StatementExcelHasItsSheetsOrFailsWithoutWriting()
    {
        var path = Tmp("edp.xlsx");
        var bad = Statement();
        bad.IssuedAtUtc = null;
        // An issued statement without an issue time is refused before any platform check.
        Assert.Throws<InvalidDataException>(() => ProgressStatementExporter.ExportExcel(bad, path));
        if (!OperatingSystem.IsWindows())
        {
            var gdi = Assert.ThrowsAny<Exception>(() => ProgressStatementExporter.ExportExcel(Statement(), path));
            Assert.IsType<PlatformNotSupportedException>(gdi.InnerException);
            // The failure happens before anything is written, so the folder stays empty.
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path)!));
            return;
        }
        ProgressStatementExporter.ExportExcel(Statement(), path);
        using var wb = new XLWorkbook(path);
        Assert.Equal(5, wb.Worksheets.Count);
        // Five sheets, and the second one lists the line's code in row 2, column 2.
        Assert.Equal("1.1", wb.Worksheet(2).Cell(2, 2).GetString());
    }

    // The PDF renders on this machine (MigraDocCore pages plus the curve page drawn with PdfSharpCore).
    [Fact]
    public void StatementPdfHasSummaryAndCurvePages()
    {
        var path = Tmp("edp.pdf");
        ProgressStatementExporter.ExportPdf(Statement(), path);
        // Import mode is enough to count the pages.
        var doc = PdfSharpCore.Pdf.IO.PdfReader.Open(path, PdfSharpCore.Pdf.IO.PdfDocumentOpenMode.Import);
        Assert.True(doc.PageCount >= 2);
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    // Issued statements are archived per project; recovery returns the ones the document lost,
    // and a tampered archive entry is refused.
    [Fact]
    public void ArchiveRecoversMissingIssuedStatementsAndRefusesTamperedEntries()
    {
        var project = Guid.NewGuid().ToString();
        var first = Statement();
        var second = Statement(number: 2);
        // Two issued statements and a draft are archived for the project.
        ProgressStatementArchive.SaveCommitted(project, new[] { first, second, Statement(ProgressStatementStatus.Draft, 0) });
        var recovery = ProgressStatementArchive.Recover(project, new[] { first });
        Assert.True(recovery.HasRecovery);
        // The document holds only first, so recovery returns second alone and leaves the draft
        // out.
        Assert.Equal(second.Id, Assert.Single(recovery.MissingIssued).Id);

        var clash = Statement(number: 2);
        // A different statement reusing number 2 clashes with the archived one and is refused.
        Assert.Equal("L_ProgressArchive_ConflictingNumber",
            Assert.Throws<InvalidDataException>(() => ProgressStatementArchive.SaveCommitted(project, new[] { clash })).Message);
        // The archive folder is named by the project GUID in "N" format under the data folder.
        var file = Directory.GetFiles(CarpetaDeDatos.En("progress-statements", Guid.Parse(project).ToString("N")), "*.json").First();
        // Changing the project name inside an archived file makes recovery reject the archive as
        // corrupt.
        File.WriteAllText(file, File.ReadAllText(file).Replace("Casa", "Otra"));
        Assert.Equal("L_ProgressArchive_Corrupt",
            Assert.Throws<InvalidDataException>(() => ProgressStatementArchive.Recover(project, Array.Empty<ProgressStatement>())).Message);
        Directory.Delete(Path.GetDirectoryName(file)!, true);
    }

    // A rectified statement, written by the save, is read back by recovery and later saves.
    [Fact]
    public void ArchiveReadsBackRectifiedStatements()
    {
        var project = Guid.NewGuid().ToString();
        var rectified = Statement(ProgressStatementStatus.Rectified);
        ProgressStatementArchive.SaveCommitted(project, new[] { rectified });
        // A rectified statement counts as issued for recovery.
        Assert.Equal(rectified.Id, Assert.Single(ProgressStatementArchive.Recover(project, Array.Empty<ProgressStatement>()).MissingIssued).Id);
        // Saving the rectified statement beside a new number 2 goes through without a number
        // clash.
        ProgressStatementArchive.SaveCommitted(project, new[] { rectified, Statement(number: 2) });
        Directory.Delete(CarpetaDeDatos.En("progress-statements", Guid.Parse(project).ToString("N")), true);
    }

    // Chapter ids and the per-element progress history come back through the saved workbook;
    // an edited history row is refused.
    [Fact]
    public void ChapterIdsAndElementProgressHistoryRoundTrip()
    {
        var path = Tmp("h.qtk");
        var chapters = Budget();
        var item = chapters[0].Items[0];
        // Element 7 gets 50 % with its model key and measurement text, and a matching history row
        // is added.
        item.ElementProgress[7] = 50;
        item.ElementProgressModelKey = "m";
        item.ElementProgressMedidoSobre = "2026-05";
        item.ElementProgressHistory.Add(new ElementProgressRecord { ModelKey = "m", UniqueId = "u-7", ProgressPercent = 50 });
        new ExportService().SaveToFile(chapters, path, new ExportService.BudgetFileMetadata());
        var back = new ExportService().OpenFromFile(path).Chapters;
        Assert.Equal(chapters[1].SubChapters[0].Id, back[1].SubChapters[0].Id);
        Assert.Equal(50, back[0].Items[0].ElementProgress[7]);
        Assert.Equal("u-7", Assert.Single(back[0].Items[0].ElementProgressHistory).UniqueId);
        // Through the view-model and a second save both stay; a chapter renamed in the file gets a
        // new identity, and the open tells the window.
        OpenAndSave(path);
        var vm = OpenAndSave(path);
        Assert.Equal(chapters[1].SubChapters[0].Id, vm.Chapters[1].SubChapters[0].Id);
        Assert.Equal("u-7", Assert.Single(vm.Chapters[0].Items[0].ElementProgressHistory).UniqueId);
        using (var book = new XLWorkbook(new MemoryStream(File.ReadAllBytes(path))))
        {
            var cell = book.Worksheet("Presupuesto").CellsUsed().First(c => c.GetString().EndsWith("Pinturas"));
            // Renaming "Pinturas" in the sheet breaks the link to its saved chapter identity.
            cell.Value = cell.GetString().Replace("Pinturas", "Otra");
            using var fs = File.Create(path);
            book.SaveAs(fs);
        }
        var reopened = new BudgetViewModel(null!);
        reopened.OpenLinkedFile(path);
        // The open reports the chapter-identity warning formatted with 1 and 4; Budget has four
        // chapters, and one is renamed here.
        Assert.StartsWith(string.Format(L10n.Get(ChapterIdSheet.ClaveAviso), 1, 4), reopened.StatusMessage);

        using var wb = new XLWorkbook(new MemoryStream(File.ReadAllBytes(path)));
        wb.Worksheet("_ElementProgressHistory").Cell(2, 4).Value = "60";
        // Changing the history row's percent to "60" makes the restore throw an IOException.
        Assert.Throws<IOException>(() => ElementProgressHistorySheet.Restore(wb, Budget()));
        var renamed = Budget();
        renamed[1].SubChapters[0].Name = "Otra";
        var result = ChapterIdSheet.Apply(renamed, ChapterIdSheet.Read(wb));
        // Applying the saved ids to a fresh tree with the renamed chapter gives exactly one new
        // identity.
        Assert.Equal(1, result.CapitulosConIdentidadNueva);
    }

    // An editable budget, the open document or a workbook with unknown declared data is never
    // overwritten by a report; a plain report is.
    [Fact]
    public void ExportTargetGuardRefusesEditableBudgetsAndUnknownData()
    {
        var budget = Tmp("casa.xlsx");
        new ExportService().SaveToFile(Budget(), budget, new ExportService.BudgetFileMetadata());
        // A saved budget is an editable workbook, and no report may overwrite it.
        Assert.Equal("EditableWorkbook", Assert.Throws<WorkbookExportTargetException>(() => WorkbookExportTargetGuard.AssertCanExport(budget)).Reason);
        var report = Tmp("reporte.xlsx");
        // A target equal to the open document is refused before the file even exists.
        Assert.Equal("CurrentDocument", Assert.Throws<WorkbookExportTargetException>(() => WorkbookExportTargetGuard.AssertCanExport(report, report)).Reason);
        new ExportService().ExportToExcel(Budget(), "Casa", report);
        // An exported report passes the guard and can be overwritten.
        WorkbookExportTargetGuard.AssertCanExport(report);

        using (var wb = new XLWorkbook())
        {
            wb.AddWorksheet("Hoja");
            wb.AddWorksheet("_Futuro");
            WorkbookCompatibilityGuard.DeclareWrittenSheets(wb);
            wb.SaveAs(report);
        }
        Assert.Equal(new[] { "_Futuro" }, Assert.Throws<UnsupportedWorkbookDataException>(() => WorkbookCompatibilityGuard.AssertSupported(report)).Sheets);
        // The declared "_Futuro" sheet is reported as unknown data, and the export guard treats
        // the file as editable.
        Assert.Equal("EditableWorkbook", Assert.Throws<WorkbookExportTargetException>(() => WorkbookExportTargetGuard.AssertCanExport(report)).Reason);
        File.WriteAllText(report, "no es un libro");
        // Text that is not a workbook is refused as unreadable.
        Assert.Equal("UnreadableTarget", Assert.Throws<WorkbookExportTargetException>(() => WorkbookExportTargetGuard.AssertCanExport(report)).Reason);
    }

    // Baselines with their frozen resources are read back from the saved budget (saved beside
    // payment states, a clamped progress history and a capped diary text).
    [Fact]
    public void BaselinesReadBackWithTheirResources()
    {
        var path = Tmp("b.qtk");
        var entry = new BaselineEntry { Code = "1.1", Name = "Muro", Unit = "m2", Quantity = 10, UnitCost = 20, Total = 200, ChapterPath = "c0" };
        entry.Resources.Add(new BaselineResource { Code = "R1", Name = "Ladrillo", Quantity = 2, UnitPrice = 5, Total = 10, Type = "Material", IsCalculated = true });
        var bl = new BudgetBaseline { Name = "Oferta", Timestamp = new DateTime(2026, 1, 2, 3, 4, 5) };
        bl.Entries.Add(entry);
        var edp = new PaymentState { Number = 1, Date = new DateTime(2026, 6, 1), Lines = { new PaymentStateLine { ItemCode = "1.1", AccumulatedPercent = 50, FrozenQuantity = 10 } } };
        new ExportService().SaveToFile(Budget(), path, new ExportService.BudgetFileMetadata(), paymentStates: new[] { edp }, baselines: new[] { bl },
            progressHistory: new[] { new ProgressSnapshot { Date = new DateTime(2026, 5, 1), ByItemCode = { ["1.1"] = 140 } },
                new ProgressSnapshot { Date = new DateTime(2026, 5, 8), ByRowId = { [3] = 40 }, RowCode = { [3] = "1.1" }, RowWorkers = { [3] = 2 } } },
            diaryEntries: new[] { new DiaryEntry { DateUtc = "2026-05-02", Text = new string('x', 30001) } });
        using (var wb = new XLWorkbook(new MemoryStream(File.ReadAllBytes(path))))
        {
            Assert.Equal(50, wb.Worksheet("_PaymentLines").Cell(2, 3).GetDouble());
            // The history's 140 is stored as 100.
            Assert.Equal(100, wb.Worksheet("_ProgressHistory").Cell(2, 3).GetDouble());
            // The diary text of 30001 characters is stored as 30000.
            Assert.Equal(30000, wb.Worksheet("_Diary").Cell(2, 4).GetString().Length);
        }
        var read = Assert.Single(new ExportService().ReadBaselines(path));
        Assert.Equal(("Oferta", bl.Timestamp), (read.Name, read.Timestamp));
        var e = Assert.Single(read.Entries);
        Assert.Equal((200.0, "c0"), (e.Total, e.ChapterPath));
        Assert.Equal(("Ladrillo", true), (e.Resources.Single().Name, e.Resources.Single().IsCalculated));
        // Opened through the view-model and saved again, the file keeps them, the diary and the history.
        OpenAndSave(path);
        var vm = OpenAndSave(path);
        Assert.True(vm.HasBaselines);
        Assert.Equal("Ladrillo", new ExportService().ReadBaselines(path).Single().Entries.Single().Resources.Single().Name);
        Assert.Equal(("2026-05-02", 30000), (vm.DiaryEntries.Single().DateUtc, vm.DiaryEntries.Single().Text!.Length));
        Assert.Equal((100.0, 40.0, "1.1", 2), (vm.ProgressHistory[0].ByItemCode["1.1"], vm.ProgressHistory[1].ByRowId[3],
            vm.ProgressHistory[1].RowCode[3], vm.ProgressHistory[1].RowWorkers[3]));
        // A missing file gives no baselines.
        Assert.Empty(new ExportService().ReadBaselines(Tmp("none.qtk")));
    }

    // A lock held elsewhere is not taken (nothing may be written); the disk seal tells a
    // missing file from a readable one.
    [Fact]
    public void SharedFileLockIsExclusiveAndDiskSealReadsContent()
    {
        var path = Tmp("compartido.json");
        // The shorter wait keeps the failed lock attempt quick and is reset when disposed.
        using var wait = ArchivoCompartido.EsperaParaPruebas(TimeSpan.FromMilliseconds(100));
        // A missing file has no seal, which reads as (true, null).
        Assert.Equal((true, (string?)null), ArchivoCompartido.SelloDelDisco(path));
        File.WriteAllText(path, "hola");
        // The seal read from disk matches the seal of the text written.
        Assert.Equal(ArchivoCompartido.SelloDelTexto("hola"), ArchivoCompartido.SelloDelDisco(path).Sello);

        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // The holder keeps its lease until release is set, so the main thread's attempt runs while
        // the lock is taken.
        var holder = new Thread(() =>
        {
            using var lease = ArchivoCompartido.Candado(path);
            held.Set();
            release.Wait();
        });
        holder.Start();
        held.Wait();
        // The second lease is not taken, and disposing it writes nothing.
        using (var second = ArchivoCompartido.Candado(path)) Assert.False(second.Tomado);
        release.Set();
        holder.Join();
        using var third = ArchivoCompartido.Candado(path);
        // After the holder's lease is disposed, the lock can be taken again.
        Assert.True(third.Tomado);
    }
}
