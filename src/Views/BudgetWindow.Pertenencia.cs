using System.Windows;
using Bribenia.ViewModels;

namespace Bribenia.Views
{
    public partial class BudgetWindow
    {
        // =====================================================================
        // CANTIDADES Y AVANCE LEÍDOS DEL MODELO (la pasada de lectura del view-model)
        // =====================================================================

        private void RefreshSchedules_Click(object sender, RoutedEventArgs e) => Vm.SincronizarCantidades();
    }
}
