using Bribenia.Models;

namespace Bribenia.Services;

public static class BudgetHtmlSerializer
{
    /// <summary>
    /// Every item of the tree with its positional key, e.g. <c>c0.s1.i2</c> for the third item of
    /// the second sub-chapter of the first chapter; a chapter's own items come before its
    /// sub-chapters.
    /// </summary>
    public static IEnumerable<(string PathKey, BudgetItem Item)> EnumerateItems(List<BudgetChapter> chapters)
    {
        IEnumerable<(string, BudgetItem)> Visit(BudgetChapter chapter, string path)
        {
            for (int i = 0; i < chapter.Items.Count; i++)
                yield return (path + ".i" + i, chapter.Items[i]);
            for (int s = 0; s < chapter.SubChapters.Count; s++)
                foreach (var pair in Visit(chapter.SubChapters[s], path + ".s" + s))
                    yield return pair;
        }
        for (int c = 0; c < chapters.Count; c++)
            foreach (var pair in Visit(chapters[c], "c" + c))
                yield return pair;
    }
}
