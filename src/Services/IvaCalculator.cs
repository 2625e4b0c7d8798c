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
}
