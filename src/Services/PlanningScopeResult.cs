using System.Collections.Frozen;

namespace Bribenia.Services;

/// <summary>
/// Distinct successor tasks admitted by a planning scope.
/// </summary>
public sealed class PlanningScopeResult
    {
    internal PlanningScopeResult(
        IEnumerable<string> taskIds,
        int unattributableTaskCount)
        {
        // Duplicates collapse here and identities compare case-sensitively, matching the service's
        // ordinal comparisons.
        TaskIds = taskIds.ToFrozenSet(StringComparer.Ordinal);
        UnattributableTaskCount = unattributableTaskCount;
        }

    /// <summary>
    /// Holds each identity at most once, even if several admitted rows share it.
    /// </summary>
    public IReadOnlySet<string> TaskIds { get; }

    /// <summary>
    /// Non-summary schedule rows whose identity is blank, plus rows whose
    /// identity is repeated; neither can be attributed to a single task.
    /// </summary>
    public int UnattributableTaskCount { get; }
    }
