using ClosedXML.Excel;

namespace Bribenia.Services;

/// <summary>Un vínculo compartido: la partida (por ruta) cuyo vínculo usa un modelo de otro archivo.</summary>
public sealed record LinkCompartido(string ItemPath, string ModelKey, string ScheduleUniqueId);

/// <summary>Hoja oculta "_LinksCompartidos": una fila por vínculo compartido.</summary>
public static class LinksCompartidosSheet
{
    public const string SheetName = "_LinksCompartidos";

    /// <summary>Escribe los vínculos; sin ninguno, sólo quita la hoja anterior.</summary>
    public static void Write(XLWorkbook wb, IEnumerable<LinkCompartido>? links)
    {
        var filas = (links ?? Enumerable.Empty<LinkCompartido>()).Where(l => l != null)
            .Select(l => (IReadOnlyList<string>)new[] { l.ItemPath, l.ModelKey, l.ScheduleUniqueId }).ToList();
        if (filas.Count == 0)
        {
            if (wb.Worksheets.Contains(SheetName)) wb.Worksheets.Delete(SheetName);
            return;
        }
        filas.Insert(0, new[] { "ItemPath", "ModelKey", "ScheduleUniqueId" });
        WriteRaw(wb, filas);
    }

    /// <summary>Repone la hoja tal como se leyó.</summary>
    public static void WriteRaw(XLWorkbook wb, IReadOnlyList<IReadOnlyList<string>> filas)
        => LinkedModelsSheet.EscribirTal(wb, SheetName, filas);
}
