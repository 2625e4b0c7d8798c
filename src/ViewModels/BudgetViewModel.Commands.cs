/*
 * Commands of the budget view model that open, create, save and edit a budget. Opening a linked
 * workbook rebuilds every piece of view-model state from the file's metadata, and a new budget
 * resets that same state. Other commands import and export templates and restructure chapters and
 * items. Opening runs with SuspendPresetHandler and _cargandoArchivo set, in a fixed order:
 * payment states before totals, resource-code repair before RefreshBudgetTotals, and
 * model-dependent repair only when IsModelActionSafe. Structural edits snapshot Chapters into
 * _undoManager first, then renumber, resync the planning order, refresh totals and set
 * HasUnsavedChanges.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using Bribenia.Helpers;
using Bribenia.Models;
using Bribenia.Services;
using Autodesk.Revit.UI;
using MessageBox = System.Windows.MessageBox;

namespace Bribenia.ViewModels;

public partial class BudgetViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Describe los modelos abiertos en Revit: solo nombre, ruta y GUID del proyecto;
    /// jamás recorre partidas ni elementos.
    /// </summary>
    private System.Collections.Generic.List<Bribenia.Services.ModelProbe> ProbesLivianosDeLaSesion()
    {
        // Each non-null document yields one probe, so the list can be shorter than the number of
        // open documents but never holds a null entry.
        var probes = new System.Collections.Generic.List<Bribenia.Services.ModelProbe>();
        try
        {
            // If enumerating the documents throws, the outer catch logs a warning and the probes
            // collected up to that point are still returned.
            foreach (var otro in DocumentosAbiertos())
            {
                if (otro == null) continue;
                // Each field starts empty and is read in its own try, so one failing property
                // blanks only that field and the document still gets a probe.
                string nombre = "", ruta = "", projectGuid = "";
                try { nombre = otro.Title ?? ""; } catch { }
                try { ruta = otro.PathName ?? ""; } catch { }
                try { projectGuid = otro.ProjectInformation?.UniqueId ?? ""; } catch { }
                probes.Add(new Bribenia.Services.ModelProbe
                {
                    Nombre = nombre,
                    Ruta = ruta,
                    ProjectGuid = projectGuid,
                    Origen = Bribenia.Services.ModelOrigen.DocumentoAbierto,
                });
            }
        }
        catch (System.Exception ex)
        {
            Bribenia.Helpers.Logger.LogWarning("[OfertaEnlazado] No se pudieron describir los modelos abiertos: " + ex.Message);
        }
        return probes;
    }

    /// <summary>
    /// Loads a budget workbook and rebuilds the view model from its chapters and metadata. The
    /// feedback scope is disposed at method exit. The finally block clears both load flags on every
    /// path, including early returns and exceptions; the catch turns an exception into a status
    /// message.
    /// </summary>
    public void OpenLinkedFile(string filePath)
    {
        // Mensaje "Abriendo presupuesto…" mientras dura la apertura.
        using var _ = BeginOpeningFeedback(filePath);
        SuspendPresetHandler = true;
        _cargandoArchivo = true;
        try
        {
            // A single read returns chapters, metadata, accounts, planning entries, calendar and
            // active 5D columns; baselines, payment states and the diary are read separately from
            // the same path below.
            var (chapters, meta, accounts, loadedPlanning, calendar, columnas5DActivas) = _exportService.OpenFromFile(filePath);
            // An empty chapter list or a declined confirmation returns before anything is
            // assigned, so the budget already on screen stays as it was.
            if (chapters.Count == 0) { SuspendPresetHandler = false; return; }
            if (!ConfirmOpenIfNoBudgetMeta(meta)) { SuspendPresetHandler = false; return; }
            // Los estados de pago se cargan ANTES de RefreshBudgetTotals: el orden importa.
            LoadPaymentStatesFrom(filePath, meta, chapters);
            // Líneas base del archivo (_Baseline y _BaselineAPU): el próximo guardado las reescribe.
            _baselines.Clear();
            // Baselines from the file replace those of the previous budget, and no baseline is
            // active right after opening.
            _baselines.AddRange(_exportService.ReadBaselines(filePath));
            _activeBaseline = null;
            OnPropertyChanged(nameof(HasBaselines));
            LoadDiaryAndProgressHistoryFrom(filePath);
            // The project id is resolved from the stored id and the file path before legacy AI
            // store data is adopted under that id.
            CurrentProjectId = ProjectIdentityService.Resolve(meta.BribeniaProjectId, filePath);
            AiStoreMigration.AdoptLegacy(CurrentProjectId, filePath);
            // Chapters must be assigned here because the restorers below and ComputeFileOwnerMatch
            // read from the new collection.
            Chapters = new ObservableCollection<BudgetChapter>(chapters);
            RestoreCoefficientsFromMeta(meta);
            RestoreCoverFromMeta(meta);
            ProjectSquareMeters = meta.ProjectSquareMeters;
            LoadCustomFactorsFromJson(meta.CustomFactorsJson);
            _cashflowParams = Bribenia.Models.CashflowParams.FromJson(meta.CashflowJson);
            OnPropertyChanged(nameof(CashflowParams));
            LoadBudgetNotesFromJson(meta.BudgetNotesJson);

            // Cargar conversión de moneda desde meta guardada
            ConversionCurrencyName = meta.ConversionCurrencyName ?? string.Empty;
            ConversionCurrencyFactor = meta.ConversionCurrencyFactor;
            ShowInConversionCurrency = meta.ShowInConversionCurrency;
            // Client name and status are written straight to their backing fields and then
            // announced with explicit change notifications.
            _clientName = meta.ClientName ?? string.Empty;
            _projectStatus = meta.ProjectStatus ?? string.Empty;
            OnPropertyChanged(nameof(ClientName));
            OnPropertyChanged(nameof(ProjectStatus));
            _statusDate = ParseStatusDate(meta.StatusDate);
            OnPropertyChanged(nameof(StatusDate));

            CurrencyCode = meta.CurrencyCode;
            _createdDate = meta.CreatedDate ?? string.Empty;
            // From here on, the stripped path, not filePath, feeds the linked-models registry and
            // the shared links.
            CurrentFilePath = LinkingHelper.StripBackupSuffix(filePath);
            IsLinkedToModel = true;
            // La comparación con el modelo se hace por GUID; el nombre queda solo como referencia visual.
            _originalProjectId = meta.ProjectGuid ?? "";
            OnPropertyChanged(nameof(IsModelMismatch));
            _originalProjectName = meta.ProjectName ?? "";
            // The owner match is computed from the file's declared project GUID together with
            // every item gathered from the loaded chapters.
            _fileOwnerMatchesActiveDoc = ComputeFileOwnerMatch(
                meta.ProjectGuid, Chapters.SelectMany(c => c.GetAllItems()));
            LoadLinkedModelsRegistry(CurrentFilePath, meta);
            CargarLinksCompartidos(CurrentFilePath);
            // Cross-model warnings and both autosave suppressions are cleared so that flags from
            // the previous budget do not carry over.
            _crossModelWarnedSchedules.Clear();
            _autosaveSuppressedByForeignSync = false;
            _autosaveSuspendidoPorRecaptura = false;

            // Registrar en historial solo cuando el modelo es el real; con un id ajeno un link
            // falso persistiría de por vida.
            if (IsModelActionSafe && !string.IsNullOrEmpty(_projectGuid) && !string.IsNullOrEmpty(CurrentFilePath))
                RecentLinksService.RegisterFile(_projectGuid, CurrentFilePath);
            // Un archivo que pertenece a OTRO modelo se quita del historial de este modelo.
            else if (FileBelongsToAnotherModel
                && !string.IsNullOrEmpty(_projectGuid) && !string.IsNullOrEmpty(CurrentFilePath))
                RecentLinksService.UnregisterFile(_projectGuid, CurrentFilePath);

            // The first chapter is selected only when the file produced at least one.
            Accounts = new ObservableCollection<AccountingAccount>(accounts);
            if (Chapters.Count > 0) SelectedChapter = Chapters[0];

            // Recalcular costos de cada partida
            foreach (var ch in Chapters)
                foreach (var item in ch.GetAllItems())
                    item.RefreshCosts();

            // _ResourceCodes guarda solo el número: el prefijo (MA, MO, EQ, SC) sale de la clase del recurso.
            foreach (var r in AllResources().Where(r => r.CodeNumber > 0 && r.CodePrefix.Length == 0)) r.CodePrefix = PrefixFor(r);
            // Code repair runs in this order: rebuild counters from existing codes, assign codes
            // where missing, deduplicate, resolve code-name conflicts. Totals are refreshed only
            // after that, and linked element ids are then recaptured for the opening.
            RebuildResourceCodeCounters();
            AssignAllMissingResourceCodes();
            DeduplicateResourceCodes();
            ResolveCodeNameConflicts();
            RefreshBudgetTotals();
            RecaptureAllLinkedElementIds(MotivoDeRecaptura.Apertura);

            // Diagnósticos y pre-cache solo si el archivo es de este modelo.
            if (IsModelActionSafe)
            {
                LogOrphanMergeDiagnostics();
                PrecacheLinkedSchedules();
            }
            else
                Bribenia.Helpers.Logger.LogWarning(
                    $"[Modelos] OpenLinkedFile: el archivo declara el modelo " +
                    $"'{_originalProjectId}' y el de esta ventana es '{_projectGuid}'. Probable cruce " +
                    $"de RecentLinks (se auto-abrió un presupuesto que no es de este modelo). Sin " +
                    $"pre-cache ni diagnóstico; la recaptura corrió por vínculo.");
            // Legacy-link repair, broken-link detection and stale-quantity detection act on the
            // active model, so they run only when IsModelActionSafe. A failure in stale detection
            // is logged without aborting the open.
            if (IsModelActionSafe)
            {
                // The stopwatch only measures the repair so that its duration can be logged.
                var sReparar = System.Diagnostics.Stopwatch.StartNew();
                SyncService.RepairLegacyLinks(AllLinkedItemsDelDuenio().ToList(), _doc, _scheduleService);
                sReparar.Stop();
                Bribenia.Helpers.Logger.Log($"[OpenLinked] RepairLegacyLinks tardo {sReparar.ElapsedMilliseconds}ms.");
                DetectBrokenLinks();
                try { if (_doc != null && _scheduleService != null) StaleQuantityService.DetectAll(_doc, _scheduleService, AllLinkedItemsDelDuenio()); }
                catch (Exception staleEx) { Bribenia.Helpers.Logger.LogWarning("[OpenLinked] DetectAll falló: " + staleEx.Message); }
            }
            else
                Bribenia.Helpers.Logger.LogWarning("[OpenLinked] Reparación/diagnóstico de vínculos SALTADOS: el archivo no es de este modelo (ver el aviso de recaptura de arriba).");

            // The message starts from the localized opened text, and the stored chapter ids can
            // extend it; the lambda lets ChapterIdSheet format further localized keys itself.
            StatusMessage = ChapterIdSheet.EstadoAlTerminarDeAbrir(string.Format(L10n.Get("L_Sta_AbiertoVinculado"), Path.GetFileName(filePath)),
                meta.ChapterIds, (clave, args) => string.Format(L10n.Get(clave), args));
            // Planning and its undo stack are emptied before the restore decision, so a file
            // without planning never shows the previous budget's entries.
            PlanningEntries = new ObservableCollection<PlanningEntry>();
            ClearPlanningUndo();
            // Restaurar la planificación y el calendario del libro; si no corresponde, calendario por defecto.
            if (RestauracionAlAbrir.HayQueRestaurar(loadedPlanning.Count,
                                                    calendar != null))
            {
                // This branch is taken only when RestauracionAlAbrir, given the entry count and
                // whether a calendar was read, says to restore; otherwise the default calendar is
                // set.
                var sPlan = System.Diagnostics.Stopwatch.StartNew();
                RestorePlanning(loadedPlanning, calendar, true);
                sPlan.Stop();
                Bribenia.Helpers.Logger.Log($"[OpenLinked] RestorePlanning ({loadedPlanning.Count} entries) tardo {sPlan.ElapsedMilliseconds}ms.");
            }
            else
                RestablecerCalendarioPorDefecto();
            // The planning-views notice depends only on the file having no entries, independent of
            // which restore branch ran.
            if (loadedPlanning.Count == 0) AvisarVistasDePlanificacion();

            // 5D column visibility comes from the saved columns combined with the premium flag.
            Show5DCols = RestauracionAlAbrir.Columnas5DAlAbrir(columnas5DActivas,
                IsPremium);

            Bribenia.Helpers.Logger.Log("[OpenLinked] Apertura completa.");
        }
        catch (Exception ex) { StatusMessage = string.Format(L10n.Get("L_Sta_ErrorAbrir"), ex.Message); Bribenia.Helpers.Logger.LogError("[OpenLinked] Error", ex); }
        finally { SuspendPresetHandler = false; _cargandoArchivo = false; }
    }

    // Métodos públicos para ejecutar desde fuera del VM
    public void ExecuteLoadBudgetPublic() => ExecuteLoadBudget();
    /// <summary>
    /// Public wrappers let code outside the view model trigger the private load and save-as
    /// commands.
    /// </summary>
    public void ExecuteSaveAsPublic() => ExecuteSaveAs();
    /// <summary>
    /// The dialog opens in DefaultBudgetFolder with a default name of the suggested name, an
    /// underscore and today's date in yyyyMMdd form.
    /// </summary>
    public void ExecuteSaveAsWithName(string suggestedName)
    {
        // Se guarda en la carpeta de presupuestos; se crea si no existe.
        Directory.CreateDirectory(DefaultBudgetFolder);
        // El nombre sugerido lleva la fecha de hoy.
        var saveDialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Excel Presupuesto (*.xlsx)|*.xlsx",
            DefaultExt = ".xlsx",
            InitialDirectory = DefaultBudgetFolder,
            FileName = $"{suggestedName}_{DateTime.Now:yyyyMMdd}"
        };
        // A cancelled dialog returns before the identity or the current path changes.
        if (saveDialog.ShowDialog() != true) return;
        // The new identity is applied before CurrentFilePath is set and before the save writes the
        // file.
        ApplySaveAsIdentity(saveDialog.FileName);
        CurrentFilePath = saveDialog.FileName;
        // _hasUnsavedChanges, read after this save, tells whether the write actually persisted.
        SaveToCurrentFile(true);
        // Solo se purga el archivo de recuperación cuando el guardado persistió de verdad.
        if (!_hasUnsavedChanges) TryDeleteNoPathRecoveryFile();
    }

    /// <summary>
    /// The window receives the view model's own Accounts and Chapters collections, and the call
    /// blocks until it closes.
    /// </summary>
    private void ExecuteShowAccountManager()
    {
        var accountManager = new Bribenia.Views.AccountManagerWindow(Accounts, Chapters);
        accountManager.ShowDialog();
    }

    /// <summary>
    /// Replaces the budget with the bundled template, extracting it first and then importing it
    /// reorganised. A missing template or an empty import leaves Chapters unchanged and shows a
    /// status message. Otherwise the old chapters are saved for undo before the swap.
    /// </summary>
    private void ExecuteUseBuiltInTemplate()
    {
        try
        {
            var ext = _templateService.ExtractBuiltInTemplate();
            if (ext == null)
            {
                StatusMessage = L10n.Get("L_Sta_PlantillaNoEncontrada");
                return;
            }
            var chapters = _templateService.ImportAndReorganize(ext);
            if (chapters.Count == 0) { StatusMessage = L10n.Get("L_Sta_SinDatos"); return; }
            _undoManager.SaveState(Chapters, "ExecuteUseBuiltInTemplate");
            Chapters = new ObservableCollection<BudgetChapter>(chapters);
            if (Chapters.Count > 0) SelectedChapter = Chapters[0];
            RefreshBudgetTotals();
            // The count sums GetAllItems over every root chapter of the loaded template.
            var count = Chapters.SelectMany(c => c.GetAllItems()).Count();
            StatusMessage = string.Format(L10n.Get("L_Sta_PlantillaCargada"), count);
        }
        catch (Exception ex) { StatusMessage = string.Format(L10n.Get("L_Sta_Error"), ex.Message); Bribenia.Helpers.Logger.LogError("[Template]", ex); }
    }

    private void ExecuteLoadTemplate()
    {
        // Trial mode blocks the import before any file dialog is shown.
        if (_isTrialMode)
        {
            Dialogs.Show(L10n.Get("L_Msg_ImportTrial"), L10n.Get("L_Msg_FuncionTrial"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var fileDialog = new OpenFileDialog { Filter = "Plantilla Excel (*.xls;*.xlsx)|*.xls;*.xlsx", Title = L10n.Get("L_Dlg_CargarPlantillaPpto") };
        if (fileDialog.ShowDialog() != true) return;
        try
        {
            var chapters = _exportService.ImportTemplate(fileDialog.FileName, true);
            if (chapters.Count == 0) { StatusMessage = L10n.Get("L_Sta_SinDatosPlantilla"); return; }
            // The undo snapshot is taken only after a non-empty import, so a failed or empty
            // import leaves no undo entry.
            _undoManager.SaveState(Chapters, "ExecuteLoadTemplate");
            Chapters = new ObservableCollection<BudgetChapter>(chapters);
            if (Chapters.Count > 0) SelectedChapter = Chapters[0];
            RefreshBudgetTotals();
            var count = Chapters.SelectMany(c => c.GetAllItems()).Count();
            // The message reports the number of root chapters followed by the total number of
            // items.
            StatusMessage = string.Format(L10n.Get("L_Sta_PlantillaCargadaImport"), Chapters.Count, count);
        }
        catch (Exception ex) { StatusMessage = string.Format(L10n.Get("L_Sta_ErrorCargarPlantilla"), ex.Message); Bribenia.Helpers.Logger.LogError("[Template] Error", ex); }
    }

    private void ExecuteSaveTemplate()
    {
        // The default name is Plantilla_ followed by the document title, or Plantilla_Proyecto
        // when there is no document.
        var fileDialog = new SaveFileDialog { Filter = "Plantilla Excel (*.xlsx)|*.xlsx", DefaultExt = ".xlsx", FileName = "Plantilla_" + (_doc?.Title ?? "Proyecto") };
        if (fileDialog.ShowDialog() != true) return;
        try
        {
            // Quantities are zeroed so the template is written without quantities, and the saved
            // values are put back afterwards, even when the export fails. The dictionary is keyed
            // by item reference.
            var savedQuantities = new Dictionary<BudgetItem, double>();
            // The dirty flag is captured before quantities are zeroed, and the finally restores it
            // with each quantity, so the temporary zeroing leaves the unsaved state as it was.
            bool sinGuardar = HasUnsavedChanges;
            foreach (var ch in Chapters) foreach (var item in ch.GetAllItems()) { savedQuantities[item] = item.Quantity; item.Quantity = 0; }
            // If the export throws, the finally still restores the quantities, and the exception
            // then reaches the outer catch, which sets the status message.
            try { _exportService.ExportToExcel(Chapters, _doc?.Title ?? "Plantilla", fileDialog.FileName, 0, 0, 0); }
            finally { foreach (var kvp in savedQuantities) kvp.Key.Quantity = kvp.Value; HasUnsavedChanges = sinGuardar; }
            StatusMessage = string.Format(L10n.Get("L_Sta_PlantillaGuardada"), Path.GetFileName(fileDialog.FileName));
        }
        catch (Exception ex) { StatusMessage = string.Format(L10n.Get("L_Sta_ErrorGuardarPlantilla"), ex.Message); Bribenia.Helpers.Logger.LogError("[Template] Error saving", ex); }
    }

    private void ExecuteNewBudget()
    {
        // Confirmation is asked only when some chapter holds items; an empty budget is replaced
        // without a prompt.
        bool hasItems = Chapters.Sum(c => c.ItemCount) > 0;
        if (hasItems && Dialogs.Show(L10n.Get("L_Msg_PerderaPpto"), L10n.Get("L_Msg_NuevoPpto"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        // Nuevo presupuesto: se parte de cero (historial + avance reseteados)
        _undoManager.Reset();
        // The new budget has a single selected chapter with code 01 named General, with no project
        // id and no file path.
        Chapters = new ObservableCollection<BudgetChapter>();
        Chapters.Add(new BudgetChapter { Code = "01", Name = "General" });
        SelectedChapter = Chapters[0];
        CurrentProjectId = string.Empty;
        CurrentFilePath = null;
        // Las notas son estado del presupuesto: se vacían.
        BudgetNotesTracker.UntrackAll();
        // Notes are untracked before the list is cleared, and HasBudgetNotes is raised so bound
        // views update.
        _budgetNotes.Clear(); OnPropertyChanged(nameof(HasBudgetNotes));
        // El diario también es estado del presupuesto; se avisa para que la ventana quede sincronizada.
        DiaryEntries.Clear();
        DiaryChanged?.Invoke();
        // Estado de pago por partida e historial de avance se reinician.
        PaymentStates.Clear();
        ProgressHistory.Clear();
        // The material set is replaced with an empty list and the alternatives-load flag is
        // cleared for the new budget.
        MaterialesDelSet = new List<Bribenia.Services.MaterialSetSheet.Entrada>();
        IntentoCargarAlternativas = false;
        // Líneas base: son estado de PRESUPUESTO.
        _baselines.Clear();
        _activeBaseline = null;
        OnPropertyChanged(nameof(HasBaselines));
        OnPropertyChanged(nameof(ActiveBaseline));
        OnPropertyChanged(nameof(BaselineComparisonSummary));
        PlanningEntries = new ObservableCollection<PlanningEntry>();
        ClearPlanningUndo(); // un presupuesto nuevo no arrastra la pila de ajustes del anterior.
        // Default calendar and an empty status date complete the planning reset, and
        // PlanningDataChanged then notifies listeners once.
        RestablecerCalendarioPorDefecto();
        _statusDate = null;
        OnPropertyChanged(nameof(StatusDate));
        PlanningDataChanged?.Invoke();
        // Model identity goes back to empty with the owner match set to true, and IsModelMismatch
        // is re-announced after its source field changes.
        _originalProjectId = ""; OnPropertyChanged(nameof(IsModelMismatch));
        _originalProjectName = ""; _fileOwnerMatchesActiveDoc = true;
        _crossModelWarnedSchedules.Clear();
        _autosaveSuppressedByForeignSync = false;
        _autosaveSuspendidoPorRecaptura = false;
        ResetLinkedModelsRegistry();
        IsLinkedToModel = true;               // presupuesto vacío → modelo limpio, sin recordatorio
        // Overhead, profit and tax go to zero through their backing fields, each followed by its
        // own notification.
        _overheadPercent = 0; _profitPercent = 0; _taxPercent = 0;
        OnPropertyChanged(nameof(OverheadPercent)); OnPropertyChanged(nameof(ProfitPercent)); OnPropertyChanged(nameof(TaxPercent));
        // Personalización de portada también se resetea al crear un presupuesto nuevo
        _coverEnabled = false; _coverShowTotal = true;
        // Cover overrides and images are cleared along with the flags above, and only the bound
        // cover properties are re-announced.
        _coverCompanyOverride = ""; _coverContactOverride = "";
        _cover3DImageBytes = null; _coverLogoOverrideBytes = null;
        _coverBandColorOverride = ""; _coverAccentColorOverride = "";
        OnPropertyChanged(nameof(CoverEnabled)); OnPropertyChanged(nameof(CoverShowTotal));
        OnPropertyChanged(nameof(CoverCompanyOverride)); OnPropertyChanged(nameof(CoverContactOverride));
        OnPropertyChanged(nameof(CoverBandColorOverride)); OnPropertyChanged(nameof(CoverAccentColorOverride));
        // Cashflow parameters and the EdpMeta object are replaced with fresh default instances.
        _cashflowParams = new Bribenia.Models.CashflowParams();
        OnPropertyChanged(nameof(CashflowParams));
        _edpMeta = new Bribenia.Models.EdpMeta();
        OnPropertyChanged(nameof(EdpMeta));
        // Coefficient totals are refreshed before budget totals.
        RefreshCoefficientTotals();
        RefreshBudgetTotals();
        StatusMessage = L10n.Get("L_Sta_NuevoPptoCreado");
    }

    /// <summary>
    /// Adds an item to the selected chapter, placed relative to the owner of the selected tree item
    /// and given the localized default name; nothing happens when no chapter is selected.
    /// </summary>
    private void ExecuteAddManualItem()
    {
        var target = SelectedChapter;
        if (target == null) return;
        CreateItemInChapter(target, SelectedTreeItemOwner(), L10n.Get("L_Hierarchy_NewItemName"));
    }

    private void ExecuteAddChapter() => CreateRootChapterAfterSelection();
    /// <summary>
    /// A subchapter is created only inside a selected chapter.
    /// </summary>
    private void ExecuteAddSubChapter() { var t = SelectedChapter; if (t != null) CreateSubChapterInside(t); }
    /// <summary>Crea un capítulo inmediatamente después de <paramref name="target"/>.</summary>
    public void InsertSubChapterRelative(BudgetChapter target) => CreateChapterAfter(target);

    /// <summary>
    /// Removes the selected chapter, whether it is a root chapter or nested, with confirmation only
    /// when it holds items.
    /// </summary>
    private void ExecuteRemoveChapter()
    {
        if (SelectedChapter == null) return;
        // With one root chapter selected, Count is 1 and Contains is true, so removal is refused;
        // a subchapter selected in that same budget passes because Contains is false.
        if (Chapters.Count <= 1 && Chapters.Contains(SelectedChapter)) { StatusMessage = L10n.Get("L_Sta_NoEliminarUltimoCap"); return; }
        if (SelectedChapter.ItemCount > 0 &&
            Dialogs.Show(string.Format(L10n.Get("L_Msg_CapituloTiene"), SelectedChapter.DisplayName, SelectedChapter.ItemCount),
                L10n.Get("L_Msg_Confirmar"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // The undo snapshot is taken only after the guard and the confirmation have passed.
        _undoManager.SaveState(Chapters, "ExecuteRemoveChapter");
        // The display name is captured before removal so the status message can still use it.
        var name = SelectedChapter.DisplayName;
        // Removing a root chapter selects the first remaining root. Otherwise every chapter from
        // GetAllChapters is searched, and the parent whose SubChapters held the chapter becomes
        // selected.
        if (Chapters.Remove(SelectedChapter)) SelectedChapter = Chapters.FirstOrDefault();
        else
        {
            // Buscar en subcapítulos
            bool removed = false;
            foreach (var ch in Chapters)
            {
                foreach (var sub in ch.GetAllChapters())
                {
                    if (sub.SubChapters.Remove(SelectedChapter)) { SelectedChapter = sub; removed = true; break; }
                }
                if (removed) break;
            }
        }
        // Both branches end by renumbering the root list, syncing the planning order and
        // refreshing totals.
        RenumberSiblings(Chapters, "");
        SyncPlanningOrderToBudget();
        RefreshBudgetTotals();
        HasUnsavedChanges = true;
        StatusMessage = string.Format(L10n.Get("L_Sta_CapituloEliminado"), name);
    }

    /// <summary>
    /// The trial item limit is checked before the undo snapshot. The clone gets a copy suffix, goes
    /// at the index computed from the original's position, and becomes the selection after
    /// renumbering; ItemMoved is raised with the clone.
    /// </summary>
    private void ExecuteDuplicateItem()
    {
        if (SelectedBudgetItem == null || SelectedChapter == null) return;
        if (!CheckTrialLimit("item")) return;
        _undoManager.SaveState(Chapters, "ExecuteDuplicateItem");
        var clone = SelectedBudgetItem.Clone();
        ItemCopyHelper.ApplyCopySuffix(clone);
        int idx = ItemCopyHelper.ComputeInsertIndex(SelectedChapter.Items, SelectedBudgetItem);
        SelectedChapter.Items.Insert(idx, clone);
        RenumberChapter(SelectedChapter);
        RefreshBudgetTotals();
        HasUnsavedChanges = true;
        SelectedBudgetItem = clone;
        StatusMessage = string.Format(L10n.Get("L_Sta_PartidaDuplicada"), clone.DisplayName);
        ItemMoved?.Invoke(clone);
    }

    /// <summary>
    /// Builds a modal move dialog in code, with a search box over a watermark, a list of flattened
    /// chapters and a Move button. The chosen chapter is passed to MoveItemToChapter with -1 as the
    /// position.
    /// </summary>
    private void ExecuteMoveToChapter()
    {
        if (SelectedBudgetItem == null || SelectedChapter == null) return;

        // Aplanar capítulos en orden jerárquico (raíz + subcapítulos recursivos)
        // excluyendo el capítulo origen — todos son destinos válidos, incluso los vacíos.
        var flat = ChapterHierarchyHelper.Flatten(Chapters, SelectedChapter);
        if (flat.Count == 0) return;

        // Lista filtrable con búsqueda de teclado.
        var dlg = new Window { Title = L10n.Get("L_Dlg_MoverCapitulo"), Width = 420, Height = 460, WindowStartupLocation = WindowStartupLocation.CenterScreen, ResizeMode = ResizeMode.NoResize };
        // The owner is set through interop with the handle from DialogOwner, so the dialog is
        // owned by that host window.
        new System.Windows.Interop.WindowInteropHelper(dlg).Owner = DialogOwner.ResolveOwnerHandle();
        var dock = new System.Windows.Controls.DockPanel { Margin = new Thickness(12) };
        var label = new System.Windows.Controls.TextBlock { Text = string.Format(L10n.Get("L_Txt_MoverPartidaA"), SelectedBudgetItem.DisplayName), Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
        System.Windows.Controls.DockPanel.SetDock(label, System.Windows.Controls.Dock.Top);
        dock.Children.Add(label);

        var searchPanel = new System.Windows.Controls.Grid { Margin = new Thickness(0, 0, 0, 6) };
        var searchBox = new System.Windows.Controls.TextBox { Padding = new Thickness(8, 5, 8, 5), FontSize = 12 };
        var watermark = new System.Windows.Controls.TextBlock { Text = L10n.Get("L_Wm_BuscarCapitulo"), Foreground = System.Windows.Media.Brushes.Gray, FontStyle = FontStyles.Italic, FontSize = 12, IsHitTestVisible = false, Margin = new Thickness(10, 6, 0, 0) };
        searchPanel.Children.Add(searchBox);
        searchPanel.Children.Add(watermark);
        System.Windows.Controls.DockPanel.SetDock(searchPanel, System.Windows.Controls.Dock.Top);
        dock.Children.Add(searchPanel);

        // IsDefault makes Enter press Move.
        var btnMove = new System.Windows.Controls.Button { Content = L10n.Get("L_Btn_Mover"), Width = 90, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0), IsDefault = true };
        System.Windows.Controls.DockPanel.SetDock(btnMove, System.Windows.Controls.Dock.Bottom);
        dock.Children.Add(btnMove);

        var listBox = new System.Windows.Controls.ListBox { FontSize = 12 };
        // currentFiltered always matches the ListBox rows one to one, so a selected index maps
        // straight back to its chapter.
        var currentFiltered = flat;

        void Rebuild(string filter)
        {
            // Términos separados por espacio: todos deben aparecer, en cualquier orden.
            var terms = BudgetSearch.SplitTerms(filter);
            // If SplitTerms yields mur and 02, a chapter named Muros with code 02.01 is kept,
            // because each term appears in the name or the code.
            currentFiltered = flat
                .Where(t => terms.Length == 0 || terms.All(term =>
                    (t.Chapter.DisplayName ?? "").Contains(term, StringComparison.OrdinalIgnoreCase) ||
                    (t.Chapter.Code ?? "").Contains(term, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            listBox.Items.Clear();
            foreach (var (_, indent, ch) in currentFiltered)
            {
                // A row with an empty indent gets the arrow alone; a deeper row gets its indent, a
                // space and then the arrow.
                var prefix = string.IsNullOrEmpty(indent) ? "↳ " : indent + " ↳ ";
                listBox.Items.Add(new System.Windows.Controls.TextBlock
                {
                    Text = prefix + ch.DisplayName,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
            }
            // The first match is preselected, so Enter moves to it without a click.
            if (listBox.Items.Count > 0) listBox.SelectedIndex = 0;
        }
        Rebuild("");
        searchBox.TextChanged += (s, e) =>
        {
            // The watermark shows only while the search box is empty.
            watermark.Visibility = string.IsNullOrEmpty(searchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            Rebuild(searchBox.Text);
        };

        dock.Children.Add(listBox);
        // Closing the window any other way leaves DialogResult unset, so ShowDialog is not true
        // and nothing moves.
        btnMove.Click += (s, e) => dlg.DialogResult = true;
        dlg.Content = dock;

        // An empty filtered list leaves SelectedIndex at -1, which returns here without moving.
        if (dlg.ShowDialog() != true || listBox.SelectedIndex < 0 || listBox.SelectedIndex >= currentFiltered.Count) return;
        var target = currentFiltered[listBox.SelectedIndex].Chapter;
        MoveItemToChapter(SelectedBudgetItem!, target, -1);
    }

    /// <summary>
    /// IndexOf returns -1 for an item that is not directly in SelectedChapter.Items, which disables
    /// both move commands.
    /// </summary>
    private bool CanMoveItemUp()
    {
        if (SelectedBudgetItem == null || SelectedChapter == null) return false;
        int idx = SelectedChapter.Items.IndexOf(SelectedBudgetItem);
        return idx > 0;
    }

    private bool CanMoveItemDown()
    {
        if (SelectedBudgetItem == null || SelectedChapter == null) return false;
        int idx = SelectedChapter.Items.IndexOf(SelectedBudgetItem);
        // With three items, indices 0 and 1 can move down and index 2 cannot.
        return idx >= 0 && idx < SelectedChapter.Items.Count - 1;
    }

    /// <summary>
    /// Moves the item one place up and renumbers the chapter.
    /// </summary>
    private void ExecuteMoveItemUp()
    {
        if (SelectedBudgetItem == null || SelectedChapter == null) return;
        int idx = SelectedChapter.Items.IndexOf(SelectedBudgetItem);
        if (idx <= 0) return;
        SelectedChapter.Items.Move(idx, idx - 1);
        RenumberChapter(SelectedChapter);
        // Mantiene la planificación en el mismo orden que el presupuesto.
        SyncPlanningOrderToBudget();
        // Both commands' CanExecute are then re-evaluated because the item's position changed, and
        // ItemMoved is raised last.
        HasUnsavedChanges = true;
        (MoveItemUpCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (MoveItemDownCommand as RelayCommand)?.RaiseCanExecuteChanged();
        ItemMoved?.Invoke(SelectedBudgetItem);
    }
}
