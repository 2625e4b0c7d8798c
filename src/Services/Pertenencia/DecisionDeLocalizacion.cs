using Bribenia.Models;

namespace Bribenia.Services.Pertenencia;

/// <summary>Un sub-agregado pertenece a exactamente una localización o a ninguna.</summary>
public abstract record DecisionDeLocalizacion
{
    /// <summary>
    /// The private constructor closes the hierarchy, so only the three nested records can be
    /// decisions and a switch over them stays complete.
    /// </summary>
    private DecisionDeLocalizacion() { }

    /// <summary>El sub-agregado es la celda de cabecera, identificada por la fila.</summary>
    public sealed record PorIdentidad(FilaLocalizada Fila) : DecisionDeLocalizacion;

    /// <summary>El sub-agregado pertenece explícitamente a la delegación indicada.</summary>
    public sealed record Heredado(Delegacion Delegacion, StableCellReference Celda) : DecisionDeLocalizacion;

    /// <summary>No puede pertenecer a ninguna localización con certeza.</summary>
    public sealed record Abstenerse(MotivoDeAbstencion Motivo) : DecisionDeLocalizacion;
}
