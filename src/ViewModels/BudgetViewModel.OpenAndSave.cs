using System.Collections.ObjectModel;
using System.Windows;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using Bribenia.Helpers;
using Bribenia.Models;
using Bribenia.Services;
using Microsoft.Win32;

namespace Bribenia.ViewModels;

/// <summary>
/// Abrir y guardar el libro del presupuesto, el registro de modelos enlazados, la recaptura de
/// vínculos y lo que el export HTML necesita de los documentos abiertos.
/// </summary>
public partial class BudgetViewModel
{
    /// <summary>Carpeta por defecto de los presupuestos (Documentos\Bribenia).</summary>
    public static string DefaultBudgetFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Bribenia");

    /// <summary>Tope de UniqueIds que se muestrean por modelo en la auditoría.</summary>
    private const int MuestraElementosPorModelo = 200;

    private readonly HashSet<string> _crossModelWarnedSchedules = new(StringComparer.Ordinal);
    private bool _autosaveSuppressedByForeignSync;
    private bool _autosaveSuspendidoPorRecaptura;

    // ── Abrir ─────────────────────────────────────────────────────────

    /// <summary>Mensaje «Abriendo…» mientras dura la apertura; al cerrar, el cursor vuelve.</summary>
    private IDisposable BeginOpeningFeedback(string filePath)
    {
        string antes = StatusMessage, abriendo = StatusMessage = string.Format(L10n.Get("L_Sta_Abriendo"), Path.GetFileName(filePath));
        // Una apertura que se detiene sin abrir nada deja el mensaje que había.
        void AlCerrar() { if (StatusMessage == abriendo) StatusMessage = antes; }
        // Una ventana solo se muestra desde el hilo de la interfaz (STA); fuera de él queda el mensaje de estado.
        return Thread.CurrentThread.GetApartmentState() == ApartmentState.STA ? MostrarAvisoDeApertura(abriendo, AlCerrar) : new Fin(AlCerrar);
    }

    // En método propio, como los diálogos: el resto del flujo no carga WPF.
    private static IDisposable MostrarAvisoDeApertura(string mensaje, Action alCerrar)
    {
        var aviso = new System.Windows.Window
        {
            Title = "Bribenia", Content = new System.Windows.Controls.TextBlock { Text = mensaje, Margin = new Thickness(24, 16, 24, 16) },
            SizeToContent = SizeToContent.WidthAndHeight, WindowStyle = WindowStyle.ToolWindow, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen, ShowInTaskbar = false, ShowActivated = false
        };
        new System.Windows.Interop.WindowInteropHelper(aviso).Owner = DialogOwner.ResolveOwnerHandle();
        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        aviso.Show();
        // La apertura ocupa el hilo de la interfaz: el aviso se dibuja antes de que empiece.
        aviso.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        return new Fin(() => { aviso.Close(); System.Windows.Input.Mouse.OverrideCursor = null; alCerrar(); });
    }

    private sealed class Fin : IDisposable
    {
        private Action? _alCerrar;
        public Fin(Action alCerrar) => _alCerrar = alCerrar;
        public void Dispose() { _alCerrar?.Invoke(); _alCerrar = null; }
    }

    /// <summary>Un libro sin hoja de metadatos no es un presupuesto guardado: se pregunta antes de abrirlo.</summary>
    private bool ConfirmOpenIfNoBudgetMeta(ExportService.BudgetFileMetadata meta)
        => meta.BudgetMetaSheetFound || PreguntarSiAbrirSinMetadatos();

    // Los diálogos van en métodos propios: el resto del flujo no carga WPF.
    private static bool PreguntarSiAbrirSinMetadatos()
        => Dialogs.Show(L10n.Get("L_Msg_SinMetadatos"), L10n.Get("L_Msg_Confirmar"),
               MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    /// <summary>
    /// Los estados de pago del archivo (hojas _PaymentStates y _PaymentLines, columnas por nombre de
    /// campo) reemplazan a los del presupuesto anterior. Cada línea va a su estado por StateIndex;
    /// sin él, por número de EDP.
    /// </summary>
    private void LoadPaymentStatesFrom(string filePath, ExportService.BudgetFileMetadata meta, List<BudgetChapter> chapters)
    {
        PaymentStates.Clear();
        var cab = LeerHoja(filePath, "_PaymentStates");
        if (cab.Count < 2) return;
        var estados = cab.Skip(1).Select(f => Llenar(new PaymentState(), cab[0], f)).ToList();
        var lin = LeerHoja(filePath, "_PaymentLines");
        if (lin.Count > 1)
        {
            int iIdx = lin[0].ToList().IndexOf("StateIndex"), iNum = lin[0].ToList().IndexOf("EdpNumber");
            foreach (var f in lin.Skip(1))
            {
                var estado = iIdx >= 0 && int.TryParse(f[iIdx], out int idx) && idx >= 0 && idx < estados.Count ? estados[idx]
                    : estados.FirstOrDefault(e => iNum >= 0 && e.Number.ToString(System.Globalization.CultureInfo.InvariantCulture) == f[iNum]);
                estado?.Lines.Add(Llenar(new PaymentStateLine(), lin[0], f));
            }
        }
        foreach (var e in estados) PaymentStates.Add(e);
    }

    /// <summary>Pone en cada propiedad del objeto la celda de la columna que lleva su nombre.</summary>
    private static T Llenar<T>(T obj, IReadOnlyList<string> cabecera, IReadOnlyList<string> fila)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        for (int i = 0; i < cabecera.Count && i < fila.Count; i++)
        {
            var p = typeof(T).GetProperty(cabecera[i]);
            if (p == null || !p.CanWrite || fila[i].Length == 0) continue;
            var t = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
            try
            {
                p.SetValue(obj, t == typeof(string) ? fila[i]
                    : t == typeof(DateTime) ? DateTime.Parse(fila[i], inv)
                    : t.IsEnum ? Enum.Parse(t, fila[i])
                    : t == typeof(bool) ? bool.Parse(fila[i])
                    : Convert.ChangeType(fila[i], t, inv));
            }
            catch (Exception ex) { Logger.LogWarning($"[EDP] {cabecera[i]} ilegible ('{fila[i]}'): {ex.Message}"); }
        }
        return obj;
    }

    private void ExecuteLoadBudget()
    {
        // Abrir otro presupuesto reemplaza el árbol: los cambios sin guardar se deciden antes.
        if (!UnsavedBudgetChanges.CanContinue(HasUnsavedChanges, PreguntarPorCambiosSinGuardar,
                () => { SaveToCurrentFile(false); return !HasUnsavedChanges; })) return;
        var dlg = new OpenFileDialog { Filter = "Excel Presupuesto (*.xlsx)|*.xlsx", InitialDirectory = DefaultBudgetFolder };
        if (dlg.ShowDialog() != true) return;
        OpenLinkedFile(dlg.FileName);
    }

    private static UnsavedBudgetDecision PreguntarPorCambiosSinGuardar()
        => Dialogs.Show(L10n.Get("L_Msg_CambiosSinGuardar"), L10n.Get("L_Msg_AbrirPpto"),
                MessageBoxButton.YesNoCancel, MessageBoxImage.Warning) switch
        {
            MessageBoxResult.Yes => UnsavedBudgetDecision.Save,
            MessageBoxResult.No => UnsavedBudgetDecision.Discard,
            _ => UnsavedBudgetDecision.Cancel,
        };

    /// <summary>
    /// ¿El archivo es de este modelo? Con el GUID guardado, se compara; sin él, las partidas
    /// vinculadas no pueden declarar otro modelo.
    /// </summary>
    private bool ComputeFileOwnerMatch(string? savedGuid, IEnumerable<BudgetItem> items)
    {
        if (!string.IsNullOrWhiteSpace(savedGuid))
            return string.IsNullOrEmpty(_projectGuid) || ModelOwnership.FileBelongsToActiveModel(savedGuid, _projectGuid, true);
        return items.All(i => string.IsNullOrEmpty(i.SourceModelKey)
                              || string.Equals(i.SourceModelKey, DuenioModelKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Las acciones que escriben en el modelo solo valen cuando el archivo es de este modelo.</summary>
    public bool IsModelActionSafe
        => EsDocumentoVivo(_doc) && !IsStandaloneMode && !FileBelongsToAnotherModel && _fileOwnerMatchesActiveDoc;

    /// <summary>La clave del modelo dueño del presupuesto: el de trabajo.</summary>
    private string DuenioModelKey => _projectGuid ?? "";

    /// <summary>Las partidas vinculadas a elementos del modelo dueño.</summary>
    private IEnumerable<BudgetItem> AllLinkedItemsDelDuenio()
        => Chapters.SelectMany(c => c.GetAllItems())
            .Where(i => (i.LinkedElementIds.Count > 0 || i.LinkedElementUniqueIds.Count > 0)
                        && (string.IsNullOrEmpty(i.SourceModelKey)
                            || string.Equals(i.SourceModelKey, DuenioModelKey, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Vuelve a leer los Ids de los elementos vinculados desde sus UniqueIds (los Ids cambian entre
    /// sesiones). Cada partida se lee en el documento de su modelo; sin documento, queda como está.
    /// </summary>
    private void RecaptureAllLinkedElementIds(MotivoDeRecaptura motivo)
    {
        var items = Chapters.SelectMany(c => c.GetAllItems()).Where(i => i.LinkedElementUniqueIds.Count > 0).ToList();
        var docs = DocumentosPorModelo(LinkAttribution.ModelosDeLosVinculos(items, DuenioModelKey));
        int cambiadas = 0;
        foreach (var item in items)
        {
            var clave = string.IsNullOrEmpty(item.SourceModelKey) ? DuenioModelKey : item.SourceModelKey;
            if (!docs.TryGetValue(clave, out var doc)) continue;
            var ids = new List<long>();
            foreach (var uid in item.LinkedElementUniqueIds)
            {
                Element? e = null;
                try { e = doc.GetElement(uid); } catch { }
                if (e != null) ids.Add(e.Id.Value);
            }
            if (!ids.SequenceEqual(item.LinkedElementIds)) { item.LinkedElementIds.Clear(); item.LinkedElementIds.AddRange(ids); cambiadas++; }
        }
        Logger.Log($"[Recaptura] {motivo}: {cambiadas} partida(s) con Ids actualizados de {items.Count}.");
        PasadaDeApertura();
    }

    /// <summary>Partidas que fusionan tablas que ya no están en el modelo.</summary>
    private void LogOrphanMergeDiagnostics()
    {
        int huerfanas = Chapters.SelectMany(c => c.GetAllItems())
            .Count(i => i.MergedScheduleIds != null && i.MergedScheduleIds.Any(id => _doc.GetElement(new ElementId(id)) == null));
        if (huerfanas > 0) Logger.LogWarning($"[Diagnóstico] {huerfanas} partida(s) fusionan tablas que ya no están en el modelo.");
    }

    /// <summary>Lee una vez cada tabla de planificación vinculada para que la primera sincronización no espere.</summary>
    private void PrecacheLinkedSchedules()
    {
        var tablas = AllLinkedItemsDelDuenio().Select(i => i.SourceScheduleUniqueId)
            .Where(u => !string.IsNullOrEmpty(u)).Distinct().ToList();
        int leidas = tablas.Count(u => _doc.GetElement(u) is ViewSchedule);
        Logger.Log($"[Pre-cache] {leidas}/{tablas.Count} tabla(s) vinculadas presentes en el modelo.");
    }

    /// <summary>Marca como rotas las partidas cuyos elementos vinculados ya no existen.</summary>
    private void DetectBrokenLinks()
    {
        foreach (var item in AllLinkedItemsDelDuenio())
            item.IsLinkBroken = item.LinkedElementUniqueIds.Count > 0
                                && item.LinkedElementUniqueIds.All(u => _doc.GetElement(u) == null);
    }

    /// <summary>La planificación del libro, con su calendario, enlazada a las partidas por código.</summary>
    private void RestorePlanning(List<PlanningEntry> loaded, WorkCalendar? calendar, bool recalcular)
    {
        if (calendar != null) WorkCalendar = calendar;
        var porCodigo = Chapters.SelectMany(c => c.GetAllItems()).GroupBy(i => i.Code ?? "")
            .ToDictionary(g => g.Key, g => g.First());
        foreach (var e in loaded)
            if (!e.IsSummary && !string.IsNullOrEmpty(e.ItemCode) && porCodigo.TryGetValue(e.ItemCode, out var item))
            {
                e.BudgetReference = item;
                item.PlanningData = e;
                // _Planning guarda el nombre solo de los hitos: la fila enlazada toma el de su partida.
                if (string.IsNullOrEmpty(e.Name)) e.Name = item.DisplayName;
            }
        PlanningEntries = new ObservableCollection<PlanningEntry>(loaded);
        if (recalcular) new PlanningService(WorkCalendar).RecalculateDates(PlanningEntries);
        PlanningDataChanged?.Invoke();
    }

    private void RestablecerCalendarioPorDefecto()
    {
        WorkCalendar = new WorkCalendar();
        PlanningDataChanged?.Invoke();
    }

    /// <summary>Sin planificación en el libro: las vistas de planificación empiezan vacías.</summary>
    private void AvisarVistasDePlanificacion()
        => Logger.Log("[OpenLinked] El libro no trae planificación; las vistas de planificación quedan vacías.");

    // ── Guardar ───────────────────────────────────────────────────────

    private void ExecuteSaveAs() => ExecuteSaveAsWithName(ProjectDocTitle);

    /// <summary>
    /// Guardar como: un archivo nuevo es un presupuesto nuevo, con identidad propia; el primer
    /// guardado de un presupuesto sin archivo conserva la suya (o recibe una).
    /// </summary>
    private void ApplySaveAsIdentity(string newPath)
    {
        bool copia = !string.IsNullOrEmpty(CurrentFilePath)
                     && !string.Equals(Path.GetFullPath(CurrentFilePath), Path.GetFullPath(newPath), StringComparison.OrdinalIgnoreCase);
        if (copia || string.IsNullOrEmpty(CurrentProjectId)) CurrentProjectId = ProjectIdentityService.NewId();
        if (string.IsNullOrEmpty(_createdDate)) _createdDate = DateTime.Now.ToString("yyyy-MM-dd");
    }

    /// <summary>Guarda en el archivo actual; sin archivo, pide uno (guardar como).</summary>
    private void SaveToCurrentFile(bool silencioso)
    {
        if (string.IsNullOrEmpty(CurrentFilePath)) { ExecuteSaveAs(); return; }
        try
        {
            if (string.IsNullOrEmpty(CurrentProjectId)) CurrentProjectId = ProjectIdentityService.NewId();
            _exportService.SaveToFile(Chapters, CurrentFilePath, BuildMetadata(), Accounts, PlanningEntries, WorkCalendar,
                Show5DCols, PaymentStates, _baselines, ProgressHistory, DiaryEntries,
                linkedModels: LinkedModels, linkedModelsRaw: _linkedModelsRaw,
                linksCompartidosRaw: _linksCompartidosRaw, materialSet: MaterialesDelSet);
            HasUnsavedChanges = false;
            if (IsModelActionSafe && !string.IsNullOrEmpty(_projectGuid))
                RecentLinksService.RegisterFile(_projectGuid, CurrentFilePath);
            IndiceModelosEnlazados.Registrar(CurrentFilePath, Path.GetFileNameWithoutExtension(CurrentFilePath),
                DuenioModelKey, ProjectDocTitle, LinkedModels);
            StatusMessage = string.Format(L10n.Get("L_Sta_Guardado"), Path.GetFileName(CurrentFilePath));
        }
        catch (Exception ex)
        {
            StatusMessage = string.Format(L10n.Get("L_Sta_ErrorGuardar"), ex.Message);
            Logger.LogError("[Save] Error", ex);
            if (!silencioso) AvisarError(StatusMessage);
        }
    }

    private static void AvisarError(string mensaje) => Dialogs.Show(mensaje);

    private ExportService.BudgetFileMetadata BuildMetadata() => new()
    {
        OverheadPercent = _overheadPercent, ProfitPercent = _profitPercent, TaxPercent = _taxPercent,
        ProjectSquareMeters = ProjectSquareMeters,
        IvaIncludeOverheadProfit = IvaIncludeOverheadProfit,
        IvaApplyMaterial = IvaApplyMaterial, IvaApplyLabor = IvaApplyLabor,
        IvaApplyEquipment = IvaApplyEquipment, IvaApplySubcontract = IvaApplySubcontract,
        ConversionCurrencyName = ConversionCurrencyName, ConversionCurrencyFactor = ConversionCurrencyFactor,
        ShowInConversionCurrency = ShowInConversionCurrency,
        SavedAt = DateTime.Now.ToString("s"),
        CustomFactorsJson = CustomFactorsToJson(),
        BudgetNotesJson = System.Text.Json.JsonSerializer.Serialize(BudgetNotes.Select(n => n.Text)),
        CashflowJson = System.Text.Json.JsonSerializer.Serialize(_cashflowParams),
        GrandTotalCached = GrandTotal, DirectCostCached = DirectCost, OverheadCached = OverheadAmount,
        ProfitCached = ProfitAmount, TaxCached = TaxAmount,
        ProjectName = string.IsNullOrEmpty(_originalProjectName) ? ProjectDocTitle : _originalProjectName,
        ProjectGuid = string.IsNullOrEmpty(_originalProjectId) ? _projectGuid : _originalProjectId,
        CoverEnabled = _coverEnabled, Cover3DImageBytes = _cover3DImageBytes, CoverLogoOverrideBytes = _coverLogoOverrideBytes,
        ClientName = _clientName, ProjectStatus = _projectStatus, CurrencyCode = CurrencyCode,
        CreatedDate = _createdDate, StatusDate = _statusDate?.ToString("yyyy-MM-dd") ?? "",
        CoverShowTotal = _coverShowTotal, CoverCompanyOverride = _coverCompanyOverride,
        CoverContactOverride = _coverContactOverride, CoverBandColorOverride = _coverBandColorOverride,
        CoverAccentColorOverride = _coverAccentColorOverride,
        BribeniaProjectId = CurrentProjectId, WorkingModelKey = DuenioModelKey
    };

    /// <summary>Archivo de recuperación del presupuesto que aún no tiene archivo propio.</summary>
    internal static string NoPathRecoveryFile => CarpetaDeDatos.En("recuperacion", "sin-archivo.xlsx");

    private static void TryDeleteNoPathRecoveryFile()
    {
        try { if (File.Exists(NoPathRecoveryFile)) File.Delete(NoPathRecoveryFile); }
        catch (Exception ex) { Logger.LogWarning("[Recuperación] No se pudo borrar: " + ex.Message); }
    }

    // ── Registro de modelos enlazados y links compartidos ─────────────

    private List<LinkedModelEntry> _linkedModels = new();
    private IReadOnlyList<IReadOnlyList<string>>? _linkedModelsRaw;
    private IReadOnlyList<IReadOnlyList<string>>? _linksCompartidosRaw;

    /// <summary>Los modelos que el presupuesto declara enlazados (sin las lápidas).</summary>
    public IReadOnlyList<LinkedModelEntry> LinkedModels => _linkedModels.Where(m => !m.EsLapida).ToList();

    /// <summary>
    /// Lee la hoja de modelos enlazados del libro (columnas por nombre de campo). Las filas se
    /// guardan también tal cual, para volver a escribirlas sin perder columnas desconocidas.
    /// </summary>
    private void LoadLinkedModelsRegistry(string filePath, ExportService.BudgetFileMetadata meta)
    {
        var filas = LeerHoja(filePath, LinkedModelsSheet.SheetName);
        _linkedModelsRaw = filas.Count > 0 ? filas : null;
        _linkedModels = new List<LinkedModelEntry>();
        if (filas.Count < 2) return;
        var cab = filas[0].ToList();
        string C(IReadOnlyList<string> f, string n) { int i = cab.IndexOf(n); return i >= 0 && i < f.Count ? f[i] : ""; }
        foreach (var f in filas.Skip(1))
        {
            if (string.IsNullOrWhiteSpace(C(f, "ModelKey"))) continue;
            _linkedModels.Add(new LinkedModelEntry
            {
                ModelKey = C(f, "ModelKey"), ProjectGuid = C(f, "ProjectGuid"), Title = C(f, "Title"),
                Path = C(f, "Path"), LegacyOwnerId = C(f, "LegacyOwnerId"), AddedAt = C(f, "AddedAt"),
                AddedBy = C(f, "AddedBy"), LastSeen = C(f, "LastSeen"), RevitStamp = C(f, "RevitStamp"),
                RemovedAt = C(f, "RemovedAt")
            });
        }
    }

    private void ResetLinkedModelsRegistry()
    {
        _linkedModels = new List<LinkedModelEntry>();
        _linkedModelsRaw = null;
        _linksCompartidosRaw = null;
    }

    /// <summary>Las filas de los links compartidos del libro, para conservarlas al guardar.</summary>
    private void CargarLinksCompartidos(string filePath)
    {
        var filas = LeerHoja(filePath, LinksCompartidosSheet.SheetName);
        _linksCompartidosRaw = filas.Count > 0 ? filas : null;
    }

    /// <summary>Las celdas de una hoja como texto; vacía si no está o no se puede leer.</summary>
    private static List<IReadOnlyList<string>> LeerHoja(string filePath, string hoja)
    {
        var filas = new List<IReadOnlyList<string>>();
        try
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var wb = new XLWorkbook(fs);
            if (!wb.Worksheets.TryGetWorksheet(hoja, out var ws)) return filas;
            int cols = ws.LastColumnUsed()?.ColumnNumber() ?? 0;
            foreach (var row in ws.RowsUsed())
                filas.Add(Enumerable.Range(1, cols)
                    .Select(c => row.Cell(c).Value.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList());
        }
        catch (Exception ex) { Logger.LogWarning($"[Libro] No se pudo leer '{hoja}': {ex.Message}"); }
        return filas;
    }

    // ── Documentos por modelo (recaptura, export HTML) ────────────────

    /// <summary>La clave de modelo de un documento: su GUID de proyecto.</summary>
    private static string ModelKeyDe(Document d)
    {
        try { return d?.ProjectInformation?.UniqueId ?? ""; } catch { return ""; }
    }

    /// <summary>Los documentos vivos de la sesión: el de trabajo, los abiertos y los vinculados.</summary>
    private List<Document> DocumentosDeLaSesion()
    {
        var docs = new List<Document>();
        if (EsDocumentoVivo(_doc)) docs.Add(_doc);
        foreach (var d in DocumentosAbiertos())
            if (!docs.Any(x => MismoDocumento(x, d))) docs.Add(d);
        if (EsDocumentoVivo(_doc))
        {
            try
            {
                foreach (var link in new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                {
                    var ld = link.GetLinkDocument();
                    if (ld != null && !docs.Any(x => MismoDocumento(x, ld))) docs.Add(ld);
                }
            }
            catch (Exception ex) { Logger.LogWarning("[Modelos] No se pudieron leer los vínculos: " + ex.Message); }
        }
        return docs;
    }

    /// <summary>El documento vivo de cada modelo pedido; los que no están abiertos no figuran.</summary>
    private Dictionary<string, Document> DocumentosPorModelo(IEnumerable<string> modelos)
    {
        var mapa = new Dictionary<string, Document>(StringComparer.Ordinal);
        var sesion = DocumentosDeLaSesion();
        foreach (var m in modelos)
        {
            if (string.IsNullOrWhiteSpace(m) || mapa.ContainsKey(m)) continue;
            var d = sesion.FirstOrDefault(x => string.Equals(ModelKeyDe(x), m, StringComparison.OrdinalIgnoreCase));
            if (d != null) mapa[m] = d;
        }
        return mapa;
    }

    /// <summary>Cuántos documentos abiertos podrían ser el modelo de la entrada (mismo título o ruta).</summary>
    private int CandidatosAbiertosDeLaEntrada(string modelo)
    {
        var entrada = LinkedModels.FirstOrDefault(m => m.ModelKey == modelo);
        if (entrada == null) return 0;
        return DocumentosDeLaSesion().Count(d =>
            ModelLinkAuditService.MismoArchivo(d.PathName, d.Title, entrada.Path, entrada.Title));
    }

    /// <summary>La clave con que el mapa nombra al documento; vacía si no está.</summary>
    private static string ClaveDe(Document doc, IReadOnlyDictionary<string, Document> mapaDocs)
        => mapaDocs.FirstOrDefault(kv => ReferenceEquals(kv.Value, doc)).Key ?? "";

    /// <summary>El nombre del modelo: el del registro, o el título del documento.</summary>
    private string NombreDe(string clave, Document doc)
    {
        var t = LinkedModels.FirstOrDefault(m => m.ModelKey == clave)?.Title;
        if (!string.IsNullOrWhiteSpace(t)) return t;
        try { return doc?.Title ?? ""; } catch { return ""; }
    }

    /// <summary>
    /// Reparte las partidas por el documento de su modelo, en orden de aparición. Cuenta las
    /// partidas cuyo modelo no está abierto y las que no tienen elementos que cosechar.
    /// </summary>
    private IReadOnlyList<GrupoDePartidasPorModelo> RepartirPartidasPorDocumento(
        IReadOnlyList<(string Label, BudgetItem Item)> items,
        out List<PlanDeCosecha> planes,
        out Dictionary<string, Document> mapaDocs,
        out int vinculosSinLocalizar,
        out int cosechasSinGeometria)
    {
        planes = new List<PlanDeCosecha>();
        vinculosSinLocalizar = 0;
        cosechasSinGeometria = 0;
        mapaDocs = DocumentosPorModelo(LinkAttribution.ModelosDeLosVinculos(items.Select(p => p.Item), DuenioModelKey));
        var grupos = new List<GrupoDePartidasPorModelo>();
        foreach (var (label, item) in items)
        {
            if (item.LinkedElementIds.Count == 0) { cosechasSinGeometria++; continue; }
            var clave = string.IsNullOrEmpty(item.SourceModelKey) ? DuenioModelKey : item.SourceModelKey;
            if (!mapaDocs.TryGetValue(clave, out var doc)) { vinculosSinLocalizar++; continue; }
            PlanDe(planes, doc).Targets.Add((label, item.LinkedElementIds.ToList()));
            var grupo = grupos.FirstOrDefault(g => g.ModelKey == clave);
            if (grupo == null) grupos.Add(grupo = new GrupoDePartidasPorModelo(clave, doc, new List<(string, BudgetItem)>()));
            grupo.Partidas.Add((label, item));
        }
        return grupos;
    }

    /// <summary>
    /// La bitácora (_Diary) y el historial de avance (_ProgressHistory) del archivo reemplazan a los
    /// del presupuesto anterior. Las filas del historial van a la foto de su fecha: por actividad si
    /// traen RowId, si no por código de partida.
    /// </summary>
    private void LoadDiaryAndProgressHistoryFrom(string filePath)
    {
        static string Celda(IReadOnlyList<string> fila, int i) => i < fila.Count ? fila[i] : "";
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        DiaryEntries.Clear();
        foreach (var f in LeerHoja(filePath, "_Diary").Skip(1))
            DiaryEntries.Add(new DiaryEntry { DateUtc = Celda(f, 0), Kind = Celda(f, 1), Origin = Celda(f, 2), Text = Celda(f, 3) });
        DiaryChanged?.Invoke();
        ProgressHistory.Clear();
        foreach (var f in LeerHoja(filePath, "_ProgressHistory").Skip(1))
        {
            if (!DateTime.TryParse(Celda(f, 0), inv, System.Globalization.DateTimeStyles.None, out var fecha)) continue;
            var foto = ProgressHistory.LastOrDefault();
            if (foto?.Date != fecha) ProgressHistory.Add(foto = new ProgressSnapshot { Date = fecha });
            double.TryParse(Celda(f, 2), System.Globalization.NumberStyles.Float, inv, out double pct);
            if (!int.TryParse(Celda(f, 3), System.Globalization.NumberStyles.Integer, inv, out int rowId)) { foto!.ByItemCode[Celda(f, 1)] = pct; continue; }
            foto!.ByRowId[rowId] = pct;
            foto.RowCode[rowId] = Celda(f, 1);
            foto.RowStableId[rowId] = Celda(f, 4);
            foto.RowWorkers[rowId] = int.TryParse(Celda(f, 5), System.Globalization.NumberStyles.Integer, inv, out int w) ? w : 0;
        }
    }
}

/// <summary>Las partidas de un modelo, con el documento donde se leen.</summary>
public sealed record GrupoDePartidasPorModelo(string ModelKey, Document Doc, List<(string Label, BudgetItem Item)> Partidas);

/// <summary>Lo que hay que cosechar de un documento: por partida, sus elementos.</summary>
public sealed class PlanDeCosecha
{
    public PlanDeCosecha(Document doc) => Doc = doc;
    public Document Doc { get; }
    public List<(string Label, IReadOnlyList<long> ElementIds)> Targets { get; } = new();
}

/// <summary>Por qué se vuelven a leer los Ids de los elementos vinculados.</summary>
public enum MotivoDeRecaptura { Apertura }
