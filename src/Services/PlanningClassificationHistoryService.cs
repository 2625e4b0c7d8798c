/*
 * Saves and restores only the Zone and Stage of planning tasks, keyed by StableId. Capture takes a
 * snapshot from a task list. RestoreReappearing later applies it to restored tasks that are
 * missing from the live list. It links each assignment to the live option with the same Id when
 * one exists.
 */
using Bribenia.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bribenia.Services;

/// <summary>Captura y restauración solo de Zona/Etapa de las tareas.</summary>
public static class PlanningClassificationHistoryService
{
    public static PlanningClassificationHistoryState Capture(IReadOnlyList<PlanningEntry> entries)
    {
        PlanningClassificationService.ValidateClassifications(entries);
        // Summary rows, blank IDs and IDs shared by several entries are left out, because a
        // duplicated ID cannot say which entry a saved assignment belongs to.
        return new PlanningClassificationHistoryState(entries.Where(entry => !entry.IsSummary && !string.IsNullOrWhiteSpace(entry.StableId))
            .GroupBy(entry => entry.StableId!, StringComparer.Ordinal).Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => new PlanningClassificationHistoryState.Assignment(group.Single().Zone, group.Single().Stage), StringComparer.Ordinal));
    }

    public static int RestoreReappearing(IReadOnlyList<PlanningEntry> restored, IReadOnlyList<PlanningEntry> live, PlanningClassificationHistoryState? snapshot)
    {
        if (snapshot is null) return 0;
        PlanningClassificationService.ValidateClassifications(live);
        // Tasks already in the live list keep their current classification. Only tasks absent from
        // it are candidates for restoring.
        var durableIds = live.Select(entry => entry.StableId).ToHashSet(StringComparer.Ordinal);
        var zones = PlanningClassificationService.GetOptions(live, PlanningClassificationKind.Zone).ToDictionary(value => value.Id, StringComparer.Ordinal);
        var stages = PlanningClassificationService.GetOptions(live, PlanningClassificationKind.Stage).ToDictionary(value => value.Id, StringComparer.Ordinal);
        var changes = new List<PlanningClassificationChange>();
        foreach (var entry in restored)
        {
            if (entry.IsSummary || string.IsNullOrWhiteSpace(entry.StableId) || durableIds.Contains(entry.StableId!)
                || !snapshot.ByTaskId.TryGetValue(entry.StableId!, out var assignment)) continue;
            // The live option object with the same Id is preferred, so the restored task points at
            // the current option. Otherwise the snapshot's own object is kept.
            var zone = assignment.Zone is not null && zones.TryGetValue(assignment.Zone.Id, out var liveZone) ? liveZone : assignment.Zone;
            var stage = assignment.Stage is not null && stages.TryGetValue(assignment.Stage.Id, out var liveStage) ? liveStage : assignment.Stage;
            // Only real differences become changes, so Apply receives no empty updates.
            if (entry.Zone != zone || entry.Stage != stage)
                changes.Add(new PlanningClassificationChange(entry.StableId!, entry.Zone, entry.Stage, zone, stage));
        }
        return PlanningClassificationService.Apply(restored, changes);
    }
}
