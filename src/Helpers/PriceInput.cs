using System.Globalization;

namespace Bribenia.Helpers;

/// <summary>
/// Lee un precio o un factor tecleado por el usuario sin depender de la cultura del equipo:
/// "1.234,56", "1,234.56", "0,5" y "12.5" valen. Con los dos separadores, el
/// último es el decimal; con uno solo repetido, es de miles; con uno solo una vez, es de
/// miles únicamente si lo siguen exactamente tres cifras y la parte entera no es 0
/// ("1.500" = 1500, "0.925" y "12,5" son decimales).
/// </summary>
public static class PriceInput
{
    public static bool TryParse(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim().Replace(" ", "").Replace("\u00A0", "");
        bool negative = t.StartsWith('-');
        if (negative) t = t[1..];
        if (t.Length == 0) return false;

        int lastDot = t.LastIndexOf('.'), lastComma = t.LastIndexOf(',');
        char? decimalSep = null, groupSep = null;
        if (lastDot >= 0 && lastComma >= 0)
        {
            decimalSep = lastDot > lastComma ? '.' : ',';
            groupSep = lastDot > lastComma ? ',' : '.';
        }
        else if (lastDot >= 0 || lastComma >= 0)
        {
            char sep = lastDot >= 0 ? '.' : ',';
            int count = t.Count(c => c == sep);
            int last = Math.Max(lastDot, lastComma);
            bool grouping = count > 1 || (t.Length - last - 1 == 3 && t[..last].TrimStart('0').Length > 0);
            if (grouping) groupSep = sep; else decimalSep = sep;
        }

        var parts = decimalSep is char d ? t.Split(d) : [t];
        if (parts.Length > 2) return false;
        var integer = parts[0];
        if (groupSep is char g)
        {
            // Los miles solo valen en grupos de tres detrás del primero.
            var groups = integer.Split(g);
            if (groups[0].Length is 0 or > 3 || groups.Skip(1).Any(x => x.Length != 3)) return false;
            integer = string.Concat(groups);
        }
        var fraction = parts.Length == 2 ? parts[1] : "";
        if (integer.Length == 0 && fraction.Length == 0) return false;
        if (!(integer + fraction).All(char.IsAsciiDigit)) return false;

        var normalized = (integer.Length == 0 ? "0" : integer) + (fraction.Length > 0 ? "." + fraction : "");
        if (!double.TryParse(normalized, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value))
            return false;
        if (negative) value = -value;
        return true;
    }
}
