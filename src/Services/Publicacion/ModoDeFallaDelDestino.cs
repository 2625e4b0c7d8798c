namespace Bribenia.Services.Publicacion;

/// <summary>
/// Ways a destination can misbehave; Ninguno, first and so the zero default, is no failure.
/// </summary>
public enum ModoDeFallaDelDestino
{
    Ninguno,
    SinRed,
    NoDejaSubir,
    NoLlega,
    ContestaCualquierCosa,
    TipoTextoPlano,
    TipoBinario,
    FuerzaDescarga,
    RedirigeALogin,
    DevuelveSuVisor,
    InyectaBanner,
    Trunca,
}
