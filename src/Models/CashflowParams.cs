using System.Text.Json;

namespace Bribenia.Models;

/// <summary>
/// Parámetros del flujo de caja guardados con el presupuesto: anticipo y retención en porcentaje.
/// </summary>
public sealed class CashflowParams
{
    public double AnticipoPct { get; set; }
    public double RetencionPct { get; set; }

    /// <summary>
    /// Reads the saved JSON; a blank or unreadable text gives the defaults (no advance, no retention).
    /// </summary>
    public static CashflowParams FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new CashflowParams();
        try
        {
            return JsonSerializer.Deserialize<CashflowParams>(json) ?? new CashflowParams();
        }
        catch (JsonException)
        {
            return new CashflowParams();
        }
    }
}
