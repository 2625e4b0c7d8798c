namespace Bribenia.Services;

/// <summary>
/// Reasons unit propagation is blocked; Ninguno, first, is the zero default.
/// </summary>
public enum UnitPropagationBlock
{
    Ninguno,
    SinCodigo,
    UnidadEnBlanco,
    OrigenCalculado,
    UnidadPorcentaje,
}
