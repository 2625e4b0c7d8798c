using System;
using System.Collections.Generic;

namespace Bribenia.Models;

/// <summary>
/// Foto exacta de la planificación por elemento. No compacta a la fila final:
/// guarda única y explícitamente el negocio de cada fila y solo una ancla
/// viva separada. Así una imputación del mismo campo a la misma tarea entre
/// dos checkpoints sigue siendo visible y no depende de la conexión actual.
/// </summary>
public sealed record ElementPlanningHistoryState(
    IReadOnlyDictionary<string, PlanningEditSnapshot> ByItemId,
    IReadOnlyDictionary<int, string> TaskStableIdByRowId)
{
    /// <summary>Copia a nivel de cada diccionario, no de cada documento.</summary>
    internal ElementPlanningHistoryState Copy()
        => new(
            new System.Collections.ObjectModel.ReadOnlyDictionary<string, PlanningEditSnapshot>(
                new Dictionary<string, PlanningEditSnapshot>(ByItemId, StringComparer.Ordinal)),
            new System.Collections.ObjectModel.ReadOnlyDictionary<int, string>(
                new Dictionary<int, string>(TaskStableIdByRowId)));
}
