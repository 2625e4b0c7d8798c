using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Bribenia.Helpers;
using Bribenia.Services;
using Bribenia.ViewModels;
using Bribenia.Views;

namespace Bribenia.Commands;

/// <summary>
/// El comando que el anfitrión ejecuta desde el manifiesto (Bribenia.addin): abre el presupuesto
/// enlazado al modelo activo, o uno nuevo, en la ventana principal del complemento.
/// </summary>
public sealed class ShowBudgetCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiApp = commandData.Application;
        var doc = uiApp.ActiveUIDocument?.Document;
        if (doc == null) { message = Helpers.L10n.Get("L_Msg_SinDocumento"); return Result.Failed; }

        var vm = new BudgetViewModel(doc, uiApp);
        // El presupuesto enlazado al modelo; si no hay, queda el presupuesto nuevo con que arranca el view-model.
        var linked = vm.FindLinkedFile();
        // Sin presupuesto del modelo, se ofrecen los que enlazan un modelo abierto en la sesión.
        linked ??= Elegir(vm.BuscarPresupuestosQueEnlazanUnModeloAbierto(""));
        if (linked != null) vm.OpenLinkedFile(linked);

        var window = new BudgetWindow(vm);
        new WindowInteropHelper(window).Owner = uiApp.MainWindowHandle;
        window.Show();
        return Result.Succeeded;
    }

    /// <summary>Ofrece los presupuestos uno a uno; abre el primero que se acepta (null si ninguno).</summary>
    private static string? Elegir(IReadOnlyList<PresupuestoQueEnlaza> ofertas)
        => ofertas.FirstOrDefault(o => Dialogs.Show(string.Format(L10n.Get("L_Msg_AbrirPresupuestoQueEnlaza"), o.Nombre, o.TituloModeloAbierto),
               L10n.Get("L_Msg_AbrirPpto"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)?.Ruta;
}
