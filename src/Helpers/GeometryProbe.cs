/*
 * Measures how many triangles the elements behind budget items yield at one detail level, across
 * one or more models. Run flattens the models, resolves each item to element ids through
 * ItemElementResolver, counts each (model, UniqueId) once with CountTriangles, and builds one row
 * per item plus per-category totals. Elements that gave zero triangles and pass EsCandidata are
 * queued. After the main pass, unless it was cancelled, Reintentar measures them again at Fine.
 * Reintentar writes its per-path results back into the same rows list, so it must run after every
 * row exists.
 */
using System.Diagnostics;
using Autodesk.Revit.DB;
using Bribenia.Models;
using Bribenia.Services;

namespace Bribenia.Helpers;

/// <summary>
/// Prueba de geometría (sonda de diagnóstico): mide la capacidad de geometría REAL de los
/// elementos que resuelven las partidas del presupuesto: a qué nivel de detalle
/// (<c>detail</c>) cada categoría aporta su triangulación.
/// </summary>
public static class GeometryProbe
{
    /// <summary>
    /// Variante de un solo modelo: el documento se mide como anfitrión (clave de modelo vacía).
    /// </summary>
    public static GeometryProbeResult Run(
        Document doc, IEnumerable<(string Path, BudgetItem Item)> items,
        ViewDetailLevel detail, Action<int, int>? progress = null,
        Func<bool>? cancelado = null, Action<int, int>? progressReintento = null,
        bool reintentoFino = true, int maxReintento = 20000,
        Func<string>? duenioModelKey = null) =>
        Run(new[] { (doc, "", items) }, detail, progress, cancelado,
            progressReintento, reintentoFino, maxReintento, duenioModelKey);

    /// <summary>
    /// Mide todos los modelos dados. Cada elemento se cuenta una sola vez por (modelo, UniqueId).
    /// Los elementos que dieron 0 triángulos y cuya categoría es candidata se anotan para un
    /// reintento a <see cref="ViewDetailLevel.Fine"/> (si <paramref name="reintentoFino"/>).
    /// </summary>
    public static GeometryProbeResult Run(
        IReadOnlyList<(Document Doc, string ModelKey,
            IEnumerable<(string Path, BudgetItem Item)> Items)> modelos,
        ViewDetailLevel detail, Action<int, int>? progress = null,
        Func<bool>? cancelado = null, Action<int, int>? progressReintento = null,
        bool reintentoFino = true, int maxReintento = 20000,
        Func<string>? duenioModelKey = null)
    {
        // The stopwatch is stopped before the retry, so the elapsed time in the result covers only
        // the main pass; the retry keeps its own timer.
        var sw = Stopwatch.StartNew();
        using var procRun = Process.GetCurrentProcess();
        long memIni = procRun.PrivateMemorySize64;
        // No references and no hidden objects are requested, so hidden geometry never adds to the
        // counts.
        var opts = new Options
        {
            DetailLevel = detail,
            ComputeReferences = false,
            IncludeNonVisibleObjects = false
        };

        // Clave de deduplicación GLOBAL: (modelo, UniqueId).
        var vistos = new HashSet<string>(StringComparer.Ordinal);

        // porCat sums triangles per category name, while sinMallaPorCat counts elements (not
        // triangles) that produced none.
        var rows = new List<GeometryProbeRow>();
        var porCat = new Dictionary<string, int>(StringComparer.Ordinal);
        var sinMallaPorCat = new Dictionary<string, int>(StringComparer.Ordinal);
        // Reintento fino: los elementos que dieron 0 triángulos y cuya categoría es candidata.
        var candidatos = new List<(Document Doc, string Path, ElementId Id, string Categoria,
            long CategoriaId)>();
        var candidatosPorCat = new Dictionary<string, int>(StringComparer.Ordinal);
        long totalTri = 0;
        int procesados = 0, vinculos = 0, triVinculos = 0;
        bool cancelada = false;

        // Items are materialized once so the progress total can be known before the loop. Models
        // with a null document or no items are dropped. Keys are trimmed so that " A" and "A"
        // share deduplication entries.
        var elementosPreparados = new List<(Document Doc, string ModelKey,
            IReadOnlyList<(string Path, BudgetItem Item)> Items)>();
        foreach (var m in modelos ?? Array.Empty<(Document,
            string, IEnumerable<(string, BudgetItem)>)>())
        {
            if (m.Doc == null) continue;
            var lista = m.Items as IReadOnlyList<(string, BudgetItem)>
                ?? (m.Items ?? Enumerable.Empty<(string, BudgetItem)>()).ToList();
            if (lista.Count > 0)
                elementosPreparados.Add((m.Doc, (m.ModelKey ?? "").Trim(), lista));
        }
        // The total includes null items, because the progress counter advances before the null
        // check.
        int total = 0;
        foreach (var m in elementosPreparados) total += m.Items.Count;

        // One resolver is shared by every model, and every model sees the same DuenioModelKey.
        var resolver = new ItemElementResolver(new ScheduleService())
        {
            DuenioModelKey = duenioModelKey
        };

        foreach (var m in elementosPreparados)
        {
            // Cancellation is polled once per item; this break stops the outer loop after the
            // inner one has exited.
            if (cancelada) break;
            foreach (var (path, item) in m.Items)
            {
                if (cancelado != null && cancelado())
                {
                    cancelada = true;
                    break;
                }
                progress?.Invoke(++procesados, total);
                if (item == null) continue;

                // res.Ids lists the resolved elements and res.Source is copied to the row.
                var res = resolver.ResolveForItem(m.Doc, item);
                int triItem = 0;
                int sinMalla = 0;
                string catTop = "";
                var porCatItem = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (ElementId eid in res.Ids)
                {
                    Element? el;
                    // A failing GetElement is treated like a missing element and skipped silently.
                    try { el = m.Doc.GetElement(eid); }
                    catch { el = null; }
                    if (el == null) continue;

                    string uid;
                    try { uid = el.UniqueId ?? ""; }
                    catch { uid = ""; }
                    // Elements without a UniqueId are never counted. An element already seen under
                    // an earlier item is skipped here, although res.Ids.Count in this item's row
                    // still includes it.
                    if (uid.Length == 0
                        || !vistos.Add(ElementMesh.ClaveDe(ElementMesh.DocKeyDe(m.ModelKey, null), uid)))
                        continue;

                    // A result of zero covers no geometry, empty solids and a failed get_Geometry
                    // alike.
                    int n = CountTriangles(el, opts);
                    string cat;
                    long catId;
                    try { cat = el.Category?.Name ?? "(sin categoría)"; }
                    catch { cat = "(sin categoría)"; }
                    try { catId = el.Category?.Id?.Value ?? 0L; }
                    catch { catId = 0L; }

                    // Link instances also add to the item and category totals below, so
                    // triVinculos is a subset of the total and not an extra amount.
                    if (el is RevitLinkInstance)
                    {
                        vinculos++;
                        triVinculos += n;
                    }

                    if (n == 0)
                    {
                        sinMalla++;
                        sinMallaPorCat[cat] = sinMallaPorCat.TryGetValue(cat, out var sn) ? sn + 1 : 1;
                        // Candidates are only collected when measuring below Fine, because
                        // retrying at the same level could not change the count.
                        if (reintentoFino && detail != ViewDetailLevel.Fine && EsCandidata(el))
                        {
                            candidatos.Add((m.Doc, path, eid, cat, catId));
                            candidatosPorCat[cat] = candidatosPorCat.TryGetValue(cat, out var cn) ? cn + 1 : 1;
                        }
                    }
                    else
                    {
                        triItem += n;
                        porCat[cat] = porCat.TryGetValue(cat, out var kn) ? kn + n : n;
                        porCatItem[cat] = porCatItem.TryGetValue(cat, out var pn) ? pn + n : n;
                    }
                }
                // catTop is the category with the most triangles for this item, or "" if none.
                // With a tie, the stable sort keeps the category inserted first.
                if (porCatItem.Count > 0)
                    catTop = porCatItem.OrderByDescending(kv => kv.Value).First().Key;
                totalTri += triItem;
                // The last two fields start at zero and are filled by Reintentar only for paths
                // that recovered something.
                rows.Add(new GeometryProbeRow(path, item.CustomName ?? item.TypeName ?? "",
                    res.Source, res.Ids.Count, sinMalla, triItem, catTop, 0, 0));
            }
        }

        sw.Stop();
        GeometryProbeRetry? reintento = null;
        // When the run was cancelled or nothing qualified, the retry result stays null.
        if (!cancelada && candidatos.Count > 0)
            reintento = Reintentar(candidatos, candidatosPorCat, rows, maxReintento, progressReintento,
                cancelado);
        // Refresh is needed so the memory properties reflect the current state. Failures leave
        // them at zero.
        try { procRun.Refresh(); } catch { }
        long memRun = 0, peakRun = 0;
        // The delta is in MiB using integer division, and it can be negative if private memory
        // shrank during the run.
        try { memRun = (procRun.PrivateMemorySize64 - memIni) / (1024 * 1024); } catch { }
        try { peakRun = procRun.PeakWorkingSet64 / (1024 * 1024); } catch { }
        // totalTri is accumulated as a long and clamped to int.MaxValue here. rows.Count counts
        // non-null items and vistos.Count counts unique elements.
        return new GeometryProbeResult(
            detail.ToString(), rows.Count, vistos.Count,
            (int)Math.Min(totalTri, int.MaxValue), vinculos,
            triVinculos, sw.ElapsedMilliseconds, memRun, peakRun, porCat, sinMallaPorCat, rows,
            cancelada, reintento);
    }

    /// <summary>
    /// El reintento fino: solo los elementos anotados, a <see cref="ViewDetailLevel.Fine"/>.
    /// Tope <paramref name="maxReintento"/> DE ELEMENTOS; al topar, lo anotado sobrante queda en
    /// su gruesa y el resultado se marca truncado. Lo recuperado se vuelca en las filas de su
    /// partida.
    /// </summary>
    private static GeometryProbeRetry Reintentar(
        List<(Document Doc, string Path, ElementId Id, string Categoria, long CategoriaId)> candidatos,
        Dictionary<string, int> candidatosPorCat,
        List<GeometryProbeRow> rows, int maxReintento, Action<int, int>? progress,
        Func<bool>? cancelado)
    {
        var sw = Stopwatch.StartNew();
        var opts = new Options
        {
            DetailLevel = ViewDetailLevel.Fine,
            ComputeReferences = false,
            IncludeNonVisibleObjects = false
        };
        // A cap of zero or below falls back to 20000.
        int cap = maxReintento > 0 ? maxReintento : 20000;
        // The view chooser and the accumulator are shared by all candidates in this retry.
        var elector = new ElectorDeVistaDeArmadura(new VistasDeArmaduraRevit());
        var acumulador = new AcumuladorDeArmadura();

        var triPorCat = new Dictionary<string, int>(StringComparer.Ordinal);
        var recuperadosPorCat = new Dictionary<string, int>(StringComparer.Ordinal);
        var triPorPath = new Dictionary<string, int>(StringComparer.Ordinal);
        var recuperadosPorPath = new Dictionary<string, int>(StringComparer.Ordinal);
        long totalTri = 0;
        int recuperados = 0;
        int intentados = 0;
        bool truncado = false;
        bool cancelada = false;

        for (int idx = 0; idx < candidatos.Count; idx++)
        {
            if (cancelado != null && cancelado())
            {
                cancelada = true;
                break;
            }
            // The cap counts only elements actually fetched. With cap 2 and candidates [missing,
            // a, b, c], a and b are attempted, and the loop truncates on reaching c.
            if (intentados >= cap)
            {
                truncado = true;
                break;
            }
            // Progress advances for skipped candidates as well.
            progress?.Invoke(idx + 1, candidatos.Count);

            var (doc, path, id, cat, catId) = candidatos[idx];
            Element? el;
            try { el = doc.GetElement(id); }
            catch { el = null; }
            if (el == null) continue;

            intentados++;
            int n;
            // Categories flagged by ArmaduraScope take a separate path that may use a chosen 3D
            // view. All others reuse CountTriangles at Fine.
            if (ArmaduraScope.NecesitaCaminoPropio(catId))
            {
                var eleccion = elector.Para(doc);
                // When no view is available, null is passed to the harvester.
                View3D? vista = eleccion.HayVista ? VistasDeArmaduraRevit.Vista(doc, eleccion.Id) : null;
                var (tri, via, muestra) = RevitMeshHarvester.TrianglesDeArmadura(el, vista, opts,
                    AcumuladorDeArmadura.CorteDeUnElemento(250000), acumulador.PedirVolumen(),
                    acumulador.PedirAlambres(), acumulador.PedirMuestra());
                // Each outcome is recorded in the accumulator, including zero-triangle ones.
                acumulador.Anotar(PuertasDeArmadura.ViaReal(via, tri), tri, EspecieDeArmadura.Otra, muestra);
                n = tri;
            }
            else
            {
                n = CountTriangles(el, opts);
            }

            // Only candidates that now yield triangles are recorded, per category and per item
            // path.
            if (n > 0)
            {
                recuperados++;
                totalTri += n;
                triPorCat[cat] = triPorCat.TryGetValue(cat, out var tc) ? tc + n : n;
                recuperadosPorCat[cat] = recuperadosPorCat.TryGetValue(cat, out var rc) ? rc + 1 : 1;
                string clave = path ?? "";
                triPorPath[clave] = triPorPath.TryGetValue(clave, out var tp) ? tp + n : n;
                recuperadosPorPath[clave] = recuperadosPorPath.TryGetValue(clave, out var rp) ? rp + 1 : 1;
            }
        }
        // Forces the bar to completion even after truncation or cancellation.
        progress?.Invoke(candidatos.Count, candidatos.Count);
        sw.Stop();

        // Write-back is keyed by path. Every row whose ItemPath matches receives that path's
        // aggregated totals.
        for (int r = 0; r < rows.Count; r++)
        {
            string clave = rows[r].ItemPath ?? "";
            bool hayTri = triPorPath.TryGetValue(clave, out var tri);
            bool hayRec = recuperadosPorPath.TryGetValue(clave, out var rec);
            if (hayTri || hayRec)
                rows[r] = rows[r] with
                {
                    RecuperadosFino = hayRec ? rec : 0,
                    TrianglesFino = hayTri ? tri : 0
                };
        }

        // The second value is every queued candidate, and the third is only those attempted, which
        // is at most the cap.
        return new GeometryProbeRetry(ViewDetailLevel.Fine.ToString(), candidatos.Count, intentados,
            recuperados, (int)Math.Min(totalTri, int.MaxValue), sw.ElapsedMilliseconds,
            triPorCat, recuperadosPorCat, candidatosPorCat, truncado, cancelada);
    }

    private static bool EsCandidata(Element el) => RevitMeshHarvester.EsCandidataAFino(el);

    /// <summary>
    /// Cuenta los triángulos de la geometría del elemento (sólidos con volumen, mallas e
    /// instancias anidadas hasta 8 niveles).
    /// </summary>
    private static int CountTriangles(Element el, Options opts)
    {
        // n is captured by the local Walk, so nested instances add to one shared count.
        int n = 0;

        void Walk(GeometryElement g, int depth)
        {
            // The top level is depth 0, so geometry nested eight instances deep is still counted,
            // while the ninth level is ignored.
            if (depth > 8) return;
            foreach (GeometryObject obj in g)
            {
                // The per-object catch means one failing object loses only its own triangles.
                try
                {
                    switch (obj)
                    {
                        // Solids at or below 1e-9 volume are skipped. Faces are triangulated at
                        // level 0, the lowest of Face.Triangulate's 0–1 range.
                        case Solid solid when solid.Volume > 1e-9:
                            foreach (Face face in solid.Faces)
                            {
                                Mesh? triangulada = null;
                                try { triangulada = face.Triangulate(0d); }
                                catch { }
                                if (triangulada != null) n += triangulada.NumTriangles;
                            }
                            break;
                        case Mesh malla:
                            n += malla.NumTriangles;
                            break;
                        // Instance geometry is walked one level deeper and counted like top-level
                        // geometry.
                        case GeometryInstance inst:
                            var sub = inst.GetInstanceGeometry();
                            if (sub != null) Walk(sub, depth + 1);
                            break;
                    }
                }
                catch { }
            }
        }

        GeometryElement? geom;
        // A failing get_Geometry gives 0, which is the same as having no geometry and can make the
        // element a retry candidate.
        try { geom = el.get_Geometry(opts); }
        catch { return 0; }
        if (geom == null) return 0;

        // The geometry element is disposed here. If Walk throws, the triangles counted up to that
        // point are still returned.
        using (geom)
        {
            try { Walk(geom, 0); }
            catch { }
            return n;
        }
    }
}
