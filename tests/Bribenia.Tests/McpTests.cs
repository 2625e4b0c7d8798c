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
    // M4: a window's token resolves only in its own session and generation.
    [Fact]
    public void WindowTokenResolvesOnlyInItsSessionAndGeneration()
    {
        var state = new McpContextState();
        object window = new(), vm = new();
        var contexts = new McpWindowContexts<object, object>(Guid.NewGuid(), _ => vm, _ => state.Capture());
        contexts.WindowOpened(window);
        Assert.True(contexts.TryEmit(window, out var id));
        Assert.StartsWith("q2:" + contexts.SessionN + ":", id);
        Assert.Equal(McpContextResolution.Resolved, contexts.Resolve(id).Status);
        Assert.NotNull(contexts.OwnerOf(vm));
        // A foreign session's token, a malformed one, and a token from before a load are refused.
        var foreign = new McpWindowContexts<object, object>(Guid.NewGuid(), _ => vm, _ => state.Capture());
        Assert.Equal(McpContextResolution.ForeignSession, foreign.Resolve(id).Status);
        Assert.Equal(McpContextResolution.Malformed, contexts.Resolve(id.ToUpperInvariant()).Status);
        using (var load = state.BeginLoadOrNew()) load.Complete();
        Assert.Equal(McpContextResolution.NotFound, contexts.Resolve(id).Status);
        Assert.True(contexts.TryEmit(window, out var fresh));
        Assert.NotEqual(id, fresh);
    }

    [Fact]
    public void TransitionLeftOpenBlocksTheContextUntilALoad()
    {
        var state = new McpContextState();
        using (state.BeginSave()) { }
        Assert.False(state.Capture().Available);
        using (var save = state.BeginSave()) save.CommitSave(false);
        Assert.True(state.IsBlocked);
        using (var load = state.BeginLoadOrNew()) load.Complete();
        Assert.True(state.Capture().Available);
    }

    // M7: a budget line is addressed by its path, or by a code only one line has.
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
        Assert.Same(b2, McpBudgetTarget.Resolve([root], "c0.s0.i1", "A"));
        Assert.Same(a, McpBudgetTarget.Resolve([root], "", "a", a.Id));
        Assert.Null(McpBudgetTarget.Resolve([root], "", "B"));
        Assert.Null(McpBudgetTarget.Resolve([root], "c0.i0", "", b.Id));
    }

    // M8: a selected cell must still be the cell of the table it was read from.
    [Fact]
    public void CellSelectionMustMatchTheTableItWasReadFrom()
    {
        var table = new DataTable();
        table.Columns.Add("Nivel");
        table.Columns.Add("Volumen");
        table.Rows.Add("Nivel 1", "12,5 m³");
        table.Rows.Add("Nivel 2", "7");
        int[] fields = [10, 30];
        var cell = new McpCellSelection("M", "S", "Muros", 30, "Volumen", 0, "Nivel 1", McpCellSelectionPolicy.Fingerprint(table, fields), 12.5);
        Assert.True(McpCellSelectionPolicy.TryResolve(cell, "M", "S", table, fields, out var column, out _));
        Assert.Equal(1, column);
        Assert.True(McpCellSelectionPolicy.TryResolveLegacy(table, " nivel 2", "Volumen", out var row, out _, out _));
        Assert.Equal(1, row);
        Assert.True(McpSourceColumnPolicy.Matches(30, "Volumen", table, fields));
        Assert.False(McpSourceColumnPolicy.Matches(10, "Volumen", table, fields));
        table.Rows[1][1] = "8";
        Assert.False(McpCellSelectionPolicy.TryResolve(cell, "M", "S", table, fields, out _, out var error));
        Assert.Equal("stale_cell", error);

        var vista = Vista();
        var copy = vista.CopiarPrevia();
        Assert.True(McpCoherentSelectionPolicy.Matches(copy, [10, 30], vista, Model, Suid));
        copy.Rows[0][1] = "12.50";
        Assert.False(McpCoherentSelectionPolicy.Matches(copy, [10, 30], vista, Model, Suid));
    }

    // M9: a grouped row resolves to the elements under its key.
    [Fact]
    public void GroupedRowResolvesToTheElementsUnderItsKey()
    {
        var r = McpGroupedRowIdentityResolver.Resolve(Cuerpo(), Vista(), 0);
        Assert.Equal(MotivoIdentidad.Ok, r.Motivo);
        Assert.Equal([U1, U2], r.UniqueIds);
        Assert.Equal("Nivel 1", Assert.Single(r.ClaveDeGrupo).Valor);
        Assert.Equal(MotivoIdentidad.SinCeldasDeFilasDeDatos,
            McpGroupedRowIdentityResolver.Resolve(Cuerpo() with { CeldasNoLeidas = 1 }, Vista(), 0).Motivo);
    }
}
