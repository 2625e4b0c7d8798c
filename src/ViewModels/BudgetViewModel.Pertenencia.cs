using Autodesk.Revit.UI;
using Bribenia.Helpers;
using Bribenia.Models;
using Bribenia.Services;
using Bribenia.Services.Pertenencia;

namespace Bribenia.ViewModels;

/// <summary>
/// Cantidades y pertenencia leídas de las tablas del modelo. La sesión de comprobación vive con el
/// presupuesto; cada pasada corre en el contexto de la API del anfitrión, por el evento externo del lector de
/// identidad (<see cref="StableCellEventHandler"/>).
/// </summary>
public partial class BudgetViewModel
{
    private readonly SesionDeComprobacion _sesionDeComprobacion = new();
    private readonly StableCellEventHandler _lectorDeIdentidad = new();
    private readonly ExternalEvent _eventoDeLectura;
    private long _aperturas;

    internal SesionDeComprobacion SesionDeComprobacion => _sesionDeComprobacion;

    /// <summary>El evento externo de las lecturas: el anfitrión lo ejecuta cuando puede.</summary>
    internal ExternalEvent EventoDeLectura => _eventoDeLectura;

    /// <summary>Lo que la última pasada no pudo leer: una línea por partida, con su abstención o su fallo.</summary>
    public IReadOnlyList<string> DiagnosticoDeLectura { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Sincronizar cantidades: encola una pasada de lectura sobre las partidas vinculadas a tablas (todas, o
    /// las dadas). Lo que la pasada lee pasa a la partida; lo que no, conserva su cantidad y queda en el
    /// diagnóstico. False si el anfitrión no acepta el pedido.
    /// </summary>
    public bool SincronizarCantidades(IEnumerable<BudgetItem>? partidas = null)
    {
        var items = (partidas ?? Chapters.SelectMany(c => c.GetAllItems())).Where(VinculadaATabla).ToList();
        return Encolar(lector => LeerYPublicar(lector, items));
    }

    private static bool VinculadaATabla(BudgetItem item)
        => ContextoDelVinculo.DesdePartida(item).Origen != OrigenDelVinculo.SinVinculo;

    /// <summary>Cada pasada lee las tablas de nuevo: el lector olvida los cuerpos guardados.</summary>
    private bool Encolar(Action<IScheduleIdentityReader> pasada)
    {
        _lectorDeIdentidad.Invalidate();
        if (_lectorDeIdentidad.TryEnqueue(_eventoDeLectura, pasada)) return true;
        StatusMessage = L10n.Get("L_Sta_LecturaNoAceptada");
        return false;
    }

    private IReadOnlyList<LecturaDePartida> Leer(IScheduleIdentityReader lector, IReadOnlyList<BudgetItem> items,
        out ContextoVigente contexto)
        => LecturaDelModelo.Leer(_sesionDeComprobacion, items,
            DocumentosPorModelo(items.Select(i => i.SourceModelKey)), lector, out contexto);

    private void Diagnosticar(IReadOnlyList<LecturaDePartida> lecturas)
        => DiagnosticoDeLectura = lecturas.Where(l => l.Resultado is null).Select(l => $"{l.Partida.Code} {l.Partida.DisplayName}: " +
            (l.Abstencion is { } a ? L10n.Get(TextoDePertenencia.Clave(a)) : l.Fallo.ToString())).ToList();

    /// <summary>
    /// Lee, lleva a cada partida su cantidad viva y publica sus miembros. La base cambia la huella del vínculo,
    /// así que una partida cambiada se verifica otra vez contra la misma captura antes de publicar.
    /// </summary>
    private ContextoVigente LeerYPublicar(IScheduleIdentityReader lector, IReadOnlyList<BudgetItem> items)
    {
        var lecturas = Leer(lector, items, out var contexto);
        Diagnosticar(lecturas);
        bool guardado = false;
        void AntesDeEscribir() { if (!guardado) SaveUndoState(); guardado = true; }
        var frescas = new List<ResultadoDeVerificacion>();
        int cambiadas = 0;
        foreach (var r in lecturas.Select(l => l.Resultado).OfType<ResultadoDeVerificacion>())
        {
            var item = r.Partida;
            if (SesionDeComprobacion.Cerca(item.LinkedBaseQuantity, r.CantidadViva)) { frescas.Add(r); continue; }
            AntesDeEscribir();
            item.LinkedBaseQuantity = r.CantidadViva;
            if (string.IsNullOrWhiteSpace(item.QuantityFormula)) item.Quantity = r.CantidadViva;
            cambiadas++;
            frescas.Add(_sesionDeComprobacion.Verificar(item, r.Captura, contexto));
        }
        var publicables = frescas.Where(r => r.Exito).ToList();
        if (publicables.Count > 0 && !_sesionDeComprobacion.Publicar(publicables, contexto, AntesDeEscribir))
            Logger.LogWarning("[Pertenencia] La publicación de los miembros leídos no se cerró.");
        if (guardado) RefreshBudgetTotals();
        StatusMessage = string.Format(L10n.Get("L_Sta_CantidadesLeidas"), frescas.Count, cambiadas, DiagnosticoDeLectura.Count);
        return contexto;
    }

    /// <summary>
    /// Avance físico de la partida medido sobre sus elementos: con la partida ya comprobada contra su tabla se
    /// abre un ticket, cada elemento recibe el porcentaje y el cambio se prepara y aplica contra una lectura
    /// fresca, que luego se publica para el avance. Deshacer el avance físico aplica 0 %.
    /// </summary>
    public bool AvanceFisico(BudgetItem item, double porcentaje)
        => Encolar(lector => AplicarAvanceFisico(lector, item, porcentaje));

    private void AplicarAvanceFisico(IScheduleIdentityReader lector, BudgetItem item, double porcentaje)
    {
        var contexto = LeerYPublicar(lector, new[] { item });
        var ticket = _sesionDeComprobacion.AbrirAvance(item, contexto, out var motivo);
        if (ticket != null)
        {
            var fresca = Leer(lector, new[] { item }, out _).Single();
            var entradas = ticket.CrearEntradas();
            foreach (var entrada in entradas) entrada.ProgressPercent = porcentaje;
            motivo = fresca.Fallo;
            var cambio = fresca.Resultado is null ? null
                : _sesionDeComprobacion.PrepararAvance(ticket, item, entradas, fresca.Resultado, contexto, out motivo);
            if (cambio != null &&
                _sesionDeComprobacion.AplicarAvance(cambio, item, contexto, () => { SavePlanningUndoState(); SaveUndoState(); }) &&
                _sesionDeComprobacion.PublicarParaAvance(new[] { fresca.Resultado! }, contexto, () => { }))
            {
                StatusMessage = string.Format(L10n.Get("L_Sta_AvanceFisico"), item.DisplayName, cambio.Porcentaje);
                PlanningDataChanged?.Invoke();
                return;
            }
        }
        StatusMessage = string.Format(L10n.Get("L_Sta_AvanceNoAplicado"), item.DisplayName,
            motivo ?? MotivoDePertenencia.ContextoCambio);
    }

    /// <summary>
    /// La pasada de apertura: las partidas ligadas a tablas pierden la comprobación que tuvieran y se encola una
    /// lectura ligada a este documento y a esta apertura. Si al llegar su turno la apertura sigue en pie, cada
    /// partida leída se publica para la apertura; lo que no se leyó queda en el diagnóstico.
    /// </summary>
    private void PasadaDeApertura()
    {
        foreach (var item in OpeningRecaptureRequest.ItemsToInvalidate(Chapters)) _sesionDeComprobacion.Invalidar(item);
        if (!EsDocumentoVivo(_doc)) return;
        long numero = ++_aperturas;
        var pedido = new OpeningRecaptureRequest(_doc, CurrentFilePath, Chapters, numero);
        IScheduleIdentityReader? lector = null;
        _ = pedido.RunAsync(
            trabajo =>
            {
                var hecho = new TaskCompletionSource<bool>();
                if (!Encolar(l => { lector = l; hecho.SetResult(trabajo()); })) hecho.SetResult(false);
                return hecho.Task;
            },
            () => pedido.IsCurrent(_doc, CurrentFilePath, Chapters, false, numero),
            () => PublicarApertura(lector!));
    }

    private void PublicarApertura(IScheduleIdentityReader lector)
    {
        var lecturas = Leer(lector, Chapters.SelectMany(c => c.GetAllItems()).Where(VinculadaATabla).ToList(), out var contexto);
        Diagnosticar(lecturas);
        foreach (var r in lecturas.Select(l => l.Resultado).OfType<ResultadoDeVerificacion>())
            if (_sesionDeComprobacion.PublicarParaApertura(new[] { r }, contexto, () => { }, out var persistidos) && persistidos)
                HasUnsavedChanges = true;
    }
}
