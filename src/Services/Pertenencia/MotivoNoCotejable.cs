namespace Bribenia.Services.Pertenencia;

/// <summary>
/// Three reasons numbered from 1, so the default value 0 names none.
/// </summary>
public enum MotivoNoCotejable
{
    VersionDesconocida = 1,
    Malformado,
    NoEsUnSello
}
