/*
 * Builds a window over the budget's planning entries with three views: a filterable read-only
 * table, an optional analysis grid that shows either progress curves or a monthly cash flow, and a
 * 5D scope tab. The constructor creates the controls and the columns, then hooks each filter
 * control so that it redraws the table. It also subscribes Refrescar to the view-model's
 * PlanningDataChanged, which rebuilds the zone and stage options, then the table, the analysis and
 * the scope. The zone and stage selections feed TareasDelAlcance, and both the table and the scope
 * read it. View preferences are loaded once, applied to the columns and the analysis panel, and
 * saved back on Closing.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Bribenia.Controls;
using Bribenia.Helpers;
using Bribenia.Models;
using Bribenia.Services;
using Bribenia.ViewModels;

namespace Bribenia.Views;

/// <summary>
/// El cronograma del presupuesto: la tabla de la planificación con su filtro, la zona y etapa de las
/// tareas elegidas, el panel de análisis (curva S o flujo de caja) y el alcance 5D. Sigue los cambios
/// de la planificación; las preferencias de vista se leen al abrir y se guardan al cerrar.
/// </summary>
public sealed class CronogramaWindow : Window
{
    /// <summary>Una opción del filtro de zona o etapa: todas, sin asignar o una clasificación.</summary>
    private sealed record Opcion(string Texto, string? Id = null, bool SinAsignar = false)
    {
        /// <summary>
        /// The zone and stage combos display items through this override, and MostrarAlcance builds
        /// the scope label by concatenating the two selected items, which also calls it.
        /// </summary>
        public override string ToString() => Texto;
    }

    private readonly BudgetViewModel _vm;
    /// <summary>
    /// A caller-supplied action that the scope panel uses to show a budget item; its bool result is
    /// ignored here.
    /// </summary>
    private readonly Func<BudgetItem, bool> _verPartida;
    /// <summary>
    /// This is loaded in a field initializer, so it is ready before the constructor body reads it.
    /// Its Preferences object is changed in place by MostrarPanelDeAnalisis and GuardarPreferencias
    /// and then saved.
    /// </summary>
    private readonly CronogramaViewPreferencesLoadResult _preferencias = CronogramaViewPreferencesService.Load();
    /// <summary>
    /// Extended selection lets AsignarZonaYEtapa act on several tasks at once.
    /// </summary>
    private readonly DataGrid _tabla = new() { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Extended };
    /// <summary>
    /// This message is placed in the same grid row as the table and added after it, so it is drawn
    /// over the table when shown.
    /// </summary>
    private readonly TextBlock _sinPlanificacion = new() { Text = "El presupuesto no tiene planificación.", Margin = new Thickness(12) };
    private readonly TextBox _texto = new() { Width = 160 };
    private readonly CheckBox _criticas = new() { Content = "Críticas" }, _atrasadas = new() { Content = "Atrasadas" },
        _conAvisos = new() { Content = "Con avisos" }, _analisisAbierto = new() { Content = "Panel de análisis" };
    /// <summary>
    /// _estado holds PlanningExecutionState keys, _horizonte holds week counts (0 means the whole
    /// term), and _tipoDeAnalisis holds "curve" or "cashflow". MostrarTabla and MostrarAnalisis
    /// cast SelectedValue to exactly these types.
    /// </summary>
    private readonly ComboBox _estado = new(), _horizonte = new(), _zona = new(), _etapa = new(), _tipoDeAnalisis = new();
    private readonly DataGrid _analisis = new() { AutoGenerateColumns = false, IsReadOnly = true };
    private readonly TextBlock _notas = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// This is grid row 3. When the panel is open its height comes from the saved
    /// AnalysisHeightDip, and when it is closed the height is Auto; its ActualHeight is read back
    /// to remember the size the user dragged.
    /// </summary>
    private readonly RowDefinition _filaAnalisis = new();
    private readonly GridSplitter _divisor = new() { Height = 5, HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// Assigned in the constructor to the DockPanel that holds the analysis kind selector, the
    /// notes and the analysis grid.
    /// </summary>
    private readonly FrameworkElement _panelAnalisis;
    private readonly PlanningScopeSummaryPanel _alcance = new();
    /// <summary>
    /// This panel is refilled on every MostrarAlcance call and then handed to _alcance as its
    /// distribution content.
    /// </summary>
    private readonly PlanningScopeDistributionPanel _distribucion = new();
    // La clave de cada columna en las preferencias de vista.
    private readonly Dictionary<DataGridColumn, string> _claves = new();
    /// <summary>
    /// The payment state number chosen in the scope panel, or null when none is chosen. It is
    /// passed both to the summary build and back to the panel.
    /// </summary>
    private int? _documento;
    // Mientras se rehacen las opciones de zona y etapa, sus cambios de selección no recalculan nada.
    private bool _refrescando;

    /// <summary>
    /// The order of the steps matters. Columns must exist before their saved preferences are
    /// applied and before the header menu is built from them. Selection handlers are attached after
    /// Opciones sets each first index, so no redraw runs half-built. Refrescar runs only once every
    /// control is in place.
    /// </summary>
    public CronogramaWindow(BudgetViewModel vm, Func<BudgetItem, bool> verPartida)
    {
        _vm = vm;
        _verPartida = verPartida;
        Title = "Cronograma";
        Width = 1100; Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Fechas y números en la cultura del usuario, como en la ventana del presupuesto.
        Language = System.Windows.Markup.XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag);

        // The first argument is the key the preferences file uses for the column, so renaming it
        // loses that column's saved width and visibility.
        Columna("Code", "Código", nameof(PlanningEntry.ItemCode));
        Columna("Name", "Nombre", nameof(PlanningEntry.Name));
        Columna("Duration", "Duración", nameof(PlanningEntry.Duration));
        Columna("Start", "Inicio", nameof(PlanningEntry.StartDate), "d");
        Columna("End", "Término", nameof(PlanningEntry.EndDate), "d");
        Columna("Predecessors", "Predecesoras", nameof(PlanningEntry.Predecessors));
        Columna("Workers", "Obreros", nameof(PlanningEntry.Workers));
        // For example, 12.34 shows as "12.3" and 50 shows as "50".
        Columna("Progress", "Avance %", nameof(PlanningEntry.ProgressPercent), "0.#");
        Columna("Critical", "Crítica", nameof(PlanningEntry.IsCritical));
        Columna("TotalFloat", "Holgura total", nameof(PlanningEntry.TotalFloat));
        Columna("Warning", "Aviso", nameof(PlanningEntry.Warning));
        // A nested path; if the entry has no Zone, the binding leaves the cell empty.
        Columna("Zone", "Zona", "Zone.Label");
        Columna("Stage", "Etapa", "Stage.Label");
        // Applied before the menu is built, so each menu item's check mark starts from the saved
        // visibility.
        AplicarPreferenciasDeColumnas();
        // El menú de las cabeceras muestra u oculta columnas.
        var columnas = new ContextMenu();
        foreach (var col in _tabla.Columns)
        {
            var mi = new MenuItem { Header = col.Header, IsCheckable = true, IsChecked = col.Visibility == Visibility.Visible };
            // A checkable item flips IsChecked before Click fires, so the handler reads the new
            // state. The closure ties each item to its own column.
            mi.Click += (_, _) => col.Visibility = mi.IsChecked ? Visibility.Visible : Visibility.Collapsed;
            columnas.Items.Add(mi);
        }
        // One style gives every column header the same menu.
        _tabla.ColumnHeaderStyle = new Style(typeof(DataGridColumnHeader)) { Setters = { new Setter(ContextMenuProperty, columnas) } };

        Opciones(_estado, (PlanningExecutionState.All, "Todas"), (PlanningExecutionState.NotStarted, "Sin iniciar"),
            (PlanningExecutionState.InProgress, "En curso"), (PlanningExecutionState.Completed, "Terminadas"));
        Opciones(_horizonte, (0, "Todo el plazo"), (2, "2 semanas"), (4, "4 semanas"), (6, "6 semanas"));
        Opciones(_tipoDeAnalisis, ("curve", "Curva S"), ("cashflow", "Flujo de caja"));
        // Any saved value other than "cashflow", including null, falls back to the S curve.
        _tipoDeAnalisis.SelectedValue = _preferencias.Preferences.AnalysisKind == "cashflow" ? "cashflow" : "curve";
        _analisisAbierto.IsChecked = _preferencias.Preferences.AnalysisOpen;

        var zonaYEtapa = new Button { Content = "Zona y etapa…", Padding = new Thickness(8, 0, 8, 0) };
        zonaYEtapa.Click += (_, _) => AsignarZonaYEtapa();
        var filtro = new WrapPanel { Margin = new Thickness(6) };
        foreach (var c in new FrameworkElement[] { new Label { Content = "Buscar" }, _texto, _criticas, _atrasadas, _conAvisos,
                     new Label { Content = "Estado" }, _estado, new Label { Content = "Horizonte" }, _horizonte,
                     new Label { Content = "Zona" }, _zona, new Label { Content = "Etapa" }, _etapa, zonaYEtapa, _analisisAbierto })
        {
            c.Margin = new Thickness(0, 0, 8, 0);
            c.VerticalAlignment = VerticalAlignment.Center;
            filtro.Children.Add(c);
        }

        _tipoDeAnalisis.Margin = new Thickness(6, 0, 6, 4);
        _tipoDeAnalisis.HorizontalAlignment = HorizontalAlignment.Left;
        var analisis = new DockPanel();
        // A DockPanel gives its last child the remaining space, so the analysis grid has to be
        // added after the selector and the notes.
        DockPanel.SetDock(_tipoDeAnalisis, Dock.Top);
        DockPanel.SetDock(_notas, Dock.Bottom);
        analisis.Children.Add(_tipoDeAnalisis);
        analisis.Children.Add(_notas);
        analisis.Children.Add(_analisis);
        _panelAnalisis = analisis;

        // The rows are, in order: the filter bar (Auto), the table (fills the rest), the splitter
        // (Auto) and the analysis panel (_filaAnalisis).
        var cronograma = new Grid
        {
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition(), new RowDefinition { Height = GridLength.Auto }, _filaAnalisis }
        };
        Ubicar(cronograma, filtro, 0);
        Ubicar(cronograma, _tabla, 1);
        Ubicar(cronograma, _sinPlanificacion, 1);
        Ubicar(cronograma, _divisor, 2);
        Ubicar(cronograma, _panelAnalisis, 3);
        Content = new TabControl
        {
            Items =
            {
                new TabItem { Header = "Cronograma", Content = cronograma },
                new TabItem { Header = "Alcance 5D", Content = _alcance }
            }
        };

        // This applies the saved open state before the Click handler is attached. Setting
        // IsChecked in code does not raise Click, so it is called directly here.
        MostrarPanelDeAnalisis();
        foreach (var c in new[] { _criticas, _atrasadas, _conAvisos }) c.Click += (_, _) => MostrarTabla();
        _texto.TextChanged += (_, _) => MostrarTabla();
        _estado.SelectionChanged += (_, _) => MostrarTabla();
        _horizonte.SelectionChanged += (_, _) => MostrarTabla();
        foreach (var combo in new[] { _zona, _etapa })
            combo.SelectionChanged += (_, _) => { if (!_refrescando) { MostrarTabla(); MostrarAlcance(); } };
        // Only the kind selector redraws the analysis; the table filters do not affect it.
        _tipoDeAnalisis.SelectionChanged += (_, _) => MostrarAnalisis();
        _analisisAbierto.Click += (_, _) => MostrarPanelDeAnalisis();

        // This must run before any handler reaches TareasDelAlcance, because that method
        // dereferences the zone and stage selections that Refrescar fills.
        Refrescar();
        vm.PlanningDataChanged += Refrescar;
        // Saving on Closing, while the window is still laid out, gives the columns and the
        // analysis row real ActualWidth and ActualHeight values.
        Closing += (_, _) => GuardarPreferencias();
        // Unsubscribing stops the view-model from calling Refrescar on a closed window.
        Closed += (_, _) => vm.PlanningDataChanged -= Refrescar;
    }

    /// <summary>
    /// Only the IsCritical path gets a check box column; every other path gets a text column, and a
    /// null format leaves the value unformatted.
    /// </summary>
    private void Columna(string clave, string titulo, string ruta, string? formato = null)
    {
        var binding = new Binding(ruta) { StringFormat = formato };
        DataGridColumn col = ruta == nameof(PlanningEntry.IsCritical)
            ? new DataGridCheckBoxColumn { Binding = binding }
            : new DataGridTextColumn { Binding = binding };
        col.Header = titulo;
        _claves[col] = clave;
        _tabla.Columns.Add(col);
    }

    /// <summary>
    /// Each option becomes a KeyValuePair, so SelectedValue returns the key and the list shows the
    /// text. The first option is selected so each filter starts at its broadest value.
    /// </summary>
    private static void Opciones<T>(ComboBox combo, params (T Valor, string Texto)[] opciones)
    {
        combo.ItemsSource = opciones.Select(o => new KeyValuePair<T, string>(o.Valor, o.Texto)).ToList();
        combo.SelectedValuePath = "Key";
        combo.DisplayMemberPath = "Value";
        combo.SelectedIndex = 0;
    }

    private static void Ubicar(Grid grid, UIElement elemento, int fila)
    {
        Grid.SetRow(elemento, fila);
        grid.Children.Add(elemento);
    }

    // =====================================================================
    // PREFERENCIAS DE VISTA
    // =====================================================================

    /// <summary>Cada columna con la clave guardada toma su visibilidad y su ancho.</summary>
    private void AplicarPreferenciasDeColumnas()
    {
        foreach (var col in _tabla.Columns)
        {
            // A column with no saved entry keeps its defaults. A null Visible or WidthDip leaves
            // that setting alone, and only an explicit false hides the column.
            if (!_preferencias.Preferences.Columns.TryGetValue(_claves[col], out var p)) continue;
            if (p.Visible == false) col.Visibility = Visibility.Collapsed;
            if (p.WidthDip is { } ancho) col.Width = new DataGridLength(ancho);
        }
    }

    /// <summary>
    /// Guarda lo que la ventana tiene: columnas visibles y sus anchos, tipo de análisis y panel abierto
    /// con su alto. Un archivo que no se pudo leer (o de una versión posterior) no se sobrescribe.
    /// </summary>
    private void GuardarPreferencias()
    {
        if (!_preferencias.CanSave) return;
        var p = _preferencias.Preferences;
        foreach (var col in _tabla.Columns)
        {
            // Creates an entry for a column that the loaded file did not have yet.
            if (!p.Columns.TryGetValue(_claves[col], out var c)) p.Columns[_claves[col]] = c = new CronogramaColumnPreference();
            c.Visible = col.Visibility == Visibility.Visible;
            // A column that was never measured, such as a hidden one, has an ActualWidth of 0 and
            // keeps its stored width. A measured width is a fixed pixel width, so IsStar is
            // cleared.
            if (col.ActualWidth > 0) { c.WidthDip = col.ActualWidth; c.IsStar = false; }
        }
        // This cast is safe to rely on because the constructor always selects "curve" or
        // "cashflow".
        p.AnalysisKind = (string)_tipoDeAnalisis.SelectedValue;
        p.AnalysisOpen = _analisisAbierto.IsChecked == true;
        // When the panel is closed, its height was already stored by MostrarPanelDeAnalisis at the
        // moment it was closed.
        if (p.AnalysisOpen && _filaAnalisis.ActualHeight > 0) p.AnalysisHeightDip = _filaAnalisis.ActualHeight;
        CronogramaViewPreferencesService.Save(p);
    }

    // =====================================================================
    // TABLA Y FILTRO
    // =====================================================================

    /// <summary>La planificación cambió: opciones de zona y etapa, tabla, análisis y alcance.</summary>
    private void Refrescar()
    {
        // Replacing the ItemsSource and the SelectedItem raises SelectionChanged; the flag holds
        // those redraws back until both combos are rebuilt, and the three redraws below then run
        // once.
        _refrescando = true;
        OpcionesDeClasificacion(_zona, PlanningClassificationKind.Zone, "Todas las zonas", L10n.Get("L_PlanClass_NoZone"));
        OpcionesDeClasificacion(_etapa, PlanningClassificationKind.Stage, "Todas las etapas", L10n.Get("L_PlanClass_NoStage"));
        _refrescando = false;
        MostrarTabla();
        MostrarAnalisis();
        MostrarAlcance();
    }

    /// <summary>Todas, sin asignar y las clasificaciones en uso; la elegida se mantiene si sigue.</summary>
    private void OpcionesDeClasificacion(ComboBox combo, PlanningClassificationKind tipo, string todas, string sinAsignar)
    {
        var antes = combo.SelectedItem as Opcion;
        // The first two options both have a null Id. SinAsignar false means "all" and SinAsignar
        // true means "unassigned".
        var opciones = new List<Opcion> { new(todas), new(sinAsignar, SinAsignar: true) };
        opciones.AddRange(PlanningClassificationService.GetOptions(_vm.PlanningEntries, tipo).Select(o => new Opcion(o.Label, o.Id)));
        combo.ItemsSource = opciones;
        // Options are matched by Id and SinAsignar, not by text. "All" therefore matches "all",
        // and a classification that is still in use stays selected. If the previous choice is
        // gone, or nothing was selected, the combo falls back to "all".
        combo.SelectedItem = opciones.FirstOrDefault(o => antes != null && o.Id == antes.Id && o.SinAsignar == antes.SinAsignar) ?? opciones[0];
    }

    /// <summary>Las tareas que admite la zona y etapa del filtro; null si el filtro no pide ninguna.</summary>
    private IReadOnlySet<string>? TareasDelAlcance()
    {
        Opcion zona = (Opcion)_zona.SelectedItem, etapa = (Opcion)_etapa.SelectedItem;
        // With both combos on "all" there is no scope filter. For example, zone "unassigned" with
        // stage "all" resolves the criteria (null, null, true, false).
        if (zona.Id == null && !zona.SinAsignar && etapa.Id == null && !etapa.SinAsignar) return null;
        return PlanningScopeService.Resolve(_vm.PlanningEntries,
            new PlanningScopeCriteria(zona.Id, etapa.Id, zona.SinAsignar, etapa.SinAsignar)).TaskIds;
    }

    private void MostrarTabla()
    {
        var filas = _vm.PlanningEntries;
        // The result is read as one flag per entry, in the same order as filas. With no status
        // date set, today's date is used.
        var visibles = PlanningWindowFilterService.ComputeVisibility(filas, _texto.Text, _criticas.IsChecked == true,
            _atrasadas.IsChecked == true, _conAvisos.IsChecked == true, (PlanningExecutionState)_estado.SelectedValue,
            (int)_horizonte.SelectedValue, _vm.StatusDate ?? DateTime.Today, TareasDelAlcance());
        // The index overload of Where keeps each entry whose flag is set, and a new list is built
        // on every redraw.
        _tabla.ItemsSource = filas.Where((_, i) => visibles[i]).ToList();
        // The message depends on the total entry count. A filter that matches nothing just leaves
        // the table empty.
        _sinPlanificacion.Visibility = filas.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Zona y etapa de las tareas elegidas, con los pasos de los ajustes de la planificación.</summary>
    private void AsignarZonaYEtapa()
    {
        // Summary rows and entries with a blank StableId are left out. With no valid selection,
        // the dialog still opens with an empty set.
        var tareas = _tabla.SelectedItems.OfType<PlanningEntry>().Where(p => !p.IsSummary && !string.IsNullOrWhiteSpace(p.StableId))
            .Select(p => p.StableId).ToHashSet(StringComparer.Ordinal);
        var dlg = new PlanningClassificationDialog(_vm.PlanningEntries, tareas) { Owner = this };
        // Nothing is applied when the dialog is cancelled or returns no changes.
        if (dlg.ShowDialog() != true || dlg.Changes.Count == 0) return;
        // If ApplyPlanningEdit throws an InvalidOperationException, it is shown as a conflict
        // warning instead of propagating.
        try { _vm.ApplyPlanningEdit(() => PlanningClassificationService.Apply(_vm.PlanningEntries, dlg.Changes)); }
        catch (InvalidOperationException) { Dialogs.Show(L10n.Get("L_PlanClass_Conflict"), Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    // =====================================================================
    // ANÁLISIS: CURVA S O FLUJO DE CAJA
    // =====================================================================

    private void MostrarPanelDeAnalisis()
    {
        bool abierto = _analisisAbierto.IsChecked == true;
        // Al cerrarlo se recuerda el alto que tenía, para volver a abrirlo igual.
        if (!abierto && _filaAnalisis.ActualHeight > 0) _preferencias.Preferences.AnalysisHeightDip = _filaAnalisis.ActualHeight;
        _panelAnalisis.Visibility = _divisor.Visibility = abierto ? Visibility.Visible : Visibility.Collapsed;
        // A closed panel gets an Auto row holding only collapsed content, so the table takes the
        // freed space.
        _filaAnalisis.Height = abierto ? new GridLength(_preferencias.Preferences.AnalysisHeightDip) : GridLength.Auto;
    }

    /// <summary>Una tabla de texto: la primera columna y una por serie o concepto.</summary>
    private void MostrarFilas(IReadOnlyList<string> titulos, IEnumerable<string[]> filas, IEnumerable<string> notas)
    {
        // Columns are rebuilt on every call. Column i binds to index i of each row's string array,
        // so each row needs exactly as many cells as there are titles.
        _analisis.Columns.Clear();
        for (int i = 0; i < titulos.Count; i++)
            _analisis.Columns.Add(new DataGridTextColumn { Header = titulos[i], Binding = new Binding($"[{i}]") });
        _analisis.ItemsSource = filas.ToList();
        _notas.Text = string.Join("\n", notas);
    }

    /// <summary>
    /// A null value shows as an em dash. In an en-US culture, 1234.5 shows as "1,234.50".
    /// </summary>
    private static string Monto(double? v) => v?.ToString("N2", CultureInfo.CurrentCulture) ?? "—";

    private void MostrarAnalisis()
    {
        if ((string)_tipoDeAnalisis.SelectedValue == "cashflow")
        {
            var f = _vm.FlujoDeCaja();
            // Each concept's array is indexed by month: cell m comes from Valores[m], so every
            // array must be at least as long as Months.
            var conceptos = new (string Titulo, double[] Valores)[]
            {
                ("Costo directo", f.CostoDirecto), ("GG", f.GG), ("Utilidad", f.Utilidad), ("Factores antes de IVA", f.FactoresPreIva),
                ("Neto", f.Neto), ("IVA", f.Iva), ("Factores después de IVA", f.FactoresPostIva), ("Total", f.Total),
                ("Devolución de anticipo", f.DevAnticipo), ("Retención", f.Retencion), ("Total a facturar", f.TotalFacturar),
                ("% del período", f.PctParcial), ("% acumulado", f.PctAcum)
            };
            var notas = new List<string>();
            if (f.TieneSinProgramar) notas.Add("Sin programar: " + string.Join(", ", f.CodigosSinProgramar));
            if (f.CapMesesExcedido) notas.Add(L10n.Get("L_Curves_NoteContractHorizon"));
            // The first column shows each month in a culture-independent year-month form, with one
            // row per entry in Months.
            MostrarFilas(conceptos.Select(c => c.Titulo).Prepend("Mes").ToList(),
                f.Months.Select((mes, m) => conceptos.Select(c => Monto(c.Valores[m])).Prepend(mes.ToString("yyyy-MM", CultureInfo.InvariantCulture)).ToArray()),
                notas);
            return;
        }
        var series = _vm.CurvasDeAvance();
        // The rows are the distinct calendar days found in any series, in ascending order. A
        // series with no sample on a day gets an empty cell; when a series has several samples on
        // one day, the first one is used.
        var fechas = series.SelectMany(s => s.Samples).Select(p => p.Date.Date).Distinct().Order();
        MostrarFilas(series.Select(s => L10n.Get(s.LabelKey)).Prepend("Fecha").ToList(),
            fechas.Select(d => series.Select(s => s.Samples.FirstOrDefault(p => p.Date.Date == d) is { } p ? Monto(p.Value) : "")
                .Prepend(d.ToString("d", CultureInfo.CurrentCulture)).ToArray()),
            series.SelectMany(s => s.Note.Split('\n', StringSplitOptions.RemoveEmptyEntries)).Distinct().Select(L10n.Get));
    }

    // =====================================================================
    // ALCANCE 5D
    // =====================================================================

    /// <summary>
    /// El resumen y los recursos del alcance del filtro (zona y etapa), con el estado de pago elegido,
    /// y el reparto de todo el presupuesto por zonas y etapas.
    /// </summary>
    private void MostrarAlcance()
    {
        // Only ArgumentException and InvalidOperationException are caught and shown in the panel;
        // any other exception propagates.
        try
        {
            var fecha = _vm.StatusDate ?? DateTime.Today;
            var tareas = TareasDelAlcance();
            // A null task set builds the summary for the whole budget.
            var resumen = PlanningScopeSummaryService.Build(_vm.Chapters, _vm.PlanningEntries, _vm.WorkCalendar, fecha, tareas, _vm.PaymentStates, _documento);
            var recursos = PlanningResourceScopeService.Build(_vm.Chapters, tareas, _vm.PlanningEntries);
            // Un número repetido no se distingue: queda como una opción ambigua.
            var documentos = _vm.PaymentStates.GroupBy(d => d.Number)
                .Select(g => new PlanningScopePaymentOption(g.Key, g.Count() == 1 ? g.First().Date : null, g.Count() > 1)).ToList();
            // This maps a positional key to the item's "code name" text. The key for item 2 of
            // subchapter 1 of chapter 0 is "c0.s1.i2".
            var origenes = new Dictionary<string, string>(StringComparer.Ordinal);
            void Recorrer(BudgetChapter ch, string ruta)
            {
                for (int i = 0; i < ch.Items.Count; i++) origenes[$"{ruta}.i{i}"] = ch.Items[i].Code + " " + ch.Items[i].DisplayName;
                for (int s = 0; s < ch.SubChapters.Count; s++) Recorrer(ch.SubChapters[s], $"{ruta}.s{s}");
            }
            for (int c = 0; c < _vm.Chapters.Count; c++) Recorrer(_vm.Chapters[c], "c" + c);
            _alcance.Present(
                new PlanningScopePanelSnapshot(resumen, recursos, _zona.SelectedItem + " · " + _etapa.SelectedItem, _vm.CurrencyCode, 2,
                    documentos, _documento, origenes),
                new PlanningScopePanelCallbacks(
                    SelectPaymentDocument: n => { _documento = n; MostrarAlcance(); },
                    OpenPaymentDocument: n => new PaymentStatesWindow(_vm, "Estados de pago", n) { Owner = this }.Show(),
                    ViewBudgetItem: n => _verPartida(n.ItemReference),
                    Refresh: MostrarAlcance));
            // When a zone or stage filter applies, a second summary for the whole budget is built,
            // so the distribution always covers every zone and stage; otherwise the summary is
            // reused.
            var todo = tareas == null ? resumen
                : PlanningScopeSummaryService.Build(_vm.Chapters, _vm.PlanningEntries, _vm.WorkCalendar, fecha, null, _vm.PaymentStates, _documento);
            _distribucion.Present(PlanningScopeDistributionService.Build(todo, PlanningClassificationKind.Zone),
                PlanningScopeDistributionService.Build(todo, PlanningClassificationKind.Stage), _vm.CurrencyCode, 2);
            _alcance.SetDistributionContent(_distribucion);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // The formatted message and MostrarAlcance itself are handed to the panel.
            _alcance.ShowUnavailable(string.Format(L10n.Get("L_Sta_Error"), ex.Message), MostrarAlcance);
        }
    }
}
