/*
 * Pairs a collection of restored planning entries with a read-only map from integer to integer row
 * ids.
 */
using System.Collections.ObjectModel;
using Bribenia.Models;

namespace Bribenia.Services;

public sealed record PlanningHistoryRestoreResult(
    ObservableCollection<PlanningEntry> Entries,
    IReadOnlyDictionary<int, int> RowIdMap);
