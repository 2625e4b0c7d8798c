using ClosedXML.Excel;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// Hoja oculta "_ItemIds": el Id, el tipo y la categoría de cada partida por su ruta ("c0.s1.i2"), para que dos partidas
/// del mismo código no se confundan al abrir.
/// </summary>
public static class ItemIdSheet
{
    public const string SheetName = "_ItemIds";

    /// <summary>
    /// Las partidas con su ruta: capítulo "c" + índice, subcapítulo ".s" + índice, partida ".i" + índice.
    /// </summary>
    internal static IEnumerable<(string Ruta, BudgetItem Item)> Partidas(IEnumerable<BudgetChapter> chapters)
    {
        IEnumerable<(string, BudgetItem)> Visitar(BudgetChapter ch, string ruta)
        {
            for (int s = 0; s < ch.SubChapters.Count; s++)
                foreach (var x in Visitar(ch.SubChapters[s], ruta + ".s" + s)) yield return x;
            for (int i = 0; i < ch.Items.Count; i++)
                yield return (ruta + ".i" + i, ch.Items[i]);
        }
        int c = 0;
        foreach (var ch in chapters)
            foreach (var x in Visitar(ch, "c" + c++)) yield return x;
    }

    public static void Write(XLWorkbook wb, IEnumerable<BudgetChapter> chapters)
    {
        if (wb.Worksheets.Contains(SheetName)) wb.Worksheets.Delete(SheetName);
        var ws = wb.Worksheets.Add(SheetName);
        ws.Cell(1, 1).Value = "ItemPath"; ws.Cell(1, 2).Value = "ItemId"; ws.Cell(1, 3).Value = "ItemCode";
        ws.Cell(1, 4).Value = "TypeName"; ws.Cell(1, 5).Value = "Category";
        int r = 2;
        foreach (var (ruta, item) in Partidas(chapters))
        {
            ws.Cell(r, 1).Value = ruta;
            ws.Cell(r, 2).Value = item.Id;
            ws.Cell(r, 3).Value = item.Code;
            ws.Cell(r, 4).Value = item.TypeName;
            ws.Cell(r, 5).Value = item.Category;
            r++;
        }
        ws.Hide();
    }

    /// <summary>Devuelve a cada partida su Id, tipo y categoría guardados cuando la ruta y el código coinciden.</summary>
    internal static void Apply(XLWorkbook wb, IEnumerable<BudgetChapter> chapters)
    {
        if (!wb.Worksheets.Contains(SheetName)) return;
        var ws = wb.Worksheet(SheetName);
        var guardados = new Dictionary<string, (string Id, string Code, string Tipo, string Categoria)>(StringComparer.Ordinal);
        int last = ws.LastRowUsed()?.RowNumber() ?? 1;
        for (int r = 2; r <= last; r++)
            guardados[ws.Cell(r, 1).GetString()] = (ws.Cell(r, 2).GetString(), ws.Cell(r, 3).GetString(), ws.Cell(r, 4).GetString(), ws.Cell(r, 5).GetString());
        foreach (var (ruta, item) in Partidas(chapters))
            if (guardados.TryGetValue(ruta, out var g) && g.Code == item.Code)
            {
                if (g.Id.Length > 0) item.Id = g.Id;
                if (g.Tipo.Length > 0) item.TypeName = g.Tipo;
                item.Category = g.Categoria;
            }
    }
}
