using ClosedXML.Excel;

namespace Bribenia.Services;

/// <summary>
/// Hoja oculta "_ItemIdentity": los valores de identidad de un vínculo (ids, UniqueIds,
/// desglose) que no caben en una celda de "_ItemLinks". Cada valor se guarda completo, en trozos
/// numerados, y se reensambla al abrir.
/// </summary>
public static class ItemIdentitySheet
{
    public const string SheetName = "_ItemIdentity";
    private const int LimiteDeCelda = 32760;

    /// <summary>Un valor desbordado: la ruta de la partida, qué es ("eids", "uids", "bkdn") y el texto.</summary>
    public sealed record OverflowValue(string ItemPath, string Kind, string Value);

    /// <summary>Si el texto no entra en una celda.</summary>
    public static bool ExcedeCelda(string? s) => s != null && s.Length > LimiteDeCelda;

    /// <summary>Reescribe la hoja (también vacía, sólo con el encabezado).</summary>
    public static void Write(XLWorkbook wb, IEnumerable<OverflowValue> valores)
    {
        if (wb.Worksheets.Contains(SheetName)) wb.Worksheets.Delete(SheetName);
        var ws = wb.Worksheets.Add(SheetName);
        ws.Cell(1, 1).Value = "ItemPath"; ws.Cell(1, 2).Value = "Kind";
        ws.Cell(1, 3).Value = "Part"; ws.Cell(1, 4).Value = "Chunk";
        int r = 2;
        foreach (var v in valores)
        {
            var texto = v.Value ?? "";
            int parte = 0;
            do
            {
                ws.Cell(r, 1).Value = v.ItemPath;
                ws.Cell(r, 2).Value = v.Kind;
                ws.Cell(r, 3).Value = parte;
                int desde = parte * LimiteDeCelda;
                ws.Cell(r, 4).Value = texto.Length > desde ? texto.Substring(desde, Math.Min(LimiteDeCelda, texto.Length - desde)) : "";
                parte++; r++;
            } while (parte * LimiteDeCelda < texto.Length);
        }
        ws.Hide();
    }

    /// <summary>Los valores reensamblados, por (ruta, tipo).</summary>
    internal static Dictionary<(string Path, string Kind), string> Read(XLWorkbook wb)
    {
        var partes = new Dictionary<(string, string), SortedDictionary<int, string>>();
        if (!wb.Worksheets.Contains(SheetName)) return new();
        var ws = wb.Worksheet(SheetName);
        int last = ws.LastRowUsed()?.RowNumber() ?? 1;
        for (int r = 2; r <= last; r++)
        {
            var key = (ws.Cell(r, 1).GetString(), ws.Cell(r, 2).GetString());
            if (!int.TryParse(ws.Cell(r, 3).GetString(), out var parte)) continue;
            if (!partes.TryGetValue(key, out var lista)) partes[key] = lista = new SortedDictionary<int, string>();
            lista[parte] = ws.Cell(r, 4).GetString();
        }
        return partes.ToDictionary(kv => kv.Key, kv => string.Concat(kv.Value.Values));
    }
}
