namespace Bribenia.Services;

/// <summary>
/// Cómo aparece el IVA en un documento: con su monto, "Exento" (hay tasa pero la base gravada
/// queda en cero, p. ej. ninguna categoría afecta) o "No aplica" (sin tasa).
/// </summary>
public static class IvaEnElDocumento
{
    public enum Tipo { ConMonto, Exento, NoAplica }

    /// <summary>El estado del IVA para un monto y una tasa dados.</summary>
    public static Tipo Estado(double monto, double porcentaje)
    {
        if (!(porcentaje > 0)) return Tipo.NoAplica;
        // Un residuo de redondeo bajo medio centavo cuenta como cero.
        return double.IsFinite(monto) && Math.Abs(monto) >= 0.005 ? Tipo.ConMonto : Tipo.Exento;
    }

    /// <summary>Si la fila del IVA lleva una cifra (y entra en la suma del total).</summary>
    public static bool LlevaMonto(Tipo tipo) => tipo == Tipo.ConMonto;

    /// <summary>La palabra que ocupa la celda del monto cuando no hay cifra.</summary>
    public static string Palabra(Tipo tipo) => tipo switch
    {
        Tipo.Exento => "Exento",
        Tipo.NoAplica => "No aplica",
        _ => ""
    };

    /// <summary>
    /// El rótulo de la fila del IVA: con la tasa cuando la hay, y el sufijo de alcance entre
    /// paréntesis (p. ej. "IVA (19.0%) (solo Material)").
    /// </summary>
    public static string RotuloDeLaFila(double porcentaje, string? sufijo, Tipo tipo)
    {
        string rotulo = tipo == Tipo.NoAplica ? "IVA" : $"IVA ({porcentaje:F1}%)";
        return string.IsNullOrWhiteSpace(sufijo) ? rotulo : $"{rotulo} ({sufijo.Trim()})";
    }

    /// <summary>El rótulo del total: sin IVA en el total se dice, para no leerlo como bruto.</summary>
    public static string RotuloDelTotal(string rotulo, Tipo tipo) => tipo switch
    {
        Tipo.ConMonto => rotulo,
        Tipo.Exento => rotulo + " (exento de IVA)",
        _ => rotulo + " (sin IVA)"
    };
}
