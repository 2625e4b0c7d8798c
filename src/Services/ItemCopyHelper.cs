using System.Collections.ObjectModel;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>Copias de partidas: el nombre de la copia y dónde va.</summary>
public static class ItemCopyHelper
{
    /// <summary>La copia lleva « (copia)» al final del nombre.</summary>
    public static void ApplyCopySuffix(BudgetItem clone)
        => clone.CustomName = (string.IsNullOrWhiteSpace(clone.CustomName) ? clone.TypeName : clone.CustomName) + " (copia)";

    /// <summary>Justo después del original; al final si el original no está en la lista.</summary>
    public static int ComputeInsertIndex(IList<BudgetItem> items, BudgetItem original)
    {
        int idx = items.IndexOf(original);
        return idx < 0 ? items.Count : idx + 1;
    }
}

/// <summary>El árbol de capítulos como lista.</summary>
public static class ChapterHierarchyHelper
{
    /// <summary>
    /// Todos los capítulos en orden jerárquico (raíz y luego sus subcapítulos), con su
    /// profundidad y una sangría de dos espacios por nivel; sin <paramref name="excluir"/>.
    /// </summary>
    public static List<(int Depth, string Indent, BudgetChapter Chapter)> Flatten(
        IEnumerable<BudgetChapter> roots, BudgetChapter? excluir)
    {
        var lista = new List<(int, string, BudgetChapter)>();
        void Walk(BudgetChapter ch, int depth)
        {
            if (!ReferenceEquals(ch, excluir)) lista.Add((depth, new string(' ', depth * 2), ch));
            foreach (var sub in ch.SubChapters) Walk(sub, depth + 1);
        }
        foreach (var r in roots) Walk(r, 0);
        return lista;
    }
}

/// <summary>Búsqueda de texto en el presupuesto.</summary>
public static class BudgetSearch
{
    /// <summary>Los términos separados por espacios, sin vacíos.</summary>
    public static string[] SplitTerms(string? filter)
        => (filter ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
}
