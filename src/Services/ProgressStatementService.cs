using System.Text.Json;
using Bribenia.Models;

namespace Bribenia.Services;

public static class ProgressStatementService
{
    /// <summary>
    /// Rechaza un estado de avance incoherente: sin Id, estado o base desconocidos, número o
    /// revisión negativos, emitido sin número o sin fecha de emisión, porcentajes no finitos o
    /// listas con huecos.
    /// </summary>
    public static void Validate(ProgressStatement document)
    {
        if (document == null || string.IsNullOrWhiteSpace(document.Id) ||
            !Enum.IsDefined(document.Status) || !Enum.IsDefined(document.WeightBasis) ||
            document.Number < 0 || document.Revision < 0 ||
            document.Lines == null || document.Curves == null || document.DiaryNotes == null ||
            document.Lines.Any(l => l == null) || document.Curves.Any(c => c == null) || document.DiaryNotes.Any(n => n == null))
            throw Invalid();
        if (document.Status != ProgressStatementStatus.Draft && (document.Number <= 0 || document.IssuedAtUtc == null))
            throw Invalid();
        static bool Finito(double? v) => v is not double d || double.IsFinite(d);
        if (!double.IsFinite(document.ReferenceTotal) ||
            !Finito(document.PreviousPercent) || !Finito(document.CurrentPercent) || !Finito(document.PlannedPercent) ||
            !Finito(document.PeriodPercent) || !Finito(document.DeviationPercent) ||
            document.Lines.Any(l => !double.IsFinite(l.Quantity) || !double.IsFinite(l.Weight) || !double.IsFinite(l.CurrentPercent) ||
                !Finito(l.PreviousPercent) || !Finito(l.PlannedPercent) || !Finito(l.PeriodPercent) || !Finito(l.DeviationPercent)))
            throw Invalid();
    }

    /// <summary>Copia profunda, por su forma serializada.</summary>
    public static ProgressStatement Clone(ProgressStatement document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return JsonSerializer.Deserialize<ProgressStatement>(JsonSerializer.Serialize(document))!;
    }

    private static InvalidDataException Invalid() => new("L_ProgressArchive_Corrupt");
}
