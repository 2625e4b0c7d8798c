using System;
using System.Globalization;

namespace Bribenia.ViewModels
{
    /// <summary>
    /// Lee «% del EDP» — la partida como fracción de su capítulo. Pura: sin Revit.
    /// </summary>
    public static class PorcentajeDelEdp
    {
        /// <summary>Lee un «x %» con coma o punto decimal; rango 0-100.</summary>
        public static bool TryLeer(string? texto, out double pct)
        {
            // Set first so every false return leaves pct at zero.
            pct = 0;
            // Se acepta el signo % como SUFIJO opcional ("1,13 %").
            string s = (texto ?? "").Trim();
            // Only a trailing percent sign is removed; one at the start fails the character check.
            if (s.EndsWith('%')) s = s[..^1].TrimEnd();

            int dig = 0, sep = 0;
            // Signs, spaces and letters are rejected, so negatives never reach the parser.
            foreach (char c in s)
            {
                if (c is >= '0' and <= '9') dig++;
                else if (c is ',' or '.') sep++;
                else return false;
            }
            // At most one separator: "1.234,5" is rejected instead of being read as thousands.
            if (dig == 0 || sep > 1) return false;
            if (!double.TryParse(s.Replace(',', '.'), NumberStyles.AllowDecimalPoint,
                                 CultureInfo.InvariantCulture, out double v)) return false;
            // Inclusive range: 0 and 100 pass, 100.5 does not.
            if (v is < 0 or > 100) return false;

            pct = v;
            return true;
        }
    }
}
