/*
 * Decides whether an MCP session is alive, ended or uncertain. Estado first handles cheap cases: a
 * malformed id or a missing folder gives Incierta, and our own live session gives Viva. Otherwise
 * it reads the session's registry file and passes its text and write time to Decidir. Decidir
 * parses the record and asks the injected process lookup about its pid; ProcesoReal is the default
 * lookup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Bribenia.Services;

internal static class McpSesionesVivas
{
    /// <summary>
    /// A process that started more than this margin after the record was written cannot be the
    /// process that wrote it.
    /// </summary>
    private static readonly TimeSpan MargenDelReloj = TimeSpan.FromMinutes(1);
    /// <summary>
    /// FromFileTimeUtc(0) is 1601-01-01 UTC, which .NET reports as the write time of a file that
    /// does not exist.
    /// </summary>
    private static readonly DateTime FechaDeUnArchivoQueNoEsta = DateTime.FromFileTimeUtc(0);

    internal static McpEstadoDeSesion Estado(
        string sesionN, string? carpeta, string? sesionPropiaViva, int pidPropio)
        => Estado(sesionN, carpeta, sesionPropiaViva, pidPropio, ProcesoReal);

    internal static McpEstadoDeSesion Estado(
        string sesionN, string? carpeta, string? sesionPropiaViva, int pidPropio,
        Func<int, ProcesoDelRegistro> proceso)
    {
        if (!McpSessionRegistry.IsGuidN(sesionN))
            return McpEstadoDeSesion.Incierta;

        if (string.Equals(sesionN, sesionPropiaViva, StringComparison.Ordinal))
            return McpEstadoDeSesion.Viva;

        if (string.IsNullOrEmpty(carpeta))
            return McpEstadoDeSesion.Incierta;

        string ruta = McpSessionRegistry.PathFor(carpeta!, sesionN);

        // Any read failure, or a file that changed while it was being read, makes the answer
        // Incierta.
        if (!LeerElRegistro(ruta, out string texto, out DateTime escrito))
            return McpEstadoDeSesion.Incierta;

        return Decidir(texto, Path.GetFileName(ruta), escrito, pidPropio, proceso);
    }

    /// <summary>
    /// Takes the write time before reading and checks it again afterwards. If the file vanished or
    /// was rewritten during the read, the method returns false so mixed content is never trusted.
    /// </summary>
    private static bool LeerElRegistro(string ruta, out string texto, out DateTime escrito)
    {
        texto = "";
        escrito = default;
        try
        {
            FileInfo info = new FileInfo(ruta);
            if (!info.Exists)
                return false;
            escrito = info.LastWriteTimeUtc;
            texto = File.ReadAllText(ruta, Encoding.UTF8);

            FileInfo despues = new FileInfo(ruta);
            return despues.Exists && despues.LastWriteTimeUtc == escrito;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    internal static McpEstadoDeSesion Decidir(
        string texto, string nombreDelArchivo, DateTime escrito, int pidPropio,
        Func<int, ProcesoDelRegistro> proceso)
    {
        if (escrito <= FechaDeUnArchivoQueNoEsta)
            return McpEstadoDeSesion.Incierta;

        if (!McpSessionRegistry.TryParse(texto, nombreDelArchivo, out McpSessionRecord? reg) || reg is null)
            return McpEstadoDeSesion.Incierta;

        // The record names our own pid, but Estado has already ruled out our live session, so this
        // session belongs to an earlier run in this process.
        if (reg.Pid == pidPropio)
            return McpEstadoDeSesion.Terminada;

        ProcesoDelRegistro p = proceso(reg.Pid);
        // A null Corre means the lookup could not tell, so the state stays uncertain.
        if (p.Corre is not { } corre)
            return McpEstadoDeSesion.Incierta;
        if (!corre)
            return McpEstadoDeSesion.Terminada;

        // Example: a record written at 10:00 and a process started at 10:05 means the pid was
        // reused, giving Terminada. A start at 10:00:30 falls within the margin and gives Viva. An
        // unknown start time skips this check.
        if (p.InicioUtc is { } iniciado && iniciado > escrito + MargenDelReloj)
            return McpEstadoDeSesion.Terminada;

        return McpEstadoDeSesion.Viva;
    }

    internal static ProcesoDelRegistro ProcesoReal(int pid)
    {
        try
        {
            using Process p = Process.GetProcessById(pid);
            if (p.HasExited)
                return new ProcesoDelRegistro(Corre: false, InicioUtc: null);

            DateTime? inicio = null;
            // Reading StartTime can fail for some processes; the start time then stays null
            // instead of failing the whole lookup.
            try { inicio = p.StartTime.ToUniversalTime(); }
            catch { }
            return new ProcesoDelRegistro(Corre: true, InicioUtc: inicio);
        }
        catch (Exception ex)
        {
            return FalloAlConsultar(ex);
        }
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no process has that pid, so that case and
    /// InvalidOperationException count as not running. Any other failure, such as denied access,
    /// gives an unknown result.
    /// </summary>
    internal static ProcesoDelRegistro FalloAlConsultar(Exception ex)
        => ex switch
        {
            ArgumentException or InvalidOperationException =>
                new ProcesoDelRegistro(Corre: false, InicioUtc: null),
            _ =>
                new ProcesoDelRegistro(Corre: null, InicioUtc: null),
        };

    internal readonly record struct ProcesoDelRegistro(bool? Corre, DateTime? InicioUtc);
}
