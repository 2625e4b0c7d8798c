namespace Bribenia.Services.Publicacion;

/// <summary>
/// Three link states: active, revoked or expired; Activo is the default.
/// </summary>
public enum EstadoDelLink
{
    Activo,
    Revocado,
    Vencido,
}
