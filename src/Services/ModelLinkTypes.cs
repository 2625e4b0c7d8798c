namespace Bribenia.Services;

/// <summary>De dónde salió un modelo de la inspección.</summary>
public enum ModelOrigen
{
    Activo,
    DocumentoAbierto,
    VinculoRvt,
}

/// <summary>Referencia a un modelo tal como la guarda el presupuesto (vacía si no la hay).</summary>
public sealed record ModelRef(string Texto)
{
    public static ModelRef Parse(string? texto) => new((texto ?? "").Trim());
}

/// <summary>Cómo casa el modelo del archivo con el activo.</summary>
public enum ModelMatch
{
    Desconocido,
}

/// <summary>Por qué la auditoría quedó sin modelo.</summary>
public enum SinModeloMotivo
{
    Ninguno,
}
