using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Bribenia.Helpers;

/// <summary>
/// Schedule-cell references inside quantity formulas, written "[table:column#row]" with the row part
/// optional (a stable cell token has this shape), and the reading of a live cell's text as a number.
/// </summary>
public static class TableRefHelper
{
    /// <summary>
    /// Group 1 is the table, group 2 the column and group 3, when present, the row.
    /// </summary>
    public static readonly Regex RefPattern = new(
        @"\[([^\[\]:#]+):([^\[\]#]+)(?:#([^\[\]]+))?\]", RegexOptions.CultureInvariant);

    /// <summary>
    /// A leading number: digits with '.' or ',' marks, and spaces only between digits (grouping).
    /// </summary>
    private static readonly Regex LeadingNumber = new(
        @"^\s*([+-]?\d(?:[\d.,]|[ \u00A0\u202F](?=\d))*)", RegexOptions.CultureInvariant);

    /// <summary>Every reference in the formula, in order; a null formula has none.</summary>
    public static IEnumerable<(string Schedule, string Column, string? Row)> EnumerateTokens(string? formula)
    {
        foreach (Match m in RefPattern.Matches(formula ?? ""))
            yield return (m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Success ? m.Groups[3].Value : null);
    }

    /// <summary>
    /// The reference written back in its formula form, which is also the key its accepted value is
    /// stored under.
    /// </summary>
    public static string BuildTokenKey(string schedule, string column, string? row)
        => "[" + schedule + ":" + column + (row is null ? "" : "#" + row) + "]";

    /// <summary>
    /// Reads the number a schedule cell shows, ignoring a unit after it ("12,5 m²"). With both marks
    /// present the last one is the decimal mark; a single mark used once is decimal, used more than
    /// once it groups thousands. Text that does not start with a number, or a non-finite result, fails.
    /// </summary>
    public static bool TryParseLiveCellValue(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var match = LeadingNumber.Match(text);
        if (!match.Success) return false;
        string number = match.Groups[1].Value.TrimEnd('.', ',');
        int dot = number.LastIndexOf('.'), comma = number.LastIndexOf(',');
        char? decimalMark = dot >= 0 && comma >= 0 ? (dot > comma ? '.' : ',')
            : dot >= 0 && number.IndexOf('.') == dot ? '.'
            : comma >= 0 && number.IndexOf(',') == comma ? ',' : null;
        var plain = new StringBuilder(number.Length);
        foreach (char c in number)
        {
            // Grouping marks and spaces are dropped; the decimal mark becomes '.'.
            if (char.IsAsciiDigit(c) || c is '+' or '-') plain.Append(c);
            else if (c == decimalMark) plain.Append('.');
        }
        return double.TryParse(plain.ToString(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                   CultureInfo.InvariantCulture, out value)
               && double.IsFinite(value);
    }
}
