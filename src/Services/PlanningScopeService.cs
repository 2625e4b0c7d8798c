/*
 * Selects schedule tasks for a planning scope in two passes over the same entries. Resolve first
 * calls CollectUniqueTaskIds, which rejects null rows, skips summary rows and keeps only
 * identities that occur exactly once, counting blank and repeated ones as unattributable. The
 * second pass admits a non-summary entry only when its identity is in that unique set and it
 * passes every filter set on the criteria. Null criteria become an empty filter, which admits
 * every uniquely identified task.
 */
using System.Collections.Frozen;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// Selects the distinct schedule tasks admitted by explicit planning filters.
/// </summary>
public static class PlanningScopeService
    {
    public static PlanningScopeResult Resolve(
        IReadOnlyList<PlanningEntry> entries,
        PlanningScopeCriteria? criteria = null)
        {
        // Runs before the filter loop because the loop relies on this unique set; it also throws
        // on a null list or a null row.
        var schedulableIdentities = CollectUniqueTaskIds(
            entries,
            out var unattributableTaskCount);

        criteria ??= new PlanningScopeCriteria();
        var admittedTaskIds = new HashSet<string>(StringComparer.Ordinal);

        foreach (var entry in entries)
            {
            // An entry that matches every filter is still dropped here if its identity is blank or
            // repeated, because it is not in the unique set.
            if (entry.IsSummary ||
                !schedulableIdentities.Contains(entry.StableId))
                continue;

            // An entry with no zone yields a null Zone?.Id, which never equals a non-null ZoneId,
            // so it is skipped.
            if (criteria.ZoneId is not null &&
                !string.Equals(
                    entry.Zone?.Id,
                    criteria.ZoneId,
                    StringComparison.Ordinal))
                continue;

            if (criteria.StageId is not null &&
                !string.Equals(
                    entry.Stage?.Id,
                    criteria.StageId,
                    StringComparison.Ordinal))
                continue;

            if (criteria.OnlyUnassignedZone && entry.Zone is not null)
                continue;

            if (criteria.OnlyUnassignedStage && entry.Stage is not null)
                continue;

            // An empty selection admits nothing; only a null selection turns this filter off.
            if (criteria.SelectedTaskIds is not null &&
                !criteria.SelectedTaskIds.Contains(entry.StableId))
                continue;

            admittedTaskIds.Add(entry.StableId);
            }

        return new PlanningScopeResult(
            admittedTaskIds,
            unattributableTaskCount);
        }

    internal static IReadOnlySet<string> CollectUniqueTaskIds(
        IReadOnlyList<PlanningEntry> entries,
        out int unattributableTaskCount)
        {
        ArgumentNullException.ThrowIfNull(entries);

        var occurrences = new Dictionary<string, int>(StringComparer.Ordinal);
        var blankIdentities = 0;

        for (var index = 0; index < entries.Count; index++)
            {
            var entry = entries[index];

            if (entry is null)
                throw new ArgumentException(
                    "Planning rows cannot contain null.",
                    nameof(entries));

            if (entry.IsSummary)
                continue;

            if (string.IsNullOrWhiteSpace(entry.StableId))
                {
                blankIdentities++;
                continue;
            }

            occurrences.TryGetValue(
                entry.StableId,
                out var count);

            occurrences[entry.StableId] = count + 1;
            }

        // Every copy of a repeated identity counts: ids A, B, B and one blank give 2 + 1 = 3.
        unattributableTaskCount = blankIdentities
            + occurrences
                .Where(static pair => pair.Value > 1)
                .Sum(static pair => pair.Value);

        return occurrences
            .Where(static pair => pair.Value == 1)
            .Select(static pair => pair.Key)
            .ToFrozenSet(StringComparer.Ordinal);
        }
    }
