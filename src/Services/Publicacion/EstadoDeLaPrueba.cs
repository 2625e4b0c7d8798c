namespace Bribenia.Services.Publicacion;

/// <summary>
/// Three test outcomes: works, does not work, or could not be tested.
/// </summary>
public enum EstadoDeLaPrueba
{
    Funciona,
    NoFunciona,
    NoSePudoProbar,
}
