using Bribenia.Models;

namespace Bribenia.Services.Pertenencia;

/// <summary>
/// Un capturista abre una partida: conserva la comprobación con la que entró y, por miembro,
/// la historia de avance que había leído. La interfaz recibe copias editables
/// (<see cref="CrearEntradas"/>).
/// </summary>
public sealed class TicketDeAvance
{
    private readonly ElementProgressEntry[] _entradas;

    internal TicketDeAvance(SesionDeComprobacion sesion, BudgetItem item, Comprobacion comprobacion,
        long lectura, IReadOnlyDictionary<(string Modelo, string UniqueId), double> historia)
    {
        Sesion = sesion;
        Partida = item;
        Comprobacion = comprobacion;
        LecturaAlAbrir = lectura;
        // This history comes from the budget line itself, not from the historia argument, which
        // only seeds the percentages below.
        HistoriaAlAbrir = HuellasDePertenencia.Historia(item);
        _entradas = comprobacion.Miembros.Select(m => new ElementProgressEntry
        {
            ElementId = m.ElementId, UniqueId = m.UniqueId,
            ElementName = m.Nombre, Quantity = m.Peso, Unit = item.Unit,
            ProgressPercent = historia.GetValueOrDefault((comprobacion.Captura.Tabla.ModelKey, m.UniqueId))
        }).ToArray();
    }

    internal SesionDeComprobacion Sesion { get; }
    internal BudgetItem Partida { get; }
    internal Comprobacion Comprobacion { get; }
    internal long LecturaAlAbrir { get; }
    internal string HistoriaAlAbrir { get; }

    /// <summary>Copias editables para la ventana.</summary>
    public List<ElementProgressEntry> CrearEntradas() => _entradas.Select(e => new ElementProgressEntry
    { ElementId = e.ElementId, UniqueId = e.UniqueId, ElementName = e.ElementName,
      Quantity = e.Quantity, Unit = e.Unit, ProgressPercent = e.ProgressPercent }).ToList();
}

/// <summary>
/// Un cambio entregado por la interfaz: ticket, verificación fresca y porcentaje.
/// </summary>
public sealed class CambioDeAvance
{
    internal CambioDeAvance(TicketDeAvance ticket, ResultadoDeVerificacion fresca,
        Dictionary<string, double> valores, double porcentaje)
    {
        Ticket = ticket;
        Fresca = fresca;
        // This is a read-only view over the passed dictionary, so later changes to that dictionary
        // still show through.
        Valores = new System.Collections.ObjectModel.ReadOnlyDictionary<string, double>(valores);
        Porcentaje = porcentaje;
    }

    internal TicketDeAvance Ticket { get; }
    internal ResultadoDeVerificacion? Fresca { get; }
    internal IReadOnlyDictionary<string, double> Valores { get; }
    public double Porcentaje { get; }
    /// <summary>
    /// Settable after creation, so one change can be marked once it has been applied.
    /// </summary>
    internal bool Consumido { get; set; }
}
