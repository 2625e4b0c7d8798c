// STAND-IN for the licence server, which is outside this project and cannot be reached here.
// It is not the real server and holds no keys: it refuses every key, so the add-in always runs
// in trial mode. The add-in compiles this file in place of the server's client.
namespace Bribenia.Services;

public static class LicenseServerClient
{
    /// <summary>Asks the licence server about a key; the stand-in refuses every one.</summary>
    public static OnlineValidationResult Validate(string licenseKey, string machineId)
        => OnlineValidationResult.Invalid(string.IsNullOrWhiteSpace(licenseKey)
            ? "No hay clave de licencia."
            : "El servidor de licencias no reconoce la clave.");
}
