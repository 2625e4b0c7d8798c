using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>How a row read again from its schedule is handed over for publishing.</summary>
public static class SyncQuantityPolicy
{
    /// <summary>
    /// A copy of the parsed row whose quantity and linked base are the live value; the row given is
    /// left untouched.
    /// </summary>
    public static BudgetItem PublicarFilaFresca(BudgetItem parseada, double baseViva)
    {
        var fila = parseada.Clone();
        fila.LinkedBaseQuantity = baseViva;
        fila.Quantity = baseViva;
        return fila;
    }
}
