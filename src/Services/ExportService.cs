/*
 * Writes a tree of budget chapters either as a flat CSV text file or as a formatted Excel
 * workbook. The CSV path walks chapters depth first with a local recursive writer and adds a grand
 * total summed from the top-level subtotals. The Excel path fills one sheet from top to bottom
 * with a shared row cursor that its local functions advance: title block, column headers, a root
 * project row, the chapter tree, a breakdown by resource type, then subtotal, factor, tax and
 * total rows. Those closing rows are written as live formulas, followed by optional notes, an
 * optional currency-division pass and an optional per-square-metre analysis. The root row and the
 * chapter totals point at rows that are written later, so their formulas are filled in once those
 * rows exist. A cover sheet, when given, and a hidden marker sheet are added just before saving.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using ClosedXML.Excel;
using Bribenia.Models;

namespace Bribenia.Services
{
    /// <summary>
    /// Exports budget data to CSV and Excel formats.
    /// </summary>
    public partial class ExportService
    {
        // Lee una opción booleana guardada como texto (ej. "False" | "True"); invariant culture para no depender del formato regional.
        private static bool ParseBool(string val, bool fallback) =>
            string.IsNullOrWhiteSpace(val) ? fallback
            : (val.Trim().ToLowerInvariant() is "true" or "1" or "si" or "yes") ? true
            : (val.Trim().ToLowerInvariant() is "false" or "0" or "no") ? false
            : fallback;

        // Export to CSV
        public void ExportToCsv(IEnumerable<BudgetChapter> chapters, string filePath)
        {
            // All CSV text builds up in memory and reaches disk in a single write at the end, so a
            // failure while walking the tree leaves no partial file.
            var sb = new StringBuilder();

            // Header
            sb.AppendLine("Capitulo,Codigo,Nombre Partida,Categoria,Tipo Revit,Unidad,Cantidad,Costo Unitario,Costo Total,Recursos");

            // Only top-level chapter subtotals are added, in the loop below. Sub-chapter subtotals
            // get their own lines but are not summed again.
            double grandTotal = 0;

            // Recursive writer. Order per chapter: its heading line, then every sub-chapter in
            // full, then the chapter's own items, each followed by its resources, then a blank
            // line. A parent's items therefore come after all of its sub-chapters.
            void WriteCsvChapter(BudgetChapter chapter)
            {
                // The eight commas put the subtotal in the ninth column, "Costo Total", and the
                // trailing comma leaves the tenth empty. Every line then has the header's ten
                // fields.
                sb.AppendLine($"{EscapeCsv($"--- {chapter.DisplayName} ---")},,,,,,,,{chapter.Subtotal.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)},");
                foreach (var sub in chapter.SubChapters)
                    WriteCsvChapter(sub);
                foreach (var item in chapter.Items)
                {
                    // Each item line repeats the plain chapter name, not the dashed display name,
                    // in the first column, so rows can be filtered by chapter.
                    var chapCol = EscapeCsv(chapter.Name);
                    var code = EscapeCsv(item.Code);
                    var name = EscapeCsv(item.CustomName);
                    var cat = EscapeCsv(item.Category);
                    var type = EscapeCsv(item.TypeName);
                    var unit = EscapeCsv(item.Unit);
                    // Invariant culture keeps the decimal separator a dot so it cannot be read as
                    // a field comma. For example, 1234.5 becomes "1234.50" in any regional
                    // setting.
                    var qty = item.Quantity.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                    var unitCost = item.ComputedUnitCost.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                    var totalCost = item.TotalCost.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                    // An integer count cannot contain a comma or a quote, so it is written without
                    // escaping.
                    var resCount = item.Resources.Count.ToString();
                    sb.AppendLine($"{chapCol},{code},{name},{cat},{type},{unit},{qty},{unitCost},{totalCost},{resCount}");
                    // Resource detail as sub-rows
                    foreach (var r in item.Resources)
                    {
                        var rType = r.ResourceTypeDisplay;
                        var rName = EscapeCsv(r.Name);
                        var rUnit = EscapeCsv(r.Unit);
                        // Resource quantities keep four decimals, so 0.125 becomes "0.1250". Money
                        // keeps two.
                        var rQty = r.Quantity.ToString("F4", System.Globalization.CultureInfo.InvariantCulture);
                        var rUnitPrice = r.UnitPrice.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                        var rTotal = r.TotalPrice.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                        // Three empty fields shift the resource data right: type in column 4, name
                        // in 5, unit in 6, quantity in 7, unit price in 8 and total in 9. The last
                        // four line up with the item columns of the same meaning.
                        sb.AppendLine($",,,  {rType},{rName},{rUnit},{rQty},{rUnitPrice},{rTotal},");
                    }
                }
                // The blank line closes the chapter's block. Because sub-chapters recurse before
                // the items, each nested block closes before its parent's items appear.
                sb.AppendLine();
            }

            foreach (var ch in chapters)
            {
                WriteCsvChapter(ch);
                grandTotal += ch.Subtotal;
            }

            // "TOTAL" sits in column 8 and the amount in column 9, under "Costo Total".
            sb.AppendLine($",,,,,,,TOTAL,{grandTotal.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)},");

            // File.WriteAllText replaces any existing file at the path and uses the class's
            // Utf8Bom encoding.
            File.WriteAllText(filePath, sb.ToString(), Utf8Bom);
        }

        // Export to Excel using ClosedXML
        public void ExportToExcel(IEnumerable<BudgetChapter> chapters, string projectName, string filePath,
            double overheadPercent = 0, double profitPercent = 0, double taxPercent = 0, string level = "All",
            double? overrideTaxAmount = null, string taxLabelSuffix = null, AnalysisExportData analysis = null,
            double moneyDivisor = 1.0, string bodyCurrencySymbol = "$",
            IEnumerable<BudgetCustomFactor> customFactors = null,
            IEnumerable<string> budgetNotes = null, bool taxOnDirectCostFormula = false,
            CoverPageService.CoverData cover = null)
        {
            // Materialised once because the factors are counted, filtered twice and summed further
            // down.
            var cfList = customFactors?.ToList() ?? new();
            // Notas para el pie de los totales (opcionales).
            var notesList = budgetNotes?.Where(n => !string.IsNullOrWhiteSpace(n)).ToList() ?? new System.Collections.Generic.List<string>();
            // The level string cascades. "All" shows resources, items and sub-chapters. "Items"
            // drops resources. "SubChapters" keeps only chapter rows at every depth. Any other
            // value writes top-level chapter rows only.
            bool showResources = level == "All";
            bool showItems = level == "All" || level == "Items";
            bool showSubChapters = level == "All" || level == "Items" || level == "SubChapters";
            var chapterList = chapters.ToList();
            // Static sum of the top-level subtotals. It is the fallback value when there are no
            // chapters and the base for the tax estimate that picks the tax label.
            double grandTotal = chapterList.Sum(c => c.Subtotal);

            // The workbook is disposed when the method returns, after it has been saved.
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add("Presupuesto");
            // Columns A to G hold code, nature, unit, description, quantity, unit price and total,
            // matching the header array below.
            ws.Column(1).Width = 18;
            ws.Column(2).Width = 14;
            ws.Column(3).Width = 8;
            // The currency suffix appears only when the body symbol differs from "$".
            string bodyColHeader = bodyCurrencySymbol == "$" ? "Precio Unitario" : $"Precio Unitario ({bodyCurrencySymbol})";
            string totalColHeader = bodyCurrencySymbol == "$" ? "Total" : $"Total ({bodyCurrencySymbol})";
            ws.Column(4).Width = 50;
            ws.Column(5).Width = 14;
            ws.Column(6).Width = 14;
            ws.Column(7).Width = 16;

            // Row cursor shared with every local function below; the chapter writer gets it by
            // ref. Row 1 stays hidden, so visible content starts at row 2.
            int row = 1;
            ws.Row(row).Hide();
            row++;
            ws.Cell(row, 1).Value = "Presupuesto:"; ws.Cell(row, 1).Style.Font.Bold = true; ws.Cell(row, 1).Style.Font.FontSize = 12;
            ws.Cell(row, 4).Value = string.IsNullOrWhiteSpace(projectName) ? "(sin nombre)" : projectName; ws.Cell(row, 4).Style.Font.Bold = true; ws.Cell(row, 4).Style.Font.FontSize = 14;
            ws.Range(row, 4, row, 7).Merge();
            row++;
            ws.Cell(row, 1).Value = "Fecha:"; ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 4).Value = DateTime.Now; ws.Cell(row, 4).Style.NumberFormat.Format = "dd-mm-yyyy";
            row++;
            // A divisor of zero, a negative one, or one within 1e-9 of 1 means no conversion. The
            // same test guards the rounding digits and the division pass further down. Keep them
            // alike, or the rate line and the divided figures would disagree.
            // Totals round to whole pesos, but to cents in a conversion currency: 0.17 UF stays 0.17.
            int roundDigits = moneyDivisor > 0 && Math.Abs(moneyDivisor - 1.0) > 1e-9 ? 2 : 0;
            // The rate is shown with no decimals, using N0 and the current culture's thousands
            // separator.
            if (moneyDivisor > 0 && Math.Abs(moneyDivisor - 1.0) > 1e-9)
            {
                ws.Cell(row, 1).Value = $"Valor {bodyCurrencySymbol}:"; ws.Cell(row, 1).Style.Font.Bold = true;
                ws.Cell(row, 4).Value = $"1 {bodyCurrencySymbol} = {moneyDivisor:N0} CLP"; ws.Cell(row, 4).Style.Font.Italic = true;
                row++;
            }
            // Blank spacer row between the title block and the column headers.
            row++;

            // Header row
            var headers = new[] { "Código", "Nat", "Ud", "Resumen", "Cantidad", bodyColHeader, totalColHeader };
            for (int i = 0; i < headers.Length; i++)
            {
                var cell = ws.Cell(row, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#E0E0E0");
                cell.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            }
            row++;

            // Root chapter row: its F and G cells later mirror the project subtotal as formulas.
            int gtRow = row;
            // Root row for the whole project. Its F and G cells stay empty until the subtotal row
            // exists, then both point at that row's G cell.
            ws.Cell(row, 1).Value = projectName;
            ws.Cell(row, 2).Value = "Proyecto"; ws.Cell(row, 3).Value = "gl";
            ws.Cell(row, 4).Value = $"Presupuesto {projectName}";
            StyleChapterRow(ws, row);
            ws.Cell(row, 1).Style.Font.FontSize = 12;
            row++;

            // Collects the sheet row of every top-level chapter; the project subtotal's SUM
            // formula is built from their G cells.
            var childSubtotalCells = new List<int>();
            foreach (var chapter in chapterList)
            {
                // The returned value is the chapter's own row. Nested chapters are written inside
                // this call and are not added to the list.
                int childRow = WriteExcelChapter(chapter, ref row, isTopLevel: true);
                if (childRow > 0) childSubtotalCells.Add(childRow);
            }

            // Per-type totals are gathered from the chapter objects, not from the sheet, so they
            // do not depend on the chosen detail level.
            double totalMaterial = 0, totalLabor = 0, totalEquipment = 0, totalSubcontract = 0, totalDirect = 0;
            foreach (var chapter in chapterList)
                AccumStats(chapter, ref totalMaterial, ref totalLabor, ref totalEquipment, ref totalSubcontract, ref totalDirect);

            // Hidden spacer row before the breakdown.
            ws.Row(row).Hide(); row++;

            ws.Cell(row, 4).Value = "Desglose por tipo de recurso:"; ws.Cell(row, 4).Style.Font.Italic = true;
            ws.Cell(row, 4).Style.Font.FontColor = XLColor.FromHtml("#666666"); row++;
            WriteExcelSummaryRow("Material", totalMaterial);
            WriteExcelSummaryRow("Mano de obra", totalLabor);
            WriteExcelSummaryRow("Equipos", totalEquipment);
            WriteExcelSummaryRow("Subcontratos", totalSubcontract);
            // Direct cost not covered by the four types. For example, 1,000 direct minus 990 typed
            // gives 10 under "Sin desglose". Remainders of half a cent or less are treated as
            // rounding noise and not shown.
            double unaccounted = totalDirect - totalMaterial - totalLabor - totalEquipment - totalSubcontract;
            if (unaccounted > 0.005) WriteExcelSummaryRow("Sin desglose", unaccounted);
            ws.Row(row).Hide(); row++;
            int subtotalRow = row;
            // Subtotal del proyecto: SUM de las celdas G de los capítulos de tope.
            ws.Cell(row, 4).Value = $"Subtotal {projectName}";
            // A quantity of 1 makes the unit price equal the total, which is why F simply copies
            // G.
            ws.Cell(row, 5).Value = 1.0;
            if (childSubtotalCells.Count > 0)
            {
                // Suma por FÓRMULA (no el valor precalculado del capítulo) para que el total siga en vivo
                // si alguien edita un recurso: propaga por la cadena de fórmulas.
                var part = string.Join(",", childSubtotalCells.Select(cr => $"G{cr}"));
                // With top-level chapters at rows 8, 20 and 35 this becomes SUM(G8,G20,G35).
                ws.Cell(row, 7).FormulaA1 = $"SUM({part})";
                ws.Cell(row, 6).FormulaA1 = $"G{row}";
            }
            else { ws.Cell(row, 6).Value = grandTotal; ws.Cell(row, 7).Value = grandTotal; }
            ws.Row(row).Style.Font.Bold = true;
            ws.Cell(row, 6).Style.NumberFormat.Format = "#,##0.00"; ws.Cell(row, 7).Style.NumberFormat.Format = "#,##0.00";
            row++;
            // The root row mirrors the subtotal.
            ws.Cell(gtRow, 7).FormulaA1 = $"G{subtotalRow}";
            ws.Cell(gtRow, 6).FormulaA1 = $"G{subtotalRow}";
            ws.Cell(gtRow, 5).Value = 1.0;
            ws.Cell(gtRow, 7).Style.NumberFormat.Format = "#,##0.00"; ws.Cell(gtRow, 6).Style.NumberFormat.Format = "#,##0.00";

            // Factores, IVA y total como fórmulas vivas sobre el subtotal.
            if (overheadPercent > 0 || profitPercent > 0 || taxPercent > 0 || cfList.Count > 0)
            {
                // The whole factor and tax block is written only when at least one percentage is
                // positive or a custom factor exists. Otherwise the sheet ends at the subtotal.
                ws.Row(row).Hide(); row++;
                // Invariant formatting keeps a dot in formulas. For example, 12.5 / 100 is written
                // as 0.125, giving "G40*0.125".
                string FmtPct(double v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // A value of -1 marks a row that was not written; the tests below check for values
                // above 0.
                int ogRow = -1, utilRow = -1, subNetRow = -1;
                var cfBeforeTaxRows = new List<int>();
                var cfAfterTaxRows = new List<int>();
                if (overheadPercent > 0)
                {
                    ogRow = row;
                    ws.Cell(row, 4).Value = $"Gastos Generales ({overheadPercent:F1}%)";
                    // Overhead, profit and before-tax factors are each a percentage of the plain
                    // subtotal and do not compound. For example, 10% of 1,000,000 gives 100,000.
                    ws.Cell(row, 7).FormulaA1 = $"G{subtotalRow}*{FmtPct(overheadPercent / 100)}";
                    ws.Cell(row, 7).Style.NumberFormat.Format = "#,##0.00";
                    row++;
                }
                if (profitPercent > 0)
                {
                    utilRow = row;
                    ws.Cell(row, 4).Value = $"Utilidades ({profitPercent:F1}%)";
                    ws.Cell(row, 7).FormulaA1 = $"G{subtotalRow}*{FmtPct(profitPercent / 100)}";
                    ws.Cell(row, 7).Style.NumberFormat.Format = "#,##0.00";
                    row++;
                }
                // Each before-tax factor's row number is recorded so the net subtotal, and the tax
                // base when taxing direct cost, can add it in.
                foreach (var cf in cfList.Where(x => x.AppliesBeforeTax)) // factores "afectos al IVA" — integran el subtotal neto
                {
                    ws.Cell(row, 4).Value = $"{cf.Name} ({cf.Percent:F1}%)";
                    ws.Cell(row, 7).FormulaA1 = $"G{subtotalRow}*{FmtPct(cf.Percent / 100)}";
                    ws.Cell(row, 7).Style.NumberFormat.Format = "#,##0.00";
                    cfBeforeTaxRows.Add(row);
                    row++;
                }
                // Monto de IVA estimado, sólo para decidir cómo se rotula la fila.
                double cfBeforeTaxAmount = cfList.Where(x => x.AppliesBeforeTax).Sum(CustomFactorAmount);
                // Example: a subtotal of 1,000,000 with 10% overhead, 5% profit and one 2%
                // before-tax factor gives 1,170,000 net, and 19% tax gives 222,300. With
                // taxOnDirectCostFormula the tax is (1,000,000 + 20,000) × 0.19 = 193,800 instead.
                // A fixed override amount replaces the percentage only in the non-direct-cost
                // case.
                double netAmount = grandTotal + grandTotal * overheadPercent / 100 + grandTotal * profitPercent / 100 + cfBeforeTaxAmount;
                double ivaAmt = taxOnDirectCostFormula
                    ? (grandTotal + cfBeforeTaxAmount) * taxPercent / 100.0
                    : overrideTaxAmount ?? netAmount * taxPercent / 100.0;
                // The tax state comes from the estimated amount and the percentage. It decides the
                // tax row's label, whether that row holds a number or a word, and the label of the
                // total row.
                var ivaKind = IvaEnElDocumento.Estado(ivaAmt, taxPercent);
                bool ivaHasAmt = IvaEnElDocumento.LlevaMonto(ivaKind);
                subNetRow = row;
                ws.Cell(row, 4).Value = "Subtotal neto";
                // Built by appending only the rows that exist, for example "G40+G42+G43+G44".
                string subNetExpr = $"G{subtotalRow}";
                if (ogRow > 0) subNetExpr += $"+G{ogRow}";
                if (utilRow > 0) subNetExpr += $"+G{utilRow}";
                foreach (var r in cfBeforeTaxRows) subNetExpr += $"+G{r}";
                ws.Cell(row, 7).FormulaA1 = subNetExpr; ws.Cell(row, 7).Style.NumberFormat.Format = "#,##0.00";
                ws.Row(row).Style.Font.Bold = true;
                row++;
                ws.Cell(row, 4).Value = IvaEnElDocumento.RotuloDeLaFila(taxPercent, taxLabelSuffix, ivaKind);
                if (ivaHasAmt) // sin monto → sólo la palabra, sin cifra
                {
                    // IVA: % sobre el subtotal neto, sobre el costo directo, o el monto fijado.
                    if (taxOnDirectCostFormula)
                    {
                        string taxBaseExpr = $"G{subtotalRow}";
                        foreach (var r in cfBeforeTaxRows) taxBaseExpr += $"+G{r}";
                        // The tax base here is the subtotal plus before-tax factors only, leaving
                        // out overhead and profit. For example: "(G40+G44)*0.19".
                        ws.Cell(row, 7).FormulaA1 = $"({taxBaseExpr})*{FmtPct(taxPercent / 100)}";
                    }
                    else if (overrideTaxAmount.HasValue) ws.Cell(row, 7).Value = overrideTaxAmount.Value;
                    else ws.Cell(row, 7).FormulaA1 = $"G{subNetRow}*{FmtPct(taxPercent / 100)}";
                    ws.Cell(row, 7).Style.NumberFormat.Format = "#,##0.00";
                }
                else
                {
                    // A word instead of an amount. The currency pass skips it because it is not a
                    // number, and the total below leaves it out.
                    ws.Cell(row, 7).Value = IvaEnElDocumento.Palabra(ivaKind);
                    ws.Cell(row, 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                }
                // Saved before the cursor moves, because the total expression must refer to the
                // tax row.
                int ivaValueRowIdx = row;
                row++;
                // Without an amount, the base for later factors and for the total is the net
                // subtotal alone.
                string totalExpr = ivaHasAmt ? $"G{subNetRow}+G{ivaValueRowIdx}" : $"G{subNetRow}";
                foreach (var cf in cfList.Where(x => !x.AppliesBeforeTax))
                {
                    ws.Cell(row, 4).Value = $"{cf.Name} ({cf.Percent:F1}%)";
                    // After-tax factors apply to the net subtotal plus tax, never to each other.
                    // For example: "(G45+G46)*0.03".
                    ws.Cell(row, 7).FormulaA1 = $"({totalExpr})*{FmtPct(cf.Percent / 100)}";
                    ws.Cell(row, 7).Style.NumberFormat.Format = "#,##0.00";
                    cfAfterTaxRows.Add(row);
                    row++;
                }
                // TOTAL: subtotal neto + IVA + factores posteriores.
                ws.Cell(row, 4).Value = IvaEnElDocumento.RotuloDelTotal("TOTAL PRESUPUESTO", ivaKind);
                // Example result: "G45+G46+G48", meaning net subtotal, tax and one after-tax
                // factor.
                string totalFormula = totalExpr;
                foreach (var r in cfAfterTaxRows) totalFormula += $"+G{r}";
                ws.Cell(row, 7).FormulaA1 = totalFormula; ws.Cell(row, 7).Style.NumberFormat.Format = "#,##0.00";
                ws.Row(row).Style.Font.Bold = true;
                ws.Row(row).Style.Font.FontSize = 13;
            }

            // "Notas:" al pie de los totales.
            if (notesList.Count > 0)
            {
                // One blank row separates the notes from the totals.
                row++;
                ws.Cell(row, 4).Value = "Notas:";
                ws.Cell(row, 4).Style.Font.Bold = true;
                ws.Cell(row, 4).Style.Font.FontSize = 11;
                row++;
                foreach (var note in notesList)
                {
                    ws.Cell(row, 4).Value = "· " + note;
                    ws.Cell(row, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                    // Merging D to G with wrap lets a long note use the full table width instead
                    // of spilling past column D.
                    ws.Range(row, 4, row, 7).Merge();
                    ws.Range(row, 4, row, 7).Style.Alignment.WrapText = true;
                    row++;
                }
            }

            // Other currency: static amounts in columns F and G are divided by the rate; formulas follow them.
            if (moneyDivisor > 0 && Math.Abs(moneyDivisor - 1.0) > 1e-9)
            {
                // Only static numbers in F and G are divided; formulas then recompute from the
                // divided inputs. For example, 950,000 divided by 950 becomes 1,000. The analysis
                // section is written after this pass, so its values are not divided here.
                foreach (var cell in ws.Column(6).CellsUsed().Concat(ws.Column(7).CellsUsed()))
                    if (!cell.HasFormula && cell.DataType == XLDataType.Number)
                        cell.Value = cell.GetDouble() / moneyDivisor;
            }

            // Analysis section
            if (analysis != null && analysis.ProjectSquareMeters > 0)
            {
                // Two blank rows separate the analysis from the budget or the notes.
                row += 2;
                // Conversion needs the flag, a non-blank name and a positive factor. Otherwise the
                // per-m² column is in "$" with divisor 1.
                bool hasConversion = analysis.ShowInConversionCurrency && !string.IsNullOrWhiteSpace(analysis.ConversionCurrencyName) && analysis.ConversionCurrencyFactor > 0;
                string conversionName = hasConversion ? analysis.ConversionCurrencyName! : "$";
                double conversionDiv = hasConversion ? analysis.ConversionCurrencyFactor : 1.0;
                // Pesos per m² show as whole numbers; converted values keep two decimals.
                string perM2Format = hasConversion ? "#,##0.00" : "#,##0";
                ws.Cell(row, 1).Value = "Analisis del Presupuesto";
                ws.Cell(row, 1).Style.Font.Bold = true; ws.Cell(row, 1).Style.Font.FontSize = 13; ws.Cell(row, 1).Style.Font.FontColor = XLColor.FromHtml("#1a3a5c");
                ws.Range(row, 1, row, 7).Merge(); row++;
                ws.Cell(row, 1).Value = $"Superficie del proyecto: {analysis.ProjectSquareMeters:N2} m²"; ws.Cell(row, 1).Style.Font.FontSize = 10; ws.Cell(row, 1).Style.Font.FontColor = XLColor.FromHtml("#555555");
                ws.Range(row, 1, row, 7).Merge(); row++;
                if (hasConversion)
                {
                    ws.Cell(row, 1).Value = $"Valores por m² mostrados en {analysis.ConversionCurrencyName} (1 {analysis.ConversionCurrencyName} = {analysis.ConversionCurrencyFactor:N0} CLP)";
                    ws.Cell(row, 1).Style.Font.FontSize = 10; ws.Cell(row, 1).Style.Font.Italic = true;
                    ws.Cell(row, 1).Style.Font.FontColor = XLColor.FromHtml("#D4820B");
                    ws.Range(row, 1, row, 7).Merge();
                    row++;
                }
                row++;

                // Column F holds the category total in CLP; column G holds the same amount per
                // square metre.
                ws.Cell(row, 4).Value = "Categoria"; ws.Cell(row, 6).Value = "Total (CLP)";
                ws.Cell(row, 7).Value = $"{conversionName} / m²";
                ws.Range(row, 4, row, 7).Style.Font.Bold = true; ws.Range(row, 4, row, 7).Style.Font.FontSize = 10;
                ws.Range(row, 4, row, 7).Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                ws.Cell(row, 6).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                ws.Cell(row, 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                row++;

                // Captured by the local row writer below. The enclosing test guarantees it is
                // positive, so the division there cannot be by zero.
                var sqm = analysis.ProjectSquareMeters;
                WriteAnalysisCategoryRow("Material", analysis.TotalMaterial, false, false);
                WriteAnalysisCategoryRow("Mano de obra", analysis.TotalLabor, false, false);
                WriteAnalysisCategoryRow("Equipos", analysis.TotalEquipment, false, false);
                WriteAnalysisCategoryRow("Subcontratos", analysis.TotalSubcontract, false, false);
                // The row appears only when the unclassified amount exceeds half a cent, the same
                // threshold as the breakdown above.
                if (analysis.TotalUnclassified > 0.005) WriteAnalysisCategoryRow("Sin desglose", analysis.TotalUnclassified, false, false);
                WriteAnalysisCategoryRow("Subtotal", analysis.SubtotalBeforeFactors, true, true);
                if (analysis.OverheadAmount > 0) WriteAnalysisCategoryRow("Gastos Generales", analysis.OverheadAmount, false, false);
                if (analysis.ProfitAmount > 0) WriteAnalysisCategoryRow("Utilidad", analysis.ProfitAmount, false, false);
                // Unlike the budget block, this state uses the analysis's own tax amount, not the
                // estimate from the factor section.
                var kind = IvaEnElDocumento.Estado(analysis.TaxAmount, taxPercent);
                if (IvaEnElDocumento.LlevaMonto(kind))
                    WriteAnalysisCategoryRow("IVA", analysis.TaxAmount, false, false);
                else WriteAnalysisTextRow("IVA", IvaEnElDocumento.Palabra(kind));
                WriteAnalysisCategoryRow(IvaEnElDocumento.RotuloDelTotal("TOTAL", kind), analysis.GrandTotal, true, true);
                // row - 1 is the total row just written, because the writer advances the cursor
                // after each row.
                ws.Range(row - 1, 4, row - 1, 7).Style.Font.FontColor = XLColor.FromHtml("#2D7D2D");
                ws.Range(row - 1, 4, row - 1, 7).Style.Font.FontSize = 12;

                // Example: 1,170,000 over 100 m² gives 11,700 per m²; with a conversion factor of
                // 40 it gives 292.50. A fill colour and a thin bottom border are added only when a
                // row is both bold and a factor.
                void WriteAnalysisCategoryRow(string category, double amount, bool isFactor, bool isBold)
                {
                    ws.Cell(row, 4).Value = category;
                    ws.Cell(row, 6).Value = amount; ws.Cell(row, 6).Style.NumberFormat.Format = "#,##0";
                    ws.Cell(row, 6).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                    ws.Cell(row, 7).Value = amount / conversionDiv / sqm; ws.Cell(row, 7).Style.NumberFormat.Format = perM2Format;
                    ws.Cell(row, 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                    if (isBold)
                    {
                        ws.Range(row, 4, row, 7).Style.Font.Bold = true;
                        if (isFactor) ws.Range(row, 4, row, 7).Style.Fill.BackgroundColor = XLColor.FromColor(System.Drawing.Color.FromArgb(0xF0, 0xF4, 0xF8));
                        ws.Range(row, 4, row, 7).Style.Border.BottomBorder = isFactor ? XLBorderStyleValues.Thin : XLBorderStyleValues.None;
                    }
                    row++;
                }
            }

            // Optional cover sheet.
            if (cover != null)
                CoverPageService.WriteCoverSheet(wb, cover);
            // The marker sheet records the time of this export.
            WriteBribeniaExportMark(wb, DateTime.Now);
            SaveWorkbook(wb, filePath);

            // Writes one Excel chapter row plus its items, resources and child chapters.
            // Returns the row index written for this chapter (used in the root-level SUM).
            int WriteExcelChapter(BudgetChapter chapter, ref int row, bool isTopLevel)
            {
                // Kept because the chapter row's F and G cells are overwritten with formulas after
                // the children are written.
                int chapterRow = row;
                // Captured before recursion. It decides where the summed child range starts.
                bool noSubChapters = chapter.SubChapters.Count == 0;
                ws.Cell(row, 1).Value = chapter.CodigoPresupuesto;
                ws.Cell(row, 2).Value = chapter.Nivel; ws.Cell(row, 3).Value = "gl";
                ws.Cell(row, 4).Value = chapter.DisplayName;
                // A static subtotal is written first and stays only when no child rows end up
                // below the chapter.
                ws.Cell(row, 7).Value = chapter.Subtotal;
                StyleChapterRow(ws, row, chapter.Nivel);
                ws.Cell(row, 7).Style.NumberFormat.Format = "#,##0.00";
                ws.Row(row).Style.Font.FontSize = 11;
                // Toda fila de capítulo va colapsada para que la hoja abra plegada.
                ws.Row(row).Group(0, true);
                row++;

                // Track first child row explicitly (items written first, then sub-chapters)
                int firstChildRow = row;

                // The predicate ignores the item, so it keeps either every item or none.
                var items = chapter.Items.Where(i => showItems).ToList();
                foreach (var item in items)
                {
                    ws.Cell(row, 1).Value = item.Code;
                    ws.Cell(row, 3).Value = item.Unit;
                    ws.Cell(row, 4).Value = item.CustomName;
                    ws.Cell(row, 5).Value = item.Quantity;
                    ws.Cell(row, 6).Value = item.ComputedUnitCost; ws.Cell(row, 6).Style.NumberFormat.Format = "#,##0.00";
                    // The static unit cost stays when resources are hidden. Otherwise it is
                    // replaced by a formula over the resource rows that follow.
                    if (showResources) ws.Cell(row, 6).FormulaA1 = ItemPuFormula(ws, item, row);
                    // COSTO as live formula (unit price × quantity).
                    ws.Cell(row, 7).FormulaA1 = $"ROUND(E{row}*F{row},{roundDigits})";
                    ws.Cell(row, 1).Style.Font.FontColor = XLColor.FromHtml("#0066CC");
                    // Two-decimal format is applied only when the quantity is not 1 and the cost
                    // is non-zero; other items keep the default format.
                    if (item.Quantity != 1 && item.ComputedUnitCost != 0)
                        ws.Cell(row, 7).Style.NumberFormat.Format = "#,##0.00";
                    ws.Row(row).Style.Font.FontSize = 10;
                    row++;

                    if (showResources && item.Resources.Count > 0)
                    {
                        foreach (var res in item.Resources)
                        {
                            // Cada recurso va colapsado por defecto; el "+" junto a su partida lo despliega.
                            ws.Row(chapterRow).Group(0, true);
                            // The class label fills column B, which is what keeps resource rows
                            // out of the chapter's SUMIF.
                            ws.Cell(row, 2).Value = res.IndentedClassLabel;
                            ws.Cell(row, 3).Value = res.Unit;
                            ws.Cell(row, 4).Value = res.NameWithClassSuffix;
                            ws.Cell(row, 4).Style.Font.Italic = true;
                            ws.Cell(row, 5).Value = res.Quantity;
                            ws.Cell(row, 6).Value = res.UnitPrice; ws.Cell(row, 6).Style.NumberFormat.Format = "#,##0.00";
                            ws.Cell(row, 7).Value = res.TotalPrice; ws.Cell(row, 7).Style.NumberFormat.Format = "#,##0.00";
                            // Outline level 1, collapsed, hides resources under their item until
                            // expanded.
                            ws.Row(row).OutlineLevel = 1;
                            ws.Row(row).Collapse();
                            ws.Row(row).Style.Font.FontSize = 9;
                            ws.Row(row).Style.Font.FontColor = XLColor.FromHtml("#666666");
                            row++;
                        }
                    }
                }

                // Sub-chapters recurse with the same cursor, so they follow this chapter's items
                // and resources directly.
                if (showSubChapters)
                    foreach (var sub in chapter.SubChapters)
                        WriteExcelChapter(sub, ref row, isTopLevel: false);

                // If nothing was written below the chapter, this equals the chapter row itself.
                int lastChildRow = row - 1; // last item or sub-chapter row

                // Chapters with items written below them get a live formula so edits propagate;
                // the others keep the static value, which holds their own items too.
                int firstOverallChildRow = noSubChapters ? firstChildRow : chapterRow + 1;
                // True only when at least one row follows the chapter. For example, a chapter at
                // row 10 with children up to row 20 leaves the cursor at 21, past 11.
                if (showItems && row > firstOverallChildRow)
                {
                    // SUMIF adds the rows with nothing in column B, the items, and leaves out the
                    // sub-chapter rows (their level) and the resource rows (their class), so
                    // nothing is counted twice, folded or not. ROUND then drops the decimals in
                    // pesos, so 1234.6 becomes 1235.
                    ws.Cell(chapterRow, 7).FormulaA1 = $"ROUND(SUMIF(B{firstOverallChildRow}:B{lastChildRow},\"\",G{firstOverallChildRow}:G{lastChildRow}),{roundDigits})";
                    // The unit price is derived from the total. When quantity E is empty or zero
                    // the cell shows 0, avoiding a division by zero.
                    ws.Cell(chapterRow, 6).FormulaA1 = $"IF(E{chapterRow}=0,0,ROUND(G{chapterRow}/E{chapterRow},{roundDigits}))";
                }

                ws.Row(chapterRow).OutlineLevel = 0;
                return chapterRow;
            }

            // Breakdown values are static numbers in column F, so the currency pass divides them
            // too.
            void WriteExcelSummaryRow(string categoryName, double catTotal)
            {
                ws.Cell(row, 4).Value = categoryName + ":";
                ws.Cell(row, 4).Style.Font.Italic = true;
                ws.Cell(row, 4).Style.Font.FontColor = XLColor.FromHtml("#666666");
                ws.Cell(row, 6).Value = catTotal; ws.Cell(row, 6).Style.NumberFormat.Format = "#,##0.00";
                row++;
            }

            // Each factor is a percentage of the static subtotal; 2% of 1,000,000 gives 20,000. It
            // feeds only the tax estimate that chooses the label.
            double CustomFactorAmount(BudgetCustomFactor cf) => grandTotal * cf.Percent / 100.0;

            // Used for the tax line when it carries a word instead of an amount. The text goes in
            // F and the per-m² cell stays empty.
            void WriteAnalysisTextRow(string label, string text)
            {
                ws.Cell(row, 4).Value = label;
                ws.Cell(row, 6).Value = text;
                ws.Cell(row, 6).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                row++;
            }
        }

        // Hidden "_BribeniaExport" sheet that marks the workbook as exported by Bribenia, with the export date.
        internal static void WriteBribeniaExportMark(XLWorkbook wb, DateTime exportedAt)
        {
            // Removing any existing marker sheet first means the add below never meets a sheet
            // with the same name.
            if (wb.Worksheets.Contains("_BribeniaExport"))
                wb.Worksheets.Delete("_BribeniaExport");
            var ws = wb.Worksheets.Add("_BribeniaExport");
            // The timestamp uses day-month-year and 24-hour time.
            ws.Cell(1, 1).Value = $"Exportado por Bribenia (presentación) {exportedAt:dd-MM-yyyy HH:mm}";
            // Hidden so the marker does not show among the visible sheets.
            ws.Hide();
        }
    }
}
