using Bribenia.Helpers;

namespace Bribenia.Services;

/// <summary>
/// Result of reading an owner seal. Only Found carries a session and context id.
/// </summary>
internal readonly record struct McpOwnerSealSnapshot(McpOwnerSealReadStatus Status, string? SessionId, string? ContextId)
{
    /// <summary>
    /// The failure states below carry null ids, so the ids are meaningful only when Status is
    /// Found.
    /// </summary>
    internal static McpOwnerSealSnapshot NotFound => new(McpOwnerSealReadStatus.NotFound, null, null);
    internal static McpOwnerSealSnapshot Unreadable => new(McpOwnerSealReadStatus.Unreadable, null, null);
    internal static McpOwnerSealSnapshot Duplicate => new(McpOwnerSealReadStatus.Duplicate, null, null);
    internal static McpOwnerSealSnapshot Found(string sessionId, string contextId) =>
        new(McpOwnerSealReadStatus.Found, sessionId, contextId);
}
