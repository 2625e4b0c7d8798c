using System.ComponentModel;
using Bribenia.Models;
using Bribenia.Services;
using Bribenia.ViewModels;
using Xunit;

namespace Bribenia.Tests;

/// <summary>The schedule window's jobs, through the view-model calls it makes, on planning read back from a saved budget.</summary>
public class CronogramaTests
{
    private static readonly DateTime Mon = new(2026, 3, 2);

    // Two items of 1000 each: A (5 days), then B after A; saved and reopened, so the planning comes from _Planning.
    private static BudgetViewModel Reopened()
    {
        var vm = new BudgetViewModel(null!);
        vm.WorkCalendar = new WorkCalendar { ProjectStart = Mon, DisableAutoHolidays = true };
        foreach (var (name, row, preds) in new[] { ("A", 1, ""), ("B", 2, "1") })
        {
            var item = vm.CreateChildInChapter(vm.Chapters[0])!;
            (item.CustomName, item.Quantity, item.UnitCost) = (name, 1, 1000);
            item.PlanningData = new PlanningEntry { RowId = row, StableId = item.Id, ItemCode = item.Code, Duration = 5, Predecessors = preds, BudgetReference = item };
            vm.PlanningEntries.Add(item.PlanningData);
        }
        vm.CurrentFilePath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Casa.xlsx");
        vm.SaveBudgetCommand.Execute(null);
        var back = new BudgetViewModel(null!);
        back.OpenLinkedFile(vm.CurrentFilePath);
        return back;
    }

    // "Asignar duración" takes the view-model's steps: the successor's dates follow at once, the
    // views are told, the budget is unsaved, and the planning undo brings the old duration and dates back.
    [Fact]
    public void NewDurationMovesTheSuccessor()
    {
        var vm = Reopened();
        var (a, b) = (vm.PlanningEntries[0], vm.PlanningEntries[1]);
        Assert.Equal(Mon.AddDays(7), b.StartDate);
        int told = 0;
        vm.PlanningDataChanged += () => told++;
        vm.ApplyPlanningEdit(() => { a.Duration = 10; a.IsManualDuration = true; });
        Assert.Equal((Mon.AddDays(14), 1, true), (b.StartDate, told, vm.HasUnsavedChanges));
        vm.UndoPlanningCommand.Execute(null);
        Assert.Equal((5, Mon.AddDays(4), Mon.AddDays(7)), (a.Duration, a.EndDate, b.StartDate));
    }

    // The item row's physical-progress bar shows the progress its planning records, as a fraction, and is repainted when it changes.
    [Fact]
    public void ItemProgressBarFollowsTheRecordedProgress()
    {
        var vm = Reopened();
        var item = vm.Chapters[0].Items[0];
        var changed = new List<string?>();
        ((INotifyPropertyChanged)item).PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        vm.ApplyPlanningEdit(() => item.PlanningData!.ProgressPercent = 40);
        Assert.Equal(0.4, item.AvanceFisico, 9);
        Assert.Contains(nameof(BudgetItem.AvanceFisico), changed);
    }

    // The window's zone filter admits only the tasks of the zone the classification gave them (saved
    // and read back); the cash flow spreads each task over its months and the S-curve's contract
    // takes the same total.
    [Fact]
    public void ZoneFilterAndAnalysisWorkOnTheSavedPlanning()
    {
        var vm = Reopened();
        var norte = PlanningClassificationService.ResolveOrCreate(vm.PlanningEntries, PlanningClassificationKind.Zone, "Norte");
        var a = vm.PlanningEntries[0];
        vm.ApplyPlanningEdit(() => PlanningClassificationService.Apply(vm.PlanningEntries, PlanningClassificationService.PrepareAssignment(
            vm.PlanningEntries, new HashSet<string> { a.StableId }, PlanningClassificationEdit.Set(norte), PlanningClassificationEdit.Keep)));
        vm.SaveBudgetCommand.Execute(null);
        var back = new BudgetViewModel(null!);
        back.OpenLinkedFile(vm.CurrentFilePath!);
        var zone = PlanningClassificationService.GetOptions(back.PlanningEntries, PlanningClassificationKind.Zone).Single();
        var allowed = PlanningScopeService.Resolve(back.PlanningEntries, new PlanningScopeCriteria(zone.Id)).TaskIds;
        Assert.Equal(new[] { true, false }, PlanningWindowFilterService.ComputeVisibility(back.PlanningEntries, null, false, false, false,
            PlanningExecutionState.All, 0, Mon, allowed));

        var cash = back.FlujoDeCaja();
        Assert.Equal((new DateTime(2026, 3, 1), 2000.0), (cash.Months.Single(), cash.CostoDirecto.Single()));
        var contract = back.CurvasDeAvance().Single(s => s.Id == "contractual-gross");
        Assert.Equal(cash.TotalGeneral, contract.ReferenceTotal);
    }
}
