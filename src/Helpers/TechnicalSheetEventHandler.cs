/*
 * Builds a technical-sheet PDF for a budget item from a Revit document, working through an
 * external event. RequestSheet stores the inputs under a lock, and Execute, which Revit runs,
 * takes them and drives one or more passes of RunOnce. Each pass fills the sheet's schedule table
 * and can group the item's elements by a schedule field into colored breakdown groups. It then
 * captures highlighted PNGs of temporary isometric views and of chosen project views into a
 * temporary folder, exports the PDF and opens it. The breakdown's color map is built before any
 * capture, so every image paints elements in the same group colors. Model changes for captures
 * happen inside transaction groups that are rolled back, and the temporary folder is deleted when
 * the pass ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Bribenia.Models;
using Bribenia.Services;

namespace Bribenia.Helpers
{
    public partial class TechnicalSheetEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Guards every _pending field. RequestSheet writes them and Execute reads them, possibly
        /// from different threads, so a request is never taken half written.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Non-null only between a RequestSheet and the Execute that takes it. Execute sets it back
        /// to null, so raising the event again without a new request does nothing.
        /// </summary>
        private TechnicalSheet _pendingSheet;
        private ElementId _pendingScheduleId;
        /// <summary>
        /// Ids are stored as long values. RunOnce turns them into ElementId and drops any that no
        /// longer resolve in the document.
        /// </summary>
        private List<long> _pendingElementIds = new List<long>();
        private bool _pendingInclude3D;
        private List<long> _pendingViewIds = new List<long>();
        /// <summary>
        /// Empty means no breakdown. RunOnce only builds color groups when this is not blank.
        /// </summary>
        private string _pendingColorByField = string.Empty;
        /// <summary>
        /// Heading of the schedule field whose values are summed per breakdown group. When it is
        /// empty, groups carry only counts.
        /// </summary>
        private string _pendingSumByField = string.Empty;
        /// <summary>
        /// Extra schedules whose rows are added to the main schedule's element filter.
        /// </summary>
        private List<long> _pendingMergedScheduleIds = new List<long>();
        private Action<string> _statusCallback;
        /// <summary>
        /// The document the budget belongs to. RunOnce compares it with the active document and
        /// does nothing when they differ or when it is still null.
        /// </summary>
        private Document _doc;

        /// <summary>
        /// Outline and surface color for any element that has no entry in the breakdown color map.
        /// </summary>
        private static readonly Color HighlightColor = new Color(255, 106, 0);   // #FF6A00
        /// <summary>
        /// Colors given to breakdown groups by rank. The largest group takes index 0, and the
        /// eleventh and later groups share OtherColor instead.
        /// </summary>
        private static readonly Color[] Palette = new[] {                         // colores vivos
            new Color(242, 200, 17), new Color( 30, 111, 214), new Color(224,  49,  46), new Color( 46, 160,  68),
            new Color(245, 124,  0), new Color(142,  68, 173), new Color(  0, 184, 196), new Color(216,  27, 132),
            new Color(121,  85,  72), new Color( 84, 110, 122),
        };
        private static readonly Color OtherColor = new Color(189, 189, 189);      // gris: excedente del despiece

        /// <summary>
        /// Must be called before the event runs. Until _doc is set, every RunOnce only reports that
        /// the active document is not the budget's one.
        /// </summary>
        public void Setup(Document doc, Action<string> statusCallback)
        {
            _doc = doc;
            _statusCallback = statusCallback;
        }

        /// <summary>
        /// Stores one request for the next Execute, and a later call before Execute replaces the
        /// earlier request entirely. Null lists and strings become empty, so Execute and RunOnce
        /// never have to check them for null.
        /// </summary>
        public void RequestSheet(TechnicalSheet sheet, ElementId scheduleId, List<long> elementIds,
            bool include3D, List<long> selectedViewIds, string colorByField, string sumByField,
            List<long> mergedScheduleIds = null)
        {
            lock (_lock)
            {
                _pendingSheet = sheet;
                _pendingScheduleId = scheduleId;
                _pendingElementIds = elementIds ?? new List<long>();
                _pendingInclude3D = include3D;
                _pendingViewIds = selectedViewIds ?? new List<long>();
                _pendingColorByField = colorByField ?? string.Empty;
                _pendingSumByField = sumByField ?? string.Empty;
                _pendingMergedScheduleIds = mergedScheduleIds ?? new List<long>();
            }
        }

        /// <summary>
        /// Revit calls this when the external event is raised. The pending values are copied inside
        /// the lock and the sheet slot is cleared. The work then runs outside the lock, so a new
        /// request can be queued meanwhile without waiting.
        /// </summary>
        public void Execute(UIApplication app)
        {
            TechnicalSheet sheet;
            ElementId scheduleId;
            List<long> elementIds;
            bool include3D;
            List<long> viewIds;
            string colorByField;
            string sumByField;
            List<long> mergedScheduleIds;
            lock (_lock)
            {
                sheet = _pendingSheet;
                scheduleId = _pendingScheduleId;
                elementIds = _pendingElementIds;
                include3D = _pendingInclude3D;
                viewIds = _pendingViewIds;
                colorByField = _pendingColorByField;
                sumByField = _pendingSumByField;
                mergedScheduleIds = _pendingMergedScheduleIds;
                _pendingSheet = null;
            }
            if (sheet == null) return;

            // Number of images the sheet had before any pass. A failed pass can then drop only the
            // images it added itself and keep images supplied by the caller.
            int baseImages = sheet.Images.Count;
            // Repeats the whole pass until it succeeds or the user declines. Every retry reuses
            // the same sheet object, so table and breakdown data written by a failed pass stay on
            // it unless the next pass writes them again.
            while (true)
            {
                try
                {
                    RunOnce(app, sheet, scheduleId, elementIds, include3D, viewIds, colorByField, sumByField,
                        mergedScheduleIds);
                    break;
                }
                catch (Exception ex)
                {
                    Logger.LogError("[Ficha] Error generando la ficha técnica", ex);
                    // Las capturas de la pasada fallida apuntan a PNG ya borrados.
                    sheet.Images.RemoveRange(baseImages, sheet.Images.Count - baseImages);
                    _statusCallback?.Invoke("Error al generar la ficha: " + ex.Message);

                    // El PDF va al disco: casi siempre es el archivo abierto en otra
                    // aplicacion. Avisamos con la causa real y dejamos reintentar.
                    string cause = ExportGuard.DescribeCause(ex, null);
                    // The message puts the localized operation name together with the cause text
                    // from ExportGuard.
                    var reintentar = Dialogs.Show(
                        string.Format(L10n.Get("L_Msg_ExportErrorReintentar"),
                            L10n.Get("L_Op_GenerarFicha"), cause),
                        L10n.Get("L_MsgTitle_Error"), MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    // Any answer other than Yes, including closing the dialog, ends the loop with
                    // no PDF written.
                    if (reintentar != MessageBoxResult.Yes) break;
                }
            }
        }

        /// <summary>
        /// Una pasada completa: tabla, capturas y PDF. Se puede repetir tras un error.
        /// </summary>
        private void RunOnce(UIApplication app, TechnicalSheet sheet, ElementId scheduleId,
            List<long> elementIds, bool include3D, List<long> viewIds, string colorByField,
            string sumByField, List<long> mergedScheduleIds)
        {
            // Stays null when no capture is needed, so the finally block only deletes a folder
            // that this pass created.
            string tempDir = null;
            try
            {
                // Si el activo es otro proyecto, no se toca nada: la ficha y las
                // capturas son del documento al que pertenece el presupuesto.
                var active = app.ActiveUIDocument;
                // When RevitDocGuard.IsSame reports another document, the pass returns without
                // throwing. Execute then treats it as finished and shows no retry dialog.
                if (_doc == null || active == null || !RevitDocGuard.IsSame(active.Document, _doc))
                {
                    _statusCallback?.Invoke(L10n.Get("L_Models_AvisoDocDistinto"));
                    Logger.LogWarning("[Ficha] Saltada: el documento activo no es el del presupuesto.");
                    return;
                }

                // 1) Tabla: filas y columnas tal cual están en Revit.
                if (_doc != null && scheduleId != null && scheduleId != ElementId.InvalidElementId)
                {
                    // A schedule that cannot be read is only logged, and the PDF is still produced
                    // without the table.
                    try { FillScheduleTable(_doc, scheduleId, sheet); }
                    catch (Exception ex) { Logger.LogWarning("[Ficha] No se pudo leer la tabla: " + ex.Message); }
                }

                // 2) Vistas 3D, despiece y vistas elegidas (opcionales). Se parte de los
                //    elementos de la partida; la tabla solo sirve para saber QUÉ elementos
                //    cuentan.
                if (_doc != null && elementIds.Count > 0)
                {
                    // The temporary folder and the schedule filter are prepared only when a 3D
                    // capture, a chosen view or a breakdown was asked for.
                    if (include3D || viewIds.Count > 0 || !string.IsNullOrWhiteSpace(colorByField))
                    {
                        // Example: %TEMP%\BribeniaFichas\ followed by the first 8 hex characters of
                        // a new GUID, unique per pass.
                        tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BribeniaFichas", Guid.NewGuid().ToString("N").Substring(0, 8));
                        // Each pass gets its own folder, so PNGs from a retry never mix with those
                        // of an earlier pass.
                        System.IO.Directory.CreateDirectory(tempDir);

                        // Filas de la tabla -> elementos que cuentan. Además se anota
                        // si alguna tabla es un cómputo de materiales.
                        HashSet<long> inSchedule = null;
                        bool anyMaterialTakeoff = false;
                        // The collector over the schedule view yields the elements the schedule
                        // lists, and their ids become the filter. If listing fails, inSchedule
                        // stays null and every live element of the item counts.
                        if (scheduleId != null && scheduleId != ElementId.InvalidElementId)
                        {
                            try
                            {
                                inSchedule = new HashSet<long>(
                                    new FilteredElementCollector(_doc, scheduleId)
                                        .WhereElementIsNotElementType().ToElementIds()
                                        .Select(i => i.Value));
                                if (ItemElementResolver.EsComputoDeMateriales(_doc, scheduleId))
                                    anyMaterialTakeoff = true;
                            }
                            catch (Exception ex) { Logger.LogWarning("[Ficha] No pude listar la tabla para filtrar: " + ex.Message); }
                        }
                        // Partida con varias tablas: lo que cuenta es la UNION de sus filas.
                        if (inSchedule != null && mergedScheduleIds.Count > 0)
                        {
                            // Secondary schedules are merged only when the main one produced a
                            // filter. Ids that are not schedules in this document are skipped
                            // silently, and one failing schedule does not stop the rest.
                            foreach (long mid in mergedScheduleIds)
                            {
                                try
                                {
                                    var s = new ElementId(mid);
                                    if (_doc.GetElement(s) is ViewSchedule)
                                    {
                                        if (ItemElementResolver.EsComputoDeMateriales(_doc, s))
                                            anyMaterialTakeoff = true;

                                        foreach (var eid in new FilteredElementCollector(_doc, s)
                                            .WhereElementIsNotElementType().ToElementIds())
                                            inSchedule.Add(eid.Value);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.LogWarning($"[Ficha] Tabla secundaria {mid} no se pudo unir al filtro: {ex.Message}");
                                }
                            }
                        }
                        // En un cómputo de materiales el colector no son las filas, así que
                        // el filtro por tabla se APAGA con un aviso en el log, sin diálogo.
                        if (anyMaterialTakeoff && inSchedule != null)
                        {
                            Logger.LogWarning(
                                "[Ficha] El filtro por tabla se APAGA (" + inSchedule.Count + " elementos): " +
                                "alguna de las tablas es un computo de materiales y su colector no son sus filas.");
                            // With the filter off, every live element of the item is used below.
                            inSchedule = null;
                        }

                        // Elementos vivos de la partida que, si hay filtro, están en la tabla.
                        List<ElementId> elemIds = elementIds.Select(id => new ElementId(id))
                            .Where(id => _doc.GetElement(id) != null
                                && (inSchedule == null || inSchedule.Contains(id.Value)))
                            .ToList();

                        // Example: item ids 10, 11 and 12, where 11 no longer exists and 12 is not
                        // in the schedule, leave only 10; with the filter off, 10 and 12 remain.
                        // If nothing is left, no breakdown or capture happens, but the PDF is
                        // still exported.
                        if (elemIds.Count > 0)
                        {
                            // Despiece y color primero, para que las vistas 3D y las del
                            // proyecto dibujen a juego.
                            var colorMap = new Dictionary<long, Color>();
                            // An empty map makes every capture fall back to HighlightColor.
                            if (!string.IsNullOrWhiteSpace(colorByField) && scheduleId != null)
                            {
                                try
                                {
                                    colorMap = BuildColorGroups(_doc, scheduleId, elemIds, colorByField,
                                        sumByField, sheet);
                                }
                                catch (Exception ex) { Logger.LogWarning("[Ficha] Despiece/colores: " + ex.Message); }
                            }

                            // A failure in the isometrics is logged, and the chosen views below
                            // are still captured.
                            if (include3D)
                            {
                                try { Capture3DViews(_doc, elemIds, sheet, tempDir, colorMap); }
                                catch (Exception ex) { Logger.LogWarning("[Ficha] Vistas 3D: " + ex.Message); }
                            }

                            // Each chosen view is captured on its own, in the order given. A
                            // failing view is logged and the others still run.
                            foreach (long vid in viewIds)
                            {
                                try { CaptureExistingView(_doc, new ElementId(vid), elemIds, sheet, tempDir, colorMap); }
                                catch (Exception ex) { Logger.LogWarning($"[Ficha] Vista {vid}: {ex.Message}"); }
                            }
                        }
                    }
                }

                // 3) PDF. Si el archivo está bloqueado, ResolveWritablePath busca una
                //    ruta libre.
                string outputPath = ResolveWritablePath(BuildOutputPath(sheet));
                // The PDF is written while the captured PNGs still exist, since the finally block
                // deletes the temporary folder.
                TechnicalSheetPdfExporter.Export(sheet, outputPath);

                // 4) Abrir con el visor del sistema
                try { Process.Start(new ProcessStartInfo(outputPath) { UseShellExecute = true }); }
                catch (Exception ex) { Logger.LogWarning("[Ficha] No se pudo abrir el PDF: " + ex.Message); }

                // Reached only when the export succeeded. Failing to open the viewer does not
                // count as a failure of the pass.
                _statusCallback?.Invoke("Ficha técnica generada: " + System.IO.Path.GetFileName(outputPath));
            }
            finally
            {
                // The recursive delete removes every PNG of the pass. After a failure the sheet's
                // image paths point to missing files, which is why Execute trims them.
                if (tempDir != null)
                {
                    try { if (System.IO.Directory.Exists(tempDir)) System.IO.Directory.Delete(tempDir, true); }
                    catch (Exception ex) { Logger.LogWarning("[Ficha] No se pudo borrar temp " + tempDir + ": " + ex.Message); }
                }
            }
        }

        /// <summary>
        /// Name Revit reports for this external event handler.
        /// </summary>
        public string GetName() => "TechnicalSheetEventHandler";

        /// <summary>
        /// Dos vistas isométricas 3D (frontal y posterior) con la partida resaltada.
        /// </summary>
        private static void Capture3DViews(Document doc, List<ElementId> elemIds, TechnicalSheet sheet,
            string tempDir, Dictionary<long, Color> colorMap)
        {
            // The first 3D view family type found is used. Without one, no isometric is captured
            // and the method returns quietly.
            ViewFamilyType vft = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(v => v.ViewFamily == ViewFamily.ThreeDimensional);
            if (vft == null) return;

            // Everything created here, including the temporary view, is undone by the rollback in
            // finally, so the model is left as it was.
            using (TransactionGroup tg = new TransactionGroup(doc, "QK Ficha - vistas 3D"))
            {
                tg.Start();
                try
                {
                    View3D view3d;
                    using (Transaction t = new Transaction(doc, "Crear vista 3D temporal"))
                    {
                        t.Start();
                        view3d = View3D.CreateIsometric(doc, vft.Id);
                        // A random suffix avoids clashing with existing view names. If naming or
                        // the display style fails, the view keeps its defaults.
                        try { view3d.Name = "QK_Ficha_" + Guid.NewGuid().ToString("N").Substring(0, 6); } catch { }
                        try { view3d.DisplayStyle = DisplayStyle.HLR; } catch { }
                        // Caja de sección ajustada a la partida, con margen.
                        try
                        {
                            // Section box example: item elements spanning 0 to 10 on an axis give
                            // a box from -0.75 to 10.75 after Inflate with 1.15. With no bounding
                            // boxes, the view stays unclipped.
                            BoundingBoxXYZ bb = ElementsBoundingBox(doc, elemIds);
                            if (bb != null)
                            {
                                view3d.IsSectionBoxActive = true;
                                view3d.SetSectionBox(Inflate(bb, 1.15));
                            }
                        }
                        catch { }
                        HideClutter(doc, view3d);
                        // Contexto en halftone translúcido con línea gris; la partida,
                        // resaltada encima.
                        ApplyGhostContext3D(doc, view3d, elemIds);
                        // Runs after ApplyGhostContext3D, which skipped the item's elements, so
                        // they receive only these highlight overrides.
                        ApplyHighlightOverrides(doc, view3d, elemIds, colorMap);
                        // The commit makes the view and overrides exist for the image exports
                        // below, and the group rollback still discards them afterwards.
                        t.Commit();
                    }

                    // Eye directions for the two shots: first from the +X+Y corner above, then
                    // from the opposite -X-Y corner above.
                    XYZ[] dirs =
                    {
                        new XYZ(1, 1, 1),    // frontal
                        new XYZ(-1, -1, 1),  // posterior
                    };
                    string[] titles = { "Isométrica frontal", "Isométrica posterior" };
                    for (int i = 0; i < dirs.Length; i++)
                    {
                        using (Transaction t = new Transaction(doc, "Orientar vista 3D"))
                        {
                            t.Start();
                            // If the orientation cannot be set, the view is exported as it stands.
                            try { view3d.SetOrientation(IsoOrientation(dirs[i])); } catch { }
                            t.Commit();
                        }
                        // A null result means no new PNG was found, and that shot is left out of
                        // the sheet.
                        string png = ExportView(doc, view3d, tempDir);
                        if (png != null)
                            sheet.Images.Add(new TechnicalSheetImage
                            {
                                Kind = TechnicalSheetImageKind.Auto3D,
                                Title = titles[i],
                                Path = png
                            });
                    }
                }
                finally
                {
                    // Rolls back the temporary view and all overrides even when a capture throws.
                    // A rollback failure is swallowed, so the original exception still reaches
                    // RunOnce.
                    try { tg.RollBack(); } catch { }
                }
            }
        }

        /// <summary>
        /// Captura una vista cualquiera del modelo o del presupuesto con el contexto atenuado
        /// y la partida resaltada, y la restaura al salir.
        /// </summary>
        private static void CaptureExistingView(Document doc, ElementId viewId, List<ElementId> elemIds,
            TechnicalSheet sheet, string tempDir, Dictionary<long, Color> colorMap)
        {
            View view = doc.GetElement(viewId) as View;
            // Templates and views that cannot be printed are skipped with no message or image.
            if (view == null || view.IsTemplate) return;
            // Solo vistas que se pueden imprimir.
            if (!view.CanBePrinted) return;

            // The overrides on the user's view are committed only inside this group, and the
            // rollback restores the view's previous graphics.
            using (TransactionGroup tg = new TransactionGroup(doc, "QK Ficha - vista"))
            {
                tg.Start();
                try
                {
                    using (Transaction t = new Transaction(doc, "Resaltar en vista"))
                    {
                        t.Start();
                        // Halftone goes first, then the highlight. The halftone pass skips the
                        // item's elements, so no element gets both.
                        ApplyHalftoneToOthers(doc, view, elemIds);
                        ApplyHighlightOverrides(doc, view, elemIds, colorMap);
                        t.Commit();
                    }

                    string png = ExportView(doc, view, tempDir);
                    if (png != null)
                        sheet.Images.Add(new TechnicalSheetImage
                        {
                            Kind = TechnicalSheetImageKind.SelectedView,
                            Title = SafeViewName(view),
                            Path = png
                        });
                }
                finally
                {
                    // Rollback runs even when the export throws, so the user's view never keeps
                    // the capture overrides.
                    try { tg.RollBack(); } catch { }
                }
            }
        }

        /// <summary>
        /// La partida se resalta en la vista: el color es uno por grupo del despiece
        /// (<paramref name="colorMap"/>: elemento -> color) y, sin él, un naranja único.
        /// Línea de proyección gruesa y, si el proyecto tiene relleno sólido, superficie
        /// pintada del mismo color.
        /// </summary>
        private static void ApplyHighlightOverrides(Document doc, View view, List<ElementId> partidaIds,
            Dictionary<long, Color> colorMap)
        {
            // Patrón de relleno sólido del propio proyecto.
            ElementId solidFillId = SolidFillPatternId(doc);
            // These counters only feed the log line below.
            int ok = 0, fail = 0, grouped = 0;
            foreach (var id in partidaIds)
            {
                Color outerColor = HighlightColor;
                // Example: with a map from element 10 to a palette color, element 10 takes that
                // color, and element 12, absent from the map, takes HighlightColor.
                if (colorMap != null && colorMap.TryGetValue(id.Value, out Color mapped))
                {
                    outerColor = mapped;
                    grouped++;
                }

                var partidaOverrides = new OverrideGraphicSettings();
                partidaOverrides.SetProjectionLineColor(outerColor);
                // Line weight 6 is a pen number from the project's line weight table, not a size
                // in points.
                partidaOverrides.SetProjectionLineWeight(6);
                // Without a solid fill pattern in the project, only lines are colored and surfaces
                // keep their usual look.
                if (solidFillId != ElementId.InvalidElementId)
                {
                    partidaOverrides.SetSurfaceForegroundPatternId(solidFillId);
                    partidaOverrides.SetSurfaceForegroundPatternColor(outerColor);
                    partidaOverrides.SetSurfaceBackgroundPatternId(solidFillId);
                    partidaOverrides.SetSurfaceBackgroundPatternColor(outerColor);
                }
                // A failure on one element is counted, and the remaining elements still get their
                // overrides.
                try { view.SetElementOverrides(id, partidaOverrides); ok++; }
                catch { fail++; }
            }
            try { Logger.Log($"[Ficha] Overrides '{view.Name}': {ok} OK / {fail} fallidos, {grouped} con color de grupo, " +
                $"solidFill={solidFillId.Value}, displayStyle={view.DisplayStyle}"); } catch { }
        }

        /// <summary>
        /// Despiece de la tabla: agrupa los elementos de la partida por el valor de
        /// <paramref name="fieldName"/> y rellena el modelo de la ficha (sustituye las
        /// filas de componentes). El color de cada grupo se devuelve como mapa
        /// elemento -> color para repintarlos.
        /// </summary>
        private static Dictionary<long, Color> BuildColorGroups(Document doc, ElementId scheduleId,
            List<ElementId> elemIds, string fieldName, string sumFieldName, TechnicalSheet sheet)
        {
            var result = new Dictionary<long, Color>();
            // When the heading matches no field, field is null and every element falls in the
            // single '(sin dato)' group.
            ScheduleField field = FindField(doc, scheduleId, fieldName);
            ScheduleField sumField = string.IsNullOrWhiteSpace(sumFieldName)
                ? null : FindField(doc, scheduleId, sumFieldName);
            // (elemento, valor del campo de agrupacion, valor del campo a sumar,
            //  si el valor es una longitud en metros, unidad del campo a sumar)
            var items = new List<(long Id, string Label, double? Num, bool IsLength, string Unit)>();
            foreach (ElementId id in elemIds)
            {
                Element el = doc.GetElement(id);
                if (el == null) continue;
                string label = field != null ? ReadFieldValue(doc, el, field) : "(sin dato)";
                if (string.IsNullOrWhiteSpace(label)) label = "(sin dato)";
                double? num = null;
                bool isLength = false;
                string readUnit = string.Empty;
                if (sumField != null)
                {
                    var r = ReadFieldNumeric(doc, el, sumField);
                    if (r != null) { num = r.Item1; isLength = r.Item2; readUnit = r.Item3; }
                }
                items.Add((id.Value, label, num, isLength, readUnit));
            }
            // With no live elements, nothing is written to the sheet, and the empty map leaves
            // captures on HighlightColor.
            if (items.Count == 0) return result;

            // Groups sort by element count, largest first. Ties keep the order in which their
            // labels first appeared, because GroupBy and OrderByDescending both keep that order.
            var groups = items.GroupBy(it => it.Label)
                              .Select(g => new { g.Key, Items = g.ToList() })
                              .OrderByDescending(g => g.Items.Count)
                              .ToList();
            var despiece = new List<TechnicalSheetBreakdownGroup>();
            var othersItems = new List<(long, string, double?, bool, string)>();
            for (int i = 0; i < groups.Count; i++)
            {
                var g = groups[i];
                // Example: with 12 groups, ranks 0 to 9 take Palette[0] to Palette[9]. Ranks 10
                // and 11 are painted OtherColor, and their items merge into one 'Otros' group
                // listed last.
                bool isOther = i >= Palette.Length;
                var col = isOther ? OtherColor : Palette[i];
                foreach (var it in g.Items) result[it.Id] = col;
                if (isOther) othersItems.AddRange(g.Items);
                else despiece.Add(MakeGroup(g.Key, g.Items, col, sumField != null));
            }
            if (othersItems.Count > 0)
                despiece.Add(MakeGroup("Otros", othersItems, OtherColor, sumField != null));

            // These assignments replace any breakdown an earlier pass left on the sheet.
            sheet.DespieceParameter = fieldName;     // título de la sección del PDF
            sheet.Despiece = despiece;               // sustituye las filas de componentes
            try { Logger.Log($"[Ficha] Despiece '{fieldName}'{(sumField != null ? " + sumar '" + sumFieldName + "'" : "")}: {groups.Count} grupos, {result.Count} elementos."); } catch { }
            return result;
        }

        /// <summary>
        /// Un grupo del despiece. Con suma activa y valores de longitud, lleva un cuadro
        /// con una fila por longitud (redondeada a dos decimales) y su número de unidades;
        /// el total del grupo es la suma de los subtotales de sus filas. Sin longitudes, el
        /// total es la suma simple de los valores. Sin suma activa: solo conteo.
        /// </summary>
        private static TechnicalSheetBreakdownGroup MakeGroup(string label,
            List<(long Id, string Label, double? Num, bool IsLength, string Unit)> items, Color color,
            bool hasSum)
        {
            // Count covers every item, including those whose sum value could not be read.
            var g = new TechnicalSheetBreakdownGroup
            {
                Label = label,
                Count = items.Count,
                HasSum = hasSum,
                ColorR = color.Red,
                ColorG = color.Green,
                ColorB = color.Blue,
            };
            if (!hasSum) return g;

            // Items whose sum field gave no number are left out of the unit and the total, but
            // still counted.
            var withVal = items.Where(x => x.Num.HasValue).ToList();

            // Unidad del grupo: la más frecuente entre los valores leídos.
            g.Unit = withVal.Where(x => !string.IsNullOrEmpty(x.Unit))
                            .GroupBy(x => x.Unit)
                            .OrderByDescending(x => x.Count())
                            .Select(x => x.Key)
                            .FirstOrDefault() ?? string.Empty;

            // Only length values above 0.0001 m build rows. When at least one exists, the group's
            // non-length values are left out of the total.
            var trusted = withVal.Where(x => x.IsLength && x.Num.Value > 0.0001).ToList();
            if (trusted.Count > 0)
            {
                // Example: lengths 2.004, 1.996 and 3.5 round to 2.0, 2.0 and 3.5, giving a 3.5
                // row with one unit above a 2.0 row with two units. Math.Round here rounds exact
                // midpoints to even.
                g.Rows = trusted
                    .GroupBy(x => System.Math.Round(x.Num.Value, 2))
                    .Select(rg => new TechnicalSheetBreakdownRow
                    {
                        Length = rg.Key,
                        Count = rg.Count(),
                    })
                    .OrderByDescending(r => r.Length)
                    .ToList();
                // Subtotal is computed by TechnicalSheetBreakdownRow itself, and the group total
                // is the plain sum of those subtotals.
                g.TotalValue = g.Rows.Sum(r => r.Subtotal);
            }
            else
            {
                // Sin longitudes: suma simple de los valores, sin cuadro.
                g.TotalValue = withVal.Sum(x => x.Num.GetValueOrDefault());
            }
            return g;
        }

        /// <summary>
        /// Matches the column heading, or the field name when the heading is blank, ignoring case.
        /// The first match in field index order wins, and null means no match, so a field with its
        /// own heading is not found by its parameter name.
        /// </summary>
        private static ScheduleField FindField(Document doc, ElementId scheduleId, string fieldName)
        {
            var vs = doc.GetElement(scheduleId) as ViewSchedule;
            if (vs == null) return null;
            ScheduleDefinition def = vs.Definition;
            if (def == null) return null;
            for (int i = 0; i < def.GetFieldCount(); i++)
            {
                ScheduleField f;
                try { f = def.GetField(i); } catch { continue; }
                if (f == null) continue;
                string header = string.IsNullOrWhiteSpace(f.ColumnHeading) ? f.GetName() : f.ColumnHeading;
                if (string.Equals(header, fieldName, StringComparison.OrdinalIgnoreCase)) return f;
            }
            return null;
        }

        // Parámetro de un campo de planificación en un elemento: por ParameterId si es
        // integrado (BuiltInParameter negativo) y, si no, por nombre; primero en la
        // instancia y luego en su tipo.
        private static Parameter ResolveParam(Document doc, Element el, ScheduleField field)
        {
            try
            {
                Parameter p = null;
                var pid = field.ParameterId;
                // Only negative ids are cast to BuiltInParameter. Other ids go straight to the
                // name lookup, first on the instance and then on its type.
                if (pid != null && pid != ElementId.InvalidElementId && pid.Value < 0)
                {
                    var bip = (BuiltInParameter)pid.Value;
                    p = el.get_Parameter(bip);
                    if (p == null)
                    {
                        Element type = doc.GetElement(el.GetTypeId());
                        p = type?.get_Parameter(bip);
                    }
                }
                if (p == null)
                {
                    string name = field.GetName();
                    p = el.LookupParameter(name);
                    if (p == null)
                    {
                        Element type = doc.GetElement(el.GetTypeId());
                        p = type?.LookupParameter(name);
                    }
                }
                return p;
            }
            catch { return null; }
        }

        private static string ReadFieldValue(Document doc, Element el, ScheduleField field)
        {
            Parameter p = ResolveParam(doc, el, field);
            // '(sin dato)' is the shared label for missing values, so all elements without the
            // parameter form one group.
            if (p == null) return "(sin dato)";
            try
            {
                // Texto tal cual; el resto, con el formato que muestra Revit.
                string s = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                // Trimmed so that values differing only in surrounding spaces fall in the same
                // group.
                return string.IsNullOrWhiteSpace(s) ? "(sin dato)" : s.Trim();
            }
            catch { return "(sin dato)"; }
        }

        /// <summary>
        /// Valor numérico de un campo de planificación. Una longitud sale en metros y
        /// marcada como tal; el resto, en la unidad del parámetro con su etiqueta.
        /// </summary>
        private static Tuple<double, bool, string> ReadFieldNumeric(Document doc, Element el, ScheduleField field)
        {
            Parameter p = ResolveParam(doc, el, field);
            if (p == null) return null;
            // Integers are treated as counts, labelled 'un' and never as lengths.
            if (p.StorageType == StorageType.Integer) return Tuple.Create((double)p.AsInteger(), false, "un");
            // Text and element-id parameters give no number, so the element is counted but adds
            // nothing to the sum.
            if (p.StorageType != StorageType.Double) return null;
            double raw = p.AsDouble();
            // If reading the spec or converting fails, the raw internal value is returned with no
            // unit and is not treated as a length.
            try
            {
                string tid = p.Definition?.GetDataType()?.TypeId;
                // Example: a length stored in Revit's internal feet as 10 comes back as 3.048
                // meters and flagged as a length.
                if (string.Equals(tid, SpecTypeId.Length.TypeId, StringComparison.Ordinal))
                    return Tuple.Create(UnitUtils.ConvertFromInternalUnits(raw, UnitTypeId.Meters), true, "m");
                var u = p.GetUnitTypeId();
                // Other numeric specs are converted to the parameter's own display unit and carry
                // that unit's label.
                return Tuple.Create(UnitUtils.ConvertFromInternalUnits(raw, u), false, LabelUtils.GetLabelForUnit(u) ?? string.Empty);
            }
            catch { return Tuple.Create(raw, false, string.Empty); }
        }

        /// <summary>
        /// Halftone al resto del modelo: la partida destaca por contraste con su propio
        /// color.
        /// </summary>
        private static void ApplyHalftoneToOthers(Document doc, View view, List<ElementId> partidaIds)
        {
            // The id set makes the exclusion check for each collected element a constant-time
            // lookup.
            var ids = new HashSet<long>(partidaIds.Select(i => i.Value));
            var halftone = new OverrideGraphicSettings();
            halftone.SetHalftone(true);
            ICollection<ElementId> coll;
            // If the view cannot be collected, no halftone is applied, and the highlight that
            // follows still runs.
            try { coll = new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType().ToElementIds(); }
            catch { return; }
            foreach (var id in coll)
            {
                if (ids.Contains(id.Value)) continue;
                // Elements that refuse an override are skipped one by one.
                try { view.SetElementOverrides(id, halftone); } catch { }
            }
        }

        // partida nítida, contexto halftone + translúcido + línea gris. Así, SIN depender
        // del template ni de qué categorías excluya, se ve dónde está la partida en la
        // isométrica.
        private static void ApplyGhostContext3D(Document doc, View view, List<ElementId> partidaIds)
        {
            // Same exclusion as ApplyHalftoneToOthers. The difference is the added transparency
            // and grey outline for the 3D context.
            var ids = new HashSet<long>(partidaIds.Select(i => i.Value));
            var halftone = new OverrideGraphicSettings();
            halftone.SetHalftone(true);
            halftone.SetSurfaceTransparency(80);                               // 80 => muy translúcido (queda tenue)
            halftone.SetProjectionLineColor(new Color(0xA0, 0xA8, 0xB2));      // borde gris claro
            ICollection<ElementId> coll;
            // If the view cannot be collected, the context keeps its normal look and only the
            // highlight is applied.
            try { coll = new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType().ToElementIds(); }
            catch { return; }
            foreach (var id in coll)
            {
                if (ids.Contains(id.Value)) continue;                   // lo resaltado queda nítido encima
                try { view.SetElementOverrides(id, halftone); } catch { }
            }
        }

        // ==================================================================== //
        //  Exportación y encuadre                                              //
        // ==================================================================== //

        /// <summary>
        /// Exporta la vista a PNG con ImageExportOptions. Revit añade un sufijo al nombre,
        /// por eso el archivo se localiza comparando la carpeta antes y después.
        /// </summary>
        private static string ExportView(Document doc, View view, string tempDir)
        {
            // The unique prefix is how the exported file is told apart from any other PNG in the
            // folder.
            string baseName = "qk_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var opts = new ImageExportOptions
            {
                ExportRange = ExportRange.SetOfViews,
                FilePath = System.IO.Path.Combine(tempDir, baseName),
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
                ImageResolution = ImageResolution.DPI_150,   // alta resolución para que la imagen no se pixele
                PixelSize = 1500,
                ZoomType = ZoomFitType.FitToPage,
                FitDirection = FitDirectionType.Horizontal,
            };
            // One view per call, so at most one new PNG is expected.
            opts.SetViewsAndSheets(new List<ElementId> { view.Id });

            // Snapshot of existing PNGs. The result is the first new file whose name starts with
            // the prefix, or null when the export produced none.
            var before = new HashSet<string>(System.IO.Directory.GetFiles(tempDir, "*.png"));
            doc.ExportImage(opts);

            return System.IO.Directory.GetFiles(tempDir, "*.png")
                .FirstOrDefault(f => !before.Contains(f)
                    && System.IO.Path.GetFileName(f).StartsWith(baseName));
        }

        /// <summary>
        /// Example: eyeDir (1,1,1) gives viewDir of about (-0.577,-0.577,-0.577). Its cross product
        /// with Z, normalized, is the horizontal (-0.707,0.707,0). Crossing that with viewDir gives
        /// a vector along (-1,-1,2), which is passed as the up direction, with the eye at
        /// (100,100,100) in internal units.
        /// </summary>
        private static ViewOrientation3D IsoOrientation(XYZ eyeDir)
        {
            XYZ viewDir = eyeDir.Negate().Normalize();
            XYZ up = viewDir.CrossProduct(XYZ.BasisZ);
            // A vertical eye direction makes the cross product zero, so X is used instead.
            if (up.IsZeroLength()) up = XYZ.BasisX;
            up = up.Normalize();
            XYZ right = up.CrossProduct(viewDir).Normalize();
            return new ViewOrientation3D(eyeDir.Multiply(100), right, viewDir);
        }

        /// <summary>
        /// Union of the elements' model bounding boxes. Elements without a box are skipped, and
        /// null means none had one.
        /// </summary>
        private static BoundingBoxXYZ ElementsBoundingBox(Document doc, List<ElementId> ids)
        {
            XYZ min = null, max = null;
            foreach (var id in ids)
            {
                BoundingBoxXYZ bb = doc.GetElement(id)?.get_BoundingBox(null);
                if (bb == null) continue;
                min = min == null ? bb.Min : new XYZ(Math.Min(min.X, bb.Min.X), Math.Min(min.Y, bb.Min.Y), Math.Min(min.Z, bb.Min.Z));
                max = max == null ? bb.Max : new XYZ(Math.Max(max.X, bb.Max.X), Math.Max(max.Y, bb.Max.Y), Math.Max(max.Z, bb.Max.Z));
            }
            return min == null ? null : new BoundingBoxXYZ { Min = min, Max = max };
        }

        /// <summary>
        /// Scales the box about its center, so factor 1 returns the same extents and 1.15 adds 7.5
        /// percent on each side.
        /// </summary>
        private static BoundingBoxXYZ Inflate(BoundingBoxXYZ bb, double factor)
        {
            XYZ c = (bb.Min + bb.Max) * 0.5;
            XYZ half = (bb.Max - bb.Min) * 0.5 * factor;
            return new BoundingBoxXYZ { Min = c - half, Max = c + half };
        }

        /// <summary>
        /// Returns the first solid fill pattern found, or InvalidElementId when none exists or the
        /// search throws.
        /// </summary>
        private static ElementId SolidFillPatternId(Document doc)
        {
            try
            {
                foreach (var fp in new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>())
                {
                    try
                    {
                        var pat = fp.GetFillPattern();
                        if (pat != null && pat.IsSolidFill) return fp.Id;
                    }
                    catch { }
                }
            }
            catch { }
            return ElementId.InvalidElementId;
        }

        private static string SafeViewName(View view)
        {
            // Fallback title when the name cannot be read.
            try { return view.Name; } catch { return "Vista del modelo"; }
        }

        private static void FillScheduleTable(Document doc, ElementId scheduleId, TechnicalSheet sheet)
        {
            var vs = doc.GetElement(scheduleId) as ViewSchedule;
            if (vs == null) return;

            // Solo los campos visibles, en su orden
            var headers = new List<string>();
            ScheduleDefinition def = vs.Definition;
            if (def != null)
            {
                // Header text is the column heading, or the field name when no heading is set.
                foreach (ScheduleFieldId fid in def.GetFieldOrder())
                {
                    ScheduleField field;
                    try { field = def.GetField(fid); } catch { continue; }
                    if (field == null || field.IsHidden) continue;
                    string name = field.ColumnHeading;
                    if (string.IsNullOrWhiteSpace(name)) name = field.GetName();
                    headers.Add(name ?? string.Empty);
                }
            }

            var rows = new List<List<string>>();
            // Cells are read from the body section as text, in the form Revit displays them.
            TableSectionData data = vs.GetTableData().GetSectionData(SectionType.Body);
            int rowCount = data.NumberOfRows;
            int colCount = data.NumberOfColumns;
            for (int r = 0; r < rowCount; r++)
            {
                var row = new List<string>();
                bool any = false;
                for (int c = 0; c < colCount; c++)
                {
                    string cell;
                    try { cell = vs.GetCellText(SectionType.Body, r, c) ?? string.Empty; } catch { cell = string.Empty; }
                    cell = cell.Trim();
                    row.Add(cell);
                    if (!string.IsNullOrWhiteSpace(cell)) any = true;
                }
                // Rows where every cell is blank, such as spacing rows, are dropped.
                if (!any) continue;
                // Omitir la fila de cabecera que la planificación reincorpora al cuerpo
                if (headers.Count > 0 && row.Count == headers.Count &&
                    row.Select(s => s.Trim()).SequenceEqual(headers.Select(s => s.Trim())))
                    continue;
                rows.Add(row);
            }

            // Sin columnas visibles, la primera fila leída hace de cabecera
            if (headers.Count == 0 && rows.Count > 0)
            {
                headers = rows[0];
                rows.RemoveAt(0);
            }

            // The sheet's table is replaced only when there are headers and at least one data row.
            // Otherwise any earlier table stays.
            if (headers.Count > 0 && rows.Count > 0)
            {
                sheet.ScheduleHeaders = headers;
                sheet.ScheduleRows = rows;
            }
        }

        private static string BuildOutputPath(TechnicalSheet sheet)
        {
            // The folder is Documents\Bribenia\Fichas and is created if missing.
            string folder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Bribenia", "Fichas");
            System.IO.Directory.CreateDirectory(folder);

            // Example: code E01.02 and name 'Muro de ladrillo' give Ficha_E01.02_Muro_de_ladrillo.
            // Without prices the file becomes Ficha_E01.02_Muro_de_ladrillo_proveedor.pdf.
            string safe = "Ficha_" + sheet.ItemCode + "_" + sheet.ItemName;
            foreach (char bad in System.IO.Path.GetInvalidFileNameChars()) safe = safe.Replace(bad, '_');
            safe = safe.Replace(' ', '_');
            // The cut comes before the suffix, so '_proveedor' is never lost and the base name
            // stays within 110 characters plus the extension.
            if (safe.Length > 100) safe = safe.Substring(0, 100);
            if (!sheet.IncludePrice) safe += "_proveedor";

            return System.IO.Path.Combine(folder, safe + ".pdf");
        }

        // PDF al disco: el fallo típico es el archivo abierto en el visor.
        private static string ResolveWritablePath(string desiredPath)
        {
            // A name with no file yet is used as is.
            if (!System.IO.File.Exists(desiredPath)) return desiredPath;
            try
            {
                // Opening with FileShare.None fails while another program holds the file, and that
                // failure is the only sign used that it is locked.
                using (System.IO.File.Open(desiredPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                return desiredPath;
            }
            catch { }

            string dir = System.IO.Path.GetDirectoryName(desiredPath) ?? ".";
            string name = System.IO.Path.GetFileNameWithoutExtension(desiredPath);
            string ext = System.IO.Path.GetExtension(desiredPath);
            // Example: with Ficha_X.pdf locked and Ficha_X_2.pdf present, the result is
            // Ficha_X_3.pdf. Candidates are only checked for existence, not opened.
            for (int n = 2; n < 1000; n++)
            {
                string candidate = System.IO.Path.Combine(dir, $"{name}_{n}{ext}");
                if (!System.IO.File.Exists(candidate)) return candidate;
            }
            // After numbers 2 to 999 are all taken, the original path is returned, and any write
            // error shows up in Execute's retry dialog.
            return desiredPath;
        }
    }
}
