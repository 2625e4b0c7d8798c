using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Bribenia.Helpers;

namespace Bribenia.Services
{
    // Lector del UniqueId de cada fila de una tabla, con el
    // PARÁMETRO COMPARTIDO TEMPORAL del sellado.
    //
    // ─── Por qué es COMPARTIDO y no proyecto ─────────────────────────────
    // El lector quita el suyo al final PASE LO QUE PASE, así que tiene que
    // ser compartido: el GUID fijo `IdentityStampPolicy.GuidParametro` es el
    // ancla con la que se le vuelve a hablar. Todo se hace dentro de un grupo
    // de transacciones que se revierte siempre; si el rollback no lo saca, se
    // quita el vínculo (`ParameterBindings.Remove`) y el elemento
    // (`Document.Delete`) a mano y se apaga la lectura en esta sesión.
    //
    // ─── «Comentarios» no es prueba de autoría ───────────────────────────
    // Un «Comentarios» igual al UniqueId del propio elemento puede ser
    // residuo de una versión anterior o un dato puesto por el cliente: el
    // lector lo informa y no lo toca. La clasificación es de TRES vías
    // (`IdentityStampPolicy.ClasificarComentario`).
    public sealed partial class ScheduleIdentityReader : IScheduleIdentityReader
    {
        /// <summary>Olvida todas las lecturas guardadas.</summary>
        public void InvalidateCache() => _cache.Clear();

        /// <summary>Olvida el cuerpo de UNA tabla.</summary>
        public void InvalidarTabla(string scheduleUniqueId)
        {
            // Dictionary.Remove throws on a null key, so null or empty ids are ignored.
            if (!string.IsNullOrEmpty(scheduleUniqueId)) _cache.Remove(scheduleUniqueId);
        }

        /// <summary>¿Hay en el cache una lectura REUTILIZABLE?
        /// La clave tiene que existir Y la entrada tiene que servir para el
        /// pedido concreto (ver `IdentityBodyCachePolicy`).</summary>
        public bool TieneEnCache(string scheduleUniqueId, int elementosDeLaTabla,
            bool conCeldasDeFilasDeDatos = false)
            => !string.IsNullOrEmpty(scheduleUniqueId)
               && _cache.TryGetValue(scheduleUniqueId, out var antes)
               && IdentityBodyCachePolicy.SigueValido(antes.Elementos, elementosDeLaTabla)
               && IdentityBodyCachePolicy.SirveParaEstePedido(
                      antes.ConCeldasDeFilasDeDatos, conCeldasDeFilasDeDatos);

        /// <summary>Residuo visible de la ÚLTIMA lectura, limpia o no.</summary>
        public IdentityResidueReport? UltimoResiduo { get; private set; }

        /// <param name="conCeldasDeFilasDeDatos">Se leen todas las celdas de
        /// cada fila, no solo la del identificador.</param>
        public ScheduleBody? ReadBody(ViewSchedule schedule, Document doc,
            bool conCeldasDeFilasDeDatos = false)
        {
            // Cleared first so an early null return does not report the previous table's residue.
            UltimoResiduo = null;
            if (schedule is null || doc is null) return null;
            // Una limpieza fallida apaga la lectura de identidad por el resto
            // de la sesión.
            if (_apagadoPorLimpiezaFallida) return null;
            // A cached entry is reused only while the table's element count is unchanged and it
            // fits this request. An entry without a body marks the table as unreadable and returns
            // null whatever cells are asked for. A stale entry is removed so the full read below
            // runs.
            // The cache is keyed by the schedule's UniqueId, which another open document (a copy
            // of the same model) can repeat: bodies read from another document are forgotten.
            OlvidarCacheSiCambioElDocumento(doc);
            if (_cache.TryGetValue(schedule.UniqueId, out var cached))
            {
                // Cache revalidado por tamaño y por lo que pide el
                // llamador. Una entrada sin cuerpo recuerda que la tabla no se
                // deja leer.
                if (IdentityBodyCachePolicy.SigueValido(cached.Elementos,
                        ContarElementos(schedule, doc))
                    && (cached.Body is null
                        || IdentityBodyCachePolicy.SirveParaEstePedido(
                            cached.ConCeldasDeFilasDeDatos, conCeldasDeFilasDeDatos)))
                    return cached.Body;
                _cache.Remove(schedule.UniqueId);
            }
            var residuo = new IdentityResidueReport();
            UltimoResiduo = residuo;
            long purgaMs = 0, censoMs = 0, paramMs = 0, stampMs = 0, dupMs = 0, readMs = 0,
                 rollbackMs = 0, verifMs = 0, prepMs = 0;
            var nombreTabla = SafeNombre(schedule);
            // Must run before Censar, which reports each suspect comment only once per document.
            OlvidarSospechososSiCambioElDocumento(doc);
            try
            {
                int stampMissCount = 0;
                // 1) Un residuo de una sesión interrumpida se saca antes que
                //    nada; en documentos de solo lectura o de familia no se
                //    toca.
                var swPrep = Stopwatch.StartNew();
                // If the check throws, the document is treated as read-only and as not a family,
                // so no purge is attempted.
                bool soloLectura = SafeSoloLectura(doc), esFamilia = SafeEsFamilia(doc);
                // Restarted so the purge time excludes the two document checks.
                swPrep.Restart();
                // Residue from an earlier interrupted run is purged before anything else. If it
                // cannot be removed, the parameter stays in the model, so reading is switched off
                // for the session and every cached body is dropped.
                if (!soloLectura && !esFamilia &&
                    !AsegurarSinBindingNuestro(doc, residuo, "quedó de una sesión interrumpida"))
                {
                    purgaMs = swPrep.ElapsedMilliseconds;
                    // El residuo SIGUE en el documento.
                    residuo.RollbackNoLimpio = true;
                    residuo.ParametroQuedoEnElModelo = true;
                    _apagadoPorLimpiezaFallida = true;
                    _cache.Clear();
                    Logger.LogError(
                        $"[Identidad] '{nombreTabla}': no se pudo sacar el residuo de " +
                        $"'QTK_UID_tmp' → se APAGA la lectura de identidad " +
                        $"en esta sesión. purga={purgaMs}ms");
                    return null;
                }
                purgaMs = swPrep.ElapsedMilliseconds;
                IList<Element> universeCompleto = new FilteredElementCollector(doc, schedule.Id)
                    .WhereElementIsNotElementType().ToElements();
                // Los MATERIALES no tienen fila propia en la tabla: no se
                // sellan.
                var antesDelFiltro = universeCompleto.Count;
                var universe = new List<Element>(antesDelFiltro);
                foreach (var element in universeCompleto)
                {
                    // Materials are left out of stamping only. The cached size and the
                    // grouped-element check still use the unfiltered set, because ContarElementos
                    // counts materials too; caching the filtered count would never match it.
                    if (element is Material) continue;
                    universe.Add(element);
                }
                if (universe.Count != antesDelFiltro)
                    Logger.Log(
                        $"[Identidad] '{nombreTabla}': {antesDelFiltro - universe.Count} " +
                        $"definicion(es) de material no se sellan (no tienen fila propia): " +
                        $"se sellan {universe.Count} de {antesDelFiltro}.");
                if (universeCompleto.Any(e => e.GroupId != ElementId.InvalidElementId))
                {
                    Logger.LogWarning(
                        $"[Identidad] '{nombreTabla}' tiene elementos agrupados → se saltea (legacy). " +
                        $"purga={purgaMs}ms");
                    return null;
                }

                // 2) El censo: qué categorías admiten el parámetro y qué
                //    «Comentarios» ya traen contenido — se fotografían antes
                //    de tocar nada, para verificar después el rollback.
                swPrep.Restart();
                // The census runs before any transaction, so the comment snapshot holds the values
                // from before the read.
                var censo = Censar(universe, residuo);
                censoMs = swPrep.ElapsedMilliseconds;

                // 3) ¿Se puede sellar? Criterios centralizados en
                //    `IdentityStampPolicy.PuedeSellar`. Además se salta si el
                //    modelo ya trae un parámetro llamado «QTK_UID_tmp» con
                //    OTRO GUID.
                swPrep.Restart();
                bool conflictoDeNombre = HayParametroAjenoConNuestroNombre(doc);
                var motivo = IdentityStampPolicy.PuedeSellar(
                    soloLectura, esFamilia, _apagadoPorLimpiezaFallida,
                    censo.IdsDeCategoria.Count, conflictoDeNombre);
                prepMs = swPrep.ElapsedMilliseconds;
                // Remembering the refusal means later calls skip this table until its element
                // count changes.
                if (motivo != MotivoSinSello.Ninguno)
                {
                    RecordarQueNoSeDejaLeer(schedule, universeCompleto.Count);
                    Logger.LogWarning(
                        $"[Identidad] '{nombreTabla}': no se puede sellar el parámetro dedicado " +
                        $"({motivo}) → se saltea (legacy, sin identidad). " +
                        $"purga={purgaMs}ms censo={censoMs}ms prep={prepMs}ms");
                    return null;
                }

                ScheduleBody? body = null;
                string? queCayo = null;
                try
                {
                    // Every change (binding, stamp, duplicate table) happens inside this group,
                    // which is always rolled back. The inner transactions still commit so the
                    // duplicate table can show the stamped values while it is read.
                    using (var group = new TransactionGroup(doc, "Bribenia identidad (temporal)"))
                    {
                        group.Start();
                        swPrep.Restart();
                        var paramId = CrearYAtarElParametro(doc, censo.CategoriasPorId,
                            censo.IdsDeCategoria);
                        paramMs = swPrep.ElapsedMilliseconds;
                        if (paramId == ElementId.InvalidElementId)
                        {
                            queCayo = "no se pudo crear/atar 'QTK_UID_tmp'. " +
                                      "NO se toca ningún campo del usuario";
                        }
                        else
                        {
                            swPrep.Restart();
                            TransactionStatus stampStatus;
                            using (var tx = new Transaction(doc, "qtk stamp"))
                            {
                                tx.Start();
                                Silenciar(tx);
                                // Cada elemento recibe su propio UniqueId en el
                                // parámetro dedicado; «Comentarios» no se escribe.
                                foreach (var element in universe)
                                {
                                    Parameter? p = null;
                                    // Elements whose category did not get the binding have no such
                                    // parameter; they count as not stamped.
                                    try { p = element.get_Parameter(IdentityStampPolicy.GuidParametro); } catch { }
                                    bool wrote = false;
                                    if (p is not null && !p.IsReadOnly)
                                    {
                                        try { p.Set(element.UniqueId); wrote = true; } catch { }
                                    }
                                    // Each miss is counted, so the caller learns that those rows
                                    // have no identity and the result is short.
                                    if (!wrote) stampMissCount++;
                                }
                                // If this commit fails, nothing is read and the group still rolls
                                // back.
                                stampStatus = tx.Commit();
                            }

                            stampMs = swPrep.ElapsedMilliseconds;
                            if (stampStatus != TransactionStatus.Committed)
                            {
                                queCayo = $"el sellado no commiteó ({stampStatus})";
                            }
                            else
                            {
                                swPrep.Restart();
                                ViewSchedule? vs = null;
                                using (var tx = new Transaction(doc, "qtk dup"))
                                {
                                    tx.Start();
                                    Silenciar(tx);
                                    // Duplicado de la tabla con la columna del
                                    // identificador; si no aparece, se tira y se cae.
                                    vs = doc.GetElement(schedule.Duplicate(ViewDuplicateOption.Duplicate)) as ViewSchedule;
                                    var def = vs?.Definition;
                                    // The column is matched by parameter id, not by name, so a
                                    // same-named field elsewhere cannot be picked.
                                    var field = def?.GetSchedulableFields().FirstOrDefault(f =>
                                        f.ParameterId != null && f.ParameterId.Value == paramId.Value);
                                    if (def is null || field is null)
                                    {
                                        queCayo = "'QTK_UID_tmp' no aparece como columna posible";
                                        tx.RollBack();
                                        vs = null;
                                    }
                                    else
                                    {
                                        def.AddField(field);
                                        def.IsItemized = true;
                                        // A failed commit clears vs so no half-built table is
                                        // read.
                                        if (tx.Commit() != TransactionStatus.Committed)
                                        {
                                            queCayo = "la columna del identificador no commiteó";
                                            vs = null;
                                        }
                                    }
                                }
                                dupMs = swPrep.ElapsedMilliseconds;
                                if (vs is not null)
                                {
                                    swPrep.Restart();
                                    body = ReadDup(vs, paramId, conCeldasDeFilasDeDatos);
                                    readMs = swPrep.ElapsedMilliseconds;
                                }
                            }
                        }
                        // Rollback SIEMPRE: el grupo no conserva nada.
                        swPrep.Restart();
                        group.RollBack();
                        rollbackMs = swPrep.ElapsedMilliseconds;
                    }
                }
                catch (Exception exGrupo)
                {
                    body = null;
                    queCayo = $"excepción durante la lectura ({exGrupo.GetType().Name}: {exGrupo.Message})";
                    Logger.LogError($"[Identidad] '{nombreTabla}': excepción dentro del grupo de identidad", exGrupo);
                }

                // 4) La verificación del rollback: lo que se hizo tiene que
                //    quedar COMO ESTABA.
                swPrep.Restart();
                // Verification runs even when a step failed, since a partial run may have left the
                // binding or changed comments behind. A dirty result switches reading off for the
                // session.
                var limpio = VerificarLimpieza(doc, censo.Foto, nombreTabla, residuo);
                verifMs = swPrep.ElapsedMilliseconds;
                // The failure is handled only after verification, so a failed read that also left
                // residue still shuts the reader down.
                if (queCayo is not null)
                {
                    RecordarQueNoSeDejaLeer(schedule, universeCompleto.Count);
                    Logger.LogWarning(
                        $"[Identidad] '{nombreTabla}': {queCayo} → se saltea (legacy, sin identidad). " +
                        $"purga={purgaMs}ms censo={censoMs}ms prep={prepMs}ms param={paramMs}ms " +
                        $"stamp={stampMs}ms dup={dupMs}ms rollback={rollbackMs}ms verif={verifMs}ms");
                    return null;
                }
                // A body from a read that did not verify clean is neither returned nor cached.
                if (!limpio)
                {
                    // Sin un censo limpio el cuerpo no se devuelve ni se cachea.
                    return null;
                }

                // The total is the sum of the measured phases, not wall time; work between phases
                // is not counted.
                var totalDesglosado = purgaMs + censoMs + prepMs + paramMs + stampMs + dupMs +
                                      rollbackMs + verifMs + readMs;
                Logger.Log(
                    $"[Identidad] '{nombreTabla}': {universeCompleto.Count} elems, {body?.Rows.Count ?? 0} filas, " +
                    $"{censo.IdsDeCategoria.Count} categoría(s) — " +
                    $"prep={prepMs}ms censo={censoMs}ms purga={purgaMs}ms " +
                    $"param={paramMs}ms stamp={stampMs}ms dup={dupMs}ms read={readMs}ms " +
                    $"rollback={rollbackMs}ms verif={verifMs}ms total={totalDesglosado}ms");

                if (body is not null && stampMissCount > 0)
                {
                    // The body is copied with the miss count; its rows are kept.
                    body = body with { NoSeDejaronMarcar = stampMissCount };
                    Logger.LogWarning(
                        $"[Identidad] '{nombreTabla}': {stampMissCount} de {universe.Count} " +
                        $"elemento(s) NO se dejaron marcar (pineados, no editables en worksharing " +
                        $"o sin el parametro): sus filas quedan sin identidad y el conjunto sale " +
                        $"DE MENOS.");
                }

                // Keyed by the schedule's UniqueId, with the unfiltered element count as the size
                // check.
                if (body is not null)
                    _cache[schedule.UniqueId] = new EntradaDeCache(body, universeCompleto.Count, conCeldasDeFilasDeDatos);
                return body;
            }
            catch (Exception ex)
            {
                Logger.LogError("[Identidad] ReadBody fallo", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns -1 when counting fails. A stored count comes from a list size, so it can never
        /// be -1 and the cache entry is not reused.
        /// </summary>
        private static int ContarElementos(ViewSchedule schedule, Document doc)
        {
            try
            {
                return new FilteredElementCollector(doc, schedule.Id).WhereElementIsNotElementType()
                    .ToElementIds().Count;
            }
            catch { return -1; }
        }

        // Una entrada sin cuerpo: la tabla no se deja leer con este tamaño.
        private void RecordarQueNoSeDejaLeer(ViewSchedule schedule, int elementos)
        {
            try
            {
                var id = schedule.UniqueId ?? "";
                // Stored with the all-cells flag set, the broader of the two requests. Without a
                // UniqueId nothing is stored.
                if (id.Length > 0) _cache[id] = new EntradaDeCache(null, elementos, true);
            }
            catch { }
        }
    }
}
