/*
 * Collects the predecessor links that parsed, alongside the tokens that could not be parsed.
 */
namespace Bribenia.Models;

public sealed class PredecessorParseResult
{
    public List<PredecessorLink> Links { get; } = new();
    public List<string> InvalidTokens { get; } = new();
}
