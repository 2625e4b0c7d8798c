namespace Bribenia.Services.Publicacion;

/// <summary>
/// Publishing constants: contract version, exact HTML content type, per-object byte cap.
/// </summary>
public static class ContratoDePublicacion
{
    public const int Version = 1;

    /// <summary>El valor EXACTO de <c>Content-Type</c>.</summary>
    public const string TipoHtml = "text/html; charset=utf-8";

    /// <summary>
    /// 64 * 1024 * 1024 = 67,108,864 bytes.
    /// </summary>
    public const long MaxBytesPorObjeto = 64L * 1024 * 1024;
}
