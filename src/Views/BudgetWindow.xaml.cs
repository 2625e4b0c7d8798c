using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Bribenia.Helpers;
using Bribenia.Models;
using Bribenia.Services;
using Bribenia.ViewModels;

namespace Bribenia.Views
{
    /// <summary>
    /// Ventana principal del presupuesto: el árbol capítulo → partida → recurso y los menús de
    /// la obra. La lógica vive en el view-model y en los servicios; aquí solo se enlazan.
    /// </summary>
    public partial class BudgetWindow : Window
    {
        /// <summary>Ventanas de presupuesto abiertas, para el menú "Ventanas".</summary>
        private static readonly List<BudgetWindow> Abiertas = new();

        // DataContext del elemento sobre el que se abrió el último menú contextual.
        private object? _ctxTarget;
        // Arrastre en curso dentro del árbol: punto de inicio y nodo arrastrado.
        private Point? _dragStart;
        private Point? _gridDragStart;
        // La última tecla numérica fue el punto decimal del teclado numérico.
        private bool _teclaDecimalDelNumpad;
        // Recurso cuyo código se está escribiendo (destino de las sugerencias).
        private BudgetResource? _suggestTarget;
        // Columna de la cabecera que se está ensanchando con el ratón.
        private TextBlock? _headerResize;
        private GridLength _leftWidth = new(380);

        /// <summary>Unidades ofrecidas en el combo de la partida.</summary>
        public IReadOnlyList<string> UnitOptions { get; } = new[] { "und", "gl", "m", "m2", "m3", "kg", "ton", "lt", "hr", "día", "mes" };

        public BudgetWindow(BudgetViewModel vm)
        {
            InitializeComponent();
            // Las celdas leen y muestran los números en la cultura del usuario (coma decimal incluida).
            Language = System.Windows.Markup.XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag);
            L10n.Attach(this);
            DataContext = vm;
            WindowStateRestoreHelper.Track(this);
            RestoreSavedBounds();
            Closing += (_, _) => WindowBoundsStore.Save(WindowStateRestoreHelper.CaptureBounds(this));
            AvailableGrid.Columns.Add(new DataGridTextColumn { Header = "UniqueId", Binding = new System.Windows.Data.Binding(nameof(LinkedElementDetail.UniqueId)), IsReadOnly = true });
            AvailableGrid.Columns.Add(new DataGridTextColumn { Header = "Id", Binding = new System.Windows.Data.Binding(nameof(LinkedElementDetail.ElementId)), IsReadOnly = true });
            AvailableGrid.Columns.Add(new DataGridTextColumn { Header = "Cantidad", Binding = new System.Windows.Data.Binding(nameof(LinkedElementDetail.Quantity)) { StringFormat = "N2" }, IsReadOnly = true });
            vm.FocusSearchRequested += FocusSearch;
            Abiertas.Add(this);
            Loaded += (_, _) => ShowLicenseNotice();
            Closed += (_, _) => { vm.FocusSearchRequested -= FocusSearch; Abiertas.Remove(this); };
        }

        private BudgetViewModel Vm => (BudgetViewModel)DataContext;

        private void FocusSearch()
        {
            BudgetSearchTextBox.Focus();
            BudgetSearchTextBox.SelectAll();
        }

        /// <summary>En modo prueba, el aviso de licencia con la dirección del panel para recuperar la clave.</summary>
        private void ShowLicenseNotice()
        {
            var r = LicenseService.Comprobar();
            if (r.Valid) return;
            LicenseNoticeLines.Children.Add(new TextBlock { Text = string.Format(L10n.Get("L_Lic_Prueba"), r.Message), FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
            LicenseNoticeLines.Children.Add(new TextBlock { Text = L10n.Get(RecuperacionDeClave.ClaveDelTexto) + " " + RecuperacionDeClave.UrlVisible });
            LicenseNoticeBanner.Visibility = Visibility.Visible;
        }

        /// <summary>Lo que esta versión no incluye: un único aviso, con el nombre del menú pulsado.</summary>
        private void NotIncluded(object sender)
            => Dialogs.Show(string.Format(L10n.Get("L_Msg_NoIncluidoEnEstaVersion"), Label(sender)), Title, MessageBoxButton.OK, MessageBoxImage.Information);

        /// <summary>El texto del menú o botón pulsado (sirve de pregunta en los cuadros de entrada).</summary>
        private static string Label(object sender)
            => ((sender as HeaderedItemsControl)?.Header ?? (sender as ContentControl)?.Content)?.ToString()?.TrimEnd('.', '…', ' ') ?? "";

        // =====================================================================
        // HELPERS QUE USAN LOS HANDLERS
        // =====================================================================

        /// <summary>Confirma en el modelo el texto que se está escribiendo en la celda con foco.</summary>
        private void CommitFocusedEdit()
        {
            if (Keyboard.FocusedElement is TextBox tb)
                tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }

        /// <summary>Despliega la partida y deja a la vista la fila del recurso recién agregado.</summary>
        private void RealignAfterResourceAdd(BudgetItem owner, BudgetResource res)
        {
            owner.IsExpanded = true;
            Dispatcher.BeginInvoke(() => ContainerOf(res)?.BringIntoView(), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>Pone el foco en la descripción del recurso nuevo, una vez dibujada su fila.</summary>
        private void FocusNewResourceName(BudgetResource res)
        {
            Dispatcher.BeginInvoke(() =>
            {
                var box = ContainerOf(res) is { } c ? Descendants<TextBox>(c).FirstOrDefault(t => (t.Tag as string) == "Descripcion") : null;
                box?.Focus();
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>Muestra junto a cada entrada del menú el atajo de teclado que hace lo mismo.</summary>
        private static void RefreshShortcutContextMenu(ContextMenu cm)
        {
            foreach (var mi in cm.Items.OfType<MenuItem>())
            {
                var h = mi.Header as string ?? "";
                var accion = h.StartsWith("Pegar partida", StringComparison.Ordinal) ? AccionAtajo.Pegar
                    : h.StartsWith("Duplicar", StringComparison.Ordinal) ? AccionAtajo.Duplicar
                    : h.StartsWith("Desplegar", StringComparison.Ordinal) ? AccionAtajo.AlternarRecursosInline
                    : AccionAtajo.Ninguna;
                mi.InputGestureText = AtajosPresupuesto.Gesto(accion);
            }
        }

        private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            var p = child is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(child) : LogicalTreeHelper.GetParent(child);
            while (p != null && p is not T) p = VisualTreeHelper.GetParent(p);
            return p as T;
        }

        private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var c = VisualTreeHelper.GetChild(root, i);
                if (c is T t) yield return t;
                foreach (var d in Descendants<T>(c)) yield return d;
            }
        }

        /// <summary>La fila del árbol que muestra <paramref name="node"/> (null si no está dibujada).</summary>
        private TreeViewItem? ContainerOf(object node)
            => Descendants<TreeViewItem>(BudgetTree).FirstOrDefault(t => ReferenceEquals(t.DataContext, node));

        /// <summary>
        /// Lleva la selección del view-model al nodo: capítulo, partida (con su capítulo) o recurso
        /// (con su partida). False si el nodo no está en el presupuesto.
        /// </summary>
        private static bool SelectShortcutTarget(BudgetViewModel vm, object? target)
        {
            if (target is BudgetResource r) target = r.Parent;
            if (target is BudgetChapter ch)
            {
                vm.SetSelectedTreeItem(ch);
                vm.SelectedBudgetItem = null;
                vm.SelectedChapter = ch;
                return true;
            }
            if (target is not BudgetItem item) return false;
            var owner = vm.Chapters.Select(c => c.FindChapterContaining(item)).FirstOrDefault(c => c != null);
            if (owner == null) return false;
            vm.SetSelectedTreeItem(item);
            vm.SelectedChapter = owner;
            vm.SelectedBudgetItem = item;
            return true;
        }

        /// <summary>Copia los recursos marcados o, si no hay, la partida seleccionada en el árbol.</summary>
        private void CopySelectedRows(BudgetViewModel vm)
        {
            if (vm.SelectedResources.Count > 0) { vm.CopySelectedResources(); return; }
            if (BudgetTree.SelectedItem is BudgetResource r)
            {
                vm.SelectedResources.Add(r);
                vm.CopySelectedResources();
                return;
            }
            if (SelectShortcutTarget(vm, BudgetTree.SelectedItem as BudgetItem)) ExecuteShortcut(vm.CopyItemCommand);
        }

        /// <summary>Nodos sobre los que actúan los movimientos: los recursos marcados o la fila seleccionada.</summary>
        private List<object> SelectedNodes()
            => Vm.SelectedResources.Count > 0 ? Vm.SelectedResources.Cast<object>().ToList()
               : BudgetTree.SelectedItem is { } s ? new List<object> { s } : new List<object>();

        /// <summary>Pide un texto; null si se cancela.</summary>
        private string? Ask(string prompt, string initial = "")
        {
            var box = new TextBox { Text = initial, Margin = new Thickness(0, 6, 0, 8), MinWidth = 280 };
            var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right };
            var dlg = new Window
            {
                Title = Title, Owner = this, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new StackPanel { Margin = new Thickness(12), Children = { new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 }, box, ok } }
            };
            ok.Click += (_, _) => dlg.DialogResult = true;
            box.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
            return dlg.ShowDialog() == true ? box.Text : null;
        }

        /// <summary>Pide un número (acepta la coma o el punto del usuario); null si se cancela o no es número.</summary>
        private double? AskNumber(string prompt, double initial)
            => PriceInput.TryParse(Ask(prompt, initial.ToString(CultureInfo.CurrentCulture)), out var v) ? v : null;

        // =====================================================================
        // VENTANA Y DISPOSICIÓN
        // =====================================================================

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e) => BudgetShortcut_PreviewKeyDown(sender, e);

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape cierra las listas de sugerencias abiertas.
            if (e.Key != Key.Escape) return;
            PredAutocompletePopup.IsOpen = false;
            ResourceSuggestPopup.IsOpen = false;
        }

        private void WorkspaceRoot_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // El panel izquierdo no pasa de la mitad de la ventana.
            if (LeftPanel.Visibility == Visibility.Visible && LeftPanelCol.ActualWidth > e.NewSize.Width / 2)
                LeftPanelCol.Width = new GridLength(e.NewSize.Width / 2);
        }

        private void LeftPanelSplitter_DragDelta(object sender, DragDeltaEventArgs e)
            => LeftPanelCol.Width = new GridLength(Math.Clamp(LeftPanelCol.ActualWidth + e.HorizontalChange, 0, WorkspaceGrid.ActualWidth / 2));

        private void BtnToggleLeft_Click(object sender, RoutedEventArgs e)
        {
            bool ocultar = LeftPanel.Visibility == Visibility.Visible;
            if (ocultar) _leftWidth = LeftPanelCol.Width;
            LeftPanel.Visibility = ocultar ? Visibility.Collapsed : Visibility.Visible;
            LeftPanelCol.Width = ocultar ? new GridLength(0) : _leftWidth;
        }

        // La cabecera acompaña el ancho del árbol.
        private void BudgetTree_SizeChanged(object sender, SizeChangedEventArgs e) => HeaderGrid.Width = e.NewSize.Width;

        // ── Cabecera: arrastrar el borde derecho de un título cambia su ancho ──
        private TextBlock? HeaderEdgeAt(Point p)
            => ((Panel)HeaderGrid.Children[0]).Children.OfType<TextBlock>()
                .FirstOrDefault(t => Math.Abs(t.TranslatePoint(new Point(t.ActualWidth, 0), HeaderGrid).X - p.X) <= 3);

        private void HeaderGrid_MouseMove(object sender, MouseEventArgs e)
        {
            var p = e.GetPosition(HeaderGrid);
            if (_headerResize != null && e.LeftButton == MouseButtonState.Pressed)
                _headerResize.Width = Math.Max(30, p.X - _headerResize.TranslatePoint(new Point(0, 0), HeaderGrid).X);
            else
                HeaderGrid.Cursor = HeaderEdgeAt(p) != null ? Cursors.SizeWE : null;
        }

        private void HeaderGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _headerResize = HeaderEdgeAt(e.GetPosition(HeaderGrid));
            if (_headerResize != null) HeaderGrid.CaptureMouse();
        }

        private void HeaderGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _headerResize = null;
            HeaderGrid.ReleaseMouseCapture();
        }

        private void HeaderGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_headerResize == null) HeaderGrid.Cursor = null;
        }

        private void CloseCurvesPanel_Click(object sender, RoutedEventArgs e)
        {
            if (FindParent<TabItem>((DependencyObject)sender) is { } tab) tab.Visibility = Visibility.Collapsed;
        }

        private void PopOutCurves_Click(object sender, RoutedEventArgs e)
        {
            // Las curvas pasan a una ventana propia; al cerrarla vuelven al panel.
            var host = (Panel)((FrameworkElement)CurvesContainer.Parent).Parent;
            var scroll = (FrameworkElement)CurvesContainer.Parent;
            host.Children.Remove(scroll);
            var w = new Window { Title = Title, Owner = this, Width = 480, Height = 600, Content = scroll };
            w.Closed += (_, _) => { w.Content = null; host.Children.Add(scroll); };
            w.Show();
        }

        private void WindowsMenu_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            WindowsMenu.Items.Clear();
            foreach (var w in Abiertas)
            {
                var mi = new MenuItem { Header = ((BudgetViewModel)w.DataContext).CurrentFilePath is { } f ? System.IO.Path.GetFileName(f) : w.Title, IsChecked = w == this };
                mi.Click += (_, _) => { WindowStateRestoreHelper.RestoreIfMinimized(w); w.Activate(); };
                WindowsMenu.Items.Add(mi);
            }
        }

        /// <summary>La ventana abre donde y del tamaño que tenía la última que se cerró.</summary>
        private void RestoreSavedBounds()
        {
            if (WindowBoundsStore.Load() is not { } b) return;
            WindowStartupLocation = WindowStartupLocation.Manual;
            (Left, Top, Width, Height) = (b.Left, b.Top, b.Width, b.Height);
            if (b.Maximized) WindowState = WindowState.Maximized;
        }

        private void CommitWorkspaceEdit_Click(object sender, RoutedEventArgs e)
        {
            CommitFocusedEdit();
            Keyboard.ClearFocus();
        }

        // =====================================================================
        // ÁRBOL DEL PRESUPUESTO
        // =====================================================================

        private void BudgetTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            SelectShortcutTarget(Vm, e.NewValue);
            var item = e.NewValue as BudgetItem ?? (e.NewValue as BudgetResource)?.Parent;
            AvailableGrid.ItemsSource = item?.LinkedElementBreakdown;
        }

        private void BudgetTree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is DependencyObject d && FindParent<TextBox>(d) != null) return;
            if (BudgetTree.SelectedItem is BudgetItem item) { item.IsExpanded = !item.IsExpanded; e.Handled = true; }
        }

        private void BudgetTree_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Suprimir fuera de un editor borra la fila seleccionada (con la misma confirmación del menú).
            if (e.Key != Key.Delete || e.OriginalSource is TextBoxBase || BudgetTree.SelectedItem == null) return;
            DeleteNode(BudgetTree.SelectedItem);
            e.Handled = true;
        }

        private void BudgetTree_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) => _dragStart = null;

        private void BudgetTree_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || e.OriginalSource is TextBoxBase) { _dragStart = null; return; }
            var p = e.GetPosition(BudgetTree);
            if (_dragStart is not { } s) { _dragStart = p; return; }
            if (Math.Abs(p.X - s.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(p.Y - s.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            _dragStart = null;
            var nodes = SelectedNodes();
            if (nodes.Count > 0 && BudgetTreeCutService.CanCut(Vm.Chapters, nodes))
                DragDrop.DoDragDrop(BudgetTree, new DataObject(typeof(List<object>), nodes), DragDropEffects.Move);
        }

        /// <summary>El plan de mover lo arrastrado al nodo bajo el ratón (null si no se puede).</summary>
        private BudgetTreeCutService.MovePlan? DropPlan(DragEventArgs e)
        {
            if (e.Data.GetData(typeof(List<object>)) is not List<object> nodes) return null;
            var dest = (e.OriginalSource as FrameworkElement)?.DataContext;
            return BudgetTreeCutService.CreatePlan(Vm.Chapters, nodes, dest);
        }

        private void BudgetTree_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = DropPlan(e) != null ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        private void BudgetTree_DragLeave(object sender, DragEventArgs e) => e.Effects = DragDropEffects.None;

        private void BudgetTree_Drop(object sender, DragEventArgs e)
        {
            var plan = DropPlan(e);
            e.Handled = true;
            if (plan == null || !Vm.ApplyTreeEdit(plan.Apply)) return;
            SelectShortcutTarget(Vm, plan.Anchor);
        }

        private void MoveTree(TreeMoveDirection direction)
        {
            CommitFocusedEdit();
            var nodes = SelectedNodes();
            if (nodes.Count == 0 || !BudgetTreeBatchMoveService.CanMove(Vm.Chapters, nodes, direction)) return;
            Vm.ApplyTreeEdit(() => BudgetTreeBatchMoveService.Move(Vm.Chapters, nodes, direction));
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e) => MoveTree(TreeMoveDirection.Up);
        private void MoveDown_Click(object sender, RoutedEventArgs e) => MoveTree(TreeMoveDirection.Down);
        private void MoveIn_Click(object sender, RoutedEventArgs e) => MoveTree(TreeMoveDirection.In);
        private void MoveOut_Click(object sender, RoutedEventArgs e) => MoveTree(TreeMoveDirection.Out);

        private void ShowAllBreakdown_Click(object sender, RoutedEventArgs e) => EsquemaDelArbol.Aplicar(Vm.Chapters, NivelDeEsquema.Todo);
        private void HideAllBreakdown_Click(object sender, RoutedEventArgs e) => EsquemaDelArbol.Aplicar(Vm.Chapters, NivelDeEsquema.HastaPartidas);

        // ── Búsqueda en el presupuesto ──
        private void BudgetSearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            // Siguiente partida (tras la seleccionada) cuyo código o nombre contiene todos los términos.
            var terms = BudgetSearch.SplitTerms(BudgetSearchTextBox.Text);
            if (terms.Length == 0) return;
            var all = Vm.Chapters.SelectMany(c => c.GetAllItems()).ToList();
            int from = BudgetTree.SelectedItem is BudgetItem cur ? all.IndexOf(cur) + 1 : 0;
            var hit = all.Skip(from).Concat(all.Take(from)).FirstOrDefault(i => terms.All(t =>
                (i.Code + " " + i.DisplayName).Contains(t, StringComparison.CurrentCultureIgnoreCase)));
            if (hit == null) { Vm.StatusMessage = L10n.Get("L_Sta_SinDatos"); return; }
            ShowItem(hit);
            e.Handled = true;
        }

        /// <summary>Selecciona la partida en el árbol, con sus capítulos desplegados, y la deja a la vista; false si ya no está.</summary>
        private bool ShowItem(BudgetItem item)
        {
            if (!SelectShortcutTarget(Vm, item)) return false;
            foreach (var ch in Vm.Chapters.SelectMany(c => c.GetAllChapters()).Where(c => c.GetAllItems().Contains(item))) ch.IsExpanded = true;
            Dispatcher.BeginInvoke(() => { if (ContainerOf(item) is { } t) { t.IsSelected = true; t.BringIntoView(); } }, System.Windows.Threading.DispatcherPriority.Loaded);
            return true;
        }

        // =====================================================================
        // EDICIÓN EN LAS CELDAS
        // =====================================================================

        private void BudgetEditField_GotFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is not TextBox tb) return;
            SelectShortcutTarget(Vm, tb.DataContext);
            tb.SelectAll();
        }

        private void BudgetEditField_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // Enter confirma la celda.
            if (e.Key == Key.Enter && sender is TextBox tb) tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }

        private void BudgetDescEditor_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb && tb.DataContext is BudgetItem item && tb.Text != item.DisplayName)
            {
                item.CustomName = tb.Text;
                Vm.HasUnsavedChanges = true;
            }
        }

        private void BudgetNumericField_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            _teclaDecimalDelNumpad = e.Key == Key.Decimal;
            if (e.Key == Key.Enter && sender is TextBox tb) NormalizeNumeric(tb, tb.Text);
        }

        private void BudgetNumericField_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // El punto del teclado numérico escribe el separador decimal de la cultura.
            var sustituto = TeclaDecimalDelNumpad.Sustituto(e.Text, _teclaDecimalDelNumpad, CultureInfo.CurrentCulture);
            _teclaDecimalDelNumpad = false;
            if (sustituto == null || sender is not TextBox tb) return;
            int at = tb.SelectionStart;
            tb.Text = tb.Text.Remove(at, tb.SelectionLength).Insert(at, sustituto);
            tb.SelectionStart = at + sustituto.Length;
            e.Handled = true;
        }

        private void BudgetNumericField_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Lo pegado entra normalizado; si no es un número, no se pega.
            if (sender is not TextBox tb || e.DataObject.GetData(DataFormats.UnicodeText) is not string text) return;
            e.CancelCommand();
            NormalizeNumeric(tb, text);
        }

        /// <summary>Escribe el número normalizado en la celda y lo confirma; un texto inválido no se aplica.</summary>
        private void NormalizeNumeric(TextBox tb, string text)
        {
            var r = BudgetNumericEdit.Normalize(text, typeof(double), CultureInfo.CurrentCulture);
            if (r.IsNumeric && !r.IsValid) return;
            tb.Text = r.NormalizedText;
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }

        // ── Código del recurso: sugerencias de recursos ya usados ──
        private void ResourceCode_GotFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            BudgetEditField_GotFocus(sender, e);
            _suggestTarget = (sender as FrameworkElement)?.DataContext as BudgetResource;
        }

        private void ResourceCode_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not TextBox tb) return;
            var typed = tb.Text.Remove(tb.SelectionStart, tb.SelectionLength).Insert(tb.SelectionStart, e.Text);
            var hits = Vm.Chapters.SelectMany(c => c.GetAllItems()).SelectMany(i => i.Resources)
                .Where(r => r != _suggestTarget && (r.DisplayCode.Contains(typed, StringComparison.OrdinalIgnoreCase) || (r.Name ?? "").Contains(typed, StringComparison.CurrentCultureIgnoreCase)))
                .GroupBy(ResourceUnitCoherence.ClaveRecurso).Select(g => g.First()).Take(50).ToList();
            ResourceSuggestList.ItemsSource = hits.Select(r => new ListBoxItem
            {
                Tag = r,
                Content = $"{Vm.ProjectDocTitle}\t{r.DisplayCode}\t{r.Name}\t{r.UnitPrice:N2}"
            }).ToList();
            ResourceSuggestPopup.IsOpen = hits.Count > 0;
        }

        private void ResourceCode_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!ResourceSuggestPopup.IsOpen) return;
            if (e.Key == Key.Escape) { ResourceSuggestPopup.IsOpen = false; e.Handled = true; }
            else if (e.Key == Key.Down) { ResourceSuggestList.SelectedIndex = Math.Min(ResourceSuggestList.SelectedIndex + 1, ResourceSuggestList.Items.Count - 1); e.Handled = true; }
            else if (e.Key == Key.Up) { ResourceSuggestList.SelectedIndex = Math.Max(ResourceSuggestList.SelectedIndex - 1, 0); e.Handled = true; }
            else if (e.Key == Key.Enter && ResourceSuggestList.SelectedItem != null) { ResourceSuggest_Click(sender, null!); e.Handled = true; }
        }

        private void ResourceSuggest_Click(object sender, MouseButtonEventArgs e)
        {
            // El recurso elegido da nombre, unidad, clase y precio al recurso que se está escribiendo.
            ResourceSuggestPopup.IsOpen = false;
            if ((ResourceSuggestList.SelectedItem as ListBoxItem)?.Tag is not BudgetResource src || _suggestTarget is not { } dst) return;
            Vm.SaveUndoState();
            dst.Name = src.Name; dst.Unit = src.Unit; dst.ResourceType = src.ResourceType; dst.UnitPrice = src.UnitPrice;
            dst.CodePrefix = src.CodePrefix; dst.CodeNumber = src.CodeNumber;
            dst.Parent?.RefreshCosts();
            Vm.HasUnsavedChanges = true;
        }

        // ── Predecesores: la partida elegida se agrega a los predecesores de la seleccionada ──
        private void PredAutocomplete_Accept(object sender, MouseButtonEventArgs e)
        {
            PredAutocompletePopup.IsOpen = false;
            if ((PredAutocompleteList.SelectedItem as ListBoxItem)?.Tag is not PlanningEntry pred || Vm.SelectedBudgetItem?.PlanningData is not { } plan) return;
            Vm.ApplyPlanningEdit(() => plan.Predecessors = string.IsNullOrWhiteSpace(plan.Predecessors)
                ? pred.RowId.ToString(CultureInfo.InvariantCulture)
                : plan.Predecessors + ";" + pred.RowId.ToString(CultureInfo.InvariantCulture));
        }

        private void PredAutocomplete_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) { PredAutocomplete_Accept(sender, null!); e.Handled = true; }
            else if (e.Key == Key.Escape) { PredAutocompletePopup.IsOpen = false; e.Handled = true; }
        }

        // ── Elementos de la partida (panel izquierdo): vincular arrastrando es la vinculación manual ──
        private void AvailableGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => NotIncluded(sender);
        private void AvailableGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => _gridDragStart = e.GetPosition(AvailableGrid);
        private void AvailableGrid_PreviewMouseLeftButtonUp_Highlight(object sender, MouseButtonEventArgs e) => _gridDragStart = null;

        private void AvailableGrid_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_gridDragStart is not { } s || e.LeftButton != MouseButtonState.Pressed) return;
            var p = e.GetPosition(AvailableGrid);
            if (Math.Abs(p.X - s.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(p.Y - s.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            _gridDragStart = null;
            NotIncluded(sender);
        }
    }
}
