using System.Collections.Generic;

namespace Bribenia.Services
{
#pragma warning disable CA1416

    // ── modelo de datos de la auditoría de vínculos ─────────────────────────

    /// <summary>
    /// Grupo de filas que referencian elementos de un vínculo Revit, agrupadas por tabla.
    /// </summary>
    public sealed class LinkedTableGroup
    {
        /// <summary>Clave de agrupación de la tabla.</summary>
        public string Key { get; init; } = "";

        /// <summary>
        /// The name and unique id default to empty strings, never null. TableIdValue, by contrast,
        /// stays null when the table was not resolved.
        /// </summary>
        public string TableName { get; init; } = "";

        public string TableUniqueId { get; init; } = "";

        /// <summary>Id de elemento de la tabla (null si no se resolvió).</summary>
        public long? TableIdValue { get; init; }

        /// <summary>
        /// Per-table counts are stored exactly as given. Nothing in this type checks them against
        /// each other or against the audit-wide totals.
        /// </summary>
        public int Items { get; init; }

        public int Huerfanas { get; init; }

        public int SinElementos { get; init; }

        public int Elementos { get; init; }
    }

    /// <summary>
    /// Fila de la tabla "Vínculos Revit" del panel.
    /// </summary>
    public sealed class RevitLinkRow
    {
        public string Name { get; init; } = "";

        public string Path { get; init; } = "";

        public bool Loaded { get; init; }

        /// <summary>
        /// This defaults to 1, so a row built without a count reports one instance rather than
        /// zero.
        /// </summary>
        public int Instancias { get; init; } = 1;
    }

    /// <summary>
    /// Modelo detectado en la inspección.
    /// </summary>
    public sealed class ModelProbe
    {
        /// <summary>
        /// Text members default to empty strings, so display code sees no null for values left
        /// unset.
        /// </summary>
        public string Nombre
        {
            get;
            init;
        } = "";

        public string Ruta
        {
            get;
            init;
        } = "";

        /// <summary>GUID del proyecto del modelo probado.</summary>
        public string ProjectGuid
        {
            get;
            init;
        } = "";

        /// <summary>Muestra de UniqueIds de elementos del modelo probado.</summary>
        public IReadOnlyList<string> ElementUniqueIds
        {
            get;
            init;
        } = [];

        public ModelOrigen Origen
        {
            get;
            init;
        } = ModelOrigen.VinculoRvt;

        /// <summary>True si el modelo también está vinculado como vínculo Revit.</summary>
        public bool TambienVinculado
        {
            get;
            init;
        }

        /// <summary>True si el modelo es además el documento activo de Revit.</summary>
        public bool AlFrenteEnRevit
        {
            get;
            init;
        }

        /// <summary>Cantidad de instancias de este modelo.</summary>
        public int Instancias
        {
            // This has the same default of 1 as RevitLinkRow.Instancias, so a probe created
            // without a count still reports one instance.
            get;
            init;
        } = 1;
    }

    /// <summary>
    /// Grupo de modelos detectados que comparten el mismo nombre.
    /// </summary>
    public sealed class DuplicateModelName
    {
        public string Nombre
        {
            get;
            init;
        } = "";

        /// <summary>Cantidad de modelos que comparten este Title.</summary>
        public int Cantidad => Indices.Count;

        /// <summary>Índices dentro de <see cref="ModelLinkAudit.Modelos"/> que comparten este Title.</summary>
        public IReadOnlyList<int> Indices
        {
            get;
            init;
        } = [];
    }

    /// <summary>
    /// Par de modelos detectados con identidad compartida.
    /// </summary>
    public sealed class SharedIdentityPair
    {
        /// <summary>
        /// Neither index is range-checked here. A pair built without them points at index 0 on both
        /// sides.
        /// </summary>
        public int IndiceA
        {
            get;
            init;
        }

        public int IndiceB
        {
            get;
            init;
        }

        public string NombreA
        {
            get;
            init;
        } = "";

        public string NombreB
        {
            get;
            init;
        } = "";

        /// <summary>True si ambos modelos comparten el mismo ProjectGuid.</summary>
        public bool MismoProjectGuid
        {
            get;
            init;
        }

        /// <summary>True si ambos modelos comparten el mismo Document.Title.</summary>
        public bool MismoNombre
        {
            get;
            init;
        }

        /// <summary>
        /// Cantidad de ElementUniqueId observados en ambos modelos vía <see cref="ModelProbe.ElementUniqueIds"/>.
        /// </summary>
        public int UniqueIdsCompartidos
        {
            get;
            init;
        }

        /// <summary>True si se compararon identidades de elemento de ambos modelos.</summary>
        public bool ElementosComparados
        {
            get;
            init;
        }

        /// <summary>
        /// Muestra de los ElementUniqueId compartidos.
        /// </summary>
        public IReadOnlyList<string> MuestraUniqueIds
        {
            get;
            init;
        } = [];
    }

    /// <summary>Resultado de la auditoría de vínculos de un modelo.</summary>
    public sealed class ModelLinkAudit
    {
        /// <summary>
        /// The default is a ModelRef parsed from an empty string rather than null. An audit built
        /// without this value still hands readers a ModelRef instance.
        /// </summary>
        public ModelRef Archivo
        {
            get;
            init;
        } = ModelRef.Parse("");

        /// <summary>
        /// This has the same non-null default as Archivo.
        /// </summary>
        public ModelRef Activo
        {
            get;
            init;
        } = ModelRef.Parse("");

        /// <summary>
        /// When not set, this holds ModelMatch's default value. No separate flag marks the match as
        /// undetermined.
        /// </summary>
        public ModelMatch Match
        {
            get;
            init;
        }

        /// <summary>
        /// Every collection here defaults to an empty list. Count can be read even when the audit
        /// left them unset, and HayNombresDuplicados and HayIdentidadCompartida rely on that to
        /// return false.
        /// </summary>
        public IReadOnlyList<LinkedTableGroup> Tablas
        {
            get;
            init;
        } = [];

        public IReadOnlyList<RevitLinkRow> VinculosRvt
        {
            get;
            init;
        } = [];

        /// <summary>
        /// Modelos detectados en la inspección por <see cref="ModelProbe"/>.
        /// </summary>
        public IReadOnlyList<ModelProbe> Modelos
        {
            get;
            init;
        } = [];

        /// <summary>
        /// Grupos de modelos detectados cuyo Title es idéntico a otro/s.
        /// </summary>
        public IReadOnlyList<DuplicateModelName> NombresDuplicados
        {
            get;
            init;
        } = [];

        /// <summary>
        /// Pares de modelos detectados con identidad compartida.
        /// </summary>
        public IReadOnlyList<SharedIdentityPair> IdentidadCompartida
        {
            get;
            init;
        } = [];

        /// <summary>True si alguno de los modelos detectados repite Title.</summary>
        public bool HayNombresDuplicados => NombresDuplicados.Count > 0;

        /// <summary>True si algún par de modelos detectado tiene identidad compartida.</summary>
        public bool HayIdentidadCompartida => IdentidadCompartida.Count > 0;

        public bool OtroDocumentoAlFrente
        {
            get;
            init;
        }

        public bool Standalone
        {
            get;
            init;
        }

        /// <summary>
        /// When not set, this holds SinModeloMotivo's default value.
        /// </summary>
        public SinModeloMotivo MotivoSinModelo
        {
            get;
            init;
        }

        /// <summary>
        /// True si las acciones que cambian el estado de un modelo están bloqueadas;
        /// null si aún no se conoce.
        /// </summary>
        public bool? AccionesModeloBloqueadas
        {
            get;
            init;
        }

        public bool ArchivoSinDuenoYBloqueado
        {
            get;
            init;
        }

        public int ModelosSinIdentificador
        {
            get;
            init;
        }

        /// <summary>
        /// True si no se pudo leer el árbol de vínculos del host.
        /// </summary>
        public bool NoSePudoLeerVinculos
        {
            get;
            init;
        }

        public bool NoSePudoLeerModelos
        {
            get;
            init;
        }

        /// <summary>
        /// These totals are plain init values and are not computed from Tablas. Whoever builds the
        /// audit must set them alongside the groups, or the two will disagree.
        /// </summary>
        public int ItemsTotal
        {
            get;
            init;
        }

        public int ItemsVinculadas
        {
            get;
            init;
        }

        public int ItemsSinVinculo
        {
            get;
            init;
        }

        public int ItemsHuerfanas
        {
            get;
            init;
        }

        public int ItemsSinElementos
        {
            get;
            init;
        }

        public int ElementosTotal
        {
            get;
            init;
        }
    }
}
