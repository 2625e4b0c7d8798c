/*
 * Event handlers for the budget window's context menus, resource search dialog, row insertion
 * commands and keyboard shortcuts. When a context menu opens, the DataContext of the row it was
 * opened on is stored in _ctxTarget. GetContextMenuTarget reads that field first and only then
 * falls back to the MenuItem and its parent ContextMenu, so the insert and convert handlers act on
 * the clicked row. Most handlers call CommitFocusedEdit, then delegate the change to a
 * BudgetViewModel method. After a resource is added they call RealignAfterResourceAdd, and some
 * also focus the new row's name. Key presses are mapped by AtajosPresupuesto.Resolver to an
 * action, whose view-model command runs only if CanExecute allows it.
 */
using Microsoft.Win32;
using Bribenia.Models;
using Bribenia.Commands;
using Bribenia.Helpers;
using Bribenia.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Bribenia.Views
{
    public partial class BudgetWindow : Window
    {
        // =====================================================================
        // HANDLERS: BUSCADOR DE RECURSOS EN EL PRESUPUESTO
        // =====================================================================

        /// <summary>
        /// Abre un cuadro de búsqueda con los recursos ya usados en el presupuesto, agrupados por
        /// clave de recurso (con el precio unitario promedio), y agrega el seleccionado al ítem
        /// del recurso actual con cantidad 1.
        /// </summary>
        private void SearchResource_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem menu)) return;
            // The resource comes from the MenuItem's own DataContext or, failing that, from the
            // DataContext of the element its parent ContextMenu was opened on; unlike
            // GetContextMenuTarget, _ctxTarget is not consulted here.
            BudgetResource? resource = (menu.DataContext as BudgetResource) ?? ((menu.Parent as ContextMenu)?.PlacementTarget as FrameworkElement)?.DataContext as BudgetResource;
            if (resource == null)
            {
                Dialogs.Show(L10n.Get("L_Msg_SourceResourceNotFound"));
                return;
            }
            // The owning item is where the chosen resource will be added, so a resource without a
            // Parent cannot be used as the starting point.
            BudgetItem? owner = resource.Parent;
            if (owner == null) { Dialogs.Show(L10n.Get("L_Msg_NoAssociatedItem")); return; }
            if (!(DataContext is BudgetViewModel vm)) return;

            // One hit per resource key across the whole budget, with ordinal matching so keys that
            // differ only in case stay separate; sum holds the running price total and count per
            // key for the average.
            var hitsByKey = new Dictionary<string, ResourceSearchHit>(StringComparer.Ordinal);
            var sum = new Dictionary<string, (double total, int n)>();
            // Every item of every chapter is scanned; null resources, names that are blank after
            // trimming, and calculated resources are skipped and never appear in the dialog.
            foreach (var ch in vm.Chapters)
            foreach (var it in ch.GetAllItems())
            {
                if (it.Resources == null) continue;
                foreach (var r in it.Resources)
                {
                    if (r == null) continue;
                    var n = r.Name?.Trim() ?? "";
                    if (string.IsNullOrEmpty(n)) continue;
                    if (r.IsCalculated) continue;
                    string key = Services.ResourceUnitCoherence.ClaveRecurso(r);
                    // The first resource seen for a key fixes the hit's name, unit and type; later
                    // resources with the same key only add to the price total and usage count.
                    if (!hitsByKey.TryGetValue(key, out var hit)) { hit = new ResourceSearchHit { Name = n, Unit = r.Unit?.Trim() ?? "", ResourceType = r.ResourceType }; hitsByKey[key] = hit; sum[key] = (0, 0); }
                    var t = sum[key]; sum[key] = (t.total + r.UnitPrice, t.n + 1);
                    hit.UsageCount++;
                }
            }
            // Each hit's price is the mean of all unit prices for its key, e.g. three uses priced
            // 10, 12 and 14 give 36 / 3 = 12.
            foreach (var kv in sum) if (kv.Value.n > 0 && hitsByKey.TryGetValue(kv.Key, out var h)) h.UnitPrice = kv.Value.total / kv.Value.n;
            // Most-used resources come first, and ties are ordered by name.
            var allHits = hitsByKey.Values.OrderByDescending(h => h.UsageCount).ThenBy(h => h.Name).ToList();
            // When no usable resource exists anywhere in the budget, an information message is
            // shown and no dialog opens.
            if (allHits.Count == 0) { Dialogs.Show(L10n.Get("L_Msg_EmptyResourceDatabase"), L10n.Get("L_MsgTitle_SearchResource"), MessageBoxButton.OK, MessageBoxImage.Information); return; }

            // The window title is formatted with the total number of distinct hits, not with the
            // number currently visible.
            var dlg = new Window { Title = string.Format(L10n.Get("L_Dlg_SearchResourceWindow"), allHits.Count), Width = 540, Height = 440, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, Topmost = true };
            var root = new StackPanel { Margin = new Thickness(12) };
            root.Children.Add(new TextBlock { Text = L10n.Get("L_Txt_SearchResourceInstructions"), FontSize = 11, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap });
            var search = new TextBox { FontSize = 14, Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 0, 0, 8) };
            root.Children.Add(search);
            var listBox = new ListBox { Height = 290, FontSize = 12, Margin = new Thickness(0, 0, 0, 8) };
            // The row template is parsed from XAML at runtime, with columns for type, name, unit,
            // price (N2) and usage count; braces are doubled because of the interpolated string,
            // and the usage column's StringFormat is the localized text inserted into the markup.
            listBox.ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse(
                $@"<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>
  <Grid>
    <Grid.ColumnDefinitions>
      <ColumnDefinition Width='42'/>
      <ColumnDefinition Width='*'/>
      <ColumnDefinition Width='50'/>
      <ColumnDefinition Width='90'/>
      <ColumnDefinition Width='60'/>
    </Grid.ColumnDefinitions>
    <TextBlock Grid.Column='0' Text='{{Binding TypeDisplay}}' Foreground='#666' FontWeight='SemiBold' VerticalAlignment='Center'/>
    <TextBlock Grid.Column='1' Text='{{Binding Name}}' VerticalAlignment='Center' TextTrimming='CharacterEllipsis'/>
    <TextBlock Grid.Column='2' Text='{{Binding Unit}}' Foreground='#888' VerticalAlignment='Center'/>
    <TextBlock Grid.Column='3' Text='{{Binding UnitPrice, StringFormat=N2}}' Foreground='#107C10' TextAlignment='Right' VerticalAlignment='Center'/>
    <TextBlock Grid.Column='4' Text='{{Binding UsageCount, StringFormat={L10n.Get("L_Txt_UsageCount")}}}' Foreground='#888' FontStyle='Italic' TextAlignment='Right' VerticalAlignment='Center'/>
  </Grid></DataTemplate>");
            root.Children.Add(listBox);

            // The current list is replaced by RefreshHits on every keystroke.
            List<ResourceSearchHit> visibleHits = allHits;
            void RefreshHits()
            {
                string filter = search.Text;
                // An empty or whitespace filter shows at most the first 200 hits in usage order;
                // any other text is matched by BudgetElementCatalog.SearchResources against all
                // hits, not just the first 200.
                if (string.IsNullOrWhiteSpace(filter)) visibleHits = allHits.Take(200).ToList();
                else visibleHits = Services.BudgetElementCatalog.SearchResources(allHits, filter);
                // ItemsSource is reset to null before the new list is assigned.
                listBox.ItemsSource = null;
                listBox.ItemsSource = visibleHits;
                // The first match is selected after each refresh, so pressing Enter (the default
                // button) adds it without touching the list.
                if (listBox.Items.Count > 0)
                {
                    listBox.SelectedIndex = 0;
                    listBox.ScrollIntoView(listBox.SelectedItem);
                }
            }
            // Fills the list once before the dialog is shown; later updates come from TextChanged.
            RefreshHits();
            search.TextChanged += (_, __) => RefreshHits();
            // Las flechas mueven la selección de la lista sin salir del buscador.
            search.PreviewKeyDown += (_, ke) =>
            {
                if (ke.Key != Key.Down && ke.Key != Key.Up) return;
                if (listBox.Items.Count == 0) return;
                // Down adds one and Up subtracts one, clamped to the list range; e.g. Up at index
                // 0 gives -1, clamped back to 0, and Down on the last of 5 rows gives 5, clamped
                // to 4.
                int idx = listBox.SelectedIndex + (ke.Key == Key.Down ? 1 : -1);
                listBox.SelectedIndex = Math.Max(0, Math.Min(listBox.Items.Count - 1, idx));
                if (listBox.SelectedItem != null) listBox.ScrollIntoView(listBox.SelectedItem);
                // Marking the key handled stops the TextBox from also processing the arrow key.
                ke.Handled = true;
            };
            // A double-click accepts whatever is selected; if nothing is, the type check after
            // ShowDialog returns without adding anything.
            listBox.MouseDoubleClick += (_, __) => { dlg.DialogResult = true; dlg.Close(); };
            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var btnOk = new Button { Content = L10n.Get("L_Btn_Add"), Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 0, 6, 0), IsDefault = true };
            // With no selection the OK button does nothing and the dialog stays open.
            btnOk.Click += (_, __) => { if (listBox.SelectedItem != null) dlg.DialogResult = true; };
            // IsCancel lets Escape close the dialog without a true result.
            var btnCancel = new Button { Content = L10n.Get("L_Btn_Cancel"), Padding = new Thickness(14, 5, 14, 5), IsCancel = true };
            btnRow.Children.Add(btnOk);
            btnRow.Children.Add(btnCancel);
            root.Children.Add(btnRow);
            dlg.Content = root;
            // Focus starts in the search box so typing filters immediately.
            search.Focus();
            // ShowDialog blocks until the dialog closes; any result other than true abandons the
            // search.
            if (dlg.ShowDialog() != true) return;
            if (!(listBox.SelectedItem is ResourceSearchHit pick)) return;

            // The added resource copies the hit's name, unit, type and averaged price, with
            // quantity 1.
            var newRes = new BudgetResource { Name = pick.Name, Unit = pick.Unit, ResourceType = pick.ResourceType, Quantity = 1, UnitPrice = pick.UnitPrice };
            vm.AddResourceToItem(owner, newRes);
            // Recurso nuevo: realinear las alturas de las filas.
            RealignAfterResourceAdd(owner, newRes);
            // The status line reports name, unit, price formatted N2 and the target item's
            // CustomName.
            vm.StatusMessage = string.Format(L10n.Get("L_Txt_ResourceAdded"), newRes.Name, pick.Unit, pick.UnitPrice.ToString("N2"), owner.CustomName);
        }

        // ── Menú general para insertar elementos ──────────────────────
        private void OpenAddBudgetRowMenu_Click(object sender, RoutedEventArgs e)
        {
            // Only buttons that carry their own ContextMenu open anything.
            if (sender is not Button button || button.ContextMenu == null) return;
            // A pending cell edit is committed before the insert menu appears, so its value is
            // stored before any row is inserted.
            CommitFocusedEdit();
            // The menu is anchored to the button and dropped below it.
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
        }

        // ── Handlers comunes para menús por elemento ──────────────────

        /// <summary>
        /// Al abrir un ContextMenu, captura el DataContext del target en un campo de instancia
        /// (_ctxTarget), que sobrevive a la reconstrucción del árbol.
        /// </summary>
        private void AnyContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // The clicked element's DataContext is kept only when the menu has a FrameworkElement
            // placement target; otherwise the field is cleared below so a stale row is not reused.
            if (sender is ContextMenu cm && cm.PlacementTarget is FrameworkElement fe)
            {
                _ctxTarget = fe.DataContext;
                // Shortcut entries are refreshed before the type-specific items are adjusted.
                RefreshShortcutContextMenu(cm);

                // Deshabilitar "Insertar como Material" para CALCULADOS; el tilde se dibuja debajo.
                if (cm.Items.Count > 0)
                if (_ctxTarget is BudgetResource insCtx)
                {
                    // Scans the menu for the entry named CtxSetMateriales; each lookup is by that
                    // name, so a renamed entry in the markup would stop being updated.
                    foreach (var obj in cm.Items)
                        if (obj is MenuItem mi && mi.Name == "CtxSetMateriales")
                        {
                            // Calculated resources cannot be marked, so the entry is disabled for
                            // them.
                            mi.IsEnabled = !insCtx.IsCalculated;
                            // ✓ = el material está en el set.
                            bool on = DataContext is BudgetViewModel evm
                                      && Services.MaterialSetTilde.EstaTildado(evm.Chapters, Services.MaterialSetTilde.Clave(insCtx.Name));
                            // The check icon reflects whether the resource's normalized key is
                            // currently marked anywhere in the budget's chapters.
                            mi.Icon = on ? new TextBlock { Text = "✓", Foreground = Brushes.DarkGreen } : null;
                        }
                }

                // For items, CtxActualizarElementos is enabled only when the view-model says the
                // item's saved elements can be updated.
                if (cm.Items.Count > 0)
                if (_ctxTarget is BudgetItem itemCtx)
                {
                    foreach (var obj in cm.Items)
                        if (obj is MenuItem mi && mi.Name == "CtxActualizarElementos")
                            mi.IsEnabled = DataContext is BudgetViewModel bvm && bvm.PuedeActualizarElementosGuardados(itemCtx);
                }

                // Sincronizar menú contextual de capítulo con la fila clickeada
                // (el TreeView captura el mouse y la selección puede quedar atrasada).
                if (_ctxTarget is BudgetChapter chapCtx && DataContext is BudgetViewModel vm)
                {
                    // The chapter becomes the selected tree item and selected chapter, and the
                    // selected budget item is cleared so later chapter commands don't act on an
                    // old item.
                    vm.SetSelectedTreeItem(chapCtx);
                    vm.SelectedBudgetItem = null;
                    vm.SelectedChapter  = chapCtx;
                }
            }
            else
            {
                // Without a usable placement target nothing is remembered, and
                // GetContextMenuTarget falls back to the MenuItem lookups.
                _ctxTarget = null;
            }
        }

        // ── Menú del placeholder ✏️ "Escriba los datos" (ventana de detalles) ──

        /// <summary>
        /// Captura el DataContext del placeholder clickeado en el MISMO campo _ctxTarget que
        /// usan los demás menús.
        /// </summary>
        internal void DetailsAdd_MenuOpening(object? sender, ContextMenuEventArgs e)
        {
            // Accepts either a ContextMenu (taking its placement target's context) or the element
            // raising ContextMenuOpening; anything else clears the target.
            _ctxTarget = sender switch
            {
                ContextMenu { PlacementTarget: FrameworkElement t } => t.DataContext,
                FrameworkElement fe => fe.DataContext,
                _ => null
            };
        }

        // ── Resolver target del MenuItem ──────────────────────────────

        private T? GetContextMenuTarget<T>(object sender) where T : class
        {
            // 1. preferido: campo capturado al abrir (sobrevive al rebuild de árbol)
            if (_ctxTarget is T fromField) return fromField;

            // The MenuItem fallbacks are used only when _ctxTarget is null or of another type;
            // without a MenuItem sender there is nothing left to check.
            if (!(sender is MenuItem mi)) return null;

            // 2. MenuItem.DataContext
            if (mi.DataContext is T direct) return direct;

            // 3. ContextMenu padre → PlacementTarget.DataContext
            DependencyObject? p = mi;
            while (p != null && !(p is ContextMenu)) p = LogicalTreeHelper.GetParent(p);
            // Climbs the logical tree to the enclosing ContextMenu, then tries the menu's own
            // DataContext before its placement target's.
            if (p is ContextMenu cm)
            {
                if (cm.DataContext is T cmDirect) return cmDirect;
                if (cm.PlacementTarget is FrameworkElement fe && fe.DataContext is T fromTarget) return fromTarget;
            }

            // A null result makes every caller return without changing anything.
            return null;
        }

        // ── Insertar elemento dentro del capítulo (ítem) ──────────────

        private void InsertItemInChapter_Click(object sender, RoutedEventArgs e)
        {
            var chapter = GetContextMenuTarget<BudgetChapter>(sender);
            if (chapter == null) return;
            if (!(DataContext is BudgetViewModel vm)) return;
            CommitFocusedEdit();
            // The status message is set only when CreateChildInChapter returns a created element.
            var created = vm.CreateChildInChapter(chapter);
            if (created != null)
                vm.StatusMessage = string.Format(Helpers.L10n.Get("L_Txt_ItemCreatedInChapter"), chapter.Name);
        }

        // ── Insertar subcapítulo dentro del capítulo ──────────────────

        private void InsertSubChapterInChapter_Click(object sender, RoutedEventArgs e)
        {
            var chapter = GetContextMenuTarget<BudgetChapter>(sender);
            if (chapter == null)
            {
                // Besides logging, the user is told through the status line to identify a chapter
                // first.
                Helpers.Logger.LogWarning("[InsertSub] chapter es null — context menu target no se resolvio.");
                if (DataContext is BudgetViewModel vmWarn)
                    vmWarn.StatusMessage = Helpers.L10n.Get("L_Txt_IdentifyChapterFirst");
                return;
            }
            // A window whose DataContext is not the budget view-model is logged and ignored.
            if (!(DataContext is BudgetViewModel vm)){ Helpers.Logger.LogWarning("[InsertSub] DataContext no es BudgetViewModel."); return; }
            CommitFocusedEdit();
            vm.CreateSubChapterInside(chapter);
        }

        // ── Insertar capítulo al mismo nivel, justo después del actual ──

        private void InsertChapterAfterChapter_Click(object sender, RoutedEventArgs e)
        {
            var chapter = GetContextMenuTarget<BudgetChapter>(sender);
            if (chapter == null) return;
            if (!(DataContext is BudgetViewModel vm)) return;
            CommitFocusedEdit();
            // The new chapter goes after the context chapter at the same level, as the section
            // heading says.
            vm.CreateChapterAfter(chapter);
        }

        // ── Insertar recurso dentro del ítem del contexto ──────────────

        private void InsertResourceInItem_Click(object sender, RoutedEventArgs e)
        {
            var item = GetContextMenuTarget<BudgetItem>(sender);
            if (item == null) return;
            var newRes = CreateResourceInItem(item);
            // Focus moves to the new resource's name only if one was created.
            if (newRes != null) FocusNewResourceName(newRes);
        }

        /// <summary>
        /// Shared by the insert-resource handler: adds an empty resource from ResourceRowFactory to
        /// the end path of AddResourceToItem and returns it, or null when there is no item or no
        /// budget view-model.
        /// </summary>
        private BudgetResource? CreateResourceInItem(BudgetItem? item)
        {
            if (item == null || !(DataContext is BudgetViewModel vm)) return null;
            var newRes = Services.ResourceRowFactory.CreateEmpty();
            vm.AddResourceToItem(item, newRes);
            // The item is expanded so the newly added resource row is visible.
            item.IsExpanded = true;
            RealignAfterResourceAdd(item, newRes);
            vm.StatusMessage = string.Format(Helpers.L10n.Get("L_Txt_ResourceAddedToItem"), item.CustomName);
            return newRes;
        }

        // ── Replicar el ítem como recurso subcontratado dentro de sí mismo ──

        private void ReplicateAsResource_Click(object sender, RoutedEventArgs e)
        {
            var item = GetContextMenuTarget<BudgetItem>(sender);
            if (item == null) return;
            if (!(DataContext is BudgetViewModel vm)) return;
            // Name falls back from CustomName to TypeName and finally to the literal "Recurso".
            string name = !string.IsNullOrWhiteSpace(item.CustomName) ? item.CustomName : item.TypeName;
            if (string.IsNullOrWhiteSpace(name)) name = "Recurso";
            // A positive stored UnitCost wins; otherwise the computed cost is used, e.g. UnitCost
            // 0 and ComputedUnitCost 45.5 give 45.5.
            double unitPrice = item.UnitCost > 0 ? item.UnitCost : item.ComputedUnitCost;
            // A blank unit becomes "und".
            string unit = !string.IsNullOrWhiteSpace(item.Unit) ? item.Unit : "und";
            // The item is copied into its own breakdown as one Subcontract resource at quantity 1
            // and that price.
            var newRes = new BudgetResource { Name = name, Unit = unit, ResourceType = ResourceType.Subcontract, Quantity = 1, UnitPrice = unitPrice };
            vm.AddResourceToItem(item, newRes);
            RealignAfterResourceAdd(item, newRes);
            vm.StatusMessage = string.Format(Helpers.L10n.Get("L_Txt_ResourceCreatedWithPrice"), name, item.DisplayName, unitPrice.ToString("N2"));
        }

        /// <summary>
        /// Convierte un recurso de la descomposición de un ítem en partida mediante el flujo
        /// estándar de conversión de fila del view-model.
        /// </summary>
        private void ConvertResourceToItem_Click(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is BudgetViewModel vm)) return;
            if (!(sender is MenuItem mi)) return;
            // The resource is resolved from the MenuItem or its ContextMenu's placement target,
            // not from _ctxTarget.
            var res = mi.DataContext as BudgetResource ?? ((mi.Parent as ContextMenu)?.PlacementTarget as FrameworkElement)?.DataContext as BudgetResource;
            if (res == null) return;
            // The conversion itself is left to ConvertRowType, given the row type code "Par".
            vm.ConvertRowType(res, "Par");
        }

        // ── Marcar/desmarcar el recurso como MATERIAL del set ──
        // Alterna la marca por CLAVE normalizada (MaterialSetTilde) en todo el presupuesto.

        private void ToggleSetMateriales_Click(object sender, RoutedEventArgs e)
        {
            var res = GetContextMenuTarget<BudgetResource>(sender);
            // Calculated resources are never marked; the menu entry is also disabled for them when
            // the menu opens.
            if (res == null || res.IsCalculated) return; // los calculados no se marcan
            if (!(DataContext is BudgetViewModel vm)) return;

            string clave = Services.MaterialSetTilde.Clave(res.Name);
            // A name that normalizes to an empty key cannot be marked, so only a status message is
            // shown.
            if (clave.Length == 0) { vm.StatusMessage = L10n.Get("L_Mat_SinNombre"); return; }
            // Si ya estaba marcado se desmarca; si no, se marca. Devuelve las instancias afectadas.
            bool on = !Services.MaterialSetTilde.EstaTildado(vm.Chapters, clave);
            // The new state is applied to every resource with the same key in all chapters; the
            // returned count of affected instances goes into the status line.
            int n = Services.MaterialSetTilde.Aplicar(vm.Chapters, clave, on);
            // The model is flagged as changed here.
            vm.HasUnsavedChanges = true;
            vm.StatusMessage = string.Format(System.Globalization.CultureInfo.CurrentCulture, L10n.Get("L_Mat_Instancias"), n);
        }

        // ── Insertar ítem después (hermano) ─────────────

        private void InsertItemAfter_Click(object sender, RoutedEventArgs e)
        {
            var target = GetContextMenuTarget<BudgetItem>(sender);
            if (target == null) return;
            if (!(DataContext is BudgetViewModel vm)) return;
            InsertItemAfterTarget(vm, target);
        }

        // ── Insertar capítulo al mismo nivel (hermano) ────────────────

        private void InsertChapterAfter_Click(object sender, RoutedEventArgs e)
        {
            // Mismo comportamiento que InsertChapterAfterChapter_Click: capítulo hermano
            // al mismo nivel que el capítulo del ítem clickeado.
            var target = GetContextMenuTarget<BudgetItem>(sender);
            if (target == null) return;
            if (!(DataContext is BudgetViewModel vm)) return;
            // Each top-level chapter is asked for the chapter containing the item, and the first
            // match is used; if none contains it, nothing is inserted.
            BudgetChapter? chapter = null;
            foreach (var ch in vm.Chapters)
            {
                chapter = ch.FindChapterContaining(target);
                if (chapter != null) break;
            }
            if (chapter == null) return;
            CommitFocusedEdit();
            vm.CreateChapterAfter(chapter);
        }

        // ── Insertar recurso después (hermano en el mismo ítem) ───────

        private void InsertResourceAfter_Click(object sender, RoutedEventArgs e)
        {
            var res = GetContextMenuTarget<BudgetResource>(sender);
            if (res == null || res.Parent == null) return;
            if (!(DataContext is BudgetViewModel vm)) return;

            var owner = res.Parent;
            var newRes = Services.ResourceRowFactory.CreateEmpty();
            // The new empty resource goes right after the clicked one, e.g. clicked at index 2
            // puts it at 3; if the resource is not found in its parent's list, -1 is passed
            // instead.
            int idx = owner.Resources.IndexOf(res);
            vm.AddResourceToItem(owner, newRes, idx >= 0 ? idx + 1 : -1);
            RealignAfterResourceAdd(owner, newRes);
            vm.StatusMessage = string.Format(Helpers.L10n.Get("L_Txt_ResourceAddedToItem"), owner.CustomName);
            // Focus moves to the new row's name field.
            FocusNewResourceName(newRes);
        }


        private void ResourcePresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(sender is ComboBox cb)) return;
            // Only user-driven changes count: the preset is written when the combo has keyboard
            // focus or its drop-down is open, so selection changes made while it is neither are
            // ignored.
            if (!cb.IsKeyboardFocusWithin && !cb.IsDropDownOpen) return;
            if (cb.DataContext is BudgetResource res)
            {
                var key = cb.SelectedValue as string;
                // A null value or one equal to the current PresetKey leaves the resource
                // untouched.
                if (key != null && key != res.PresetKey) res.PresetKey = key;
            }
        }

        // ── Insertar item después como hermano del recurso ────────────

        private void InsertItemAfterResource_Click(object sender, RoutedEventArgs e)
        {
            var res = GetContextMenuTarget<BudgetResource>(sender);
            if (res == null || res.Parent == null) return;
            if (!(DataContext is BudgetViewModel vm)) return;
            // The new row is placed after the resource's parent item, not inside it.
            InsertItemAfterTarget(vm, res.Parent);
        }

        private void InsertItemAfterTarget(BudgetViewModel vm, BudgetItem targetItem)
        {
            // The focused edit is committed before the view-model creates the row.
            CommitFocusedEdit();
            // Crea la fila nueva después del ítem indicado.
            vm.CreateNewRowAfter(targetItem);
        }

        // ── Atajos de teclado del presupuesto ─────
        private void BudgetShortcut_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys already handled by an inner control are left alone.
            if (e.Handled) return;
            if (!(DataContext is BudgetViewModel vm)) return;

            // Escape fuera de un editor de texto limpia la selección múltiple de recursos.
            var focused = Keyboard.FocusedElement as DependencyObject;
            // Editing is true when focus is in or under a text box or password box.
            bool editing = IsShortcutTextEditor(focused);
            // Escape clears the multiple resource selection only outside text editors and only
            // when something is selected, and the key is consumed.
            if (e.Key == Key.Escape && !editing && vm.SelectedResources.Count > 0)
            {
                vm.ClearResourceSelection();
                e.Handled = true;
                return;
            }

            // The resolver gets the editing flag, so the same key can mean different actions
            // inside and outside text editors.
            var accion = AtajosPresupuesto.Resolver(e.Key, Keyboard.Modifiers, editing);
            if (accion == AccionAtajo.Ninguna) return;

            // Copiar/pegar/duplicar filas: SOLO si el foco pertenece al ÁRBOL del
            // presupuesto y no estamos dentro de un ComboBox.
            bool filasBudget = accion is AccionAtajo.Copiar or AccionAtajo.Pegar
                                      or AccionAtajo.Duplicar;
            // Copy, paste and duplicate are ignored unless focus is inside BudgetTree and not in
            // or under a ComboBox; the key is then left unhandled for the focused control.
            if (filasBudget && (!BudgetTree.IsKeyboardFocusWithin
                                || focused is ComboBox
                                || (focused != null && FindParent<ComboBox>(focused) != null)))
                return;

            // Any resolved action consumes the key, even when its command cannot run or no target
            // can be selected.
            e.Handled = true;
            switch (accion)
            {
                case AccionAtajo.Deshacer:
                    ExecuteShortcut(vm.UndoCommand);
                    break;
                case AccionAtajo.Rehacer:
                    ExecuteShortcut(vm.RedoCommand);
                    break;
                case AccionAtajo.DeshacerPlanificacion:
                    ExecuteShortcut(vm.UndoPlanningCommand);
                    break;
                case AccionAtajo.Guardar:
                    // The pending edit is committed first so the saved budget includes it.
                    CommitFocusedEdit();
                    ExecuteShortcut(vm.SaveBudgetCommand);
                    break;
                case AccionAtajo.Buscar:
                    CommitFocusedEdit();
                    ExecuteShortcut(vm.FocusSearchCommand);
                    break;
                case AccionAtajo.AlternarRecursosInline:
                    // Afecta al ítem en foco; si no lo hay, al seleccionado en el árbol.
                    var contextTarget = (Keyboard.FocusedElement as FrameworkElement)?.DataContext;
                    if (!(contextTarget is BudgetItem) && !(contextTarget is BudgetResource))
                        contextTarget = BudgetTree.SelectedItem;
                    CommitFocusedEdit();
                    // The toggle runs only when the target could be selected and a budget item
                    // ends up selected.
                    if (SelectShortcutTarget(vm, contextTarget) && vm.SelectedBudgetItem != null)
                        ExecuteShortcut(vm.ToggleItemResourcesCommand);
                    break;
                case AccionAtajo.Copiar:
                    CopySelectedRows(vm);
                    break;
                case AccionAtajo.Pegar:
                    // Si hay recursos copiados se pegan los recursos; si no, el ítem.
                    if (SelectShortcutTarget(vm, BudgetTree.SelectedItem))
                    {
                        CommitFocusedEdit();
                        // Resource paste is tried first and item paste is used when it cannot
                        // execute.
                        if (vm.PasteResourcesCommand.CanExecute(null)) ExecuteShortcut(vm.PasteResourcesCommand);
                        else ExecuteShortcut(vm.PasteItemCommand);
                    }
                    break;
                case AccionAtajo.Duplicar:
                    // Solo en ítems.
                    if (BudgetTree.SelectedItem is BudgetItem di && SelectShortcutTarget(vm, di))
                    {
                        CommitFocusedEdit();
                        ExecuteShortcut(vm.DuplicateItemCommand);
                    }
                    break;
            }
        }

        /// <summary>
        /// True when focus is on, or nested inside, a TextBoxBase or PasswordBox.
        /// </summary>
        private static bool IsShortcutTextEditor(DependencyObject? focused)
            => focused is TextBoxBase || focused is PasswordBox
               || (focused != null && (FindParent<TextBoxBase>(focused) != null || FindParent<PasswordBox>(focused) != null));

        private static void ExecuteShortcut(System.Windows.Input.ICommand command)
        {
            // A null command or one whose CanExecute returns false is skipped without any message.
            if (command != null && command.CanExecute(null))
                command.Execute(null);
        }
    }
}
