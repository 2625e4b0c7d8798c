using ClosedXML.Excel;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// Hoja oculta "_ItemFormulas": la fórmula de cantidad de cada partida que la tiene, por ruta,
/// también de las partidas sin vínculo (que no pasan por "_ItemLinks").
/// </summary>
public static class ItemFormulaSheet
{
    public const string SheetName = "_ItemFormulas";

    public static void Write(XLWorkbook wb, IEnumerable<BudgetChapter> chapters)
    {
        if (wb.Worksheets.Contains(SheetName)) wb.Worksheets.Delete(SheetName);
        var ws = wb.Worksheets.Add(SheetName);
        ws.Cell(1, 1).Value = "ItemPath"; ws.Cell(1, 2).Value = "ItemCode"; ws.Cell(1, 3).Value = "QuantityFormula";
        int r = 2;
        foreach (var (ruta, item) in ItemIdSheet.Partidas(chapters))
        {
            if (string.IsNullOrWhiteSpace(item.QuantityFormula)) continue;
            ws.Cell(r, 1).Value = ruta;
            ws.Cell(r, 2).Value = item.Code;
            ws.Cell(r, 3).Value = item.QuantityFormula;
            r++;
        }
        ws.Hide();
    }

    /// <summary>Devuelve las fórmulas a las partidas de la misma ruta y código.</summary>
    internal static void Apply(XLWorkbook wb, IEnumerable<BudgetChapter> chapters)
    {
        if (!wb.Worksheets.Contains(SheetName)) return;
        var ws = wb.Worksheet(SheetName);
        var guardadas = new Dictionary<string, (string Code, string Formula)>(StringComparer.Ordinal);
        int last = ws.LastRowUsed()?.RowNumber() ?? 1;
        for (int r = 2; r <= last; r++)
            guardadas[ws.Cell(r, 1).GetString()] = (ws.Cell(r, 2).GetString(), ws.Cell(r, 3).GetString());
        foreach (var (ruta, item) in ItemIdSheet.Partidas(chapters))
            if (guardadas.TryGetValue(ruta, out var g) && g.Code == item.Code && g.Formula.Length > 0)
                item.QuantityFormula = g.Formula;
    }
}
