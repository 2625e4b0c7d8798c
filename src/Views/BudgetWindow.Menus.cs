/*
 * Menu and context-menu handlers for the budget window, plus a small schedule exporter at the end.
 * Most handlers read the window's view-model `Vm` and ask the user through `Ask`, `AskNumber` or a
 * dialog. They then call a view-model method, or run one of its commands through `ExecuteShortcut`
 * after `SelectShortcutTarget` has pointed the view-model at the right-clicked node. Handlers that
 * read or export the budget first call `CommitFocusedEdit`, so a half-typed cell value is
 * included. Several bulk edits save an undo state before changing anything and then set
 * `HasUnsavedChanges`. Export and model-query failures are logged and shown in a dialog instead of
 * escaping the handler.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Bribenia.Helpers;
using Bribenia.Models;
using Bribenia.Services;
using Bribenia.ViewModels;
using Microsoft.Win32;

namespace Bribenia.Views
{
    public partial class BudgetWindow
    {
        // =====================================================================
        // ARCHIVO Y EXPORTACIONES
        // =====================================================================

        private void DownloadTemplate_Click(object sender, RoutedEventArgs e) => ExecuteShortcut(Vm.SaveTemplateCommand);

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // Commit first so a value still being typed in the grid is part of the exported
            // report.
            CommitFocusedEdit();
            var vm = Vm;
            var dlg = new ExportDialog(vm) { Owner = this };
            // Closing or cancelling the export dialog ends the handler before any file is chosen.
            if (dlg.ShowDialog() != true) return;
            // El PDF del presupuesto no viene en esta versión.
            if (dlg.Format == ExportDialog.ExportFormat.Pdf) { NotIncluded(sender); return; }
            // The suggested file name is the project document title; the dialog adds the `.xlsx`
            // extension.
            var save = new SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", DefaultExt = ".xlsx", FileName = vm.ProjectDocTitle };
            if (save.ShowDialog(this) != true) return;
            try
            {
                // Un reporte nunca se escribe sobre el presupuesto abierto ni sobre otro presupuesto editable.
                WorkbookExportTargetGuard.AssertCanExport(save.FileName, vm.CurrentFilePath);
                // Level, analysis, cover and currency conversion all come from the choices made in
                // the export dialog, so the report matches what the user picked there.
                vm.ExportReport(save.FileName, dlg.Level, dlg.IncludeAnalysis, dlg.IncludeCover, dlg.ExportCurrencyFactor, dlg.ExportCurrencyName);
                vm.StatusMessage = string.Format(L10n.Get("L_Sta_Exportado"), System.IO.Path.GetFileName(save.FileName));
            }
            catch (Exception ex)
            {
                // The error is both logged and shown, and the status bar keeps its previous
                // message because the success line is never reached.
                Logger.LogError("[Export]", ex);
                Dialogs.Show(string.Format(L10n.Get("L_Sta_Error"), ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExportInteractiveHtml_Click(object sender, RoutedEventArgs e)
        {
            CommitFocusedEdit();
            // The HTML export has no options dialog; its depth is fixed at the item (`Partidas`)
            // level.
            var save = new SaveFileDialog { Filter = "HTML (*.html)|*.html", DefaultExt = ".html", FileName = Vm.ProjectDocTitle };
            if (save.ShowDialog(this) != true) return;
            try { Vm.ExportarHtmlInteractivo(save.FileName, HtmlExportDepth.Partidas); }
            catch (Exception ex) { Logger.LogError("[Html]", ex); Dialogs.Show(string.Format(L10n.Get("L_Sta_Error"), ex.Message)); }
        }

        /// <summary>
        /// Exporta el cronograma de la alternativa en curso al formato de intercambio (Excel o CSV),
        /// a partir de la instantánea de revisión de la planificación.
        /// </summary>
        private void ExportSchedule_Click(object sender, RoutedEventArgs e)
        {
            CommitFocusedEdit();
            // Two filters are offered; the chosen one decides the writer, not the extension typed
            // by the user.
            var save = new SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx|CSV (*.csv)|*.csv", DefaultExt = ".xlsx", FileName = Vm.ProjectDocTitle + "_cronograma" };
            if (save.ShowDialog(this) != true) return;
            // `FilterIndex` is 1-based: 1 is the Excel filter and 2 is the CSV filter. Picking
            // "CSV (*.csv)" gives index 2 and the CSV exchange writer; anything else writes Excel.
            var format = save.FilterIndex == 2 ? PlanningScheduleExportFormat.ExchangeCsv : PlanningScheduleExportFormat.ExchangeExcel;
            try
            {
                // Writes a snapshot of the current planning, so later edits do not affect a file
                // already written.
                PlanningScheduleExport.Write(Vm, format, save.FileName);
                Vm.StatusMessage = string.Format(L10n.Get("L_Sta_Exportado"), System.IO.Path.GetFileName(save.FileName));
            }
            catch (Exception ex)
            {
                Logger.LogError("[Cronograma]", ex);
                Dialogs.Show(string.Format(L10n.Get("L_Sta_Error"), ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The cover page dialog is modal and owned by this window; its result is not checked.
        /// </summary>
        private void ShowCoverPage_Click(object sender, RoutedEventArgs e) => new CoverPageDialog(Vm) { Owner = this }.ShowDialog();

        /// <summary>El cronograma de la planificación, en una ventana propia que sigue sus cambios.</summary>
        private void ShowCronograma_Click(object sender, RoutedEventArgs e)
        {
            CommitFocusedEdit();
            // The schedule window is modeless, so the budget stays usable while it is open;
            // `ShowItem` is passed as its callback into this window.
            new CronogramaWindow(Vm, ShowItem) { Owner = this }.Show();
        }

        /// <summary>El cliente del presupuesto y, si se eligió, la plantilla (la de archivo sigue con su bloqueo de prueba).</summary>
        private void SeleccionCliente_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new ClientTemplateDialog(Vm, Label(sender)) { Owner = this };
            // Only a confirmed dialog that also produced a template command runs it; confirming
            // without a template only keeps the client choice.
            if (dlg.ShowDialog() == true && dlg.Plantilla is { } plantilla) ExecuteShortcut(plantilla);
        }

        /// <summary>Abre otro presupuesto del mismo modelo (el diálogo de abrir del view-model) en una ventana nueva.</summary>
        private void OpenInNewWindow_Click(object sender, RoutedEventArgs e) => OpenInNewWindow(vm => vm.ExecuteLoadBudgetPublic());

        /// <summary>Lo que <paramref name="abrir"/> carga en un view-model del mismo modelo se muestra en una ventana nueva.</summary>
        private void OpenInNewWindow(Action<BudgetViewModel> abrir)
        {
            // A fresh view-model bound to the same model, so a failed open leaves this window's
            // budget untouched.
            var vm = Vm.ParaElMismoModelo();
            // Remembered so the code below can tell whether the open attempt wrote a new status
            // message.
            string antes = vm.StatusMessage;
            abrir(vm);
            // A non-null file path is taken as proof that something was loaded; only then is a
            // window created.
            if (vm.CurrentFilePath != null) ShowInNewWindow(vm);
            // Lo que no se pudo abrir se cuenta en esta ventana: la nueva no llega a mostrarse.
            else if (vm.StatusMessage != antes) Vm.StatusMessage = vm.StatusMessage;
        }

        /// <summary>
        /// An empty window on the same model, with no file loaded.
        /// </summary>
        private void NewWindow_Click(object sender, RoutedEventArgs e) => ShowInNewWindow(Vm.ParaElMismoModelo());

        /// <summary>Otra ventana de presupuesto, con el mismo dueño que esta; queda en el menú "Ventanas".</summary>
        private void ShowInNewWindow(BudgetViewModel vm)
        {
            var window = new BudgetWindow(vm);
            // The new window gets this window's native owner handle rather than this window as
            // owner. It is a sibling rather than a child, so closing this window does not close
            // it.
            new System.Windows.Interop.WindowInteropHelper(window).Owner = new System.Windows.Interop.WindowInteropHelper(this).Owner;
            window.Show();
        }

        // =====================================================================
        // AJUSTES
        // =====================================================================

        private void SetCurrency_Click(object sender, RoutedEventArgs e)
        {
            // Only menu items whose header is a plain string act as currency choices; any other
            // sender is ignored.
            if (sender is not MenuItem mi || mi.Header is not string code) return;
            Vm.CurrencyCode = code.Trim();
            Vm.HasUnsavedChanges = true;
        }

        /// <summary>
        /// Switches the UI language; the change is made through `L10n.Current` and does not mark
        /// the budget as changed.
        /// </summary>
        private void LanguageEs_Click(object sender, RoutedEventArgs e) => L10n.Current = "es";
        private void LanguageEn_Click(object sender, RoutedEventArgs e) => L10n.Current = "en";

        private void IvaLabel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A cancelled prompt gives null and a negative percent is rejected; in both cases the
            // tax stays as it was.
            if (AskNumber("IVA %", Vm.TaxPercent) is { } v && v >= 0) { Vm.TaxPercent = v; Vm.HasUnsavedChanges = true; }
        }

        private void AddCustomFactor_Click(object sender, RoutedEventArgs e)
        {
            var name = Ask(Label(sender));
            // Both the name and the percent must be given. For example, the name "Overhead" and a
            // percent of 5 add a factor named "Overhead" at 5; cancelling the percent prompt adds
            // nothing.
            if (string.IsNullOrWhiteSpace(name) || AskNumber(name + " %", 0) is not { } pct) return;
            Vm.CustomFactors.Add(new BudgetCustomFactor { Name = name.Trim(), Percent = pct });
            Vm.HasUnsavedChanges = true;
        }

        private void AddBudgetNote_Click(object sender, RoutedEventArgs e)
        {
            var text = Ask(Label(sender));
            if (string.IsNullOrWhiteSpace(text)) return;
            // Blank notes are dropped and kept notes are trimmed, so "  paint  " is stored as
            // "paint".
            Vm.BudgetNotes.Add(new BudgetNote { Text = text.Trim() });
            Vm.HasUnsavedChanges = true;
        }

        private void CleanQuantities_Click(object sender, RoutedEventArgs e)
        {
            // Anything other than Yes leaves every quantity as it was.
            if (Dialogs.Show(L10n.Get("L_Msg_LimpiarCantidades"), Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // One undo state is saved before the loop, so a single undo restores all zeroed
            // quantities at once.
            Vm.SaveUndoState();
            // Items are collected through `GetAllItems` on each top-level chapter and each
            // quantity is set to 0.
            foreach (var item in Vm.Chapters.SelectMany(c => c.GetAllItems())) item.Quantity = 0;
            Vm.HasUnsavedChanges = true;
        }

        /// <summary>Quita a cada partida su vínculo con tablas y elementos del modelo (las cantidades quedan).</summary>
        private bool UnlinkAll()
        {
            // Returns false when the user declines, so callers can skip their own follow-up steps.
            if (Dialogs.Show(L10n.Get("L_Msg_DesvincularTodo"), Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return false;
            Vm.SaveUndoState();
            // Only the link identity is cleared; quantities and prices are left as they are.
            foreach (var item in Vm.Chapters.SelectMany(c => c.GetAllItems())) item.ClearResidualLinkIdentity();
            Vm.HasUnsavedChanges = true;
            return true;
        }

        private void UnlinkAllFromRevit_Click(object sender, RoutedEventArgs e) => UnlinkAll();

        private void ResetForNewProject_Click(object sender, RoutedEventArgs e)
        {
            // Nuevo contrato: todo desvinculado y sin proyecto de origen.
            if (UnlinkAll()) Vm.CurrentProjectId = string.Empty;
        }

        // =====================================================================
        // DATOS DEL MODELO
        // =====================================================================

        private void DatosRevit_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // Recomputed each time the submenu opens, so the enabled state follows the current
            // items.
            var items = Vm.Chapters.SelectMany(c => c.GetAllItems()).ToList();
            // The batch element update is enabled only if at least one item passes the
            // view-model's own check.
            BtnActualizarElementosLote.IsEnabled = items.Any(Vm.PuedeActualizarElementosGuardados);
            // The link-identity entry is enabled only if some item still holds linked element
            // unique ids.
            BtnFixLinksIdentity.IsEnabled = items.Any(i => i.LinkedElementUniqueIds.Count > 0);
        }

        /// <summary>Todas las partidas con su ruta de capítulos, como las lee el medidor.</summary>
        private List<(string Label, BudgetItem Item)> ItemsWithPath()
            => Vm.Chapters.SelectMany(c => c.GetAllChapters()).SelectMany(ch => ch.Items.Select(i => (ch.DisplayName + " / " + i.DisplayName, i))).ToList();

        private void GeometryProbe_Click(object sender, RoutedEventArgs e)
        {
            // The view-model groups the labelled items by the document and model they belong to;
            // an empty result means nothing can be measured.
            var grupos = Vm.RepartoDePartidasParaMedidor(ItemsWithPath());
            if (grupos.Count == 0) { Vm.StatusMessage = L10n.Get("L_Sta_SinDatos"); return; }
            // The wait cursor is reset in `finally`, so it is cleared even when the probe throws.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Each group becomes a tuple of document, model key and labelled items. The cast
                // makes the list element type match what `GeometryProbe.Run` takes, and geometry
                // is read at medium detail.
                var r = GeometryProbe.Run(grupos.Select(g => (g.Doc, g.ModelKey, (IEnumerable<(string, BudgetItem)>)g.Partidas)).ToList(), ViewDetailLevel.Medium);
                Dialogs.Show(string.Format(L10n.Get("L_Msg_GeometryProbe"), r.Detail, r.Partidas, r.Elementos, r.Triangles, r.Ms), Title,
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { Logger.LogError("[GeometryProbe]", ex); Dialogs.Show(string.Format(L10n.Get("L_Sta_Error"), ex.Message)); }
            finally { Mouse.OverrideCursor = null; }
        }

        private void GenerateTechnicalSheet_Click(object sender, RoutedEventArgs e)
        {
            var item = Vm.SelectedBudgetItem;
            // The item must be selected and linked to a source schedule; otherwise only a status
            // hint is shown.
            if (item == null || item.SourceScheduleIdValue is not { } scheduleId) { Vm.StatusMessage = L10n.Get("L_Txt_SeleccionePartidaVinculada"); return; }
            // The same grouping as the geometry probe, run on this single item, finds the document
            // that owns it.
            var grupo = Vm.RepartoDePartidasParaMedidor(new[] { (item.DisplayName, item) }).FirstOrDefault();
            if (grupo == null) { Vm.StatusMessage = L10n.Get("L_Txt_SeleccionePartidaVinculada"); return; }
            // La ficha se arma en el contexto de la API del anfitrión, a través de su evento externo.
            var handler = new TechnicalSheetEventHandler();
            // The handler reports through a callback that posts to the UI dispatcher, so the
            // status update runs on the window's thread and not in the Revit API call.
            handler.Setup(grupo.Doc, msg => Dispatcher.BeginInvoke(() => Vm.StatusMessage = msg));
            handler.RequestSheet(new TechnicalSheet { ItemCode = item.Code, ItemName = item.DisplayName },
                new ElementId(scheduleId), item.LinkedElementIds, true, new List<long>(), "", "", item.MergedScheduleIds);
            // The handler must be set up and given its request before the event is raised; Revit
            // then runs it when it can, and this method returns right away.
            ExternalEvent.Create(handler).Raise();
        }

        private void ShowLinkedModels_Click(object sender, RoutedEventArgs e)
        {
            var audit = Vm.AuditLinkedModels();
            // The audit object is shown as indented JSON text in a plain message box.
            Dialogs.Show(JsonSerializer.Serialize(audit, new JsonSerializerOptions { WriteIndented = true }), Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>Guarda una versión (línea base) del presupuesto tal como está; viaja con el archivo.</summary>
        private void SaveBaselineVersion_Click(object sender, RoutedEventArgs e)
        {
            CommitFocusedEdit();
            // The suggested name is the localized version label followed by the current local time
            // in `yyyy-MM-dd HH:mm` form; the user can change it.
            var nombre = Ask(Label(sender), $"{L10n.Get("L_Pi_Version")} {DateTime.Now:yyyy-MM-dd HH:mm}");
            // A blank or cancelled name saves nothing.
            if (!string.IsNullOrWhiteSpace(nombre)) Vm.GuardarLineaBase(nombre.Trim());
        }

        private void CompareBaseline_Click(object sender, RoutedEventArgs e)
        {
            CommitFocusedEdit();
            // The comparison summary is shown only when the compare call returns true; otherwise a
            // "no baseline" message is shown instead.
            Dialogs.Show(Vm.CompararConUltimaLineaBase() ? Vm.BaselineComparisonSummary : L10n.Get("L_Msg_SinLineaBase"),
                Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>Los presupuestos guardados (índice de modelos enlazados); "Abrir" abre el elegido en una ventana nueva.</summary>
        private void Portfolio_Click(object sender, RoutedEventArgs e)
            => new PortfolioWindow(Label(sender), ruta => OpenInNewWindow(vm => vm.OpenLinkedFile(ruta))) { Owner = this }.Show();

        /// <summary>Los estados de pago del presupuesto, solo para leer, con las filas y los totales del elegido.</summary>
        private void ShowPaymentStates_Click(object sender, RoutedEventArgs e)
        {
            CommitFocusedEdit();
            // Modeless and owned by this window; committing first lets it read the latest cell
            // values.
            new PaymentStatesWindow(Vm, Label(sender)) { Owner = this }.Show();
        }

        // =====================================================================
        // INTELIGENCIA ARTIFICIAL
        // =====================================================================

        private void ShowAiSettings_Click(object sender, RoutedEventArgs e)
        {
            // La ruta del puente MCP que se configura en el cliente de IA; queda en el portapapeles.
            var path = McpConnectorLocation.Resolve();
            // The bridge path is put on the clipboard before the dialog shows it, so it can be
            // pasted even while the message is still open.
            Clipboard.SetText(path);
            Dialogs.Show(string.Format(L10n.Get("L_Msg_PuenteMcp"), path), Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ShowAiContext_Click(object sender, RoutedEventArgs e)
        {
            var vm = Vm;
            McpBudgetSummary summary;
            // Un resumen que no se puede leer (p. ej. otra moneda con tasa 0) muestra el error del lector.
            try
            {
                // The reader is given a money snapshot, the currency code and the conversion
                // settings. Only `McpBudgetSummaryReadException` is caught here; any other
                // exception leaves the handler.
                summary = McpBudgetSummaryReader.Build(vm.FotoDeDinero(), vm.CurrencyCode,
                    new McpBudgetSummaryContext(vm.ConversionCurrencyName, vm.ConversionCurrencyFactor, vm.ShowInConversionCurrency, vm.ProjectSquareMeters));
            }
            catch (McpBudgetSummaryReadException ex)
            {
                Dialogs.Show(string.Format(L10n.Get("L_Sta_Error"), ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            var json = JsonSerializer.Serialize(summary, new JsonSerializerOptions { WriteIndented = true });
            // The same JSON text is both copied and shown, so what the user sees is exactly what
            // was copied.
            Clipboard.SetText(json);
            Dialogs.Show(json, Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>La bitácora de obra, solo para leer; sigue al presupuesto de esta ventana.</summary>
        private void ShowDiary_Click(object sender, RoutedEventArgs e) => new DiaryWindow(Vm, Label(sender)) { Owner = this }.Show();

        /// <summary>Resumen en texto de una fila, para pegarlo en una conversación con la IA.</summary>
        private static string ResumenTextual(object? node) => node switch
        {
            BudgetChapter ch => $"{ch.CodigoPresupuesto} {ch.Name}: {ch.ItemCount} partidas, subtotal {ch.Subtotal:N2}",
            BudgetItem it => $"{it.Code} {it.DisplayName} [{it.Unit}] cantidad {it.Quantity:N2} × {it.ComputedUnitCost:N2} = {it.TotalCost:N2}"
                             + string.Concat(it.Resources.Select(r => $"\n  - {r.DisplayCode} {r.Name} [{r.Unit}] {r.Quantity:N4} × {r.UnitPrice:N2} ({r.ResourceTypeDisplay})")),
            BudgetResource r => $"{r.DisplayCode} {r.Name} [{r.Unit}] {r.Quantity:N4} × {r.UnitPrice:N2} ({r.ResourceTypeDisplay})",
            _ => ""
        };

        /// <summary>
        /// Comment with AI does exactly what copying the row does.
        /// </summary>
        private void CommentWithAi_Click(object sender, RoutedEventArgs e) => CopyContextItem_Click(sender, e);

        // =====================================================================
        // MENÚS CONTEXTUALES DEL ÁRBOL
        // =====================================================================

        private void CopyContextItem_Click(object sender, RoutedEventArgs e)
        {
            // Chapters, items and resources are turned into text; anything else, or no target,
            // gives an empty string and nothing is copied. An item with quantity 2.00 and unit
            // cost 10.00 reads "… cantidad 2.00 × 10.00 = 20.00", followed by one line per
            // resource.
            var text = ResumenTextual(GetContextMenuTarget<object>(sender));
            if (text.Length == 0) return;
            Clipboard.SetText(text);
            Vm.StatusMessage = L10n.Get("L_Pi_CfgCopiado");
        }

        private void PasteContextItem_Click(object sender, RoutedEventArgs e)
        {
            // If the right-clicked node cannot be made the command's target, nothing is pasted.
            if (!SelectShortcutTarget(Vm, GetContextMenuTarget<object>(sender))) return;
            CommitFocusedEdit();
            // The pending edit is committed before the paste command runs on the now-selected
            // target.
            ExecuteShortcut(Vm.PasteItemCommand);
        }

        private void DuplicateContextItem_Click(object sender, RoutedEventArgs e)
        {
            // Only items can be duplicated; a right-click on a chapter or resource gives null here
            // and stops.
            if (!SelectShortcutTarget(Vm, GetContextMenuTarget<BudgetItem>(sender))) return;
            CommitFocusedEdit();
            ExecuteShortcut(Vm.DuplicateItemCommand);
        }

        private void CopyContextResources_Click(object sender, RoutedEventArgs e)
        {
            var item = GetContextMenuTarget<BudgetItem>(sender);
            // Items without resources leave the clipboard and the current selection unchanged.
            if (item == null || item.Resources.Count == 0) return;
            // The selection is cleared first, so the copy holds only this item's resources and not
            // those selected earlier.
            Vm.ClearResourceSelection();
            foreach (var r in item.Resources) Vm.SelectedResources.Add(r);
            Vm.CopySelectedResources();
        }

        private void PasteContextResources_Click(object sender, RoutedEventArgs e)
        {
            if (!SelectShortcutTarget(Vm, GetContextMenuTarget<BudgetItem>(sender))) return;
            ExecuteShortcut(Vm.PasteResourcesCommand);
        }

        private void ToggleInlineResources_Click(object sender, RoutedEventArgs e)
        {
            // Toggles whether the item's resources are shown inline in the tree, after making the
            // item the target.
            if (SelectShortcutTarget(Vm, GetContextMenuTarget<BudgetItem>(sender))) ExecuteShortcut(Vm.ToggleItemResourcesCommand);
        }

        private void DeleteAny_Click(object sender, RoutedEventArgs e)
        {
            if (GetContextMenuTarget<object>(sender) is { } node) DeleteNode(node);
        }

        /// <summary>
        /// Borra un capítulo (por el comando del view-model, que confirma si tiene partidas), una
        /// partida o un recurso.
        /// </summary>
        private void DeleteNode(object node)
        {
            var vm = Vm;
            CommitFocusedEdit();
            switch (node)
            {
                // A chapter goes through the view-model command, which asks for confirmation when
                // it has items.
                case BudgetChapter ch:
                    if (SelectShortcutTarget(vm, ch)) ExecuteShortcut(vm.RemoveChapterCommand);
                    break;
                case BudgetItem item:
                    // The owning chapter is searched for under every top-level chapter; an item
                    // found under none is left as it is.
                    var owner = vm.Chapters.Select(c => c.FindChapterContaining(item)).FirstOrDefault(c => c != null);
                    if (owner == null) return;
                    // The removal runs inside `ApplyTreeEdit`, which takes care of the
                    // view-model's steps around a tree change.
                    vm.ApplyTreeEdit(() => owner.Items.Remove(item));
                    // The selection is cleared so it never points at an item that is gone.
                    if (vm.SelectedBudgetItem == item) vm.SelectedBudgetItem = null;
                    break;
                // A resource with no parent item matches no case and is not deleted.
                case BudgetResource res when res.Parent is { } parent:
                    vm.SaveUndoState();
                    parent.Resources.Remove(res);
                    vm.SelectedResources.Remove(res);
                    // The parent's costs are recomputed because its unit cost depended on the
                    // removed resource.
                    parent.RefreshCosts();
                    vm.HasUnsavedChanges = true;
                    break;
            }
        }

        private void EditNotes_Click(object sender, RoutedEventArgs e)
        {
            var node = GetContextMenuTarget<object>(sender);
            // The current note is read per node type and shown as the default text; other node
            // types give null.
            string? actual = node switch { BudgetChapter c => c.Note, BudgetItem i => i.Notes, BudgetResource r => r.Note, _ => null };
            // A missing target or a cancelled prompt changes nothing.
            if (node == null || Ask(Label(sender), actual ?? "") is not { } text) return;
            // Blank text clears the note (null) rather than storing whitespace; other text is
            // trimmed.
            var nota = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
            switch (node)
            {
                case BudgetChapter c: c.Note = nota; break;
                case BudgetItem i: i.Notes = nota; break;
                case BudgetResource r: r.Note = nota; break;
            }
            Vm.HasUnsavedChanges = true;
        }

        private void UpdateResourcePriceGlobally_Click(object sender, RoutedEventArgs e)
        {
            // El precio nuevo se aplica a todas las apariciones del mismo recurso en el presupuesto.
            var res = GetContextMenuTarget<BudgetResource>(sender);
            // Calculated resources cannot be repriced here; a cancelled prompt or a negative price
            // also stops before the undo state is saved.
            if (res == null || res.IsCalculated || AskNumber(Label(sender) + "\n" + res.Name, res.UnitPrice) is not { } price || price < 0) return;
            // Resources are matched by this key, so every resource sharing it gets the new price,
            // not just the one clicked.
            var clave = ResourceUnitCoherence.ClaveRecurso(res);
            Vm.SaveUndoState();
            int n = 0;
            foreach (var item in Vm.Chapters.SelectMany(c => c.GetAllItems()))
            {
                bool cambio = false;
                // Each matching non-calculated resource is counted. If the key occurs in three
                // items, `n` ends at 3 and the status reports 3 instances.
                foreach (var r in item.Resources.Where(r => !r.IsCalculated && ResourceUnitCoherence.ClaveRecurso(r) == clave)) { r.UnitPrice = price; n++; cambio = true; }
                // Only items that actually changed have their costs recomputed.
                if (cambio) item.RefreshCosts();
            }
            Vm.HasUnsavedChanges = true;
            Vm.StatusMessage = string.Format(L10n.Get("L_Mat_Instancias"), n);
        }

        private void SearchPriceOnline_Click(object sender, RoutedEventArgs e)
        {
            var res = GetContextMenuTarget<BudgetResource>(sender);
            if (res == null || string.IsNullOrWhiteSpace(res.Name)) return;
            // Opens a web search in the default browser for the resource name, the Spanish word
            // for price and the unit, with the query escaped.
            Process.Start(new ProcessStartInfo("https://www.google.com/search?q=" + Uri.EscapeDataString(res.Name + " precio " + res.Unit)) { UseShellExecute = true });
        }

        // ── Planificación de la partida ──
        private void RemovePredecessor_Click(object sender, RoutedEventArgs e)
        {
            // An item without planning data or without predecessors needs no edit, so none is
            // recorded.
            if (GetContextMenuTarget<BudgetItem>(sender)?.PlanningData is not { } plan || string.IsNullOrEmpty(plan.Predecessors)) return;
            Vm.ApplyPlanningEdit(() => plan.Predecessors = "");
        }

        /// <summary>Pide un valor y lo escribe en la planificación de la partida del menú (con los pasos del view-model).</summary>
        private void AssignPlanning(object sender, Func<PlanningEntry, double> leer, Action<PlanningEntry, double> escribir, double max)
        {
            if (GetContextMenuTarget<BudgetItem>(sender)?.PlanningData is not { } plan) { Vm.StatusMessage = L10n.Get("L_Txt_SinPlanificacion"); return; }
            // The value must lie in [0, max]; for progress, 120 is rejected because max is 100.
            // Cancelling also stops.
            if (AskNumber(Label(sender), leer(plan)) is not { } v || v < 0 || v > max) return;
            // The write goes through `ApplyPlanningEdit`, so it follows the view-model's planning
            // edit steps.
            Vm.ApplyPlanningEdit(() => escribir(plan, v));
        }

        private void BatchAssignWorkers_Click(object sender, RoutedEventArgs e)
            => AssignPlanning(sender, p => p.Workers, (p, v) => p.Workers = (int)Math.Round(v), int.MaxValue);

        private void BatchAssignDuration_Click(object sender, RoutedEventArgs e)
            => AssignPlanning(sender, p => p.Duration, (p, v) => { p.Duration = (int)Math.Round(v); p.IsManualDuration = true; }, int.MaxValue);

        /// <summary>
        /// Progress keeps its decimals and is capped at 100 by `AssignPlanning`.
        /// </summary>
        private void BatchAssignProgress_Click(object sender, RoutedEventArgs e)
            => AssignPlanning(sender, p => p.ProgressPercent, (p, v) => p.ProgressPercent = v, 100);

        // =====================================================================
        // LICENCIA: la decide el servidor de licencias (LicenseService)
        // =====================================================================

        private void LicenseStatus_Click(object sender, RoutedEventArgs e)
        {
            // The result carries `Valid`, `Premium` and `Message`; a license that is not valid
            // shows the message inside the trial text.
            var r = LicenseService.Comprobar();
            Dialogs.Show(r.Valid ? L10n.Get(r.Premium ? "L_Lic_Premium" : "L_Lic_Activa") : string.Format(L10n.Get("L_Lic_Prueba"), r.Message),
                Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ActivateLicense_Click(object sender, RoutedEventArgs e)
        {
            var clave = Ask(Label(sender));
            if (string.IsNullOrWhiteSpace(clave)) return;
            // The key file's folder is created first, since `WriteAllText` does not create missing
            // folders. The key is trimmed and overwrites any earlier one.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LicenseService.KeyFile)!);
            File.WriteAllText(LicenseService.KeyFile, clave.Trim());
            // La clave vale solo si el servidor la valida; el estado se lee al abrir el presupuesto.
            LicenseStatus_Click(sender, e);
        }

        /// <summary>
        /// Changing the key follows the same steps as activating one.
        /// </summary>
        private void ChangeLicense_Click(object sender, RoutedEventArgs e) => ActivateLicense_Click(sender, e);

        /// <summary>Renovar, pasar a Premium o gestionar la suscripción se hace en el panel de licencias.</summary>
        private void OpenLicensePanel() => Process.Start(new ProcessStartInfo(RecuperacionDeClave.Url) { UseShellExecute = true });

        /// <summary>
        /// Renew, Premium and subscription management all open the same license panel in the
        /// default browser.
        /// </summary>
        private void RenewLicense_Click(object sender, RoutedEventArgs e) => OpenLicensePanel();
        private void ActivatePremium_Click(object sender, RoutedEventArgs e) => OpenLicensePanel();
        private void ManageSubscription_Click(object sender, RoutedEventArgs e) => OpenLicensePanel();

        // =====================================================================
        // LO QUE ESTA VERSIÓN NO INCLUYE (README: "Main window: parts not in this build")
        // =====================================================================

        private void SetMateriales_Click(object sender, RoutedEventArgs e) => NotIncluded(sender);
        private void CargarBaseCompras_Click(object sender, RoutedEventArgs e) => NotIncluded(sender);
        private void BancoDeCompras_Click(object sender, RoutedEventArgs e) => NotIncluded(sender);
        private void FixLinksIdentity_Click(object sender, RoutedEventArgs e) => NotIncluded(sender);
        private void ShowResourceDatabase_Click(object sender, RoutedEventArgs e) => NotIncluded(sender);
        private void PullProgressFromEdP_Click(object sender, RoutedEventArgs e) => NotIncluded(sender);
        private void ShowTutorial_Click(object sender, RoutedEventArgs e) => NotIncluded(sender);
        private void ShowAbout_Click(object sender, RoutedEventArgs e) => NotIncluded(sender);
        private void ShowPrivacyPolicy_Click(object sender, RoutedEventArgs e) => NotIncluded(sender);
        private void SendErrorReport_Click(object sender, RoutedEventArgs e) => NotIncluded(sender);
        private void StartLinking_Click(object sender, RoutedEventArgs e) => NotIncluded(sender);
        private void CancelLinking_Click(object sender, RoutedEventArgs e) => NotIncluded(sender);
        private void Simulate4D_Click(object sender, RoutedEventArgs e) => NotIncluded(sender);
        private void ShowAiAssistant_Click(object sender, RoutedEventArgs e) => NotIncluded(sender);
        private void CommentToAi_Click(object sender, RoutedEventArgs e) => NotIncluded(sender);
        private void ShowAiProposals_Click(object sender, RoutedEventArgs e) => NotIncluded(sender);
        private void ShowApuBank_Click(object sender, RoutedEventArgs e) => NotIncluded(sender);
        private void ShowItemHistory_Click(object sender, RoutedEventArgs e) => NotIncluded(sender);
    }

    /// <summary>El cronograma de la alternativa en curso, escrito en el formato de intercambio elegido.</summary>
    internal static class PlanningScheduleExport
    {
        internal static void Write(BudgetViewModel vm, PlanningScheduleExportFormat format, string path)
        {
            // Planning is captured as a review snapshot and turned into an exchange document with
            // the calendar included. The assembly version is written as text, or an empty string
            // if none is set.
            var document = PlanningExchangeFactory.Create(PlanningReviewCapture.Capture(vm),
                typeof(PlanningScheduleExport).Assembly.GetName().Version?.ToString() ?? "", includeCalendar: true);
            // Both codecs write atomically; the format chosen by the caller picks the codec.
            if (format == PlanningScheduleExportFormat.ExchangeCsv) PlanningExchangeCsvCodec.WriteAtomic(document, path);
            else PlanningExchangeExcelCodec.WriteAtomic(document, path);
        }
    }
}
