using System.Text;

namespace Bribenia.Helpers;

/// <summary>
/// Registro de diagnóstico en un archivo de texto de la carpeta de datos del usuario.
/// Nunca lanza: un registro que falla no puede tumbar la operación que lo pidió.
/// </summary>
public static class Logger
{
    private static readonly object Sync = new();

    /// <summary>%AppData%\Bribenia\Bribenia.log</summary>
    internal static string FilePath => CarpetaDeDatos.En("Bribenia.log");

    public static void Log(string message) => Write("INFO", message);

    public static void LogWarning(string message) => Write("WARN", message);

    public static void LogError(string message, Exception? ex = null)
        => Write("ERROR", ex == null ? message : message + Environment.NewLine + ex);

    private static void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, line, new UTF8Encoding(false));
            }
        }
        catch
        {
            // Nothing left to report to when the log itself cannot be written.
        }
    }
}
