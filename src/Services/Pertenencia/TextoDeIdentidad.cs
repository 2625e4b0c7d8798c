/*
 * Checks that a string is well-formed UTF-16, rejecting any high surrogate not followed by a low
 * surrogate and any low surrogate standing alone.
 */
namespace Bribenia.Services.Pertenencia;

internal static class TextoDeIdentidad
{
    internal static bool EsUtf16Valido(string value)
    {
        for (int i = 0; i < value.Length; i++)
        {
            if (char.IsHighSurrogate(value[i]))
            {
                if (i + 1 >= value.Length || !char.IsLowSurrogate(value[i + 1]))
                {
                    return false;
                }

                // Skips the low surrogate just paired, so the next pass does not reject it as
                // unpaired.
                i++;
                continue;
            }

            if (char.IsLowSurrogate(value[i]))
            {
                return false;
            }
        }

        return true;
    }
}
