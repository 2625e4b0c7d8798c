namespace Bribenia.Services.Publicacion;

/// <summary>
/// Publishing failure kinds; Ninguna is first, so it is the enum's default value, 0.
/// </summary>
public enum FallaDePublicacion
{
    Ninguna,
    SinConexion,
    LicenciaInvalida,
    LicenciaVencida,
    CuotaExcedida,
    ArchivoMuyGrande,
    ArchivoRechazado,
    ServidorNoDisponible,
    PermisoVencido,
    SubidaFallida,
    VerificacionFallida,
    Cancelado,
    Desconocida,
}
