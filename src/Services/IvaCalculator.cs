using System.Text.Json;
using Bribenia.Helpers;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// El IVA cuando sólo algunas categorías de costo están afectas: la base es la suma de las
/// categorías afectas, más los factores previos al impuesto, más gastos generales y utilidad
/// cuando el IVA los incluye.
/// </summary>
public static class IvaCalculator
{
    public sealed record Resultado(double Monto);

    public static Resultado Compute(double costoDirecto,
        double material, double labor, double equipment, double subcontract,
        bool applyMaterial, bool applyLabor, bool applyEquipment, bool applySubcontract,
        double overheadAmount, double profitAmount, double factorsBeforeTaxTotal,
        double taxPercent, bool includeOverheadProfit)
    {
        double baseImponible = (applyMaterial ? material : 0) + (applyLabor ? labor : 0)
                             + (applyEquipment ? equipment : 0) + (applySubcontract ? subcontract : 0)
                             + factorsBeforeTaxTotal
                             + (includeOverheadProfit ? overheadAmount + profitAmount : 0);
        return new Resultado(baseImponible * taxPercent / 100.0);
    }

    /// <summary>
    /// La fila del IVA del libro del presupuesto, como la escribe el guardado: el monto fijado
    /// cuando alguna categoría queda exenta, el sufijo del rótulo, y si el IVA va solo sobre el
    /// costo directo (con los factores previos).
    /// </summary>
    public static (double? Monto, string? Nota, bool SobreCostoDirecto) DelLibro(
        ICollection<BudgetChapter> chapterList, ExportService.BudgetFileMetadata meta)
    {
        double? ivaAmountOverride = null;
        string? ivaScopeNote = null;
        bool ivaOverheadProfitNote = false;
        // Partial scope means at least one of the four cost categories is excluded from VAT.
        // Only then is the VAT amount recomputed here and handed to the export as an override.
        bool ivaPartialScope = !meta.IvaApplyMaterial || !meta.IvaApplyLabor
                               || !meta.IvaApplyEquipment || !meta.IvaApplySubcontract;
        // With TaxPercent at 0 neither branch runs: no override and no scope note.
        if (meta.TaxPercent > 0 && ivaPartialScope)
        {
            double m = chapterList.Sum(c => c.MaterialSubtotal);
            double l = chapterList.Sum(c => c.LaborSubtotal);
            double e = chapterList.Sum(c => c.EquipmentSubtotal);
            double s = chapterList.Sum(c => c.SubcontractSubtotal);
            double costoDirecto = chapterList.Sum(c => c.Subtotal);
            // Factores previos al impuesto también suman a la base del IVA.
            double factorAntes = 0;
            // Before-tax factors raise the VAT base by their percent of direct cost. For
            // example, direct cost 1000 with a 5% factor adds 50. Only elements that carry
            // AppliesBeforeTax set to true and a Percent are counted here.
            if (!string.IsNullOrWhiteSpace(meta.CustomFactorsJson))
            {
                try
                {
                    using JsonDocument doc = JsonDocument.Parse(meta.CustomFactorsJson);
                    // Malformed JSON, a non-array root or a non-numeric value throws. The
                    // catch then keeps whatever factor total was reached so far.
                    foreach (JsonElement el in doc.RootElement.EnumerateArray())
                        if (el.TryGetProperty("AppliesBeforeTax", out JsonElement ab) && ab.GetBoolean()
                            && el.TryGetProperty("Percent", out JsonElement pp))
                            factorAntes += costoDirecto * pp.GetDouble() / 100.0;
                }
                catch { /* factores corruptos: conservador */ }
            }
            // Overhead and profit are passed as amounts derived from direct cost. For example,
            // 1000 at 10% overhead gives 100. IvaCalculator decides from includeOverheadProfit
            // whether they enter the base.
            ivaAmountOverride = IvaCalculator.Compute(
                costoDirecto,
                m, l, e, s,
                meta.IvaApplyMaterial, meta.IvaApplyLabor, meta.IvaApplyEquipment, meta.IvaApplySubcontract,
                overheadAmount: costoDirecto * meta.OverheadPercent / 100.0,
                profitAmount: costoDirecto * meta.ProfitPercent / 100.0,
                factorsBeforeTaxTotal: factorAntes,
                taxPercent: meta.TaxPercent,
                includeOverheadProfit: meta.IvaIncludeOverheadProfit).Monto;
            // Builds the human-readable scope note from the categories that do carry VAT. One
            // category gives "solo Material", several are joined with ", ", and none gives
            // "ninguna categoría".
            var aLabels = new List<string>();
            if (meta.IvaApplyMaterial) aLabels.Add("Material");
            if (meta.IvaApplyLabor) aLabels.Add("Mano de Obra");
            if (meta.IvaApplyEquipment) aLabels.Add("Equipos");
            if (meta.IvaApplySubcontract) aLabels.Add("Subcontratos");
            ivaScopeNote = aLabels.Count == 0 ? "ninguna categoría"
                : aLabels.Count == 1 ? "solo " + aLabels[0]
                : string.Join(", ", aLabels);
        }
        else if (meta.TaxPercent > 0 && !meta.IvaIncludeOverheadProfit)
        {
            // IVA solo sobre el costo directo: se indica con un sufijo propio.
            ivaOverheadProfitNote = true;
            // Reached only when all four categories carry VAT but overhead and profit are left
            // out. No amount override is set, only the note and its flag.
            ivaScopeNote = L10n.Get("L_Iva_SufijoCostoDirecto");
        }
        return (ivaAmountOverride, ivaScopeNote, ivaOverheadProfitNote);
    }
}
