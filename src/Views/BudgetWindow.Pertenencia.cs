using System.Windows;
using Bribenia.Helpers;

namespace Bribenia.Views
{
    public partial class BudgetWindow
    {
        // =====================================================================
        // CANTIDADES Y AVANCE LEÍDOS DEL MODELO (la pasada de lectura del view-model)
        // =====================================================================

        private void RefreshSchedules_Click(object sender, RoutedEventArgs e) => Vm.SincronizarCantidades();

        /// <summary>Lo que la última pasada no pudo leer, partida por partida.</summary>
        private void ShowSyncDiagnostic_Click(object sender, RoutedEventArgs e)
            => Dialogs.Show(Vm.DiagnosticoDeLectura.Count == 0 ? L10n.Get("L_Msg_DiagnosticoSinPendientes")
                : string.Join("\n", Vm.DiagnosticoDeLectura), Label(sender), MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
