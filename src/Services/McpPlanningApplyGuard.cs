/*
 * Validates a batch of sync changes against the current planning entries before they are applied.
 * It returns null when the batch is acceptable, otherwise one localized message describing the
 * first problem found. Only changes that add a milestone, edit a milestone or carry a planning
 * change are examined. Entry row ids must be positive and unique. A code-to-row map built from
 * them then checks milestone anchors and predecessor codes, and ordinary changes must point at a
 * live task object of this same plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bribenia.Helpers;
using Bribenia.Models;

namespace Bribenia.Services
{
    /// <summary>
    /// Solo-lectura: comprueba que cada cambio de programación de un lote se
    /// enlace a su tarea existente en el cronograma.
    /// </summary>
    public static class McpPlanningApplyGuard
    {
        /// <summary>
        /// Appended to errors about unknown codes or predecessors; it points to the
        /// create-then-reread sequence.
        /// </summary>
        private static string FutureMilestoneHelp => " " + Message(
            "L_McpPlanningGuard_FutureMilestone",
            "Si necesitas referenciar un hito nuevo de este mismo lote, créalo primero y vuelve a leer el cronograma para usar su código real.");

        public static string? Validate(IEnumerable<SyncChange> changes, IEnumerable<PlanningEntry> entries)
        {
            // Null input yields a message rather than an exception.
            if (changes is null || entries is null)
                return Message("L_McpPlanningGuard_InvalidInput", "No se pudo validar el lote de programación. Vuelve a leer el presupuesto y el cronograma.");

            var planningChanges = changes
                .Where(change => change is not null
                    && (change.IsMilestone || change.IsMilestoneEdit || change.PlanningChange?.HasChange == true))
                .ToArray();
            if (planningChanges.Length == 0) return null;

            // Null entries are dropped before the row id checks, so they neither fail nor count.
            var planning = entries.Where(entry => entry is not null).ToArray();
            if (planning.Any(entry => entry.RowId <= 0)
                || planning.GroupBy(entry => entry.RowId).Any(group => group.Count() != 1))
            {
                return Message("L_McpPlanningGuard_InvalidRows", "El cronograma tiene identificadores de fila inválidos o repetidos. Revísalo antes de aplicar la programación.");
            }

            var codeMap = ProposalApplier.BuildCodeToRowId(planning);
            foreach (var change in planningChanges)
            {
                // Planning cannot travel with a delete, rename or new row, and one change cannot
                // both add and edit a milestone.
                if (change.IsDelete || change.IsRename || change.IsNew
                    || (change.IsMilestone && change.IsMilestoneEdit))
                {
                    return Message("L_McpPlanningGuard_Incompatible", "Una fila combina programación con otra operación incompatible. Separa los cambios y vuelve a presentar el lote.");
                }

                if (change.IsMilestone)
                {
                    // A new milestone may not carry an item or a planning change. An anchor is
                    // optional, but a given one must be a key of codeMap.
                    if (change.Item is not null || change.PlanningChange?.HasChange == true)
                    {
                        return Message("L_McpPlanningGuard_NewMilestoneShape", "Un hito nuevo debe usar sus campos de hito, sin modificar a la vez una partida existente.");
                    }
                    if (!string.IsNullOrWhiteSpace(change.MilestoneAfterCode)
                        && !codeMap.ContainsKey(change.MilestoneAfterCode))
                    {
                        return Message(
                            "L_McpPlanningGuard_MissingAnchor",
                            "El ancla '{0}' del hito '{1}' no identifica una tarea existente con código único.",
                            change.MilestoneAfterCode,
                            change.MilestoneName) + FutureMilestoneHelp;
                    }
                    // int.MinValue fills the slot where edits pass their target's RowId, since a
                    // new milestone has no row yet. The translated list is discarded; only success
                    // and the explanatory text matter.
                    if (!ProposalApplier.TryTranslatePredecessorCodes(
                            change.MilestonePredecessors, codeMap, int.MinValue, out _, out var milestoneTraza))
                    {
                        return Message(
                            "L_McpPlanningGuard_MilestoneContext",
                            "Hito '{0}': {1}",
                            change.MilestoneName,
                            milestoneTraza) + FutureMilestoneHelp;
                    }
                    continue;
                }

                PlanningEntry? target = null;
                if (change.IsMilestoneEdit)
                {
                    var code = change.MilestoneEditCode;
                    // The code matches case-insensitively among non-summary entries. Exactly one
                    // must exist, it must be a milestone, and it must also be a key of codeMap.
                    var matches = planning
                        .Where(entry => !entry.IsSummary
                            && string.Equals(entry.ItemCode, code, StringComparison.OrdinalIgnoreCase))
                        .ToArray();
                    if (change.Item is not null || string.IsNullOrWhiteSpace(code)
                        || matches.Length != 1 || !matches[0].IsMilestone || !codeMap.ContainsKey(code!))
                    {
                        return Message(
                            "L_McpPlanningGuard_MissingMilestone",
                            "El hito '{0}' a editar no existe de forma única en el cronograma. Vuelve a leer su código.",
                            code ?? "") + FutureMilestoneHelp;
                    }
                    target = matches[0];
                }
                else
                {
                    if (change.Item is null)
                    {
                        return Message("L_McpPlanningGuard_MissingItem", "Una modificación de cronograma no tiene una partida existente como destino. Vuelve a leer el presupuesto.");
                    }
                    // Reference equality demands the very object from this entries list. An item
                    // whose PlanningData came from an earlier read fails even if the row still
                    // exists.
                    target = change.Item.PlanningData;
                    // When the plan is empty these checks are skipped and target becomes null, so
                    // predecessor translation below receives int.MinValue.
                    if (planning.Length != 0
                        && (target is null || target.IsSummary || target.IsMilestone
                            || !planning.Any(entry => ReferenceEquals(entry, target))))
                    {
                        return Message("L_McpPlanningGuard_StaleItem", "La partida '{0}' no tiene una tarea vigente en este cronograma. Abre Cronograma y vuelve a revisar la propuesta.", change.Item.Code);
                    }
                    if (planning.Length == 0)
                    {
                        // Plan vacío: no hay tarea destino.
                        target = null;
                    }
                }

                // Predecessors are checked only when the change supplies them; the first failing
                // change ends validation.
                var predecessors = change.PlanningChange?.Predecessors;
                if (predecessors is not null
                    && !ProposalApplier.TryTranslatePredecessorCodes(
                        predecessors,
                        codeMap,
                        target?.RowId ?? int.MinValue,
                        out _,
                        out var traza))
                {
                    return Message(
                        "L_McpPlanningGuard_TaskContext",
                        "Programación de '{0}': {1}",
                        (change.IsMilestoneEdit ? change.MilestoneEditCode : change.Item!.Code) ?? "",
                        traza) + FutureMilestoneHelp;
                }
            }
            return null;
        }

        private static string Message(string key, string fallback, params object?[] values)
        {
            // When the lookup returns the key itself, the Spanish fallback is used; either pattern
            // is then formatted with the given values.
            var pattern = L10n.Get(key);
            return string.Format(pattern == key ? fallback : pattern, values);
        }
    }
}
