using Bribenia.Services;
using Xunit;

namespace Bribenia.Tests;

public class UnsavedBudgetChangesTests
{
    // Save must succeed to go on, discard goes on, cancel stops; no changes never asks.
    [Fact]
    public void GateAsksOnlyWithChangesAndHonoursTheDecision()
    {
        Assert.True(UnsavedBudgetChanges.CanContinue(false, () => throw new Exception("asked"), () => false));
        Assert.False(UnsavedBudgetChanges.CanContinue(true, () => UnsavedBudgetDecision.Save, () => false));
        Assert.True(UnsavedBudgetChanges.CanContinue(true, () => UnsavedBudgetDecision.Save, () => true));
        Assert.True(UnsavedBudgetChanges.CanContinue(true, () => UnsavedBudgetDecision.Discard, () => false));
        Assert.False(UnsavedBudgetChanges.CanContinue(true, () => UnsavedBudgetDecision.Cancel, () => true));
    }
}
