/*
 * Records and checks which MCP session and context own an AiProposal, using two strings stored on
 * the proposal. SealOf turns that pair into an McpProposalOwner only when both strings parse
 * canonically. Classify then sorts a proposal into legacy, invalid, context unavailable, foreign
 * or stale, or owned against the current owner. Stamp writes an owner's SessionN and ContextN
 * strings back onto the proposal. HasExactSeal compares those raw strings ordinally.
 */
using System;
using Bribenia.Models;

namespace Bribenia.Services;

internal static class McpProposalOwnership
{
    /// <summary>
    /// Accepts exactly 32 lowercase hex characters and rejects Guid.Empty. The character loop runs
    /// before ParseExact, so uppercase or hyphenated input returns false instead of throwing.
    /// </summary>
    internal static bool TryParseCanonical(string? value, out Guid guid)
    {
        guid = Guid.Empty;
        if (value is null || value.Length != 32) return false;
        foreach (char c in value)
            if (c is (< '0' or > '9') and (< 'a' or > 'f')) return false;
        guid = Guid.ParseExact(value, "N");
        return guid != Guid.Empty;
    }

    internal static bool IsLegacy(string? sessionId, string? contextId)
        => sessionId is null && contextId is null;

    internal static McpProposalOwner? SealOf(string? sessionId, string? contextId)
        => TryParseCanonical(sessionId, out Guid session)
            && TryParseCanonical(contextId, out Guid context)
            ? new McpProposalOwner(session, context)
            : null;

    /// <summary>
    /// The checks run in order. Only when both ids are null is the proposal Legacy. A null session
    /// id with a valid context id is not legacy, so SealOf fails and the result is Invalid. The
    /// current owner is checked only after the stored seal is known to be valid.
    /// </summary>
    internal static McpProposalOwnershipClass Classify(
        string? sessionId, string? contextId, McpProposalOwner? current)
    {
        if (IsLegacy(sessionId, contextId)) return McpProposalOwnershipClass.Legacy;
        McpProposalOwner? seal = SealOf(sessionId, contextId);
        if (seal is null) return McpProposalOwnershipClass.Invalid;
        if (current is null) return McpProposalOwnershipClass.ContextUnavailable;
        if (seal.Value != current.Value) return McpProposalOwnershipClass.ForeignOrStale;
        return McpProposalOwnershipClass.Owned;
    }

    internal static McpProposalOwnershipClass Classify(
        AiProposal proposal, McpProposalOwner? current)
        => Classify(proposal.McpOwnerSessionId, proposal.McpOwnerContextId, current);

    internal static bool HasExactSeal(AiProposal proposal, McpProposalOwner owner)
        => string.Equals(proposal.McpOwnerSessionId, owner.SessionN, StringComparison.Ordinal)
            && string.Equals(proposal.McpOwnerContextId, owner.ContextN, StringComparison.Ordinal);

    internal static void Stamp(AiProposal proposal, McpProposalOwner owner)
    {
        proposal.McpOwnerSessionId = owner.SessionN;
        proposal.McpOwnerContextId = owner.ContextN;
    }

    /// <summary>
    /// Two legacy proposals match. A legacy proposal never matches a sealed one. Two proposals with
    /// identical but invalid strings also do not match.
    /// </summary>
    internal static bool SameOwner(AiProposal a, AiProposal b)
    {
        if (IsLegacy(a.McpOwnerSessionId, a.McpOwnerContextId)
            && IsLegacy(b.McpOwnerSessionId, b.McpOwnerContextId)) return true;
        McpProposalOwner? left = SealOf(a.McpOwnerSessionId, a.McpOwnerContextId);
        McpProposalOwner? right = SealOf(b.McpOwnerSessionId, b.McpOwnerContextId);
        return left is not null && right is not null && left.Value == right.Value;
    }
}
