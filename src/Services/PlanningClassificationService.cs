/*
 * Classifies planning entries along two kinds, zone and stage: it lists the values in use,
 * summarises a selection, and turns edits into before/after change records. Edits take two steps:
 * PrepareAssignment or PrepareRename builds the changes through PrepareEdit, then Apply checks
 * them again against the live entries and writes them. Each public path first runs the same
 * consistency check. A classified entry must be a non-summary with a unique, non-blank stable id,
 * and a classification id must keep one kind and one label everywhere. Because each change carries
 * its before values, Apply can reject edits that were overtaken by later ones.
 */
using Bribenia.Models;

namespace Bribenia.Services;

public static class PlanningClassificationService
{
    /// <summary>
    /// Keeps only non-null values of the kind, then sorts by label ignoring case and breaks ties by
    /// id, so labels that differ only in case still sort in a fixed order.
    /// </summary>
    public static IReadOnlyList<PlanningClassification> GetOptions(IReadOnlyList<PlanningEntry> entries, PlanningClassificationKind kind)
    {
        ValidateClassifications(entries);
        return entries.Select(e => Value(e, kind)).OfType<PlanningClassification>().Distinct().OrderBy(v => v.Label, StringComparer.OrdinalIgnoreCase).ThenBy(v => v.Id, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Null is not filtered out here, so an unclassified entry counts as its own value. For
    /// example, two tasks in zone A and one with no zone give {A, null}, so mixed is true and the
    /// value is null. An empty task set gives count 0, not mixed, and null.
    /// </summary>
    public static PlanningClassificationSelection InspectSelection(IReadOnlyList<PlanningEntry> entries, IReadOnlySet<string> taskIds, PlanningClassificationKind kind)
    {
        var selected = Select(entries, taskIds);
        var values = selected.Select(e => Value(e, kind)).Distinct().ToArray();
        return new(selected.Count, values.Length > 1, values.Length == 1 ? values[0] : null);
    }

    public static PlanningClassification ResolveOrCreate(IReadOnlyList<PlanningEntry> entries, PlanningClassificationKind kind, string? label)
    {
        var candidate = PlanningClassification.Create(label);
        // Labels are matched ignoring case, so "North" reuses an existing "north". If two existing
        // options differ only in case, the label is ambiguous.
        var matches = GetOptions(entries, kind).Where(v => string.Equals(v.Label, candidate.Label, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (matches.Length > 1) throw new InvalidOperationException("Ambiguous classification label.");
        // Without a match, the fresh candidate is returned and is not yet attached to any entry.
        return matches.Length == 1 ? matches[0] : candidate;
    }

    public static IReadOnlyList<PlanningClassificationChange> PrepareAssignment(IReadOnlyList<PlanningEntry> entries, IReadOnlySet<string> taskIds, PlanningClassificationEdit zone, PlanningClassificationEdit stage) => PrepareEdit(entries, taskIds, zone, stage);

    public static IReadOnlyList<PlanningClassificationChange> PrepareRename(IReadOnlyList<PlanningEntry> entries, PlanningClassificationKind kind, string classificationId, string? label)
    {
        var option = GetOptions(entries, kind).SingleOrDefault(v => v.Id == classificationId) ?? throw new InvalidOperationException("Classification no longer exists.");
        // The empty task set means nothing is assigned. Only the rename for the requested kind is
        // passed, so the resulting changes cover every entry that holds that id.
        return PrepareEdit(entries, new HashSet<string>(), PlanningClassificationEdit.Keep, PlanningClassificationEdit.Keep, kind == PlanningClassificationKind.Zone ? option.Rename(label) : null, kind == PlanningClassificationKind.Stage ? option.Rename(label) : null);
    }

    public static IReadOnlyList<PlanningClassificationChange> PrepareEdit(IReadOnlyList<PlanningEntry> entries, IReadOnlySet<string> taskIds, PlanningClassificationEdit zone, PlanningClassificationEdit stage, PlanningClassification? renameZone = null, PlanningClassification? renameStage = null)
    {
        // Task ids are resolved before the renames are checked, so a bad id fails first.
        var selected = Select(entries, taskIds).ToHashSet();
        ValidateRename(entries, PlanningClassificationKind.Zone, renameZone);
        ValidateRename(entries, PlanningClassificationKind.Stage, renameStage);
        var changes = new List<PlanningClassificationChange>();
        foreach (var e in entries)
        {
            // The new value applies only to selected entries with a specified edit. Every other
            // entry keeps its current value.
            var afterZone = selected.Contains(e) && zone.IsSpecified ? zone.Value : e.Zone;
            var afterStage = selected.Contains(e) && stage.IsSpecified ? stage.Value : e.Stage;
            // The rename runs after the assignment, so an entry that was just assigned the renamed
            // classification also receives the new label.
            if (renameZone is not null && afterZone?.Id == renameZone.Id) afterZone = renameZone;
            if (renameStage is not null && afterStage?.Id == renameStage.Id) afterStage = renameStage;
            // Entries whose zone and stage both stay the same produce no change record.
            if (afterZone != e.Zone || afterStage != e.Stage) changes.Add(new(e.StableId, e.Zone, e.Stage, afterZone, afterStage));
        }
        // Rejects the proposal if the resulting state would break the identity or label rules.
        ValidateChanges(entries, changes);
        return changes.AsReadOnly();
    }

    public static int Apply(IReadOnlyList<PlanningEntry> entries, IReadOnlyList<PlanningClassificationChange> changes)
    {
        // The validated list leaves out changes whose after values already match the entry, so the
        // returned count is the number of entries actually written.
        var validated = ValidateChanges(entries, changes);
        try { foreach (var (entry, change) in validated) entry.SetClassification(change.AfterZone, change.AfterStage); }
        catch { foreach (var (entry, change) in validated) { try { entry.SetClassification(change.BeforeZone, change.BeforeStage); } catch { } } throw; }
        return validated.Count;
    }

    private static List<(PlanningEntry Entry, PlanningClassificationChange Change)> ValidateChanges(IReadOnlyList<PlanningEntry> entries, IReadOnlyList<PlanningClassificationChange> changes)
    {
        ArgumentNullException.ThrowIfNull(changes);
        ValidateClassifications(entries);
        var destinations = BuildIndex(entries);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var valid = new List<(PlanningEntry Entry, PlanningClassificationChange Change)>();
        foreach (var change in changes)
        {
            // A stable id may appear only once per change list.
            if (!seen.Add(change.StableId)) throw new InvalidOperationException("Repeated change destination.");
            var entry = Resolve(destinations, change.StableId);
            // The current values must still equal the recorded before values, otherwise the change
            // is stale.
            if (entry.Zone != change.BeforeZone || entry.Stage != change.BeforeStage) throw new InvalidOperationException("Classification changed since this edit was prepared.");
            if (entry.Zone != change.AfterZone || entry.Stage != change.AfterStage) valid.Add((entry, change));
        }
        var values = entries.Select(e => (e, e.Zone, e.Stage)).ToArray();
        var pending = changes.ToDictionary(c => c.StableId, StringComparer.Ordinal);
        // Overlays the pending after values onto a copy of the current state, which lets the later
        // check examine the result before anything is written.
        for (var i = 0; i < values.Length; i++) if (!values[i].e.IsSummary && values[i].e.StableId is { } id && pending.TryGetValue(id, out var c)) values[i] = (values[i].e, c.AfterZone, c.AfterStage);
        ValidateValues(values);
        return valid;
    }

    private static List<PlanningEntry> Select(IReadOnlyList<PlanningEntry> entries, IReadOnlySet<string> taskIds)
    {
        ArgumentNullException.ThrowIfNull(taskIds);
        ValidateClassifications(entries);
        var destinations = BuildIndex(entries);
        return taskIds.Select(id => Resolve(destinations, id)).ToList();
    }

    /// <summary>
    /// Null ids share the empty key, and repeated ids stay grouped as arrays so that Resolve can
    /// detect them.
    /// </summary>
    private static IReadOnlyDictionary<string, PlanningEntry[]> BuildIndex(IReadOnlyList<PlanningEntry> entries) => entries.GroupBy(e => e.StableId ?? "", StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);

    private static PlanningEntry Resolve(IReadOnlyDictionary<string, PlanningEntry[]> destinations, string id)
    {
        // Blank, unknown, repeated and summary destinations all fail with the same message.
        if (string.IsNullOrWhiteSpace(id) || !destinations.TryGetValue(id, out var matches) || matches.Length != 1 || matches[0].IsSummary) throw new InvalidOperationException("Missing, repeated, or summary destination.");
        return matches[0];
    }

    private static void ValidateRename(IReadOnlyList<PlanningEntry> entries, PlanningClassificationKind kind, PlanningClassification? rename)
    {
        if (rename is not null && !GetOptions(entries, kind).Any(v => v.Id == rename.Id)) throw new InvalidOperationException("Classification no longer exists.");
    }

    private static PlanningClassification? Value(PlanningEntry entry, PlanningClassificationKind kind) => kind switch { PlanningClassificationKind.Zone => entry.Zone, PlanningClassificationKind.Stage => entry.Stage, _ => throw new ArgumentOutOfRangeException(nameof(kind)) };

    internal static void ValidateClassifications(IReadOnlyList<PlanningEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ValidateValues(entries.Select(e => (e, e.Zone, e.Stage)));
    }

    private static void ValidateValues(IEnumerable<(PlanningEntry Entry, PlanningClassification? Zone, PlanningClassification? Stage)> values)
    {
        var all = values.ToArray();
        var counts = all.GroupBy(v => v.Entry.StableId ?? "", StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        var catalog = new Dictionary<string, (PlanningClassificationKind Kind, string Label)>(StringComparer.Ordinal);
        foreach (var (entry, zone, stage) in all)
        {
            // Entries with no zone and no stage are skipped, so summaries and duplicate ids are
            // allowed only while unclassified.
            if (zone is null && stage is null) continue;
            if (entry.IsSummary || string.IsNullOrWhiteSpace(entry.StableId) || counts[entry.StableId] != 1) throw new InvalidOperationException("Classification requires a unique task identity.");
            Register(zone, PlanningClassificationKind.Zone); Register(stage, PlanningClassificationKind.Stage);
        }

        void Register(PlanningClassification? value, PlanningClassificationKind kind)
        {
            if (value is null) return;
            // The catalog is keyed by id across both kinds. One id used as both a zone and a stage
            // throws, and so does one id with two labels under an exact, case-sensitive
            // comparison, such as "North" and "north".
            if (catalog.TryGetValue(value.Id, out var existing)) { if (existing.Kind != kind || existing.Label != value.Label) throw new InvalidOperationException("Conflicting classification identity or label."); }
            else catalog[value.Id] = (kind, value.Label);
        }
    }
}
