/*
 * Records a planning entry's editable scheduling fields so they can later be compared with that
 * entry or written back onto it. Capture copies the values from an entry, DiffersFrom reports
 * whether the entry has changed since then, and ApplyTo restores the captured values. DiffersFrom
 * and ApplyTo both use CanRestoreProgress, so progress is compared or restored only when the entry
 * is not a summary and its budget measurement state still agrees with the captured one. The
 * milestone name is captured only for milestones and restored only onto milestones.
 */
namespace Bribenia.Models;

/// <summary>Represents the planning edit snapshot.</summary>
public sealed record PlanningEditSnapshot(
    int Workers,
    string Predecessors,
    double ProgressPercent,
    int Duration,
    DateTime? StartDate,
    bool IsManualDates,
    DateTime? BaselineStart,
    DateTime? BaselineEnd,
    string MilestoneName,
    bool IsManualDuration = false,
    PlanningDateConstraint DateConstraint = PlanningDateConstraint.Automatic,
    DateTime? ConstraintDate = null,
    DateTime? DeadlineDate = null,
    PlanningClassification? Zone = null,
    PlanningClassification? Stage = null,
    ElementMeasurementSnapshot? ElementMeasurement = null,
    IReadOnlyDictionary<int, string>? MissingPredecessorOwners = null)
{
    /// <summary>Captures the editable state of the specified entry.</summary>
    /// <param name="entry">The entry.</param>
    /// <returns>The resulting Planning edit snapshot.</returns>
    public static PlanningEditSnapshot Capture(PlanningEntry entry) =>
        new(
            entry.Workers,
            entry.Predecessors,
            entry.ProgressPercent,
            entry.Duration,
            entry.StartDate,
            entry.IsManualDates,
            entry.BaselineStart,
            entry.BaselineEnd,
            entry.IsMilestone ? entry.Name : null,
            entry.IsManualDuration,
            entry.DateConstraint,
            entry.ConstraintDate,
            entry.DeadlineDate,
            entry.Zone,
            entry.Stage,
            entry.BudgetReference is BudgetItem item
                ? ElementMeasurementSnapshot.Capture(item)
                : null,
            entry.MissingPredecessorOwners);

    /// <summary>Determines whether this instance differs from the specified entry.</summary>
    /// <param name="entry">The entry.</param>
    /// <returns><see langword="true" /> when the condition is met; otherwise <see langword="false" />.</returns>
    public bool DiffersFrom(PlanningEntry entry) =>
        entry.Workers != Workers ||
        (entry.Predecessors ?? "") != (Predecessors ?? "") ||
        (CanRestoreProgress(entry) && !entry.ProgressPercent.Equals(ProgressPercent)) ||
        entry.Duration != Duration ||
        entry.StartDate != StartDate ||
        entry.IsManualDates != IsManualDates ||
        entry.IsManualDuration != IsManualDuration ||
        entry.DateConstraint != DateConstraint ||
        entry.ConstraintDate != ConstraintDate ||
        entry.Zone != Zone ||
        entry.Stage != Stage ||
        entry.DeadlineDate != DeadlineDate ||
        entry.BaselineStart != BaselineStart ||
        entry.BaselineEnd != BaselineEnd ||
        (entry.IsMilestone && MilestoneName is not null && entry.Name != MilestoneName);

    /// <summary>Applies this snapshot to the specified entry.</summary>
    /// <param name="entry">The entry.</param>
    public void ApplyTo(PlanningEntry entry)
    {
        // Progress is decided before any field is assigned, so the check sees the entry's summary
        // flag and budget link as they were on entry. When restoring is not allowed, the entry's
        // current progress is written back unchanged.
        var progress = CanRestoreProgress(entry)
            ? ProgressPercent
            : entry.ProgressPercent;
        entry.IsManualDates = IsManualDates;
        entry.IsManualDuration = IsManualDuration;
        entry.Workers = Workers;
        entry.Predecessors = Predecessors;
        entry.SetMissingPredecessorOwners(MissingPredecessorOwners);
        entry.ProgressPercent = progress;
        entry.Duration = Duration;
        entry.StartDate = StartDate;
        entry.SetDateConstraint(DateConstraint, ConstraintDate);
        entry.DeadlineDate = DeadlineDate;
        entry.SetClassification(Zone, Stage);
        entry.BaselineStart = BaselineStart;
        entry.BaselineEnd = BaselineEnd;

        // A snapshot taken from a non-milestone holds a null name, so restoring it never renames
        // the entry, even if the entry has since become a milestone.
        if (entry.IsMilestone && MilestoneName is not null)
            entry.Name = MilestoneName;
    }

    /// <summary>
    /// Summary entries never restore progress. An entry without a BudgetItem qualifies only if
    /// nothing was measured at capture. An entry linked to a BudgetItem qualifies only if a
    /// measurement was captured and Matches that item, so a link added or changed since capture
    /// blocks the restore.
    /// </summary>
    private bool CanRestoreProgress(PlanningEntry entry) =>
        !entry.IsSummary &&
        (entry.BudgetReference is not BudgetItem item
            ? ElementMeasurement == null
            : ElementMeasurement != null &&
              ElementMeasurement.Matches(item));
}
