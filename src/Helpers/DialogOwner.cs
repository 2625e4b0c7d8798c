using System.Diagnostics;

namespace Bribenia.Helpers;

/// <summary>El dueño de los diálogos: la ventana principal del proceso anfitrión.</summary>
public static class DialogOwner
{
    public static IntPtr ResolveOwnerHandle()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            return process.MainWindowHandle;
        }
        catch { return IntPtr.Zero; }
    }
}
