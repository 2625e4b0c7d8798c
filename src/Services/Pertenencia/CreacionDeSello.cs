namespace Bribenia.Services.Pertenencia;

/// <summary>Resultado de convertir bytes crudos en el agrupamiento canónico.</summary>
public abstract record CreacionDeSello
{
    /// <summary>
    /// The private constructor keeps Creado and Rechazado as the only outcomes, so a stamp is
    /// either validated or carries a rejection reason.
    /// </summary>
    private CreacionDeSello()
    {
    }

    /// <summary>El sello superó la validación.</summary>
    public sealed record Creado(SelloDeEnlace Sello) : CreacionDeSello;

    /// <summary>El sello carecía de evidencia válida.</summary>
    public sealed record Rechazado(MotivoDeSelloInvalido Motivo) : CreacionDeSello;
}
