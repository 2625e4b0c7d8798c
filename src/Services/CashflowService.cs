using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// Montos del presupuesto que el flujo de caja reparte: porcentajes de GG y utilidad sobre el
/// costo directo, y los totales de IVA y factores, que se prorratean según el costo directo.
/// </summary>
public sealed record CashflowFinance(
    double OverheadPct,
    double ProfitPct,
    double IvaTotal,
    double FactoresPreIvaTotal,
    double FactoresPostIvaTotal,
    double IvaPct);

/// <summary>
/// Flujo de caja mensual: el costo directo de cada partida se reparte entre los meses de sus
/// fechas programadas según los días hábiles de cada mes, y sobre él se aplican GG, utilidad,
/// factores, IVA, devolución de anticipo y retención.
/// </summary>
public static class CashflowService
{
    /// <summary>
    /// Months beyond this many are folded into the last one (CapMesesExcedido).
    /// </summary>
    internal const int MaxMeses = 120;

    public static CashflowTable Build(
        IEnumerable<BudgetChapter> chapters, WorkCalendar calendar,
        CashflowParams parameters, CashflowFinance finance)
    {
        // One row per root chapter, keyed by its position so that equal names stay apart.
        var roots = chapters.ToList();
        var rows = new List<(CashflowCostInput input, string row)>();
        foreach (var (path, item) in BudgetHtmlSerializer.EnumerateItems(roots))
        {
            var root = path.Split('.')[0];
            var task = item.PlanningData;
            rows.Add((new CashflowCostInput(item.Id, item.Code, root, item.TotalCost,
                task?.StartDate, task?.EndDate), root));
        }
        var table = Build(rows, calendar, parameters, finance);
        foreach (var row in table.Chapters)
            row.Name = roots[int.Parse(row.Name[1..], System.Globalization.CultureInfo.InvariantCulture)].Name;
        return table;
    }

    public static CashflowTable Build(
        IEnumerable<CashflowCostInput> inputs, WorkCalendar calendar,
        CashflowParams parameters, CashflowFinance finance)
        => Build(inputs.Select(i => (i, i.ChapterPath)).ToList(), calendar, parameters, finance);

    private static CashflowTable Build(
        List<(CashflowCostInput input, string row)> inputs, WorkCalendar calendar,
        CashflowParams parameters, CashflowFinance finance)
    {
        var table = new CashflowTable { IvaPct = finance.IvaPct };
        var dated = inputs.Where(p => p.input.StartDate.HasValue).ToList();
        if (dated.Count > 0)
        {
            var first = MonthOf(dated.Min(p => p.input.StartDate!.Value));
            var last = MonthOf(dated.Max(p => End(p.input)));
            int span = (last.Year - first.Year) * 12 + last.Month - first.Month + 1;
            table.CapMesesExcedido = span > MaxMeses;
            for (int m = 0; m < Math.Min(span, MaxMeses); m++) table.Months.Add(first.AddMonths(m));
        }
        int n = table.Months.Count;
        table.CostoDirecto = new double[n];
        var chapterRows = new Dictionary<string, CashflowChapterRow>(StringComparer.Ordinal);
        foreach (var (input, rowName) in inputs)
        {
            if (!chapterRows.TryGetValue(rowName, out var row))
            {
                row = new CashflowChapterRow { Name = rowName, PorMes = new double[n] };
                chapterRows.Add(rowName, row);
                table.Chapters.Add(row);
            }
            row.Total += input.DirectCost;
            if (!input.StartDate.HasValue)
            {
                row.SinProgramar += input.DirectCost;
                if (input.DirectCost != 0)
                {
                    table.TieneSinProgramar = true;
                    table.CodigosSinProgramar.Add(input.Code);
                }
                continue;
            }
            foreach (var (month, amount) in Spread(input, calendar))
            {
                int index = Math.Min(MaxMeses - 1,
                    (month.Year - table.Months[0].Year) * 12 + month.Month - table.Months[0].Month);
                row.PorMes[index] += amount;
                table.CostoDirecto[index] += amount;
            }
        }

        // IVA and the factors are budget totals: each month takes its share of the total direct
        // cost, so the unscheduled part keeps its share outside the months.
        double directTotal = inputs.Sum(p => p.input.DirectCost);
        table.TotalGeneral = directTotal * (1 + finance.OverheadPct / 100.0 + finance.ProfitPct / 100.0)
            + finance.FactoresPreIvaTotal + finance.IvaTotal + finance.FactoresPostIvaTotal;
        table.Anticipo = table.TotalGeneral * parameters.AnticipoPct / 100.0;
        table.GG = new double[n];
        table.Utilidad = new double[n];
        table.FactoresPreIva = new double[n];
        table.Neto = new double[n];
        table.Iva = new double[n];
        table.FactoresPostIva = new double[n];
        table.Total = new double[n];
        table.DevAnticipo = new double[n];
        table.Retencion = new double[n];
        table.TotalFacturar = new double[n];
        table.PctParcial = new double[n];
        table.PctAcum = new double[n];
        double accumulated = 0;
        for (int m = 0; m < n; m++)
        {
            double cd = table.CostoDirecto[m];
            double share = directTotal != 0 ? cd / directTotal : 0;
            table.GG[m] = cd * finance.OverheadPct / 100.0;
            table.Utilidad[m] = cd * finance.ProfitPct / 100.0;
            table.FactoresPreIva[m] = finance.FactoresPreIvaTotal * share;
            table.Neto[m] = cd + table.GG[m] + table.Utilidad[m] + table.FactoresPreIva[m];
            table.Iva[m] = finance.IvaTotal * share;
            table.FactoresPostIva[m] = finance.FactoresPostIvaTotal * share;
            table.Total[m] = table.Neto[m] + table.Iva[m] + table.FactoresPostIva[m];
            table.DevAnticipo[m] = table.Total[m] * parameters.AnticipoPct / 100.0;
            table.Retencion[m] = table.Total[m] * parameters.RetencionPct / 100.0;
            table.TotalFacturar[m] = table.Total[m] - table.DevAnticipo[m] - table.Retencion[m];
            table.PctParcial[m] = table.TotalGeneral != 0 ? table.Total[m] / table.TotalGeneral * 100.0 : 0;
            accumulated += table.PctParcial[m];
            table.PctAcum[m] = accumulated;
        }
        return table;
    }

    /// <summary>
    /// Splits an item's direct cost over the months of its dates by work days; when its span has
    /// no work day at all, by calendar days.
    /// </summary>
    private static IEnumerable<(DateTime month, double amount)> Spread(CashflowCostInput input, WorkCalendar calendar)
    {
        var start = input.StartDate!.Value.Date;
        var end = End(input);
        var parts = new List<(DateTime month, int work, int days)>();
        for (var month = MonthOf(start); month <= end; month = month.AddMonths(1))
        {
            var from = month > start ? month : start;
            var monthEnd = month.AddMonths(1).AddDays(-1);
            var to = monthEnd < end ? monthEnd : end;
            parts.Add((month, calendar.CountWorkDaysInclusive(from, to), (to - from).Days + 1));
        }
        int totalWork = parts.Sum(p => p.work);
        int totalDays = parts.Sum(p => p.days);
        foreach (var (month, work, days) in parts)
            yield return (month, totalWork > 0
                ? input.DirectCost * work / totalWork
                : input.DirectCost * days / totalDays);
    }

    private static DateTime End(CashflowCostInput input)
    {
        var start = input.StartDate!.Value.Date;
        var end = input.EndDate?.Date ?? start;
        return end < start ? start : end;
    }

    private static DateTime MonthOf(DateTime date) => new(date.Year, date.Month, 1);

    /// <summary>
    /// Work days of the plan: from the earliest start to the latest end of the dated inputs.
    /// </summary>
    public static int CountPlanWorkDays(IEnumerable<CashflowCostInput> inputs, WorkCalendar calendar)
    {
        var dated = inputs.Where(i => i.StartDate.HasValue).ToList();
        if (dated.Count == 0) return 0;
        return calendar.CountWorkDaysInclusive(dated.Min(i => i.StartDate!.Value.Date), dated.Max(End));
    }

    /// <summary>
    /// Compares two tables: the overhead a change of deltaWorkDays would cost at the daily rate of
    /// ggTotal over baseWorkDays, and the month with the highest amount to invoice in each.
    /// Null when ggTotal is not a finite number.
    /// </summary>
    public static CashflowDelta? ComputeDelta(
        CashflowTable actual, CashflowTable simulated, double ggTotal, int deltaWorkDays, int baseWorkDays)
    {
        if (actual is null || simulated is null || !double.IsFinite(ggTotal)) return null;
        double? daily = baseWorkDays > 0 ? ggTotal / baseWorkDays : null;
        var (actualMonth, actualAmount) = Peak(actual);
        var (simulatedMonth, simulatedAmount) = Peak(simulated);
        return new CashflowDelta
        {
            GGDiario = daily,
            DeltaDiasHabiles = deltaWorkDays,
            DeltaGGEstimado = daily * deltaWorkDays,
            PeakActualMes = actualMonth,
            PeakActualMonto = actualAmount,
            PeakSimuladoMes = simulatedMonth,
            PeakSimuladoMonto = simulatedAmount,
            PeakCambia = actualMonth != simulatedMonth || actualAmount != simulatedAmount
        };
    }

    private static (DateTime month, double amount) Peak(CashflowTable table)
    {
        (DateTime month, double amount) peak = (default, 0);
        for (int m = 0; m < table.Months.Count; m++)
            if (m == 0 || table.TotalFacturar[m] > peak.amount)
                peak = (table.Months[m], table.TotalFacturar[m]);
        return peak;
    }
}
