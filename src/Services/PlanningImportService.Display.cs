using System.Globalization;

namespace Bribenia.Services;

public static partial class PlanningImportService
{
    /// <summary>Invariant text for a difference: dates as yyyy-MM-dd, null as empty.</summary>
    internal static string Display<T>(T value) => value switch
    {
        null => "",
        DateTime date => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        double number => number.ToString("R", CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? ""
    };
}
