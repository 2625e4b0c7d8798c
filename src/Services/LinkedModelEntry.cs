namespace Bribenia.Services;

/// <summary>
/// Modelo vinculado a un proyecto.
/// Un vínculo con RemovedAt no vacío es una lápida (borrado suave reversible).
/// </summary>
public sealed class LinkedModelEntry
{
    /// <summary>
    /// Identity of the link: both ConEvidencia and ComoLapida copy it unchanged, so a tombstone
    /// still matches its model.
    /// </summary>
    public string ModelKey { get; init; } = "";
    /// <summary>
    /// ConEvidencia replaces this and the next three fields with trimmed values, turning null into
    /// an empty string. ComoLapida copies them as they are.
    /// </summary>
    public string ProjectGuid { get; init; } = "";
    public string Title { get; init; } = "";
    public string Path { get; init; } = "";
    public string LegacyOwnerId { get; init; } = "";
    /// <summary>
    /// The addition fields survive every copy, so refreshing evidence or making a tombstone never
    /// changes who added the link or when.
    /// </summary>
    public string AddedAt { get; init; } = "";
    public string AddedBy { get; init; } = "";
    /// <summary>
    /// ConEvidencia keeps this value when lastSeen is null, but an empty string passed in does
    /// overwrite it.
    /// </summary>
    public string LastSeen { get; init; } = "";
    /// <summary>Huella del archivo.</summary>
    public string RevitStamp { get; init; } = "";
    /// <summary>Vacío si sigue activo; "reconectable" o una fecha = lápida.</summary>
    public string RemovedAt { get; init; } = "";

    /// <summary>¿Es lápida (borrado suave reversible)?</summary>
    public bool EsLapida => (RemovedAt ?? "").Trim().Length > 0;

    /// <summary>Copia con los campos de evidencia actualizados (las lápidas no resucitan).</summary>
    public LinkedModelEntry ConEvidencia(string projectGuid, string title, string path,
        string legacyOwnerId, string? lastSeen = null) =>
        new()
        {
            ModelKey      = ModelKey,
            ProjectGuid   = (projectGuid ?? "").Trim(),
            Title         = (title ?? "").Trim(),
            Path          = (path ?? "").Trim(),
            LegacyOwnerId = (legacyOwnerId ?? "").Trim(),
            AddedAt       = AddedAt,
            AddedBy       = AddedBy,
            LastSeen      = lastSeen ?? LastSeen,
            RevitStamp    = RevitStamp,
            RemovedAt     = RemovedAt
        };

    /// <summary>Copia convertida a lápida (borrado lógico).</summary>
    public LinkedModelEntry ComoLapida(string ahoraIso) =>
        new()
        {
            ModelKey      = ModelKey,
            ProjectGuid   = ProjectGuid,
            Title         = Title,
            Path          = Path,
            LegacyOwnerId = LegacyOwnerId,
            AddedAt       = AddedAt,
            AddedBy       = AddedBy,
            LastSeen      = LastSeen,
            RevitStamp    = RevitStamp,
            RemovedAt     = (ahoraIso ?? "").Trim().Length > 0 ? ahoraIso!.Trim() : "reconectable"
        };
}
