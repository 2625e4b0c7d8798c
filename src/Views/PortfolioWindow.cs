/*
 * Lists the linked-models index as PortfolioRow items, filterable by status, and passes the
 * selected row's file path to the caller's abrir action. The rows are read once, when the window
 * is built. The status filter switches the grid between the full list and a filtered copy of it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Bribenia.Services;
using Bribenia.ViewModels;

namespace Bribenia.Views;

/// <summary>
/// Los presupuestos del índice de modelos enlazados, con las cifras que guardó cada archivo,
/// filtrables por estado; "Abrir" entrega la ruta del elegido a quien abre la ventana.
/// </summary>
public sealed class PortfolioWindow : Window
{
    public PortfolioWindow(string title, Action<string> abrir)
    {
        Title = title;
        Width = 960; Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The index is read only here; the window never reloads it.
        var filas = PortfolioRow.FromIndex(IndiceModelosEnlazados.Fichas());

        var grid = new DataGrid { ItemsSource = filas, AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single };
        foreach (var (header, path) in new[] { ("Proyecto", nameof(PortfolioRow.ProjectName)), ("Cliente", nameof(PortfolioRow.ClientName)),
                     ("Estado", nameof(PortfolioRow.StatusDisplay)), ("Total", nameof(PortfolioRow.TotalDisplay)),
                     ("Guardado", nameof(PortfolioRow.SavedDisplay)), ("Archivo", nameof(PortfolioRow.FilePath)) })
            grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) });
        grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Archivo no encontrado", Binding = new Binding(nameof(PortfolioRow.IsMissing)) });

        // Primera opción: todos los estados; luego cada estado hallado ("—" el vacío).
        var filtro = new ComboBox { DisplayMemberPath = nameof(PortfolioStatusFilter.Display), MinWidth = 180,
            ItemsSource = filas.Select(f => f.StatusDisplay).Distinct().Select(s => new PortfolioStatusFilter(s, s.Length == 0 ? "—" : s))
                .Prepend(new PortfolioStatusFilter("", "Todos")).ToList(), SelectedIndex = 0 };
        filtro.SelectionChanged += (_, _) => grid.ItemsSource = filtro.SelectedIndex <= 0 ? filas
            : filas.Where(f => f.StatusDisplay == ((PortfolioStatusFilter)filtro.SelectedItem).Value).ToList();

        var abrirBoton = new Button { Content = "Abrir", MinWidth = 80, Margin = new Thickness(8, 0, 0, 0) };
        // Without a selected row the click does nothing, and the window stays open either way.
        abrirBoton.Click += (_, _) => { if (grid.SelectedItem is PortfolioRow fila) abrir(fila.FilePath); };

        var etiqueta = new TextBlock { Text = "Estado", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        var barra = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8), Children = { etiqueta, filtro, abrirBoton } };
        var root = new DockPanel { Margin = new Thickness(8) };
        DockPanel.SetDock(barra, Dock.Top);
        root.Children.Add(barra);
        root.Children.Add(grid);
        Content = root;
    }
}
