/*
 * Pairs a session id and a context id; the N properties format both as 32 hex digits.
 */
using System;

namespace Bribenia.Services
{
    internal readonly record struct McpProposalOwner(Guid SessionId, Guid ContextId)
    {
        internal string SessionN => SessionId.ToString("N");
        internal string ContextN => ContextId.ToString("N");
    }
}
