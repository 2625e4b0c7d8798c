namespace Bribenia.Services;

public static partial class PlanningExternalCsvAdapter
{
    /// <summary>Invariant text for a difference, as the import preview writes it.</summary>
    private static string Display<T>(T value) => PlanningImportService.Display(value);
}
