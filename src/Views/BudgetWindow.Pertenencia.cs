using System.Linq;
using System.Windows;
using Bribenia.Helpers;
using Bribenia.Models;

namespace Bribenia.Views
{
    public partial class BudgetWindow
    {
        // =====================================================================
        // CANTIDADES Y AVANCE LEÍDOS DEL MODELO (la pasada de lectura del view-model)
        // =====================================================================

        private void RefreshSchedules_Click(object sender, RoutedEventArgs e) => Vm.SincronizarCantidades();

        /// <summary>Vuelve a leer del modelo los elementos guardados, y su cantidad, de las partidas que los tienen.</summary>
        private void ActualizarElementosLote_Click(object sender, RoutedEventArgs e)
            => Vm.SincronizarCantidades(Vm.Chapters.SelectMany(c => c.GetAllItems()).Where(Vm.PuedeActualizarElementosGuardados).ToList());

        /// <summary>Lo mismo, para la partida del menú contextual.</summary>
        private void ActualizarElementosGuardados_Click(object sender, RoutedEventArgs e)
        {
            if (GetContextMenuTarget<BudgetItem>(sender) is { } item && Vm.PuedeActualizarElementosGuardados(item))
                Vm.SincronizarCantidades(new[] { item });
        }

        /// <summary>Pide el porcentaje, como «Asignar progreso (%)», y lo aplica a los elementos de la partida.</summary>
        private void LinkQuantity_Click(object sender, RoutedEventArgs e)
        {
            if (GetContextMenuTarget<BudgetItem>(sender) is not { } item) return;
            if (item.PlanningData is not { } plan) { Vm.StatusMessage = L10n.Get("L_Txt_SinPlanificacion"); return; }
            if (AskNumber(Label(sender), plan.ProgressPercent) is not { } v || v < 0 || v > 100) return;
            Vm.AvanceFisico(item, v);
        }

        private void UnlinkQuantity_Click(object sender, RoutedEventArgs e)
        {
            if (GetContextMenuTarget<BudgetItem>(sender) is { } item) Vm.AvanceFisico(item, 0);
        }

        /// <summary>Lo que la última pasada no pudo leer, partida por partida.</summary>
        private void ShowSyncDiagnostic_Click(object sender, RoutedEventArgs e)
            => Dialogs.Show(Vm.DiagnosticoDeLectura.Count == 0 ? L10n.Get("L_Msg_DiagnosticoSinPendientes")
                : string.Join("\n", Vm.DiagnosticoDeLectura), Label(sender), MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
