using Autodesk.Revit.DB;

namespace Bribenia.Helpers;

/// <summary>Un documento es utilizable mientras su envoltorio sigue siendo válido.</summary>
public static class RevitVivo
{
    public static bool EstaVivo(Document? document)
    {
        try { return document is { IsValidObject: true }; }
        catch { return false; }
    }
}

/// <summary>¿Es el mismo documento? Lo responde <see cref="RevitDocumentContext"/> por igualdad nativa.</summary>
public static class RevitDocGuard
{
    public static bool IsSame(Document first, Document second)
        => RevitDocumentContext.IsSameInApiContext(first, second);
}
