using System;
using System.Linq;
using Bribenia.Services;

namespace Bribenia.Helpers;

/// <summary>
/// Revision-bound planning facet carried inside <see cref="McpExecutionProjection"/>.
/// Every field is a DERIVED view over the snapshot — nothing
/// here is stored, mutated, or re-read from Revit (architecture invariant).
/// </summary>
public sealed record McpPlanningClassification(string Id, string Label);

/// <summary>
/// LagWorkDays is a signed count of working days, so negative values can occur.
/// </summary>
public sealed record McpPlanningPredecessor(
    int RowId,
    string StableId,
    string ItemPath,
    string Code,
    string Type,
    int LagWorkDays,
    string Resolution);
