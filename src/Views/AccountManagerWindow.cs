/*
 * Shows the budget's account plan in a window with a single data grid. The grid is bound straight
 * to the passed collection and generates its columns from it, so cell edits change the shared
 * accounts directly.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Bribenia.Models;

namespace Bribenia.Views;

/// <summary>El plan de cuentas del presupuesto, editable en una grilla.</summary>
public sealed class AccountManagerWindow : Window
{
    public AccountManagerWindow(ObservableCollection<AccountingAccount> accounts, ObservableCollection<BudgetChapter> chapters)
    {
        Title = Helpers.L10n.Get("L_Dlg_PlanDeCuentas");
        Width = 520; Height = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = new DataGrid { ItemsSource = accounts, AutoGenerateColumns = true, Margin = new Thickness(8) };
    }
}
