using Bribenia.Helpers;

namespace Bribenia.Services;

public static class BudgetExportCurrency
{
    /// <summary>
    /// When conversion is off, this succeeds with an empty currency and a factor of 0. Otherwise
    /// the name is checked before the rate, so a missing name masks a bad rate.
    /// </summary>
    public static bool TryResolve(bool convert, string? name, string? rate,
        out string currency, out double factor, out string errorKey)
    {
        currency = "";
        factor = 0;
        errorKey = "";
        if (!convert) return true;
        if (string.IsNullOrWhiteSpace(name))
        {
            errorKey = "L_ExpUx_CurrencyRequired";
            return false;
        }
        // The rate must parse and be finite and strictly positive.
        if (!PriceInput.TryParse(rate, out var value) || !double.IsFinite(value) || value <= 0)
        {
            errorKey = "L_ExpUx_RateRequired";
            return false;
        }
        currency = name.Trim();
        factor = value;
        return true;
    }
}
