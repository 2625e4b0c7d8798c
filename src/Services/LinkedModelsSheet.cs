using ClosedXML.Excel;

namespace Bribenia.Services;

/// <summary>
/// Hoja oculta "_Models": el registro de modelos vinculados al presupuesto, activos y retirados
/// (lápidas), una fila por modelo.
/// </summary>
public static class LinkedModelsSheet
{
    public const string SheetName = "_Models";

    private static readonly string[] Encabezados =
        { "ModelKey", "ProjectGuid", "Title", "Path", "LegacyOwnerId", "AddedAt", "AddedBy", "LastSeen", "RevitStamp", "RemovedAt" };

    /// <summary>Escribe el registro vivo; los retirados van detrás. Sin ninguno, no hay hoja.</summary>
    public static void Write(XLWorkbook wb, IEnumerable<LinkedModelEntry>? activos, IEnumerable<LinkedModelEntry>? retirados)
    {
        var filas = (activos ?? Enumerable.Empty<LinkedModelEntry>())
            .Concat(retirados ?? Enumerable.Empty<LinkedModelEntry>())
            .Where(e => e != null && !string.IsNullOrWhiteSpace(e.ModelKey))
            .Select(e => (IReadOnlyList<string>)new[]
            {
                e.ModelKey, e.ProjectGuid, e.Title, e.Path, e.LegacyOwnerId, e.AddedAt, e.AddedBy, e.LastSeen, e.RevitStamp, e.RemovedAt
            }).ToList();
        if (filas.Count == 0)
        {
            if (wb.Worksheets.Contains(SheetName)) wb.Worksheets.Delete(SheetName);
            return;
        }
        WriteRaw(wb, new[] { (IReadOnlyList<string>)Encabezados }.Concat(filas).ToList());
    }

    /// <summary>Repone la hoja tal como se leyó: cada fila, encabezado incluido, celda por celda.</summary>
    public static void WriteRaw(XLWorkbook wb, IReadOnlyList<IReadOnlyList<string>> filas)
        => EscribirTal(wb, SheetName, filas);

    internal static void EscribirTal(XLWorkbook wb, string hoja, IReadOnlyList<IReadOnlyList<string>> filas)
    {
        if (wb.Worksheets.Contains(hoja)) wb.Worksheets.Delete(hoja);
        if (filas.Count == 0) return;
        var ws = wb.Worksheets.Add(hoja);
        for (int r = 0; r < filas.Count; r++)
            for (int c = 0; c < (filas[r]?.Count ?? 0); c++)
                ws.Cell(r + 1, c + 1).Value = filas[r][c] ?? "";
        ws.Hide();
    }
}
