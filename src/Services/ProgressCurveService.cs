/*
 * Builds progress S-curves for charting. For each of two weight bases, cost and HH, it emits a
 * planned series and an observed series. The planned series spreads scheduled leaf entries over
 * working days. The observed series sums the weighted percentages captured in history snapshots.
 * It then appends a contractual cumulative series from the cashflow and a certified series from
 * issued advance payment states. All series share helpers for creation, for finite and positive
 * checks, and for notes kept as deduplicated keys separated by newlines.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>Construye las curvas S de avance planificado, observado, contractual y certificado.</summary>
public static class ProgressCurveService
{
    public static List<ProgressCurveSeries> Build(
        ObservableCollection<PlanningEntry> entries,
        List<ProgressSnapshot> history,
        WorkCalendar calendar,
        IEnumerable<BudgetChapter> chapters,
        IEnumerable<PaymentState> paymentStates,
        PaymentCoefficients coefficients,
        CashflowParams cashflowParams,
        CashflowFinance finance,
        DateTime? statusDate,
        CurveGranularity granularity)
    {
        // Only non-summary, non-milestone entries with a start date are kept; the later
        // `StartDate!` dereferences rely on this filter.
        var leaves = entries
            .Where(e => e is not null && !e.IsSummary && !e.IsMilestone && e.StartDate.HasValue)
            .ToList();
        // Snapshots dated after the status date, compared by calendar day, are dropped; with no
        // status date every snapshot is kept, oldest first.
        var photos = history.Where(p => !statusDate.HasValue || p.Date.Date <= statusDate.Value.Date)
            .OrderBy(p => p.Date).ToList();
        var result = new List<ProgressCurveSeries>();

        // Local function that appends one planned and one observed series for a weight basis,
        // capturing leaves, photos and result; the two calls below fix their order in the output
        // list.
        void Native(CurveWeightBasis basis, string id, string labelSuffix, string unit,
            string referenceKey, string meaningKey)
        {
            // Cost weight is the linked budget item's total cost, or 0 when the entry has no
            // budget item; every other basis delegates to PlanningService.LeafWeight.
            var quantities = leaves.Select(e => (entry: e, amount: basis switch
            {
                CurveWeightBasis.Cost => e.BudgetReference is BudgetItem item ? item.TotalCost : 0.0,
                _ => PlanningService.LeafWeight(e, basis)
            })).ToList();
            // Zero-weight entries are left out of sampling, but the reference sums all amounts.
            var weighted = quantities.Where(e => e.amount != 0.0).ToList();
            // The reference is null when the total is zero, negative or not finite, which later
            // adds the no-base note to both series.
            var reference = PositiveReference(quantities.Sum(e => e.amount));
            var planned = NewSeries("planned-" + id, "L_Curves_Planned" + labelSuffix,
                unit, reference, referenceKey);
            var observed = NewSeries("observed-" + id, "L_Curves_Observed" + labelSuffix,
                unit, reference, referenceKey);
            observed.IsObserved = true;
            AddNote(planned, "L_Curves_NoteLiveWeights", meaningKey);
            AddNote(observed, "L_Curves_NoteLiveWeights", meaningKey, "L_Curves_NoteObservedDates");
            // When no entry has a nonzero weight, both series keep empty sample lists.
            if (weighted.Count > 0)
            {
                planned.Samples = BuildNativePlan(weighted, photos, calendar, statusDate, granularity);
                // Item codes shared by more than one leaf, compared ordinally, are passed to
                // TryObservedPercent so it can refuse a match made by code alone.
                var repeatedCodes = leaves.GroupBy(e => e.ItemCode, StringComparer.Ordinal)
                    .Where(g => g.Count() > 1).Select(g => g.Key)
                    .ToHashSet(StringComparer.Ordinal);
                foreach (var photo in photos)
                {
                    double value = 0;
                    bool complete = true;
                    // A single entry without a usable percentage marks the snapshot incomplete and
                    // gives a null sample rather than a partial sum. Example: weights 100 and 300
                    // at 50% and 20% give 50 + 60 = 110.
                    foreach (var pair in weighted)
                    {
                        if (!TryObservedPercent(photo, pair.entry, repeatedCodes, out var percent))
                        {
                            complete = false;
                            break;
                        }
                        value += pair.amount * percent / 100.0;
                    }
                    observed.Samples.Add(new ProgressCurveSample
                    {
                        Date = photo.Date.Date,
                        Value = complete ? Finite(value) : null
                    });
                }
                if (observed.Samples.Any(p => p.Value is null))
                    AddNote(observed, "L_Curves_NoteIncompleteCapture");
            }
            if (!reference.HasValue)
            {
                AddNote(planned, "L_Curves_NoteNoBase");
                AddNote(observed, "L_Curves_NoteNoBase");
            }
            result.Add(planned);
            result.Add(observed);
        }

        Native(CurveWeightBasis.Cost, "cost", "Cost", "currency",
            "L_Curves_ReferenceScheduledCost", "L_Curves_NoteValuedWork");
        Native(CurveWeightBasis.HH, "hh", "HH", "HH",
            "L_Curves_ReferenceScheduledHH", "L_Curves_NoteBudgetedHH");

        result.Add(BuildContractual(chapters.ToList(), calendar, cashflowParams, finance));
        result.Add(BuildCertified(paymentStates, coefficients, statusDate));
        return result;
    }

    private static List<ProgressCurveSample> BuildNativePlan(
        List<(PlanningEntry entry, double amount)> quantities, List<ProgressSnapshot> photos,
        WorkCalendar calendar, DateTime? statusDate, CurveGranularity granularity)
    {
        // The plan spans from the earliest start to the latest end; an entry without an end date
        // counts at its start date.
        var start = quantities.Min(q => q.entry.StartDate!.Value.Date);
        var end = quantities.Max(q => q.entry.EndDate?.Date ?? q.entry.StartDate!.Value.Date);
        if (end < start) end = start;
        var dates = new SortedSet<DateTime> { start, end };
        // The day before the start is added so the curve opens with a zero sample; this is skipped
        // at DateTime.MinValue, where AddDays(-1) would throw.
        if (start > DateTime.MinValue.Date) dates.Add(start.AddDays(-1));
        foreach (var photo in photos) dates.Add(photo.Date.Date);
        if (statusDate.HasValue) dates.Add(statusDate.Value.Date);

        long maxDay = DayNumber(DateTime.MaxValue);

        var last = dates.Max;
        // Counts the buckets from the start to the latest date already collected. Example: weekly
        // from Jan 1 to Jan 20 gives 19 / 7 + 1 = 3 buckets.
        int rawCount = granularity switch
        {
            CurveGranularity.Week => (last - start).Days / 7 + 1,
            CurveGranularity.Month => ((last.Year - start.Year) * 12 +
                                       last.Month - start.Month) + 1,
            _ => (last - start).Days + 1
        };
        // Stride keeps the number of bucket dates added near 4096 or fewer; for example, 10000
        // daily buckets give stride 3.
        int stride = Math.Max(1, (int)Math.Ceiling(rawCount / 4096.0));
        for (int index = 0; index < rawCount; index += stride)
        {
            DateTime bucketEnd;
            if (granularity == CurveGranularity.Month)
            {
                // Monthly bucket i ends on the last day of the i-th month counted from the start's
                // month.
                var monthStart = new DateTime(start.Year, start.Month, 1);
                var month = monthStart.AddMonths(index);
                bucketEnd = new DateTime(month.Year, month.Month,
                    DateTime.DaysInMonth(month.Year, month.Month));
            }
            else
            {
                // Weekly bucket i ends at start + 7i + 6 and daily bucket i at start + i; the Min
                // against maxDay keeps FromDay inside the DateTime range.
                long offset = granularity == CurveGranularity.Week ? index * 7L + 6 : index;
                bucketEnd = FromDay(Math.Min(maxDay, DayNumber(start) + offset));
            }
            // Bucket ends beyond the last collected date are clamped to it, and the set absorbs
            // duplicates.
            dates.Add(bucketEnd < last ? bucketEnd : last);
        }

        // Holds each entry's working days counted so far. It works because the SortedSet yields
        // dates in ascending order, so each interval (previousDay, day] is counted once.
        var realized = new int[quantities.Count];
        // Starting one day before the first date makes the first interval include that date.
        long previousDay = DayNumber(dates.Min) - 1;
        var samples = new List<ProgressCurveSample>(dates.Count);
        foreach (var date in dates)
        {
            long day = DayNumber(date);
            double value = 0;
            for (int i = 0; i < quantities.Count; i++)
            {
                var (entry, amount) = quantities[i];
                long entryStart = DayNumber(entry.StartDate!.Value);
                double fraction;
                // Entries with positive duration and an end date accrue realized working days over
                // Duration, clamped to [0, 1]. Example: duration 10 with 4 working days realized
                // gives 0.4 of the amount. Other entries count fully from their start day.
                if (entry.Duration > 0 && entry.EndDate is { } entryEnd)
                {
                    long from = Math.Max(previousDay + 1, entryStart);
                    long to = Math.Min(day, DayNumber(entryEnd));
                    if (from <= to)
                        realized[i] += calendar.CountWorkDaysInclusive(FromDay(from), FromDay(to));
                    fraction = Math.Clamp(realized[i] / (double)entry.Duration, 0, 1);
                }
                else
                    fraction = day >= entryStart ? 1 : 0;
                value += amount * fraction;
            }
            samples.Add(new ProgressCurveSample { Date = date, Value = Finite(value) });
            previousDay = day;
        }
        return samples;
    }

    /// <summary>
    /// Whole days since DateTime's zero tick; FromDay below maps back to midnight of that day.
    /// </summary>
    private static long DayNumber(DateTime date) => date.Date.Ticks / TimeSpan.TicksPerDay;

    private static DateTime FromDay(long number) => new(number * TimeSpan.TicksPerDay);

    /// <summary>
    /// Normaliza valores pesados a porcentaje sólo con referencia positiva y finita.
    /// </summary>
    public static double? Normalize(double value, double? total)
    {
        // Example: value 25 with reference 200 gives 12.5.
        if (total is not { } reference || reference <= 0
            || !double.IsFinite(reference) || !double.IsFinite(value)) return null;
        return Finite(value / reference * 100.0);
    }

    private static bool TryObservedPercent(
        ProgressSnapshot photo, PlanningEntry entry,
        HashSet<string> ambiguousCodes, out double percent)
    {
        // A stable-id match is decided here alone, whether or not its percentage is finite.
        if (!string.IsNullOrEmpty(entry.StableId) && photo.ByStableId.TryGetValue(entry.StableId, out percent))
            return double.IsFinite(percent);
        // For an item code shared by several leaves, resolution continues only when the snapshot
        // has the entry's row id and any code recorded for that row equals the entry's code;
        // otherwise the percentage is refused.
        if (!(photo.ByRowId.ContainsKey(entry.RowId)
              && (!photo.RowCode.TryGetValue(entry.RowId, out var code) || code == entry.ItemCode))
            && ambiguousCodes.Contains(entry.ItemCode))
        {
            percent = 0;
            return false;
        }
        return ProgressHistoryService.TryResolvePercent(photo, entry, out percent)
               && double.IsFinite(percent);
    }

    private static ProgressCurveSeries BuildContractual(
        List<BudgetChapter> chapters, WorkCalendar calendar,
        CashflowParams cashflowParams, CashflowFinance finance)
    {
        // The contractual curve takes its monthly totals from CashflowService, with TotalGeneral
        // as the reference.
        var cash = CashflowService.Build(chapters, calendar, cashflowParams, finance);
        var series = NewSeries("contractual-gross", "L_Curves_ContractualGross", "currency",
            PositiveReference(cash.TotalGeneral), "L_Curves_ReferenceLiveContract");
        series.IsStep = true;
        AddNote(series, "L_Curves_NoteLiveContract", "L_Curves_NoteMonthlyContract");
        if (!series.ReferenceTotal.HasValue)
            AddNote(series, "L_Curves_NoteNoBase");
        if (cash.TieneSinProgramar)
            AddNote(series, "L_Curves_NoteUnscheduled");
        if (cash.CapMesesExcedido)
            AddNote(series, "L_Curves_NoteContractHorizon");

        // Ancla explícita en cero: una serie con un punto único no se
        // distingue de un escalón plano.
        if (cash.Months.Count > 0 && cash.Months[0] > DateTime.MinValue.Date)
            series.Samples.Add(new ProgressCurveSample
            {
                Date = cash.Months[0].AddDays(-1),
                Value = 0
            });

        // Samples are running sums of the monthly totals: totals 100 and 250 give 100 and then
        // 350.
        double cumulative = 0;
        for (int i = 0; i < cash.Months.Count; i++)
        {
            cumulative += cash.Total[i];
            var date = cash.Months[i];
            if (cash.CapMesesExcedido && i == cash.Months.Count - 1)
            {
                // El último bucket es una acumulación técnica:
                // el eje conserva la fecha real del trabajo.
                date = chapters.SelectMany(c => c.GetAllItems())
                    .Where(item => item.PlanningData?.EndDate is not null)
                    .Select(item => item.PlanningData!.EndDate!.Value.Date)
                    .DefaultIfEmpty(date).Max();
            }

            // Each sample is plotted on the last day of its month, including the redated final
            // bucket when the month cap is exceeded.
            var plotted = new DateTime(date.Year, date.Month, DateTime.DaysInMonth(date.Year, date.Month));
            series.Samples.Add(new ProgressCurveSample { Date = plotted, Value = Finite(cumulative) });
        }
        return series;
    }

    private static ProgressCurveSeries BuildCertified(
        IEnumerable<PaymentState> paymentStates,
        PaymentCoefficients coefficients, DateTime? statusDate)
    {
        // Only issued advance states are kept, ordered by date and then by number, so
        // LastOrDefault below picks the latest.
        var states = paymentStates.Where(s => s.IsIssued && s.Kind == PaymentStateKind.Avance)
            .OrderBy(s => s.Date).ThenBy(s => s.Number).ToList();
        // Every state whose number is shared with another state is non-auditable, as is any state
        // without a financial snapshot; such states yield null samples.
        var duplicateNumbers = states.GroupBy(s => s.Number).Where(g => g.Count() > 1)
            .Select(g => g.Key).ToHashSet();
        bool auditable(PaymentState state) =>
            !duplicateNumbers.Contains(state.Number)
            && PaymentStateService.HasFinancialSnapshot(state);
        // The reference comes from the latest auditable state in that order.
        var latest = states.LastOrDefault(auditable);
        // The reference is taken from all auditable states, including those after the status date,
        // while the samples below are filtered by that date.
        double? reference = latest is null ? null
            : PositiveReference(PaymentStateService.DocumentContractTotals(latest, [], coefficients).GrossTotal);
        var series = NewSeries("certified-gross", "L_Curves_CertifiedGross", "currency",
            reference, "L_Curves_ReferenceIssuedContract");
        // Names the reference state with its ISO date, or is empty when there is no auditable
        // state.
        series.ReferenceVersion = latest is null ? ""
            : latest.DisplayName + " · " + latest.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        series.IsObserved = true;
        series.IsStep = true;
        AddNote(series, "L_Curves_NoteCertifiedNotPaid");
        if (!reference.HasValue) AddNote(series, "L_Curves_NoteNoBase");

        // A sampled state whose signature differs from the reference state's adds a note that the
        // contract changed between them.
        string? latestSignature = latest is null ? null : SnapshotSignature(latest);
        foreach (var state in states
            .Where(s => !statusDate.HasValue || s.Date.Date <= statusDate.Value.Date))
        {
            double? value = null;
            if (auditable(state))
            {
                // Each sample is the accumulated gross total computed for that state, or null if
                // not finite.
                value = Finite(PaymentStateService.Calculate(state, null, [], coefficients)
                    .Accumulated.GrossTotal);
                if (latestSignature != SnapshotSignature(state))
                    AddNote(series, "L_Curves_NoteContractChanged");
            }
            if (value is null) AddNote(series, "L_Curves_NoteUnverifiedIssued");
            series.Samples.Add(new ProgressCurveSample { Date = state.Date.Date, Value = value });
        }
        return series;
    }

    /// <summary>
    /// Builds a text key from each line's frozen amounts, the state's effective coefficients and
    /// its IVA flags. Lines are keyed by stable id, or by position when they have none, and sorted
    /// ordinally. Round-trip formatting makes equal signatures mean equal doubles.
    /// </summary>
    private static string SnapshotSignature(PaymentState state)
    {
        var coefficients = PaymentStateService.EffectiveCoefficients(state, new PaymentCoefficients());
        var lines = state.Lines.Select((line, index) => new
        {
            key = string.IsNullOrEmpty(line.StableId) ? "#" + index.ToString(CultureInfo.InvariantCulture) : line.StableId,
            value = string.Join(",", new[]
            {
                line.FrozenMaterial, line.FrozenLabor, line.FrozenEquipment,
                line.FrozenSubcontract, line.FrozenUndistributed
            }.Select(FormatRoundTrip))
        }).OrderBy(p => p.key, StringComparer.Ordinal)
            .Select(p => p.key + ":" + p.value);
        return string.Join(";", lines)
               + "|" + string.Join(",", new[]
               {
                   coefficients.OverheadPercent, coefficients.ProfitPercent, coefficients.TaxPercent,
                   coefficients.FactorsBeforeTaxPercent, coefficients.FactorsAfterTaxPercent
               }.Select(FormatRoundTrip))
               + "|" + string.Join(",", coefficients.IvaApplyMaterial, coefficients.IvaApplyLabor,
                   coefficients.IvaApplyEquipment, coefficients.IvaApplySubcontract,
                   coefficients.IvaIncludeOverheadProfit, coefficients.LegacyIvaEngine);
    }

    private static ProgressCurveSeries NewSeries(
        string id, string labelKey, string unit, double? reference, string referenceKey)
        => new()
        {
            Id = id,
            LabelKey = labelKey,
            Unit = unit,
            ReferenceTotal = reference,
            ReferenceLabel = referenceKey
        };

    /// <summary>
    /// Accepts only strictly positive finite totals; zero, negative, NaN and infinity give null.
    /// </summary>
    private static double? PositiveReference(double value)
        => value > 0 && double.IsFinite(value) ? value : null;

    private static double? Finite(double value)
        => double.IsFinite(value) ? value : null;

    /// <summary>
    /// Notes are stored as newline-separated keys; a key already present is not added again, and
    /// first-added order is kept.
    /// </summary>
    private static void AddNote(ProgressCurveSeries series, params string[] keys)
    {
        var existing = series.Note.Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
        foreach (var key in keys)
            if (!existing.Contains(key)) existing.Add(key);
        series.Note = string.Join("\n", existing);
    }

    /// <summary>
    /// The "R" format with the invariant culture gives text that parses back to the same double
    /// under any culture.
    /// </summary>
    internal static string FormatRoundTrip(double value)
        => value.ToString("R", CultureInfo.InvariantCulture);
}
