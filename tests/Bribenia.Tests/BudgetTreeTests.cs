/*
 * Exercises the budget tree's editing services on small hand-built chapter trees: cross-branch cut
 * plans, batch moves up, down, in and out, wrapping an item in a new chapter, outline expansion
 * levels and chapter id checks. Edits that must recode the tree go through
 * BudgetViewModel.ApplyTreeEdit, which also records the undo steps used later, while some calls go
 * straight to a service to check only the raw move. Plans are built from the current tree and
 * applied afterwards, and several tests change the tree between those two steps to check that a
 * stale plan leaves everything as it was.
 */
using System.Collections.ObjectModel;
using Bribenia.Models;
using Bribenia.Services;
using Bribenia.ViewModels;
using Xunit;
using static Bribenia.Tests.BudgetModelTests;

namespace Bribenia.Tests;

public class BudgetTreeTests
{
    /// <summary>
    /// Both Code and Name take the given code, and the items are added in argument order; callers
    /// attach sub-chapters themselves.
    /// </summary>
    private static BudgetChapter Chapter(string code, params BudgetItem[] items)
    {
        var c = new BudgetChapter { Code = code, Name = code };
        foreach (var i in items) c.Items.Add(i);
        return c;
    }

    // Items cut from two branches land after the destination in tree order; resources move
    // between items and both items are repriced. Dropped in the window, codes (and the planning row's)
    // follow the new places and the totals the moved resource.
    [Fact]
    public void CutMovesItemsAcrossBranchesAndResourcesBetweenItems()
    {
        // d is built with 2 where the others have 1; the later direct cost of 20 for d's unit cost
        // of 10 rests on that.
        BudgetItem a = Item("a", 1), b = Item("b", 1), c = Item("c", 1), d = Item("d", 2);
        var one = Chapter("01", a, b);
        var sub = Chapter("01.01", c);
        one.SubChapters.Add(sub);
        var two = Chapter("02", d);
        var roots = new ObservableCollection<BudgetChapter> { one, two };
        // The constructor gets null, and Chapters is swapped for the test tree so that
        // ApplyTreeEdit and undo work on these roots.
        var vm = new BudgetViewModel(null!) { Chapters = roots };
        // The row is linked both ways and registered in PlanningEntries, which lets the recoding
        // carry b's new code into the row.
        var row = new PlanningEntry { ItemCode = "b", BudgetReference = b };
        b.PlanningData = row;
        vm.PlanningEntries.Add(row);

        // The selection spans chapter one and its sub-chapter, and the destination is item d;
        // nothing moves until Apply runs.
        var plan = BudgetTreeCutService.CreatePlan(roots, new object[] { b, c }, d);
        Assert.NotNull(plan);
        Assert.True(vm.ApplyTreeEdit(plan!.Apply));
        Assert.Equal(new[] { d, c, b }, two.Items);   // c comes before b in the tree walk
        // Chapter 01 keeps sub-chapter 01.01 first, so its one remaining item a takes 01.02; in
        // chapter 02, d, c and b number 01 to 03, and the row copies b's code.
        Assert.Equal(new[] { "01.02", "02.01", "02.02", "02.03", "02.03" }, new[] { a.Code, d.Code, c.Code, b.Code, row.ItemCode });
        Assert.Equal(new[] { a }, one.Items);
        Assert.Empty(sub.Items);
        // Once the tree no longer matches what the plan recorded, a second Apply returns false.
        Assert.False(plan.Apply());

        var brick = Res("Brick", ResourceType.Material, 1, 10);
        a.Resources.Add(brick);
        // A resource and an item together give no plan at all.
        Assert.Null(BudgetTreeCutService.CreatePlan(roots, new object[] { brick, d }, a));   // mixed selection
        Assert.True(vm.ApplyTreeEdit(BudgetTreeCutService.CreatePlan(roots, new object[] { brick }, d)!.Apply));
        // a loses its only resource and drops to 0; d gets 1 × 10 = 10 per unit, and 10 × 2 = 20
        // is the whole direct cost, so the other items add nothing.
        Assert.Equal((0.0, 10.0, 20.0), (a.ComputedUnitCost, d.ComputedUnitCost, vm.DirectCost));
        Assert.Same(d, brick.Parent);
        // The first undo reverses the resource move and the second reverses the cut, so the row's
        // code returns to "b".
        vm.UndoCommand.Execute(null);
        vm.UndoCommand.Execute(null);
        Assert.Equal("b", row.ItemCode);
    }

    [Fact]
    public void CutPlanIsRefusedAfterTheTreeChanged()
    {
        BudgetItem a = Item("a", 1), b = Item("b", 1);
        var roots = new ObservableCollection<BudgetChapter> { Chapter("01", a), Chapter("02", b) };
        var plan = BudgetTreeCutService.CreatePlan(roots, new object[] { a }, roots[1]);
        // Adding an item to the destination after the plan was built makes it stale; Apply
        // refuses, and a stays in chapter 01.
        roots[1].Items.Add(Item("x", 1));
        Assert.False(plan!.Apply());
        Assert.Equal(new[] { a }, roots[0].Items);
    }

    // A block moves up as a unit; in/out change the level; a stale plan changes nothing. Moved in
    // the window, chapters and items are recoded by their new places.
    [Fact]
    public void BatchMoveUpInAndOut()
    {
        BudgetItem a = Item("a", 1), b = Item("b", 1), c = Item("c", 1), d = Item("d", 1);
        var one = Chapter("01", a, b, c, d);
        var two = Chapter("02");
        var roots = new ObservableCollection<BudgetChapter> { one, two };
        var vm = new BudgetViewModel(null!) { Chapters = roots };

        // The selection is given as d, b. From a, b, c, d, b moves up to b, a, c, d and d moves up
        // to b, a, d, c, so each selected item rises one place.
        Assert.True(vm.ApplyTreeEdit(() => BudgetTreeBatchMoveService.Move(roots, new object[] { d, b }, TreeMoveDirection.Up)));
        Assert.Equal(new[] { b, a, d, c }, one.Items);
        Assert.Equal(new[] { "01.01", "01.02", "01.03", "01.04" }, one.Items.Select(i => i.Code));
        // b already heads the list, so it cannot go up, and an item and a chapter selected
        // together cannot move down.
        Assert.False(BudgetTreeBatchMoveService.CanMove(roots, new object[] { b }, TreeMoveDirection.Up));
        Assert.False(BudgetTreeBatchMoveService.CanMove(roots, new object[] { b, two }, TreeMoveDirection.Down));

        // Moving In puts chapter two under the preceding root one; it becomes sub-chapter 01.01,
        // so b, numbered after it, becomes 01.02.
        Assert.True(vm.ApplyTreeEdit(() => BudgetTreeBatchMoveService.Move(roots, new object[] { two }, TreeMoveDirection.In)));
        Assert.Equal(new[] { one }, roots);
        Assert.False(two.IsRoot);
        Assert.Equal(("01.01", "01.02"), (two.Code, b.Code));
        // These calls skip the view-model, so only the structure is checked. With two now under
        // one, In places a and c inside two, and Out returns two to the roots after one.
        Assert.True(BudgetTreeBatchMoveService.Move(roots, new object[] { a, c }, TreeMoveDirection.In));
        Assert.Equal(new[] { a, c }, two.Items);
        Assert.True(BudgetTreeBatchMoveService.Move(roots, new object[] { two }, TreeMoveDirection.Out));
        Assert.Equal(new[] { one, two }, roots);
        Assert.True(two.IsRoot);
        Assert.Equal("Capítulo", two.Nivel);

        // Chapter one now holds b, d. The plan to move b down is built, then the swap to d, b
        // makes it stale, so Apply returns false and the order stays.
        var stale = BudgetTreeBatchMoveService.CreatePlan(roots, new object[] { b }, TreeMoveDirection.Down);
        one.Items.Move(0, 1);
        Assert.False(stale!.Apply());
        Assert.Equal(new[] { d, b }, one.Items);
    }

    // The item is wrapped in a new chapter, under its old parent or as a new root after it.
    [Fact]
    public void WrapItemInNewChapter()
    {
        var item = new BudgetItem { Code = "01.002", TypeName = "Muro", CustomName = "Muro norte" };
        var parent = Chapter("01.01", item);
        var root = Chapter("01");
        root.SubChapters.Add(parent);
        var roots = new ObservableCollection<BudgetChapter> { root, Chapter("02") };

        // With atRoot false the wrapper copies the item's code and custom name, becomes parent's
        // only sub-chapter and takes the item from parent's item list.
        var wrapper = BudgetTreeGroupingService.WrapItem(roots, item, atRoot: false)!;
        Assert.Equal(("01.002", "Muro norte"), (wrapper.Code, wrapper.Name));
        Assert.Same(wrapper, parent.SubChapters.Single());
        Assert.Equal(new[] { item }, wrapper.Items);
        Assert.Empty(parent.Items);

        // The item now sits inside wrapper under root 01; wrapping at the root puts the new
        // chapter right after 01, at index 1.
        var top = BudgetTreeGroupingService.WrapItem(roots, item, atRoot: true)!;
        Assert.Same(top, roots[1]);
        Assert.True(top.IsRoot);
        // An item that is not in the tree gives null.
        Assert.Null(BudgetTreeGroupingService.WrapItem(roots, new BudgetItem(), true));
    }

    // Outline levels open and close chapters and items.
    [Fact]
    public void OutlineLevels()
    {
        var item = Item("i", 1);
        var deep = Chapter("01.01.01");
        var sub = Chapter("01.01", item);
        sub.SubChapters.Add(deep);
        var root = Chapter("01");
        root.SubChapters.Add(sub);
        var all = new[] { root };

        // At the sub-chapter level only the root opens; sub, deep and the item stay closed.
        EsquemaDelArbol.Aplicar(all, EsquemaDelArbol.DesdeClave(EsquemaDelArbol.ClaveHastaSubcapitulos));
        Assert.Equal((true, false, false, false), (root.IsExpanded, sub.IsExpanded, deep.IsExpanded, item.IsExpanded));
        EsquemaDelArbol.Aplicar(all, NivelDeEsquema.HastaPartidas);
        Assert.Equal((true, true, false), (sub.IsExpanded, deep.IsExpanded, item.IsExpanded));
        // The unknown key "?" resolves to a level that opens items as well.
        EsquemaDelArbol.Aplicar(all, EsquemaDelArbol.DesdeClave("?"));
        Assert.True(item.IsExpanded);
        EsquemaDelArbol.Aplicar(all, NivelDeEsquema.SoloCapitulos);
        // SoloCapitulos closes the chapters, and the test expects the item's expanded flag to stay
        // true.
        Assert.Equal((false, false, true), (root.IsExpanded, sub.IsExpanded, item.IsExpanded));
        Assert.Equal(EsquemaDelArbol.ClaveTodo, EsquemaDelArbol.AClave(NivelDeEsquema.Todo));
    }

    // Repeated or blank ids are found at any depth and regenerated; lookups refuse ambiguity.
    [Fact]
    public void ChapterIdIntegrity()
    {
        var sub = new BudgetChapter { Id = "x" };
        var root = new BudgetChapter { Id = "x" };
        root.SubChapters.Add(sub);
        var blank = new BudgetChapter { Id = " " };
        var ok = new BudgetChapter { Id = "ok" };
        var roots = new[] { root, blank, ok };

        // "x" repeats across depths (root and its sub), and the blank " " is reported as "", so
        // both ids are listed once each.
        Assert.Equal(new[] { "x", "" }, ChapterIdentity.IdsRepetidosOVacios(roots));
        // Lookup by a repeated id gives null instead of picking one.
        Assert.Null(ChapterIdentity.BuscarPorId(roots, "x"));
        Assert.Same(ok, ChapterIdentity.BuscarPorId(roots, "ok"));
        // Three chapters get new ids: both "x" chapters and the blank one, while "ok" keeps its
        // id.
        Assert.Equal(3, ChapterIdentity.RegenerarRepetidas(roots));
        Assert.True(ChapterIdentity.SonUnicos(roots));
        Assert.Equal("ok", ok.Id);
        // Paths come from positions in a depth-first walk: root c0, its sub c0.s0, then c1 and c2.
        Assert.Equal(new[] { "c0", "c0.s0", "c1", "c2" }, ChapterIdentity.Recorrer(roots).Select(x => x.Ruta));
    }
}
