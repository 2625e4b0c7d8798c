namespace Bribenia.Services;

// Enumerados y registros de los archivos de datos (limpieza de insumos, reutilización,
// atomicidad, divergencia de unidades, rendimiento real, aportes guardados).

public enum ResourceReuseVerdict { Accepted, Rejected }

public enum ResourceAtomicityVerdict { Accepted, Warning, Rejected }

public enum ResourceUnitSeverity { }

public enum ResourceUnitIdentity { }

public enum RealPerformanceStatus { }

public enum EstadoDelElementoVinculado { NoSePudoSaber }

public enum MotivoDeLimpieza { UnidadIncoherente, CasiIguales }

public enum CampoDeLimpieza { }

/// <summary>Una propuesta de limpieza de insumos y su motivo.</summary>
public sealed class PropuestaDeLimpieza
{
    public MotivoDeLimpieza Motivo { get; init; }
}

/// <summary>Un insumo de la base de precios, mostrado aparte en el informe de limpieza.</summary>
public sealed class RecursoDeLaBase { }
