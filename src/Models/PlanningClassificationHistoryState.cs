using System.Collections.ObjectModel;

namespace Bribenia.Models;

/// <summary>Represents a planning classification change.</summary>
public sealed record PlanningClassificationChange(
    string StableId,
    PlanningClassification BeforeZone,
    PlanningClassification BeforeStage,
    PlanningClassification AfterZone,
    PlanningClassification AfterStage);
/// <summary>Represents the planning classification history state.</summary>
public sealed class PlanningClassificationHistoryState
{
    /// <summary>Initializes a new instance of the <see cref="PlanningClassificationHistoryState" /> class.</summary>
    /// <param name="assignments">The assignments.</param>
    internal PlanningClassificationHistoryState(
        IDictionary<string, Assignment> assignments)
    {
        // The assignments are copied into a new ordinal dictionary, so later changes to the
        // caller's dictionary never reach this state, and task identifiers compare
        // case-sensitively. A null argument throws from the dictionary constructor, and the
        // wrapper stops callers from adding or removing entries.
        ByTaskId = new ReadOnlyDictionary<string, Assignment>(
            new Dictionary<string, Assignment>(assignments, StringComparer.Ordinal));
    }

    /// <summary>Gets the assignments by task identifier.</summary>
    /// <value>A read-only dictionary of assignments keyed by task identifier.</value>
    public IReadOnlyDictionary<string, Assignment> ByTaskId { get; }

    /// <summary>Represents the assignment.</summary>
    /// <param name="Zone">The zone.</param>
    /// <param name="Stage">The stage.</param>
    public sealed record Assignment(
        PlanningClassification Zone,
        PlanningClassification Stage);
}
