namespace Bribenia.Services;

public static class GrupoDeRecurso
{
    /// <summary>El grupo de un recurso sin espacios sobrantes; null o blanco da "".</summary>
    public static string Normalizar(string? grupo)
        => string.Join(' ', (grupo ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
