/*
 * Positional record that holds one planning scope's data as of a status date, with no logic beyond
 * the compiler-generated record members.
 */
using System;
using System.Collections.Generic;

namespace Bribenia.Services;

/// <summary>
/// Generated equality compares the list properties by reference, so two summaries with separate but
/// identical lists are unequal.
/// </summary>
public sealed record PlanningScopeSummary(
    DateTime StatusDate,
    bool IsWholeBudget,
    IReadOnlyList<PlanningScopeItem> Items,
    IReadOnlyList<string> UnknownTaskIds,
    PlanningScopeBudget Budget,
    PlanningScopeProgress Scheduled,
    PlanningScopeProgress Recorded,
    PlanningScopeCertification Certification,
    IReadOnlyList<string> IgnoredMilestoneIds);
