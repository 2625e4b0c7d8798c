/*
 * Declares outcome sets for MCP context handling. They describe how a context reference resolves,
 * how a context scope ends and what kind of scope it is, and session state. They also describe
 * owner-seal reads, preflight results, proposal ownership classes and the results of ensuring a
 * session.
 */
namespace Bribenia.Services;

internal enum McpContextResolution
{
    Resolved,
    Missing,
    Malformed,
    ForeignSession,
    NotFound,
    Unavailable
}

internal enum McpContextScopeCompletion
{
    Pending,
    Completed,
    SaveCommitted,
    SaveRolledBack
}

internal enum McpContextScopeKind
{
    LoadOrNew,
    ModelChange,
    Save,
    HistoryRestore
}

internal enum McpEstadoDeSesion
{
    Viva,
    Terminada,
    Incierta
}

internal enum McpOwnerSealReadStatus
{
    NotFound,
    Found,
    Unreadable,
    Duplicate
}

internal enum McpPreflightResult
{
    Continue,
    ForeignSession,
    NotFound,
    Unavailable
}

internal enum McpProposalOwnershipClass
{
    Legacy,
    Owned,
    ForeignOrStale,
    ContextUnavailable,
    Invalid
}

internal enum McpSessionEnsureResult
{
    Identical,
    Created,
    Different,
    Unreadable
}
