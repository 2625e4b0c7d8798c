/*
 * Outcome of creating a view: Creada with the view, or Rechazada with a reason.
 */
namespace Bribenia.Services.Pertenencia;

public abstract record CreacionDeVista
{
    private CreacionDeVista() { }

    public sealed record Creada(VistaDeTabla Vista) : CreacionDeVista;
    public sealed record Rechazada(MotivoDeCapturaInvalida Motivo) : CreacionDeVista;
}
