using System.Security.Cryptography;
using System.Text;

namespace Bribenia.Services;

/// <summary>La identidad propia de un presupuesto (independiente del modelo y de la ruta).</summary>
public static class ProjectIdentityService
{
    /// <summary>Una identidad nueva.</summary>
    public static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// La identidad guardada en el libro; un libro antiguo sin ella recibe una derivada de su ruta,
    /// la misma cada vez que se abre.
    /// </summary>
    public static string Resolve(string? savedId, string filePath)
    {
        if (!string.IsNullOrWhiteSpace(savedId)) return savedId.Trim();
        var ruta = Path.GetFullPath(filePath ?? "").ToLowerInvariant();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(ruta));
        return new Guid(hash.AsSpan(0, 16)).ToString("N");
    }
}

/// <summary>
/// Los datos del asistente guardados bajo el nombre del archivo (versiones anteriores) pasan a
/// guardarse bajo la identidad del presupuesto.
/// </summary>
public static class AiStoreMigration
{
    internal static string CarpetaDe(string clave) => Bribenia.Helpers.CarpetaDeDatos.En("ai", clave);

    public static void AdoptLegacy(string projectId, string filePath)
    {
        if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(filePath)) return;
        try
        {
            var antigua = CarpetaDe(Path.GetFileNameWithoutExtension(filePath));
            var nueva = CarpetaDe(projectId);
            if (Directory.Exists(antigua) && !Directory.Exists(nueva)) Directory.Move(antigua, nueva);
        }
        catch (Exception ex) { Bribenia.Helpers.Logger.LogWarning("[IA] No se pudo adoptar el almacén anterior: " + ex.Message); }
    }
}

/// <summary>Qué se restaura al abrir un libro.</summary>
public static class RestauracionAlAbrir
{
    /// <summary>Se restaura la planificación si el libro trae filas o calendario.</summary>
    public static bool HayQueRestaurar(int filasDePlanificacion, bool traeCalendario)
        => filasDePlanificacion > 0 || traeCalendario;

    /// <summary>Las columnas 5D solo se muestran con licencia premium, aunque el libro las tenga activas.</summary>
    public static bool Columnas5DAlAbrir(bool activasEnElLibro, bool esPremium) => activasEnElLibro && esPremium;
}

/// <summary>¿De qué modelo es un archivo de presupuesto?</summary>
public static class ModelOwnership
{
    /// <summary>
    /// El GUID guardado es el del modelo activo; con <paramref name="aceptarCompuesto"/>, también
    /// cuando uno de los dos es compuesto («guid|n») y sus bases coinciden.
    /// </summary>
    public static bool FileBelongsToActiveModel(string guardado, string activo, bool aceptarCompuesto)
    {
        guardado = (guardado ?? "").Trim(); activo = (activo ?? "").Trim();
        if (string.Equals(guardado, activo, StringComparison.OrdinalIgnoreCase)) return true;
        return aceptarCompuesto && guardado.Length > 0
               && string.Equals(guardado.Split('|')[0], activo.Split('|')[0], StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>A qué modelo pertenecen los vínculos de las partidas.</summary>
public static class LinkAttribution
{
    /// <summary>
    /// Los modelos de las partidas vinculadas, en orden de aparición. Una partida sin modelo
    /// declarado es del dueño.
    /// </summary>
    public static IReadOnlyList<string> ModelosDeLosVinculos(IEnumerable<Bribenia.Models.BudgetItem> items, string duenio)
    {
        var modelos = new List<string>();
        foreach (var i in items)
        {
            if (i == null || (i.LinkedElementIds.Count == 0 && i.LinkedElementUniqueIds.Count == 0)) continue;
            var m = string.IsNullOrEmpty(i.SourceModelKey) ? duenio ?? "" : i.SourceModelKey;
            if (!modelos.Contains(m, StringComparer.Ordinal)) modelos.Add(m);
        }
        return modelos;
    }
}
