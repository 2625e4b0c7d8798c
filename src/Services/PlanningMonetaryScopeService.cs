/*
 * Sorts requested task ids into kept, unknown and ignored groups for monetary scoping; a null
 * request yields a null set and empty lists.
 */
using System.Collections.Frozen; using Bribenia.Models;
namespace Bribenia.Services; public static class PlanningMonetaryScopeService {
  public static PlanningMonetaryScope Resolve(IEnumerable<string> budgetItemIds, IReadOnlyList<PlanningEntry> planning, IReadOnlySet<string>? taskIds) {
    ArgumentNullException.ThrowIfNull(budgetItemIds); if (taskIds == null) return new(null, [], []);
    var items = budgetItemIds.ToHashSet(StringComparer.Ordinal);
    // Grouping by stable id, with null ids under the empty key, lets duplicated ids be told apart
    // from unique ones.
    var entriesById = (planning ?? []).GroupBy(p => p.StableId ?? "", StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
    var kept = new HashSet<string>(StringComparer.Ordinal); var unknown = new List<string>(); var ignored = new List<string>();
    foreach (var id in taskIds) {
      // Blank ids are reported unknown but not kept.
      if (string.IsNullOrWhiteSpace(id)) { unknown.Add(id); continue; }
      if (items.Contains(id)) { kept.Add(id); continue; }
      // Only an id matching exactly one non-summary milestone row is ignored; any other id without
      // a budget item is kept yet flagged unknown.
      if (entriesById.TryGetValue(id, out var rows) && rows.Length == 1 && rows[0] is { IsMilestone: true, IsSummary: false }) ignored.Add(id);
      else { kept.Add(id); unknown.Add(id); }
    }
    static IReadOnlyList<string> Freeze(IEnumerable<string> ids) => Array.AsReadOnly(ids.OrderBy(id => id, StringComparer.Ordinal).ToArray());
    return new(kept.ToFrozenSet(StringComparer.Ordinal), Freeze(unknown), Freeze(ignored));
  }
}
