using System;
using System.Globalization;

namespace Bribenia.Helpers
{
    /// <summary>
    /// Resultado puro de normalizar lo escrito en una celda numérica del presupuesto.
    /// </summary>
    public readonly record struct BudgetNumericEditResult(
        bool IsNumeric,
        bool IsValid,
        string NormalizedText);

    /// <summary>
    /// Normalización pura de las celdas numéricas del presupuesto.
    /// </summary>
    public static class BudgetNumericEdit
    {
        /// <summary>
        /// Normaliza el texto ya confirmado contra el tipo real de la cantidad.
        /// <see cref="BudgetNumericEditResult.IsNumeric"/> es false cuando la columna
        /// no es numérica y hay que dejar el texto intacto.
        /// </summary>
        public static BudgetNumericEditResult Normalize(string? text, Type targetType, CultureInfo culture)
        {
            // Nullable columns such as int? are checked against their underlying type, so int?
            // gets the integer rules.
            targetType = Nullable.GetUnderlyingType(targetType) ?? targetType;
            if (!IsNumericType(targetType))
                return new BudgetNumericEditResult(false, true, text ?? string.Empty);

            string t = (text ?? string.Empty).Trim();
            // Formulas are tried first; a valid result is rewritten in the culture's format, but
            // plain numbers keep the typed text unchanged.
            var formula = FormulaEvaluator.TryEvaluate(t);
            if (formula.IsFormula)
            {
                if (!formula.IsValid || !Fits(formula.Result, targetType))
                    return new BudgetNumericEditResult(true, false, t);
                return new BudgetNumericEditResult(true, true,
                    formula.Result.ToString("G", culture));
            }

            // Miles solo si van bien colocados: grupos de tres. Una forma que la cultura
            // daría por válida ("1,23,456", "12,34") no es una cantidad.
            if (!double.TryParse(t,
                    NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
                    | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint
                    | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                    culture, out var value) || !double.IsFinite(value) || !Fits(value, targetType)
                || !MilesEnSuLugar(t, culture.NumberFormat))
                return new BudgetNumericEditResult(true, false, t);

            return new BudgetNumericEditResult(true, true, t);
        }

        /// <summary>
        /// ¿Están bien colocados los separadores de miles? Solo aplica a culturas con
        /// grupos de tres y separador decimal distinto — fuera de ellas no hay miles que
        /// validar y se acepta lo que la cultura reconoce.
        /// </summary>
        private static bool MilesEnSuLugar(string raw, NumberFormatInfo formato)
        {
            string grp = formato.NumberGroupSeparator, dec = formato.NumberDecimalSeparator;
            if (string.IsNullOrEmpty(grp) || !raw.Contains(grp, StringComparison.Ordinal))
                return true;

            int[] g = formato.NumberGroupSizes;
            // Only single groups of three with distinct separators are checked; [3,2] grouping or
            // equal separators skip the check.
            if (g is not { Length: 1 } || g[0] != 3 || string.IsNullOrEmpty(dec) || grp == dec)
                return true;

            string resto = raw.Trim();
            if (formato.NegativeSign.Length > 0 && resto.StartsWith(formato.NegativeSign, StringComparison.Ordinal))
                resto = resto[formato.NegativeSign.Length..].TrimStart();
            else if (formato.PositiveSign.Length > 0 && resto.StartsWith(formato.PositiveSign, StringComparison.Ordinal))
                resto = resto[formato.PositiveSign.Length..].TrimStart();

            // The exponent is cut off before the grouping check, so "1,234e3" checks only "1,234".
            int e = resto.IndexOfAny(['e', 'E']);
            if (e >= 0) resto = resto[..e];
            int finDeCabeza = resto.IndexOf(dec, StringComparison.Ordinal);
            string cabeza = finDeCabeza < 0 ? resto : resto[..finDeCabeza];
            string decimales = finDeCabeza < 0 ? string.Empty : resto[(finDeCabeza + dec.Length)..];
            if (!SoloDigitos(decimales))
                return false;

            var grupos = cabeza.Split(grp);
            string primero = grupos[0];
            // The first group has 1 to 3 digits, so ",123" and "1234,567" are rejected.
            if (primero.Length is < 1 or > 3 || !SoloDigitos(primero))
                return false;
            for (int i = 1; i < grupos.Length; i++)
            {
                if (grupos[i].Length != 3 || !SoloDigitos(grupos[i]))
                    return false;
                // Tras un primer grupo "0" solo caben grupos de ceros.
                if (primero == "0" && grupos[i].Trim('0').Length > 0)
                    return false;
            }

            return true;
        }

        private static bool SoloDigitos(string texto)
        {
            foreach (char c in texto)
                if (!char.IsAsciiDigit(c)) return false;
            return true;
        }

        /// <summary>¿Es columna numérica?</summary>
        internal static bool IsNumericType(Type type) =>
            type == typeof(byte) || type == typeof(sbyte) || type == typeof(short)
            || type == typeof(ushort) || type == typeof(int) || type == typeof(uint)
            || type == typeof(long) || type == typeof(ulong) || type == typeof(float)
            || type == typeof(double) || type == typeof(decimal);

        /// <summary>
        /// ¿La cantidad escrita encaja en el tipo real de la propiedad? Los tipos enteros
        /// solo admiten valores sin decimales y dentro de su rango.
        /// </summary>
        private static bool Fits(double value, Type type)
        {
            if (!double.IsFinite(value))
                return false;
            if (type == typeof(double)) return true;
            // Values past float range would become infinity, so they are rejected even though they
            // are finite doubles.
            if (type == typeof(float)) return value is >= float.MinValue and <= float.MaxValue;
            if (type == typeof(decimal))
            {
                // The decimal cast throws on magnitudes beyond about 7.9e28, which ends up as
                // false.
                try { _ = (decimal)value; return true; } catch (OverflowException) { return false; }
            }

            // Integer types reject fractions before conversion, since ChangeType would round 2.5
            // rather than fail.
            if (value != Math.Truncate(value)) return false;
            try { Convert.ChangeType(value, type, CultureInfo.InvariantCulture); return true; } catch (Exception ex) when (ex is OverflowException or InvalidCastException) { return false; }
        }

    }
}
