/*
 * Shows the budget's payment states in a read-only list, together with the details of the selected
 * one. Each selection change clears the rows grid and the totals text, looks up the previous
 * state, and builds the selected state's rows against it. Totals are computed only when the state
 * has a financial snapshot. The initial selection is set last, after the handler is attached, so a
 * matching numero fills in the details at once; a null or unmatched numero leaves nothing
 * selected.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Bribenia.Services;
using Bribenia.ViewModels;

namespace Bribenia.Views;

/// <summary>
/// Los estados de pago del presupuesto, solo para leer. Del elegido, sus filas (frente al estado
/// de pago anterior) y, si congeló sus cifras, sus totales con sus coeficientes congelados. Abre con
/// el estado de pago <c>numero</c> elegido, si se da.
/// </summary>
public sealed class PaymentStatesWindow : Window
{
    public PaymentStatesWindow(BudgetViewModel vm, string title, int? numero = null)
    {
        Title = title;
        Width = 960; Height = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Fechas y montos en la cultura del usuario, como en la ventana del presupuesto.
        Language = System.Windows.Markup.XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag);

        // The grid is bound directly to the view-model's PaymentStates collection, the same one
        // used for the lookups below.
        var estados = new DataGrid { ItemsSource = vm.PaymentStates, AutoGenerateColumns = false, IsReadOnly = true, Height = 180 };
        foreach (var (header, path, format) in new[] { ("Número", nameof(PaymentState.Number), null), ("Fecha", nameof(PaymentState.Date), "d"),
                     ("Concepto", nameof(PaymentState.Concept), null), ("Tipo", nameof(PaymentState.Kind), null) })
            estados.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) { StringFormat = format } });
        estados.Columns.Add(new DataGridCheckBoxColumn { Header = "Emitido", Binding = new Binding(nameof(PaymentState.IsIssued)) });

        var filas = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, Margin = new Thickness(0, 8, 0, 8) };
        foreach (var (header, path, format) in new[] { ("Código", nameof(PaymentDocumentRow.Code), null), ("Descripción", nameof(PaymentDocumentRow.Name), null),
                     ("Ud", nameof(PaymentDocumentRow.Unit), null), ("Cantidad", nameof(PaymentDocumentRow.Quantity), "N2"),
                     ("Contrato", nameof(PaymentDocumentRow.ContractTotal), "N2"), ("Acumulado", nameof(PaymentDocumentRow.AccumulatedAmount), "N2"),
                     ("Anterior", nameof(PaymentDocumentRow.PreviousAmount), "N2"), ("Período", nameof(PaymentDocumentRow.PeriodAmount), "N2") })
            filas.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) { StringFormat = format } });

        var totales = new TextBlock { TextWrapping = TextWrapping.Wrap };
        estados.SelectionChanged += (_, _) =>
        {
            // Clearing first means that a deselection, or a state without a snapshot, shows no
            // rows or totals left over from the previous choice.
            filas.ItemsSource = null;
            totales.Text = "";
            if (estados.SelectedItem is not PaymentState estado) return;
            var anterior = PaymentStateService.FindPrevious(vm.PaymentStates, estado);
            filas.ItemsSource = PaymentStateService.BuildDocumentRows(estado, anterior, vm.Chapters);
            if (!PaymentStateService.HasFinancialSnapshot(estado)) { totales.Text = "Este estado de pago no congeló sus cifras: no tiene totales propios."; return; }
            // Called with a freshly constructed PaymentCoefficients; the result carries the
            // accumulated, previous and period totals.
            var r = PaymentStateService.Calculate(estado, anterior, vm.Chapters, new PaymentCoefficients());
            // Formats one concept as its three amounts with two decimals, taking each amount from
            // the matching totals.
            string Linea(string nombre, Func<PaymentTotals, double> monto)
                => $"{nombre}: acumulado {monto(r.Accumulated):N2} · anterior {monto(r.Previous):N2} · período {monto(r.Period):N2}";
            totales.Text = string.Join("\n", Linea("Costo directo", t => t.DirectCost), Linea("Neto", t => t.NetTotal), Linea("IVA", t => t.Tax), Linea("Total", t => t.GrossTotal));
        };

        var root = new DockPanel { Margin = new Thickness(8) };
        DockPanel.SetDock(estados, Dock.Top);
        DockPanel.SetDock(totales, Dock.Bottom);
        root.Children.Add(estados);
        root.Children.Add(totales);
        root.Children.Add(filas);
        Content = root;
        // When numero is null or matches no state, the result is null and no state is selected.
        estados.SelectedItem = vm.PaymentStates.FirstOrDefault(s => s.Number == numero);
    }
}
