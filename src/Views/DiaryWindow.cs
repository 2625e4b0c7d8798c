using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Bribenia.Models;
using Bribenia.ViewModels;

namespace Bribenia.Views;

/// <summary>
/// La bitácora de obra del presupuesto (hoja _Diary), solo para leer; la lista se rehace cada vez
/// que el view-model avisa que la bitácora cambió (al abrir otro presupuesto o empezar uno nuevo).
/// </summary>
public sealed class DiaryWindow : Window
{
    public DiaryWindow(BudgetViewModel vm, string title)
    {
        Title = title;
        Width = 760; Height = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, Margin = new Thickness(8) };
        foreach (var (header, path) in new[] { ("Fecha", nameof(DiaryEntry.DateUtc)), ("Tipo", nameof(DiaryEntry.Kind)), ("Origen", nameof(DiaryEntry.Origin)) })
            grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Texto", Binding = new Binding(nameof(DiaryEntry.Text)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        Content = grid;

        void Mostrar() => grid.ItemsSource = vm.DiaryEntries.ToList();
        Mostrar();
        vm.DiaryChanged += Mostrar;
        Closed += (_, _) => vm.DiaryChanged -= Mostrar;
    }
}
