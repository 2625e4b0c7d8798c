/*
 * Reads and writes budget workbooks through in-memory streams, turns cell text into numbers,
 * styles the rows of the budget sheet, keeps metadata in the hidden "_BudgetMeta" sheet, and
 * rebuilds the chapter tree from a budget sheet. OpenFromFile runs a fixed sequence: it checks
 * compatibility, reads the visible budget sheet into chapters, reads metadata and cover images,
 * then applies each hidden sheet to the same chapter objects. The hidden-sheet readers share one
 * item lookup that matches a stored route, and falls back to an item code only when the route is
 * empty. Root flags are normalized last, after every sheet has changed the tree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using ClosedXML.Excel;
using Bribenia.Helpers;
using Bribenia.Models;

namespace Bribenia.Services
{
    public partial class ExportService
    {
        // ════════════════════════════════════════════════════════
        // LIBROS POR STREAM: ClosedXML rechaza la extensión ".qtk" por ruta.
        // ════════════════════════════════════════════════════════

        /// <summary>Abre un libro leyendo antes todos sus bytes, así sirve cualquier extensión.</summary>
        internal static XLWorkbook OpenWorkbook(string filePath)
        {
            // The whole file is copied into memory first. FileShare.ReadWrite lets the file open
            // even while another process holds it open for writing, and the handle is closed
            // before ClosedXML sees any byte.
            byte[] bytes;
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The buffer is sized from the length at open time. ReadExactly throws if the
                // stream ends before the buffer is full, for example when the file shrinks during
                // the read.
                bytes = new byte[fs.Length];
                fs.ReadExactly(bytes);
            }
            // Loading from a stream means ClosedXML never checks the file extension, so ".qtk"
            // files open like ".xlsx".
            return new XLWorkbook(new MemoryStream(bytes));
        }

        /// <summary>Guarda un libro por stream en la ruta dada (se crea o se reemplaza).</summary>
        internal static void SaveWorkbook(XLWorkbook wb, string filePath)
        {
            // FileMode.Create truncates an existing file or creates a new one. FileShare.None
            // keeps other processes from opening the file while it is being written.
            using var fs = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
            // Saving to a stream writes the workbook format no matter which extension the path
            // has, which is how ".qtk" files are produced.
            wb.SaveAs(fs);
        }

        // ════════════════════════════════════════════════════════
        // CELDAS Y FILAS
        // ════════════════════════════════════════════════════════

        /// <summary>
        /// El número de una celda: numérica tal cual; texto con coma o punto decimal ("12,5" y
        /// "12.5" dan 12.5; "1.234.567,5" da 1234567.5); vacía o ilegible, 0.
        /// </summary>
        internal static double GetCellDouble(IXLCell cell)
        {
            // Any exception while reading the cell gives 0, so callers never need their own guard.
            try
            {
                var v = cell.Value;
                // The value kind is checked in a fixed order: a number as is, a boolean as 1 or 0,
                // and a date as its OLE Automation serial (days counted from the OLE base date).
                if (v.IsNumber) return v.GetNumber();
                if (v.IsBoolean) return v.GetBoolean() ? 1 : 0;
                if (v.IsDateTime) return v.GetDateTime().ToOADate();
                // Everything else, text included, goes through TryParseNumero. Text that fails to
                // parse gives 0, so "abc" and an empty cell give the same result.
                return TryParseNumero(cell.GetString(), out var d) ? d : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Lee un número escrito a mano: el último separador (coma o punto) es el decimal cuando
        /// aparece una sola vez o cuando hay de los dos; uno repetido es de miles.
        /// </summary>
        internal static bool TryParseNumero(string? texto, out double valor)
        {
            // valor stays 0 on every failed path, including empty input.
            valor = 0;
            // Ordinary spaces and non-breaking spaces are removed as digit-group separators, so "1
            // 234,5" becomes "1234,5" and then 1234.5.
            var s = (texto ?? "").Trim().Replace(" ", "").Replace("\u00A0", "");
            if (s.Length == 0) return false;
            // The rule depends only on how many commas and dots there are. Examples: "1,5" gives
            // 1.5; "1,234,567" gives 1234567; "1.234.567" gives 1234567; a single dot is kept as
            // the decimal point, so "1.234" gives 1.234, and a single comma does the same, so
            // "1,234" also gives 1.234.
            int comas = s.Count(c => c == ','), puntos = s.Count(c => c == '.');
            if (comas > 0 && puntos > 0)
            {
                // With both separators present, the one that appears last is the decimal.
                // "1.234.567,5": the last comma comes after the last dot, so the dots are removed
                // and the comma becomes a dot, giving 1234567.5. "1,234.5": the commas are
                // removed, giving 1234.5.
                char dec = s.LastIndexOf(',') > s.LastIndexOf('.') ? ',' : '.';
                s = s.Replace(dec == ',' ? "." : ",", "").Replace(',', '.');
            }
            else if (comas == 1) s = s.Replace(',', '.');
            else if (comas > 1) s = s.Replace(",", "");
            else if (puntos > 1) s = s.Replace(".", "");
            // By now only dots can remain, and at most one of them. Invariant culture reads the
            // dot as the decimal point. NumberStyles.Float also accepts a sign and an exponent, so
            // "1E+3" gives 1000.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out valor);
        }

        /// <summary>Fila de capítulo: negrita con fondo; más claro para subcapítulos.</summary>
        internal static void StyleChapterRow(IXLWorksheet ws, int row, string? nivel = null)
        {
            // Columns A to G are the seven columns that WriteRow fills.
            var range = ws.Range(row, 1, row, 7);
            range.Style.Font.Bold = true;
            // Only a level text containing "Subcap", in any case, gets the lighter fill. Null or
            // any other text gets the darker chapter fill.
            bool sub = nivel != null && nivel.Contains("Subcap", StringComparison.OrdinalIgnoreCase);
            range.Style.Fill.BackgroundColor = XLColor.FromHtml(sub ? "#EEF2F7" : "#DCE6F1");
            range.Style.Border.TopBorder = XLBorderStyleValues.Thin;
        }

        /// <summary>Fila de recurso: cursiva, gris y más pequeña.</summary>
        internal static void StyleResourceRow(IXLWorksheet ws, int row)
        {
            // Covers the same A to G span as the chapter style, so a resource row is styled across
            // all of its data.
            var range = ws.Range(row, 1, row, 7);
            range.Style.Font.Italic = true;
            range.Style.Font.FontSize = 9;
            range.Style.Font.FontColor = XLColor.FromHtml("#666666");
        }

        /// <summary>Fila de subtotal: borde superior y fondo suave.</summary>
        internal static void StyleSubtotalRow(IXLWorksheet ws, int row)
        {
            // Only D to G are styled, meaning the name, quantity, price and total cells. The code,
            // nature and unit cells stay plain.
            var range = ws.Range(row, 4, row, 7);
            range.Style.Border.TopBorder = XLBorderStyleValues.Thin;
            range.Style.Fill.BackgroundColor = XLColor.FromHtml("#F5F5F5");
        }

        /// <summary>Una fila de la hoja: código, naturaleza, unidad, resumen, cantidad, precio y G = E × F.</summary>
        internal static void WriteRow(IXLWorksheet ws, int r, string code, string nat, string unit, string name, double qty, double price)
        {
            // Column order A to G must match the header names that ReadBudgetSheet looks for, or a
            // re-import will miss columns.
            ws.Cell(r, 1).Value = code;
            ws.Cell(r, 2).Value = nat;
            ws.Cell(r, 3).Value = unit;
            ws.Cell(r, 4).Value = name;
            ws.Cell(r, 5).Value = qty;
            ws.Cell(r, 6).Value = price;
            // The total is stored as a live formula, not a computed number, so Excel recalculates
            // it whenever quantity or price is edited. Row 12, for example, gets "E12*F12".
            ws.Cell(r, 7).FormulaA1 = $"E{r}*F{r}";
            ws.Cell(r, 5).Style.NumberFormat.Format = "#,##0.00";
            ws.Cell(r, 6).Style.NumberFormat.Format = "#,##0.00";
            ws.Cell(r, 7).Style.NumberFormat.Format = "#,##0.00";
        }

        /// <summary>
        /// El precio unitario de una partida como fórmula: la suma de los totales de sus recursos,
        /// que se escriben justo debajo. Sin recursos, "" (la celda conserva el valor escrito).
        /// </summary>
        private static string ItemPuFormula(IXLWorksheet ws, BudgetItem item, int row)
            => item.Resources.Count == 0 ? "" : $"SUM(G{row + 1}:G{row + item.Resources.Count})";

        /// <summary>Suma los totales por tipo de recurso de un capítulo (con sus subcapítulos).</summary>
        private static void AccumStats(BudgetChapter ch, ref double material, ref double labor,
            ref double equipment, ref double subcontract, ref double direct)
        {
            // Adds this chapter's own subtotal properties to the caller's running totals. It does
            // not walk SubChapters, so whether nested chapters count depends on what those
            // subtotals already include.
            material += ch.MaterialSubtotal;
            labor += ch.LaborSubtotal;
            equipment += ch.EquipmentSubtotal;
            subcontract += ch.SubcontractSubtotal;
            direct += ch.Subtotal;
        }

        /// <summary>Las claves de material en el orden en que aparecen, sin repetir.</summary>
        private static IEnumerable<string> ClavesEnOrdenDeAparicion(IEnumerable<BudgetChapter> chapters)
            => CollectCompositeKeysForExport(chapters).Distinct(StringComparer.Ordinal);

        /// <summary>El nombre del primer recurso con esa clave, o la clave misma.</summary>
        private static string NombreDelMaterial(IEnumerable<BudgetChapter> chapters, string clave)
            => chapters.SelectMany(c => c.GetAllItems()).SelectMany(i => i.Resources)
                   .FirstOrDefault(r => !r.IsCalculated && MaterialSetTilde.Clave(r.Name) == clave)?.Name ?? clave;

        // ════════════════════════════════════════════════════════
        // METADATOS (_BudgetMeta): clave en A, valor en B. B1 = ProjectGuid y B2 = ProjectName,
        // que la búsqueda del presupuesto enlazado lee por posición.
        // ════════════════════════════════════════════════════════

        private static IEnumerable<System.Reflection.PropertyInfo> PropiedadesDeMeta()
        {
            // Reflection keeps the public properties that can be read and written and whose type
            // is string, double or bool. BudgetMetaSheetFound and BribeniaExportMarkText are left
            // out because ReadMetadataSheet fills them from other sources. Properties of any other
            // type never reach the sheet.
            var todas = typeof(BudgetFileMetadata).GetProperties()
                .Where(p => p.CanRead && p.CanWrite
                    && (p.PropertyType == typeof(string) || p.PropertyType == typeof(double) || p.PropertyType == typeof(bool))
                    && p.Name is not (nameof(BudgetFileMetadata.BudgetMetaSheetFound) or nameof(BudgetFileMetadata.BribeniaExportMarkText)))
                .ToList();
            // ProjectGuid is forced into row 1 and ProjectName into row 2 for the readers that
            // look them up by position. The rest follow in whatever order GetProperties returns,
            // which is harmless because ReadMetadataSheet matches them by name.
            return todas.Where(p => p.Name == nameof(BudgetFileMetadata.ProjectGuid))
                .Concat(todas.Where(p => p.Name == nameof(BudgetFileMetadata.ProjectName)))
                .Concat(todas.Where(p => p.Name is not (nameof(BudgetFileMetadata.ProjectGuid) or nameof(BudgetFileMetadata.ProjectName))));
        }

        /// <summary>
        /// Writes one row per property, with the name in A and the value as text in B. The old
        /// sheet is deleted first, so rows from earlier saves never survive. The new sheet is added
        /// at the end of the workbook and then hidden.
        /// </summary>
        private static void WriteMetadataSheet(XLWorkbook wb, BudgetFileMetadata meta)
        {
            if (wb.Worksheets.Contains("_BudgetMeta")) wb.Worksheets.Delete("_BudgetMeta");
            var ws = wb.Worksheets.Add("_BudgetMeta");
            int r = 1;
            foreach (var p in PropiedadesDeMeta())
            {
                // The "R" round-trip format writes a double with enough digits to read back the
                // same value, using a dot and no group separators, for example "1234567.5".
                // TryParseNumero reads that back unchanged. A null string is written as "".
                object? v = p.GetValue(meta);
                ws.Cell(r, 1).Value = p.Name;
                // Todo va como texto en cultura invariante, así el número no depende del formato regional.
                ws.Cell(r, 2).Value = v switch
                {
                    double d => d.ToString("R", CultureInfo.InvariantCulture),
                    bool b => b ? "True" : "False",
                    _ => v as string ?? ""
                };
                r++;
            }
            // Hidden, not very hidden, so a user can still unhide it in Excel.
            ws.Hide();
        }

        /// <summary>
        /// Starts from a new BudgetFileMetadata, so any key that is missing or cannot be parsed
        /// keeps its default value.
        /// </summary>
        private static BudgetFileMetadata ReadMetadataSheet(XLWorkbook wb)
        {
            var meta = new BudgetFileMetadata();
            // The export mark is read from "_BribeniaExport" even when "_BudgetMeta" is absent. In
            // that case the method returns early without setting BudgetMetaSheetFound.
            if (wb.Worksheets.Contains("_BribeniaExport"))
                meta.BribeniaExportMarkText = wb.Worksheet("_BribeniaExport").Cell(1, 1).GetString();
            if (!wb.Worksheets.Contains("_BudgetMeta")) return meta;
            var ws = wb.Worksheet("_BudgetMeta");
            // Key lookup ignores case. If two rows have the same key, the later row wins.
            var valores = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // If the sheet has no used row, last is 0 and the loop does not run.
            int last = ws.LastRowUsed()?.RowNumber() ?? 0;
            for (int r = 1; r <= last; r++)
                valores[ws.Cell(r, 1).GetString().Trim()] = ws.Cell(r, 2).GetString();
            foreach (var p in PropiedadesDeMeta())
            {
                if (!valores.TryGetValue(p.Name, out var s)) continue;
                // A string is taken exactly as written. A bool goes through ParseBool, with the
                // property's current default as the fallback. A number that TryParseNumero rejects
                // leaves the default in place.
                if (p.PropertyType == typeof(string)) p.SetValue(meta, s);
                else if (p.PropertyType == typeof(bool)) p.SetValue(meta, ParseBool(s, (bool)p.GetValue(meta)!));
                else if (TryParseNumero(s, out var d)) p.SetValue(meta, d);
            }
            // Set only once the sheet has actually been read, so callers can tell a file with
            // metadata from one without it.
            meta.BudgetMetaSheetFound = true;
            return meta;
        }

        // ════════════════════════════════════════════════════════
        // LECTURA DE LA HOJA DE PRESUPUESTO
        // ════════════════════════════════════════════════════════

        /// <summary>
        /// Importa los capítulos, partidas y recursos de un libro de presupuesto: la hoja
        /// "Presupuesto" que escribe ExportToExcel o una plantilla con cabeceras Código / Nat / Ud /
        /// Resumen / Cantidad (CanPres) / Precio Unitario (PrPres).
        /// </summary>
        public List<BudgetChapter> ImportFromExcel(string filePath)
        {
            // The workbook is disposed when the method returns. The file itself was already closed
            // inside OpenWorkbook.
            using var wb = OpenWorkbook(filePath);
            var chapters = ReadBudgetSheet(wb);
            // After this call, top-level chapters are roots and every nested chapter is not,
            // whatever ReadBudgetSheet left in those flags.
            ChapterTreeNormalizer.NormalizeIsRoot(chapters);
            Logger.Log($"[ImportFromExcel] {chapters.Count} capítulos, {chapters.Sum(c => c.GetAllItems().Count())} partidas: {filePath}");
            return chapters;
        }

        /// <summary>
        /// Walks the rows under the header row and builds chapters, subchapters, items and their
        /// resources. Nesting comes from parent-row ranges when BudgetExcelHierarchy supplies them,
        /// and otherwise from code prefixes.
        /// </summary>
        private static List<BudgetChapter> ReadBudgetSheet(XLWorkbook wb)
        {
            var chapters = new List<BudgetChapter>();
            // A sheet named "Presupuesto" is preferred. Otherwise the first visible sheet that is
            // not the cover is used. A workbook with neither gives an empty list.
            var ws = wb.Worksheets.Contains("Presupuesto") ? wb.Worksheet("Presupuesto")
                : wb.Worksheets.FirstOrDefault(s => s.Visibility == XLWorksheetVisibility.Visible && s.Name != CoverPageService.SheetName);
            if (ws == null) return chapters;

            int headerRow = -1, colCode = -1, colNat = -1, colUd = -1, colResumen = -1, colQty = -1, colPrice = -1, colTotal = -1;
            // The header row is the first row in rows 1 to 21 that has a cell reading "Nat" in
            // columns 1 to 10. The break only leaves the column loop, and the headerRow check then
            // stops the row loop.
            for (int r = 1; r <= 21 && headerRow < 0; r++)
                for (int c = 1; c <= 10; c++)
                    if (ws.Cell(r, c).GetString().Trim().Equals("Nat", StringComparison.OrdinalIgnoreCase)) { headerRow = r; break; }
            // A sheet without that header is not treated as a budget, and the result is empty.
            if (headerRow < 0) return chapters;
            // Each header cell is matched by name. A duplicate header overwrites the earlier
            // column, and a column that is never found stays -1.
            int lastCol = ws.Row(headerRow).LastCellUsed()?.Address.ColumnNumber ?? 0;
            for (int c = 1; c <= lastCol; c++)
            {
                string h = ws.Cell(headerRow, c).GetString().Trim();
                if (h.Equals("Nat", StringComparison.OrdinalIgnoreCase)) colNat = c;
                else if (h.StartsWith("Código", StringComparison.OrdinalIgnoreCase) || h.Equals("Codigo", StringComparison.OrdinalIgnoreCase)) colCode = c;
                else if (h.Equals("Ud", StringComparison.OrdinalIgnoreCase)) colUd = c;
                else if (h.Equals("Resumen", StringComparison.OrdinalIgnoreCase)) colResumen = c;
                else if (h.Equals("Cantidad", StringComparison.OrdinalIgnoreCase) || h.Equals("CanPres", StringComparison.OrdinalIgnoreCase)) colQty = c;
                else if (h.StartsWith("Precio Unitario", StringComparison.OrdinalIgnoreCase) || h.Equals("PrPres", StringComparison.OrdinalIgnoreCase)) colPrice = c;
                else if (h.StartsWith("Total", StringComparison.OrdinalIgnoreCase) || h.Equals("ImpPres", StringComparison.OrdinalIgnoreCase)) colTotal = c;
            }
            // A column index of -1 makes these helpers return "" or 0, so a missing column just
            // leaves its field empty.
            string Texto(int r, int c) => c > 0 ? ws.Cell(r, c).GetString().Trim() : "";
            double Numero(int r, int c) => c > 0 ? GetCellDouble(ws.Cell(r, c)) : 0;

            int lastRow = ws.LastRowUsed()?.RowNumber() ?? headerRow;
            // Si el libro marca sus partidas con "Partida", una fila sin naturaleza no es partida
            // (son subtotales); si no, como en la hoja de ExportToExcel, la partida va sin naturaleza.
            bool partidasMarcadas = Enumerable.Range(headerRow + 1, Math.Max(0, lastRow - headerRow))
                .Any(r => Texto(r, colNat).Contains("Partida", StringComparison.OrdinalIgnoreCase));
            // Libros cuyos capítulos apuntan a su fila de subtotal: la jerarquía sale de esos rangos.
            var padres = colNat > 0
                ? BudgetExcelHierarchy.ReadParents(ws, headerRow, colNat, colPrice, colTotal, wb.Worksheets.Contains("_BudgetMeta"))
                : null;
            // Maps the sheet row of each chapter to the chapter itself, so a parent row taken from
            // the hierarchy ranges can be resolved to an object.
            var porFila = new Dictionary<int, BudgetChapter>();
            // A stack of open chapters, used only when there are no hierarchy ranges, to nest
            // subchapters by code prefix.
            var abiertos = new List<BudgetChapter>();
            BudgetChapter? actual = null;
            // The item that is collecting resource rows. It is reset at each chapter, so resource
            // rows that come before any item in a chapter are dropped.
            BudgetItem? partida = null;
            // Becomes true at the first chapter or item, so blank rows above the tree are skipped
            // while the first blank row after it ends the read.
            bool empezado = false;

            for (int r = headerRow + 1; r <= lastRow; r++)
            {
                string nat = Texto(r, colNat);
                string code = Texto(r, colCode), resumen = Texto(r, colResumen), unit = Texto(r, colUd);
                // La primera fila vacía tras el árbol cierra la lectura: debajo van los totales.
                if (nat.Length == 0 && code.Length == 0 && resumen.Length == 0 && ws.Row(r).IsEmpty())
                {
                    // A row counts as blank only if nature, code and summary are empty and the
                    // whole row is empty.
                    if (empezado) break;
                    continue;
                }
                // Project-level rows are skipped entirely. They are neither chapters nor items.
                if (nat.Contains("Proyecto", StringComparison.OrdinalIgnoreCase)) continue;

                if (BudgetExcelHierarchy.IsChapter(nat))
                {
                    empezado = true;
                    // Only the code-prefix path uses this flag. In hierarchy mode, nesting comes
                    // from the row ranges alone.
                    bool esSub = nat.Contains("Subcap", StringComparison.OrdinalIgnoreCase);
                    var (codigo, nombre) = CodigoYNombreDelCapitulo(code, resumen);
                    var ch = new BudgetChapter { Code = codigo, Name = nombre };
                    BudgetChapter? padre = null;
                    if (padres != null)
                    {
                        // The parent is the chapter at the row that the ranges name. If that row
                        // holds no chapter read so far, padre stays null and the chapter becomes
                        // top-level.
                        if (padres.TryGetValue(r, out var pr) && pr.HasValue) porFila.TryGetValue(pr.Value, out padre);
                    }
                    else if (esSub)
                    {
                        // El código jerárquico del hijo empieza por el del padre: se cierran los
                        // capítulos abiertos hasta dar con él.
                        while (abiertos.Count > 0 && !EsPrefijo(abiertos[^1].CodigoPresupuesto, code)) abiertos.RemoveAt(abiertos.Count - 1);
                        // If no open chapter's code is a prefix of this one, the stack empties and
                        // the subchapter is added at the top level.
                        padre = abiertos.Count > 0 ? abiertos[^1] : null;
                    }
                    // A new top-level chapter clears the stack, so later subchapters cannot attach
                    // to chapters of an earlier branch.
                    if (padre != null) padre.SubChapters.Add(ch);
                    else { chapters.Add(ch); abiertos.Clear(); }
                    if (padres == null) abiertos.Add(ch);
                    porFila[r] = ch;
                    actual = ch;
                    partida = null;
                    continue;
                }

                // Resource rows are recognized by words in the nature text. See TipoDeRecurso for
                // the order in which they are checked.
                var tipo = TipoDeRecurso(nat);
                if (tipo.HasValue)
                {
                    // A resource with no item above it in the current chapter is ignored.
                    if (partida == null) continue;
                    var res = new BudgetResource
                    {
                        Name = NombreSinClase(resumen, tipo.Value),
                        Unit = unit,
                        ResourceType = tipo.Value,
                        Quantity = Numero(r, colQty),
                        UnitPrice = Numero(r, colPrice),
                        IsCalculated = CalculatedUnitPolicy.EsPorcentaje(unit),
                    };
                    // A percentage resource of type Labor is calculated on labor. Every other type
                    // is calculated on material.
                    if (res.IsCalculated) res.CalculationBase = tipo == ResourceType.Labor ? "Labor" : "Material";
                    partida.Resources.Add(res);
                    continue;
                }

                // An item row either says "Partida" in its nature, or has an empty nature when no
                // row in the sheet uses "Partida". Any other nature text, such as subtotal rows,
                // is skipped.
                bool esPartida = nat.Contains("Partida", StringComparison.OrdinalIgnoreCase) || (!partidasMarcadas && nat.Length == 0);
                if (!esPartida) continue;
                empezado = true;
                var destino = actual;
                // In hierarchy mode the parent row decides where the item goes. When that row
                // holds no chapter, TryGetValue sets destino to null.
                if (padres != null && padres.TryGetValue(r, out var pp) && pp.HasValue) porFila.TryGetValue(pp.Value, out destino);
                if (destino == null)
                {
                    // An item with no chapter goes into a new chapter with code "01" named
                    // "General". That chapter becomes the current chapter, so the items that
                    // follow join it.
                    destino = new BudgetChapter { Code = "01", Name = "General" };
                    chapters.Add(destino);
                    actual = destino;
                }
                // CustomName is null when the summary is empty. TypeName keeps the summary in
                // every case.
                partida = new BudgetItem
                {
                    Code = code,
                    CustomName = resumen.Length > 0 ? resumen : null,
                    TypeName = resumen,
                    Unit = unit,
                    Quantity = Numero(r, colQty),
                };
                var precio = colPrice > 0 ? ws.Cell(r, colPrice) : null;
                // A price cell holding a formula, such as the resource SUM that ItemPuFormula
                // produces, is not read. UnitCost is then left as the new item has it, and only a
                // typed value is imported.
                if (precio != null && !precio.HasFormula) partida.UnitCost = GetCellDouble(precio);
                destino.Items.Add(partida);
            }
            return chapters;
        }

        /// <summary>
        /// An empty parent code is a prefix of any code. Otherwise the child must start with the
        /// parent code followed by a dot: "01" matches "01.03", "01.02" does not match "01.03", and
        /// "1" does not match "10.1".
        /// </summary>
        private static bool EsPrefijo(string padre, string hijo)
            => padre.Length == 0 || hijo.StartsWith(padre + ".", StringComparison.Ordinal);

        /// <summary>
        /// La hoja escribe el código jerárquico en A y "código nombre" en el resumen: el código del
        /// capítulo es el que encabeza el resumen (el jerárquico completo o su último tramo).
        /// </summary>
        private static (string Codigo, string Nombre) CodigoYNombreDelCapitulo(string codigoHoja, string resumen)
        {
            // Without a sheet code, the whole summary becomes the name and the code is empty.
            if (codigoHoja.Length == 0) return ("", resumen);
            // The full code leads the summary: sheet code "01.02" with summary "01.02 Muros" gives
            // ("01.02", "Muros").
            if (resumen.StartsWith(codigoHoja + " ", StringComparison.Ordinal))
                return (codigoHoja, resumen.Substring(codigoHoja.Length + 1));
            // Otherwise the last segment after the final dot is tried: "01.02" with summary "02
            // Muros" gives ("02", "Muros").
            int punto = codigoHoja.LastIndexOf('.');
            string tramo = punto >= 0 ? codigoHoja.Substring(punto + 1) : codigoHoja;
            if (tramo.Length > 0 && resumen.StartsWith(tramo + " ", StringComparison.Ordinal))
                return (tramo, resumen.Substring(tramo.Length + 1));
            // If neither code leads the summary, the sheet code is kept and the summary is used
            // unchanged as the name.
            return (codigoHoja, resumen);
        }

        private static ResourceType? TipoDeRecurso(string nat)
        {
            // The checks run in this order and the first one that matches wins, so a nature text
            // that contains more than one keyword is classed by the earliest keyword.
            if (nat.Contains("Material", StringComparison.OrdinalIgnoreCase)) return ResourceType.Material;
            if (nat.Contains("Mano de obra", StringComparison.OrdinalIgnoreCase)) return ResourceType.Labor;
            if (nat.Contains("Equipo", StringComparison.OrdinalIgnoreCase)) return ResourceType.Equipment;
            if (nat.Contains("Subcontrato", StringComparison.OrdinalIgnoreCase)) return ResourceType.Subcontract;
            return null;
        }

        /// <summary>El nombre del recurso sin el sufijo de clase que le pone la hoja.</summary>
        private static string NombreSinClase(string nombre, ResourceType tipo)
        {
            // The suffix is whatever NameWithClassSuffix gives for a blank resource of this type.
            // Exactly that ending is removed, and an empty suffix leaves the name untouched.
            var sufijo = new BudgetResource { Name = "", ResourceType = tipo }.NameWithClassSuffix;
            return sufijo.Length > 0 && nombre.EndsWith(sufijo, StringComparison.Ordinal)
                ? nombre.Substring(0, nombre.Length - sufijo.Length) : nombre;
        }

        // ════════════════════════════════════════════════════════
        // APERTURA DEL PRESUPUESTO EDITABLE (.qtk)
        // ════════════════════════════════════════════════════════

        /// <summary>Las entradas de "_Materiales" de un archivo; vacía si no hay archivo, hoja o no se puede leer.</summary>
        public List<MaterialSetSheet.Entrada> ReadMateriales(string filePath)
        {
            try
            {
                // A blank path or a missing file returns an empty list without logging. Any other
                // failure is logged as a warning and also returns an empty list.
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return new();
                using var wb = OpenWorkbook(filePath);
                return MaterialSetSheet.Read(wb);
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"[Materiales] No se pudo leer '{filePath}': {ex.Message}");
                return new();
            }
        }

        /// <summary>Los metadatos (_BudgetMeta) de un archivo, leídos como al abrirlo; null si no se puede leer.</summary>
        public static BudgetFileMetadata? ReadMetadata(string filePath)
        {
            try
            {
                // Reads only the metadata sheet, and does not run the compatibility check that
                // OpenFromFile performs.
                using var wb = OpenWorkbook(filePath);
                return ReadMetadataSheet(wb);
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"[Metadatos] No se pudo leer '{filePath}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Abre lo que escribe SaveToFile: el árbol con sus partidas y recursos, y lo que guardan las
        /// hojas ocultas (metadatos, vínculos, avance, códigos, notas, identidades, cuentas,
        /// planificación y calendario).
        /// </summary>
        public (List<BudgetChapter> Chapters, BudgetFileMetadata Meta, List<AccountingAccount> Accounts,
            List<PlanningEntry> Planning, WorkCalendar? Calendar, bool Show5D) OpenFromFile(string filePath)
        {
            // Un libro con datos internos que esta versión no conoce no se abre: el próximo guardado los borraría.
            WorkbookCompatibilityGuard.AssertSupported(filePath);
            // Reached only if the compatibility check did not throw.
            using var wb = OpenWorkbook(filePath);
            // The budget sheet is read first, because every hidden sheet below attaches data to
            // these chapter objects.
            var chapters = ReadBudgetSheet(wb);
            var meta = ReadMetadataSheet(wb);
            (meta.Cover3DImageBytes, meta.CoverLogoOverrideBytes) = CoverPageService.ReadCoverAssetsSheet(wb);

            // Routes are taken from the tree as read from the visible sheet, before any hidden
            // sheet changes it. ToDictionary throws if two items share a route.
            var partidas = ItemIdSheet.Partidas(chapters).ToDictionary(p => p.Ruta, p => p.Item, StringComparer.Ordinal);
            // A route match wins. If the stored route is empty, the first item with the same code
            // is used instead: route "" with code "01.001" gives the first item coded "01.001". A
            // route that does not match gives null, and the row is skipped.
            BudgetItem? Partida(string ruta, string code)
                => partidas.TryGetValue(ruta, out var it) ? it
                   : ruta.Length == 0 ? partidas.Values.FirstOrDefault(i => i.Code == code) : null;

            // These run in a fixed sequence, and every reader resolves items through the same
            // route dictionary built above.
            ItemIdSheet.Apply(wb, chapters);
            ItemFormulaSheet.Apply(wb, chapters);
            LeerVinculos(wb, Partida);
            LeerAvance(wb, Partida);
            ElementProgressHistorySheet.Restore(wb, chapters);
            LeerCodigosDeRecursos(wb, Partida);
            LeerNotas(wb, chapters, Partida);
            // Keys ticked as in the set are applied across all chapters. Each key is applied once,
            // even if several rows list it.
            var tildadas = MaterialSetSheet.Read(wb).Where(e => e.EnElSet).Select(e => e.Clave).ToHashSet(StringComparer.Ordinal);
            foreach (var clave in tildadas) MaterialSetTilde.Aplicar(chapters, clave, true);
            meta.ChapterIds = ChapterIdSheet.Apply(chapters, ChapterIdSheet.Read(wb));
            // Runs last, after every sheet that can change the tree.
            ChapterTreeNormalizer.NormalizeIsRoot(chapters);

            var accounts = new List<AccountingAccount>();
            if (wb.Worksheets.Contains("_Accounts"))
            {
                var ws = wb.Worksheet("_Accounts");
                // Rows start at 2 because row 1 is a header. Rows with an empty column A are
                // skipped, and the cost goes through GetCellDouble, so unreadable text becomes 0.
                for (int r = 2; r <= (ws.LastRowUsed()?.RowNumber() ?? 1); r++)
                {
                    if (ws.Cell(r, 1).IsEmpty()) continue;
                    accounts.Add(new AccountingAccount { Code = ws.Cell(r, 1).GetString(), Name = ws.Cell(r, 2).GetString(), Cost = GetCellDouble(ws.Cell(r, 3)) });
                }
            }
            // Classification and constraints are applied to the entries just parsed. Without a
            // "_Planning" sheet they get an empty list.
            var planning = wb.Worksheets.Contains("_Planning") ? ParsePlanningSheet(wb.Worksheet("_Planning")) : new List<PlanningEntry>();
            PlanningClassificationSheet.Apply(wb, planning);
            PlanningConstraintSheet.Apply(wb, planning);

            // Without a "_WorkCalendar" sheet, the calendar stays null and Show5D stays false.
            WorkCalendar? calendar = null;
            bool show5D = false;
            if (wb.Worksheets.Contains("_WorkCalendar"))
            {
                var ws = wb.Worksheet("_WorkCalendar");
                // Keys are matched ignoring case. A repeated key keeps the later row's cell.
                var kv = new Dictionary<string, IXLCell>(StringComparer.OrdinalIgnoreCase);
                for (int r = 1; r <= (ws.LastRowUsed()?.RowNumber() ?? 0); r++) kv[ws.Cell(r, 1).GetString()] = ws.Cell(r, 2);
                calendar = new WorkCalendar();
                // The hours are truncated to an int, so 7.5 becomes 7. A missing key keeps the
                // WorkCalendar default.
                if (kv.TryGetValue("HoursPerDay", out var h)) calendar.HoursPerDay = (int)GetCellDouble(h);
                if (kv.TryGetValue("ProjectStart", out var ps) && DateTime.TryParseExact(ps.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start))
                    calendar.ProjectStart = start;
                // Días hábiles "1,2,3,4,5" (domingo = 0) y festivos "yyyy-MM-dd;…".
                if (kv.TryGetValue("WorkDays", out var wd))
                    calendar.WorkDays = wd.GetString().Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => int.TryParse(x.Trim(), out var n) && n is >= 0 and <= 6 ? (DayOfWeek?)n : null)
                        .Where(d => d.HasValue).Select(d => d!.Value).ToHashSet();
                // Dates are split on semicolons. Entries that are not exactly yyyy-MM-dd are
                // dropped without error.
                if (kv.TryGetValue("CustomHolidays", out var ho))
                    calendar.CustomHolidays = ho.GetString().Split(';', StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => DateTime.TryParseExact(x.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? (DateTime?)d : null)
                        .Where(d => d.HasValue).Select(d => d!.Value).ToList();
                // Only the exact text "1" turns it on.
                show5D = kv.TryGetValue("Show5D", out var s5) && s5.GetString() == "1";
            }
            // The item count is the number of routes, which is every item in the tree as read from
            // the visible sheet.
            Logger.Log($"[OpenFromFile] {chapters.Count} capítulos, {partidas.Count} partidas: {filePath}");
            return (chapters, meta, accounts, planning, calendar, show5D);
        }

        /// <summary>
        /// Restores an item's link to its source schedule and model elements from "_ItemLinks", one
        /// row per item, with the route in column 21 and the code in column 1. Rows whose item
        /// cannot be found are skipped.
        /// </summary>
        private static void LeerVinculos(XLWorkbook wb, Func<string, string, BudgetItem?> partida)
        {
            if (!wb.Worksheets.Contains("_ItemLinks")) return;
            var ws = wb.Worksheet("_ItemLinks");
            // The values read from ItemIdentitySheet are keyed by route and by kind ("eids",
            // "uids", "bkdn").
            var desbordes = ItemIdentitySheet.Read(wb);
            for (int r = 2; r <= (ws.LastRowUsed()?.RowNumber() ?? 1); r++)
            {
                string S(int c) => ws.Cell(r, c).GetString();
                string ruta = S(21);
                var item = partida(ruta, S(1));
                if (item == null) continue;
                // An empty cell falls back to the value stored for this route and kind in that
                // sheet. A non-empty cell is used as is.
                string Largo(int c, string kind) => S(c).Length == 0 && desbordes.TryGetValue((ruta, kind), out var v) ? v : S(c);
                // Parses a comma-separated list of integer ids and silently drops any entry that
                // is not a number.
                List<long> Ids(string s) => s.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => long.TryParse(x.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? (long?)n : null)
                    .Where(n => n.HasValue).Select(n => n!.Value).ToList();
                // The double from the cell is truncated to a long. An empty cell gives 0.
                item.SourceScheduleIdValue = (long)GetCellDouble(ws.Cell(r, 2));
                item.SourceScheduleName = S(3);
                // Values are separated by tabs. An empty cell gives an empty array, never null.
                item.SourceRowValues = S(4).Length > 0 ? S(4).Split('\t') : Array.Empty<string>();
                // TypeName is replaced only when the cell has text, so the summary read from the
                // budget sheet survives otherwise. Notes follows the same rule further down.
                if (S(5).Length > 0) item.TypeName = S(5);
                item.Category = S(6);
                item.SourceColumnName = S(7);
                item.SourceRowKey = S(8);
                item.LinkedElementIds = Ids(Largo(9, "eids"));
                item.SourceRowIndex = (int)GetCellDouble(ws.Cell(r, 10));
                item.QuantityFormula = S(11).Length > 0 ? S(11) : null;
                item.LinkedBaseQuantity = GetCellDouble(ws.Cell(r, 12));
                item.Notes = S(13).Length > 0 ? S(13) : item.Notes;
                item.SourceRowHash = S(14);
                item.SourceColumnIndex = (int)GetCellDouble(ws.Cell(r, 15));
                item.SourceMaterialIds = Ids(S(16));
                // An empty cell gives null rather than an empty list, unlike SourceMaterialIds.
                item.MergedScheduleIds = S(17).Length > 0 ? Ids(S(17)) : null;
                item.LinkedElementUniqueIds = Largo(18, "uids").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
                item.AcceptedRefValues = Json<Dictionary<string, double>>(S(19)) ?? new();
                item.SourceScheduleUniqueId = S(20);
                // The breakdown is JSON mapping an element id to its quantity. Each unique id is
                // found by the position of that element id in LinkedElementIds, matched against
                // LinkedElementUniqueIds at the same position.
                var desglose = Json<Dictionary<string, double>>(Largo(22, "bkdn")) ?? new();
                item.LinkedElementBreakdown = desglose.Select(kv =>
                {
                    // A key that is not a number leaves id at 0. An id with no position, or one
                    // beyond the unique-id list, gets an empty UniqueId.
                    long.TryParse(kv.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id);
                    int i = item.LinkedElementIds.IndexOf(id);
                    return new LinkedElementDetail
                    {
                        ElementId = id, Quantity = kv.Value,
                        UniqueId = i >= 0 && i < item.LinkedElementUniqueIds.Count ? item.LinkedElementUniqueIds[i] : ""
                    };
                }).ToList();
                // Only "1" counts as true.
                item.IdentityResolved = S(23) == "1";
                item.SourceModelKey = S(24);
                item.RefModelKeys = Json<Dictionary<string, string>>(S(25));
                item.SourceLinkSeal = S(26);
                // A non-integer or empty cell gives null.
                item.SourceColumnFieldId = int.TryParse(S(27), NumberStyles.Integer, CultureInfo.InvariantCulture, out var campo) ? campo : null;
            }
        }

        /// <summary>
        /// Blank text and malformed JSON both give null. Exceptions other than JsonException are
        /// not caught here.
        /// </summary>
        private static T? Json<T>(string s) where T : class
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            try { return JsonSerializer.Deserialize<T>(s); }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// Reads per-element progress from "_ElementProgress". Column 4 is the route, column 1 the
        /// code, and columns 2 and 3 are comma-separated ids and percentages that pair up by
        /// position.
        /// </summary>
        private static void LeerAvance(XLWorkbook wb, Func<string, string, BudgetItem?> partida)
        {
            if (!wb.Worksheets.Contains("_ElementProgress")) return;
            var ws = wb.Worksheet("_ElementProgress");
            for (int r = 2; r <= (ws.LastRowUsed()?.RowNumber() ?? 1); r++)
            {
                var item = partida(ws.Cell(r, 4).GetString(), ws.Cell(r, 1).GetString());
                if (item == null) continue;
                var ids = ws.Cell(r, 2).GetString().Split(',', StringSplitOptions.RemoveEmptyEntries);
                var pcts = ws.Cell(r, 3).GetString().Split(',', StringSplitOptions.RemoveEmptyEntries);
                // Pairing stops at the shorter list. A pair with an unreadable id or percentage is
                // skipped, and a repeated id keeps the last value.
                for (int i = 0; i < ids.Length && i < pcts.Length; i++)
                    if (long.TryParse(ids[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
                        && double.TryParse(pcts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var pct))
                        item.ElementProgress[id] = pct;
                var modelo = ws.Cell(r, 5).GetString();
                // The model key changes only when the cell has text.
                if (modelo.Length > 0) item.ElementProgressModelKey = modelo;
            }
        }

        /// <summary>
        /// Adds each resource's code, account, calculation base, group and price date from
        /// "_ResourceCodes". Column 2 holds the resource's position within its item.
        /// </summary>
        private static void LeerCodigosDeRecursos(XLWorkbook wb, Func<string, string, BudgetItem?> partida)
        {
            if (!wb.Worksheets.Contains("_ResourceCodes")) return;
            var ws = wb.Worksheet("_ResourceCodes");
            for (int r = 2; r <= (ws.LastRowUsed()?.RowNumber() ?? 1); r++)
            {
                var item = partida(ws.Cell(r, 4).GetString(), ws.Cell(r, 1).GetString());
                // An empty index cell reads as 0 and points at the first resource. An index
                // outside the item's resource list skips the row.
                int idx = (int)GetCellDouble(ws.Cell(r, 2));
                if (item == null || idx < 0 || idx >= item.Resources.Count) continue;
                var res = item.Resources[idx];
                res.CodeNumber = (int)GetCellDouble(ws.Cell(r, 3));
                var cuenta = ws.Cell(r, 5).GetString();
                res.AccountCode = cuenta.Length > 0 ? cuenta : null;
                var calcBase = ws.Cell(r, 6).GetString();
                // A calculation base marks the resource as calculated. An empty cell leaves the
                // flag as the budget sheet set it.
                if (calcBase.Length > 0) { res.IsCalculated = true; res.CalculationBase = calcBase; }
                var grupo = ws.Cell(r, 7).GetString();
                res.Grupo = grupo.Length > 0 ? grupo : null;
                var fecha = ws.Cell(r, 8).GetString();
                res.FechaDelPrecio = fecha.Length > 0 ? fecha : null;
            }
        }

        /// <summary>
        /// Restores chapter, item and resource notes from "_Notes". Column 1 is the kind ("C", "I"
        /// or "R"), column 2 the route, column 3 the resource index and column 4 the text.
        /// </summary>
        private static void LeerNotas(XLWorkbook wb, List<BudgetChapter> chapters, Func<string, string, BudgetItem?> partida)
        {
            if (!wb.Worksheets.Contains("_Notes")) return;
            var capitulos = new Dictionary<string, BudgetChapter>(StringComparer.Ordinal);
            // Chapter routes are built as "c" plus the top-level index, then ".s" plus the index
            // of each subchapter. For example, the third subchapter of the second chapter is
            // "c1.s2".
            void Rutas(BudgetChapter ch, string ruta)
            {
                capitulos[ruta] = ch;
                for (int s = 0; s < ch.SubChapters.Count; s++) Rutas(ch.SubChapters[s], ruta + ".s" + s);
            }
            for (int c = 0; c < chapters.Count; c++) Rutas(chapters[c], "c" + c);
            var ws = wb.Worksheet("_Notes");
            for (int r = 2; r <= (ws.LastRowUsed()?.RowNumber() ?? 1); r++)
            {
                string kind = ws.Cell(r, 1).GetString(), ruta = ws.Cell(r, 2).GetString(), texto = ws.Cell(r, 4).GetString();
                int idx = (int)GetCellDouble(ws.Cell(r, 3));
                // Items are looked up by route only, since the code passed is "". Rows whose route
                // or index does not resolve are ignored.
                if (kind == "C" && capitulos.TryGetValue(ruta, out var ch)) ch.Note = texto;
                else if (kind == "I" && partida(ruta, "") is { } it) it.Notes = texto;
                else if (kind == "R" && partida(ruta, "") is { } ir && idx >= 0 && idx < ir.Resources.Count) ir.Resources[idx].Note = texto;
            }
        }
    }
}
