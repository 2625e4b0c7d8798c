namespace Bribenia.Services;

public static class CalculatedUnitPolicy
{
    /// <summary>Si la unidad es un porcentaje ("%", "% ", "pct"): el recurso es calculado.</summary>
    public static bool EsPorcentaje(string? unidad)
    {
        var u = (unidad ?? "").Trim();
        return u == "%" || u.Equals("pct", StringComparison.OrdinalIgnoreCase);
    }
}
