/*
 * Turns the accepted items of an AI proposal into per-task planning patches against a review
 * snapshot, and records a diagnostic for each edit it cannot express. ResolveLegacy first checks
 * that the proposal and the snapshot belong to the same project. For each accepted item it then
 * finds one target task by display code and kind, flags budget and milestone edits it does not
 * support, and resolves predecessor text through ResolveDependencyList and ResolveDependencyToken.
 * It builds a PlanningTaskPatch whose fields are Set or Keep. Diagnostic kinds decide whether
 * coverage is Invalid, Partial or Complete, and a calendar change is passed on to
 * AiCalendarChangeService.
 */
using System.Text.RegularExpressions;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// Resolves legacy ProposedItem edits into stable planning patches.
/// </summary>
public static class PlanningPatchResolver
{
    /// <summary>
    /// budgetImpacts is keyed by position in proposal.Items, the same index that every item
    /// diagnostic carries.
    /// </summary>
    public static PlanningPatchResolution ResolveLegacy(
        AiProposal proposal,
        PlanningReviewSnapshot snapshot,
        IReadOnlyDictionary<int, PlanningLegacyBudgetImpact>? budgetImpacts = null)
    {
        ArgumentNullException.ThrowIfNull(proposal);
        ArgumentNullException.ThrowIfNull(snapshot);

        // The comparison is ordinal, so IDs that differ only in case count as a mismatch. A
        // mismatch returns no patches and Invalid coverage.
        if (!string.Equals(proposal.ProjectId, snapshot.ProjectId, StringComparison.Ordinal))
        {
            return new PlanningPatchResolution(
                [],
                [new PlanningPatchDiagnostic(PlanningPatchDiagnosticKind.ProjectMismatch, "", -1)],
                PlanningPatchCoverage.Invalid);
        }

        var patches = new List<PlanningTaskPatch>();
        var diagnostics = new List<PlanningPatchDiagnostic>();
        // Budget-derived tasks are dropped here. They can therefore be neither a patch target nor
        // a predecessor, because this same array is passed to dependency resolution.
        var tasks = snapshot.Tasks
            .Where(task => task.Kind != PlanningTaskKind.BudgetDerived)
            .ToArray();
        // These proposal-level edits are reported with index -1 and an empty ID. They do not stop
        // the per-item processing.
        if (proposal.ProposedNotes != null)
            diagnostics.Add(new PlanningPatchDiagnostic(
                PlanningPatchDiagnosticKind.UnsupportedBudgetChange, "", -1,
                nameof(AiProposal.ProposedNotes)));
        if (proposal.CreateTargetChapter || proposal.ChapterChain.Count > 0)
            diagnostics.Add(new PlanningPatchDiagnostic(
                PlanningPatchDiagnosticKind.UnsupportedBudgetChange, "", -1,
                nameof(AiProposal.ChapterChain)));
        for (var index = 0; index < proposal.Items.Count; index++)
        {
            var item = proposal.Items[index];
            // Null and unaccepted items are skipped silently. The loop index still advances, so
            // diagnostic indices keep matching positions in proposal.Items.
            if (item?.Accepted != true)
                continue;
            if (item.IsMilestone)
            {
                diagnostics.Add(new PlanningPatchDiagnostic(
                    PlanningPatchDiagnosticKind.NewMilestoneUnsupported,
                    "", index, ""));
                continue;
            }
            if (item.IsNew)
            {
                diagnostics.Add(new PlanningPatchDiagnostic(
                    PlanningPatchDiagnosticKind.NewBudgetItemHasNoTask,
                    "", index, ""));
                continue;
            }

            // Only the item's code is trimmed, not the task's DisplayCode. Kind must also agree: a
            // milestone edit matches only Milestone tasks, and any other item matches only Task,
            // so a code shared by a task and a milestone is not ambiguous.
            var matches = tasks.Where(task =>
                string.Equals(task.DisplayCode, item.TargetItemCode?.Trim(), StringComparison.OrdinalIgnoreCase)
                && task.Kind == (item.IsMilestoneEdit ? PlanningTaskKind.Milestone : PlanningTaskKind.Task))
                .ToArray();
            // A blank code and a code with no match both yield MissingTarget. Both count as
            // Invalid for coverage.
            if (string.IsNullOrWhiteSpace(item.TargetItemCode))
            {
                diagnostics.Add(new PlanningPatchDiagnostic(
                    PlanningPatchDiagnosticKind.MissingTarget,
                    "", index, ""));
                continue;
            }
            if (matches.Length == 0)
            {
                diagnostics.Add(new PlanningPatchDiagnostic(
                    PlanningPatchDiagnosticKind.MissingTarget,
                    "", index, ""));
                continue;
            }
            // Several tasks with the same code and kind are rejected rather than guessed. The raw
            // item code goes into the diagnostic.
            if (matches.Length > 1)
            {
                diagnostics.Add(new PlanningPatchDiagnostic(
                    PlanningPatchDiagnosticKind.AmbiguousTarget,
                    "", index, item.TargetItemCode));
                continue;
            }

            var target = matches[0];
            // Rename and re-anchor are only reported. The item still goes on to have its planning
            // changes patched.
            if (item.IsMilestoneEdit)
            {
                if (!string.IsNullOrWhiteSpace(item.Name)
                    && !string.Equals(item.Name, target.DisplayName, StringComparison.Ordinal))
                    diagnostics.Add(new PlanningPatchDiagnostic(
                        PlanningPatchDiagnosticKind.MilestoneRenameUnsupported, target.StableId, index));
                if (!string.IsNullOrWhiteSpace(item.MilestoneAfterCode))
                    diagnostics.Add(new PlanningPatchDiagnostic(
                        PlanningPatchDiagnosticKind.MilestoneReanchorUnsupported, target.StableId, index));
            }
            else
            {
                // A missing map or a missing entry for this index falls back to Unknown, which
                // yields UnknownBudgetImpact.
                var impact = budgetImpacts != null
                    && budgetImpacts.TryGetValue(index, out var explicitImpact)
                    ? explicitImpact
                    : PlanningLegacyBudgetImpact.Unknown;
                // This catches integers cast into the enum outside its defined values. Such a
                // value yields InvalidPatchValue and none of the other impact diagnostics.
                if (!Enum.IsDefined(impact))
                    diagnostics.Add(new PlanningPatchDiagnostic(
                        PlanningPatchDiagnosticKind.InvalidPatchValue,
                        target.StableId,
                        index));
                else if (impact == PlanningLegacyBudgetImpact.Unknown)
                    diagnostics.Add(new PlanningPatchDiagnostic(
                        PlanningPatchDiagnosticKind.UnknownBudgetImpact, target.StableId, index));
                else if (impact == PlanningLegacyBudgetImpact.Changed)
                    diagnostics.Add(new PlanningPatchDiagnostic(
                        PlanningPatchDiagnosticKind.BudgetMayAffectSchedule, target.StableId, index));
                // The `!= Changed` test stops a second BudgetMayAffectSchedule when the Changed
                // branch above has already added one for this item.
                if (item.Resources is { Count: > 0 }
                    && impact != PlanningLegacyBudgetImpact.Changed)
                    diagnostics.Add(new PlanningPatchDiagnostic(
                        PlanningPatchDiagnosticKind.BudgetMayAffectSchedule, target.StableId, index));
                // Budget-level edits cannot become a planning patch. They are flagged, but the
                // item's schedule fields are still processed below.
                if (item.Resources is { Count: > 0 } || item.Delete || item.Rename || item.UnitSpecified || item.Link != null)
                    diagnostics.Add(new PlanningPatchDiagnostic(
                        PlanningPatchDiagnosticKind.UnsupportedBudgetChange, target.StableId, index));
            }

            // An item without a planning change produces no patch. Diagnostics already added for
            // it remain.
            var planning = item.Planning;
            if (planning is not { HasChange: true })
                continue;
            // A negative duration or worker count discards the whole patch for this item, not just
            // that field.
            if (planning.Duration is < 0 || planning.Workers is < 0)
            {
                diagnostics.Add(new PlanningPatchDiagnostic(
                    PlanningPatchDiagnosticKind.InvalidPatchValue, target.StableId, index));
                continue;
            }
            // Progress is reported as unsupported, but the rest of the patch is still built.
            if (planning.ProgressPercent.HasValue)
                diagnostics.Add(new PlanningPatchDiagnostic(
                    PlanningPatchDiagnosticKind.UnsupportedProgress, target.StableId, index));
            // A milestone given a duration, or more than zero workers, is flagged. The patch
            // continues, and those fields are forced to Keep further down. Zero workers on a
            // milestone is accepted.
            if (target.Kind == PlanningTaskKind.Milestone
                && (planning.Duration.HasValue || planning.Workers is > 0))
                diagnostics.Add(new PlanningPatchDiagnostic(
                    PlanningPatchDiagnosticKind.InvalidPatchValue, target.StableId, index));

            // Predecessors stays Keep only when the text is null. Empty or whitespace text
            // resolves to an empty list and becomes Set, so it clears the task's predecessors.
            var dependenciesChange = FieldChange<IReadOnlyList<StableDependency>>.Keep;
            var skipPatch = false;
            if (planning.Predecessors is not null)
            {
                var resolved = ResolveDependencyList(planning.Predecessors, tasks);
                // An ambiguous list comes back with no dependencies and no failures. The
                // AmbiguousPredecessor diagnostic therefore carries the whole predecessor text.
                if (resolved.Ambiguous)
                {
                    diagnostics.Add(new PlanningPatchDiagnostic(
                        PlanningPatchDiagnosticKind.AmbiguousPredecessor, target.StableId, index, planning.Predecessors));
                    skipPatch = true;
                }
                foreach (var failure in resolved.Failures)
                {
                    diagnostics.Add(new PlanningPatchDiagnostic(
                        failure.Kind, target.StableId, index, failure.Token));
                    skipPatch = true;
                }
                // A task that depends on itself is reported as an invalid token, with its own
                // stable ID as the token.
                foreach (var dependency in resolved.Dependencies)
                {
                    if (dependency.PredecessorId == target.StableId)
                    {
                        diagnostics.Add(new PlanningPatchDiagnostic(
                            PlanningPatchDiagnosticKind.InvalidPredecessorToken,
                            target.StableId,
                            index,
                            dependency.PredecessorId));
                        skipPatch = true;
                    }
                }
                // The Set is built even when errors were found, but skipPatch then drops the patch
                // before it is used.
                dependenciesChange = FieldChange<IReadOnlyList<StableDependency>>.Set(
                    Array.AsReadOnly(resolved.Dependencies.ToArray()));
            }
            // Any predecessor problem drops this item's whole patch, including valid duration or
            // date changes.
            if (skipPatch)
                continue;

            // A duration on a non-milestone also marks the duration as manual. For example,
            // Duration 5 on a Task gives Duration Set(5) and IsManualDuration Set(true).
            var durationChange = planning.Duration is not null && target.Kind != PlanningTaskKind.Milestone
                ? FieldChange<int>.Set(planning.Duration.Value)
                : FieldChange<int>.Keep;
            var isManualDurationChange = planning.Duration is not null && target.Kind != PlanningTaskKind.Milestone
                ? FieldChange<bool>.Set(true)
                : FieldChange<bool>.Keep;
            // Workers is guarded the same way as duration, so a milestone's worker count is never
            // changed by a patch.
            var workersChange = planning.Workers is not null && target.Kind != PlanningTaskKind.Milestone
                ? FieldChange<int>.Set(planning.Workers.Value)
                : FieldChange<int>.Keep;
            // A manual start sets both the FixedStart constraint and its date. The date is
            // truncated to midnight with .Date, and DeadlineDate is always Keep.
            var dateConstraintChange = planning.ManualStart is not null
                ? FieldChange<PlanningDateConstraint>.Set(PlanningDateConstraint.FixedStart)
                : FieldChange<PlanningDateConstraint>.Keep;
            var constraintDateChange = planning.ManualStart is not null
                ? FieldChange<DateTime?>.Set(planning.ManualStart.Value.Date)
                : FieldChange<DateTime?>.Keep;
            var patch = new PlanningTaskPatch(
                target.StableId,
                durationChange,
                isManualDurationChange,
                workersChange,
                dependenciesChange,
                dateConstraintChange,
                constraintDateChange,
                FieldChange<DateTime?>.Keep);
            // A patch in which every field is Keep is not added. For example, a milestone whose
            // only change is a duration ends here, leaving only its InvalidPatchValue diagnostic.
            if (!patch.Duration.IsSpecified
                && !patch.IsManualDuration.IsSpecified
                && !patch.Workers.IsSpecified
                && !patch.Predecessors.IsSpecified
                && !patch.DateConstraint.IsSpecified
                && !patch.ConstraintDate.IsSpecified
                && !patch.DeadlineDate.IsSpecified)
                continue;
            patches.Add(patch);
        }
        // These kinds make the result Invalid. Any other diagnostic makes it Partial, and no
        // diagnostics make it Complete. Coverage is computed before calendar diagnostics are
        // appended.
        var patchCoverage = diagnostics.Any(diagnostic => diagnostic.Kind
            is PlanningPatchDiagnosticKind.MissingTarget
            or PlanningPatchDiagnosticKind.AmbiguousTarget
            or PlanningPatchDiagnosticKind.UnknownPredecessor
            or PlanningPatchDiagnosticKind.AmbiguousPredecessor
            or PlanningPatchDiagnosticKind.InvalidPredecessorToken
            or PlanningPatchDiagnosticKind.InvalidPatchValue)
            ? PlanningPatchCoverage.Invalid
            : diagnostics.Count > 0
                ? PlanningPatchCoverage.Partial
                : PlanningPatchCoverage.Complete;

        // Calendar diagnostics are appended afterwards, so they never turn Complete into Partial.
        // Only Invalid calendar coverage changes the result.
        if (proposal.CalendarChange is not null)
        {
            var calendarResult = AiCalendarChangeService.Resolve(proposal.CalendarChange, snapshot);
            diagnostics.AddRange(calendarResult.Diagnostics);
            if (calendarResult.Coverage == PlanningPatchCoverage.Invalid)
                patchCoverage = PlanningPatchCoverage.Invalid;
            return new PlanningPatchResolution(patches, diagnostics,
                patchCoverage, calendarResult.CalendarPatch);
        }

        return new PlanningPatchResolution(patches, diagnostics, patchCoverage);
    }

    /// <summary>
    /// Pairs a failure kind with the token text it is reported against.
    /// </summary>
    private sealed record DependencyFailure(PlanningPatchDiagnosticKind Kind, string Token);
    /// <summary>
    /// Holds one of three outcomes: a unique list of dependencies, a list of failures, or Ambiguous
    /// set with both lists empty.
    /// </summary>
    private sealed record DependencyListResult(
        IReadOnlyList<StableDependency> Dependencies,
        IReadOnlyList<DependencyFailure> Failures,
        bool Ambiguous);
    /// <summary>
    /// Matches an optional-looking relation after a task code: FC, CC or FF, then an optional
    /// signed whole-number lag, then an optional d, ignoring case. For example, "fc+2d" gives group
    /// 1 "fc" and group 2 "+2".
    /// </summary>
    private static readonly Regex RelationSuffix = new(
        "^(FC|CC|FF)([+-][0-9]+)?d?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Works out whether the predecessor text has exactly one reading as a list of resolvable
    /// tokens. It returns that list, Ambiguous, or the per-token failures.
    /// </summary>
    private static DependencyListResult ResolveDependencyList(
        string text,
        IReadOnlyList<PlanningTaskSnapshot> tasks)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new DependencyListResult([], [], false);
        // Separators are captured so adjacent atoms can be rejoined when a single
        // dependency token itself contains ';' or ','.
        var parts = Regex.Split(text, "([;,])");
        // Regex.Split with a capturing group puts separators at odd indices. For example,
        // "A1;B2,C3" gives atoms [A1, B2, C3] and separators [;, ,].
        var atoms = parts.Where((_, index) => index % 2 == 0).ToArray();
        var separators = parts.Where((_, index) => index % 2 == 1).ToArray();
        var tokenAmbiguous = false;
        var memo = new Dictionary<int,
            IReadOnlyList<IReadOnlyList<StableDependency>>>();

        // Suffix results are memoized by start index, avoiding exponential
        // re-parsing when separators can also appear inside a single token.
        // At most two complete parses are collected per start index.
        IReadOnlyList<IReadOnlyList<StableDependency>> Solve(int start)
        {
            // Reaching the end counts as one empty parse, so the tokens before it form a complete
            // reading.
            if (start == atoms.Length)
                return [[]];
            if (memo.TryGetValue(start, out var cached))
                return cached;

            var solutions = new List<IReadOnlyList<StableDependency>>(2);
            var candidate = atoms[start];
            // Each pass joins one more atom, with its original separator, onto the candidate.
            // Every possible first token starting at `start` is therefore tried.
            for (var end = start; end < atoms.Length; end++)
            {
                if (end > start)
                    candidate += separators[end - 1] + atoms[end];
                var (dependency, diagnostic) = ResolveDependencyToken(candidate.Trim(), tasks);
                // An ambiguous token makes the whole list ambiguous.
                if (diagnostic == PlanningPatchDiagnosticKind.AmbiguousPredecessor)
                {
                    // One ambiguous token stops the search at once. The shared flag makes the
                    // caller report the whole list as ambiguous.
                    tokenAmbiguous = true;
                    break;
                }
                // A candidate that does not resolve is not a failure here. A longer span that
                // joins the next atom may still resolve.
                if (dependency is null)
                    continue;
                foreach (var suffix in Solve(end + 1))
                {
                    solutions.Add([dependency, .. suffix]);
                    // Two parses are enough to prove the text is ambiguous, so collecting stops at
                    // two.
                    if (solutions.Count == 2)
                        break;
                }
                if (solutions.Count == 2 || tokenAmbiguous)
                    break;
            }
            // An empty list is memoized too. It records that no complete parse starts at this
            // index.
            return memo[start] = solutions;
        }

        var completeParses = Solve(0);
        // Two distinct complete readings make the text ambiguous, even if each token in them
        // resolves.
        if (tokenAmbiguous || completeParses.Count > 1)
            return new DependencyListResult([], [], true);
        if (completeParses.Count == 1)
            return new DependencyListResult(completeParses[0], [], false);

        // No complete parse: report each separator-delimited token that does not
        // resolve on its own, or the whole text if every token resolves.
        var failures = new List<DependencyFailure>();
        // The fallback splits on every separator without rejoining, and drops blank entries. Each
        // piece that fails alone is reported with its own diagnostic kind.
        foreach (var token in text.Split([';', ','], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var (dependency, diagnostic) = ResolveDependencyToken(token, tasks);
            if (dependency is null)
                failures.Add(new DependencyFailure(
                    diagnostic ?? PlanningPatchDiagnosticKind.InvalidPredecessorToken, token));
        }
        // When every piece resolves alone but no complete parse was found, the whole text is
        // reported as one invalid token.
        if (failures.Count == 0)
            failures.Add(new DependencyFailure(PlanningPatchDiagnosticKind.InvalidPredecessorToken, text));
        return new DependencyListResult([], failures, false);
    }

    /// <summary>
    /// Resolves one dependency token against the current task snapshot.
    /// Missing relation = FC+0. D suffix is advisory only.
    /// Unknown tokens return null StableDependency.
    /// </summary>
    private static (StableDependency?, PlanningPatchDiagnosticKind?) ResolveDependencyToken(
        string token,
        IReadOnlyList<PlanningTaskSnapshot> tasks)
    {
        var trimmed = token.Trim();
        // Empty text, or text made only of punctuation or spaces, cannot name a task.
        if (trimmed.Length == 0 || !trimmed.Any(char.IsLetterOrDigit))
            return (null, PlanningPatchDiagnosticKind.InvalidPredecessorToken);
        var candidates = new List<StableDependency>();
        var invalidRelation = false;
        foreach (var task in tasks)
        {
            // Every task whose code is a case-insensitive prefix of the token is tried. The rest
            // of the token must then be empty or a relation suffix. For example, with tasks A1 and
            // A12, "A12" fails for A1 (remainder "2") and gives A12 as FC with lag 0.
            var display = task.DisplayCode?.Trim();
            if (string.IsNullOrEmpty(display) ||
                !trimmed.StartsWith(display, StringComparison.OrdinalIgnoreCase))
                continue;
            var remainder = trimmed[display.Length..].Trim();
            // A remainder that does not match the relation suffix yields no candidate.
            if (remainder.Length == 0)
            {
                candidates.Add(new StableDependency(task.StableId, PredecessorType.FC, 0));
                continue;
            }
            var match = RelationSuffix.Match(remainder);
            if (match.Success)
            {
                var lag = 0;
                // int.TryParse fails on a lag too large for an int. That marks the token invalid
                // instead of ignoring the lag.
                if (match.Groups[2].Success
                    && !int.TryParse(match.Groups[2].Value, out lag))
                {
                    invalidRelation = true;
                    continue;
                }
                candidates.Add(new StableDependency(
                    task.StableId,
                    match.Groups[1].Value.ToUpperInvariant() switch
                    {
                        "CC" => PredecessorType.CC,
                        "FF" => PredecessorType.FF,
                        _ => PredecessorType.FC
                    },
                    lag));
            }
        }

        // Identical candidates collapse under StableDependency's equality. Two or more different
        // ones make the token ambiguous.
        var distinct = candidates.Distinct().ToArray();
        if (distinct.Length > 1)
            return (null, PlanningPatchDiagnosticKind.AmbiguousPredecessor);
        if (distinct.Length == 1)
            return (distinct[0], null);

        // No task matched: a token that ends like a relation or lag is reported
        // as an unknown predecessor rather than an invalid token.
        var hasNumericLag = Regex.IsMatch(trimmed, @"[+-][0-9]+d?$", RegexOptions.IgnoreCase);
        // The checks for a trailing relation word and a numeric lag only change which diagnostic
        // is reported. Neither affects whether a task matches.
        var hasRelationWord = trimmed.EndsWith("FC", StringComparison.OrdinalIgnoreCase)
                              || trimmed.EndsWith("CC", StringComparison.OrdinalIgnoreCase)
                              || trimmed.EndsWith("FF", StringComparison.OrdinalIgnoreCase);
        // An overflowing lag takes priority and is reported as InvalidPredecessorToken. Otherwise,
        // text that ends like a relation or lag is read as a reference to an unknown task.
        return (null,
            invalidRelation ? PlanningPatchDiagnosticKind.InvalidPredecessorToken
            : hasNumericLag || hasRelationWord ? PlanningPatchDiagnosticKind.UnknownPredecessor
            : PlanningPatchDiagnosticKind.InvalidPredecessorToken);
    }
}
