using Bribenia.Models;
using Bribenia.Services;

namespace Bribenia.ViewModels;

/// <summary>
/// La planificación como la usan el menú de la partida y la ventana del cronograma: sus ajustes, con
/// deshacer y fechas recalculadas, y el análisis (curvas S y flujo de caja) del presupuesto abierto.
/// </summary>
public partial class BudgetViewModel
{
    /// <summary>
    /// Un ajuste de la planificación (obreros, duración, avance, predecesores, zona y etapa): se guarda
    /// el deshacer, se aplica, el presupuesto queda sin guardar y las fechas se recalculan sobre el
    /// calendario, como al abrir, para que las sucesoras no queden con fechas viejas.
    /// </summary>
    public void ApplyPlanningEdit(Action edit)
    {
        SavePlanningUndoState();
        edit();
        HasUnsavedChanges = true;
        RecalculatePlanning();
    }

    /// <summary>Las fechas se recalculan sobre el calendario, como al abrir, y las vistas de planificación se enteran.</summary>
    private void RecalculatePlanning()
    {
        new PlanningService(WorkCalendar).RecalculateDates(PlanningEntries);
        PlanningDataChanged?.Invoke();
    }

    /// <summary>Los montos que reparte el flujo de caja, tomados como los toma la captura de revisión.</summary>
    private CashflowFinance FinanzasDelFlujo()
        => new(OverheadPercent, ProfitPercent, TaxAmount, CustomFactorsBeforeTaxTotal, CustomFactorsAfterTaxTotal, TaxPercent);

    /// <summary>El flujo de caja mensual según las fechas programadas de las partidas.</summary>
    public CashflowTable FlujoDeCaja() => CashflowService.Build(Chapters, WorkCalendar, CashflowParams, FinanzasDelFlujo());

    /// <summary>
    /// Las curvas S (programado y real por costo y por HH, contractual y certificado) con las fotos de
    /// avance y los estados de pago, hasta la fecha de estado. Solo se valoran los estados de pago que
    /// congelaron sus coeficientes, así que no hacen falta los vigentes.
    /// </summary>
    public List<ProgressCurveSeries> CurvasDeAvance()
        => ProgressCurveService.Build(PlanningEntries, ProgressHistory, WorkCalendar, Chapters, PaymentStates,
            new PaymentCoefficients(), CashflowParams, FinanzasDelFlujo(), StatusDate, CurveGranularity.Week);
}
