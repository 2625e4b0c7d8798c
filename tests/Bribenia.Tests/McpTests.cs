/*
 * Unit tests for the connector-facing guards of the budget plug-in. They cover request
 * authentication and server options, per-window context tokens and the save/load transitions that
 * block them, proposal ownership stamps, and the budget summary read model. They also cover how
 * budget lines, schedule cells and grouped rows are addressed, plus the AI link writer, assistant
 * delete rows and the planning batch guard. Several tests reuse the schedule fixtures imported
 * statically from PertenenciaTests (Vista, Cuerpo, Model, Suid, U1, U2, SelloNivel1), so a change
 * to those fixtures changes these cases too.
 */
using System.Data;
using Bribenia.Helpers;
using Bribenia.Models;
using Bribenia.Services;
using Bribenia.Services.Pertenencia;
using Xunit;
using static Bribenia.Tests.PertenenciaTests;

namespace Bribenia.Tests;

public class McpTests
{
    // A request passes only with the session's token and id; server options take an absolute folder.
    [Fact]
    public void RequestNeedsTheSessionTokenAndId()
    {
        string session = Guid.NewGuid().ToString("N");
        // Check returns null to accept. The first token and id pair is checked against the second
        // pair.
        Assert.Null(McpRequestAuth.Check("tok", session, "tok", session));
        // The id comparison is case-sensitive: the upper-cased id is refused with status 401 and
        // code unauthorized.
        var refused = McpRequestAuth.Check("tok", session.ToUpperInvariant(), "tok", session)!;
        Assert.Equal((401, "unauthorized"), (refused.Status, refused.Code));
        Assert.NotNull(McpRequestAuth.Check("tok2", session, "tok", session));
        // An empty token is refused even when both sides agree on it.
        Assert.NotNull(McpRequestAuth.Check("", session, "", session));
        // The default options list eleven ports, 5000 through 5010.
        Assert.Equal(Enumerable.Range(5000, 11), McpServerOptions.Default().Ports);
        // A relative sessions folder and a port of 0 are each rejected in the constructor.
        Assert.Throws<ArgumentException>(() => new McpServerOptions("sessions", [5000]));
        Assert.Throws<ArgumentException>(() => new McpServerOptions(Path.GetTempPath(), [0]));
    }


    // A window's token resolves only in its own session and generation.
    [Fact]
    public void WindowTokenResolvesOnlyInItsSessionAndGeneration()
    {
        var state = new McpContextState();
        object window = new(), vm = new();
        // The two delegates map a window to its view model and to a capture of the shared context
        // state. Here every window maps to the same objects.
        var contexts = new McpWindowContexts<object, object>(Guid.NewGuid(), _ => vm, _ => state.Capture());
        contexts.WindowOpened(window);
        Assert.True(contexts.TryEmit(window, out var id));
        // Tokens carry the q2 prefix and the instance's SessionN, so a second instance built with
        // another Guid reports ForeignSession rather than NotFound.
        Assert.StartsWith("q2:" + contexts.SessionN + ":", id);
        Assert.Equal(McpContextResolution.Resolved, contexts.Resolve(id).Status);
        Assert.NotNull(contexts.OwnerOf(vm));
        // A foreign session's token, a malformed one, and a token from before a load are refused.
        var foreign = new McpWindowContexts<object, object>(Guid.NewGuid(), _ => vm, _ => state.Capture());
        Assert.Equal(McpContextResolution.ForeignSession, foreign.Resolve(id).Status);
        // Upper-casing a valid token makes it Malformed, so the token format is case-sensitive.
        Assert.Equal(McpContextResolution.Malformed, contexts.Resolve(id.ToUpperInvariant()).Status);
        // A completed load moves the state on. The old token then resolves as NotFound, while the
        // same window can still emit a new token that differs from the old one.
        using (var load = state.BeginLoadOrNew()) load.Complete();
        Assert.Equal(McpContextResolution.NotFound, contexts.Resolve(id).Status);
        Assert.True(contexts.TryEmit(window, out var fresh));
        Assert.NotEqual(id, fresh);
    }

    [Fact]
    public void TransitionLeftOpenBlocksTheContextUntilALoad()
    {
        var state = new McpContextState();
        // A save scope disposed without CommitSave already leaves the context unavailable.
        using (state.BeginSave()) { }
        Assert.False(state.Capture().Available);
        // CommitSave(false) marks the state blocked. A completed load-or-new clears the block, and
        // captures are then available again.
        using (var save = state.BeginSave()) save.CommitSave(false);
        Assert.True(state.IsBlocked);
        using (var load = state.BeginLoadOrNew()) load.Complete();
        Assert.True(state.Capture().Available);
    }

    // A proposal is sealed by its window's owner and classified against the current one.
    [Fact]
    public void ProposalSealNamesItsOwner()
    {
        var owner = new McpProposalOwner(Guid.NewGuid(), Guid.NewGuid());
        var proposal = new AiProposal();
        // A proposal never stamped classifies as Legacy, which is kept apart from a proposal
        // stamped by another owner.
        Assert.Equal(McpProposalOwnershipClass.Legacy, McpProposalOwnership.Classify(proposal, owner));
        McpProposalOwnership.Stamp(proposal, owner);
        Assert.Equal(McpProposalOwnershipClass.Owned, McpProposalOwnership.Classify(proposal, owner));
        // Changing only the owner's context id is enough to make the stamp ForeignOrStale.
        Assert.Equal(McpProposalOwnershipClass.ForeignOrStale,
            McpProposalOwnership.Classify(proposal, owner with { ContextId = Guid.NewGuid() }));
        // A null current owner gives ContextUnavailable, even for a stamped proposal.
        Assert.Equal(McpProposalOwnershipClass.ContextUnavailable, McpProposalOwnership.Classify(proposal, null));
        // The stored context id is compared in its exact form, so upper-casing it makes the stamp
        // Invalid rather than foreign.
        proposal.McpOwnerContextId = proposal.McpOwnerContextId!.ToUpperInvariant();
        Assert.Equal(McpProposalOwnershipClass.Invalid, McpProposalOwnership.Classify(proposal, owner));
    }

    // The budget summary is a finite read model whose revision follows its content.
    [Fact]
    public void BudgetSummaryRevisionFollowsItsContent()
    {
        // The snapshots differ only in Total, so any change of revision below can be tied to that
        // one field.
        BudgetMoneySnapshot Money(double total) => new()
        {
            CostoDirecto = 100, Total = total, IvaCategorias = ["Material"], FactoresPre = [],
            FactoresPost = [new HtmlFactorLine { Nombre = "Seguro", Pct = 1, Monto = 1 }],
        };
        var context = new McpBudgetSummaryContext("USD", 950, true, 120);
        // The currency code is trimmed, and the context's 950 appears as the conversion's base
        // units per unit.
        var summary = McpBudgetSummaryReader.Build(Money(119), " CLP ", context);
        Assert.Equal("CLP", summary.CurrencyCode);
        Assert.Equal(950, summary.Conversion.BaseCurrencyUnitsPerUnit);
        // The revision is a 64-character string. Equal content, including an untrimmed code, gives
        // the same revision, while a Total of 119 against 120 gives another.
        Assert.Equal(64, summary.Revision.Length);
        Assert.Equal(summary.Revision, McpBudgetSummaryReader.Build(Money(119), "CLP", context).Revision);
        Assert.NotEqual(summary.Revision, McpBudgetSummaryReader.Build(Money(120), "CLP", context).Revision);
        // A non-finite value is refused with an exception that names the path of the bad field,
        // here totals.total for NaN.
        Assert.Equal("totals.total", Assert.Throws<McpBudgetSummaryReadException>(
            () => McpBudgetSummaryReader.Build(Money(double.NaN), "CLP", context)).Field);
        // A zero AlternativeCurrencyFactor is refused, and the exception names
        // conversion.selectedForPerSquareMeter.
        Assert.Equal("conversion.selectedForPerSquareMeter", Assert.Throws<McpBudgetSummaryReadException>(
            () => McpBudgetSummaryReader.Build(Money(119), "CLP", context with { AlternativeCurrencyFactor = 0 })).Field);
    }

    // A budget line is addressed by its path, or by a code only one line has.
    [Fact]
    public void BudgetLineIsAddressedByPathOrUniqueCode()
    {
        var root = new BudgetChapter { Code = "1" };
        var sub = new BudgetChapter { Code = "1.1" };
        root.SubChapters.Add(sub);
        BudgetItem a = new() { Code = "A" }, b = new() { Code = "B" }, b2 = new() { Code = "b" };
        root.Items.Add(a);
        sub.Items.Add(b);
        sub.Items.Add(b2);
        // The path c0.s0.i1 means first root chapter, first subchapter, second item, which is b2.
        // The path wins over the code argument "A".
        Assert.Same(b2, McpBudgetTarget.Resolve([root], "c0.s0.i1", "A"));
        // With an empty path, a code matches regardless of case ("a" finds A), and the item id
        // passed alongside agrees with it.
        Assert.Same(a, McpBudgetTarget.Resolve([root], "", "a", a.Id));
        // B and b count as the same code, so that code names two lines and resolves to nothing.
        Assert.Null(McpBudgetTarget.Resolve([root], "", "B"));
        // The path c0.i0 points at a but is given b's id, so it is refused: path and id must
        // agree.
        Assert.Null(McpBudgetTarget.Resolve([root], "c0.i0", "", b.Id));
    }

    // A selected cell must still be the cell of the table it was read from.
    [Fact]
    public void CellSelectionMustMatchTheTableItWasReadFrom()
    {
        var table = new DataTable();
        table.Columns.Add("Nivel");
        table.Columns.Add("Volumen");
        table.Rows.Add("Nivel 1", "12,5 m³");
        table.Rows.Add("Nivel 2", "7");
        int[] fields = [10, 30];
        // The selection records model M, schedule S, field 30 in column Volumen, row 0 with label
        // Nivel 1, a fingerprint of the whole table and the value 12.5.
        var cell = new McpCellSelection("M", "S", "Muros", 30, "Volumen", 0, "Nivel 1", McpCellSelectionPolicy.Fingerprint(table, fields), 12.5);
        // fields maps columns to field ids in order, so field 30 resolves to column 1.
        Assert.True(McpCellSelectionPolicy.TryResolve(cell, "M", "S", table, fields, out var column, out _));
        Assert.Equal(1, column);
        // The legacy lookup goes by row label and column name. The label matches after trimming
        // and ignoring case, which gives row 1.
        Assert.True(McpCellSelectionPolicy.TryResolveLegacy(table, " nivel 2", "Volumen", out var row, out _, out _));
        Assert.Equal(1, row);
        // A column matches only when its field id and its name both agree. Field 10 sits on column
        // Nivel, not Volumen.
        Assert.True(McpSourceColumnPolicy.Matches(30, "Volumen", table, fields));
        Assert.False(McpSourceColumnPolicy.Matches(10, "Volumen", table, fields));
        // Editing any cell, even in another row, changes the fingerprint, so the old selection is
        // refused as stale_cell.
        table.Rows[1][1] = "8";
        Assert.False(McpCellSelectionPolicy.TryResolve(cell, "M", "S", table, fields, out _, out var error));
        Assert.Equal("stale_cell", error);

        var vista = Vista();
        var copy = vista.CopiarPrevia();
        // A copy of the live view matches it until one cell's text changes. 12.50 does not match
        // 12.5, so equal numbers written differently count as different.
        Assert.True(McpCoherentSelectionPolicy.Matches(copy, [10, 30], vista, Model, Suid));
        copy.Rows[0][1] = "12.50";
        Assert.False(McpCoherentSelectionPolicy.Matches(copy, [10, 30], vista, Model, Suid));
    }

    // A grouped row resolves to the elements under its key.
    [Fact]
    public void GroupedRowResolvesToTheElementsUnderItsKey()
    {
        // Row 0 of the grouped view is Nivel 1. The body lists U1 and U2 under that level, so they
        // are the row's elements and the group key holds the single value Nivel 1.
        var r = McpGroupedRowIdentityResolver.Resolve(Cuerpo(), Vista(), 0);
        Assert.Equal(MotivoIdentidad.Ok, r.Motivo);
        Assert.Equal([U1, U2], r.UniqueIds);
        Assert.Equal("Nivel 1", Assert.Single(r.ClaveDeGrupo).Valor);
        // If any body cell went unread, the resolver refuses with SinCeldasDeFilasDeDatos rather
        // than returning a partial set.
        Assert.Equal(MotivoIdentidad.SinCeldasDeFilasDeDatos,
            McpGroupedRowIdentityResolver.Resolve(Cuerpo() with { CeldasNoLeidas = 1 }, Vista(), 0).Motivo);
    }

    // An AI link writes its provenance, seal and a formula on the taken cell.
    [Fact]
    public void AiLinkWritesProvenanceAndTokenFormula()
    {
        var item = new BudgetItem { Quantity = 3, UnitCost = 10 };
        var cell = new McpCellSelection(Model, Suid, "Muros", 30, "Volumen", 0, "Nivel 1", "hash", 12.5);
        string token = StableCellToken.Build(new StableCellReference(Model, Suid, 30, U1, "Muros", "Volumen", "Nivel 1"));
        // The prepared link reads 12.5 from the cell, proposes 13.125 (12.5 × 1.05) and carries
        // the Nivel 1 seal.
        var prepared = new EnlaceIaPreparado(cell, 1, 7, 1, "rowhash", ["Nivel 1", "12.5"], [U1], [101], token, 13.125, [], "", SelloNivel1());
        // A relative formula such as *1.05 is appended to the cell token. The token's accepted
        // value is stored as 12.5, the quantity becomes 13.125 and the base 12.5, a Linked history
        // event is added, and the seal is stored on the item.
        Assert.Equal(token, EscritorDeEnlaceIa.Escribir(item, prepared, new ProposedLink { QuantityFormula = "*1.05" }));
        Assert.Equal("=" + token + "*1.05", item.QuantityFormula);
        Assert.Equal((12.5, 13.125, 12.5), (item.AcceptedRefValues[token], item.Quantity, item.LinkedBaseQuantity));
        Assert.Equal(ItemEventType.Linked, item.QuantityHistory.Last().EventType);
        Assert.Equal(SelloNivel1(), Assert.IsType<LecturaDeSello.Vigente>(LecturaDeSello.DesdePartida(item)).Sello);
        // The absolute formula =5 has no cell token to return, so the writer returns null and
        // stores the formula as given.
        Assert.Null(EscritorDeEnlaceIa.Escribir(item, prepared, new ProposedLink { QuantityFormula = "=5" }));
        Assert.Equal("=5", item.QuantityFormula);
    }

    // An assistant delete row captures its target; the guard refuses it once the target moved.
    [Fact]
    public void AssistantDeleteRowCapturesItsTargetForTheGuard()
    {
        var root = new BudgetChapter { Code = "1", Name = "Obra gruesa" };
        var item = new BudgetItem { Code = "1.1", TypeName = "Muro" };
        root.Items.Add(item);
        BudgetChapter[] roots = [root, new BudgetChapter { Code = "2" }];
        var rejections = new List<(string, string)>();
        // FilaDeBaja resolves code 1.1 to the item and captures its id and its chapter's id for
        // the later guard check.
        var line = FilasDelAsistenteEmbebido.FilaDeBaja(roots, "1.1", "sobra", rejections)!;
        Assert.Equal((item.Id, root.Id), (line.TargetItemId, line.TargetOwnerChapterId));
        // Code 1 names a chapter, so the row deletes the whole chapter and records its old name
        // and its members.
        var chapter = FilasDelAsistenteEmbebido.FilaDeBaja(roots, "1", "sobra", rejections)!;
        Assert.True(chapter.DeleteIsChapter);
        // An unknown code yields null and adds the code, with its reason, to the rejections list.
        Assert.Null(FilasDelAsistenteEmbebido.FilaDeBaja(roots, "9", "sobra", rejections));
        Assert.Equal("9", Assert.Single(rejections).Item1);

        var change = new SyncChange
        {
            IsDelete = true, DeleteIsChapter = true, TargetChapterId = chapter.TargetChapterId,
            DeleteCode = "1", ExpectedChapterName = chapter.DeleteOldName, ExpectedChapterMembers = chapter.DeleteChapterMembers,
        };
        // The change carries what the row captured, and the guard accepts it while the chapter is
        // unchanged.
        Assert.False(ProposalTargetGuard.Prepare(roots, [change], false).Rejected);
        // One added item changes the chapter's members, so the same change is now refused with
        // ChapterMembersChanged.
        root.Items.Add(new BudgetItem { Code = "1.2" });
        Assert.Equal("ChapterMembersChanged", ProposalTargetGuard.Prepare(roots, [change], false).ReasonCode);
        // A second 1.2 makes the code ambiguous, so no delete row is built. This overload takes no
        // rejections list.
        root.Items.Add(new BudgetItem { Code = "1.2" });
        Assert.Null(FilasDelAsistenteEmbebido.FilaDeBaja(roots, "1.2", "sobra"));
    }

    // Scheduling changes in a batch must name existing tasks by unique codes.
    [Fact]
    public void PlanningBatchNeedsExistingUniqueCodes()
    {
        PlanningEntry[] entries =
        [
            new() { RowId = 1, ItemCode = "A1" }, new() { RowId = 2, ItemCode = "B1" },
            new() { RowId = 3, ItemCode = "H1", IsMilestone = true },
        ];
        SyncChange Milestone(string after, string predecessors)
            => new() { IsMilestone = true, MilestoneName = "Hito", MilestoneAfterCode = after, MilestonePredecessors = predecessors };
        // Predecessor lists are split on semicolons, a suffix such as FC+2 after a code is
        // accepted, and codes match regardless of case, so a1FC+2 names A1.
        Assert.Null(McpPlanningApplyGuard.Validate([Milestone("A1", "a1FC+2; B1")], entries));
        // Editing a milestone by code finds it regardless of case: h1 finds H1.
        Assert.Null(McpPlanningApplyGuard.Validate([new SyncChange { IsMilestoneEdit = true, MilestoneEditCode = "h1" }], entries));
        // One unknown predecessor (C9), or one unknown anchor (Z9) in the next case, fails the
        // whole batch.
        Assert.NotNull(McpPlanningApplyGuard.Validate([Milestone("A1", "C9")], entries));
        Assert.NotNull(McpPlanningApplyGuard.Validate([Milestone("Z9", "")], entries));
        // A1 exists but is a task, not a milestone, so editing it as a milestone is refused.
        Assert.NotNull(McpPlanningApplyGuard.Validate([new SyncChange { IsMilestoneEdit = true, MilestoneEditCode = "A1" }], entries));
        SyncChange Task(PlanningEntry row, string predecessors) => new()
        {
            Item = new BudgetItem { Code = row.ItemCode, PlanningData = row },
            PlanningChange = new ProposedPlanningChange { Predecessors = predecessors },
        };
        // A task change carries its own PlanningEntry. B1 may depend on A1 but not on itself.
        Assert.Null(McpPlanningApplyGuard.Validate([Task(entries[1], "A1CC-1d")], entries));
        Assert.NotNull(McpPlanningApplyGuard.Validate([Task(entries[1], "B1")], entries));
        // A task row from an older read of the schedule is stale.
        Assert.NotNull(McpPlanningApplyGuard.Validate([Task(new PlanningEntry { RowId = 2, ItemCode = "B1" }, "A1")], entries));
        // A code two tasks share names neither of them.
        Assert.NotNull(McpPlanningApplyGuard.Validate([Milestone("A1", "")], [.. entries, new() { RowId = 4, ItemCode = "a1" }]));
    }
}
