/*
 * Immutable snapshots of a planning project's calendar, cashflow inputs and task graph, each
 * normalizing its inputs in the constructor. Dates are cut to midnight, and most collections are
 * copied into read-only arrays sorted by fixed keys, so the same content given in a different
 * order yields the same snapshot. PlanningReviewSnapshot bundles one calendar, one cashflow
 * snapshot, tasks, dependencies and diagnostics. It orders the dependencies by the positions of
 * the tasks passed alongside them.
 */
namespace Bribenia.Models;

/// <summary>
/// As a record it has value equality, which the calendar's Distinct relies on to drop repeated
/// exceptions.
/// </summary>
public sealed record PlanningCalendarExceptionSnapshot(
    DateTime Date,
    bool IsWorking,
    PlanningCalendarExceptionOrigin Origin);

public sealed class PlanningCalendarSnapshot
{
    public PlanningCalendarSnapshot(
        DateTime projectStart,
        int hoursPerDay,
        IEnumerable<DayOfWeek> workDays,
        DateTime horizonStart,
        DateTime horizonEnd,
        PlanningAutoHolidayPolicy autoHolidayPolicy,
        IEnumerable<PlanningCalendarExceptionSnapshot> exceptions)
    {
        ProjectStart = projectStart.Date;
        HoursPerDay = hoursPerDay;
        // Repeats are dropped and days are sorted by numeric value, Sunday (0) first, so {Friday,
        // Monday, Monday} becomes [Monday, Friday].
        WorkDays = ReadOnly(workDays
            .Distinct()
            .OrderBy(day => (int)day));
        HorizonStart = horizonStart.Date;
        HorizonEnd = horizonEnd.Date;
        AutoHolidayPolicy = autoHolidayPolicy;
        // Dates are truncated before Distinct, so two exceptions on the same day at 09:00 and
        // 17:00 with equal IsWorking and Origin collapse into one. Entries differing in IsWorking
        // or Origin both stay, ordered by date and then by Origin's enum value.
        Exceptions = ReadOnly(exceptions
            .Select(value => value with { Date = value.Date.Date })
            .Distinct()
            .OrderBy(value => value.Date)
            .ThenBy(value => value.Origin));
    }

    public DateTime ProjectStart { get; }

    public int HoursPerDay { get; }

    public IReadOnlyList<DayOfWeek> WorkDays { get; }

    public DateTime HorizonStart { get; }

    public DateTime HorizonEnd { get; }

    public PlanningAutoHolidayPolicy AutoHolidayPolicy { get; }

    public IReadOnlyList<PlanningCalendarExceptionSnapshot> Exceptions { get; }

    /// <summary>
    /// ToArray copies the source once, so later changes to the caller's collection or a lazy query
    /// do not reach the snapshot.
    /// </summary>
    private static System.Collections.ObjectModel.ReadOnlyCollection<T> ReadOnly<T>(
        IEnumerable<T> source)
        => Array.AsReadOnly(source.ToArray());
}

public sealed record PlanningCashflowParametersSnapshot(
    double AnticipoPct,
    double RetencionPct);

public sealed record PlanningCashflowFinanceSnapshot(
    double OverheadPct,
    double ProfitPct,
    double IvaTotal,
    double FactoresPreIvaTotal,
    double FactoresPostIvaTotal,
    double IvaPct);

public sealed record PlanningBudgetCostSnapshot(
    string StableId,
    string PlanningStableId,
    string ItemPath,
    string ChapterPath,
    double DirectCost);

public sealed class PlanningCashflowSnapshot
{
    public PlanningCashflowSnapshot(
        double ggTotal,
        string currencyCode,
        PlanningCashflowParametersSnapshot parameters,
        PlanningCashflowFinanceSnapshot finance,
        IEnumerable<PlanningBudgetCostSnapshot> costs,
        DateTime? statusDate)
    {
        ArgumentNullException.ThrowIfNull(currencyCode);
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(finance);
        ArgumentNullException.ThrowIfNull(costs);
        GgTotal = ggTotal;
        CurrencyCode = currencyCode;
        Parameters = parameters;
        Finance = finance;
        // Every field is a sort key, with strings compared ordinally and DirectCost last, so the
        // order never depends on input order or culture. Identical entries are kept, not merged.
        Costs = Array.AsReadOnly(costs
            .OrderBy(value => value.ItemPath, StringComparer.Ordinal)
            .ThenBy(value => value.StableId, StringComparer.Ordinal)
            .ThenBy(value => value.PlanningStableId, StringComparer.Ordinal)
            .ThenBy(value => value.ChapterPath, StringComparer.Ordinal)
            .ThenBy(value => value.DirectCost)
            .ToArray());
        // Only the time of day is dropped; a null status date stays null.
        StatusDate = statusDate?.Date;
    }

    public double GgTotal { get; }

    public string CurrencyCode { get; }

    public PlanningCashflowParametersSnapshot Parameters { get; }

    public PlanningCashflowFinanceSnapshot Finance { get; }

    public IReadOnlyList<PlanningBudgetCostSnapshot> Costs { get; }

    public DateTime? StatusDate { get; }
}

public sealed class PlanningReviewSnapshot
{
    public PlanningReviewSnapshot(
        string projectId,
        int engineContractVersion,
        PlanningCalendarSnapshot calendar,
        IEnumerable<PlanningTaskSnapshot> tasks,
        IEnumerable<PlanningStableDependency> dependencies,
        IEnumerable<PlanningSnapshotDiagnostic> diagnostics,
        PlanningCashflowSnapshot cashflow)
    {
        ProjectId = projectId;
        EngineContractVersion = engineContractVersion;
        Calendar = calendar;
        // Tasks and diagnostics keep the caller's order; only dependencies are re-sorted.
        Tasks = Array.AsReadOnly(tasks.ToArray());
        // Non-root tasks must have unique StableIds, or ToDictionary throws; virtual roots and
        // summary rows (captured with a blank id) are left out, so only they may share an id.
        var taskPosition = Tasks
            .Where(task => task.Kind is not (PlanningTaskKind.VirtualRoot or PlanningTaskKind.Summary))
            .ToDictionary(task => task.StableId, task => task.Position, StringComparer.Ordinal);
        // Dependencies sort by their successor's task Position. A successor id not in the map (an
        // unknown id, or a virtual root or summary) maps to int.MaxValue and sorts last. For
        // example, edges into positions 3 and 1 come out as 1 then 3. Ties fall back to
        // predecessor id, type, then lag.
        Dependencies = Array.AsReadOnly(dependencies
            .OrderBy(value => taskPosition.TryGetValue(value.SuccessorId, out var position)
                ? position
                : int.MaxValue)
            .ThenBy(value => value.PredecessorId, StringComparer.Ordinal)
            .ThenBy(value => value.Type)
            .ThenBy(value => value.LagWorkDays)
            .ToArray());
        Diagnostics = Array.AsReadOnly(diagnostics.ToArray());
        Cashflow = cashflow;
    }

    public string ProjectId { get; }

    public int EngineContractVersion { get; }

    public PlanningCalendarSnapshot Calendar { get; }

    public IReadOnlyList<PlanningTaskSnapshot> Tasks { get; }

    public IReadOnlyList<PlanningStableDependency> Dependencies { get; }

    public IReadOnlyList<PlanningSnapshotDiagnostic> Diagnostics { get; }

    public PlanningCashflowSnapshot Cashflow { get; }
}
