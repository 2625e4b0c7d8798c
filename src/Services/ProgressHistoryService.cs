using Bribenia.Models;

namespace Bribenia.Services;

public static class ProgressHistoryService
{
    /// <summary>
    /// Percent recorded for a planning row in a progress snapshot: by stable id, then by row id
    /// when the snapshot's row still carries the same item code, then by item code.
    /// </summary>
    public static bool TryResolvePercent(ProgressSnapshot snapshot, PlanningEntry entry, out double percent)
    {
        if (!string.IsNullOrEmpty(entry.StableId) && snapshot.ByStableId.TryGetValue(entry.StableId, out percent))
            return true;
        if (snapshot.ByRowId.TryGetValue(entry.RowId, out percent)
            && (!snapshot.RowCode.TryGetValue(entry.RowId, out var code) || code == entry.ItemCode))
            return true;
        if (!string.IsNullOrEmpty(entry.ItemCode) && snapshot.ByItemCode.TryGetValue(entry.ItemCode, out percent))
            return true;
        percent = 0;
        return false;
    }
}
