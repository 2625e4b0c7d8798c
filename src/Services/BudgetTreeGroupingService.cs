using System.Collections.ObjectModel;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// Helpers de agrupamiento sobre el árbol del presupuesto.
/// </summary>
public static class BudgetTreeGroupingService
{
    /// <summary>
    /// Envuelve la partida en un capítulo nuevo para que pueda recibir subpartidas.
    /// </summary>
    public static BudgetChapter? WrapItem(ObservableCollection<BudgetChapter> roots, BudgetItem item, bool atRoot)
    {
        // Only the first root containing the item is used, and the wrapper is placed relative to
        // that root.
        var rootChapter = roots.FirstOrDefault(r => r.FindChapterContaining(item) != null);
        var parent = rootChapter?.FindChapterContaining(item);
        if (rootChapter == null || parent == null) return null;

        var wrapper = new BudgetChapter
        {
            Code = item.Code,
            Name = item.CustomName ?? item.TypeName,
            IsRoot = atRoot,
            IsExpanded = true
        };
        // The item is detached before it is added to the wrapper, so it never hangs from two
        // chapters.
        parent.Items.Remove(item);
        wrapper.Items.Add(item);
        if (atRoot)
        {
            var idx = roots.IndexOf(rootChapter);
            // A root wrapper goes right after the root that held the item. Otherwise it is
            // appended to the item's old parent.
            roots.Insert(idx + 1, wrapper);
        }
        else
            parent.SubChapters.Add(wrapper);
        return wrapper;
    }
}
