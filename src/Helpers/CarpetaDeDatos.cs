namespace Bribenia.Helpers;

/// <summary>
/// La carpeta de datos del usuario (fuera del modelo y del proyecto): preferencias,
/// registro, archivos de estados de pago y demás archivos propios del complemento.
/// </summary>
public static class CarpetaDeDatos
{
    /// <summary>Raíz de los datos del usuario: %AppData%\Bribenia.</summary>
    public static string Raiz { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Bribenia");

    /// <summary>Ruta bajo la raíz formada por las partes dadas; no crea nada.</summary>
    public static string En(params string[] partes)
        => Path.Combine([Raiz, .. partes]);

    /// <summary>
    /// Carpeta donde el dueño (un servicio) guarda sus archivos bajo la raíz dada: una
    /// subcarpeta con su nombre, así dos servicios nunca comparten archivos.
    /// </summary>
    public static string Destino(string raiz, string dueno)
        => Path.Combine(raiz, dueno);
}
