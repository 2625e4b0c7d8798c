using Bribenia.Helpers;

namespace Bribenia.Services;

/// <summary>
/// La comprobación de licencia: la clave guardada por el usuario (si la hay) se valida en línea
/// contra el servidor de licencias, que es quien decide. Sin una respuesta válida del servidor el
/// complemento funciona en modo prueba.
/// </summary>
public static class LicenseService
{
    /// <summary>Dónde queda la clave que el usuario activó.</summary>
    internal static string KeyFile => CarpetaDeDatos.En("licencia.txt");

    public static OnlineValidationResult Comprobar()
    {
        string clave = "";
        try { if (File.Exists(KeyFile)) clave = File.ReadAllText(KeyFile).Trim(); } catch { }
        try
        {
            var r = LicenseServerClient.Validate(clave, Environment.MachineName);
            if (!r.Valid) Logger.Log("[Licencia] " + r.Message + " Modo prueba.");
            return r;
        }
        catch (Exception ex)
        {
            Logger.LogWarning("[Licencia] Sin respuesta del servidor: " + ex.Message);
            return OnlineValidationResult.Invalid(ex.Message);
        }
    }
}
