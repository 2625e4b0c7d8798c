using System.Text.Json;
using Bribenia.Helpers;

namespace Bribenia.Services;

/// <summary>
/// Historial «modelo → último presupuesto abierto o guardado para él», en un archivo JSON de la
/// carpeta de datos. Lo consulta la búsqueda del presupuesto enlazado antes de recorrer carpetas.
/// </summary>
public static class RecentLinksService
{
    internal static string FilePath => CarpetaDeDatos.En("recent-links.json");

    /// <summary>El último archivo registrado para el modelo; null si no hay.</summary>
    public static string? GetRecentFile(string projectGuid)
        => Leer().TryGetValue(projectGuid ?? "", out var lista) && lista.Count > 0 ? lista[0] : null;

    /// <summary>Pone el archivo primero en la lista del modelo.</summary>
    public static void RegisterFile(string projectGuid, string filePath)
    {
        if (string.IsNullOrEmpty(projectGuid) || string.IsNullOrEmpty(filePath)) return;
        var mapa = Leer();
        var lista = mapa.TryGetValue(projectGuid, out var l) ? l : mapa[projectGuid] = new List<string>();
        lista.RemoveAll(p => string.Equals(p, filePath, StringComparison.OrdinalIgnoreCase));
        lista.Insert(0, filePath);
        Escribir(mapa);
    }

    /// <summary>Quita el archivo de la lista del modelo.</summary>
    public static void UnregisterFile(string projectGuid, string filePath)
    {
        var mapa = Leer();
        if (!mapa.TryGetValue(projectGuid ?? "", out var lista)) return;
        if (lista.RemoveAll(p => string.Equals(p, filePath, StringComparison.OrdinalIgnoreCase)) > 0) Escribir(mapa);
    }

    private static Dictionary<string, List<string>> Leer()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(FilePath))
                       ?? new Dictionary<string, List<string>>();
        }
        catch (Exception ex) { Logger.LogWarning("[RecentLinks] Historial ilegible: " + ex.Message); }
        return new Dictionary<string, List<string>>();
    }

    private static void Escribir(Dictionary<string, List<string>> mapa)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(mapa));
        }
        catch (Exception ex) { Logger.LogWarning("[RecentLinks] No se pudo guardar: " + ex.Message); }
    }
}
