/*
 * Declares a lookup contract over a model's elements and the enums used for links and membership.
 * The enums cover delegation kinds, reasons to abstain, invalid-capture and invalid-seal reasons,
 * membership reasons, link origin and link nature. Delegacion, MotivoDeAbstencion,
 * MotivoDeCapturaInvalida, MotivoDeSelloInvalido and NaturalezaDelVinculo start at 1, so their
 * default value 0 names no member. EstadoDeConsulta, MotivoDePertenencia and OrigenDelVinculo
 * start at 0.
 */
using Bribenia.Models;
using Bribenia.Services;

namespace Bribenia.Services.Pertenencia;

/// <summary>
/// Implementations expose a model key and a document state alongside a per-element lookup by unique
/// id.
/// </summary>
public interface IConsultaDeElementos
{
    string ModelKey { get; }
    EstadoDelDocumento Documento { get; }
    ConsultaDeElemento Consultar(string uniqueId);
}

/// <summary>
/// Vivo is member zero, so a defaulted lookup state reads as Vivo.
/// </summary>
public enum EstadoDeConsulta { Vivo, Borrado, SinRespuesta }

public enum Delegacion
{
    PieDeGrupoSellado = 1,
    TablaEnteraSellada,
    FilaIndividualSellada,
    CeldaEstablePrimaria,
    SelladoPorElHandlerEnTablaItemizada
}

public enum MotivoDeAbstencion
{
    /// <summary>
    /// Here SinVinculo is 1, while OrigenDelVinculo.SinVinculo is 0; they belong to separate types
    /// and are not interchangeable.
    /// </summary>
    SinVinculo = 1,
    SinIdentidadDeGrupo,
    NaturalezaNoRegistrada,
    TablaYaNoItemizada,
    SelloNoCotejable,
    SelloDeOtroVinculo,
    SinCaptura,
    CapturaIncoherente,
    CapturaDeOtraTabla,
    TablaAhoraItemizada,
    AgrupacionCambio,
    ConfiguracionDeGrupoNoVerificada,
    AgrupadorConValorCalculado,
    AgrupadorOculto,
    VistaIncompleta,
    GrupoNoEncontrado,
    ClaveRepetida,
    CantidadIlegible,
    MultiAporteSinTerminoBase
}

public enum MotivoDeCapturaInvalida
{
    TablaAusente = 1,
    DefinicionAusente,
    CamposVisiblesInvalidos,
    AgrupadoresInvalidos,
    FilasAusentes,
    FilaAusente,
    AnchoDistinto,
    ParseoAusente
}

public enum MotivoDeSelloInvalido
{
    TablaAusente = 1,
    NaturalezaDesconocida,
    SinAgrupadores,
    AgrupadorRepetido,
    AgrupadorInvalido,
    AgrupadoresEnNoAgrupada
}

public enum MotivoDePertenencia
{
    SinCaptura,
    LecturaNoFresca,
    ContextoCambio,
    CapturaIncompleta,
    CapturaAjena,
    CapturaRepetida,
    NaturalezaNoVerificable,
    SinIdentidad,
    GrupoNoVerificable,
    ConsultaFallida,
    MiembroContradictorio,
    CantidadIncoherente,
    Pendiente,
    VinculoCambio,
    OtraSesion,
    HistorialInvalido,
    AvanceNoMedido,
    AvanceDesalineado,
    DatosDeAvanceInvalidos,
    /// <summary>No existe un cronograma activo; la cuantificación se abstiene en lugar de inventar control.</summary>
    SinPlanificacion
}

/// <summary>
/// SinVinculo is member zero, the default for an unset origin.
/// </summary>
public enum OrigenDelVinculo
{
    SinVinculo,
    MotorDeTexto,
    SelladoSinMcp,
    EnlaceMcp
}

public enum NaturalezaDelVinculo
{
    FilaAgrupada = 1,
    FilaIndividual,
    PieDeGrupo,
    TablaEntera
}
