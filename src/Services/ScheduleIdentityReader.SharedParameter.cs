/*
 * Creates and binds a temporary shared parameter through a Bribenia-owned shared-parameter file,
 * purges a leftover binding, and snapshots each element's «Comentarios» before anything is
 * stamped. After the rollback it checks that the model is as it was and reads the identifier
 * column from a duplicated schedule. CrearYAtarElParametro repoints Revit's shared-parameter file
 * setting and always puts it back in its finally block. The snapshot built by Censar is what
 * VerificarLimpieza compares against; a failed check sets _apagadoPorLimpiezaFallida and empties
 * the cache. Every transaction passes through Silenciar, so warnings are deleted and only errors
 * force a rollback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Bribenia.Helpers;

namespace Bribenia.Services
{
    public sealed partial class ScheduleIdentityReader : IScheduleIdentityReader
    {
        /// <summary>
        /// Bodies keyed by schedule UniqueId with ordinal comparison; all entries belong to the
        /// document held in _docDelCache and are dropped when that document changes.
        /// </summary>
        private readonly Dictionary<string, EntradaDeCache> _cache
            = new(StringComparer.Ordinal);
        /// <summary>
        /// Element id values already counted as suspicious, so each element is reported once per
        /// document across reads rather than on every read.
        /// </summary>
        private readonly HashSet<long> _sospechososInformados = new();
        /// <summary>
        /// Once true it is never reset in this class, so the reader stays off for the life of the
        /// instance.
        /// </summary>
        private bool _apagadoPorLimpiezaFallida;
        /// <summary>
        /// Weak so that remembering the document does not keep it alive; a collected target counts
        /// as a different document.
        /// </summary>
        private WeakReference<Document>? _docDeLosSospechosos;

        // Los sospechosos ya informados se olvidan al cambiar de documento.
        private void OlvidarSospechososSiCambioElDocumento(Document doc)
        {
            // Compared by reference here, while the cache uses IsSameInApiContext, so a different
            // wrapper of the same document also resets the suspects.
            if (_docDeLosSospechosos is not null
                && _docDeLosSospechosos.TryGetTarget(out var visto)
                && ReferenceEquals(visto, doc))
                return;
            _sospechososInformados.Clear();
            _docDeLosSospechosos = new WeakReference<Document>(doc);
        }

        private WeakReference<Document>? _docDelCache;

        // Los cuerpos guardados son de un solo documento (igualdad nativa, no el envoltorio).
        private void OlvidarCacheSiCambioElDocumento(Document doc)
        {
            // Keeps the cache only when the remembered document is still alive and is the same in
            // the API context; otherwise every stored body is forgotten.
            if (_docDelCache is not null && _docDelCache.TryGetTarget(out var visto)
                && RevitDocumentContext.IsSameInApiContext(visto, doc))
                return;
            _cache.Clear();
            _docDelCache = new WeakReference<Document>(doc);
        }

        // ═════ parámetro dedicado ══════════════════════════════════════

        private static ElementId CrearYAtarElParametro(Document doc,
            Dictionary<long, Category> categoriasPorId, List<long> idsDeCategoria)
        {
            var app = doc.Application;
            string archivoDelUsuario = "";
            // A setting that cannot be read is treated as empty, that is, as if the user had no
            // file configured.
            try { archivoDelUsuario = app.SharedParametersFilename ?? ""; } catch { }
            // The value restored at the end; per the warning below, an empty result for a
            // non-empty setting means the setting already pointed at the Bribenia file, so empty
            // is restored instead.
            string aRestaurar = IdentityStampPolicy.ArchivoAResguardar(archivoDelUsuario);
            if (archivoDelUsuario.Length > 0 && aRestaurar.Length == 0)
                Logger.LogWarning(
                    "[Identidad] el archivo de parámetros compartidos de Revit YA apuntaba al de Bribenia " +
                    "(una sesión anterior no lo restauró). No se adopta como si fuera del usuario: " +
                    "al terminar se deja vacío, que es el default de Revit.");
            // Guards the finally block: the setting is restored only once it was actually changed,
            // so a failure while writing the file leaves the user's setting untouched.
            bool apuntado = false;
            try
            {
                // The file is rewritten on every call with the header supplied by
                // IdentityStampPolicy, so PrepararDefinicion always starts from that content.
                var nuestroArchivo = EscribirNuestroArchivoDeParametros();
                app.SharedParametersFilename = nuestroArchivo;
                apuntado = true;
                // Must follow the repointing, because PrepararDefinicion opens whatever file is
                // currently configured.
                var definicion = PrepararDefinicion(app);
                if (definicion is null)
                {
                    Logger.LogWarning("[Identidad] no se pudo preparar la definición del parámetro dedicado.");
                    return ElementId.InvalidElementId;
                }
                using var categorias = app.Create.NewCategorySet();
                foreach (var id in idsDeCategoria)
                {
                    // Ids with no entry in the map, which Censar leaves out for categories that
                    // reject bound parameters, are skipped.
                    if (categoriasPorId.TryGetValue(id, out var categoria))
                        categorias.Insert(categoria);
                }
                // With no usable category nothing is inserted and no transaction is opened.
                if (categorias.IsEmpty) return ElementId.InvalidElementId;
                using var binding = app.Create.NewInstanceBinding(categorias);
                using (var tx = new Transaction(doc, "qtk param"))
                {
                    tx.Start();
                    Silenciar(tx);
                    bool insertado = false;
                    try
                    {
                        // A false return and an exception are handled the same way: both roll the
                        // transaction back.
                        insertado = doc.ParameterBindings.Insert(definicion, binding, GroupTypeId.IdentityData);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning("[Identidad] Insert del binding falló: " + ex.Message);
                    }
                    if (!insertado)
                    {
                        tx.RollBack();
                        return ElementId.InvalidElementId;
                    }
                    // A commit that a failure preprocessor turned into a rollback also ends as
                    // InvalidElementId.
                    if (tx.Commit() != TransactionStatus.Committed)
                        return ElementId.InvalidElementId;
                }
                // The id is looked up by the fixed GUID after the commit; a failed lookup yields
                // InvalidElementId, which the caller treats as no parameter.
                return SharedParameterElement.Lookup(doc, IdentityStampPolicy.GuidParametro)?.Id
                       ?? ElementId.InvalidElementId;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[Identidad] no se pudo crear el parámetro dedicado: " + ex.Message);
                return ElementId.InvalidElementId;
            }
            finally
            {
                // Runs on every exit, including the early InvalidElementId returns, once the
                // setting had been changed.
                if (apuntado) RestaurarArchivoDeParametros(app, aRestaurar);
            }
        }

        private static void RestaurarArchivoDeParametros(
            Autodesk.Revit.ApplicationServices.Application app, string archivoPrevio)
        {
            try
            {
                app.SharedParametersFilename = archivoPrevio;
            }
            catch (Exception ex)
            {
                // Only a failure to put back a real user file is an error; failing to restore an
                // empty setting is downgraded to a warning below.
                if (archivoPrevio.Length > 0)
                {
                    Logger.LogError("[Identidad] NO se pudo restaurar el archivo de parámetros compartidos del usuario", ex);
                    return;
                }
                Logger.LogWarning(
                    "[Identidad] el usuario no tenía archivo de parámetros compartidos configurado y Revit " +
                    "no permite dejar el ajuste vacío: queda apuntando al archivo de Bribenia " +
                    "('Bribenia_UID_tmp.sharedparams.txt'). No se tocó ningún archivo del cliente; se puede " +
                    "reapuntar desde Administrar → Parámetros compartidos. (" + ex.Message + ")");
            }
        }

        private static string EscribirNuestroArchivoDeParametros()
        {
            var carpeta = CarpetaDeDatos.Raiz;
            Directory.CreateDirectory(carpeta);
            var ruta = Path.Combine(carpeta, "Bribenia_UID_tmp.sharedparams.txt");
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(ruta, IdentityStampPolicy.CabeceraDelArchivoDeParametros(),
                new UTF8Encoding(false));
            return ruta;
        }

        private static ExternalDefinition? PrepararDefinicion(
            Autodesk.Revit.ApplicationServices.Application app)
        {
            var archivo = app.OpenSharedParameterFile();
            // A file that cannot be opened makes the caller give up without binding anything.
            if (archivo is null) return null;
            DefinitionGroup? grupo = null;
            foreach (DefinitionGroup g in archivo.Groups)
            {
                // Exact, case-sensitive group name; the first match wins.
                if (string.Equals(g.Name, "Bribenia", StringComparison.Ordinal))
                {
                    grupo = g;
                    break;
                }
            }
            // The group is created only when no group with that name exists.
            grupo ??= archivo.Groups.Create("Bribenia");
            foreach (Definition d in grupo.Definitions)
            {
                // An existing definition is matched by GUID, not by name, so a same-named
                // definition with another GUID is never reused.
                if (d is ExternalDefinition ext && ext.GUID == IdentityStampPolicy.GuidParametro)
                    return ext;
            }
            using var opciones = new ExternalDefinitionCreationOptions("QTK_UID_tmp", SpecTypeId.String.Text)
            {
                GUID = IdentityStampPolicy.GuidParametro,
                Visible = true,
                UserModifiable = true,
                Description = "Parámetro TEMPORAL de Bribenia para leer la identidad de una tabla. " +
                              "Se crea y se borra dentro de la misma operación; si lo ves, quedó de una " +
                              "sesión interrumpida."
            };
            // The cast can yield null, which the caller handles as a failed preparation.
            return grupo.Definitions.Create(opciones) as ExternalDefinition;
        }

        /// <summary>
        /// Returns true at the first parameter element whose name the policy recognises as ours but
        /// that is not a shared parameter carrying our GUID. If the scan itself throws, it logs and
        /// returns false, so a failed scan does not block stamping.
        /// </summary>
        private static bool HayParametroAjenoConNuestroNombre(Document doc)
        {
            try
            {
                foreach (var element in new FilteredElementCollector(doc)
                             .OfClass(typeof(ParameterElement)).ToElements())
                {
                    if (element is not ParameterElement pe) continue;
                    string nombre = "";
                    // An unreadable definition gives an empty name, which the policy check then
                    // filters.
                    try { nombre = pe.GetDefinition()?.Name ?? ""; } catch { }
                    if (!IdentityStampPolicy.EsParametroTemporalNuestro(nombre)) continue;
                    if (pe is not SharedParameterElement sp || sp.GuidValue != IdentityStampPolicy.GuidParametro)
                    {
                        Logger.LogWarning(
                            "[Identidad] el modelo ya tiene un parámetro llamado '" + nombre +
                            "' que NO es de Bribenia (otro GUID). No se toca y no se resuelve por identidad.");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[Identidad] no se pudo revisar los parámetros del modelo: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// True only when our parameter element exists and its definition is bound; sp is still
        /// filled in when the element exists but is unbound.
        /// </summary>
        private static bool HayBindingNuestro(Document doc, out SharedParameterElement? sp)
        {
            sp = null;
            try { sp = SharedParameterElement.Lookup(doc, IdentityStampPolicy.GuidParametro); } catch { }
            if (sp is null) return false;
            try
            {
                var def = sp.GetDefinition();
                return def is not null && doc.ParameterBindings.Contains(def);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns true when nothing needs purging or the purge is confirmed, and false when the
        /// purge throws or the binding survives it.
        /// </summary>
        private static bool AsegurarSinBindingNuestro(Document doc, IdentityResidueReport residuo, string porQue)
        {
            // When the policy says not to purge, or no element was found, there is nothing to
            // remove.
            if (!IdentityStampPolicy.DebePurgar(HayBindingNuestro(doc, out var sp)) || sp is null)
                return true;
            try
            {
                using (var tx = new Transaction(doc, NombreVisibleDeTransaccion(
                           "L_Tx_IdentidadQuitarParam", "Bribenia: quitar el parámetro temporal de identidad")))
                {
                    tx.Start();
                    Silenciar(tx);
                    try
                    {
                        // Unbinding and deleting are attempted separately, so a failed Remove does
                        // not prevent the Delete below.
                        var def = sp.GetDefinition();
                        if (def is not null) doc.ParameterBindings.Remove(def);
                    }
                    catch { }
                    try { doc.Delete(sp.Id); } catch { }
                    // The commit status is only logged; whether the purge worked is decided by the
                    // re-check after the transaction.
                    var estado = tx.Commit();
                    Logger.LogWarning(
                        $"[Identidad] se sacó del modelo el vínculo del parámetro " +
                        $"'QTK_UID_tmp' ({porQue}); con él se van todos sus " +
                        $"valores. ({estado})");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("[Identidad] no se pudo sacar el parámetro temporal residual", ex);
                return false;
            }
            // A fresh lookup is the only proof that the binding is gone.
            if (HayBindingNuestro(doc, out _))
            {
                Logger.LogError(
                    "[Identidad] el vínculo de 'QTK_UID_tmp' SIGUE en el documento después de intentar " +
                    "sacarlo. Se apaga la lectura de identidad en esta sesión.");
                return false;
            }
            // Counted only after the re-check confirms removal.
            residuo.ParametrosPurgados++;
            return true;
        }

        // ═════ censo y verificación ════════════════════════════════════

        private CensoDeLaTabla Censar(IList<Element> universe, IdentityResidueReport residuo)
        {
            var categoriasPorId = new Dictionary<long, Category>();
            // Both lists follow the order of universe, one entry per element.
            var sellables = new List<CategoriaSellable?>(universe.Count);
            var foto = new List<(ElementId Id, string UniqueId, string Comentario)>(universe.Count);
            foreach (var element in universe)
            {
                Category? categoria = null;
                try { categoria = element.Category; } catch { }
                // An element without a category still gets a null entry, so sellables keeps one
                // slot per element.
                if (categoria?.Id is null)
                {
                    sellables.Add(null);
                }
                else
                {
                    bool admite = false;
                    try { admite = categoria.AllowsBoundParameters; } catch { }
                    sellables.Add(new CategoriaSellable(categoria.Id.Value, admite));
                    // Only categories that accept bound parameters reach the map used later for
                    // the binding; a repeated id simply overwrites the same entry.
                    if (admite) categoriasPorId[categoria.Id.Value] = categoria;
                }
                string uid = "", comentario = "";
                // Unreadable UniqueId or comments become empty strings, so the snapshot always has
                // an entry for the element.
                try { uid = element.UniqueId ?? ""; } catch { }
                try
                {
                    comentario = element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
                }
                catch { }
                foto.Add((element.Id, uid, comentario));
                // HashSet.Add returns false for an id already reported, so an element is counted
                // and sampled at most once per document.
                if (IdentityStampPolicy.ClasificarComentario(comentario, uid, null) == ClaseDeResiduo.SospechosoNoTocar
                    && _sospechososInformados.Add(element.Id.Value))
                {
                    residuo.ComentariosSospechosos++;
                    // The sample is capped at five ids to keep the log line short.
                    if (residuo.Muestra.Count < 5) residuo.Muestra.Add(element.Id.Value);
                }
            }
            if (residuo.ComentariosSospechosos > 0)
                Logger.LogWarning(
                    $"[Identidad] {residuo.ComentariosSospechosos} elemento(s) tienen en «Comentarios» " +
                    "su propio UniqueId. Puede ser residuo de una versión anterior de Bribenia o un dato " +
                    "puesto a propósito por el cliente: NO se tocó nada. Muestra de ElementId: " +
                    string.Join(", ", residuo.Muestra));
            // CategoriasParaBind derives the ids to bind from sellables, and that list's count
            // feeds PuedeSellar.
            return new CensoDeLaTabla(categoriasPorId, IdentityStampPolicy.CategoriasParaBind(sellables), foto);
        }

        /// <summary>
        /// Returns true only when no binding remains and every snapshotted comment is unchanged.
        /// Changed comments the policy confirms as ours are restored from the snapshot; any other
        /// change is left alone. Every dirty case turns the reader off and empties the cache.
        /// </summary>
        private bool VerificarLimpieza(Document doc, List<(ElementId Id, string UniqueId, string Comentario)> foto,
            string nombreTabla, IdentityResidueReport residuo)
        {
            bool limpio = true;
            if (HayBindingNuestro(doc, out _))
            {
                residuo.RollbackNoLimpio = true;
                Logger.LogError(
                    $"[Identidad] '{nombreTabla}': el rollback NO sacó el vínculo de " +
                    "'QTK_UID_tmp'. Se lo saca a mano y se APAGA la lectura " +
                    "de identidad en esta sesión.");
                if (!AsegurarSinBindingNuestro(doc, residuo, "el rollback no lo limpió"))
                    residuo.ParametroQuedoEnElModelo = true;
                _apagadoPorLimpiezaFallida = true;
                _cache.Clear();
                limpio = false;
            }
            // With no snapshot only the binding check counts.
            if (foto is null || foto.Count == 0) return limpio;

            var aReponer = new List<(ElementId Id, string Previo)>();
            int ajenos = 0;
            try
            {
                foreach (var (id, uid, previo) in foto)
                {
                    Element? element = null;
                    try { element = doc.GetElement(id); } catch { }
                    // An element that no longer exists is skipped and is not counted as a change.
                    if (element is null) continue;
                    string ahora = "";
                    try
                    {
                        ahora = element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
                    }
                    catch { }
                    // A null snapshot value is compared as empty, with ordinal comparison.
                    if (string.Equals(ahora, previo ?? "", StringComparison.Ordinal)) continue;
                    if (IdentityStampPolicy.ClasificarComentario(ahora, uid, previo) == ClaseDeResiduo.NuestroConfirmado)
                        aReponer.Add((id, previo));
                    else
                        ajenos++;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("[Identidad] verificación post-rollback falló", ex);
                // When the comments cannot be compared, the result reflects only the binding check
                // made above.
                return limpio;
            }

            if (ajenos > 0)
            {
                residuo.RollbackNoLimpio = true;
                _apagadoPorLimpiezaFallida = true;
                _cache.Clear();
                Logger.LogError(
                    $"[Identidad] '{nombreTabla}': {ajenos} «Comentarios» cambiaron durante la " +
                    "lectura de identidad y NO llevan nuestra firma. No se toca ninguno (no hay forma de " +
                    "probar quién los escribió) y se APAGA la lectura de identidad en esta sesión.");
                limpio = false;
            }
            if (aReponer.Count == 0) return limpio;

            // From here the result is false however many comments end up restored.
            _apagadoPorLimpiezaFallida = true;
            _cache.Clear();
            Logger.LogError(
                $"[Identidad] '{nombreTabla}': quedaron {aReponer.Count} «Comentarios» con el UniqueId del " +
                "propio elemento. Desde F3.5 el lector NO escribe ahí: se repone el valor de la foto y se " +
                "APAGA el lector de identidad en esta sesión.");
            try
            {
                using (var tx = new Transaction(doc, NombreVisibleDeTransaccion(
                           "L_Tx_IdentidadReponerComentarios", "Bribenia: reponer Comentarios")))
                {
                    tx.Start();
                    Silenciar(tx);
                    int repuestos = 0;
                    foreach (var (id, previo) in aReponer)
                    {
                        Element? element = null;
                        try { element = doc.GetElement(id); } catch { }
                        var p = element?.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                        // Read-only or missing parameters are skipped, so the log can show fewer
                        // restored than expected.
                        if (p is not null && !p.IsReadOnly)
                        {
                            p.Set(previo ?? "");
                            repuestos++;
                        }
                    }
                    var estado = tx.Commit();
                    residuo.ComentariosRepuestos += repuestos;
                    Logger.LogWarning($"[Identidad] Comentarios repuestos: {repuestos}/{aReponer.Count} ({estado}).");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("[Identidad] no se pudieron reponer los Comentarios", ex);
            }
            return false;
        }

        /// <summary>
        /// Reads the Body section of the duplicated schedule and finds the identifier column by
        /// parameter id. It returns rows, that column's index (-1 if absent), the visible headers
        /// and each column's field id.
        /// </summary>
        private static ScheduleBody? ReadDup(
            ViewSchedule vs,
            ElementId paramId,
            bool conCeldasDeFilasDeDatos)
        {
            string Safe(int r, int c)
            {
                // A cell that fails to read becomes an empty string rather than aborting the row.
                try { return vs.GetCellText(SectionType.Body, r, c) ?? ""; }
                catch { return ""; }
            }

            var sec = vs.GetTableData().GetSectionData(SectionType.Body);
            // No body section gives an empty body with the column index -1.
            if (sec is null) return new ScheduleBody(new List<string[]>(), -1, new List<string>(), conCeldasDeFilasDeDatos);
            int cols = sec.NumberOfColumns;

            // El nombre de cada columna visible.
            var headers = new List<string>();
            var fieldIds = new List<int>();
            int myCol = -1;
            var def = vs.Definition;
            foreach (var fid in def.GetFieldOrder())
            {
                var f = def.GetField(fid);
                // Hidden fields are skipped, so header positions count visible fields only.
                if (f.IsHidden) continue;
                // Matched by parameter id, so a renamed column header does not matter.
                if (f.ParameterId != null && f.ParameterId.Value == paramId.Value)
                    myCol = headers.Count; // ← posición real en la lectura, sin depender del nombre
                string nm = "";
                try { nm = f.GetName(); } catch { }
                headers.Add(nm);
                // The identifier column carries -1; every other column its schedule field id.
                fieldIds.Add(headers.Count - 1 == myCol ? -1 : fid.IntegerValue);
            }

            var rows = new List<string[]>();
            int n = sec.NumberOfRows;
            // The shortcut applies only when the identifier column was found inside the section's
            // column count and the caller did not ask for every cell.
            bool soloElIdentificador = myCol >= 0 && myCol < cols && !conCeldasDeFilasDeDatos;
            for (int r = 0; r < n; r++)
            {
                // In the shortcut, cells that are not read stay null.
                var v = new string[cols];
                if (soloElIdentificador)
                {
                    // Si la celda del identificador trae un UniqueId, el
                    // resto de la fila no se lee.
                    string uid = Safe(r, myCol);
                    v[myCol] = uid;
                    // Rows whose identifier cell is not UniqueId-like are read in full, so the
                    // other cells of rows without an identity are still available.
                    if (!ScheduleIdentityMap.IsUniqueIdLike(uid))
                        for (int c = 0; c < cols; c++)
                            if (c != myCol) v[c] = Safe(r, c);
                }
                else
                    for (int c = 0; c < cols; c++) v[c] = Safe(r, c);
                rows.Add(v);
            }
            return new ScheduleBody(rows, myCol, headers, conCeldasDeFilasDeDatos, ColumnFieldIds: fieldIds);
        }

        private static string NombreVisibleDeTransaccion(string clave, string fallback)
        {
            try
            {
                var texto = L10n.Get(clave);
                // Falls back when the text is blank or equals the key itself.
                return string.IsNullOrWhiteSpace(texto) || texto == clave ? fallback : texto;
            }
            catch { return fallback; }
        }

        private static string SafeNombre(ViewSchedule s)
        {
            try { return s.Name ?? ""; }
            catch { return ""; }
        }

        private static bool SafeSoloLectura(Document d)
        {
            // An unreadable flag counts as read-only, so the caller writes nothing.
            try { return d.IsReadOnly; }
            catch { return true; }
        }

        private static bool SafeEsFamilia(Document d)
        {
            // An unreadable flag counts as not a family document.
            try { return d.IsFamilyDocument; }
            catch { return false; }
        }

        /// <summary>
        /// A null Body marks the table as unreadable at that element count; Elementos is what the
        /// stored entry is revalidated against.
        /// </summary>
        private readonly record struct EntradaDeCache(
            ScheduleBody? Body,
            int Elementos,
            bool ConCeldasDeFilasDeDatos);

        /// <summary>
        /// Foto is the snapshot taken before stamping that VerificarLimpieza compares against.
        /// </summary>
        private sealed record CensoDeLaTabla(
            Dictionary<long, Category> CategoriasPorId,
            List<long> IdsDeCategoria,
            List<(ElementId Id, string UniqueId, string Comentario)> Foto);

        // ═════ sellado ═════════════════════════════════════════════════

        private static void Silenciar(Transaction t)
        {
            var opciones = t.GetFailureHandlingOptions();
            // No modal failure dialogs, our preprocessor decides, and failures are cleared after a
            // rollback.
            opciones.SetForcedModalHandling(false);
            opciones.SetFailuresPreprocessor(new SilentRollbackPreprocessor());
            opciones.SetClearAfterRollback(true);
            t.SetFailureHandlingOptions(opciones);
        }

        /// <summary>Los warnings se borran (son nuestra propia basura
        /// temporal) y solo los errores revierten la transacción.</summary>
        private sealed class SilentRollbackPreprocessor : IFailuresPreprocessor
        {
            /// <summary>
            /// Deletes every warning and collects the text of every other failure; any non-warning
            /// failure rolls the transaction back. A log line is written only when something was
            /// found, with up to three distinct error texts.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
            {
                var errores = new List<string>();
                int warnings = 0;
                foreach (var m in a.GetFailureMessages())
                {
                    if (m.GetSeverity() == FailureSeverity.Warning)
                    {
                        a.DeleteWarning(m);
                        warnings++;
                    }
                    else
                    {
                        // A description that cannot be read is recorded as a placeholder so the
                        // failure is still counted.
                        try { errores.Add(m.GetDescriptionText()); } catch { errores.Add("(sin texto)"); }
                    }
                }
                if (warnings > 0 || errores.Count > 0)
                    Logger.LogWarning($"[Identidad] transacción: {warnings} warning(s), " +
                        $"{errores.Count} error(es)" +
                        (errores.Count > 0
                            ? " → ROLLBACK: " + string.Join(" | ", errores.Distinct().Take(3))
                            : " → OK"));
                return errores.Count > 0 ? FailureProcessingResult.ProceedWithRollBack
                                         : FailureProcessingResult.Continue;
            }
        }
    }
}
