/*
 * Seven connection checks, each given an explicit fixed value, 0 through 6.
 */
namespace Bribenia.Services.Publicacion;

public enum ChequeoDeConexion
{
    SubirLaSonda = 0,
    Llego = 1,
    DireccionPublica = 2,
    TipoDeContenido = 3,
    DescargaForzada = 4,
    PantallaDeAcceso = 5,
    ByteAByte = 6,
}
