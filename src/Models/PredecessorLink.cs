using System.Globalization;
using System.Text.RegularExpressions;

namespace Bribenia.Models;

/// <summary>Link types; the order is persisted, so members are only ever added at the end.</summary>
public enum PredecessorType
{
    /// <summary>Finish to start.</summary>
    FC,
    /// <summary>Start to start.</summary>
    CC,
    /// <summary>Finish to finish.</summary>
    FF
}

/// <summary>
/// One link of a row's predecessor text: the predecessor's RowId, the link type and a lag in work
/// days. Text form: <c>4FC+2</c>, <c>7</c> (FC, no lag), <c>3CC-1</c>; tokens are joined by <c>;</c>.
/// </summary>
public sealed partial class PredecessorLink
{
    public int PredecessorId { get; set; }
    public PredecessorType Type { get; set; }
    public int LagDays { get; set; }

    public override string ToString() =>
        PredecessorId.ToString(CultureInfo.InvariantCulture) + Type
        + (LagDays == 0 ? "" : LagDays.ToString("+0;-0", CultureInfo.InvariantCulture));

    /// <summary>
    /// Splits on <c>;</c> or <c>,</c>; blank tokens are skipped, a token that is not
    /// <c>id[type][±lag]</c> goes to InvalidTokens as written (trimmed).
    /// </summary>
    public static PredecessorParseResult ParseDetailed(string? text)
    {
        var result = new PredecessorParseResult();
        if (string.IsNullOrWhiteSpace(text)) return result;
        foreach (var raw in text.Split(new[] { ';', ',' }))
        {
            var token = raw.Trim();
            if (token.Length == 0) continue;
            var match = TokenPattern().Match(token);
            if (!match.Success
                || !int.TryParse(match.Groups["id"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var id)
                || id <= 0)
            {
                result.InvalidTokens.Add(token);
                continue;
            }
            var lag = 0;
            if (match.Groups["lag"].Success
                && !int.TryParse(match.Groups["lag"].Value.Replace(" ", ""), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out lag))
            {
                result.InvalidTokens.Add(token);
                continue;
            }
            var type = match.Groups["type"].Success
                ? Enum.Parse<PredecessorType>(match.Groups["type"].Value, ignoreCase: true)
                : PredecessorType.FC;
            result.Links.Add(new PredecessorLink { PredecessorId = id, Type = type, LagDays = lag });
        }
        return result;
    }

    /// <summary>
    /// RowIds the text names, in order, without repeats: the valid links and the leading number of
    /// a malformed token, so a number still written somewhere is not handed out again.
    /// </summary>
    public static IEnumerable<int> MentionedRowIds(string? text)
    {
        var parsed = ParseDetailed(text);
        return parsed.Links.Select(link => link.PredecessorId)
            .Concat(parsed.InvalidTokens
                .Select(token => LeadingNumber().Match(token))
                .Where(match => match.Success && int.TryParse(match.Value, NumberStyles.None, CultureInfo.InvariantCulture, out _))
                .Select(match => int.Parse(match.Value, CultureInfo.InvariantCulture)))
            .Distinct();
    }

    [GeneratedRegex(@"^(?<id>\d+)\s*(?<type>FC|CC|FF)?\s*(?<lag>[+-]\s*\d+)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TokenPattern();

    [GeneratedRegex(@"^\d+")]
    private static partial Regex LeadingNumber();
}
