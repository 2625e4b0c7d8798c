using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Bribenia.Helpers;
using Bribenia.Models;
using Bribenia.Services;

namespace Bribenia.ViewModels;

/// <summary>
/// Estado del presupuesto abierto: documento de trabajo, árbol, selección, mensajes, deshacer,
/// comandos, ediciones del árbol, totales, coeficientes y portada.
/// </summary>
public partial class BudgetViewModel
{
    private readonly Document _doc;
    private readonly UIApplication _uiApp;
    private readonly string _projectGuid;
    private string _originalProjectId = "";
    private string _originalProjectName = "";
    private bool _fileOwnerMatchesActiveDoc = true;
    private readonly ExportService _exportService = new();
    private readonly TemplateService _templateService;
    private readonly UndoManager _undoManager = new();
    private readonly ScheduleService _scheduleService;

    // Licencia: el servidor decide; sin su respuesta válida el complemento queda en modo prueba.
    private readonly bool _isTrialMode;
    public bool IsPremium { get; }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>Se levanta cuando una partida cambió de lugar (mover, duplicar).</summary>
    public event Action<BudgetItem>? ItemMoved;
    public event Action? DiaryChanged;
    public event Action? PlanningDataChanged;

    public BudgetViewModel(Document doc, UIApplication uiApp = null)
    {
        _doc = doc;
        _uiApp = uiApp;
        try { _projectGuid = doc?.ProjectInformation?.UniqueId ?? ""; } catch { _projectGuid = ""; }
        _templateService = new TemplateService(_exportService);
        _scheduleService = new ScheduleService();
        _eventoDeLectura = ExternalEvent.Create(_lectorDeIdentidad);

        var licencia = LicenseService.Comprobar();
        _isTrialMode = !licencia.Valid;
        IsPremium = licencia.Valid && licencia.Premium;

        UndoCommand = new RelayCommand(ExecuteUndo, () => _undoManager.CanUndo);
        RedoCommand = new RelayCommand(ExecuteRedo, () => _undoManager.CanRedo);
        UndoPlanningCommand = new RelayCommand(ExecuteUndoPlanning, () => _planningUndo.Count > 0);
        NewBudgetCommand = new RelayCommand(ExecuteNewBudget);
        LoadBudgetCommand = new RelayCommand(ExecuteLoadBudget);
        SaveBudgetCommand = new RelayCommand(() => SaveToCurrentFile(false));
        SaveAsCommand = new RelayCommand(ExecuteSaveAs);
        LoadTemplateCommand = new RelayCommand(ExecuteLoadTemplate);
        UseBuiltInTemplateCommand = new RelayCommand(ExecuteUseBuiltInTemplate);
        SaveTemplateCommand = new RelayCommand(ExecuteSaveTemplate);
        ShowAccountManagerCommand = new RelayCommand(ExecuteShowAccountManager);
        AddManualItemCommand = new RelayCommand(ExecuteAddManualItem);
        AddChapterCommand = new RelayCommand(ExecuteAddChapter);
        AddSubChapterCommand = new RelayCommand(ExecuteAddSubChapter);
        RemoveChapterCommand = new RelayCommand(ExecuteRemoveChapter);
        DuplicateItemCommand = new RelayCommand(ExecuteDuplicateItem, () => SelectedBudgetItem != null);
        MoveToChapterCommand = new RelayCommand(ExecuteMoveToChapter, () => SelectedBudgetItem != null);
        MoveItemUpCommand = new RelayCommand(ExecuteMoveItemUp, CanMoveItemUp);
        MoveItemDownCommand = new RelayCommand(ExecuteMoveItemDown, CanMoveItemDown);
        CopyItemCommand = new RelayCommand(() => _itemClipboard = SelectedBudgetItem?.Clone(), () => SelectedBudgetItem != null);
        PasteItemCommand = new RelayCommand(ExecutePasteItem, () => _itemClipboard != null && SelectedChapter != null);
        PasteResourcesCommand = new RelayCommand(ExecutePasteResources,
            () => _resourceClipboard.Count > 0 && SelectedBudgetItem != null);
        ToggleItemResourcesCommand = new RelayCommand(
            () => { if (SelectedBudgetItem != null) SelectedBudgetItem.IsExpanded = !SelectedBudgetItem.IsExpanded; },
            () => SelectedBudgetItem != null);
        FocusSearchCommand = new RelayCommand(() => FocusSearchRequested?.Invoke());
        CustomFactors.CollectionChanged += (_, _) => RefreshCoefficientTotals();
        // Cada cambio de la planificación repinta la barra de avance físico de las partidas.
        PlanningDataChanged += () => { foreach (var i in Chapters.SelectMany(c => c.GetAllItems())) i.NotifyAvanceFisico(); };

        _chapters.Add(new BudgetChapter { Code = "01", Name = "General" });
        _selectedChapter = _chapters[0];
        RestablecerCalendarioPorDefecto();
    }

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    // ── Árbol y selección ─────────────────────────────────────────────

    private ObservableCollection<BudgetChapter> _chapters = new();
    public ObservableCollection<BudgetChapter> Chapters
    {
        get => _chapters;
        set { _chapters = value ?? new(); OnPropertyChanged(); }
    }

    private BudgetChapter? _selectedChapter;
    public BudgetChapter? SelectedChapter
    {
        get => _selectedChapter;
        set { _selectedChapter = value; OnPropertyChanged(); }
    }

    private BudgetItem? _selectedBudgetItem;
    public BudgetItem? SelectedBudgetItem
    {
        get => _selectedBudgetItem;
        set
        {
            _selectedBudgetItem = value;
            OnPropertyChanged();
            (MoveItemUpCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (MoveItemDownCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>Recursos marcados en la selección múltiple del árbol.</summary>
    public ObservableCollection<BudgetResource> SelectedResources { get; } = new();
    public void ClearResourceSelection() => SelectedResources.Clear();

    private object? _selectedTreeItem;
    /// <summary>La fila del árbol seleccionada (capítulo, partida o recurso).</summary>
    public void SetSelectedTreeItem(object? item) => _selectedTreeItem = item;

    /// <summary>La partida de la fila seleccionada: la propia partida, o la dueña del recurso.</summary>
    private BudgetItem? SelectedTreeItemOwner() => _selectedTreeItem switch
    {
        BudgetItem i => i,
        BudgetResource r => r.Parent,
        _ => SelectedBudgetItem
    };

    private string _statusMessage = "";
    public string StatusMessage
    {
        get => _statusMessage;
        set { _statusMessage = value ?? ""; OnPropertyChanged(); }
    }

    private bool _hasUnsavedChanges;
    public bool HasUnsavedChanges
    {
        get => _hasUnsavedChanges;
        set { _hasUnsavedChanges = value; OnPropertyChanged(); }
    }

    private string? _currentFilePath;
    public string? CurrentFilePath
    {
        get => _currentFilePath;
        set { _currentFilePath = value; OnPropertyChanged(); }
    }

    private string _currentProjectId = "";
    public string CurrentProjectId
    {
        get => _currentProjectId;
        set { _currentProjectId = value ?? ""; OnPropertyChanged(); }
    }

    private string _currencyCode = "CLP";
    public string CurrencyCode
    {
        get => _currencyCode;
        set { _currencyCode = string.IsNullOrWhiteSpace(value) ? "CLP" : value; OnPropertyChanged(); }
    }

    private bool _isLinkedToModel = true;
    public bool IsLinkedToModel
    {
        get => _isLinkedToModel;
        set { _isLinkedToModel = value; OnPropertyChanged(); }
    }

    private ObservableCollection<AccountingAccount> _accounts = new();
    public ObservableCollection<AccountingAccount> Accounts
    {
        get => _accounts;
        set { _accounts = value ?? new(); OnPropertyChanged(); }
    }

    /// <summary>Título del modelo de trabajo, o «Proyecto» sin documento.</summary>
    public string ProjectDocTitle
    {
        get { try { return _doc?.Title ?? "Proyecto"; } catch { return "Proyecto"; } }
    }

    /// <summary>Mientras es true, la ventana no reacciona a cambios de preset (carga en curso).</summary>
    public bool SuspendPresetHandler { get; set; }
    private bool _cargandoArchivo;

    public event Action? FocusSearchRequested;

    // ── Estado del presupuesto que viaja en el archivo ───────────────

    public ObservableCollection<PaymentState> PaymentStates { get; } = new();
    public List<ProgressSnapshot> ProgressHistory { get; } = new();
    public ObservableCollection<DiaryEntry> DiaryEntries { get; } = new();
    public List<MaterialSetSheet.Entrada> MaterialesDelSet { get; set; } = new();
    public bool IntentoCargarAlternativas { get; set; }

    private readonly List<BudgetBaseline> _baselines = new();
    private BudgetBaseline? _activeBaseline;
    public bool HasBaselines => _baselines.Count > 0;
    public BudgetBaseline? ActiveBaseline => _activeBaseline;
    public string BaselineComparisonSummary => _activeBaseline == null ? ""
        : $"{_activeBaseline.Name}: {_activeBaseline.Entries.Sum(e => e.Total):N0} → {DirectCost:N0}";

    private ObservableCollection<PlanningEntry> _planningEntries = new();
    public ObservableCollection<PlanningEntry> PlanningEntries
    {
        get => _planningEntries;
        set { _planningEntries = value ?? new(); OnPropertyChanged(); }
    }

    private WorkCalendar _workCalendar = new();
    public WorkCalendar WorkCalendar
    {
        get => _workCalendar;
        set { _workCalendar = value ?? new(); OnPropertyChanged(); }
    }

    private bool _show5DCols;
    public bool Show5DCols
    {
        get => _show5DCols;
        set { _show5DCols = value; OnPropertyChanged(); }
    }

    private Bribenia.Models.CashflowParams _cashflowParams = new();
    public Bribenia.Models.CashflowParams CashflowParams => _cashflowParams;
    private Bribenia.Models.EdpMeta _edpMeta = new();
    public Bribenia.Models.EdpMeta EdpMeta => _edpMeta;

    private double _projectSquareMeters;
    public double ProjectSquareMeters
    {
        get => _projectSquareMeters;
        set { _projectSquareMeters = value; OnPropertyChanged(); }
    }

    private string _clientName = "";
    public string ClientName
    {
        get => _clientName;
        set { _clientName = value ?? ""; OnPropertyChanged(); HasUnsavedChanges = true; }
    }

    private string _projectStatus = "";
    public string ProjectStatus
    {
        get => _projectStatus;
        set { _projectStatus = value ?? ""; OnPropertyChanged(); HasUnsavedChanges = true; }
    }

    private DateTime? _statusDate;
    public DateTime? StatusDate
    {
        get => _statusDate;
        set { _statusDate = value; OnPropertyChanged(); HasUnsavedChanges = true; }
    }

    private string _createdDate = "";

    /// <summary>Fecha de estado guardada como yyyy-MM-dd; vacía o ilegible = sin fecha.</summary>
    private static DateTime? ParseStatusDate(string? text)
        => DateTime.TryParseExact((text ?? "").Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
               System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    public string ConversionCurrencyName { get; set; } = "";
    public double ConversionCurrencyFactor { get; set; }
    public bool ShowInConversionCurrency { get; set; }

    // Notas del presupuesto (van al pie de los totales y al HTML).
    private readonly ObservableCollection<BudgetNote> _budgetNotes = new();
    public ObservableCollection<BudgetNote> BudgetNotes => _budgetNotes;
    public bool HasBudgetNotes => _budgetNotes.Count > 0;
    private NotesTracker? _notesTracker;
    private NotesTracker BudgetNotesTracker => _notesTracker ??= new NotesTracker(this);

    private void LoadBudgetNotesFromJson(string? json)
    {
        BudgetNotesTracker.UntrackAll();
        _budgetNotes.Clear();
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                foreach (var s in System.Text.Json.JsonSerializer.Deserialize<List<string>>(json) ?? new())
                    if (!string.IsNullOrWhiteSpace(s)) _budgetNotes.Add(BudgetNotesTracker.Track(new BudgetNote { Text = s }));
            }
            catch (Exception ex) { Logger.LogWarning("[Notas] JSON ilegible: " + ex.Message); }
        }
        OnPropertyChanged(nameof(HasBudgetNotes));
    }

    /// <summary>Sigue las notas para marcar el presupuesto como modificado cuando cambian.</summary>
    private sealed class NotesTracker
    {
        private readonly BudgetViewModel _vm;
        private readonly List<BudgetNote> _seguidas = new();
        public NotesTracker(BudgetViewModel vm) => _vm = vm;
        public BudgetNote Track(BudgetNote n) { n.PropertyChanged += Cambio; _seguidas.Add(n); return n; }
        public void UntrackAll() { foreach (var n in _seguidas) n.PropertyChanged -= Cambio; _seguidas.Clear(); }
        private void Cambio(object? s, PropertyChangedEventArgs e) => _vm.HasUnsavedChanges = true;
    }

    // ── Coeficientes y totales ────────────────────────────────────────

    private double _overheadPercent, _profitPercent, _taxPercent;
    public double OverheadPercent
    {
        get => _overheadPercent;
        set { _overheadPercent = value; OnPropertyChanged(); RefreshBudgetTotals(); }
    }
    public double ProfitPercent
    {
        get => _profitPercent;
        set { _profitPercent = value; OnPropertyChanged(); RefreshBudgetTotals(); }
    }
    public double TaxPercent
    {
        get => _taxPercent;
        set { _taxPercent = value; OnPropertyChanged(); RefreshBudgetTotals(); }
    }

    public bool IvaApplyMaterial { get; set; } = true;
    public bool IvaApplyLabor { get; set; } = true;
    public bool IvaApplyEquipment { get; set; } = true;
    public bool IvaApplySubcontract { get; set; } = true;
    public bool IvaIncludeOverheadProfit { get; set; }
    /// <summary>Alguna categoría queda fuera del IVA.</summary>
    public bool IvaHasExemptions => !(IvaApplyMaterial && IvaApplyLabor && IvaApplyEquipment && IvaApplySubcontract);

    public ObservableCollection<BudgetCustomFactor> CustomFactors { get; } = new();

    private void LoadCustomFactorsFromJson(string? json)
    {
        CustomFactors.Clear();
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                using var d = System.Text.Json.JsonDocument.Parse(json);
                foreach (var el in d.RootElement.EnumerateArray())
                    CustomFactors.Add(new BudgetCustomFactor
                    {
                        Name = el.TryGetProperty("Name", out var n) ? n.GetString() ?? "" : "",
                        Percent = el.TryGetProperty("Percent", out var p) ? p.GetDouble() : 0,
                        AppliesBeforeTax = !el.TryGetProperty("AppliesBeforeTax", out var a) || a.GetBoolean()
                    });
            }
            catch (Exception ex) { Logger.LogWarning("[Factores] JSON ilegible: " + ex.Message); }
        }
        RefreshCoefficientTotals();
    }

    private string CustomFactorsToJson() => System.Text.Json.JsonSerializer.Serialize(
        CustomFactors.Select(f => new { f.Name, f.Percent, f.AppliesBeforeTax }));

    public double DirectCost { get; private set; }
    public double MaterialTotal { get; private set; }
    public double LaborTotal { get; private set; }
    public double EquipmentTotal { get; private set; }
    public double SubcontractTotal { get; private set; }
    public double OverheadAmount { get; private set; }
    public double ProfitAmount { get; private set; }
    public double CustomFactorsBeforeTaxTotal { get; private set; }
    public double CustomFactorsAfterTaxTotal { get; private set; }
    public double TaxAmount { get; private set; }
    public double GrandTotal { get; private set; }

    // Partidas cuyo costo se sigue, con lo que sumaba cada una: una edición en una celda corrige
    // los totales con su diferencia, sin recorrer todo el presupuesto.
    private Dictionary<BudgetItem, double[]> _itemsSeguidos = new(ReferenceEqualityComparer.Instance);

    private static double[] Costos(BudgetItem i)
        => new[] { i.TotalCost, i.MaterialTotal, i.LaborTotal, i.EquipmentTotal, i.SubcontractTotal };

    /// <summary>Recalcula el costo directo y sus desgloses; luego los montos de los coeficientes.</summary>
    private void RefreshBudgetTotals()
    {
        foreach (var i in _itemsSeguidos.Keys) i.PropertyChanged -= OnItemCostChanged;
        _itemsSeguidos = new(ReferenceEqualityComparer.Instance);
        foreach (var i in Chapters.SelectMany(c => c.GetAllItems())) _itemsSeguidos[i] = Costos(i);
        foreach (var i in _itemsSeguidos.Keys) i.PropertyChanged += OnItemCostChanged;
        DirectCost = Chapters.Sum(c => c.Subtotal);
        MaterialTotal = Chapters.Sum(c => c.MaterialSubtotal);
        LaborTotal = Chapters.Sum(c => c.LaborSubtotal);
        EquipmentTotal = Chapters.Sum(c => c.EquipmentSubtotal);
        SubcontractTotal = Chapters.Sum(c => c.SubcontractSubtotal);
        OnPropertyChanged(nameof(DirectCost));
        RefreshCoefficientTotals();
    }

    private void OnItemCostChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(BudgetItem.TotalCost) || sender is not BudgetItem item
            || !_itemsSeguidos.TryGetValue(item, out var antes)) return;
        var ahora = _itemsSeguidos[item] = Costos(item);
        DirectCost += ahora[0] - antes[0];
        MaterialTotal += ahora[1] - antes[1];
        LaborTotal += ahora[2] - antes[2];
        EquipmentTotal += ahora[3] - antes[3];
        SubcontractTotal += ahora[4] - antes[4];
        OnPropertyChanged(nameof(DirectCost));
        RefreshCoefficientTotals();
        // Una cantidad o un precio cambiados en una celda también dejan el presupuesto sin guardar.
        if (!_cargandoArchivo) HasUnsavedChanges = true;
    }

    /// <summary>La base de los factores posteriores al IVA, como en el libro: el neto más el IVA.</summary>
    private double BaseDeFactoresPosteriores
        => DirectCost + OverheadAmount + ProfitAmount + CustomFactorsBeforeTaxTotal + TaxAmount;

    /// <summary>
    /// Gastos generales y utilidad sobre el costo directo, factores antes y después del IVA, e IVA
    /// como lo calcula el libro guardado: con alguna categoría exenta, sobre las categorías
    /// afectas; si no, sobre todo el neto (gastos generales y utilidad solo si el IVA los incluye).
    /// </summary>
    private void RefreshCoefficientTotals()
    {
        OverheadAmount = DirectCost * _overheadPercent / 100.0;
        ProfitAmount = DirectCost * _profitPercent / 100.0;
        CustomFactorsBeforeTaxTotal = CustomFactors.Where(f => f.AppliesBeforeTax).Sum(f => DirectCost * f.Percent / 100.0);
        TaxAmount = IvaHasExemptions ? IvaCalculator.Compute(DirectCost, MaterialTotal, LaborTotal, EquipmentTotal, SubcontractTotal,
            IvaApplyMaterial, IvaApplyLabor, IvaApplyEquipment, IvaApplySubcontract,
            overheadAmount: OverheadAmount, profitAmount: ProfitAmount,
            factorsBeforeTaxTotal: CustomFactorsBeforeTaxTotal, taxPercent: _taxPercent,
            includeOverheadProfit: IvaIncludeOverheadProfit).Monto
            : (DirectCost + CustomFactorsBeforeTaxTotal + (IvaIncludeOverheadProfit ? OverheadAmount + ProfitAmount : 0)) * _taxPercent / 100.0;
        CustomFactorsAfterTaxTotal = CustomFactors.Where(f => !f.AppliesBeforeTax).Sum(f => BaseDeFactoresPosteriores * f.Percent / 100.0);
        GrandTotal = BaseDeFactoresPosteriores + CustomFactorsAfterTaxTotal;
        foreach (var n in new[] { nameof(OverheadAmount), nameof(ProfitAmount), nameof(CustomFactorsBeforeTaxTotal),
                     nameof(CustomFactorsAfterTaxTotal), nameof(TaxAmount), nameof(GrandTotal) })
            OnPropertyChanged(n);
    }

    private void RestoreCoefficientsFromMeta(ExportService.BudgetFileMetadata meta)
    {
        _overheadPercent = meta.OverheadPercent; _profitPercent = meta.ProfitPercent; _taxPercent = meta.TaxPercent;
        IvaApplyMaterial = meta.IvaApplyMaterial; IvaApplyLabor = meta.IvaApplyLabor;
        IvaApplyEquipment = meta.IvaApplyEquipment; IvaApplySubcontract = meta.IvaApplySubcontract;
        IvaIncludeOverheadProfit = meta.IvaIncludeOverheadProfit;
        OnPropertyChanged(nameof(OverheadPercent)); OnPropertyChanged(nameof(ProfitPercent)); OnPropertyChanged(nameof(TaxPercent));
    }

    // ── Portada ───────────────────────────────────────────────────────

    private bool _coverEnabled, _coverShowTotal = true;
    private string _coverCompanyOverride = "", _coverContactOverride = "";
    private string _coverBandColorOverride = "", _coverAccentColorOverride = "";
    private byte[]? _cover3DImageBytes, _coverLogoOverrideBytes;

    public bool CoverEnabled { get => _coverEnabled; set { _coverEnabled = value; OnPropertyChanged(); } }
    public bool CoverShowTotal { get => _coverShowTotal; set { _coverShowTotal = value; OnPropertyChanged(); } }
    public string CoverCompanyOverride { get => _coverCompanyOverride; set { _coverCompanyOverride = value ?? ""; OnPropertyChanged(); } }
    public string CoverContactOverride { get => _coverContactOverride; set { _coverContactOverride = value ?? ""; OnPropertyChanged(); } }
    public string CoverBandColorOverride { get => _coverBandColorOverride; set { _coverBandColorOverride = value ?? ""; OnPropertyChanged(); } }
    public string CoverAccentColorOverride { get => _coverAccentColorOverride; set { _coverAccentColorOverride = value ?? ""; OnPropertyChanged(); } }
    public byte[]? Cover3DImageBytes { get => _cover3DImageBytes; set => _cover3DImageBytes = value; }
    public byte[]? CoverLogoOverrideBytes { get => _coverLogoOverrideBytes; set => _coverLogoOverrideBytes = value; }

    private void RestoreCoverFromMeta(ExportService.BudgetFileMetadata meta)
    {
        CoverEnabled = meta.CoverEnabled; CoverShowTotal = meta.CoverShowTotal;
        CoverCompanyOverride = meta.CoverCompanyOverride; CoverContactOverride = meta.CoverContactOverride;
        CoverBandColorOverride = meta.CoverBandColorOverride; CoverAccentColorOverride = meta.CoverAccentColorOverride;
        _cover3DImageBytes = meta.Cover3DImageBytes; _coverLogoOverrideBytes = meta.CoverLogoOverrideBytes;
    }

    /// <summary>
    /// El reporte Excel del presupuesto (Exportar): análisis y portada con los totales al día, el
    /// IVA con las opciones que aplica el guardado y la portada con sus colores.
    /// </summary>
    public void ExportReport(string path, string level, bool includeAnalysis, bool includeCover,
        double currencyFactor, string currencyName)
    {
        RefreshBudgetTotals();
        bool convertir = currencyFactor > 0;
        var analysis = includeAnalysis ? new ExportService.AnalysisExportData
        {
            ProjectSquareMeters = ProjectSquareMeters,
            TotalMaterial = MaterialTotal, TotalLabor = LaborTotal, TotalEquipment = EquipmentTotal,
            TotalSubcontract = SubcontractTotal,
            TotalUnclassified = Math.Max(0, DirectCost - MaterialTotal - LaborTotal - EquipmentTotal - SubcontractTotal),
            SubtotalBeforeFactors = DirectCost, OverheadAmount = OverheadAmount, ProfitAmount = ProfitAmount,
            TaxAmount = TaxAmount, GrandTotal = GrandTotal,
            ConversionCurrencyName = ConversionCurrencyName, ConversionCurrencyFactor = ConversionCurrencyFactor,
            ShowInConversionCurrency = ShowInConversionCurrency
        } : null;
        var meta = BuildMetadata();
        meta.ProjectName = ProjectDocTitle;
        meta.StatusDate = StatusDate?.ToString("d", System.Globalization.CultureInfo.CurrentCulture);
        var cover = includeCover ? CoverPageService.BuildCoverData(meta, CoverPageService.LoadCompanyProfile(), CoverLogoOverrideBytes,
            Cover3DImageBytes, CoverShowTotal, CoverCompanyOverride, CoverContactOverride) : null;
        var (iva, nota, sobreCostoDirecto) = IvaCalculator.DelLibro(Chapters, meta);
        _exportService.ExportToExcel(Chapters, ProjectDocTitle, path, _overheadPercent, _profitPercent, _taxPercent, level,
            iva, nota, analysis, moneyDivisor: convertir ? currencyFactor : 1.0, bodyCurrencySymbol: convertir ? currencyName : "$",
            customFactors: CustomFactors, budgetNotes: BudgetNotes.Select(n => n.Text), taxOnDirectCostFormula: sobreCostoDirecto,
            cover: cover);
    }

    // ── Licencia y límites de prueba ───────────────────────────────────

    /// <summary>Partidas que admite un presupuesto en modo prueba.</summary>
    internal const int LimiteDePartidasEnPrueba = 30;

    /// <summary>
    /// En modo prueba, ¿cabe una más de <paramref name="kind"/>? Fuera de prueba siempre. Un tipo
    /// sin límite conocido no se concede en prueba.
    /// </summary>
    private bool CheckTrialLimit(string kind)
    {
        if (!_isTrialMode) return true;
        bool cabe = kind == "item" && Chapters.Sum(c => c.ItemCount) < LimiteDePartidasEnPrueba;
        if (!cabe) StatusMessage = L10n.Get("L_Msg_FuncionTrial");
        return cabe;
    }

    // ── Comandos ──────────────────────────────────────────────────────

    public ICommand UndoCommand { get; }
    public ICommand RedoCommand { get; }
    public ICommand UndoPlanningCommand { get; }
    public ICommand NewBudgetCommand { get; }
    public ICommand LoadBudgetCommand { get; }
    public ICommand SaveBudgetCommand { get; }
    public ICommand SaveAsCommand { get; }
    public ICommand LoadTemplateCommand { get; }
    public ICommand UseBuiltInTemplateCommand { get; }
    public ICommand SaveTemplateCommand { get; }
    public ICommand ShowAccountManagerCommand { get; }
    public ICommand AddManualItemCommand { get; }
    public ICommand AddChapterCommand { get; }
    public ICommand AddSubChapterCommand { get; }
    public ICommand RemoveChapterCommand { get; }
    public ICommand DuplicateItemCommand { get; }
    public ICommand MoveToChapterCommand { get; }
    public ICommand MoveItemUpCommand { get; }
    public ICommand MoveItemDownCommand { get; }
    public ICommand CopyItemCommand { get; }
    public ICommand PasteItemCommand { get; }
    public ICommand PasteResourcesCommand { get; }
    public ICommand ToggleItemResourcesCommand { get; }
    public ICommand FocusSearchCommand { get; }

    private BudgetItem? _itemClipboard;
    private readonly List<BudgetResource> _resourceClipboard = new();

    /// <summary>Copia los recursos seleccionados para pegarlos en otra partida.</summary>
    public void CopySelectedResources()
    {
        _resourceClipboard.Clear();
        _resourceClipboard.AddRange(SelectedResources);
    }

    // ── Deshacer / rehacer ────────────────────────────────────────────

    /// <summary>Guarda el árbol antes de una edición y marca el presupuesto como modificado.</summary>
    public void SaveUndoState()
    {
        _undoManager.SaveState(Chapters, "edit");
        HasUnsavedChanges = true;
    }

    private void ExecuteUndo() => RestoreTree(_undoManager.Undo(Chapters), "L_Sta_Deshecho");
    private void ExecuteRedo() => RestoreTree(_undoManager.Redo(Chapters), "L_Sta_Rehecho");

    private void RestoreTree(List<BudgetChapter>? chapters, string mensaje)
    {
        if (chapters == null) return;
        Chapters = new ObservableCollection<BudgetChapter>(chapters);
        // Las copias conservan el Id: la planificación vuelve a apuntar a las partidas restauradas.
        var porId = Chapters.SelectMany(c => c.GetAllItems()).GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());
        foreach (var e in PlanningEntries)
            if (e.BudgetReference is BudgetItem b && porId.TryGetValue(b.Id, out var restaurada))
            {
                e.BudgetReference = restaurada;
                restaurada.PlanningData = e;
                e.ItemCode = restaurada.Code;
            }
        SelectedBudgetItem = null;
        SelectedChapter = Chapters.FirstOrDefault();
        RefreshBudgetTotals();
        HasUnsavedChanges = true;
        StatusMessage = L10n.Get(mensaje);
    }

    // Deshacer de planificación: cada entrada guarda el estado editable de todas las filas.
    private readonly Stack<List<(PlanningEntry Entry, PlanningEditSnapshot Snapshot)>> _planningUndo = new();

    /// <summary>Guarda el estado editable de la planificación antes de un ajuste.</summary>
    public void SavePlanningUndoState()
        => _planningUndo.Push(PlanningEntries.Select(e => (e, PlanningEditSnapshot.Capture(e))).ToList());

    private void ClearPlanningUndo() => _planningUndo.Clear();

    private void ExecuteUndoPlanning()
    {
        if (_planningUndo.Count == 0) return;
        foreach (var (entry, snapshot) in _planningUndo.Pop()) snapshot.ApplyTo(entry);
        // La foto no guarda los términos: las fechas se recalculan como tras el ajuste.
        RecalculatePlanning();
        HasUnsavedChanges = true;
    }

    // ── Ediciones del árbol ───────────────────────────────────────────

    /// <summary>El capítulo que contiene directamente a la partida, en todo el árbol.</summary>
    private BudgetChapter? ChapterOf(BudgetItem item)
        => Chapters.SelectMany(c => c.GetAllChapters()).FirstOrDefault(c => c.Items.Contains(item));

    /// <summary>La colección que contiene al capítulo (raíces o subcapítulos de su padre).</summary>
    private ObservableCollection<BudgetChapter> SiblingsOf(BudgetChapter chapter)
        => Chapters.Contains(chapter) ? Chapters
           : Chapters.SelectMany(c => c.GetAllChapters()).FirstOrDefault(c => c.SubChapters.Contains(chapter))?.SubChapters
             ?? Chapters;

    /// <summary>
    /// Numera las partidas del capítulo como código del capítulo + correlativo, a continuación de
    /// sus subcapítulos (así ningún código se repite); su fila de planificación sigue al código.
    /// </summary>
    private void RenumberChapter(BudgetChapter chapter)
    {
        for (int i = 0; i < chapter.Items.Count; i++)
        {
            chapter.Items[i].Code = $"{chapter.Code}.{chapter.SubChapters.Count + i + 1:00}";
            if (chapter.Items[i].PlanningData is { } plan) plan.ItemCode = chapter.Items[i].Code;
        }
    }

    /// <summary>Recodifica los capítulos hermanos por posición (01, 02… o padre.01…).</summary>
    private void RenumberSiblings(ObservableCollection<BudgetChapter> siblings, string prefijo)
    {
        for (int i = 0; i < siblings.Count; i++)
        {
            siblings[i].Code = prefijo.Length == 0 ? $"{i + 1:00}" : $"{prefijo}.{i + 1:00}";
            RenumberChapter(siblings[i]);
            RenumberSiblings(siblings[i].SubChapters, siblings[i].Code);
        }
    }

    /// <summary>
    /// Crea una partida en el capítulo: tras <paramref name="after"/> si está en él, si no al final.
    /// </summary>
    private BudgetItem? CreateItemInChapter(BudgetChapter target, BudgetItem? after, string name)
    {
        if (target == null) return null;
        if (!CheckTrialLimit("item")) return null;
        SaveUndoState();
        var item = new BudgetItem { CustomName = name, TypeName = name, Unit = "gl" };
        int idx = after != null ? target.Items.IndexOf(after) : -1;
        target.Items.Insert(idx >= 0 ? idx + 1 : target.Items.Count, item);
        RenumberChapter(target);
        target.IsExpanded = true;
        RefreshBudgetTotals();
        SelectedChapter = target;
        SelectedBudgetItem = item;
        return item;
    }

    /// <summary>Crea una partida al final del capítulo.</summary>
    public BudgetItem? CreateChildInChapter(BudgetChapter chapter)
        => CreateItemInChapter(chapter, null, L10n.Get("L_Hierarchy_NewItemName"));

    /// <summary>Crea una partida justo después de <paramref name="target"/>, en su capítulo.</summary>
    public BudgetItem? CreateNewRowAfter(BudgetItem target)
    {
        var chapter = target == null ? null : ChapterOf(target);
        return chapter == null ? null : CreateItemInChapter(chapter, target, L10n.Get("L_Hierarchy_NewItemName"));
    }

    /// <summary>Crea un capítulo raíz después del capítulo raíz de la selección (o al final).</summary>
    private void CreateRootChapterAfterSelection()
    {
        var root = SelectedChapter == null ? null
            : Chapters.FirstOrDefault(c => c.GetAllChapters().Contains(SelectedChapter));
        CreateChapterAfter(root ?? Chapters.LastOrDefault());
    }

    /// <summary>Crea un capítulo al mismo nivel, justo después de <paramref name="target"/>.</summary>
    public BudgetChapter CreateChapterAfter(BudgetChapter? target)
    {
        SaveUndoState();
        var siblings = target == null ? Chapters : SiblingsOf(target);
        var nuevo = new BudgetChapter { Name = L10n.Get("L_Hierarchy_NewChapterName"), IsRoot = ReferenceEquals(siblings, Chapters) };
        int idx = target == null ? -1 : siblings.IndexOf(target);
        siblings.Insert(idx >= 0 ? idx + 1 : siblings.Count, nuevo);
        RenumberSiblings(Chapters, "");
        SelectedBudgetItem = null;
        SelectedChapter = nuevo;
        RefreshBudgetTotals();
        return nuevo;
    }

    /// <summary>Crea un subcapítulo al final de <paramref name="chapter"/>.</summary>
    public BudgetChapter CreateSubChapterInside(BudgetChapter chapter)
    {
        SaveUndoState();
        var sub = new BudgetChapter
        {
            Code = $"{chapter.Code}.{chapter.SubChapters.Count + 1:00}",
            Name = L10n.Get("L_Hierarchy_NewSubChapterName")
        };
        chapter.SubChapters.Add(sub);
        RenumberSiblings(Chapters, "");
        chapter.IsExpanded = true;
        SelectedBudgetItem = null;
        SelectedChapter = sub;
        return sub;
    }

    /// <summary>
    /// Convierte una fila en otro tipo. «Par»: el recurso pasa a ser una partida propia, justo
    /// después de la partida que lo contenía, con la cantidad total que aportaba y su precio.
    /// </summary>
    public void ConvertRowType(object row, string tipo)
    {
        if (tipo != "Par" || row is not BudgetResource res || res.Parent == null) return;
        var owner = res.Parent;
        var chapter = ChapterOf(owner);
        if (chapter == null) return;
        if (!CheckTrialLimit("item")) return;
        SaveUndoState();
        var item = new BudgetItem
        {
            CustomName = res.Name, TypeName = res.Name, Unit = res.Unit,
            Quantity = res.Quantity * owner.Quantity, UnitCost = res.UnitPrice
        };
        owner.Resources.Remove(res);
        owner.RefreshCosts();
        chapter.Items.Insert(chapter.Items.IndexOf(owner) + 1, item);
        RenumberChapter(chapter);
        RefreshBudgetTotals();
        SelectedBudgetItem = item;
        StatusMessage = string.Format(L10n.Get("L_Sta_RecursoConvertido"), item.DisplayName);
    }

    /// <summary>Mueve la partida a <paramref name="target"/> (al final con índice -1).</summary>
    private void MoveItemToChapter(BudgetItem item, BudgetChapter target, int index)
    {
        var source = ChapterOf(item);
        if (source == null || target == null) return;
        SaveUndoState();
        source.Items.Remove(item);
        target.Items.Insert(index < 0 || index > target.Items.Count ? target.Items.Count : index, item);
        RenumberChapter(source);
        RenumberChapter(target);
        SyncPlanningOrderToBudget();
        RefreshBudgetTotals();
        SelectedChapter = target;
        SelectedBudgetItem = item;
        StatusMessage = string.Format(L10n.Get("L_Sta_PartidaMovida"), item.DisplayName, target.DisplayName);
        ItemMoved?.Invoke(item);
    }

    private void ExecuteMoveItemDown()
    {
        if (SelectedBudgetItem == null || SelectedChapter == null) return;
        int idx = SelectedChapter.Items.IndexOf(SelectedBudgetItem);
        if (idx < 0 || idx >= SelectedChapter.Items.Count - 1) return;
        SelectedChapter.Items.Move(idx, idx + 1);
        RenumberChapter(SelectedChapter);
        SyncPlanningOrderToBudget();
        HasUnsavedChanges = true;
        (MoveItemUpCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (MoveItemDownCommand as RelayCommand)?.RaiseCanExecuteChanged();
        ItemMoved?.Invoke(SelectedBudgetItem);
    }

    private void ExecutePasteItem()
    {
        if (_itemClipboard == null || SelectedChapter == null) return;
        if (!CheckTrialLimit("item")) return;
        SaveUndoState();
        var clone = _itemClipboard.Clone();
        ItemCopyHelper.ApplyCopySuffix(clone);
        int idx = SelectedBudgetItem == null ? SelectedChapter.Items.Count
            : ItemCopyHelper.ComputeInsertIndex(SelectedChapter.Items, SelectedBudgetItem);
        SelectedChapter.Items.Insert(idx, clone);
        RenumberChapter(SelectedChapter);
        RefreshBudgetTotals();
        SelectedBudgetItem = clone;
    }

    private void ExecutePasteResources()
    {
        var owner = SelectedBudgetItem;
        if (owner == null || _resourceClipboard.Count == 0) return;
        SaveUndoState();
        foreach (var r in _resourceClipboard)
            owner.Resources.Add(new BudgetResource
            {
                Name = r.Name, Unit = r.Unit, ResourceType = r.ResourceType, Quantity = r.Quantity,
                UnitPrice = r.UnitPrice, IsCalculated = r.IsCalculated, CalculationBase = r.CalculationBase,
                AccountCode = r.AccountCode, CodePrefix = r.CodePrefix, CodeNumber = r.CodeNumber
            });
        owner.RefreshCosts();
        RefreshBudgetTotals();
    }

    /// <summary>Ordena la planificación como el árbol del presupuesto (las filas sin partida van al final).</summary>
    private void SyncPlanningOrderToBudget()
    {
        if (PlanningEntries.Count == 0) return;
        var orden = Chapters.SelectMany(c => c.GetAllItems()).Select((item, i) => (item, i))
            .ToDictionary(p => (object)p.item, p => p.i, ReferenceEqualityComparer.Instance);
        // La fila de una partida que ya no está suelta su código: no se pega a la que lo hereda.
        foreach (var e in PlanningEntries) if (e.BudgetReference is BudgetItem b && !orden.ContainsKey(b)) e.ItemCode = "";
        var ordenadas = PlanningEntries
            .Select((e, i) => (e, pos: e.BudgetReference != null && orden.TryGetValue(e.BudgetReference, out var p) ? p : int.MaxValue, i))
            .OrderBy(x => x.pos).ThenBy(x => x.i).Select(x => x.e).ToList();
        for (int i = 0; i < ordenadas.Count; i++)
        {
            int actual = PlanningEntries.IndexOf(ordenadas[i]);
            if (actual != i) PlanningEntries.Move(actual, i);
        }
    }

    /// <summary>
    /// Una edición del árbol hecha desde la ventana (mover, soltar, borrar) con los pasos de los
    /// comandos propios: deshacer, códigos, orden de la planificación y totales. False si no cambió.
    /// </summary>
    public bool ApplyTreeEdit(Func<bool> edit)
    {
        SaveUndoState();
        if (!edit()) return false;
        RenumberSiblings(Chapters, "");
        SyncPlanningOrderToBudget();
        RefreshBudgetTotals();
        return true;
    }

    /// <summary>Agrega un recurso a la partida (en <paramref name="index"/>, o al final), con deshacer, código y costos.</summary>
    public void AddResourceToItem(BudgetItem item, BudgetResource res, int index = -1)
    {
        SaveUndoState();
        AssignResourceCodeIfNeeded(res);
        item.Resources.Insert(index < 0 || index > item.Resources.Count ? item.Resources.Count : index, res);
        item.RefreshCosts();
    }

    // ── Códigos de recurso ────────────────────────────────────────────

    private readonly Dictionary<string, int> _resourceCodeCounters = new(StringComparer.Ordinal);

    private static string PrefixFor(BudgetResource r) => r.ResourceType switch
    {
        ResourceType.Labor => "MO",
        ResourceType.Equipment => "EQ",
        ResourceType.Subcontract => "SC",
        _ => "MA"
    };

    private IEnumerable<BudgetResource> AllResources()
        => Chapters.SelectMany(c => c.GetAllItems()).SelectMany(i => i.Resources).Where(r => !r.IsCalculated);

    private void RebuildResourceCodeCounters()
    {
        _resourceCodeCounters.Clear();
        foreach (var r in AllResources().Where(r => r.CodeNumber > 0))
            _resourceCodeCounters[r.CodePrefix ?? ""] = Math.Max(r.CodeNumber, _resourceCodeCounters.GetValueOrDefault(r.CodePrefix ?? ""));
    }

    /// <summary>
    /// Da código a un recurso que no lo tiene: el de su gemelo (mismo recurso en otra partida) si
    /// existe, si no el siguiente número de su prefijo.
    /// </summary>
    public void AssignResourceCodeIfNeeded(BudgetResource res)
    {
        if (res == null || res.IsCalculated || res.CodeNumber > 0) return;
        var clave = ResourceUnitCoherence.ClaveRecurso(res);
        var gemelo = AllResources().FirstOrDefault(r => r != res && r.CodeNumber > 0 && ResourceUnitCoherence.ClaveRecurso(r) == clave);
        if (gemelo != null) { res.CodePrefix = gemelo.CodePrefix; res.CodeNumber = gemelo.CodeNumber; return; }
        res.CodePrefix = PrefixFor(res);
        int n = _resourceCodeCounters.GetValueOrDefault(res.CodePrefix) + 1;
        _resourceCodeCounters[res.CodePrefix] = n;
        res.CodeNumber = n;
    }

    private void AssignAllMissingResourceCodes()
    {
        foreach (var r in AllResources().ToList()) AssignResourceCodeIfNeeded(r);
    }

    /// <summary>Un mismo recurso con varios códigos toma el primero que apareció.</summary>
    private void DeduplicateResourceCodes()
    {
        var primero = new Dictionary<string, BudgetResource>(StringComparer.Ordinal);
        foreach (var r in AllResources())
        {
            var clave = ResourceUnitCoherence.ClaveRecurso(r);
            if (!primero.TryGetValue(clave, out var p)) { primero[clave] = r; continue; }
            r.CodePrefix = p.CodePrefix; r.CodeNumber = p.CodeNumber;
        }
    }

    /// <summary>Un código compartido por recursos distintos: los que llegaron después reciben uno nuevo.</summary>
    private void ResolveCodeNameConflicts()
    {
        var duenio = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var r in AllResources().ToList())
        {
            var code = r.CodePrefix + "|" + r.CodeNumber;
            var clave = ResourceUnitCoherence.ClaveRecurso(r);
            if (!duenio.TryGetValue(code, out var k)) { duenio[code] = clave; continue; }
            if (k == clave) continue;
            var gemelos = AllResources().Where(x => x.CodePrefix == r.CodePrefix && x.CodeNumber == r.CodeNumber
                                                     && ResourceUnitCoherence.ClaveRecurso(x) == clave).ToList();
            int n = _resourceCodeCounters.GetValueOrDefault(r.CodePrefix ?? "") + 1;
            _resourceCodeCounters[r.CodePrefix ?? ""] = n;
            foreach (var g in gemelos) g.CodeNumber = n;
            duenio[r.CodePrefix + "|" + n] = clave;
        }
    }

    /// <summary>
    /// ¿Se pueden volver a leer del modelo los elementos guardados de la partida? Hace falta
    /// que el archivo sea de este modelo y que la partida tenga elementos guardados.
    /// </summary>
    public bool PuedeActualizarElementosGuardados(BudgetItem item)
        => item != null && IsModelActionSafe && item.LinkedElementUniqueIds.Count > 0;

    /// <summary>Un view-model nuevo, con su presupuesto nuevo, para el mismo modelo (otra ventana).</summary>
    public BudgetViewModel ParaElMismoModelo() => new(_doc, _uiApp);

    /// <summary>
    /// Agrega a las líneas base una foto del presupuesto: cada partida con su ruta de capítulos, sus
    /// cifras y sus recursos (lo que guardan las hojas _Baseline y _BaselineAPU).
    /// </summary>
    public void GuardarLineaBase(string nombre)
    {
        // Las hojas guardan las líneas base por nombre: dos con el mismo se fundirían al abrir.
        string propio = nombre;
        for (int n = 2; _baselines.Any(b => b.Name == nombre); n++) nombre = $"{propio} ({n})";
        var linea = new BudgetBaseline { Name = nombre, Timestamp = DateTime.Now };
        void Recorrer(BudgetChapter ch, string ruta)
        {
            ruta = ruta.Length == 0 ? ch.DisplayName : ruta + " / " + ch.DisplayName;
            foreach (var i in ch.Items)
                linea.Entries.Add(new BaselineEntry
                {
                    Code = i.Code, Name = i.DisplayName, Unit = i.Unit, ChapterPath = ruta,
                    Quantity = i.Quantity, UnitCost = i.ComputedUnitCost, Total = i.TotalCost,
                    Resources = i.Resources.Select(r => new BaselineResource
                    {
                        Code = r.DisplayCode, Name = r.Name, Unit = r.Unit, Type = r.ResourceType.ToString(),
                        Quantity = r.Quantity, UnitPrice = r.UnitPrice, Total = r.TotalPrice, IsCalculated = r.IsCalculated
                    }).ToList()
                });
            foreach (var sub in ch.SubChapters) Recorrer(sub, ruta);
        }
        foreach (var ch in Chapters) Recorrer(ch, "");
        _baselines.Add(linea);
        OnPropertyChanged(nameof(HasBaselines));
        HasUnsavedChanges = true;
    }

    /// <summary>La línea base más reciente pasa a ser la activa; false si no hay ninguna.</summary>
    public bool CompararConUltimaLineaBase()
    {
        RefreshBudgetTotals();
        _activeBaseline = _baselines.OrderBy(b => b.Timestamp).LastOrDefault();
        OnPropertyChanged(nameof(ActiveBaseline));
        OnPropertyChanged(nameof(BaselineComparisonSummary));
        return _activeBaseline != null;
    }
}

/// <summary>Una nota del presupuesto.</summary>
public sealed class BudgetNote : INotifyPropertyChanged
{
    private string _text = "";
    public string Text
    {
        get => _text;
        set { _text = value ?? ""; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text))); }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}
