using System.Collections.Generic;
using System.Linq;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>Resolución de la línea objetivo del MCP: por ruta o por código, y con la identidad
/// esperada si se da; cualquier duda, <c>null</c>.</summary>
public static class McpBudgetTarget
{
    /// <summary>La ruta de cada línea (<c>c0.i0</c>, <c>c1.s0.i2</c>…) y la línea.</summary>
    public static IEnumerable<(string Path, BudgetItem Item)> Enumerate(IEnumerable<BudgetChapter> roots, string prefix = "")
    {
        int r = 0;
        foreach (var chapter in roots)
        {
            // A root gets "c" plus its index. A subchapter gets its parent path plus ".s" plus its
            // index, for example c1.s0.
            var path = prefix + (prefix.Length == 0 ? "c" : ".s") + r++;

            // Líneas del propio capítulo.
            for (int i = 0; i < chapter.Items.Count; i++)
            {
                // Item indices restart in every chapter, so c1.s0.i2 is the third item of the
                // first subchapter of c1.
                yield return (path + ".i" + i, chapter.Items[i]);
            }

            foreach (var hit in Enumerate(chapter.SubChapters, path))
            {
                yield return hit;
            }
        }
    }

    /// <summary>La línea indicada, o <c>null</c> si no hay exactamente una o su identidad no
    ///  coincide con la esperada.</summary>
    public static BudgetItem? Resolve(IEnumerable<BudgetChapter> roots, string path, string code, string? expectedId = null)
    {
        var matches = Enumerate(roots, "").ToList();
        // A non-blank path takes precedence and the code is ignored. Otherwise the code is matched
        // case-insensitively.
        var byPath = !string.IsNullOrWhiteSpace(path)
            ? matches.Where(x => x.Path == path).Select(x => x.Item).ToList()
            : matches.Where(x => string.Equals(x.Item.Code, code, System.StringComparison.OrdinalIgnoreCase)).Select(x => x.Item).ToList();

        // Zero matches and duplicate codes both give null.
        if (byPath.Count != 1)
        {
            return null;
        }

        var hit = byPath[0];
        // The identity check is applied only when an expected Id is given.
        if (!string.IsNullOrEmpty(expectedId) && hit.Id != expectedId)
        {
            return null;
        }

        return hit;
    }
}
