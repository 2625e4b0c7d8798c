/*
 * Evaluates "=" formulas by recursive descent. TryEvaluate trims the text, checks the "=" and
 * hands the rest to a Parser starting at index 1. The parser's methods share one cursor, pos, and
 * each level calls the tighter one below it (expression, term, factor, number), so * and / bind
 * before + and -. The result counts only if the whole text was consumed and the value is finite.
 */
using System.Globalization;

namespace Bribenia.Helpers;

/// <summary>
/// Resultado de evaluar lo escrito en una celda: <see cref="IsFormula"/> dice si empezaba
/// con "=", <see cref="IsValid"/> si la expresión se pudo calcular (y dio un número finito).
/// </summary>
public readonly record struct FormulaEvaluation(bool IsFormula, bool IsValid, double Result);

/// <summary>
/// Fórmulas aritméticas simples escritas en una celda: "=2*3,5+1". Admite + - * /,
/// paréntesis, menos unario y decimales con coma o con punto (no hay separador de miles).
/// </summary>
public static class FormulaEvaluator
{
    public static FormulaEvaluation TryEvaluate(string? text)
    {
        var t = (text ?? string.Empty).Trim();
        if (!t.StartsWith('=')) return new FormulaEvaluation(false, false, 0);
        var parser = new Parser(t, 1);
        // Trailing text fails here: "=2 3" reads 2, stops before 3, and AtEnd is false; "=1/0"
        // parses but gives infinity, so it is a formula that is not valid.
        if (!parser.TryExpression(out var value) || !parser.AtEnd || !double.IsFinite(value))
            return new FormulaEvaluation(true, false, 0);
        return new FormulaEvaluation(true, true, value);
    }

    /// <summary>
    /// pos is the mutable cursor that every Accept, SkipSpaces and TryNumber call advances.
    /// </summary>
    private sealed class Parser(string text, int pos)
    {
        public bool AtEnd { get { SkipSpaces(); return pos >= text.Length; } }

        // expression := term (('+' | '-') term)*
        public bool TryExpression(out double value)
        {
            if (!TryTerm(out value)) return false;
            while (Accept('+', '-', out var op))
            {
                if (!TryTerm(out var right)) return false;
                // Folding in the loop makes chains left-associative: "=10-4-3" gives (10-4)-3 = 3.
                value = op == '+' ? value + right : value - right;
            }
            return true;
        }

        // term := factor (('*' | '/') factor)*
        private bool TryTerm(out double value)
        {
            if (!TryFactor(out value)) return false;
            while (Accept('*', '/', out var op))
            {
                if (!TryFactor(out var right)) return false;
                value = op == '*' ? value * right : value / right;
            }
            return true;
        }

        // factor := ('+' | '-') factor | '(' expression ')' | number
        private bool TryFactor(out double value)
        {
            value = 0;
            // A sign recurses into another factor, so "=--2" gives 2 and "=-(1+2)" gives -3.
            if (Accept('+', '-', out var sign))
            {
                if (!TryFactor(out value)) return false;
                if (sign == '-') value = -value;
                return true;
            }
            // Passing the same character twice makes Accept match only that one.
            if (Accept('(', '(', out _))
                return TryExpression(out value) && Accept(')', ')', out _);
            return TryNumber(out value);
        }

        private bool TryNumber(out double value)
        {
            value = 0;
            SkipSpaces();
            int start = pos;
            bool separator = false;
            // Only the first ',' or '.' joins the number: "=1,5,2" reads 1.5, and ",2" is left
            // over, so AtEnd fails.
            while (pos < text.Length && (char.IsAsciiDigit(text[pos]) || (!separator && text[pos] is ',' or '.')))
            {
                if (text[pos] is ',' or '.') separator = true;
                pos++;
            }
            var number = text[start..pos].Replace(',', '.');
            // A bare separator is rejected, but a leading one is not: ",5" becomes ".5", which is
            // 0.5.
            if (number.Length == 0 || number == ".") return false;
            return double.TryParse(number, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);
        }

        private bool Accept(char a, char b, out char found)
        {
            SkipSpaces();
            found = pos < text.Length ? text[pos] : '\0';
            if (pos >= text.Length || (found != a && found != b)) return false;
            pos++;
            return true;
        }

        private void SkipSpaces()
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
        }
    }
}
