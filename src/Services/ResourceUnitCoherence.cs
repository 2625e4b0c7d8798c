using System.Globalization;
using System.Text;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// Cuándo dos insumos son el mismo insumo: mismo tipo, mismo nombre normalizado y misma unidad
/// normalizada. La clave la comparten la ventana, la cuenta del insumo y la planificación.
/// </summary>
public static class ResourceUnitCoherence
{
    /// <summary>Clave de insumo: tipo, nombre normalizado y unidad normalizada.</summary>
    public static string ClaveRecurso(BudgetResource resource) =>
        $"{resource.ResourceType}|{NormalizeName(resource.Name)}|{NormalizeUnit(resource.Unit)}";

    /// <summary>Nombre sin acentos, en minúsculas y con los espacios reducidos a uno.</summary>
    public static string NormalizeName(string? name) =>
        string.Join(' ', SinAcentos(name).ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Unidad sin acentos, espacios ni puntos, en minúsculas y con ² y ³ como 2 y 3 ("M²." = "m2").</summary>
    public static string NormalizeUnit(string? unit)
    {
        var sb = new StringBuilder();
        foreach (var ch in SinAcentos(unit).ToLowerInvariant())
        {
            if (char.IsWhiteSpace(ch) || ch == '.') continue;
            sb.Append(ch switch { '²' => '2', '³' => '3', _ => ch });
        }
        return sb.ToString();
    }

    private static string SinAcentos(string? text)
    {
        var sb = new StringBuilder();
        foreach (var ch in (text ?? "").Trim().Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) sb.Append(ch);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
