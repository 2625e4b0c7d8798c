/*
 * Copies only the patch fields marked as specified onto a planning entry; predecessor links are
 * rewritten from stable ids to row ids via the given map.
 */
using Bribenia.Models; namespace Bribenia.Services; public static class PlanningPatchWriter {
  public static void ApplyFields(PlanningEntry target, PlanningTaskPatch patch, IReadOnlyDictionary<string,int> stableToRowId) {
    ArgumentNullException.ThrowIfNull(target); ArgumentNullException.ThrowIfNull(patch); ArgumentNullException.ThrowIfNull(stableToRowId);
    // The map indexer throws if a predecessor's stable id is missing; links are joined with
    // semicolons.
    if (patch.Predecessors.IsSpecified) target.Predecessors = string.Join(";", patch.Predecessors.Value.Select(d => new PredecessorLink{PredecessorId=stableToRowId[d.PredecessorId],Type=d.Type,LagDays=d.LagWorkDays}.ToString()));
    // An unpatched constraint type or date falls back to the entry's current value, so both reach
    // SetDateConstraint together.
    var type = patch.DateConstraint.IsSpecified ? patch.DateConstraint.Value : target.DateConstraint; var date = patch.ConstraintDate.IsSpecified ? patch.ConstraintDate.Value : target.ConstraintDate;
    if (patch.DateConstraint.IsSpecified || patch.ConstraintDate.IsSpecified) target.SetDateConstraint(type, date);
    if (patch.DeadlineDate.IsSpecified) target.DeadlineDate = patch.DeadlineDate.Value;
    if (patch.IsManualDuration.IsSpecified) target.IsManualDuration = patch.IsManualDuration.Value;
    if (patch.Workers.IsSpecified) target.Workers = patch.Workers.Value;
    if (patch.Duration.IsSpecified) target.Duration = patch.Duration.Value;
  }
}
