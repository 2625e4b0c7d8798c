/*
 * Reads planning rows from a ClosedXML worksheet and imports a budget template into a chapter
 * tree, using NPOI for .xls files and ImportFromExcel for the other extensions. The .xls path
 * finds a header row, maps the known column titles, and walks the rows with a current chapter and
 * a current partida, so each row attaches to whatever came before it.
 * CollectCompositeKeysForExport gathers material keys from a chapter tree. WriteSheetState holds
 * the worksheet, the display flags, the running totals and the current row. Its WriteChapter
 * writes chapters, items and resources with linked formulas, and the factor and closing line
 * writers advance the shared row field.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Bribenia.Models;
using Bribenia.Helpers;

namespace Bribenia.Services
{
    #region Otros.

    public partial class ExportService
    {
        /// <summary>
        /// Carga la hoja _Planning de un libro ya abierto.
        /// </summary>
        public static List<PlanningEntry> ParsePlanningSheet(IXLWorksheet planWs)
        {
            // Entries are returned in sheet order. Columns 1 to 10 are read without any catch, so
            // an unreadable cell there stops the whole load, while columns 11 to 16 are read one
            // by one and fall back with a warning.
            var planEntries = new List<PlanningEntry>();
            // Row 1 is skipped and data starts on row 2.
            int r = 2;
            // The loop ends at the first row whose column A is empty, so any rows after a blank
            // gap are never read.
            while (!planWs.Cell(r, 1).IsEmpty())
            {
                // The id is read as a double and cast to int, which truncates it: 3.0 becomes 3,
                // and 3.9 also becomes 3.
                var rowIdDbl = planWs.Cell(r, 1).GetDouble();
                var code = planWs.Cell(r, 2).GetString();
                // The worker count is truncated the same way, so 2.7 gives 2.
                int wk = (int)planWs.Cell(r, 3).GetDouble();
                var pred = planWs.Cell(r, 4).GetString();

                var e = new PlanningEntry
                {
                    RowId = (int)rowIdDbl,
                    ItemCode = code,
                    Workers = wk,
                    Predecessors = pred,
                    ProgressPercent = planWs.Cell(r, 5).GetDouble(),
                    IsManualDates = planWs.Cell(r, 6).GetBoolean()
                };

                // The dates are read as text and parsed with DateTime.TryParse under the current
                // culture. A blank or unparsable cell leaves that property at its default.
                var startRaw = planWs.Cell(r, 7).GetString();
                var endRaw = planWs.Cell(r, 8).GetString();
                var bsRaw = planWs.Cell(r, 9).GetString();
                var beRaw = planWs.Cell(r, 10).GetString();
                // One variable serves all four parses. Each property is assigned only when its own
                // parse succeeds, so a value from an earlier column never leaks into a later one.
                DateTime d;
                if (DateTime.TryParse(startRaw, out d))
                    e.StartDate = d;
                if (DateTime.TryParse(endRaw, out d))
                    e.EndDate = d;
                if (DateTime.TryParse(bsRaw, out d))
                    e.BaselineStart = d;
                if (DateTime.TryParse(beRaw, out d))
                    e.BaselineEnd = d;

                // The duration is cast to int, so 4.5 is stored as 4. On failure the default
                // already in the entry stays and is shown in the warning.
                try { e.Duration = (int)planWs.Cell(r, 11).GetDouble(); }
                catch
                {
                    // Si la celda no es legible, conservo el default de la clase
                    // en vez de romper toda la carga.
                    Logger.LogWarning($"[OpenFromFile] _Planning fila {r}: Duration ilegible (celda 11), uso default {e.Duration}.");
                }
                try { e.Phase = planWs.Cell(r, 12).GetString(); }
                catch
                {
                    Logger.LogWarning($"[OpenFromFile] _Planning fila {r}: Phase ilegible (celda 12).");
                }
                try { e.StableId = planWs.Cell(r, 13).GetString(); }
                catch
                {
                    Logger.LogWarning($"[OpenFromFile] _Planning fila {r}: StableId ilegible (celda 13).");
                }
                // IsMilestone has to be read before column 15, because the milestone name below
                // depends on it.
                try { e.IsMilestone = planWs.Cell(r, 14).GetBoolean(); }
                catch
                {
                    Logger.LogWarning($"[OpenFromFile] _Planning fila {r}: IsMilestone ilegible (celda 14).");
                }
                // Column 15 replaces Name only when the row is a milestone and the cell is not
                // empty. Otherwise Name keeps the value it got when the entry was created.
                try { var mn = planWs.Cell(r, 15).GetString(); if (e.IsMilestone && !string.IsNullOrEmpty(mn)) e.Name = mn; }
                catch
                {
                    Logger.LogWarning($"[OpenFromFile] _Planning fila {r}: MilestoneName ilegible (celda 15).");
                }
                try { e.AnchorStableId = planWs.Cell(r, 16).GetString(); }
                catch
                {
                    Logger.LogWarning($"[OpenFromFile] _Planning fila {r}: AnchorStableId ilegible (celda 16).");
                }

                // Rows with a duplicate RowId or StableId are added as they are, with no check for
                // duplicates.
                planEntries.Add(e);
                r++;
            }
            return planEntries;
        }

        // ════════════════════════════════════════════════════════
        // IMPORTAR PLANTILLA OFICIAL
        // Soporta .xlsm/.xlsx (ClosedXML) y .xls (NPOI/HSSF)
        // ════════════════════════════════════════════════════════

        /// <summary>
        /// Importa la plantilla oficial.
        /// Detecta el formato por extensión (.xls → NPOI, .xlsx/.xlsm → ClosedXML).
        /// Las cantidades quedan en 0 si clearQuantities.
        /// </summary>
        public List<BudgetChapter> ImportTemplate(string filePath, bool clearQuantities = true)
        {
            // The extension is compared in lower case, so "Plan.XLS" takes the NPOI path. Every
            // other extension, including an unknown one or none at all, goes to the ClosedXML
            // path.
            var ext = Path.GetExtension(filePath).ToLowerInvariant();

            if (ext == ".xls")
                return ImportTemplateFromXls(filePath, clearQuantities);

            // .xlsx / .xlsm → usar ClosedXML
            return ImportTemplateFromXlsx(filePath, clearQuantities);
        }

        /// <summary>
        /// Importa plantilla desde archivo .xls binario (NPOI/HSSF).
        /// </summary>
        private List<BudgetChapter> ImportTemplateFromXls(string filePath, bool clearQuantities)
        {
            var chapters = new List<BudgetChapter>();

            // The stream is declared outside the try block so that the catch can dispose it when
            // the file opened but the HSSF workbook constructor threw.
            FileStream? fs = null;
            NPOI.HSSF.UserModel.HSSFWorkbook workbook;
            try
            {
                fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                workbook = new NPOI.HSSF.UserModel.HSSFWorkbook(fs);
            }
            catch (Exception ex)
            {
                // Any open failure is logged and rethrown as InvalidOperationException with the
                // original exception as its inner exception, so callers handle a single exception
                // type.
                fs?.Dispose();
                Logger.LogWarning($"[ImportTemplate] Failed to open XLS file: {ex.Message}");
                throw new InvalidOperationException(
                    $"No se pudo abrir el archivo XLS. El archivo puede estar corrupto o no es un formato XLS válido.\n\nDetalle: {ex.Message}", ex);
            }

            // The stream stays open while the sheet is read and is disposed when this block ends,
            // whether it returns normally or throws.
            using (fs)
            {
                // Only the first sheet of the workbook is imported.
                var sheet = workbook.GetSheetAt(0);

                // Buscar cabeceras
                int headerRow = -1;
                // The header search covers rows 0 to 20 and the first ten columns only. It looks
                // for a cell equal to "Nat" in any case, after GetNpoiCellString has trimmed it.
                for (int r = 0; r <= Math.Min(sheet.LastRowNum, 20); r++)
                {
                    var row = sheet.GetRow(r);
                    if (row == null) continue;
                    for (int c = 0; c < Math.Min((int)row.LastCellNum, 10); c++)
                    {
                        string val = GetNpoiCellString(row.GetCell(c));
                        if (val.Equals("Nat", StringComparison.OrdinalIgnoreCase))
                        {
                            headerRow = r;
                            break;
                        }
                    }
                    if (headerRow >= 0) break;
                }

                // When no header is found, the method returns an empty list instead of throwing.
                if (headerRow < 0)
                    return chapters;

                var hdrRow = sheet.GetRow(headerRow);
                int colCode = -1, colNat = -1, colUd = -1, colResumen = -1, colCanPres = -1, colPrPres = -1;

                // If a title appears twice, the later column wins. Any column left at -1 is read
                // below as an empty string or 0. "Código" is matched as a prefix, while "Codigo"
                // without the accent must match exactly.
                for (int c = 0; c < hdrRow.LastCellNum; c++)
                {
                    string h = GetNpoiCellString(hdrRow.GetCell(c));
                    if (h.Equals("Nat", StringComparison.OrdinalIgnoreCase)) colNat = c;
                    else if (h.StartsWith("Código", StringComparison.OrdinalIgnoreCase) || h.Equals("Codigo", StringComparison.OrdinalIgnoreCase)) colCode = c;
                    else if (h.Equals("Ud", StringComparison.OrdinalIgnoreCase)) colUd = c;
                    else if (h.Equals("Resumen", StringComparison.OrdinalIgnoreCase)) colResumen = c;
                    else if (h.Equals("CanPres", StringComparison.OrdinalIgnoreCase) || h.Equals("Cantidad", StringComparison.OrdinalIgnoreCase)) colCanPres = c;
                    else if (h.Equals("PrPres", StringComparison.OrdinalIgnoreCase) || h.Equals("Precio Unitario", StringComparison.OrdinalIgnoreCase)) colPrPres = c;
                }

                BudgetChapter? currentChapter = null;
                BudgetItem? currentPartida = null;
                // Chapters are indexed by code, ignoring case, so that subchapters can find their
                // parent. "_ROOT_" is a reserved key for the synthetic root, and a repeated code
                // replaces the earlier entry.
                var chDict = new Dictionary<string, BudgetChapter>(StringComparer.OrdinalIgnoreCase);

                for (int r = headerRow + 1; r <= sheet.LastRowNum; r++)
                {
                    var row = sheet.GetRow(r);
                    if (row == null) continue;

                    // Rows with an empty Nat cell are skipped, which also skips blank spacer rows.
                    string natVal = colNat >= 0 ? GetNpoiCellString(row.GetCell(colNat)) : "";
                    if (string.IsNullOrEmpty(natVal)) continue;

                    string code = colCode >= 0 ? GetNpoiCellString(row.GetCell(colCode)).Trim() : "";
                    string unit = colUd >= 0 ? GetNpoiCellString(row.GetCell(colUd)) : "";
                    string resumen = colResumen >= 0 ? GetNpoiCellString(row.GetCell(colResumen)) : "";
                    double canPres = colCanPres >= 0 ? GetNpoiCellDouble(row.GetCell(colCanPres)) : 0;
                    double prPres = colPrPres >= 0 ? GetNpoiCellDouble(row.GetCell(colPrPres)) : 0;

                    // Rows whose Nat contains "Proyecto" are skipped before any classification.
                    if (natVal.Contains("Proyecto", StringComparison.OrdinalIgnoreCase)) continue;

                    // "Subcapítulo" contains "capítulo", so subchapter rows also set isChapter.
                    // That is why the branch below tests isSubChapter before it treats a row as a
                    // top-level chapter.
                    bool isChapter = natVal.Contains("Capítulo", StringComparison.OrdinalIgnoreCase)
                                  || natVal.Contains("Capitulo", StringComparison.OrdinalIgnoreCase);
                    bool isSubChapter = natVal.Contains("Subcap", StringComparison.OrdinalIgnoreCase);
                    bool isPartida = natVal.Contains("Partida", StringComparison.OrdinalIgnoreCase);

                    // Capítulo raíz implícito (Nat==Capítulo con código no numérico):
                    // se crea un capítulo raíz sintético con el nombre de la columna Resumen.
                    if (isChapter && !string.IsNullOrEmpty(code)
                        && !code.Replace(".", "").Replace(" ", "").All(char.IsDigit))
                    {
                        // The synthetic root always gets code "00" and takes its name from
                        // Resumen. Later top-level chapters whose codes have no dot are attached
                        // under it.
                        var syntheticRoot = new BudgetChapter { Code = "00", Name = resumen, IsRoot = true };
                        chDict["_ROOT_"] = syntheticRoot;
                        chapters.Add(syntheticRoot);
                        currentChapter = syntheticRoot;
                        continue;
                    }

                    if (isChapter || isSubChapter)
                    {
                        var ch = new BudgetChapter { Code = code, Name = resumen };
                        chDict[code] = ch;

                        if (isSubChapter)
                        {
                            // The parent code is everything before the last dot, so "01.02.03"
                            // looks up "01.02". If there is no dot or no matching parent, the
                            // subchapter goes under the synthetic root, or to the top level when
                            // there is no root.
                            string parCode = code.Contains('.')
                                ? code.Substring(0, code.LastIndexOf('.'))
                                : "";
                            if (!string.IsNullOrEmpty(parCode) && chDict.TryGetValue(parCode, out var parentCh))
                                parentCh.SubChapters.Add(ch);
                            else
                            {
                                if (chDict.TryGetValue("_ROOT_", out var parent))
                                    parent.SubChapters.Add(ch);
                                else
                                    chapters.Add(ch);
                            }
                        }
                        else
                        {
                            // A chapter is nested under the synthetic root only when one exists
                            // and its own code has no dot. Otherwise it is added at the top level.
                            if (chDict.TryGetValue("_ROOT_", out var parentCh) && !code.Contains('.'))
                                parentCh.SubChapters.Add(ch);
                            else
                                chapters.Add(ch);
                        }

                        currentChapter = ch;
                        // Clearing the current partida means resource rows that appear after a
                        // chapter row, before the next partida, are dropped by the null check
                        // further down.
                        currentPartida = null;
                    }
                    else if (isPartida)
                    {
                        // A partida that appears before any chapter row causes a fallback chapter
                        // "01" named "General" to be created and kept as the current chapter.
                        if (currentChapter == null)
                        {
                            currentChapter = new BudgetChapter { Code = "01", Name = "General" };
                            chapters.Add(currentChapter);
                        }

                        // Only the partida quantity is cleared by clearQuantities. Its unit cost,
                        // and the quantities of its resources, are kept.
                        currentPartida = new BudgetItem
                        {
                            Code = code,
                            CustomName = resumen,
                            TypeName = resumen,
                            Unit = unit,
                            Quantity = clearQuantities ? 0 : canPres,
                            UnitCost = prPres,
                            Category = "Plantilla"
                        };
                        currentChapter.Items.Add(currentPartida);
                    }
                    else if (natVal.Contains("Material", StringComparison.OrdinalIgnoreCase)
                          || natVal.Contains("Mano de obra", StringComparison.OrdinalIgnoreCase)
                          || natVal.Contains("Equipo", StringComparison.OrdinalIgnoreCase)
                          || natVal.Contains("Subcontrato", StringComparison.OrdinalIgnoreCase))
                    {
                        if (currentPartida != null)
                        {
                            // Nat is tested in a fixed order and the first match wins. A row that
                            // matched only "Subcontrato" falls through to Subcontract.
                            var resType = natVal.Contains("Material", StringComparison.OrdinalIgnoreCase) ? ResourceType.Material :
                                          natVal.Contains("Mano de obra", StringComparison.OrdinalIgnoreCase) ? ResourceType.Labor :
                                          natVal.Contains("Equipo", StringComparison.OrdinalIgnoreCase) ? ResourceType.Equipment :
                                          ResourceType.Subcontract;
                            // When CalculatedUnitPolicy.EsPorcentaje accepts the unit, the
                            // resource is flagged as calculated. Its base is "Labor" for labor
                            // resources and "Material" for all the other types.
                            bool rIsCalc = CalculatedUnitPolicy.EsPorcentaje(unit);
                            currentPartida.Resources.Add(new BudgetResource
                            {
                                Name = resumen,
                                Unit = unit,
                                ResourceType = resType,
                                Quantity = canPres,
                                UnitPrice = prPres,
                                IsCalculated = rIsCalc,
                                CalculationBase = rIsCalc ? (resType == ResourceType.Labor ? "Labor" : "Material") : ""
                            });
                        }
                    }
                }

                // Normaliza el flag IsRoot en todo el árbol importado.
                ChapterTreeNormalizer.NormalizeIsRoot(chapters);
                // The item count comes from GetAllItems on each top-level chapter and is used only
                // for the log line.
                int totalItems = chapters.Sum(c => c.GetAllItems().Count());
                Logger.Log($"[ImportTemplate] From .xls: {chapters.Count} chapters, {totalItems} items (clearQty={clearQuantities})");
            }

            return chapters;
        }

        /// <summary>
        /// Importa plantilla desde archivo .xlsx/.xlsm (ClosedXML).
        /// </summary>
        private List<BudgetChapter> ImportTemplateFromXlsx(string filePath, bool clearQuantities)
        {
            // The chapters come fully built from ImportFromExcel. Only the quantities are changed
            // here.
            var chapters = ImportFromExcel(filePath);

            if (clearQuantities)
            {
                foreach (var ch in chapters)
                {
                    // Only item quantities are set to zero. Resource quantities and unit costs
                    // stay as they were read.
                    foreach (var item in ch.GetAllItems())
                    {
                        item.Quantity = 0;
                    }
                }
            }

            return chapters;
        }

        // ════════════════════════════════════════════════════════
        // HELPERS NPOI para lectura de .xls
        // ════════════════════════════════════════════════════════

        private static string GetNpoiCellString(NPOI.SS.UserModel.ICell cell)
        {
            // A null cell, a blank, boolean or error cell, and any exception all give an empty
            // string, so callers never receive null.
            if (cell == null) return "";
            try
            {
                // Numbers are formatted with the invariant culture, so 12.5 becomes "12.5" on
                // every machine. Formula cells use their cached result, and only string results
                // are trimmed.
                return cell.CellType switch
                {
                    NPOI.SS.UserModel.CellType.String => cell.StringCellValue?.Trim() ?? "",
                    NPOI.SS.UserModel.CellType.Numeric => cell.NumericCellValue.ToString(CultureInfo.InvariantCulture),
                    NPOI.SS.UserModel.CellType.Formula => cell.CachedFormulaResultType == NPOI.SS.UserModel.CellType.String
                        ? cell.StringCellValue?.Trim() ?? ""
                        : cell.NumericCellValue.ToString(CultureInfo.InvariantCulture),
                    _ => ""
                };
            }
            catch { return ""; }
        }

        private static double GetNpoiCellDouble(NPOI.SS.UserModel.ICell cell)
        {
            // A null cell, an unsupported type and any exception all give 0. A string cell counts
            // only if TryParseNumero accepts it, so "abc" also gives 0.
            if (cell == null) return 0;
            try
            {
                return cell.CellType switch
                {
                    NPOI.SS.UserModel.CellType.Numeric => cell.NumericCellValue,
                    NPOI.SS.UserModel.CellType.Formula => cell.NumericCellValue,
                    NPOI.SS.UserModel.CellType.String => TryParseNumero(cell.StringCellValue, out var v) ? v : 0,
                    _ => 0
                };
            }
            catch { return 0; }
        }
        #endregion

        /// <summary>
        /// UTF8Encoding(true) writes the UTF-8 byte order mark as its preamble.
        /// </summary>
        private static readonly System.Text.Encoding Utf8Bom = new System.Text.UTF8Encoding(true);
        
		/// <summary>
		/// Null and empty values both give an empty field.
		/// </summary>
		private static string EscapeCsv(string value)
		{
			if (string.IsNullOrEmpty(value)) return string.Empty;
			// A value is quoted only when it contains a comma, a quote or a line feed, and its
			// inner quotes are doubled: a"b,c becomes "a""b,c".
			if (value.Contains(',') || value.Contains('"') || value.Contains('\n'))
				return $"\"{value.Replace("\"", "\"\"")}\"";
			return value;
		}

        /// <summary>
        /// The keys are produced lazily, subchapters first and then the chapter's own items, at
        /// every level. Null chapters, items and resources, calculated resources and empty keys are
        /// skipped, and duplicate keys are not removed.
        /// </summary>
        internal static IEnumerable<string> CollectCompositeKeysForExport(
            IEnumerable<BudgetChapter> chs)
        {
            foreach (var ch in chs ?? Enumerable.Empty<BudgetChapter>())
            {
                if (ch == null) continue;
                foreach (var k in CollectCompositeKeysForExport(ch.SubChapters))
                    yield return k;
                foreach (var it in ch.Items ?? new ObservableCollection<BudgetItem>())
                {
                    if (it?.Resources == null) continue;
                    foreach (var r in it.Resources)
                    {
                        if (r == null || r.IsCalculated) continue;
                        var k = MaterialSetTilde.Clave(r.Name);
                        if (k.Length > 0) yield return k;
                    }
                }
            }
        }

        // ============================================================
        // DATOS AGREGADOS PARA ANÁLISIS
        // ============================================================

        /// <summary>
        /// Datos pre-computados del presupuesto para la hoja de análisis:
        /// superficie útil, totales por tipo de recurso, factores y
        /// moneda de conversión.
        /// </summary>
        public class AnalysisExportData
        {
            public double ProjectSquareMeters { get; set; }
            public double TotalMaterial { get; set; }
            public double TotalLabor { get; set; }
            public double TotalEquipment { get; set; }
            public double TotalSubcontract { get; set; }
            public double TotalUnclassified { get; set; }
            public double SubtotalBeforeFactors { get; set; }
            public double OverheadAmount { get; set; }
            public double ProfitAmount { get; set; }
            public double TaxAmount { get; set; }
            public double GrandTotal { get; set; }

            /// <summary>Nombre de la moneda de conversión.</summary>
            public string ConversionCurrencyName { get; set; }
            /// <summary>Factor de la moneda de conversión.</summary>
            public double ConversionCurrencyFactor { get; set; }
            /// <summary>True si se muestra el bloque en la moneda de conversión.</summary>
            public bool ShowInConversionCurrency { get; set; }
        }

        // ============================================================
        // Seccion de Metadata
        // ============================================================
        /// <summary>
        /// Metadata persistente del archivo de presupuesto.
        /// </summary>
        public class BudgetFileMetadata
        {
            public double OverheadPercent { get; set; }
            public double ProfitPercent { get; set; }
            public double TaxPercent { get; set; }
            /// <summary>Superficie útil del proyecto.</summary>
            public double ProjectSquareMeters { get; set; }
            public bool IvaIncludeOverheadProfit { get; set; }
            /// <summary>
            /// The four IVA flags default to true, so a new metadata object applies them to every
            /// resource type until they are set.
            /// </summary>
            public bool IvaApplyMaterial { get; set; } = true;
            public bool IvaApplyLabor { get; set; } = true;
            public bool IvaApplyEquipment { get; set; } = true;
            public bool IvaApplySubcontract { get; set; } = true;
            public string ConversionCurrencyName { get; set; } = string.Empty;
            public double ConversionCurrencyFactor { get; set; }
            public bool ShowInConversionCurrency { get; set; }
            public string SavedAt { get; set; } = string.Empty;
            /// <summary>JSON de factores personalizados.</summary>
            public string CustomFactorsJson { get; set; } = string.Empty;
            /// <summary>JSON de las notas del presupuesto por partida.</summary>
            public string BudgetNotesJson { get; set; } = string.Empty;
            /// <summary>
            /// CashflowJson, EdpMetaJson and BribeniaExportMarkText have no initializer and stay
            /// null, unlike the other string properties, which start empty.
            /// </summary>
            public string CashflowJson { get; set; }
            public string EdpMetaJson { get; set; }
            /// <summary>Totales cacheados del presupuesto exportado. 0 = sin cachear.</summary>
            public double GrandTotalCached { get; set; }
            public double DirectCostCached { get; set; }
            public double OverheadCached { get; set; }
            public double ProfitCached { get; set; }
            public double TaxCached { get; set; }
            public string ProjectName { get; set; } = string.Empty;
            /// <summary>
            /// GUID del proyecto desde el cual se exportó el archivo.
            /// </summary>
            public string ProjectGuid { get; set; } = string.Empty;

            /// <summary>
            /// True si la hoja de metadata existía en el libro y se leyeron sus valores.
            /// </summary>
            public bool BudgetMetaSheetFound { get; set; } = false;

            /// <summary>
            /// Datos de cubierta del presupuesto.
            /// </summary>
            public bool CoverEnabled { get; set; }
            public byte[] Cover3DImageBytes { get; set; }
            /// <summary>Sobreescritura del logo del proyecto en la cubierta.</summary>
            public byte[] CoverLogoOverrideBytes { get; set; }
            public string ClientName { get; set; } = string.Empty;
            public string ProjectStatus { get; set; } = string.Empty;
            /// <summary>
            /// The currency code starts as "CLP" unless it is assigned.
            /// </summary>
            public string CurrencyCode { get; set; } = "CLP";
            public string CreatedDate { get; set; } = string.Empty;
            public string StatusDate { get; set; } = string.Empty;
            public bool CoverShowTotal { get; set; } = true;
            public string CoverCompanyOverride { get; set; } = string.Empty;
            public string CoverContactOverride { get; set; } = string.Empty;
            public string CoverBandColorOverride { get; set; } = string.Empty;
            public string CoverAccentColorOverride { get; set; } = string.Empty;
            public string BribeniaProjectId { get; set; } = string.Empty;
            public string WorkingModelKey { get; set; } = string.Empty;
            public string ModelsSchemaVersion { get; set; } = string.Empty;
            public string BribeniaExportMarkText { get; set; }
            /// <summary>Al abrir: cómo volvieron las identidades de los capítulos (no se guarda).</summary>
            public ChapterIdSheet.Resultado? ChapterIds { get; set; }
        }
        // ============================================================

        /// <summary>
        /// Estado compartido de la escritura de la hoja de presupuesto y sus
        /// métodos auxiliares.
        /// </summary>
        private sealed class WriteSheetState
        {
            /// <summary>
            /// WriteChapter moves through rows with its own ref parameter, while the factor and
            /// closing line writers use the shared row field. The caller has to set row before
            /// calling those writers.
            /// </summary>
            public bool showSubChapters;
            public IXLWorksheet ws;
            public bool showItems;
            public bool showResources;
            /// <summary>
            /// These totals are only ever added to, never reset here. Accumulating the same chapter
            /// twice counts it twice.
            /// </summary>
            public double totalMaterial, totalLabor, totalEquipment, totalSubcontract, totalDirect;
            public int row;

            /// <summary>
            /// grandTotal is read by CustomFactorAmount. Its value at the moment of the call
            /// decides each factor amount.
            /// </summary>
            public double grandTotal;

            // Escribe un capitulo (o subcapitulo segun isRoot) con sus subcapitulos
            // e items anidados, avanzando r; devuelve la fila del subtotal del
            // capitulo, o -1 si el subcapitulo no se escribe.
            internal int WriteChapter(
                BudgetChapter chapter, ref int r, bool isRoot = true)
            {
                // A subchapter is written only when showSubChapters is set. The -1 tells the
                // parent to leave it out of its sum.
                if (!isRoot && !showSubChapters)
                    return -1;

                // The row of the chapter header is kept so that its E, F and G cells can point to
                // the subtotal row once that row is known.
                var chRow = r;
                var label = isRoot ? "Capítulo" : "Subcapítulo";
                ws.Cell(r, 1).Value = chapter.Code;
                ws.Cell(r, 2).Value = label;
                ws.Cell(r, 3).Value = "gl";
                ws.Cell(r, 4).Value = chapter.Name;
                ExportService.StyleChapterRow(ws, r);
                r++;

                var itemResultRows = new List<int>();

                // Subcapitulos anidados
                if (showSubChapters)
                {
                    foreach (var sub in chapter.SubChapters)
                    {
                        // Each written subchapter gives back its subtotal row, which is added to
                        // this chapter's SUM together with the item rows.
                        int subSubtotalRow = WriteChapter(sub, ref r, isRoot: false);
                        if (subSubtotalRow > 0) itemResultRows.Add(subSubtotalRow);
                    }
                }

                if (showItems)
                {
                    foreach (var it in chapter.Items)
                    {
                        var itemRow = r;
                        // Column F of the partida row starts as ComputedUnitCost. When the item
                        // has resources, it is replaced further down by a link to the subtotal
                        // row.
                        ExportService.WriteRow(ws, r, it.Code, "Partida", it.Unit, it.CustomName ?? it.TypeName, it.Quantity, it.ComputedUnitCost);
                        r++;

                        if (showResources)
                        {
                            int firstResourceRow = r;
                            foreach (var res in it.Resources)
                            {
                                string tipo = res.ResourceType switch
                                {
                                    ResourceType.Material => "Material",
                                    ResourceType.Labor => "Mano de obra",
                                    ResourceType.Equipment => "Equipo",
                                    ResourceType.Subcontract => "Subcontrato",
                                    _ => "Otro"
                                };

                                if (res.IsCalculated)
                                {
                                    // Recurso calculado (porcentual): G = (E/100) × F
                                    string resName = res.Name.Length > 15 ? res.Name.Substring(0, 15).ToUpperInvariant() : res.Name.ToUpperInvariant();

                                    ws.Cell(r, 1).Value = resName;
                                    ws.Cell(r, 2).Value = tipo;
                                    ws.Cell(r, 3).Value = res.Unit; // Normalmente %
                                    ws.Cell(r, 4).Value = res.Name;
                                    ws.Cell(r, 5).Value = res.Quantity; // El % aplicado
                                    ws.Cell(r, 6).Value = res.UnitPrice;

                                    // For a calculated resource, G is the percentage in E applied
                                    // to the base in F. With E=5 and F=200000, G is 10000.
                                    ws.Cell(r, 7).FormulaA1 = $"(E{r}/100)*F{r}";
                                    ws.Cell(r, 5).Style.NumberFormat.Format = "#,##0.00";
                                    ws.Cell(r, 6).Style.NumberFormat.Format = "#,##0.00";
                                    ws.Cell(r, 7).Style.NumberFormat.Format = "#,##0.00";
                                }
                                else
                                {
                                    ExportService.WriteRow(ws, r,
                                        res.Name.Length > 15 ? res.Name.Substring(0, 15).ToUpperInvariant() : res.Name.ToUpperInvariant(),
                                        tipo, res.Unit, res.Name, res.Quantity, res.UnitPrice);
                                }
                                ExportService.StyleResourceRow(ws, r);
                                r++;
                            }

                            // SUBTOTAL: suma de los recursos
                            ws.Cell(r, 4).Value = it.Code;
                            ws.Cell(r, 5).Value = it.Quantity;
                            // firstResourceRow < r holds only when at least one resource row was
                            // written. Otherwise F keeps the static computed unit cost.
                            if (it.Resources.Count > 0 && firstResourceRow < r)
                            {
                                // With resources on rows 11 to 13 and the subtotal on row 14, F14
                                // is SUM(G11:G13) and G14 is E14*F14.
                                ws.Cell(r, 6).FormulaA1 = $"SUM(G{firstResourceRow}:G{r - 1})";
                            }
                            else
                            {
                                ws.Cell(r, 6).Value = it.ComputedUnitCost;
                            }
                            ws.Cell(r, 7).FormulaA1 = $"E{r}*F{r}";

                            ws.Cell(r, 6).Style.NumberFormat.Format = "#,##0.00";
                            ws.Cell(r, 7).Style.NumberFormat.Format = "#,##0.00";
                            ExportService.StyleSubtotalRow(ws, r);

                            if (it.Resources.Count > 0)
                            {
                                // Linking the partida's F to the subtotal F makes any edit to a
                                // resource in the sheet flow up to the partida's unit cost.
                                ws.Cell(itemRow, 6).FormulaA1 = $"F{r}";
                            }

                            // With resources shown, the chapter sums the item's subtotal row, not
                            // its partida row.
                            itemResultRows.Add(r);
                            r++; // subtotal

                            // Linea separadora 
                            ws.Row(r).Hide();
                            r++;
                        }
                        else
                        {
                            // Sin recursos: solo la fila de la partida
                            itemResultRows.Add(itemRow);
                        }
                    }
                }

                // ---- Subtotal del capitulo: suma de sus items y subcapitulos ----
                var chSubRow = r;
                ws.Cell(r, 4).Value = chapter.Code;
                ws.Cell(r, 5).Value = 1;
                if (itemResultRows.Count > 0)
                {
                    // The referenced rows are not contiguous, so they are listed one by one, as in
                    // SUM(G12,G20,G31). Hidden items or subchapters have no rows, so their static
                    // totals are added as one figure.
                    var sumRefs = string.Join(",", itemResultRows.Select(pr => $"G{pr}"));
                    // Parts that produced no rows are added as one fixed number. These are items'
                    // TotalCost when showItems is off, and subchapters' Subtotal when
                    // showSubChapters is off. With rows 12 and 20 and 1500.5 hidden, the formula
                    // is SUM(G12,G20,1500.5).
                    double hidden = (showItems ? 0 : chapter.Items.Sum(i => i.TotalCost))
                        + (showSubChapters ? 0 : chapter.SubChapters.Sum(c => c.Subtotal));
                    // The "R" format with the invariant culture keeps the full value and always
                    // uses a dot as the decimal mark. A zero amount is left out of the formula.
                    if (hidden != 0) sumRefs += "," + hidden.ToString("R", CultureInfo.InvariantCulture);
                    ws.Cell(r, 7).FormulaA1 = $"SUM({sumRefs})";
                    // E is 1, so F mirrors G and E times F still equals the subtotal.
                    ws.Cell(r, 6).FormulaA1 = $"G{r}";
                }
                else
                {
                    // When no row was written for any child, the static chapter Subtotal is
                    // written as both the unit cost and the total.
                    ws.Cell(r, 6).Value = chapter.Subtotal;
                    ws.Cell(r, 7).Value = chapter.Subtotal;
                }

                ws.Cell(r, 6).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(r, 7).Style.NumberFormat.Format = "#,##0.00";
                ExportService.StyleSubtotalRow(ws, r);
                ws.Row(r).Style.Font.Bold = true;

                // The header row points to the subtotal row with formulas, so the header shows the
                // same amount even though it was written first.
                ws.Cell(chRow, 7).FormulaA1 = $"G{chSubRow}";
                ws.Cell(chRow, 6).FormulaA1 = $"G{chSubRow}";
                ws.Cell(chRow, 5).Value = 1;
                ws.Cell(chRow, 7).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(chRow, 6).Style.NumberFormat.Format = "#,##0.00";

                // The row counter moves past both the subtotal row and the hidden separator after
                // it. chSubRow is returned so that a parent chapter can sum it.
                r++; // capitulo subtotal
                ws.Row(r).Hide();
                r++; // separator

                return chSubRow;
            }

            // Acumula los totales por tipo de recurso del capitulo y sus subcapitulos.
            internal void AccumulateByResourceType(BudgetChapter ch)
            {
                // The items' per-type totals and TotalCost are added to the shared totals.
                // Subchapters are then visited recursively, so one call per root chapter covers
                // the whole tree.
                foreach (var it in ch.Items)
                {
                    totalMaterial += it.MaterialTotal;
                    totalLabor += it.LaborTotal;
                    totalEquipment += it.EquipmentTotal;
                    totalSubcontract += it.SubcontractTotal;
                    totalDirect += it.TotalCost;
                }
                foreach (var sub in ch.SubChapters)
                    AccumulateByResourceType(sub);
            }

            // Escribe una linea de factor: etiqueta sangrada en D y monto en G, en gris.
            internal void WriteFactorLine(string label, double value)
            {
                // The label is indented by three spaces in D, the amount goes in G, and row then
                // moves down by one.
                ws.Cell(row, 4).Value = "   " + label;
                ws.Cell(row, 7).Value = value;
                ws.Cell(row, 7).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(row, 4).Style.Font.FontColor = XLColor.FromHtml("#444444");
                ws.Cell(row, 7).Style.Font.FontColor = XLColor.FromHtml("#444444");
                row++;
            }

            // Monto de un factor personalizado sobre el grandTotal acumulado.
            internal double CustomFactorAmount(BudgetCustomFactor f) => grandTotal * f.Percent / 100.0;

            // Linea de cierre: etiqueta en D, monto en F y monto por m2 en G
            // (dividido por el divisor de conversion).
            internal void WriteClosingLine(string label, double totalClp, bool bold, bool topBorder, ref AnalysisClosing ctx)
            {
                // The full amount goes in F with no decimals. G shows the amount per square metre
                // after the conversion divisor has been applied.
                ws.Cell(row, 4).Value = label;
                ws.Cell(row, 6).Value = totalClp;
                ws.Cell(row, 6).Style.NumberFormat.Format = "#,##0";
                ws.Cell(row, 6).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                // With a total of 50,000,000, 100 m2 and a divisor of 1, the cell gets 500,000.
                // The division is done in double, so zero m2 gives Infinity or NaN instead of
                // throwing.
                double perM2 = totalClp / ctx.sqm / ctx.conversionDiv;
                ws.Cell(row, 7).Value = perM2;
                // ctx is passed by ref but only read here. The number format for the per-m2 cell
                // comes from ctx.
                ws.Cell(row, 7).Style.NumberFormat.Format = ctx.perM2Format;
                ws.Cell(row, 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                if (bold)
                    ws.Range(row, 4, row, 7).Style.Font.Bold = true;
                if (topBorder)
                    ws.Range(row, 4, row, 7).Style.Border.TopBorder = XLBorderStyleValues.Thin;
                row++;
            }

            // Fila de cierre solo-texto: etiqueta en D y texto en F.
            internal void WriteTextClosingLine(string label, string word)
            {
                // This writes a label with text in F and no per-m2 value, then advances row.
                ws.Cell(row, 4).Value = label;
                ws.Cell(row, 6).Value = word;
                ws.Cell(row, 6).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                row++;
            }
        }

        // Filas de notas pendientes de escribir.
        private struct NotesRowsState
        {
            public List<(string, string, int, string)> notesRows;
        }

        // Contexto de las lineas de cierre: superficie, divisor de conversion y formato por m2.
        private struct AnalysisClosing
        {
            /// <summary>
            /// sqm and conversionDiv are both divisors in WriteClosingLine, and perM2Format is the
            /// number format for its column G.
            /// </summary>
            public double sqm;
            public double conversionDiv;
            public string perM2Format;
        }
    }
}
