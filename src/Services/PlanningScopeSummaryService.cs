/*
 * Builds a budget-weighted summary of planning progress and payment-certificate coverage for the
 * budget items in scope at a status date. Build flattens the chapter tree into items with
 * positional paths and indexes items and planning entries by stable id. It then lets
 * PlanningMonetaryScopeService decide which item ids are in scope. Each scoped item is read into
 * its current budget split and, when its id matches exactly one plain task, a scheduled and a
 * recorded percent. These feed the budget totals, two weighted progress figures and a
 * certification section taken from one advance payment document, and every returned list is a
 * read-only copy.
 */
using Bribenia.Models;

namespace Bribenia.Services;

public static class PlanningScopeSummaryService
{
    public static PlanningScopeSummary Build(
        IReadOnlyList<BudgetChapter> roots,
        IReadOnlyList<PlanningEntry> planning,
        WorkCalendar calendar,
        DateTime statusDate,
        IReadOnlySet<string>? taskIds = null,
        IReadOnlyList<PaymentState>? documents = null,
        int? selectedDocumentNumber = null)
    {
        // The status date is truncated to its date for every use below. Any unknown task id
        // reported by the scope resolver makes both progress figures and the certification
        // incomplete. A null resolved task set means no filter, so every flattened item is
        // monetary.
        ArgumentNullException.ThrowIfNull(roots);
        ArgumentNullException.ThrowIfNull(planning);
        ArgumentNullException.ThrowIfNull(calendar);
        var all = Flatten(roots);
        // Items and entries with a null id are grouped under the empty key, so every item id,
        // including the empty one, is a key; Read and Certification treat blank ids as missing
        // before relying on the group sizes.
        var budgetIds = all.GroupBy(p => p.Item.Id ?? "", StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
        var planningIds = planning.GroupBy(p => p.StableId ?? "", StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
        var monetaryScope = PlanningMonetaryScopeService.Resolve(budgetIds.Keys, planning, taskIds);
        var selected = monetaryScope.TaskIds;
        var unknown = monetaryScope.UnknownTaskIds;
        var monetary = all.Where(p => selected == null || selected.Contains(p.Item.Id ?? "")).ToArray();
        // Scheduled progress is computed against a calendar created from a snapshot of the one
        // passed in, not against the caller's instance.
        var monetaryCalendar = WorkCalendarSnapshot.Capture(calendar).CreateCalendar();
        var raw = monetary.Select(p => Read(p, budgetIds, planningIds, monetaryCalendar, statusDate.Date)).ToArray();
        var total = SumBudget(raw.Select(i => i.Budget));
        var scheduled = Progress(raw, unknown.Count == 0, i => i.ScheduledPercent);
        var recorded = Progress(raw, unknown.Count == 0, i => i.RecordedPercent);
        var certification = Certification(roots, documents ?? [], selectedDocumentNumber, statusDate.Date,
            selected, raw, unknown.Count == 0, budgetIds, planningIds);
        return new(statusDate.Date, selected == null, Freeze(raw), Freeze(unknown), total,
            scheduled, recorded, certification, monetaryScope.IgnoredMilestoneIds);
    }
    /// <summary>
    /// Walks the tree depth first, listing a chapter's items before its subchapters. For example, a
    /// first root with two items and one subchapter holding one item yields the paths c0.i0, c0.i1
    /// and c0.s0.i0. Sets use reference equality, so reaching the same chapter or item instance
    /// twice throws, while equal but distinct instances pass.
    /// </summary>
    private static List<Position> Flatten(IReadOnlyList<BudgetChapter> roots)
    {
        var result = new List<Position>();
        var chapters = new HashSet<BudgetChapter>(ReferenceEqualityComparer.Instance);
        var items = new HashSet<BudgetItem>(ReferenceEqualityComparer.Instance);
        void Visit(BudgetChapter ch, string path)
        {
            if (!chapters.Add(ch)) throw new ArgumentException("Budget must be a tree: repeated chapter reference.", nameof(roots));
            for (var i = 0; i < ch.Items.Count; i++)
            {
                var item = ch.Items[i];
                if (!items.Add(item)) throw new ArgumentException("Budget must contain each item reference once.", nameof(roots));
                result.Add(new(item, path + ".i" + i));
            }
            for (var i = 0; i < ch.SubChapters.Count; i++) Visit(ch.SubChapters[i], path + ".s" + i);
        }
        for (var i = 0; i < roots.Count; i++) Visit(roots[i], "c" + i);
        return result;
    }
    /// <summary>
    /// Pairs an item with its tree path, which appears in error messages and in certificate rows.
    /// </summary>
    private sealed record Position(BudgetItem Item, string Path);
    private static PlanningScopeItem Read(Position p,
        Dictionary<string, Position[]> budgetIds,
        Dictionary<string, PlanningEntry[]> planningIds,
        WorkCalendar cal,
        DateTime date)
    {
        var item = p.Item;
        var id = item.Id ?? "";
        var material = item.MaterialTotal;
        var labor = item.LaborTotal;
        var equipment = item.EquipmentTotal;
        var subcontract = item.SubcontractTotal;
        var total = item.TotalCost;
        // Undistributed is whatever part of the total the four components leave over: a total of
        // 100 with material 40, labor 30, equipment 10 and subcontract 0 gives 20.
        var budget = new PlanningScopeBudget(total, material, labor, equipment, subcontract,
            total - material - labor - equipment - subcontract);
        if (!Finite(budget.Direct, budget.Material, budget.Labor, budget.Equipment, budget.Subcontract,
                budget.Undistributed))
            throw new ArgumentException("Non-finite current budget amounts at " + p.Path);
        // Rules are checked in order and the first failing one wins. A whitespace-only id counts
        // as missing. The budgetIds lookup cannot fail because every item's id was grouped in
        // Build.
        var identity =
            string.IsNullOrWhiteSpace(id) ? PlanningScopeIdentity.MissingBudgetId
            : budgetIds[id].Length != 1 ? PlanningScopeIdentity.DuplicateBudgetId
            : !planningIds.TryGetValue(id, out var matches) ? PlanningScopeIdentity.MissingPlanning
            : matches.Length != 1 ? PlanningScopeIdentity.DuplicatePlanningId
            : matches[0].IsSummary || matches[0].IsMilestone ? PlanningScopeIdentity.NotTask
            : PlanningScopeIdentity.Unique;
        // Only a Unique item carries a task. Every other identity leaves both the scheduled and
        // the recorded percent null.
        var task = identity == PlanningScopeIdentity.Unique ? planningIds[id][0] : null;
        // A scheduled percent needs a calendar with work days, a positive duration, and both dates
        // with the end not before the start. A result outside 0 to 100 is dropped when the item is
        // built.
        double? scheduled = task != null && cal.WorkDays.Count > 0 && task.Duration > 0 &&
                            task.StartDate.HasValue && task.EndDate.HasValue &&
                            task.EndDate.Value.Date >= task.StartDate.Value.Date
            ? PlanningService.ScheduledProgressAt(task, date, cal)
            : null;
        // The recorded percent is kept only when it is finite and between 0 and 100.
        double? recorded = task != null && ValidPercent(task.ProgressPercent) ? task.ProgressPercent : null;
        return new(p.Path, id, budget, identity, task?.Zone, task?.Stage,
            scheduled != null && ValidPercent(scheduled.Value) ? scheduled : null, recorded);
    }
    /// <summary>
    /// The sum is checked again because finite item amounts can still add up to infinity.
    /// </summary>
    private static PlanningScopeBudget SumBudget(IEnumerable<PlanningScopeBudget> source)
    {
        var b = source.ToArray();
        var total = new PlanningScopeBudget(b.Sum(x => x.Direct), b.Sum(x => x.Material), b.Sum(x => x.Labor),
            b.Sum(x => x.Equipment), b.Sum(x => x.Subcontract), b.Sum(x => x.Undistributed));
        if (!Finite(total.Direct, total.Material, total.Labor, total.Equipment, total.Subcontract,
                total.Undistributed)) throw new ArgumentException("Non-finite current budget total.");
        return total;
    }
    /// <summary>
    /// Items with no percent are left out of both the basis and the weighted amount. For example,
    /// direct 200 at 50% and direct 100 with no percent give a basis of 200 and a weighted amount
    /// of 100, but the result is incomplete, so the weighted figure and the ratio are null. If both
    /// were usable and the selection known, the ratio would be 50.
    /// </summary>
    private static PlanningScopeProgress Progress(PlanningScopeItem[] items,
        bool knownSelection,
        Func<PlanningScopeItem, double?> percent)
    {
        var usable = items.Where(i => percent(i) != null).ToArray();
        var basis = usable.Sum(i => i.Budget.Direct);
        var itemWeighted = usable.Sum(i => i.Budget.Direct * (percent(i)!.Value / 100.0));
        if (!Finite(basis, itemWeighted)) throw new ArgumentException("Non-finite weighted current progress.");
        var complete = knownSelection && usable.Length == items.Length;
        return new(items.Length, usable.Length, basis, itemWeighted,
            complete,
            complete ? itemWeighted : null,
            complete ? Ratio(itemWeighted, basis) : null);
    }
    private static PlanningScopeCertification Certification(
        IReadOnlyList<BudgetChapter> roots,
        IReadOnlyList<PaymentState> documents,
        int? number,
        DateTime date,
        IReadOnlySet<string>? selected,
        PlanningScopeItem[] scoped,
        bool knownSelection,
        Dictionary<string, Position[]> budgetIds,
        Dictionary<string, PlanningEntry[]> planningIds)
    {
        PlanningScopeCertification Empty(PlanningCertificateStatus status, PaymentState? doc = null) =>
            new(status, doc?.Number ?? number, doc?.Date.Date, null, null, null, null,
                Freeze(Array.Empty<PlanningCertificateRow>()), Freeze(Array.Empty<string>()),
                false, null);
        // An explicit number takes every document with that number, whatever its state. Otherwise
        // only issued advance documents dated on or before the status date qualify, latest date
        // first, then highest number.
        var selectedDocuments = number.HasValue
            ? documents.Where(d => d.Number == number.Value).ToArray()
            : documents.Where(d => d.IsIssued && d.Kind == PaymentStateKind.Avance && d.Date.Date <= date)
                .OrderByDescending(d => d.Date.Date).ThenByDescending(d => d.Number).ToArray();
        if (selectedDocuments.Length == 0) return Empty(PlanningCertificateStatus.NoEligibleDocument);
        var doc = selectedDocuments[0];
        // An explicitly chosen document must pass the same eligibility rules; when it fails, the
        // result reports an ineligible selection instead of falling back to another document.
        if (doc.IsIssued == false || doc.Kind != PaymentStateKind.Avance || doc.Date.Date > date)
            return Empty(PlanningCertificateStatus.IneligibleSelection, doc);
        if (!PaymentStateService.CanVerifyAmounts(doc, documents))
            return Empty(PlanningCertificateStatus.UnverifiableAmounts, doc);
        var previous = PaymentStateService.FindPrevious(documents, doc);
        var certificateRows = PaymentStateService.BuildDocumentRows(doc, previous, roots);
        if (certificateRows.Any(r => !Finite(r.ContractTotal, r.AccumulatedAmount, r.PreviousAmount, r.PeriodAmount)))
            return Empty(PlanningCertificateStatus.InvalidNumericAmounts, doc);
        // Counts each stable id across the document rows, so a row whose id repeats in the
        // document is never matched to a budget item.
        var occurrences = certificateRows.GroupBy(r => r.StableId ?? "", StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        var rows = new List<PlanningCertificateRow>();
        for (var i = 0; i < certificateRows.Count; i++)
        {
            var r = certificateRows[i];
            var id = r.StableId ?? "";
            // A row is matched only when its id is non-blank, appears once in the document and
            // names exactly one current budget item.
            var matched = !string.IsNullOrWhiteSpace(id) && occurrences[id] == 1 &&
                          budgetIds.TryGetValue(id, out var matches) && matches.Length == 1 ? matches[0] : null;
            // Uses the same rule order as the match above, so None occurs exactly when the row is
            // matched.
            var identityIssue = string.IsNullOrWhiteSpace(id) ? PlanningCertificateIdentityIssue.MissingDocumentId
                : occurrences[id] != 1 ? PlanningCertificateIdentityIssue.DuplicateDocumentId
                : !budgetIds.ContainsKey(id) ? PlanningCertificateIdentityIssue.MissingCurrentItem
                : budgetIds[id].Length != 1 ? PlanningCertificateIdentityIssue.DuplicateCurrentItem
                : PlanningCertificateIdentityIssue.None;
            // A matched row is in scope when no task filter applies or its id is selected.
            var attribution = matched == null ? PlanningCertificateAttribution.Unmatched
                : selected == null || selected.Contains(id) ? PlanningCertificateAttribution.Scope
                : PlanningCertificateAttribution.OutsideScope;
            // A task is attached only to a matched row whose single planning entry is neither a
            // summary nor a milestone. This mirrors the Unique rule in Read.
            var task = matched != null
                       && planningIds.TryGetValue(id, out var planningMatches)
                       && planningMatches.Length == 1
                       && planningMatches[0].IsSummary == false
                       && planningMatches[0].IsMilestone == false
                       ? planningMatches[0]
                       : null;
            rows.Add(new(i, id, r.IsCurrent, r.Code, r.Name, r.Unit, r.Quantity,
                new(r.ContractTotal, r.AccumulatedAmount, r.PreviousAmount, r.PeriodAmount),
                attribution, identityIssue, matched?.Path,
                task != null, task?.Zone, task?.Stage));
        }
        // Only rows flagged as in the target document and attributed to the scope count as
        // covering a scoped item.
        var targetIds = rows.Where(r => r.InTargetDocument && r.Attribution == PlanningCertificateAttribution.Scope)
            .Select(r => r.StableId).ToHashSet(StringComparer.Ordinal);
        // Scoped items missing from the target rows are listed once each in ordinal order; an item
        // with a blank id is listed as the empty string.
        var uncovered = scoped.Where(i => !targetIds.Contains(i.ItemId)).Select(i => i.ItemId).Distinct(StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.Ordinal).ToArray();
        var document = SumCertificate(rows);
        var scope = SumCertificate(rows.Where(r => r.Attribution == PlanningCertificateAttribution.Scope));
        var outsideScope = SumCertificate(rows.Where(r => r.Attribution == PlanningCertificateAttribution.OutsideScope));
        var unmatched = SumCertificate(rows.Where(r => r.Attribution == PlanningCertificateAttribution.Unmatched));
        // Row amounts were finite, but their sums can overflow, in which case the whole
        // certification falls back to an empty result.
        if (new[] { document, scope, outsideScope, unmatched }.Any(a => !Finite(a.Basis, a.Accumulated, a.Previous,
                a.Period))) return Empty(
            PlanningCertificateStatus.InvalidNumericAmounts, doc);
        // Coverage is complete only with a known selection, every scoped item covered and no
        // unmatched row.
        var complete = knownSelection && uncovered.Length == 0 &&
                       !rows.Any(r => r.Attribution == PlanningCertificateAttribution.Unmatched);
        return new(PlanningCertificateStatus.Verified, doc.Number, doc.Date.Date, document, scope, outsideScope,
            unmatched, Freeze(rows), Freeze(uncovered),
            complete, complete ? Ratio(scope.Accumulated, scope.Basis) : null);
    }
    private static PlanningCertificateAmounts SumCertificate(IEnumerable<PlanningCertificateRow> source)
    {
        var r = source.ToArray();
        return new(r.Sum(x => x.Amounts.Basis), r.Sum(x => x.Amounts.Accumulated), r.Sum(x => x.Amounts.Previous), r.Sum(x => x.Amounts.Period));
    }
    private static bool ValidPercent(double value) => double.IsFinite(value) && value is >= 0 and <= 100;
    private static bool Finite(params double[] values) => values.All(double.IsFinite);
    /// <summary>
    /// Returns the amount as a percent of the basis, or null for a zero basis or a non-finite
    /// result: 30 of 120 gives 25.
    /// </summary>
    private static double? Ratio(double amount, double basis)
    {
        var v = amount / basis * 100;
        return basis == 0 || !double.IsFinite(v) ? null : v;
    }
    /// <summary>
    /// Copies into a new array first, so later changes to the source do not show through the
    /// returned list.
    /// </summary>
    private static IReadOnlyList<T> Freeze<T>(IEnumerable<T> values) => Array.AsReadOnly(values.ToArray());
}
