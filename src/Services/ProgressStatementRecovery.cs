/*
 * Holds two read-only lists of progress statements, embedded ones and issued ones reported
 * missing, and reports a recovery only when the missing list is non-empty.
 */
using Bribenia.Models;

namespace Bribenia.Services;

public sealed class ProgressStatementRecovery
{
    public ProgressStatementRecovery() : this([], []) { }

    internal ProgressStatementRecovery(
        List<ProgressStatement> embedded, List<ProgressStatement> missing)
    {
        Embedded = embedded.AsReadOnly();
        MissingIssued = missing.AsReadOnly();
    }

    public IReadOnlyList<ProgressStatement> Embedded { get; }
    public IReadOnlyList<ProgressStatement> MissingIssued { get; }
    public bool HasRecovery => MissingIssued.Count > 0;
}
