using ClosedXML.Excel;

namespace Bribenia.Services;

/// <summary>
/// Hoja oculta "_Materiales": el set de materiales aceptado, una fila por material en su orden,
/// con la foto (el registro que el set guardó de ese material: fotos, alternativas) y si sigue
/// en el set o quedó destildado.
/// </summary>
public static class MaterialSetSheet
{
    public const string SheetName = "_Materiales";

    /// <summary>Un material del set. Foto es el texto guardado de su ficha; null si no hay.</summary>
    public sealed record Entrada(string Clave, string Nombre, int Orden, string? Foto, bool EnElSet);

    /// <summary>
    /// Un material destildado vale conservarse sólo si lleva una foto: sin ella no hay nada
    /// que perder.
    /// </summary>
    public static bool ValeConservarDestildada(Entrada? e) => e != null && !string.IsNullOrWhiteSpace(e.Foto);

    /// <summary>Reescribe la hoja; sin entradas, sólo quita la anterior.</summary>
    public static void Write(XLWorkbook wb, IEnumerable<Entrada> entradas)
    {
        if (wb.Worksheets.Contains(SheetName)) wb.Worksheets.Delete(SheetName);
        var lista = entradas.Where(e => e != null).ToList();
        if (lista.Count == 0) return;
        var ws = wb.Worksheets.Add(SheetName);
        ws.Cell(1, 1).Value = "Clave"; ws.Cell(1, 2).Value = "Nombre"; ws.Cell(1, 3).Value = "Orden";
        ws.Cell(1, 4).Value = "Foto"; ws.Cell(1, 5).Value = "EnElSet";
        int r = 2;
        foreach (var e in lista)
        {
            ws.Cell(r, 1).Value = e.Clave;
            ws.Cell(r, 2).Value = e.Nombre;
            ws.Cell(r, 3).Value = e.Orden;
            ws.Cell(r, 4).Value = e.Foto ?? "";
            ws.Cell(r, 5).Value = e.EnElSet ? "1" : "0";
            r++;
        }
        ws.Hide();
    }

    /// <summary>Las entradas de la hoja, en su orden; vacía si no está.</summary>
    internal static List<Entrada> Read(XLWorkbook wb)
    {
        var result = new List<Entrada>();
        if (!wb.Worksheets.Contains(SheetName)) return result;
        var ws = wb.Worksheet(SheetName);
        int last = ws.LastRowUsed()?.RowNumber() ?? 1;
        for (int r = 2; r <= last; r++)
        {
            var clave = ws.Cell(r, 1).GetString();
            if (string.IsNullOrWhiteSpace(clave)) continue;
            var foto = ws.Cell(r, 4).GetString();
            result.Add(new Entrada(clave, ws.Cell(r, 2).GetString(),
                int.TryParse(ws.Cell(r, 3).GetString(), out var orden) ? orden : result.Count,
                foto.Length > 0 ? foto : null, ws.Cell(r, 5).GetString() == "1"));
        }
        return result.OrderBy(e => e.Orden).ToList();
    }
}
