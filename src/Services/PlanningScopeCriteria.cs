using System.Collections.Frozen;

namespace Bribenia.Services;

/// <summary>
/// Specifies explicit planning-scope filters.
/// </summary>
/// <param name="ZoneId">Zone identity to admit, or <see langword="null"/> for all zones.</param>
/// <param name="StageId">Stage identity to admit, or <see langword="null"/> for all stages.</param>
/// <param name="OnlyUnassignedZone">Admits tasks without an assigned zone.</param>
/// <param name="OnlyUnassignedStage">Admits tasks without an assigned stage.</param>
public sealed class PlanningScopeCriteria
    {
    /// <summary>
    /// Every filter that is set must pass, so a task is admitted only when all given conditions
    /// hold together.
    /// </summary>
    public PlanningScopeCriteria(
        string? zoneId = null,
        string? stageId = null,
        bool onlyUnassignedZone = false,
        bool onlyUnassignedStage = false,
        IReadOnlySet<string>? selectedTaskIds = null)
        {
        // A blank or whitespace identity is rejected so that null stays the only way to mean every
        // zone.
        if (zoneId is not null && string.IsNullOrWhiteSpace(zoneId))
            throw new ArgumentException(
                "Use null for all zones; an empty identity is not a zone.",
                nameof(zoneId));

        if (stageId is not null && string.IsNullOrWhiteSpace(stageId))
            throw new ArgumentException(
                "Use null for all stages; an empty identity is not a stage.",
                nameof(stageId));

        // A named zone and unassigned zones are exclusive, since a task holding that zone can
        // never also lack one.
        if (onlyUnassignedZone && zoneId is not null)
            throw new ArgumentException(
                "A zone identity cannot be combined with unassigned zones.",
                nameof(onlyUnassignedZone));

        if (onlyUnassignedStage && stageId is not null)
            throw new ArgumentException(
                "A stage identity cannot be combined with unassigned stages.",
                nameof(onlyUnassignedStage));

        ZoneId = zoneId;
        StageId = stageId;
        OnlyUnassignedZone = onlyUnassignedZone;
        OnlyUnassignedStage = onlyUnassignedStage;
        // Copied into a frozen ordinal set, so later changes to the caller's set do not alter this
        // scope; null means no selection filter.
        SelectedTaskIds = selectedTaskIds?.ToFrozenSet(StringComparer.Ordinal);
        }

    public string? ZoneId { get; }

    public string? StageId { get; }

    public bool OnlyUnassignedZone { get; }

    public bool OnlyUnassignedStage { get; }

    public IReadOnlySet<string>? SelectedTaskIds { get; }
    }
