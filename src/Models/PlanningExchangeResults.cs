/*
 * Carries the results of planning import checks. Diagnostics flag problems, validation results and
 * exceptions carry lists of them, and an import preview gathers the mappings, differences and task
 * or calendar patches to apply. Validity means no diagnostic is blocking, so non-blocking entries
 * act as warnings and do not invalidate a result. Each constructor copies its sequences into
 * read-only arrays, so callers cannot change the stored lists afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bribenia.Models;

/// <summary>
/// IsBlocking defaults to true, so a diagnostic blocks unless it is created with false.
/// </summary>
public sealed record PlanningExchangeDiagnostic(
    PlanningExchangeDiagnosticKind Kind,
    string Location,
    string Detail,
    bool IsBlocking = true);

public sealed class PlanningExchangeValidationResult
{
    public IReadOnlyList<PlanningExchangeDiagnostic> Diagnostics { get; }

    /// <summary>
    /// An empty list counts as valid, because All returns true when there are no items.
    /// </summary>
    public bool IsValid => Diagnostics.All(value => !value.IsBlocking);

    public PlanningExchangeValidationResult(
        IEnumerable<PlanningExchangeDiagnostic> diagnostics)
    {
        Diagnostics = Array.AsReadOnly(diagnostics.ToArray());
    }
}

public sealed class PlanningExchangeException : Exception
{
    public IReadOnlyList<PlanningExchangeDiagnostic> Diagnostics { get; }

    public PlanningExchangeException(
        string message,
        IEnumerable<PlanningExchangeDiagnostic> diagnostics)
        : base(message)
    {
        Diagnostics = Array.AsReadOnly(diagnostics.ToArray());
    }
}

public sealed record PlanningImportDifference(
    string SourceStableId,
    string TargetStableId,
    string Field,
    string Before,
    string After,
    bool Editable,
    string IgnoredReason);

public sealed class PlanningImportPreview
{
    public bool IsValid => Diagnostics.All(value => !value.IsBlocking);
    public bool IsRebased { get; }
    public PlanningRevision BaseRevision { get; }
    public string SourceProjectId { get; }
    public string ExportId { get; }
    public string SourceRevision { get; }
    public IReadOnlyDictionary<string, string> ExplicitMappings { get; }
    public IReadOnlyList<PlanningImportDifference> Differences { get; }
    public IReadOnlyList<PlanningTaskPatch> Patches { get; }
    public PlanningCalendarPatch CalendarPatch { get; }
    /// <summary>
    /// A calendar patch on its own counts as a change, even when there are no task patches.
    /// </summary>
    public bool HasChanges => Patches.Count != 0 || CalendarPatch != null;
    public IReadOnlyList<PlanningExchangeDiagnostic> Diagnostics { get; }

    public PlanningImportPreview(
        PlanningRevision baseRevision,
        string sourceProjectId,
        string exportId,
        string sourceRevision,
        bool isRebased,
        IReadOnlyDictionary<string, string> mappings,
        IEnumerable<PlanningImportDifference> differences,
        IEnumerable<PlanningTaskPatch> patches,
        IEnumerable<PlanningExchangeDiagnostic> diagnostics,
        PlanningCalendarPatch calendarPatch = null)
    {
        BaseRevision = baseRevision;
        SourceProjectId = sourceProjectId;
        ExportId = exportId;
        SourceRevision = sourceRevision;
        IsRebased = isRebased;
        // A null mappings argument becomes an empty map. Otherwise the entries are copied into a
        // new ordinal-keyed dictionary.
        ExplicitMappings = new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(
            (mappings ?? new Dictionary<string, string>(System.StringComparer.Ordinal))
            .ToDictionary(
                pair => pair.Key,
                pair => pair.Value,
                System.StringComparer.Ordinal));
        Differences = Array.AsReadOnly(differences.ToArray());
        // When a patch sets predecessors, the list is copied into a read-only array and wrapped
        // again with FieldChange.Set, so the preview does not share the caller's list. Patches
        // without predecessors are kept as they are.
        Patches = Array.AsReadOnly(patches.Select(patch => patch.Predecessors.IsSpecified
            ? patch with
            {
                Predecessors = FieldChange<IReadOnlyList<StableDependency>>.Set(
                    Array.AsReadOnly(patch.Predecessors.Value.ToArray()))
            }
            : patch).ToArray());
        Diagnostics = Array.AsReadOnly(diagnostics.ToArray());
        // A null calendarPatch means the preview makes no calendar change.
        CalendarPatch = calendarPatch;
    }
}
