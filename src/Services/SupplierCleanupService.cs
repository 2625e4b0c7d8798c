using Bribenia.Models;

namespace Bribenia.Services {
    public sealed class UsoDelRecurso {
        /// <summary>
        /// Starts as null! and must be set by whoever builds the use; the compiler will not check
        /// it.
        /// </summary>
        public BudgetItem Partida { get; init; } = null!;
        public BudgetResource Recurso { get; init; } = new();
        /// <summary>
        /// Defaults to 1, so a use built without a quantity counts the resource once for its item.
        /// </summary>
        public double CantidadDePartida { get; init; } = 1;
    }

    // Un campo en el que dos recursos iguales no concuerdan.
    public sealed class MovimientoDeCampo {
        public CampoDeLimpieza Campo { get; init; }
        public string Desde { get; init; } = "";
        public string ValorViejo { get; init; } = "";
        public string ValorNuevo { get; init; } = "";
        public bool Migra { get; init; }
    }

    // Lo que conviene mirar antes de aplicar, sin tocar nada todavía.
    public sealed class ResumenDeLimpieza {
        public int Tildadas { get; init; }
        public int RecursosQueDesaparecen { get; init; }
        public int PartidasTocadas { get; init; }

        public double DeltaDirecto { get; init; }

        public int PartidasConCalculados { get; init; }

        public int EnConflicto { get; init; }
    }

    // Lo que pasó al fusionar.
    public sealed class ResultadoDeLimpieza {
        public int Fusiones { get; init; }
        public int RecursosReescritos { get; init; }
        public double DeltaDirecto { get; init; }
        public IReadOnlyList<string> NoSePudieron { get; init; } = Array.Empty<string>();

        /// <summary>
        /// True only when at least one merge happened; rewritten resources or failures alone do not
        /// count.
        /// </summary>
        public bool SeAplico => Fusiones > 0;
    }

    // Todo lo que hay para mirar en una limpieza: la base, por separado, y las
    // propuestas.
    public sealed class InformeDeLimpieza {
        public IReadOnlyList<RecursoDeLaBase> Base { get; init; } = Array.Empty<RecursoDeLaBase>();
        public IReadOnlyList<PropuestaDeLimpieza> Propuestas { get; init; } = Array.Empty<PropuestaDeLimpieza>();

        /// <summary>
        /// Filters on every read, so each enumeration re-scans Propuestas rather than caching.
        /// </summary>
        public IEnumerable<PropuestaDeLimpieza> Unidades =>
            Propuestas.Where(p => p.Motivo == MotivoDeLimpieza.UnidadIncoherente);

        public IEnumerable<PropuestaDeLimpieza> Fusiones =>
            Propuestas.Where(p => p.Motivo == MotivoDeLimpieza.CasiIguales);

        /// <summary>
        /// Counts both unit and near-duplicate proposals, plus any other reason present.
        /// </summary>
        public bool HayAlgoQueMirar => Propuestas.Count > 0;
    }
}
