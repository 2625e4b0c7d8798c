using System;
using System.Collections.Generic;
using System.Linq;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// Finds budget lines and chapters by the code a reply quotes. Codes match trimmed and ignoring case,
/// as the proposal target guard compares them.
/// </summary>
public static class ChapterCodeResolver
{
    /// <summary>Every line in the tree with that code, in tree order; duplicates are all returned.</summary>
    public static IReadOnlyList<BudgetItem> FindItemAll(IEnumerable<BudgetChapter> roots, string? code)
        => roots.SelectMany(r => r.GetAllItems()).Where(i => SameCode(i.Code, code)).ToList();

    /// <summary>The one chapter with that code, or null when none or more than one has it.</summary>
    public static BudgetChapter? Find(IEnumerable<BudgetChapter> roots, string? code)
    {
        var matches = roots.SelectMany(r => r.GetAllChapters()).Where(c => SameCode(c.Code, code)).Take(2).ToList();
        return matches.Count == 1 ? matches[0] : null;
    }

    private static bool SameCode(string? a, string? b)
        => !string.IsNullOrWhiteSpace(b) && string.Equals(a?.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}
