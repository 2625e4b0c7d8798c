namespace Bribenia.Services;

/// <summary>
/// Constantes del flujo "recuperar clave de acceso" para usuarios con licencia anual.
/// </summary>
public static class RecuperacionDeClave
{
    public const string Url = "https://panel-licencias.example/entrar";
    public const string ClaveDelTexto = "L_Lic_ClavePerdida";

    /// <summary>URL visible sin protocolo, para los botones del aviso.</summary>
    public static string UrlVisible
    {
        get
        {
            var s = Url;
            var p = "https://".Length;
            return s.Substring(p, s.Length - p);
        }
    }
}
