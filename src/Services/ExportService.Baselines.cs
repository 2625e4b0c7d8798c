/*
 * Rebuilds named budget baselines from a workbook's "_Baseline" sheet by grouping rows on the name
 * in column 1, in first-seen order. It then attaches resource lines from the optional
 * "_BaselineAPU" sheet to those entries. Each resource row is matched to an entry first by its
 * stored position and then by baseline name, code, name and chapter path. Any exception is logged,
 * and whatever was read before it is returned.
 */
using Bribenia.Models;
using ClosedXML.Excel;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;

namespace Bribenia.Services
{
    public partial class ExportService
    {
        /// <summary>
        /// Lee todas las líneas del baseline embebido en un Excel generado por Bribenia.
        /// Devuelve lista vacía si el archivo no contiene baseline.
        /// </summary>
        public List<BudgetBaseline> ReadBaselines(string filePath)
        {
            var baselines = new List<BudgetBaseline>();
            try
            {
                using var workbook = OpenWorkbook(filePath);
                // Without the sheet, the result is an empty list rather than an error.
                if (!workbook.Worksheets.Contains("_Baseline")) return baselines;

                var ws = workbook.Worksheet("_Baseline");
                // Defaulting to row 1 makes the loop below run zero times on an empty sheet; row 1
                // is treated as a header and skipped.
                int lastRow = ws.LastRowUsed()?.RowNumber() ?? 1;

                // Indexes baselines by name so that rows sharing a name, adjacent or not, land in
                // one baseline.
                var map = new Dictionary<string, BudgetBaseline>();
                for (int r = 2; r <= lastRow; r++)
                {
                    string name = ws.Cell(r, 1).GetString();
                    if (string.IsNullOrWhiteSpace(name)) continue;

                    if (!map.TryGetValue(name, out var bl))
                    {
                        bl = new BudgetBaseline { Name = name };
                        // Only the first row of each name supplies the timestamp. If parsing
                        // fails, ts stays default(DateTime).
                        DateTime.TryParse(ws.Cell(r, 2).GetString(), null,
                            System.Globalization.DateTimeStyles.RoundtripKind, out var ts);
                        bl.Timestamp = ts;
                        map[name] = bl;
                        // List order follows the first appearance of each name, which fixes the
                        // entry positions used by the APU index lookup.
                        baselines.Add(bl);
                    }

                    bl.Entries.Add(new BaselineEntry
                    {
                        Code = ws.Cell(r, 3).GetString(),
                        Name = ws.Cell(r, 4).GetString(),
                        Unit = ws.Cell(r, 5).GetString(),
                        Quantity = GetCellDouble(ws.Cell(r, 6)),
                        UnitCost = GetCellDouble(ws.Cell(r, 7)),
                        Total = GetCellDouble(ws.Cell(r, 8)),
                        ChapterPath = ws.Cell(r, 9).GetString(),
                    });
                }

                // Leer hoja _BaselineAPU si existe
                if (workbook.Worksheets.Contains("_BaselineAPU"))
                {
                    var wsApu = workbook.Worksheet("_BaselineAPU");
                    int apuLastRow = wsApu.LastRowUsed()?.RowNumber() ?? 1;

                    // Crear índice de líneas por (nombre baseline, índice)
                    var entryMap = new Dictionary<(string, int), BaselineEntry>();
                    // También map simple por código+nombre+capítulo para compatibilidad
                    var simpleMap = new Dictionary<(string bl, string code, string name, string ch), BaselineEntry>();
                    // Positions are zero-based per baseline. For example, the third row named "B1"
                    // becomes ("B1", 2).
                    foreach (var bl in baselines)
                    {
                        for (int i = 0; i < bl.Entries.Count; i++)
                        {
                            var entry = bl.Entries[i];
                            entryMap[(bl.Name, i)] = entry;
                            // If two entries share baseline, code, name and chapter, the later one
                            // overwrites the earlier, so fallback matches go to the last such
                            // entry.
                            simpleMap[(bl.Name, entry.Code, entry.Name, entry.ChapterPath)] = entry;
                        }
                    }

                    for (int r = 2; r <= apuLastRow; r++)
                    {
                        string blName = wsApu.Cell(r, 1).GetString();
                        if (string.IsNullOrWhiteSpace(blName)) continue;

                        // Intentar buscar por índice primero
                        BaselineEntry? matchedEntry = null;
                        // Column 13 holds the target entry's position within its baseline. It is
                        // rounded, so 2.0 or 1.6 both select position 2.
                        var idxCell = wsApu.Cell(r, 13);
                        if (!idxCell.IsEmpty())
                        {
                            int idx = (int)Math.Round(GetCellDouble(idxCell));
                            // An index outside the baseline's range leaves matchedEntry null and
                            // drops through to the key lookup.
                            entryMap.TryGetValue((blName, idx), out matchedEntry);
                        }

                        // Fallback a búsqueda por código+nombre+capítulo
                        if (matchedEntry == null)
                        {
                            // The fallback key uses APU columns 2–4, compared exactly as strings
                            // against the entry's code, name and chapter path.
                            var key = (blName, wsApu.Cell(r, 2).GetString(), wsApu.Cell(r, 3).GetString(), wsApu.Cell(r, 4).GetString());
                            simpleMap.TryGetValue(key, out matchedEntry);
                        }

                        // Rows that match no entry are skipped silently.
                        if (matchedEntry != null)
                        {
                            matchedEntry.Resources.Add(new BaselineResource
                            {
                                Code = wsApu.Cell(r, 5).GetString(),
                                Name = wsApu.Cell(r, 6).GetString(),
                                Unit = wsApu.Cell(r, 7).GetString(),
                                Quantity = GetCellDouble(wsApu.Cell(r, 8)),
                                UnitPrice = GetCellDouble(wsApu.Cell(r, 9)),
                                Total = GetCellDouble(wsApu.Cell(r, 10)),
                                Type = wsApu.Cell(r, 11).GetString(),
                                IsCalculated = wsApu.Cell(r, 12).GetString() == "1"
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed, so the caller may receive a partially filled list.
                Bribenia.Helpers.Logger.LogError("[ReadBaselines] Error", ex);
            }

            return baselines;
        }
    }
}
