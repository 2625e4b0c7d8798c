/*
 * Writes a budget workbook in two phases. ExportToExcel first writes the visible sheets to
 * filePath. ClosedXML then reopens that file and adds hidden sidecar sheets for data the visible
 * layout cannot carry: schedule links, element progress, baselines, planning, resource codes,
 * notes, the material set, payment states and similar records. Most sheets are deleted before they
 * are written, so only the current data remains. Rows for items, chapters and resources are keyed
 * by a positional path such as "c0.s1.i2", rebuilt the same way in every recursive pass. The
 * workbook is saved back to the same path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ClosedXML.Excel;
using Bribenia.Helpers;
using Bribenia.Models;
using Bribenia.Services.Publicacion;

namespace Bribenia.Services
{
    public partial class ExportService
    {
        /// <summary>
        /// For baselines, accounts, planningEntries, paymentStates, progressHistory and
        /// diaryEntries, null or an empty set means the matching hidden sheet is deleted and not
        /// recreated. For workCalendar only null has that effect. The linked-model and shared-link
        /// parameters work differently: a non-null raw table takes priority over the live objects.
        /// materialSet is the only argument this method mutates; its contents are replaced with the
        /// recomposed set.
        /// </summary>
        private void SaveToFileRaw(
            IEnumerable<BudgetChapter> chapters,
            string filePath,
            BudgetFileMetadata meta,
            IEnumerable<AccountingAccount>? accounts = null,
            IEnumerable<PlanningEntry>? planningEntries = null,
            WorkCalendar? workCalendar = null,
            bool show5D = false,
            IEnumerable<PaymentState>? paymentStates = null,
            IEnumerable<BudgetBaseline>? baselines = null,
            IEnumerable<ProgressSnapshot>? progressHistory = null,
            IEnumerable<DiaryEntry>? diaryEntries = null,
            IEnumerable<LinkedModelEntry>? linkedModels = null,
            IReadOnlyList<IReadOnlyList<string>>? linkedModelsRaw = null,
            IEnumerable<LinkCompartido>? linksCompartidos = null,
            IReadOnlyList<IReadOnlyList<string>>? linksCompartidosRaw = null,
            IList<MaterialSetSheet.Entrada>? materialSet = null,
            IEnumerable<LinkedModelEntry>? linkedModelsRetirados = null)
        {
            // Una celda que supera el límite de Excel se deja vacía de forma explícita:
            // sin rescate implícito, un valor derramado no vuelve solo.
            static string? Cap(string? s) =>
                ItemIdentitySheet.ExcedeCelda(s)
                    ? ""
                    : s;

            // Dump del receipt del set aceptado: JSON {claveInterna → cantidad}.
            // "" si no hay ninguna cantidad válida.
            static string SerializeRefSnapshot(Dictionary<string, double>? snap)
            {
                // A null or empty dictionary returns "" at once, so an item with no accepted set
                // gets an empty cell rather than "{}".
                if (snap == null || snap.Count == 0) return "";
                try
                {
                    // System.Text.Json rejects NaN and infinities by default, so they are filtered
                    // out first. For example, {"a":2.5,"b":NaN} becomes {"a":2.5}, and a map
                    // holding only NaN values yields "".
                    var clean = snap.Where(kv => double.IsFinite(kv.Value))
                                    .ToDictionary(kv => kv.Key, kv => kv.Value);
                    // Any exception during filtering or serialization is swallowed and yields "",
                    // so one bad snapshot never aborts the save.
                    return clean.Count > 0 ? JsonSerializer.Serialize(clean) : "";
                }
                catch { return ""; }
            }

            // Dump de qué modelo aportó cada cantidad del receipt: JSON {claveInterna → claveDeModelo}.
            static string SerializeRefModelKeys(Dictionary<string, string>? map)
            {
                // Same contract as SerializeRefSnapshot: a null or empty map gives "".
                if (map == null || map.Count == 0) return "";
                try
                {
                    // A pair is dropped if either side is null, empty or whitespace, so
                    // {"k1":"m1","k2":" "} serializes as {"k1":"m1"}. The source is already a
                    // dictionary, so ToDictionary cannot meet a duplicate key here.
                    var clean = map.Where(kv => !string.IsNullOrWhiteSpace(kv.Key)
                                                && !string.IsNullOrWhiteSpace(kv.Value))
                                   .ToDictionary(kv => kv.Key, kv => kv.Value);
                    return clean.Count > 0 ? JsonSerializer.Serialize(clean) : "";
                }
                catch { return ""; }
            }

            // Reuses the caller's collection when it is already an ICollection, otherwise copies
            // it once. This avoids enumerating a lazy sequence more than once during the Excel
            // export.
            ICollection<BudgetChapter> chapterList = chapters as ICollection<BudgetChapter> ?? chapters.ToList();
            // DelLibro yields three values from the chapters and the metadata: a tax amount
            // override, a scope note, and a note passed as taxOnDirectCostFormula. All three go
            // straight into ExportToExcel.
            var (ivaAmountOverride, ivaScopeNote, ivaOverheadProfitNote) = IvaCalculator.DelLibro(chapterList, meta);

            var factors = new List<BudgetCustomFactor>();
            // Custom factors come from a JSON array of objects. A blank string leaves the list
            // empty.
            if (!string.IsNullOrWhiteSpace(meta.CustomFactorsJson))
            {
                try
                {
                    // Parse errors, a root that is not an array, or a property of the wrong type
                    // throw and are swallowed. Elements parsed before the throw stay in the list;
                    // the rest are lost. For example, if the third element has Percent as a
                    // string, only the first two factors are kept.
                    using var doc = JsonDocument.Parse(meta.CustomFactorsJson);
                    foreach (var el in doc.RootElement.EnumerateArray())
                    {
                        // Missing properties default as follows: Name to "", Percent to 0, and
                        // AppliesBeforeTax to true. An element {"Name":"X"} becomes a 0% factor
                        // that applies before tax.
                        factors.Add(new BudgetCustomFactor
                        {
                            Name = el.TryGetProperty("Name", out var n) ? n.GetString() ?? "" : "",
                            Percent = el.TryGetProperty("Percent", out var p) ? p.GetDouble() : 0,
                            AppliesBeforeTax = !el.TryGetProperty("AppliesBeforeTax", out var a) || a.GetBoolean()
                        });
                    }
                }
                catch { }
            }

            // Notas del presupuesto (BudgetNotesJson) → array de strings para la sección
            // "NOTAS DEL PRESUPUESTO" del encabezado de la hoja de Excel.
            var budgetNotes = new List<string>();
            // Same tolerant parsing as the factors: invalid JSON or a non-array root leaves
            // whatever notes were collected before the failure.
            if (!string.IsNullOrWhiteSpace(meta.BudgetNotesJson))
            {
                try
                {
                    using var doc = JsonDocument.Parse(meta.BudgetNotesJson);
                    foreach (var el in doc.RootElement.EnumerateArray())
                    {
                        // Only string elements count. Numbers, objects and blank or whitespace
                        // strings are skipped, so ["a", 3, " ", "b"] gives two notes.
                        if (el.ValueKind == JsonValueKind.String)
                        {
                            string s = el.GetString() ?? "";
                            if (!string.IsNullOrWhiteSpace(s)) budgetNotes.Add(s);
                        }
                    }
                }
                catch { }
            }

            // Exportamos a Excel y luego inyectamos los metadatos como hoja oculta
            ExportToExcel(
                chapterList,
                meta.ProjectName,
                filePath,
                meta.OverheadPercent,
                meta.ProfitPercent,
                meta.TaxPercent,
                "All",
                ivaAmountOverride,
                ivaScopeNote,
                customFactors: factors,
                budgetNotes: budgetNotes,
                taxOnDirectCostFormula: ivaOverheadProfitNote);

            // Abrir con ClosedXML e inyectar metadatos
            using (var wb = OpenWorkbook(filePath))
            {
                // Runs only after ExportToExcel has finished, because the workbook opened here is
                // the file it just wrote. The metadata sheet and the cover-asset sheet are written
                // on every save, whatever the cover setting.
                WriteMetadataSheet(wb, meta);
                CoverPageService.WriteCoverAssetsSheet(wb, meta.Cover3DImageBytes, meta.CoverLogoOverrideBytes);

                // With the cover enabled, the cover is built from the stored company profile plus
                // the per-budget overrides in meta. With it disabled, any "Portada" sheet is
                // deleted, so the saved file has no cover.
                if (meta.CoverEnabled)
                {
                    CompanyProfile company = CoverPageService.LoadCompanyProfile();
                    CoverPageService.CoverData data = CoverPageService.BuildCoverData(
                        meta,
                        company,
                        meta.CoverLogoOverrideBytes,
                        meta.Cover3DImageBytes,
                        meta.CoverShowTotal,
                        meta.CoverCompanyOverride,
                        meta.CoverContactOverride);
                    CoverPageService.WriteCoverSheet(wb, data);
                }
                else if (wb.Worksheets.Contains("Portada"))
                {
                    // Deleting by name only after the Contains check avoids touching a workbook
                    // that never had a cover sheet.
                    wb.Worksheets.Delete("Portada");
                }

                // The links sheet is rebuilt from scratch on every save, so rows for items that no
                // longer have a schedule link disappear.
                if (wb.Worksheets.Contains("_ItemLinks"))
                    wb.Worksheets.Delete("_ItemLinks");

                var linksWs = wb.Worksheets.Add("_ItemLinks");
                // Row 1 holds 27 fixed headers. Every data row below writes the same column
                // numbers, so a header and its data column must move together.
                linksWs.Cell(1, 1).Value = "ItemCode";
                linksWs.Cell(1, 2).Value = "ScheduleIdValue";
                linksWs.Cell(1, 3).Value = "ScheduleName";
                linksWs.Cell(1, 4).Value = "RowValues";
                linksWs.Cell(1, 5).Value = "TypeName";
                linksWs.Cell(1, 6).Value = "Category";
                linksWs.Cell(1, 7).Value = "ColumnName";
                linksWs.Cell(1, 8).Value = "RowKey";
                linksWs.Cell(1, 9).Value = "LinkedElementIds";
                linksWs.Cell(1, 10).Value = "RowIndex";
                linksWs.Cell(1, 11).Value = "QuantityFormula";
                linksWs.Cell(1, 12).Value = "LinkedBaseQuantity";
                linksWs.Cell(1, 13).Value = "Notes";
                linksWs.Cell(1, 14).Value = "RowHash";
                linksWs.Cell(1, 15).Value = "ColumnIndex";
                linksWs.Cell(1, 16).Value = "MaterialIds";
                linksWs.Cell(1, 17).Value = "MergedScheduleIds";
                linksWs.Cell(1, 18).Value = "ElementUniqueIds";     // StableRef (UniqueId) por elemento del vínculo
                linksWs.Cell(1, 19).Value = "AcceptedRefSnapshot";  // receipt JSON {claveInterna → cantidad} — el SET
                linksWs.Cell(1, 20).Value = "ScheduleUniqueId";     // UniqueId de la tabla de origen
                linksWs.Cell(1, 21).Value = "ItemPath";             // ruta de la partida
                linksWs.Cell(1, 22).Value = "ElementBreakdownJson"; // desglose por elemento del vínculo ({"2208141":1,...})
                linksWs.Cell(1, 23).Value = "IdentityResolved";     // 1 = identidad del enlace resuelta
                linksWs.Cell(1, 24).Value = "ModelKey";             // clave del modelo de origen del vínculo
                linksWs.Cell(1, 25).Value = "RefModelKeys";
                linksWs.Cell(1, 26).Value = "LinkSeal";             // sello del vínculo con su tabla (SelloDeEnlace)
                linksWs.Cell(1, 27).Value = "ColumnFieldId";        // campo de la tabla que da la cantidad

                // Shared with SaveLinksRecursive through the closure. Every written link advances
                // it by one, so after the walk linkRow - 2 equals the number of link rows.
                int linkRow = 2;
                var chapList = chapters.ToList(); // materializa la colección que se recorre en las hojas ocultas

                // Identidad del enlace (IDs de Revit y UniqueIds del vínculo) que no cabe en
                // una celda: no se poda ni se pierde, se guarda completa partida en bloques
                // en `_ItemIdentity` y se reensambla al reabrir. Se acumula aquí y se
                // escribe tras el bucle.
                var identidadDesbordada = new List<ItemIdentitySheet.OverflowValue>();

                // Recorre TODOS los capítulos y sus subcapítulos.
                void SaveLinksRecursive(BudgetChapter chapter, string parentPath)
                {
                    // Subchapters are written before the chapter's own items. The path depends
                    // only on indices, not on write order. For example, item 2 of subchapter 1 of
                    // chapter 0 is "c0.s1.i2".
                    for (int s = 0; s < chapter.SubChapters.Count; s++)
                        SaveLinksRecursive(chapter.SubChapters[s], parentPath + ".s" + s);
                    for (int i = 0; i < chapter.Items.Count; i++)
                    {
                        var item = chapter.Items[i];
                        // Only items with a source schedule id are links. Unlinked items write no
                        // row, so row numbers do not match item positions.
                        if (item.SourceScheduleIdValue == null) continue;

                        // Identidad única de la partida (ruta capítulo/ítem): distingue
                        // partidas que comparten el mismo código.
                        string itemPath = parentPath + ".i" + i;

                        // The same itemPath goes in column 21. Two items sharing a code can still
                        // be told apart through it.
                        linksWs.Cell(linkRow, 1).Value = item.Code;
                        linksWs.Cell(linkRow, 2).Value = item.SourceScheduleIdValue ?? -1L;
                        linksWs.Cell(linkRow, 3).Value = item.SourceScheduleName;
                        // Schedule row values are joined with tabs, and an empty or null array
                        // becomes "". Element ids below use commas instead.
                        linksWs.Cell(linkRow, 4).Value = item.SourceRowValues != null && item.SourceRowValues.Length > 0
                            ? string.Join("\t", item.SourceRowValues) : "";
                        linksWs.Cell(linkRow, 5).Value = item.TypeName;
                        linksWs.Cell(linkRow, 6).Value = item.Category;
                        linksWs.Cell(linkRow, 7).Value = item.SourceColumnName;
                        linksWs.Cell(linkRow, 8).Value = item.SourceRowKey;
                        // The element ids and the UniqueIds are two parallel lists for the same
                        // linked elements. They are joined separately and written to columns 9 and
                        // 18.
                        string eids = item.LinkedElementIds.Count > 0
                            ? string.Join(",", item.LinkedElementIds) : "";
                        string uids = item.LinkedElementUniqueIds != null && item.LinkedElementUniqueIds.Count > 0
                            ? string.Join(",", item.LinkedElementUniqueIds) : "";
                        // Si alguna de las dos listas excede la celda, ambas van completas a
                        // `_ItemIdentity` (ItemIdentitySheet) y sus celdas quedan vacías.
                        if (ItemIdentitySheet.ExcedeCelda(eids) ||
                            ItemIdentitySheet.ExcedeCelda(uids))
                        {
                            // Both lists are stored under the same itemPath, tagged "eids" and
                            // "uids", even when only one of them is too long.
                            identidadDesbordada.Add(new ItemIdentitySheet.OverflowValue(itemPath, "eids", eids));
                            identidadDesbordada.Add(new ItemIdentitySheet.OverflowValue(itemPath, "uids", uids));
                            // The log call sits in its own try/catch, so a logging failure cannot
                            // interrupt the save. The count is taken from LinkedElementIds.
                            try { Logger.Log($"[Save] '{item.CustomName ?? item.Code}': identidad ({item.LinkedElementIds.Count} elementos) no entra en una celda → eids+uids van completos a _ItemIdentity."); } catch { }
                            // Clearing both strings here means columns 9 and 18 are written empty
                            // for an overflowed item. The full values live only in the collected
                            // overflow list.
                            eids = "";
                            uids = "";
                        }
                        linksWs.Cell(linkRow, 9).Value = eids;
                        linksWs.Cell(linkRow, 10).Value = item.SourceRowIndex;
                        linksWs.Cell(linkRow, 11).Value = item.QuantityFormula;
                        linksWs.Cell(linkRow, 12).Value = item.LinkedBaseQuantity;
                        linksWs.Cell(linkRow, 13).Value = item.Notes;
                        linksWs.Cell(linkRow, 14).Value = item.SourceRowHash;
                        linksWs.Cell(linkRow, 15).Value = item.SourceColumnIndex;
                        // MaterialIds y MergedScheduleIds: si exceden la celda quedan vacías (Cap).
                        linksWs.Cell(linkRow, 16).Value = Cap(item.SourceMaterialIds != null && item.SourceMaterialIds.Count > 0 ? string.Join(",", item.SourceMaterialIds) : "");
                        linksWs.Cell(linkRow, 17).Value = Cap(item.MergedScheduleIds != null && item.MergedScheduleIds.Count > 0 ? string.Join(",", item.MergedScheduleIds) : "");
                        // uids may have been cleared by the overflow branch above. In that case
                        // this cell is empty on purpose.
                        linksWs.Cell(linkRow, 18).Value = uids;
                        // The snapshot goes through SerializeRefSnapshot and then Cap, so
                        // non-finite quantities are dropped and an over-long JSON becomes an empty
                        // cell. Unlike the identity lists, it is not moved to the overflow list.
                        linksWs.Cell(linkRow, 19).Value = Cap(SerializeRefSnapshot(item.AcceptedRefValues));
                        linksWs.Cell(linkRow, 20).Value = item.SourceScheduleUniqueId ?? "";
                        linksWs.Cell(linkRow, 21).Value = itemPath;
                        // Desglose por elemento del vínculo; si excede la celda va completo a
                        // _ItemIdentity, nunca truncado a medio JSON.
                        string bkJson = SubtotalGroupResolver.SerializeBreakdown(item.LinkedElementBreakdown);
                        // The breakdown is serialized once and tested against the cell limit. An
                        // over-long JSON is stored whole under the tag "bkdn" and its cell stays
                        // "".
                        if (ItemIdentitySheet.ExcedeCelda(bkJson))
                        {
                            identidadDesbordada.Add(new ItemIdentitySheet.OverflowValue(itemPath, "bkdn", bkJson));
                            bkJson = "";
                        }
                        linksWs.Cell(linkRow, 22).Value = bkJson;
                        // Written as the text "1" or "0" rather than as a boolean cell value.
                        linksWs.Cell(linkRow, 23).Value = item.IdentityResolved ? "1" : "0";
                        linksWs.Cell(linkRow, 24).Value = item.SourceModelKey ?? "";
                        // JSON {claveInterna → claveDeModelo}: qué modelo aportó cada cantidad del receipt.
                        linksWs.Cell(linkRow, 25).Value = Cap(SerializeRefModelKeys(item.RefModelKeys));
                        linksWs.Cell(linkRow, 26).Value = item.SourceLinkSeal ?? "";
                        // A null field id gives "". Otherwise it is formatted with the invariant
                        // culture, so the text does not depend on the machine's regional settings.
                        linksWs.Cell(linkRow, 27).Value = item.SourceColumnFieldId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
                        linkRow++;
                    }
                }
                // Top-level chapters get the path prefix "c" plus their index. Subchapters and
                // items extend it inside the recursion.
                for (int c = 0; c < chapList.Count; c++)
                    SaveLinksRecursive(chapList[c], "c" + c);
                linksWs.Hide();

                // `_ItemIdentity` se escribe tras recorrer todas las partidas.
                ItemIdentitySheet.Write(wb, identidadDesbordada);
                // ItemIdentitySheet.Write, just above, is called even when nothing overflowed.
                // This log line appears only when at least one value was stored in parts; each
                // item that overflows adds two or three values.
                if (identidadDesbordada.Count > 0)
                {
                    try { Logger.Log($"[Save] _ItemIdentity: {identidadDesbordada.Count} valor(es) de identidad guardados por partes."); } catch { }
                }

                // Hoja oculta: avance por ElementId de cada partida. Col A = código,
                // Col B/C = ids y porcentajes separados por coma, Col D = ruta de la
                // partida (no se hereda el avance de otra partida de mismo código).
                if (wb.Worksheets.Contains("_ElementProgress"))
                    wb.Worksheets.Delete("_ElementProgress");
                // The progress sheet follows the same rule as the links sheet: delete the old one,
                // then add a fresh one.
                var progWs = wb.Worksheets.Add("_ElementProgress");
                progWs.Cell(1, 1).Value = "ItemCode";
                progWs.Cell(1, 2).Value = "ElementIds";
                progWs.Cell(1, 3).Value = "ProgressPercents";
                progWs.Cell(1, 4).Value = "ItemPath";
                // Modelo al que pertenecen estos ElementId: con varios modelos vinculados
                // un ElementId solo identifica un elemento dentro de SU modelo.
                progWs.Cell(1, 5).Value = "ModelKey";
                // progWs and progRow must be assigned before the first call, because
                // SaveProgressRecursive captures both. A local function may be called before its
                // declaration, but definite assignment still applies.
                int progRow = 2;
                for (int c = 0; c < chapList.Count; c++)
                    SaveProgressRecursive(chapList[c], "c" + c);
                // ElementProgressHistorySheet.Write receives the same materialized chapter list
                // used for the path-keyed passes.
                progWs.Hide();
                // Historial de avance por elemento: columnas del índice y hoja propia.
                ElementProgressHistorySheet.Write(wb, chapList);

                // This walk has the same shape as the links walk: subchapters first, then items,
                // with the same "c0.s1.i2" paths. Rows here therefore refer to items by the same
                // identity as the other sidecars.
                void SaveProgressRecursive(BudgetChapter chapter, string parentPath)
                {
                    for (int s = 0; s < chapter.SubChapters.Count; s++)
                        SaveProgressRecursive(chapter.SubChapters[s], parentPath + ".s" + s);
                    for (int i = 0; i < chapter.Items.Count; i++)
                    {
                        var item = chapter.Items[i];
                        // Items with no progress map, or an empty one, write no row.
                        if (item.ElementProgress == null || item.ElementProgress.Count == 0) continue;
                        progWs.Cell(progRow, 1).Value = item.Code;
                        // Ids and percents are paired by position in the two comma lists. Each
                        // percent uses "F2" with the invariant culture. For example, {101: 50,
                        // 102: 100} gives "101,102" and "50.00,100.00".
                        progWs.Cell(progRow, 2).Value = string.Join(",",
                            item.ElementProgress.Keys.Select(k => k.ToString()));
                        progWs.Cell(progRow, 3).Value = string.Join(",",
                            item.ElementProgress.Values.Select(v =>
                                v.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)));
                        // Identidad única de la partida.
                        progWs.Cell(progRow, 4).Value = parentPath + ".i" + i;
                        // A null model key is stored as "". The ids in column B belong to that
                        // single model.
                        progWs.Cell(progRow, 5).Value = item.ElementProgressModelKey ?? "";
                        progRow++;
                    }
                }

                // Hoja oculta: baselines (snapshots del presupuesto base)
                if (wb.Worksheets.Contains("_Baseline"))
                    wb.Worksheets.Delete("_Baseline");
                // Null or empty baselines leave the sheet deleted. A baseline with no entries
                // writes no rows.
                if (baselines != null)
                {
                    // Writes one row per baseline entry, not per baseline. The name and timestamp
                    // repeat on every row of the same baseline.
                    var blVal = baselines.ToList();
                    if (blVal.Count > 0)
                    {
                        var blWs = wb.Worksheets.Add("_Baseline");
                        string[] headers = { "BaselineName", "BaselineDate", "Code", "Name", "Unit",
                                             "Quantity", "UnitCost", "Total", "ChapterPath" };
                        for (int c = 0; c < headers.Length; c++) blWs.Cell(1, c + 1).Value = headers[c];
                        int br = 2;
                        foreach (var bl in blVal)
                        {
                            foreach (var en in bl.Entries)
                            {
                                blWs.Cell(br, 1).Value = bl.Name;
                                // The "o" round-trip format keeps the full date, time and offset
                                // information of the timestamp.
                                blWs.Cell(br, 2).Value = bl.Timestamp.ToString("o");
                                blWs.Cell(br, 3).Value = en.Code;
                                blWs.Cell(br, 4).Value = en.Name;
                                blWs.Cell(br, 5).Value = en.Unit;
                                blWs.Cell(br, 6).Value = en.Quantity;
                                blWs.Cell(br, 7).Value = en.UnitCost;
                                blWs.Cell(br, 8).Value = en.Total;
                                blWs.Cell(br, 9).Value = en.ChapterPath;
                                br++;
                            }
                        }
                        blWs.Hide();
                    }
                }

                // Hoja oculta: APUs congelados (BaselineResource) — análisis completo del
                // presupuesto base en tabla plana (una fila por insumo). BaselineName/
                // ItemCode/ItemName/ChapterPath se repiten por fila para poder unir cada
                // insumo con su partida y su baseline. _Baseline (la foto de la partida)
                // queda intacto — este es el detalle por recurso.
                if (wb.Worksheets.Contains("_BaselineAPU"))
                    wb.Worksheets.Delete("_BaselineAPU");
                if (baselines != null)
                {
                    // Only baselines with at least one entry that has resources are written.
                    // Within those, entries without resources produce no rows.
                    var baselinesWithApu = baselines.Where(b => b.Entries.Any(e => e.Resources.Count > 0)).ToList();
                    if (baselinesWithApu.Count > 0)
                    {
                        var apuWs = wb.Worksheets.Add("_BaselineAPU");
                        string[] apuHeaders = { "BaselineName", "ItemCode", "ItemName", "ChapterPath",
                                                "ResCode", "ResName", "ResUnit", "ResQty",
                                                "ResPrice", "ResTotal", "ResType", "IsCalc",
                                                "EntryIdx" };
                        for (int c = 0; c < apuHeaders.Length; c++) apuWs.Cell(1, c + 1).Value = apuHeaders[c];
                        int ar = 2;
                        foreach (var bl in baselinesWithApu)
                        {
                            // ie counts every entry, including those without resources, so
                            // EntryIdx is the real index in bl.Entries. For entries [A with no
                            // resources, B with two resources], both rows get EntryIdx 1.
                            for (int ie = 0; ie < bl.Entries.Count; ie++)
                            {
                                var en = bl.Entries[ie];
                                foreach (var rs in en.Resources)
                                {
                                    apuWs.Cell(ar, 1).Value = bl.Name;
                                    apuWs.Cell(ar, 2).Value = en.Code;
                                    apuWs.Cell(ar, 3).Value = en.Name;
                                    apuWs.Cell(ar, 4).Value = en.ChapterPath;
                                    apuWs.Cell(ar, 5).Value = rs.Code;
                                    apuWs.Cell(ar, 6).Value = rs.Name;
                                    apuWs.Cell(ar, 7).Value = rs.Unit;
                                    apuWs.Cell(ar, 8).Value = rs.Quantity;
                                    apuWs.Cell(ar, 9).Value = rs.UnitPrice;
                                    apuWs.Cell(ar, 10).Value = rs.Total;
                                    apuWs.Cell(ar, 11).Value = rs.Type;
                                    apuWs.Cell(ar, 12).Value = rs.IsCalculated ? "1" : "0";
                                    apuWs.Cell(ar, 13).Value = ie; // índice de la partida en bl.Entries
                                    ar++;
                                }
                            }
                        }
                        apuWs.Hide();
                    }
                }

                // Hoja oculta: catálogo maestro de cuentas
                if (wb.Worksheets.Contains("_Accounts"))
                    wb.Worksheets.Delete("_Accounts");
                // Accounts are written only when the list is non-empty; otherwise the sheet is
                // just deleted.
                if (accounts != null)
                {
                    var acVal = accounts.ToList();
                    if (acVal.Count > 0)
                    {
                        var acWs = wb.Worksheets.Add("_Accounts");
                        acWs.Cell(1, 1).Value = "Code"; acWs.Cell(1, 2).Value = "Name"; acWs.Cell(1, 3).Value = "Cost";
                        // Account a lands on row a + 2, right below the single header row.
                        for (int a = 0; a < acVal.Count; a++)
                        {
                            acWs.Cell(a + 2, 1).Value = acVal[a].Code;
                            acWs.Cell(a + 2, 2).Value = acVal[a].Name;
                            acWs.Cell(a + 2, 3).Value = acVal[a].Cost;
                        }
                        acWs.Hide();
                    }
                }

                // Hoja oculta: planificación
                if (wb.Worksheets.Contains("_Planning"))
                    wb.Worksheets.Delete("_Planning");
                // Planning rows follow the input order; row p + 2 holds entry p.
                if (planningEntries != null)
                {
                    var plVal = planningEntries.ToList();
                    if (plVal.Count > 0)
                    {
                        var plWs = wb.Worksheets.Add("_Planning");
                        plWs.Cell(1, 1).Value = "RowId"; plWs.Cell(1, 2).Value = "Code";
                        plWs.Cell(1, 3).Value = "Workers"; plWs.Cell(1, 4).Value = "Predecessors";
                        plWs.Cell(1, 5).Value = "ProgressPercent";
                        plWs.Cell(1, 6).Value = "IsManualDates";
                        plWs.Cell(1, 7).Value = "ManualStart"; plWs.Cell(1, 8).Value = "ManualEnd";
                        plWs.Cell(1, 9).Value = "BaselineStart"; plWs.Cell(1, 10).Value = "BaselineEnd";
                        plWs.Cell(1, 11).Value = "Duration"; plWs.Cell(1, 12).Value = "Phase";
                        plWs.Cell(1, 13).Value = "StableId"; plWs.Cell(1, 14).Value = "IsMilestone";
                        plWs.Cell(1, 15).Value = "MilestoneName";
                        plWs.Cell(1, 16).Value = "AnchorStableId";
                        for (int p = 0; p < plVal.Count; p++)
                        {
                            var pe = plVal[p];
                            plWs.Cell(p + 2, 1).Value = pe.RowId;
                            plWs.Cell(p + 2, 2).Value = pe.ItemCode;
                            plWs.Cell(p + 2, 3).Value = pe.Workers;
                            plWs.Cell(p + 2, 4).Value = pe.Predecessors;
                            plWs.Cell(p + 2, 5).Value = pe.ProgressPercent;
                            plWs.Cell(p + 2, 6).Value = pe.IsManualDates;
                            // The four optional dates use "yyyy-MM-dd", and a missing date becomes
                            // "".
                            plWs.Cell(p + 2, 7).Value = pe.StartDate?.ToString("yyyy-MM-dd") ?? "";
                            plWs.Cell(p + 2, 8).Value = pe.EndDate?.ToString("yyyy-MM-dd") ?? "";
                            plWs.Cell(p + 2, 9).Value = pe.BaselineStart?.ToString("yyyy-MM-dd") ?? "";
                            plWs.Cell(p + 2, 10).Value = pe.BaselineEnd?.ToString("yyyy-MM-dd") ?? "";
                            plWs.Cell(p + 2, 11).Value = pe.Duration;
                            plWs.Cell(p + 2, 12).Value = pe.Phase;
                            plWs.Cell(p + 2, 13).Value = pe.StableId;
                            plWs.Cell(p + 2, 14).Value = pe.IsMilestone;
                            // The name is stored only for milestones. Regular activities write ""
                            // in column 15.
                            plWs.Cell(p + 2, 15).Value = pe.IsMilestone ? pe.Name : "";
                            plWs.Cell(p + 2, 16).Value = pe.AnchorStableId;
                        }
                        plWs.Hide();
                    }
                }
                // Zonas y etapas, restricciones de fecha y plazos: hojas ocultas junto a _Planning.
                var planList = planningEntries?.ToList() ?? new List<PlanningEntry>();
                // planList is an empty list when planningEntries is null, so both sheet writers
                // are always called, even for an empty plan.
                PlanningClassificationSheet.Write(wb, planList);
                PlanningConstraintSheet.Write(wb, planList);

                // Hoja oculta: código, cuenta, base de cálculo, grupo y fecha del precio de
                // cada recurso del APU. Solo se escribe si algún recurso tiene alguno de
                // esos datos.
                if (wb.Worksheets.Contains("_ResourceCodes"))
                    wb.Worksheets.Delete("_ResourceCodes");
                // Decides up front whether the sheet is needed. A resource qualifies with a
                // positive code number, an account code, a calculation base on a calculated
                // resource, a group, or a price date.
                bool hayCodigos = chapList.SelectMany(c => c.GetAllItems()).SelectMany(i => i.Resources)
                    .Any(r => r.CodeNumber > 0 || !string.IsNullOrEmpty(r.AccountCode)
                              || (r.IsCalculated && !string.IsNullOrEmpty(r.CalculationBase))
                              // Un recurso con solo grupo o fecha del precio también se persiste.
                              || !string.IsNullOrWhiteSpace(r.Grupo)
                              || !string.IsNullOrWhiteSpace(r.FechaDelPrecio));
                // When no resource qualifies, the old sheet has already been deleted and no new
                // one is created.
                if (hayCodigos)
                {
                    var codesWs = wb.Worksheets.Add("_ResourceCodes");
                    codesWs.Cell(1, 1).Value = "ItemCode";
                    codesWs.Cell(1, 2).Value = "ResourceIndex";
                    codesWs.Cell(1, 3).Value = "CodeNumber";
                    // Col D: ruta de la partida — ubica SUS códigos sin heredar los de una
                    // partida de mismo código.
                    codesWs.Cell(1, 4).Value = "ItemPath";
                    // Col E: llave de unión a la cuenta del mapeo de costos.
                    codesWs.Cell(1, 5).Value = "AccountCode";
                    // Col F: base de cálculo de la fórmula, para que al reabrir siga conectada
                    // a su recurso. Col G: Grupo y Col H: fecha del precio.
                    codesWs.Cell(1, 6).Value = "CalcBase";
                    codesWs.Cell(1, 7).Value = "Grupo";
                    codesWs.Cell(1, 8).Value = "FechaPrecio";
                    // Like progRow above, codeRow is shared with the local walk and advances only
                    // for rows actually written.
                    int codeRow = 2;
                    void SaveResourceCodesRecursive(BudgetChapter chapter, string parentPath)
                    {
                        for (int s = 0; s < chapter.SubChapters.Count; s++)
                            SaveResourceCodesRecursive(chapter.SubChapters[s], parentPath + ".s" + s);
                        for (int i = 0; i < chapter.Items.Count; i++)
                        {
                            var item = chapter.Items[i];
                            string path = parentPath + ".i" + i;
                            // r2 is the resource's index in item.Resources. Skipped resources
                            // leave gaps: with only resource 0 and resource 3 qualifying, the rows
                            // carry ResourceIndex 0 and 3.
                            for (int r2 = 0; r2 < item.Resources.Count; r2++)
                            {
                                var res = item.Resources[r2];
                                // Un recurso calculado con base de cálculo se persiste aunque
                                // no tenga código.
                                bool esReferencia = res.IsCalculated
                                    && !string.IsNullOrEmpty(res.CalculationBase);
                                // The group is stored in normalized form and the price date is
                                // trimmed. The skip test below uses these cleaned values.
                                string grp = GrupoDeRecurso.Normalizar(res.Grupo);
                                string fecha = (res.FechaDelPrecio ?? "").Trim();
                                // A resource is skipped only when all of these are absent: a code
                                // number above zero, an account code, a calculation base on a
                                // calculated resource, a group and a price date.
                                if (res.CodeNumber <= 0 && string.IsNullOrEmpty(res.AccountCode)
                                    && !esReferencia && grp.Length == 0 && fecha.Length == 0)
                                    continue;
                                codesWs.Cell(codeRow, 1).Value = item.Code;
                                codesWs.Cell(codeRow, 2).Value = r2;
                                codesWs.Cell(codeRow, 3).Value = res.CodeNumber;   // 0 si vacío
                                codesWs.Cell(codeRow, 4).Value = path;
                                codesWs.Cell(codeRow, 5).Value = res.AccountCode ?? "";
                                // The calculation base is written only for calculated resources. A
                                // base left on a non-calculated resource is stored as "".
                                codesWs.Cell(codeRow, 6).Value = esReferencia ? res.CalculationBase : "";
                                codesWs.Cell(codeRow, 7).Value = grp;
                                codesWs.Cell(codeRow, 8).Value = fecha;
                                codeRow++;
                            }
                        }
                    }
                    for (int c = 0; c < chapList.Count; c++)
                        SaveResourceCodesRecursive(chapList[c], "c" + c);
                    codesWs.Hide();
                }

                // Hoja oculta _Notes: notas de los agrupadores (BudgetChapter.Note), de las
                // partidas (BudgetItem.Notes) y de los recursos del APU (BudgetResource.Note).
                if (wb.Worksheets.Contains("_Notes"))
                    wb.Worksheets.Delete("_Notes");
                {
                    // Kind is "C" for a chapter, "I" for an item and "R" for a resource. Res is -1
                    // for chapters and items, and the resource index for "R" rows.
                    var noteRows = new List<(string Kind, string Path, int Res, string Text)>();
                    void CollectNotesRecursive(BudgetChapter chapter, string parentPath)
                    {
                        // A chapter note uses the chapter's own path, such as "c0.s1", without an
                        // ".i" segment. It is added before recursing, so a parent's note comes
                        // before its children's notes.
                        if (!string.IsNullOrWhiteSpace(chapter.Note))
                            noteRows.Add(("C", parentPath, -1, chapter.Note));
                        for (int s = 0; s < chapter.SubChapters.Count; s++)
                            CollectNotesRecursive(chapter.SubChapters[s], parentPath + ".s" + s);
                        for (int i = 0; i < chapter.Items.Count; i++)
                        {
                            string path = parentPath + ".i" + i;
                            var item = chapter.Items[i];
                            // La nota propia de la partida se persiste junto a las de
                            // agrupador y recurso.
                            if (!string.IsNullOrWhiteSpace(item.Notes))
                                noteRows.Add(("I", path, -1, item.Notes));
                            // Resource notes use the item path plus their index. Blank notes are
                            // skipped, so gaps in ResIdx are expected.
                            for (int r = 0; r < item.Resources.Count; r++)
                            {
                                if (!string.IsNullOrWhiteSpace(item.Resources[r].Note))
                                    noteRows.Add(("R", path, r, item.Resources[r].Note));
                            }
                        }
                    }
                    // Notes are collected in memory first, so an empty collection can skip the
                    // sheet entirely.
                    for (int c = 0; c < chapList.Count; c++)
                        CollectNotesRecursive(chapList[c], "c" + c);
                    // With no notes anywhere, the sheet stays deleted. Item notes are also in
                    // column 13 of the links sheet, but only for linked items.
                    if (noteRows.Count > 0)
                    {
                        var notesWs = wb.Worksheets.Add("_Notes");
                        notesWs.Cell(1, 1).Value = "Kind";
                        notesWs.Cell(1, 2).Value = "Path";
                        notesWs.Cell(1, 3).Value = "ResIdx";
                        notesWs.Cell(1, 4).Value = "Note";
                        int nr = 2;
                        foreach (var row in noteRows)
                        {
                            notesWs.Cell(nr, 1).Value = row.Kind;
                            notesWs.Cell(nr, 2).Value = row.Path;
                            notesWs.Cell(nr, 3).Value = row.Res;
                            notesWs.Cell(nr, 4).Value = row.Text;
                            nr++;
                        }
                        notesWs.Hide();
                    }
                }

                // === Conjunto de materiales + ids por partida (sidecars) ==============
                // `materialSet` es el snapshot vigente: se recompone contra las claves
                // tildadas en el modelo y se devuelve vía Clear+Add (misma referencia);
                // las destildadas que valga conservar se guardan DESTILDADAS.
                {
                    // The set is rebuilt in three passes. vistas ensures each key appears once
                    // across all of them, and orden numbers entries consecutively in their final
                    // order. For example: current [A ticked, B unticked but kept, C ticked] and
                    // ticked keys {A, C, D} give A=0, C=1, D=2 (new, no photo) and B=3 (out of the
                    // set).
                    var setActual = materialSet ?? new List<MaterialSetSheet.Entrada>();
                    var usadas = MaterialSetTilde.ClavesTildadas(chapList);
                    var ordenado = new List<MaterialSetSheet.Entrada>();
                    var vistas = new HashSet<string>(StringComparer.Ordinal);
                    int orden = 0;
                    // 1) Componentes del set aceptado vigentes — su foto se conserva EXACTA.
                    foreach (var e in setActual)
                    {
                        // Null entries are skipped. Ticked entries keep their existing order
                        // relative to each other and their photo; only Orden and EnElSet change.
                        if (e == null || !usadas.Contains(e.Clave)) continue;
                        if (vistas.Add(e.Clave)) ordenado.Add(e with { Orden = orden++, EnElSet = true });
                    }
                    // 2) Materiales tildados sin entrada previa: fila nueva sin foto.
                    foreach (var clave in ClavesEnOrdenDeAparicion(chapList))
                    {
                        // A key already placed in pass 1 fails vistas.Add and is not added twice.
                        // New keys follow the order in which they appear in the chapters.
                        if (!usadas.Contains(clave)
                            || !vistas.Add(clave)) continue;
                        // New entries take their display name from the chapters and start without
                        // a photo.
                        ordenado.Add(new MaterialSetSheet.Entrada(
                            clave, NombreDelMaterial(chapList, clave), orden++, Foto: null, EnElSet: true));
                    }
                    // 3) Destildadas que valga conservar.
                    foreach (var e in setActual)
                    {
                        if (e == null || usadas.Contains(e.Clave)) continue;
                        // An unticked entry that ValeConservarDestildada rejects is dropped from
                        // both the sheet and the caller's list.
                        if (!MaterialSetSheet.ValeConservarDestildada(e)) continue;
                        if (vistas.Add(e.Clave)) ordenado.Add(e with { Orden = orden++, EnElSet = false });
                    }

                    // The sheet is written from the recomposed list before the caller's list is
                    // updated. Both end up with the same entries in the same order.
                    MaterialSetSheet.Write(wb, ordenado);
                    // Without a caller list, the result is only written to the sheet. With one,
                    // its contents are swapped in place and the reference stays the same.
                    if (materialSet != null)
                    {
                        materialSet.Clear();
                        foreach (var e in ordenado) materialSet.Add(e);
                    }
                    // ItemIdSheet and ItemFormulaSheet receive the same chapter list as the
                    // path-keyed passes above.
                    ItemIdSheet.Write(wb, chapList);
                    // Identidad y cálculo por partida: con varias partidas de mismo código
                    // el emparejamiento por código se quedaba con la última.
                    ItemFormulaSheet.Write(wb, chapList);
                    // A non-null raw table takes priority. Only without it are the live linked
                    // models and the retired ones written.
                    if (linkedModelsRaw != null)
                        LinkedModelsSheet.WriteRaw(wb, linkedModelsRaw);
                    else
                        LinkedModelsSheet.Write(wb, linkedModels, linkedModelsRetirados);
                    // Con el raw se repone la hoja tal como estaba al abrir; sin él, el modelo vivo.
                    if (linksCompartidosRaw != null)
                        LinksCompartidosSheet.WriteRaw(wb, linksCompartidosRaw);
                    else
                        LinksCompartidosSheet.Write(wb, linksCompartidos);

                    // === _WorkCalendar — horas / días hábiles / festivos (presupuesto 5D) ===
                    if (wb.Worksheets.Contains("_WorkCalendar"))
                        wb.Worksheets.Delete("_WorkCalendar");
                    // The calendar is stored as key/value rows (name in column A, value in column
                    // B), not as a header row with data rows below.
                    if (workCalendar != null)
                    {
                        var calWs = wb.Worksheets.Add("_WorkCalendar");
                        // Show5D comes from the method argument, not from the calendar, and is
                        // stored as "1" or "0" next to it.
                        calWs.Cell(1, 1).Value = "HoursPerDay";
                        calWs.Cell(1, 2).Value = workCalendar.HoursPerDay;
                        calWs.Cell(2, 1).Value = "ProjectStart";
                        calWs.Cell(2, 2).Value = workCalendar.ProjectStart.ToString("yyyy-MM-dd");
                        calWs.Cell(3, 1).Value = "Show5D";
                        calWs.Cell(3, 2).Value = show5D ? "1" : "0";
                        calWs.Cell(4, 1).Value = "WorkDays";
                        calWs.Cell(4, 2).Value = workCalendar.WorkDaysSerialized;
                        calWs.Cell(5, 1).Value = "CustomHolidays";
                        calWs.Cell(5, 2).Value = workCalendar.CustomHolidaysSerialized;
                        calWs.Hide();
                    }

                    // === Estados de pago (EDPs) =================================
                    if (wb.Worksheets.Contains("_PaymentStates")) wb.Worksheets.Delete("_PaymentStates");
                    // Both payment sheets are always deleted together and are recreated only
                    // together, when at least one state exists.
                    if (wb.Worksheets.Contains("_PaymentLines")) wb.Worksheets.Delete("_PaymentLines");
                    if (paymentStates != null)
                    {
                        var psList = paymentStates.ToList();
                        if (psList.Count > 0)
                        {
                            var wsH = wb.Worksheets.Add("_PaymentStates");
                            wsH.Cell(1, 1).Value = "Number";
                            wsH.Cell(1, 2).Value = "Concept";
                            wsH.Cell(1, 3).Value = "Date";
                            wsH.Cell(1, 4).Value = "UFValue";
                            wsH.Cell(1, 5).Value = "Kind";
                            wsH.Cell(1, 6).Value = "AnticipoPercent";
                            wsH.Cell(1, 7).Value = "AnticipoAmortization";
                            wsH.Cell(1, 8).Value = "RetentionPercent";
                            wsH.Cell(1, 9).Value = "Additionals";
                            wsH.Cell(1, 10).Value = "IsIssued";
                            wsH.Cell(1, 11).Value = "RetentionFrozen";
                            wsH.Cell(1, 12).Value = "CoefficientsFrozen";
                            wsH.Cell(1, 13).Value = "FrozenOverheadPercent";
                            wsH.Cell(1, 14).Value = "FrozenProfitPercent";
                            wsH.Cell(1, 15).Value = "FrozenTaxPercent";
                            wsH.Cell(1, 16).Value = "FrozenIvaApplyMaterial";
                            wsH.Cell(1, 17).Value = "FrozenIvaApplyLabor";
                            wsH.Cell(1, 18).Value = "FrozenIvaApplyEquipment";
                            wsH.Cell(1, 19).Value = "FrozenIvaApplySubcontract";
                            wsH.Cell(1, 20).Value = "FrozenAnticipoPercent";
                            wsH.Cell(1, 21).Value = "AmountsFrozen";
                            wsH.Cell(1, 22).Value = "FrozenIvaIncludeOverheadProfit";
                            wsH.Cell(1, 23).Value = "FrozenFactorsBeforeTaxPercent";
                            wsH.Cell(1, 24).Value = "FrozenFactorsAfterTaxPercent";
                            wsH.Cell(1, 25).Value = "FrozenLegacyIvaEngine";
                            // Índice del estado dentro del archivo.
                            wsH.Cell(1, 26).Value = "StateIndex";
                            // Huella de motor del estado.
                            wsH.Cell(1, 27).Value = "DocumentSnapshotVersion";
                            // Lines go on their own sheet, one row per line of each state. A
                            // separate counter lets state rows and line rows grow independently.
                            var wsL = wb.Worksheets.Add("_PaymentLines");
                            wsL.Cell(1, 1).Value = "EdpNumber";
                            wsL.Cell(1, 2).Value = "ItemCode";
                            wsL.Cell(1, 3).Value = "AccumulatedPercent";
                            wsL.Cell(1, 4).Value = "FrozenMaterial";
                            wsL.Cell(1, 5).Value = "FrozenLabor";
                            wsL.Cell(1, 6).Value = "FrozenEquipment";
                            wsL.Cell(1, 7).Value = "FrozenSubcontract";
                            wsL.Cell(1, 8).Value = "FrozenUndistributed";
                            wsL.Cell(1, 9).Value = "StableId"; // identidad de la partida entre archivos
                            wsL.Cell(1, 10).Value = "StateIndex";
                            wsL.Cell(1, 11).Value = "FrozenItemCode";
                            wsL.Cell(1, 12).Value = "FrozenItemName";
                            wsL.Cell(1, 13).Value = "FrozenUnit";
                            wsL.Cell(1, 14).Value = "FrozenQuantity";
                            wsL.Cell(1, 15).Value = "FrozenChapterPath";
                            wsL.Cell(1, 16).Value = "FrozenChapterLabel";
                            // hr tracks the next state row and lr the next line row, both starting
                            // below their header rows.
                            int hr = 2, lr = 2;
                            foreach (var st in psList)
                            {
                                wsH.Cell(hr, 1).Value = st.Number;
                                wsH.Cell(hr, 2).Value = st.Concept;
                                wsH.Cell(hr, 3).Value = st.Date.ToString("yyyy-MM-dd");
                                wsH.Cell(hr, 4).Value = st.UFValue;
                                wsH.Cell(hr, 5).Value = st.Kind.ToString();
                                wsH.Cell(hr, 6).Value = st.AnticipoPercent;
                                wsH.Cell(hr, 7).Value = st.AnticipoAmortization;
                                wsH.Cell(hr, 8).Value = st.RetentionPercent;
                                wsH.Cell(hr, 9).Value = st.Additionals;
                                wsH.Cell(hr, 10).Value = st.IsIssued;
                                wsH.Cell(hr, 11).Value = st.RetentionFrozen;
                                wsH.Cell(hr, 12).Value = st.CoefficientsFrozen;
                                wsH.Cell(hr, 13).Value = st.FrozenOverheadPercent;
                                wsH.Cell(hr, 14).Value = st.FrozenProfitPercent;
                                wsH.Cell(hr, 15).Value = st.FrozenTaxPercent;
                                wsH.Cell(hr, 16).Value = st.FrozenIvaApplyMaterial;
                                wsH.Cell(hr, 17).Value = st.FrozenIvaApplyLabor;
                                wsH.Cell(hr, 18).Value = st.FrozenIvaApplyEquipment;
                                wsH.Cell(hr, 19).Value = st.FrozenIvaApplySubcontract;
                                wsH.Cell(hr, 20).Value = st.FrozenAnticipoPercent;
                                wsH.Cell(hr, 21).Value = st.AmountsFrozen;
                                // Alcance del costo directo congelado.
                                wsH.Cell(hr, 22).Value = st.FrozenIvaIncludeOverheadProfit;
                                wsH.Cell(hr, 23).Value = st.FrozenFactorsBeforeTaxPercent;
                                wsH.Cell(hr, 24).Value = st.FrozenFactorsAfterTaxPercent;
                                wsH.Cell(hr, 25).Value = st.FrozenLegacyIvaEngine;
                                // StateIndex = posición del estado en la lista (base 0).
                                wsH.Cell(hr, 26).Value = hr - 2;
                                wsH.Cell(hr, 27).Value = st.DocumentSnapshotVersion;
                                hr++;
                                // Cada línea lleva (EdpNumber, StateIndex) para anclarla a su estado.
                                foreach (var ln in st.Lines)
                                {
                                    // EdpNumber alone may repeat across states, so each line also
                                    // records the state's index in column 10.
                                    wsL.Cell(lr, 1).Value = st.Number;
                                    wsL.Cell(lr, 2).Value = ln.ItemCode;
                                    wsL.Cell(lr, 3).Value = ln.AccumulatedPercent;
                                    wsL.Cell(lr, 4).Value = ln.FrozenMaterial;
                                    wsL.Cell(lr, 5).Value = ln.FrozenLabor;
                                    wsL.Cell(lr, 6).Value = ln.FrozenEquipment;
                                    wsL.Cell(lr, 7).Value = ln.FrozenSubcontract;
                                    wsL.Cell(lr, 8).Value = ln.FrozenUndistributed;
                                    wsL.Cell(lr, 9).Value = ln.StableId;
                                    // hr was already incremented for this state, so hr - 3 is its
                                    // index. For the first state, hr was 2 and is now 3, giving 0,
                                    // which matches the StateIndex written on the state row.
                                    wsL.Cell(lr, 10).Value = hr - 3; // = StateIndex de st
                                    wsL.Cell(lr, 11).Value = ln.FrozenItemCode;
                                    wsL.Cell(lr, 12).Value = ln.FrozenItemName;
                                    wsL.Cell(lr, 13).Value = ln.FrozenUnit;
                                    // With no frozen quantity, column 14 is left blank rather than
                                    // written as 0.
                                    if (ln.FrozenQuantity.HasValue)
                                        wsL.Cell(lr, 14).Value = ln.FrozenQuantity.Value;
                                    // Capítulo congelado de la línea (ruta y rótulo).
                                    wsL.Cell(lr, 15).Value = ln.FrozenChapterPath;
                                    wsL.Cell(lr, 16).Value = ln.FrozenChapterLabel;
                                    lr++;
                                }
                            }
                            wsH.Hide();
                            wsL.Hide();
                        }
                    }

                    // === _ProgressHistory — Curva S (serie temporal de avance) ==============
                    if (wb.Worksheets.Contains("_ProgressHistory"))
                        wb.Worksheets.Delete("_ProgressHistory");
                    // Null snapshots are removed and the rest are sorted by date, so rows come out
                    // in chronological order. OrderBy is stable, so snapshots with the same date
                    // keep their input order.
                    if (progressHistory != null)
                    {
                        var snaps = progressHistory.Where(s => s != null)
                                                    .OrderBy(s => s.Date).ToList();
                        if (snaps.Count > 0)
                        {
                            var wsP = wb.Worksheets.Add("_ProgressHistory");
                            wsP.Cell(1, 1).Value = "Date";
                            wsP.Cell(1, 2).Value = "ItemCode";
                            wsP.Cell(1, 3).Value = "Percent";
                            // RowId de la actividad de planificación a la que pertenece el avance.
                            wsP.Cell(1, 4).Value = "RowId";
                            // StableId junto a RowId: el RowId es posicional y puede cambiar al
                            // reordenarse la planificación.
                            wsP.Cell(1, 5).Value = "StableId";
                            wsP.Cell(1, 6).Value = "Workers";
                            int hr = 2;
                            foreach (var snap in snaps)
                            {
                                // Filas por RowId (un código puede desdoblarse en varias
                                // actividades); si no hay, por código plano.
                                if (snap.ByRowId.Count > 0)
                                {
                                    foreach (var kv in snap.ByRowId)
                                    {
                                        wsP.Cell(hr, 1).Value = snap.Date.ToString("yyyy-MM-dd");
                                        // Lookups that miss do not fail: a row with no code gets
                                        // "", a missing StableId gets "", and missing workers get
                                        // 0.
                                        wsP.Cell(hr, 2).Value = snap.RowCode.TryGetValue(kv.Key, out string? c) ? c : "";
                                        // ClampPercent maps NaN and infinities to 0 and limits the
                                        // rest to 0–100. For example, 120 becomes 100 and -5
                                        // becomes 0.
                                        wsP.Cell(hr, 3).Value = ClampPercent(kv.Value);
                                        wsP.Cell(hr, 4).Value = kv.Key;
                                        wsP.Cell(hr, 5).Value = snap.RowStableId.TryGetValue(kv.Key, out string? sid) ? sid : "";
                                        wsP.Cell(hr, 6).Value = snap.RowWorkers.TryGetValue(kv.Key, out int wKv) ? wKv : 0;
                                        hr++;
                                    }
                                    continue;
                                }
                                // This fallback runs only when the snapshot has no per-row data.
                                // It fills just Date, ItemCode and Percent, leaving RowId,
                                // StableId and Workers blank.
                                foreach (var kv in snap.ByItemCode)
                                {
                                    // An empty code cannot be linked to any item, so those entries
                                    // are skipped.
                                    if (string.IsNullOrEmpty(kv.Key)) continue;
                                    wsP.Cell(hr, 1).Value = snap.Date.ToString("yyyy-MM-dd");
                                    wsP.Cell(hr, 2).Value = kv.Key;
                                    wsP.Cell(hr, 3).Value = ClampPercent(kv.Value);
                                    hr++;
                                }
                            }
                            wsP.Hide();
                        }
                    }

                    // === _Diary — bitácora de obra ===
                    if (wb.Worksheets.Contains("_Diary"))
                        wb.Worksheets.Delete("_Diary");
                    if (diaryEntries != null)
                    {
                        // Null diary entries are dropped before the count check. A list holding
                        // only nulls therefore leaves the sheet deleted.
                        var dln = diaryEntries.Where(d => d != null).ToList();
                        if (dln.Count > 0)
                        {
                            var wsD = wb.Worksheets.Add("_Diary");
                            wsD.Cell(1, 1).Value = "DateISO";
                            wsD.Cell(1, 2).Value = "Kind";
                            wsD.Cell(1, 3).Value = "Origin";
                            wsD.Cell(1, 4).Value = "Text";
                            int dr = 2;
                            foreach (var d in dln)
                            {
                                // Null fields are written as "".
                                wsD.Cell(dr, 1).Value = d.DateUtc ?? "";
                                wsD.Cell(dr, 2).Value = d.Kind ?? "";
                                wsD.Cell(dr, 3).Value = d.Origin ?? "";
                                // CapDiaryText keeps text up to 30000 characters and cuts longer
                                // text to its first 30000. This stays below Excel's
                                // 32,767-character cell limit. Null becomes "".
                                wsD.Cell(dr, 4).Value = CapDiaryText(d.Text);
                                dr++;
                            }
                            wsD.Hide();
                        }
                    }

                    // The workbook is saved over filePath, replacing the file ExportToExcel wrote.
                    // linkRow - 2 is the number of link rows written.
                    // Registro de identidad de capítulos y manifiesto de hojas internas.
                    ChapterIdSheet.Write(wb, chapList);
                    // Called after every sheet above has been added or deleted and just before
                    // saving, so it sees the workbook's final set of sheets.
                    WorkbookCompatibilityGuard.DeclareWrittenSheets(wb);
                    // Saving must come last. Any sheet added after this line would not reach the
                    // file.
                    SaveWorkbook(wb, filePath);
                    // The reported count is the number of link rows written to the links sheet,
                    // not the number of items in the budget.
                    Logger.Log($"[SaveToFile] Saved with metadata + {linkRow - 2} links to: {filePath}");
                }
            }

            // El porcentaje de avance es 0–100: NaN/Infinity → 0, fuera de rango → clamp.
            double ClampPercent(double percent) => double.IsFinite(percent) ? Math.Clamp(percent, 0, 100) : 0;

            // El texto de una entrada es libre y puede rebasar el límite de celda de
            // Excel: se recorta a 30000 caracteres.
            static string CapDiaryText(string s) =>
                string.IsNullOrEmpty(s) || s.Length <= 30000
                    ? s ?? ""
                    : s.Substring(0, 30000);
        }
    }
}
