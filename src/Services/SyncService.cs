using Autodesk.Revit.DB;
using Bribenia.Helpers;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>Arreglos de vínculos entre partidas y elementos del modelo.</summary>
public static class SyncService
{
    /// <summary>
    /// Las partidas de versiones anteriores guardaban solo los Ids de los elementos: se completan
    /// sus UniqueIds desde el modelo, para que la recaptura las encuentre en la próxima sesión.
    /// </summary>
    public static int RepairLegacyLinks(IReadOnlyList<BudgetItem> items, Document doc, ScheduleService scheduleService)
    {
        if (!RevitVivo.EstaVivo(doc)) return 0;
        int reparadas = 0;
        foreach (var item in items.Where(i => i.LinkedElementIds.Count > 0 && i.LinkedElementUniqueIds.Count == 0))
        {
            foreach (var id in item.LinkedElementIds)
            {
                var uid = doc.GetElement(new ElementId(id))?.UniqueId;
                if (!string.IsNullOrEmpty(uid)) item.LinkedElementUniqueIds.Add(uid);
            }
            if (item.LinkedElementUniqueIds.Count > 0) reparadas++;
        }
        if (reparadas > 0) Logger.Log($"[RepairLegacyLinks] {reparadas} partida(s) completadas con UniqueIds.");
        return reparadas;
    }
}

/// <summary>Partidas cuya cantidad vinculada quedó desactualizada respecto del modelo.</summary>
public static class StaleQuantityService
{
    /// <summary>
    /// Una partida queda desactualizada cuando parte de sus elementos vinculados ya no está en el
    /// modelo (los que faltan todos son vínculos rotos, no cantidades viejas).
    /// </summary>
    public static List<BudgetItem> DetectAll(Document doc, ScheduleService scheduleService, IEnumerable<BudgetItem> items)
    {
        var viejas = new List<BudgetItem>();
        try
        {
            foreach (var item in items)
            {
                int vivos = item.LinkedElementUniqueIds.Count(u => doc.GetElement(u) != null);
                if (vivos > 0 && vivos < item.LinkedElementUniqueIds.Count) viejas.Add(item);
            }
            if (viejas.Count > 0) Logger.LogWarning($"[Stale] {viejas.Count} partida(s) con elementos que ya no están en el modelo.");
        }
        catch (Exception ex) { Logger.LogWarning("[Stale] " + ex.Message); }
        return viejas;
    }
}
