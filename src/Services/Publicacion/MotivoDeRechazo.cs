namespace Bribenia.Services.Publicacion;

/// <summary>
/// Rejection reasons for content; Ninguno, the zero default, is no rejection.
/// </summary>
public enum MotivoDeRechazo
{
    Ninguno,
    DemasiadoChico,
    DemasiadoGrande,
    NoEsHtml,
    NoEsDeBribenia,
    Truncado,
    TamanoDeclaradoNoCoincide,
}
