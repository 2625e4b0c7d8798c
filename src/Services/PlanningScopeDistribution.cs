using Bribenia.Models;

namespace Bribenia.Services;

public sealed record PlanningScopeDistributionKey(
    PlanningScopeDistributionKind Kind,
    string? ClassificationId);

public sealed record PlanningScopeDistributionGroup(
    PlanningScopeDistributionKey Key,
    string Label,
    PlanningScopeBudget Budget,
    PlanningCertificateAmounts? Certificate,
    IReadOnlyList<PlanningScopeItem> Items,
    IReadOnlyList<PlanningCertificateRow> CertificateRows);

public sealed record PlanningScopeDistribution(
    PlanningClassificationKind Dimension,
    DateTime StatusDate,
    PlanningCertificateStatus CertificateStatus,
    int? DocumentNumber,
    DateTime? DocumentDate,
    IReadOnlyList<PlanningScopeDistributionGroup> Groups,
    PlanningScopeBudget BudgetTotal,
    PlanningCertificateAmounts? CertificateTotal);

public static class PlanningScopeDistributionService
{
    public static PlanningScopeDistribution Build(
        PlanningScopeSummary whole,
        PlanningClassificationKind dimension)
    {
        ArgumentNullException.ThrowIfNull(whole);
        // UnknownTaskIds must be empty, and the selection must be the whole budget. Otherwise the
        // project totals would describe less than the whole project.
        if (!whole.IsWholeBudget || whole.UnknownTaskIds.Count != 0)
            throw new ArgumentException(
                "Distribution requires a complete whole-budget selection.", nameof(whole));
        if (dimension is not (PlanningClassificationKind.Zone or PlanningClassificationKind.Stage))
            throw new ArgumentOutOfRangeException(nameof(dimension));

        bool verified = whole.Certification.Status == PlanningCertificateStatus.Verified;
        if (verified && whole.Certification.Document is null)
            // Checked in addition to the shared summary invariant so a future
            // caller that constructed one by other means cannot silently lose
            // the certificate-total column.
            throw new ArgumentException(
                "Verified certification requires its document total.", nameof(whole));

        PlanningScopeItem[] items = whole.Items.ToArray();
        // An unverified certification contributes no rows, so every group's CertificateRows is
        // empty and its Certificate is null. There is no zero-filled total in that case.
        PlanningCertificateRow[] certRows = verified
            ? whole.Certification.Rows.ToArray()
            : [];

        // Project totals are summed from all items and rows directly, not from the groups. With
        // finite inputs, each item and row lands in exactly one group, so group totals add up to
        // these.
        PlanningScopeBudget budgetTotal = SumBudget(items.Select(i => i.Budget));
        PlanningCertificateAmounts? certTotal = verified
            ? SumCertificate(certRows.Select(r => r.Amounts))
            : null;

        // Keys are records, so equality is by value. Kind plus Id identifies a bucket, and the
        // reserved kinds always use a null Id.
        var buckets = new Dictionary<PlanningScopeDistributionKey, Bucket>();

        // Reserved actionable groups always exist (empty group = no allocated
        // work there), independent of any classification ID. Classification
        // buckets appear after them (sorted by Id below): a single unknown
        // classification_id value must never occupy the Unassigned-row slot.
        Bucket ForKind(PlanningScopeDistributionKind kind)
        {
            var key = new PlanningScopeDistributionKey(kind, null);
            if (!buckets.TryGetValue(key, out var bucket))
                buckets.Add(key, bucket = new Bucket(key, label: null));
            return bucket;
        }

        Bucket ForClassification(Models.PlanningClassification? classification)
        {
            if (classification is null)
                return ForKind(PlanningScopeDistributionKind.Unassigned);
            var key = new PlanningScopeDistributionKey(
                PlanningScopeDistributionKind.Classified, classification.Id);
            if (buckets.TryGetValue(key, out var existing))
            {
                // Two stored parameter rows can carry one Id (no invariant in
                // the model). Silently keeping the first label would display
                // a group whose label is not the one the classification's
                // plan/manual decisions were made under -- a wrong-scope
                // certification of the wrong zone/stage. Refuse instead.
                if (!string.Equals(existing.Label, classification.Label, StringComparison.Ordinal))
                    throw new ArgumentException(
                        "One classification ID has conflicting labels in the snapshot.",
                        nameof(whole));
                return existing;
            }
            var bucket = new Bucket(key, classification.Label);
            buckets.Add(key, bucket);
            return bucket;
        }

        // These are created before any item is routed, so all three reserved groups appear in the
        // output even when empty.
        ForKind(PlanningScopeDistributionKind.Unassigned);
        ForKind(PlanningScopeDistributionKind.UnknownIdentity);
        ForKind(PlanningScopeDistributionKind.UnmatchedCertificate);

        foreach (var item in items)
        {
            // Any identity other than Unique goes to UnknownIdentity before zone or stage is
            // read. A null zone or stage on a classified item goes to Unassigned instead.
            Bucket bucket = item.Identity != PlanningScopeIdentity.Unique
                ? ForKind(PlanningScopeDistributionKind.UnknownIdentity)
                : ForClassification(dimension == PlanningClassificationKind.Zone
                    ? item.Zone
                    : item.Stage);
            bucket.Items.Add(item);
        }

        foreach (var row in certRows)
        {
            Bucket bucket;
            // Unmatched rows are checked first. An unmatched row is never classified, even if it
            // carries a current classification.
            if (row.Attribution == PlanningCertificateAttribution.Unmatched)
                bucket = ForKind(PlanningScopeDistributionKind.UnmatchedCertificate);
            else if (!row.HasCurrentClassification)
                bucket = ForKind(PlanningScopeDistributionKind.UnknownIdentity);
            else
                bucket = ForClassification(dimension == PlanningClassificationKind.Zone
                    ? row.CurrentZone
                    : row.CurrentStage);
            bucket.Rows.Add(row);
        }

        // Order is by Kind, then Id ordinally. The reserved groups have a null Id, so their place
        // depends on where their Kind values fall relative to Classified. Changing the enum's
        // declared order changes the displayed order.
        var groups = buckets.Values
            .OrderBy(b => b.Key.Kind)
            .ThenBy(b => b.Key.ClassificationId, StringComparer.Ordinal)
            .Select(b => new PlanningScopeDistributionGroup(
                b.Key,
                b.Label,
                SumBudget(b.Items.Select(i => i.Budget)),
                verified ? SumCertificate(b.Rows.Select(r => r.Amounts)) : null,
                Freeze(b.Items),
                Freeze(b.Rows)))
            .ToArray();

        return new PlanningScopeDistribution(
            dimension,
            whole.StatusDate,
            whole.Certification.Status,
            whole.Certification.DocumentNumber,
            whole.Certification.DocumentDate,
            Freeze(groups),
            budgetTotal,
            certTotal);
    }

    private static PlanningScopeBudget SumBudget(IEnumerable<PlanningScopeBudget> source)
    {
        // The source is materialised once because it is enumerated seven times: one validation
        // pass and six sums.
        var all = source.ToArray();
        foreach (var budget in all)
        {
            // Group totals are user-facing; a surviving non-finite INDIVIDUAL
            // amount (summaries are also assembled outside the role-bearing
            // loader) must not surface as a fabricated Infinity total.
            Finite(budget.Direct, budget.Material, budget.Labor,
                budget.Equipment, budget.Subcontract, budget.Undistributed);
        }
        // With no items, every component is zero. Linq's Sum over an empty sequence returns 0, so
        // an empty reserved group still gets a finite, all-zero budget.
        var sum = new PlanningScopeBudget(
            all.Sum(b => b.Direct),
            all.Sum(b => b.Material),
            all.Sum(b => b.Labor),
            all.Sum(b => b.Equipment),
            all.Sum(b => b.Subcontract),
            all.Sum(b => b.Undistributed));
        // Individual finite amounts can still sum to infinity; a non-finite
        // group bucket must surface, never silently ride along.
        Finite(sum.Direct, sum.Material, sum.Labor, sum.Equipment,
            sum.Subcontract, sum.Undistributed);
        return sum;
    }

    private static PlanningCertificateAmounts SumCertificate(
        IEnumerable<PlanningCertificateAmounts> source)
    {
        var all = source.ToArray();
        foreach (var c in all)
            Finite(c.Basis, c.Accumulated, c.Previous, c.Period);
        var sum = new PlanningCertificateAmounts(
            all.Sum(a => a.Basis),
            all.Sum(a => a.Accumulated),
            all.Sum(a => a.Previous),
            all.Sum(a => a.Period));
        Finite(sum.Basis, sum.Accumulated, sum.Previous, sum.Period);
        return sum;
    }

    /// <summary>
    /// This throws on NaN as well as positive or negative infinity. For example, double.MaxValue +
    /// double.MaxValue is +Infinity and is rejected here.
    /// </summary>
    private static void Finite(params double[] amounts)
    {
        if (amounts.Any(value => !double.IsFinite(value)))
            throw new ArgumentException("Non-finite amount in scope distribution.");
    }

    /// <summary>
    /// The lists are copied into arrays first. Later changes to a bucket's lists, or to the groups
    /// array, cannot show through the returned read-only views.
    /// </summary>
    private static IReadOnlyList<T> Freeze<T>(IEnumerable<T> values) =>
        Array.AsReadOnly(values.ToArray());

    /// <summary>
    /// This is a mutable accumulator used only while Build runs. Label stays null for reserved
    /// kinds.
    /// </summary>
    private sealed class Bucket(PlanningScopeDistributionKey key, string? label)
    {
        public PlanningScopeDistributionKey Key { get; } = key;
        public string? Label { get; } = label;
        public List<PlanningScopeItem> Items { get; } = new();
        public List<PlanningCertificateRow> Rows { get; } = new();
    }
}
