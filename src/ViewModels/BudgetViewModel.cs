using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Autodesk.Revit.DB;
using Bribenia.Models;
using Bribenia.Services;
using Bribenia.Helpers;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Path = System.IO.Path;

namespace Bribenia.ViewModels
{
    public partial class BudgetViewModel : INotifyPropertyChanged
    {
        /// <summary>Reparto de las partidas por documento, con la misma operación que usa el consumidor.</summary>
        public IReadOnlyList<GrupoDePartidasPorModelo> RepartoDePartidasParaMedidor(
            IReadOnlyList<(string Label, BudgetItem Item)> items)
        {
            // The counts from the split are discarded; callers only need the groups.
            return RepartirPartidasPorDocumento(items, out _, out _, out _, out _);
        }

        /// <summary>Devuelve el plan del documento, creándolo la primera vez. Orden de aparición = orden de las partidas.</summary>
        private static PlanDeCosecha PlanDe(List<PlanDeCosecha> planes, Document doc)
        {
            // Plans are matched by reference. Two different Document objects for the same file
            // therefore get two separate plans.
            foreach (var plan in planes)
                if (ReferenceEquals(plan.Doc, doc))
                    return plan;

            var nuevo = new PlanDeCosecha(doc);
            planes.Add(nuevo);
            return nuevo;
        }

        /// <summary>
        /// Junta lo que hay que cosechar para el 3D del export HTML, llevando cada modelo al marco
        /// compartido del modelo dueño del reparto.
        ///
        /// Con un solo modelo no se aplica ningún ajuste. Un modelo cuyo marco compartido (o el del
        /// dueño) no se puede derivar no se cosecha: queda sin 3D y se registra una advertencia.
        /// </summary>
        /// <param name="descartados">Los modelos que quedaron sin 3D por no poder resolver su marco compartido.</param>
        private List<RevitMeshHarvester.HarvestDoc> ArmarDocumentosDeCosecha(
            List<PlanDeCosecha> planes,
            IReadOnlyDictionary<string, Document> mapaDocs,
            string duenio,
            out List<string> descartados)
        {
            descartados = new List<string>();
            var docs = new List<RevitMeshHarvester.HarvestDoc>();

            // Plans with no targets are dropped before anything else; if none remain, the result
            // is an empty list and descartados stays empty.
            var conPartidas = planes.Where(p => p.Targets.Count > 0).ToList();
            if (conPartidas.Count == 0) return docs;

            // El dueño del espacio compartido es el documento del propio presupuesto; si no coincide con
            // ninguno, el primero del reparto.
            var dueñoDelPlan = conPartidas.FirstOrDefault(p => !string.IsNullOrEmpty(duenio) &&
                                 string.Equals(ClaveDe(p.Doc, mapaDocs), duenio, StringComparison.Ordinal))
                               ?? conPartidas.FirstOrDefault(p => p.Doc.IsLinked) // preferimos una base del dueño (vínculo)
                               ?? conPartidas[0];

            // The owner goes first so that it gets the identity placement and an empty prefix. The
            // others keep their order of first appearance.
            var ordenados = new List<PlanDeCosecha> { dueñoDelPlan };
            foreach (var p in conPartidas)
                if (!ReferenceEquals(p, dueñoDelPlan))
                    ordenados.Add(p);

            // With a single model no shared frame is derived. That model always gets its 3D, even
            // one whose shared coordinates could not be read.
            if (ordenados.Count == 1)
            {
                var sola = ordenados[0];
                var idSola = ClaveDe(sola.Doc, mapaDocs);
                docs.Add(new RevitMeshHarvester.HarvestDoc(sola.Doc, RigidoRevit.Identidad,
                    prefijo: "", etiqueta: idSola, nombre: NombreDe(idSola, sola.Doc), sola.Targets));
                return docs;
            }

            // Un documento solo se lleva al espacio compartido si se tienen su marco y el del dueño.
            var transformadaDuenio = RevitMeshHarvester.TransformadaCompartida(dueñoDelPlan.Doc);
            var labelDuenio = ClaveDe(dueñoDelPlan.Doc, mapaDocs);
            docs.Add(new RevitMeshHarvester.HarvestDoc(dueñoDelPlan.Doc, RigidoRevit.Identidad, prefijo: "",
                etiqueta: labelDuenio, nombre: NombreDe(labelDuenio, dueñoDelPlan.Doc), dueñoDelPlan.Targets));

            for (int i = 1; i < ordenados.Count; i++)
            {
                var plan = ordenados[i];
                var clave = ClaveDe(plan.Doc, mapaDocs);
                var nombre = NombreDe(clave, plan.Doc);
                var transformada = RevitMeshHarvester.TransformadaCompartida(plan.Doc);
                // A model is discarded when either frame is missing. It is listed by name, or by
                // key when the name is empty, and its items stay in the export without 3D.
                if (transformadaDuenio == null || transformada == null)
                {
                    descartados.Add(nombre.Length > 0 ? nombre : clave);
                    Logger.LogWarning($"[HtmlInteractivo] el modelo '{nombre}' se queda SIN 3D: no se pudo " +
                        "derivar su ubicación en coordenadas compartidas (o la del modelo dueño). Sus " +
                        "partidas van sin distintivo 3D — es un tema de coordenadas del modelo y se " +
                        "resuelve en Revit.");
                    continue;
                }
                // Prefixes count from 2 for the second model (i = 1 gives "2"). The owner's prefix
                // is empty, so no two documents share one. Invariant culture keeps the digits
                // fixed.
                docs.Add(new RevitMeshHarvester.HarvestDoc(plan.Doc,
                    ModelPlacement.AlMarcoDelDuenio(transformadaDuenio, transformada),
                    prefijo: (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    etiqueta: clave, nombre: nombre, plan.Targets));
            }
            return docs;
        }

        /// <summary>
        /// Cuántos modelos harían realmente un 3D al armar esta exportación. Se calcula sin dibujar y sin
        /// tocar el modelo; si falla, devuelve la cobertura vacía.
        /// </summary>
        public Services.CoberturaDelExport CoberturaDeModelosParaExport()
        {
            try
            {
                var items = Chapters.SelectMany(c => c.GetAllItems());
                var duenio = DuenioModelKey;

                var etiquetas = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var ln in LinkedModels)
                    if (ln != null && !string.IsNullOrWhiteSpace(ln.ModelKey))
                        etiquetas[ln.ModelKey] = ln.Title ?? "";

                var modelosConPartidas = LinkAttribution.ModelosDeLosVinculos(items, duenio);

                // Se mide sobre los mismos documentos que el armado va a dibujar.
                var modelosVivos = new List<string>(DocumentosPorModelo(modelosConPartidas).Keys);
                var modelosConVinculosCandidatos = new List<string>();
                foreach (var modelo in modelosConPartidas)
                {
                    if (string.IsNullOrWhiteSpace(modelo)) continue;
                    // Only models with no live document are checked for ambiguity. More than one
                    // open candidate is reported separately from a model that simply isn't open.
                    if (modelosVivos.Contains(modelo, StringComparer.Ordinal)) continue;
                    try
                    {
                        // A failure here only loses that detail for this model; the coverage is
                        // still computed.
                        if (CandidatosAbiertosDeLaEntrada(modelo) > 1)
                            modelosConVinculosCandidatos.Add(modelo);
                    }
                    catch
                    {
                        // Solo afina el mensaje; no cambia el export.
                    }
                }

                return Services.ExportModelCoverage.Evaluar(
                    items, duenio, modelosVivos, etiquetas, IsModelActionSafe,
                    modelosConVinculosCandidatos);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[HtmlInteractivo] no se pudo evaluar la cobertura de modelos: " +
                    ex.Message);
                return Services.CoberturaDelExport.Vacia;
            }
        }

        /// <summary>
        /// Cuánto pesa el documento SIN su geometría, por profundidad: carga útil serializada, plantilla
        /// y módulos JS agregados.
        ///
        /// Tolerante: si falla, devuelve lo medido hasta entonces (o vacío).
        /// </summary>
        private Dictionary<HtmlExportDepth, long> MedirDocumentoSinGeometria()
        {
            // If a depth throws, the depths measured before it stay in the result. Callers may get
            // fewer than three entries, or none.
            var pesos = new Dictionary<HtmlExportDepth, long>();
            try
            {
                var ctx = ContextoDeMedicion();
                var plantilla = HtmlExportBundler.LoadEmbeddedTemplate();
                var bytesPlantilla = System.Text.Encoding.UTF8.GetByteCount(plantilla);

                foreach (var profundidad in new[]
                         { HtmlExportDepth.Capitulos, HtmlExportDepth.Subcapitulos, HtmlExportDepth.Partidas })
                {
                    var payload = Services.InteractiveExportBuilder.Build(
                        Chapters.ToList(),
                        ctx with { Profundidad = profundidad },
                        null,
                        null);

                    pesos[profundidad] = System.Text.Encoding.UTF8.GetByteCount(
                                             HtmlExportBundler.SerializePayload(payload))
                                         + bytesPlantilla
                                         // Los módulos JS que se agregan también pesan.
                                         + CostoFijoDeLosModulos(payload);
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[HtmlInteractivo] no se pudo medir el documento base: " + ex.Message);
            }
            return pesos;
        }

        /// <summary>El peso de los módulos JS que se agregan según lo que lleva la carga útil.</summary>
        private static long CostoFijoDeLosModulos(Models.HtmlExportPayload payload)
        {
            long fijo = 0;
            // This literal is counted for its bytes, never run. The estimate stays exact only
            // while it matches the call text the export adds next to the materials module.
            if (payload?.Materiales != null)
                fijo += Services.EmbeddedJs.BytesMateriales() + System.Text.Encoding.UTF8.GetByteCount(
                    "(window.QExtras&&window.QExtras.materiales?window.QExtras.materiales(D,{esc:esc,T:T,money:money,moneyPu:moneyPu,cant:cant,unidad:unidad}):'') + ");
            if (payload?.Configurador != null)
            {
                fijo += Services.EmbeddedJs.BytesConfigurador();
                foreach (var llamada in Services.HtmlExportBundler.LlamadasDelConfigurador)
                    fijo += System.Text.Encoding.UTF8.GetByteCount(llamada);
            }
            return fijo;
        }

        /// <summary>
        /// El contexto con el que se armaría el export, sin el 3D y sin abrir una sola ventana.
        /// </summary>
        private Services.InteractiveExportContext ContextoDeMedicion()
        {
            var company = Services.CoverPageService.LoadCompanyProfile();
            // The factor 1.0 here matches the 1.0 scale and money factor passed to the context
            // below.
            var (materiales, fotos, encuadres) = SetDeMateriales(1.0);
            var dinero = FotoDeDinero();
            var cfg = ConfiguradorParaExportar(dinero);
            // TryAdd keeps a photo already supplied by the material set when the configurator has
            // the same key.
            foreach (var foto in cfg.Fotos)
                fotos.TryAdd(foto.Key, foto.Value);

            var culture = System.Globalization.CultureInfo.InvariantCulture;
            var today   = DateTime.Today;
            return new Services.InteractiveExportContext(
                ProjectDocTitle,
                ClientName,
                new Models.HtmlDate(today.ToString("dd-MM-yyyy", culture),
                                    today.ToString("yyyy-MM-dd", culture)),
                DateTime.Now,
                1.0,
                new Models.HtmlCompany(
                    company.CompanyName,
                    company.ContactText,
                    Services.InteractiveExportBuilder.LogoParaHtml(Services.CoverPageService.LoadCompanyLogo()),
                    "#1F4D3D"),
                Services.HtmlMoneyPresets.Resolve(string.IsNullOrWhiteSpace(CurrencyCode) ? "CLP" : CurrencyCode, 1.0),
                null,
                new Models.HtmlOptions(Helpers.L10n.Current),
                dinero,
                BudgetNotes.Select(n => n.Text).ToList(),
                Services.InteractiveExportI18n.Build()
                    .ToDictionary(kv => kv.Key, kv => (IReadOnlyDictionary<string, string>)kv.Value),
                Models.HtmlExportDepth.Partidas,
                "",
                materiales,
                true,
                fotos,
                encuadres,
                cfg.Deltas,
                cfg.DeltaTotalPorOpcion,
                cfg.DeltaResumenPorOpcion,
                cfg.Verificado,
                cfg.Nombres,
                cfg.Precios,
                CurrentProjectId ?? "",
                true);
        }

        /// <summary>
        /// Las claves de las categorías a las que se aplica IVA. Un presupuesto sin exenciones lleva la
        /// lista vacía.
        /// </summary>
        private List<string> IvaCategoriasClaves()
        {
            var claves = new List<string>();
            // Without exemptions the list is empty even if individual flags are set. The keys are
            // fixed strings the export reads, so renaming one changes what gets taxed.
            if (!IvaHasExemptions) return claves;
            if (IvaApplyMaterial)     claves.Add("material");
            if (IvaApplyLabor)        claves.Add("manoObra");
            if (IvaApplyEquipment)    claves.Add("equipos");
            if (IvaApplySubcontract)  claves.Add("subcontratos");
            return claves;
        }

        public bool IsStandaloneMode { get; set; }

        /// <summary>Lee los vínculos RVT del documento de trabajo. <c>noSePudoLeer</c> = <c>true</c> cuando hay vínculos que no se pudieron leer (ni existencia ni ruta).</summary>
        public List<RevitLinkRow> CollectRevitLinks(out bool noSePudoLeer)
        {
            noSePudoLeer = false;
            var rows = new List<RevitLinkRow>();
            // A null working document means no links and noSePudoLeer stays false. A document that
            // is no longer valid is reported as incomplete instead.
            if (_doc == null) return rows;
            // El documento de trabajo ya no es válido: lectura incompleta explícita, no se toca nada.
            if (!Helpers.RevitVivo.EstaVivo(_doc))
            {
                noSePudoLeer = true;
                Logger.LogWarning("[Modelos] Vínculos RVT: la referencia al documento de trabajo no " +
                    "es válida. No se lee nada y NO se borra nada; la ventana lo muestra como " +
                    "lectura incompleta.");
                return rows;
            }
            try
            {
                var links = new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance))
                    .Cast<RevitLinkInstance>();
                foreach (var link in links)
                {
                    string name = "", path = "";
                    bool loaded = false;
                    // Each property is read in its own try, so a failing name does not lose the
                    // loaded state or path. The row is still added, with blanks where reads
                    // failed.
                    try { name = link.Name ?? ""; } catch { noSePudoLeer = true; }
                    try
                    {
                        var doc = link.GetLinkDocument();
                        // Loaded means a link document was obtained; an unloaded link keeps an
                        // empty path.
                        loaded = doc != null;
                        if (doc != null) path = doc.PathName ?? "";
                    }
                    catch { noSePudoLeer = true; }
                    rows.Add(new RevitLinkRow { Name = name, Path = path, Loaded = loaded });
                }
            }
            catch (Exception ex)
            {
                noSePudoLeer = true;
                Logger.LogWarning("[Modelos] No se pudieron leer los vínculos RVT: " + ex.Message);
            }
            return rows;
        }

        /// <summary>Lee los modelos candidatos sin tocar ningún valor del plan. <c>noSePudoLeer</c> = <c>true</c> cuando hubo candidatos que no se pudieron leer.</summary>
        public List<ModelProbe> CollectModelProbes(out bool noSePudoLeer)
        {
            noSePudoLeer = false;
            var probes = new List<ModelProbe>();
            // Un `_doc` que ya no es válido no es «nada que mostrar»: es una lectura incompleta.
            bool docVivo = EsDocumentoVivo(_doc);
            var rutasMuestreadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Document abierto = null;
                // If the active document can't be read, abierto stays null and no probe is marked
                // as in front in Revit.
                try { abierto = _uiApp?.ActiveUIDocument?.Document; }
                catch { noSePudoLeer = true; }

                if (docVivo)
                    probes.Add(Probe(_doc, ModelOrigen.Activo, MismoDocumento(_doc, abierto), ref noSePudoLeer,
                        rutasMuestreadas, true));
                else if (_doc != null)
                    noSePudoLeer = true;

                try
                {
                    foreach (var d in DocumentosAbiertos())
                    {
                        // _doc is skipped here only when it was already probed as active.
                        // Otherwise it would appear twice.
                        if (d == null || (docVivo && MismoDocumento(d, _doc))) continue;
                        bool esVinculo = false;
                        try { esVinculo = d.IsLinked; } catch { noSePudoLeer = true; }
                        if (esVinculo) continue; // el vínculo se toma de la colección RVT: aquí evitamos duplicarlo
                        probes.Add(Probe(d, ModelOrigen.DocumentoAbierto, MismoDocumento(d, abierto), ref noSePudoLeer,
                            rutasMuestreadas, true));
                    }
                }
                catch (Exception ex)
                {
                    noSePudoLeer = true;  // hay sesión pero no se pudo listar — distinto de «no hay sesión»
                    Logger.LogWarning("[Modelos] No se pudieron listar los documentos abiertos: " + ex.Message);
                }

                try
                {
                    // A dead working document yields no link probes, so no collector is run on it.
                    foreach (var link in !docVivo
                                 ? Enumerable.Empty<RevitLinkInstance>()
                                 : new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance))
                                       .Cast<RevitLinkInstance>())
                    {
                        Document linkDoc = null;
                        try { linkDoc = link.GetLinkDocument(); }
                        catch { noSePudoLeer = true; }
                        if (linkDoc == null) continue;

                        string lname = "";
                        try { lname = link.Name ?? ""; } catch { noSePudoLeer = true; }
                        // Links are not sampled, so their probes carry an empty ElementUniqueIds
                        // list. They also do not use up a path in rutasMuestreadas.
                        var probe = Probe(linkDoc, ModelOrigen.VinculoRvt, MismoDocumento(linkDoc, abierto),
                            ref noSePudoLeer, rutasMuestreadas, false);
                        // The link instance name is preferred over the linked document's title.
                        var nombre = lname.Length > 0 ? lname : probe.Nombre;
                        probes.Add(new ModelProbe
                        {
                            Nombre = nombre,
                            Ruta   = probe.Ruta,
                            ProjectGuid = probe.ProjectGuid,
                            ElementUniqueIds = probe.ElementUniqueIds,
                            Origen = ModelOrigen.VinculoRvt,
                            AlFrenteEnRevit = probe.AlFrenteEnRevit
                        });
                    }
                }
                catch (Exception ex)
                {
                    noSePudoLeer = true;
                    Logger.LogWarning("[Modelos] No se pudieron leer los modelos vinculados: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                noSePudoLeer = true;
                Logger.LogWarning("[Modelos] No se pudieron observar los modelos: " + ex.Message);
            }
            return probes;
        }

        /// <summary>Igualdad de documento tolerante: misma referencia, igualdad del API o mismo archivo.</summary>
        private static bool MismoDocumento(Document a, Document b)
        {
            // Two nulls compare as the same document.
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;
            // An exception from Equals is ignored and the file comparison decides.
            try { if (a.Equals(b)) return true; } catch { }
            // Dos referencias al mismo .rvt: ruta + título.
            try { return ModelLinkAuditService.MismoArchivo(a.PathName, a.Title, b.PathName, b.Title); }
            catch { return false; }
        }

        /// <summary>El documento es utilizable ahora.</summary>
        private static bool EsDocumentoVivo(Document d) => RevitVivo.EstaVivo(d);

        /// <summary>Los documentos no vinculados abiertos en Revit. Vacío cuando no se puede leer.</summary>
        private List<Document> DocumentosAbiertos()
        {
            var docs = new List<Document>();
            Application app = null;
            // A failure reading the application is treated as no UIApplication.
            try { app = _uiApp?.Application; } catch { }
            // Sin UIApplication, la sesión se toma desde el documento de trabajo.
            if (app == null && EsDocumentoVivo(_doc))
            {
                try { app = _doc.Application; } catch { }
            }
            if (app == null) return docs;
            try
            {
                foreach (var d in app.Documents.Cast<Document>())
                {
                    // Dead documents are skipped. A document whose IsLinked can't be read is kept
                    // as not linked.
                    if (!EsDocumentoVivo(d)) continue;
                    bool esVinculo = false;
                    try { esVinculo = d.IsLinked; } catch { }
                    if (esVinculo) continue;
                    docs.Add(d);
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[Modelos] No se pudo enumerar la sesión de Revit: " + ex.Message);
            }
            return docs;
        }

        private static ModelProbe Probe(Document d, ModelOrigen origen, bool alFrente, ref bool fallo,
                                        HashSet<string> rutasMuestreadas = null,
                                        bool muestrearElementos = true)
        {
            string nombre = "", ruta = "", pguid = "";
            try { nombre = d.Title ?? ""; } catch { fallo = true; }
            try { ruta = d.PathName ?? ""; } catch { fallo = true; }
            try { pguid = d.ProjectInformation?.UniqueId ?? ""; } catch { fallo = true; }

            // La muestra de elementos se toma una sola vez por ruta de modelo.
            string clave = ModelLinkAuditService.RutaNormalizada(ruta);
            // Elements are sampled once per normalized path. A document with an empty path (for
            // example, never saved) is always sampled, because it cannot be deduplicated. When a
            // second document has a path already in the set, Add returns false and that document
            // gets no IDs. The set passed in compares paths ignoring case.
            bool muestrear = muestrearElementos
                && (rutasMuestreadas == null || clave.Length == 0 || rutasMuestreadas.Add(clave));

            var ids = new List<string>();
            try
            {
                if (muestrear)
                {
                    var elementos = new FilteredElementCollector(d)
                        .WhereElementIsNotElementType();
                    foreach (var e in elementos)
                    {
                        string id = "";
                        try { id = e?.UniqueId ?? ""; } catch { fallo = true; }
                        if (id.Length > 0) ids.Add(id);
                        // The cap is checked after each add, so at most MuestraElementosPorModelo
                        // IDs are kept. Elements with an empty UniqueId do not count toward it.
                        if (ids.Count >= MuestraElementosPorModelo) break;
                    }
                }
            }
            catch (Exception ex)
            {
                fallo = true;
                Logger.LogWarning($"[Modelos] No se pudo muestrear '{nombre}': {ex.Message}");
            }

            return new ModelProbe
            {
                Nombre = nombre,
                Ruta = ruta,
                ProjectGuid = pguid,
                ElementUniqueIds = ids,
                Origen = origen,
                AlFrenteEnRevit = alFrente
            };
        }

        /// <summary>La auditoría entera — solo el cálculo, sin escribir — para construir el manifiesto del ZIP.</summary>
        public ModelLinkAudit AuditLinkedModels()
        {
            // Both reads always run, and their incompleteness flags go to the audit, so a partial
            // read is not taken as absence.
            var rvt = CollectRevitLinks(out bool rvtIncompleta);
            var sesion = CollectModelProbes(out bool sesionIncompleta);
            return ModelLinkAuditService.Audit(
                _originalProjectId, _projectGuid,
                Chapters.SelectMany(c => c.GetAllItems()),
                rvt, IsStandaloneMode, sesion, rvtIncompleta, sesionIncompleta,
                true, !IsModelActionSafe);
        }

        /// <summary>Presupuesto que pertenece a OTRO proyecto. El modo aislado no cuenta.</summary>
        public bool IsModelMismatch
            => !IsStandaloneMode && FileBelongsToAnotherModel;

        /// <summary>
        /// ¿El modelo guardado en el presupuesto es otro que el modelo activo en Revit?
        /// Sin el dato de alguno de los dos, no se declara discrepancia.
        /// </summary>
        private bool FileBelongsToAnotherModel
        {
            get
            {
                string guardado = (_originalProjectId ?? "").Trim();
                string activo   = (_projectGuid ?? "").Trim();
                // If either identity is missing, no mismatch is declared.
                if (guardado.Length == 0 || activo.Length == 0) return false;
                return !Services.ModelOwnership.FileBelongsToActiveModel(guardado, activo, true);
            }
        }

        public string FindLinkedFile()
        {
            // Without a working document nothing is searched and null is returned.
            if (_doc == null) return null;

            try
            {
                // Priority 1: Check RecentLinksService (stored when link is set via dialog)
                if (!string.IsNullOrEmpty(_projectGuid))
                {
                    // A recorded path is returned as it is, with no check that the file still
                    // exists or still carries this GUID.
                    string recentPath = RecentLinksService.GetRecentFile(_projectGuid);
                    if (!string.IsNullOrEmpty(recentPath))
                    {
                        Logger.Log($"[FindLinked] Found via RecentLinks: {recentPath}");
                        return recentPath;
                    }
                }

                // Priority 2: Scan folders for files where ProjectGuid matches
                var searchFolders = new List<string>();
                if (Directory.Exists(DefaultBudgetFolder)) searchFolders.Add(DefaultBudgetFolder);

                string currentPath = null;
                try { currentPath = _doc.PathName; } catch { }
                if (!string.IsNullOrEmpty(currentPath))
                    searchFolders.Add(Path.GetDirectoryName(currentPath));

                foreach (var folder in searchFolders)
                {
                    if (!Directory.Exists(folder)) continue;
                    foreach (var file in Directory.GetFiles(folder, "*.xlsx"))
                    {
                        // Backup copies are skipped, so they never win over the real budget.
                        if (LinkingHelper.IsBackupFile(file)) continue;
                        try
                        {
                            using var wb = new XLWorkbook(file);
                            // Only workbooks with the _BudgetMeta sheet count. B1 holds the saved
                            // GUID and B2 the saved name.
                            if (!wb.Worksheets.Contains("_BudgetMeta")) continue;

                            var metaWs = wb.Worksheet("_BudgetMeta");
                            string savedGuid = metaWs.Cell(1, 2).GetString().Trim();
                            string savedName = metaWs.Cell(2, 2).GetString().Trim();

                            if (string.IsNullOrEmpty(savedGuid) || string.IsNullOrEmpty(_projectGuid))
                                continue;

                            // Match logic: compare the base GUID (file identity), not the project identity
                            if (string.Equals(savedGuid, _projectGuid, StringComparison.OrdinalIgnoreCase))
                            {
                                Logger.Log($"[FindLinked] Found linked file: {file} (project: {savedName})");
                                return file;
                            }

                            // Also try matching by file name for cloned files where GUID may differ
                            // but project name is the same
                            string currentTitle = _doc?.Title ?? "";
                            // The fallback applies only to a composite id. A saved GUID "abc"
                            // matches _projectGuid "abc|2" on the part before the first '|'. The
                            // title must then contain the saved name up to its first dot, ignoring
                            // case: "Casa.rvt" gives "Casa", which matches the title "Casa_v2".
                            if (_projectGuid.Contains("|") &&
                                savedGuid == _projectGuid.Split('|')[0])
                            {
                                if (!string.IsNullOrEmpty(savedName) &&
                                    !string.IsNullOrEmpty(currentTitle) &&
                                    currentTitle.Contains(savedName.Split('.')[0], StringComparison.OrdinalIgnoreCase))
                                {
                                    Logger.Log($"[FindLinked] Found legacy linked file: {file} (name match: {savedName})");
                                    return file;
                                }
                                Logger.Log($"[FindLinked] Skipped: GUID matches but project name differs (saved='{savedName}', current='{currentTitle}')");
                            }
                        }
                        catch { /* File locked or not a budget file */ }
                    }
                }
            }
            catch (Exception ex) { Logger.LogError("[FindLinked] Error searching for linked files", ex); }

            // Null means nothing matched, or the search failed and was logged.
            return null;
        }

        /// <summary>
        /// Busca los presupuestos del índice que declaran enlazado alguno de los modelos abiertos en la
        /// sesión, para ofrecer abrirlos. Primero un pre-filtro barato, luego la verificación contra cada
        /// archivo con un tope de tiempo; lo que no se alcanza a verificar no se ofrece.
        /// </summary>
        public IReadOnlyList<PresupuestoQueEnlaza> BuscarPresupuestosQueEnlazanUnModeloAbierto(
            string rutaYaOfrecida)
        {
            var vacia = Array.Empty<PresupuestoQueEnlaza>();
            // At least one of the two is needed to see the session.
            if (_doc == null && _uiApp == null) return vacia;

            try
            {
                var indice = IndiceModelosEnlazados.Fichas();
                if (indice.Count == 0) return vacia;               // ningún presupuesto en el índice

                var probes = ProbesLivianosDeLaSesion();
                if (probes.Count == 0) return vacia;               // sin modelos en la sesión no se decide

                // Barato antes que caro: se descartan los presupuestos cuyo modelo no está abierto.
                var prefiltrados = OfertaPresupuestoEnlazado.PreFiltrar(indice, probes, 5);
                if (prefiltrados.Count == 0) return vacia;

                var sw = Stopwatch.StartNew();
                var verificados = new List<PresupuestoQueEnlaza>();
                foreach (var candidato in prefiltrados)
                {
                    // The time limit is checked before each file. The first candidate is always
                    // verified, one slow file can overrun the limit, and results verified before
                    // the cut are kept.
                    if (sw.ElapsedMilliseconds > 2500)
                    {
                        Logger.LogWarning($"[OfertaEnlazado] Se cortó la verificación a los {sw.ElapsedMilliseconds}ms " +
                            "(tope 2500ms): quedaron " +
                            "archivos sin revisar y NO se ofrecen. Ningún ofrecimiento vale demorar el arranque.");
                        break;
                    }
                    var resultado = OfertaPresupuestoEnlazado.VerificarContraElArchivo(candidato, probes);
                    if (resultado != null) verificados.Add(resultado);
                }
                sw.Stop();

                // The decision receives the path already offered, so the same budget is not
                // offered again.
                var aOfrecer = OfertaPresupuestoEnlazado.Decidir(verificados, rutaYaOfrecida);
                if (aOfrecer.Count > 0)
                    Logger.Log($"[OfertaEnlazado] {aOfrecer.Count} presupuesto(s) declaran enlazado un modelo abierto " +
                        $"({prefiltrados.Count} candidato(s) verificado(s) en {sw.ElapsedMilliseconds}ms). Se OFRECEN: " +
                        $"ninguno se abre solo, y abrirlos no cambia de dueño a ningún archivo.");
                else
                    Logger.Log($"[OfertaEnlazado] Ningún presupuesto verificado declara enlazado un modelo abierto " +
                        $"({prefiltrados.Count} candidato(s) del índice, {sw.ElapsedMilliseconds}ms).");
                return aOfrecer;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[OfertaEnlazado] No se pudo consultar: " + ex.Message + ". No se ofrece nada.");
                return vacia;
            }
        }
    }
}
