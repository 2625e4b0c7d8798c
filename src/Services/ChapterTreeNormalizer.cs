using Bribenia.Models;

namespace Bribenia.Services;

public static class ChapterTreeNormalizer
{
    /// <summary>Los capítulos de primer nivel son raíz; todo subcapítulo, no.</summary>
    public static void NormalizeIsRoot(IEnumerable<BudgetChapter> chapters)
    {
        static void Bajar(BudgetChapter ch)
        {
            foreach (var sub in ch.SubChapters) { sub.IsRoot = false; Bajar(sub); }
        }
        foreach (var ch in chapters) { ch.IsRoot = true; Bajar(ch); }
    }
}
