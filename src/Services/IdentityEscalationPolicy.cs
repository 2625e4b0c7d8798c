using System;
using System.Linq;
using Bribenia.Helpers;

namespace Bribenia.Services;

/// <summary>When a line's quantity is fed by more than one schedule source.</summary>
public static class IdentityEscalationPolicy
{
    /// <summary>
    /// True when other schedules were merged into the line, or when its formula refers to more than one
    /// distinct cell reference.
    /// </summary>
    public static bool EsMultiAporte(string? formula, int mergedSchedules)
        => mergedSchedules > 0
           || TableRefHelper.EnumerateTokens(formula)
               .Select(t => TableRefHelper.BuildTokenKey(t.Schedule, t.Column, t.Row))
               .Distinct(StringComparer.OrdinalIgnoreCase)
               .Skip(1).Any();
}
