namespace Bribenia.Services;

/// <summary>Claves de las mallas de elementos: un elemento se identifica por su modelo y su UniqueId.</summary>
public static class ElementMesh
{
    /// <summary>La clave del documento: la del modelo y, para un ejemplar de vínculo, su instancia.</summary>
    public static string DocKeyDe(string? modelKey, string? instancia)
    {
        var clave = (modelKey ?? "").Trim();
        return string.IsNullOrEmpty(instancia) ? clave : clave + "#" + instancia;
    }

    /// <summary>La clave de un elemento; el anfitrión (clave vacía) se queda con el UniqueId solo.</summary>
    public static string ClaveDe(string docKey, string uniqueId)
        => string.IsNullOrEmpty(docKey) ? uniqueId : docKey + "/" + uniqueId;
}
