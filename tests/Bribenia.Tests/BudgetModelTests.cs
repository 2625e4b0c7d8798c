/*
 * Checks the budget model with xUnit facts. The facts cover item unit costs built from resources
 * and split by resource type, chapter subtotals over sub-chapters, and a percent resource priced
 * from its base. They also cover the view-model's totals and unsaved flag, reconciling and
 * recoding a chart of accounts, shared-code proposals, and numeric cell entry. Res and Item build
 * the fixtures, and each fact builds its own tree, so the facts share no state.
 */
using System.Globalization;
using Bribenia.Helpers;
using Bribenia.Models;
using Bribenia.Services;
using Bribenia.ViewModels;
using Xunit;

namespace Bribenia.Tests;

public class BudgetModelTests
{
    internal static BudgetResource Res(string name, ResourceType type, double qty, double price, string unit = "u", string? account = null)
        => new() { Name = name, Unit = unit, ResourceType = type, Quantity = qty, UnitPrice = price, AccountCode = account };

    /// <summary>
    /// Item sets TypeName to the code and adds the resources one by one to the item's Resources
    /// list.
    /// </summary>
    internal static BudgetItem Item(string code, double qty, params BudgetResource[] resources)
    {
        var item = new BudgetItem { Code = code, TypeName = code, Quantity = qty };
        foreach (var r in resources) item.Resources.Add(r);
        return item;
    }

    // Unit cost from resources, totals by type, chapter subtotals over sub-chapters.
    [Fact]
    public void PricesItemsAndChaptersByResourceType()
    {
        // Unit cost is 2·5 + 0.5·20 + 0.1·30 + 1·4 = 27, so 10 units cost 270, and the type totals
        // are 100, 100, 30 and 40.
        var wall = Item("1.1", 10, Res("Brick", ResourceType.Material, 2, 5), Res("Mason", ResourceType.Labor, 0.5, 20),
            Res("Crane", ResourceType.Equipment, 0.1, 30), Res("Paint", ResourceType.Subcontract, 1, 4));
        // With no resources, the item's cost comes from its typed UnitCost: 3·7 = 21.
        var manual = new BudgetItem { Code = "2.1", Quantity = 3, UnitCost = 7 };
        var root = new BudgetChapter { Code = "01", Name = "Obra" };
        var sub = new BudgetChapter { Code = "01.01", Name = "Muros" };
        root.SubChapters.Add(sub);
        sub.Items.Add(wall);
        root.Items.Add(manual);

        Assert.Equal(27, wall.ComputedUnitCost, 9);
        Assert.Equal(270, wall.TotalCost, 9);
        Assert.Equal((100, 100, 30, 40), (wall.MaterialTotal, wall.LaborTotal, wall.EquipmentTotal, wall.SubcontractTotal));
        Assert.Equal(21, manual.TotalCost, 9);
        // 270 from the sub-chapter plus 21 from the root's own item gives 291. Only the wall
        // carries material, so the material subtotal is 100.
        Assert.Equal(291, root.Subtotal, 9);
        Assert.Equal(100, root.MaterialSubtotal, 9);
        Assert.Equal(2, root.ItemCount);
        // The chapter's own items come before those of its sub-chapters.
        Assert.Equal(new[] { manual, wall }, root.GetAllItems());
        Assert.Same(sub, root.FindChapterContaining(wall));
        Assert.Equal(("Capítulo", "Subcapítulo", "01.01"), (root.Nivel, sub.Nivel, sub.CodigoPresupuesto));

        // The view-model's totals (and its unsaved flag) follow a quantity typed in a cell, resources
        // added and an item deleted from the window.
        var vm = new BudgetViewModel(null!);
        var cell = vm.CreateChildInChapter(vm.Chapters[0])!;
        cell.Quantity = 10;
        var brick = Res("Brick", ResourceType.Material, 2, 5);
        vm.AddResourceToItem(cell, brick);
        vm.AddResourceToItem(cell, Res("Mason", ResourceType.Labor, 0.5, 20));
        // The flag is cleared first so that the assertion proves the later quantity edit sets it
        // again.
        vm.HasUnsavedChanges = false;
        brick.Quantity = 4;
        // With brick at 4·5 = 20 and mason at 0.5·20 = 10, the unit cost is 30, and 10 units give
        // 300, of which 200 is material and 100 is labor.
        Assert.Equal((300.0, 200.0, 100.0, true), (vm.DirectCost, vm.MaterialTotal, vm.LaborTotal, vm.HasUnsavedChanges));
        // Removing the only item through ApplyTreeEdit returns true and brings the totals back to
        // zero.
        Assert.True(vm.ApplyTreeEdit(() => vm.Chapters[0].Items.Remove(cell)));
        Assert.Equal((0.0, 0.0), (vm.DirectCost, vm.MaterialTotal));
    }

    [Fact]
    public void CalculatedResourceIsAPercentOfItsBaseAndFollowsIt()
    {
        var labor = Res("Mason", ResourceType.Labor, 2, 10);
        var tools = new BudgetResource { Name = "Tools", Unit = "%", ResourceType = ResourceType.Equipment, Quantity = 5, IsCalculated = true, CalculationBase = "Labor" };
        var item = Item("A", 1, Res("Brick", ResourceType.Material, 1, 100), labor, tools);

        // Its price is the labor's cost, 2·10 = 20, and at 5 % it adds 1, so the item costs 100 +
        // 20 + 1 = 121. Once labor is 4·10 = 40, the item costs 100 + 40 + 2 = 142.
        Assert.Equal(20, tools.UnitPrice, 9);   // base: the labor only
        Assert.Equal(121, item.ComputedUnitCost, 9);
        labor.Quantity = 4;                     // the base follows its resources
        Assert.Equal(142, item.ComputedUnitCost, 9);
        Assert.Same(item, tools.Parent);

        // The clone gets a new Id and its own resources, each with its Parent set to the clone.
        var copy = item.Clone();
        Assert.NotEqual(item.Id, copy.Id);
        Assert.NotSame(item.Resources[0], copy.Resources[0]);
        Assert.Equal(142, copy.ComputedUnitCost, 9);
        Assert.Same(copy, copy.Resources[2].Parent);
    }

    // Reconcile, recode an account, names for a code, copy an account to the resource's twins.
    [Fact]
    public void ChartOfAccountsReconcilesRecodesResolvesAndPropagates()
    {
        var a = Res("Brick", ResourceType.Material, 1, 10, account: "100");
        var b = Res("Mason", ResourceType.Labor, 1, 5, account: "999");
        var c = Res("Glue", ResourceType.Material, 1, 2);
        var twin = Res(" BRÍCK ", ResourceType.Material, 3, 9, unit: "U.");
        var chapter = new BudgetChapter();
        chapter.Items.Add(Item("1", 2, a, b, c));
        chapter.Items.Add(Item("2", 1, twin));
        chapter.Items.Add(new BudgetItem { Quantity = 1, UnitCost = 4 });
        var accounts = new List<AccountingAccount> { new() { Code = "100", Name = "Obra" }, new() { Code = "200", Name = "Taller" } };

        var r = PlanDeCuentas.Conciliar(new[] { chapter }, accounts);
        // 20 is Brick under code 100 (1·10·2). 10 is Mason under 999, which is not in the chart.
        // 31 is Glue (4) plus the twin (27), both without an account. 4 is the item with no
        // resources. The total is 65.
        Assert.Equal((20, 10, 4 + 27, 4, 65), (r.EnElPlan, r.FueraDelPlan, r.SinCuenta, r.SinDesglose, r.CostoDirecto));
        Assert.Equal(r.CostoDirecto, r.TotalConciliado, 9);

        // Recoding 100 to 300 moves only Brick; the 999 account and the missing account stay as
        // they are.
        var edit = AccountEditing.Apply(accounts, new[] { chapter }, accounts[0], "300", "Obra civil");
        Assert.True(edit.Accepted);
        Assert.Equal(1, edit.ReassignedResources);
        Assert.Equal(("300", "999", (string?)null), (a.AccountCode, b.AccountCode, c.AccountCode));
        // " 300 " is taken as 300 after trimming, so it collides with the account just recoded.
        Assert.Equal(AccountEditError.DuplicateCode, AccountEditing.Apply(accounts, new[] { chapter }, accounts[1], " 300 ", "X").Error);

        accounts.Add(new AccountingAccount { Code = "300 ", Name = "Taller" });
        // Codes equal after trimming resolve to their names joined by " / ".
        Assert.Equal("Obra civil / Taller", AccountNameResolver.Resolve("300", accounts));

        // The twin differs from Brick only in case, accent, spaces and a trailing dot in its unit,
        // and it gets the trimmed code too, so 2 resources change. A second call changes nothing
        // and returns 0.
        Assert.Equal(2, CuentaDelInsumo.Aplicar(new[] { chapter }, a, " 400 "));
        Assert.Equal(("400", "400"), (a.AccountCode, twin.AccountCode));
        Assert.Equal(0, CuentaDelInsumo.Aplicar(new[] { chapter }, a, "400"));
    }

    [Fact]
    public void AccountRecodeIsRefusedWhenTheOldCodeIsShared()
    {
        var r = Res("Brick", ResourceType.Material, 1, 10, account: "100");
        var chapter = new BudgetChapter();
        chapter.Items.Add(Item("1", 1, r));
        var accounts = new[] { new AccountingAccount { Code = "100", Name = "A" }, new AccountingAccount { Code = "100 ", Name = "B" } };
        var result = AccountEditing.Apply(accounts, new[] { chapter }, accounts[0], "500", "A");
        // "100" and "100 " are the same code after trimming, so the recode is refused and neither
        // the account nor the resource changes.
        Assert.Equal(AccountEditError.AmbiguousPreviousCode, result.Error);
        Assert.Equal(("100", "100"), (accounts[0].Code, r.AccountCode));
    }

    // Figures of a shared-code proposal.
    [Fact]
    public void SharedCodeProposalFigures()
    {
        var code = new CodigoCruzado
        {
            Prefijo = "MAT", CodeNumber = 7,
            Caras = new[]
            {
                new CaraDeCodigo { Nombre = "Cemento", Unidad = "kg", Recursos = new[] { new BudgetResource(), new BudgetResource() } },
                new CaraDeCodigo { Nombre = " CEMENTO ", Unidad = "bolsa", Recursos = new[] { new BudgetResource() } },
            },
        };
        // The number is padded to four digits after the prefix. The occurrences are 2 + 1. The
        // names match apart from case and spaces, so only the unit differs.
        Assert.Equal(("MAT0007", 3, true), (code.Codigo, code.TotalOcurrencias, code.SoloDifiereLaUnidad));
        Assert.False(new CodigoCruzado { Caras = new[] { new CaraDeCodigo { Nombre = "Arena" }, new CaraDeCodigo { Nombre = "Grava" } } }.SoloDifiereLaUnidad);
    }

    // A typed formula (comma decimals too) becomes its value, a broken one is refused; thousands
    // only in groups of three, integer columns take no fraction, the keypad's decimal key types the
    // culture's separator.
    [Fact]
    public void NumericCellEntryEvaluatesFormulasAndChecksThousandsAndTheKeypadDecimal()
    {
        var es = CultureInfo.GetCultureInfo("es-ES");
        // With a comma decimal, 2·3.5 + 1 evaluates to 8.
        Assert.Equal(new BudgetNumericEditResult(true, true, "8"), BudgetNumericEdit.Normalize("=2*3,5+1", typeof(double), es));
        Assert.False(BudgetNumericEdit.Normalize("=2*", typeof(double?), es).IsValid);
        Assert.False(BudgetNumericEdit.Normalize("=1/0", typeof(double), es).IsValid);
        // Thousands are accepted in groups of three and the text is kept trimmed. "12.34" is
        // refused because its group has two digits.
        Assert.Equal(new BudgetNumericEditResult(true, true, "1.234,5"), BudgetNumericEdit.Normalize(" 1.234,5 ", typeof(double), es));
        Assert.False(BudgetNumericEdit.Normalize("12.34", typeof(double), es).IsValid);
        Assert.False(BudgetNumericEdit.Normalize("2,5", typeof(int?), es).IsValid);
        // A string column takes the text as it is and still marks it valid.
        Assert.Equal(new BudgetNumericEditResult(false, true, "abc"), BudgetNumericEdit.Normalize("abc", typeof(string), es));
        // The numpad key gives the culture's separator. Nothing is substituted when the key is not
        // from the numpad or when the culture already uses ".".
        Assert.Equal(",", TeclaDecimalDelNumpad.Sustituto(".", true, es));
        Assert.Null(TeclaDecimalDelNumpad.Sustituto(".", false, es));
        Assert.Null(TeclaDecimalDelNumpad.Sustituto(".", true, CultureInfo.InvariantCulture));
    }
}
