using System.Globalization;

namespace Bribenia.Helpers;

/// <summary>
/// Substitutes the locale decimal separator for a '.' or ',' typed with the
/// numeric keypad's decimal key.
/// </summary>
public static class TeclaDecimalDelNumpad
{
    public static string? Sustituto(
        string tecleado,
        bool teclaDecimalDelNumpad,
        CultureInfo cultura)
    {
        if (!teclaDecimalDelNumpad || cultura is null)
            return null;
        // Only a lone "." or "," is replaced, and other keystrokes pass through unchanged.
        if (tecleado is not ("." or ","))
            return null;

        var separador = cultura.NumberFormat.NumberDecimalSeparator;
        // Null means keep the typed character: either the culture has no separator, or the typed
        // one already matches it.
        return !string.IsNullOrEmpty(separador) && tecleado != separador
            ? separador
            : null;
    }
}
