using System.Globalization;
using System.Text;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// La marca (tilde) de "material del set" sobre los recursos del presupuesto. La marca va por
/// CLAVE normalizada del nombre: todas las instancias del mismo material se marcan juntas.
/// Los recursos calculados nunca se marcan.
/// </summary>
public static class MaterialSetTilde
{
    /// <summary>
    /// La clave de un nombre: sin tildes, en minúsculas y con los espacios colapsados
    /// ("  Hormigón  H-30 " → "hormigon h-30"). Un nombre en blanco da "".
    /// </summary>
    public static string Clave(string? nombre)
    {
        if (string.IsNullOrWhiteSpace(nombre)) return "";
        var sb = new StringBuilder();
        foreach (var ch in nombre.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsWhiteSpace(ch))
            {
                if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
                continue;
            }
            sb.Append(char.ToLowerInvariant(ch));
        }
        return sb.ToString().TrimEnd().Normalize(NormalizationForm.FormC);
    }

    private static IEnumerable<BudgetResource> Recursos(IEnumerable<BudgetChapter>? chapters)
        => (chapters ?? Enumerable.Empty<BudgetChapter>())
            .Where(c => c != null)
            .SelectMany(c => c.GetAllItems())
            .SelectMany(i => i.Resources)
            .Where(r => r != null && !r.IsCalculated);

    /// <summary>Las claves de los materiales marcados en el árbol.</summary>
    public static HashSet<string> ClavesTildadas(IEnumerable<BudgetChapter>? chapters)
        => Recursos(chapters).Where(r => r.EnSetDeMateriales)
            .Select(r => Clave(r.Name)).Where(k => k.Length > 0)
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>Si alguna instancia del material de esa clave está marcada.</summary>
    public static bool EstaTildado(IEnumerable<BudgetChapter>? chapters, string clave)
        => clave.Length > 0 && Recursos(chapters).Any(r => r.EnSetDeMateriales && Clave(r.Name) == clave);

    /// <summary>Marca o desmarca todas las instancias de la clave; devuelve cuántas cambiaron.</summary>
    public static int Aplicar(IEnumerable<BudgetChapter>? chapters, string clave, bool marcar)
    {
        if (string.IsNullOrEmpty(clave)) return 0;
        int n = 0;
        foreach (var r in Recursos(chapters))
        {
            if (r.EnSetDeMateriales == marcar || Clave(r.Name) != clave) continue;
            r.EnSetDeMateriales = marcar;
            n++;
        }
        return n;
    }
}
