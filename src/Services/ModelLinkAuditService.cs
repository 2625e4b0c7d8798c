/*
 * Builds a read-only audit of linked models from the data passed in, changing nothing on the items
 * or models. Audit drops null items, treats an item as linked when it has a schedule unique id or
 * any element id or UniqueId, and groups the linked items by schedule. It also reports model names
 * that repeat ignoring case, and pairs models that share a project GUID or element UniqueIds.
 * MismoArchivo compares by normalized path and falls back to title when either path is missing.
 */
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// La auditoría de los modelos enlazados: qué tablas y elementos vinculan las partidas, qué
/// vínculos RVT tiene el modelo de trabajo y qué modelos hay abiertos en la sesión. Solo calcula.
/// </summary>
public static class ModelLinkAuditService
{
    /// <summary>La ruta para comparar: barras normales, minúsculas, sin barra final.</summary>
    public static string RutaNormalizada(string? ruta)
        => (ruta ?? "").Trim().Replace('\\', '/').TrimEnd('/').ToLowerInvariant();

    /// <summary>Mismo archivo: con las dos rutas, por ruta; si falta alguna, por título.</summary>
    public static bool MismoArchivo(string? rutaA, string? tituloA, string? rutaB, string? tituloB)
    {
        // Path comparison needs both paths non-empty after normalizing; "C:\Obra\A.rvt\" and
        // "c:/obra/a.rvt" both become "c:/obra/a.rvt" and match.
        string a = RutaNormalizada(rutaA), b = RutaNormalizada(rutaB);
        if (a.Length > 0 && b.Length > 0) return a == b;
        // In the title fallback, a blank first title never matches, even when the second is blank
        // too.
        var ta = (tituloA ?? "").Trim();
        return ta.Length > 0 && string.Equals(ta, (tituloB ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public static ModelLinkAudit Audit(
        string? archivoProjectId, string? activoProjectGuid,
        IEnumerable<BudgetItem> items,
        IReadOnlyList<RevitLinkRow> vinculosRvt, bool standalone,
        IReadOnlyList<ModelProbe> modelos, bool vinculosIncompletos, bool modelosIncompletos,
        bool compararElementos, bool accionesBloqueadas)
    {
        var lista = items.Where(i => i != null).ToList();
        // Items linked only through elements have a null or empty schedule id, so they share the
        // "" table group below.
        var vinculadas = lista.Where(i => !string.IsNullOrEmpty(i.SourceScheduleUniqueId)
                                          || i.LinkedElementIds.Count > 0 || i.LinkedElementUniqueIds.Count > 0).ToList();
        // TableName and TableIdValue come from the first item in the group that has a value;
        // Elementos sums only LinkedElementIds, not UniqueIds.
        var tablas = vinculadas
            .GroupBy(i => i.SourceScheduleUniqueId ?? "")
            .Select(g => new LinkedTableGroup
            {
                Key = g.Key,
                TableName = g.Select(i => i.SourceScheduleName).FirstOrDefault(n => !string.IsNullOrEmpty(n)) ?? "",
                TableUniqueId = g.Key,
                TableIdValue = g.Select(i => i.SourceScheduleIdValue).FirstOrDefault(v => v.HasValue),
                Items = g.Count(),
                Huerfanas = g.Count(i => i.IsLinkBroken),
                SinElementos = g.Count(i => i.LinkedElementIds.Count == 0 && i.LinkedElementUniqueIds.Count == 0),
                Elementos = g.Sum(i => i.LinkedElementIds.Count),
            }).ToList();

        // Indices are positions in modelos; blank names are skipped so unnamed models are not
        // reported as duplicates of each other.
        var duplicados = modelos.Select((m, i) => (m, i))
            .Where(p => p.m.Nombre.Length > 0)
            .GroupBy(p => p.m.Nombre, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1)
            .Select(g => new DuplicateModelName { Nombre = g.Key, Indices = g.Select(p => p.i).ToList() })
            .ToList();

        var pares = new List<SharedIdentityPair>();
        // Each unordered pair is visited once (b > a): four models give six pairs.
        for (int a = 0; a < modelos.Count; a++)
            for (int b = a + 1; b < modelos.Count; b++)
            {
                var ma = modelos[a]; var mb = modelos[b];
                // An empty ProjectGuid never counts as a match, so two models without an
                // identifier are not paired by GUID.
                bool mismoGuid = ma.ProjectGuid.Length > 0
                                 && string.Equals(ma.ProjectGuid, mb.ProjectGuid, StringComparison.OrdinalIgnoreCase);
                // Elements are compared only when requested and both lists are non-empty;
                // otherwise comunes stays empty and the pair survives only through a shared GUID.
                bool comparados = compararElementos && ma.ElementUniqueIds.Count > 0 && mb.ElementUniqueIds.Count > 0;
                var comunes = comparados ? ma.ElementUniqueIds.Intersect(mb.ElementUniqueIds, StringComparer.Ordinal).ToList()
                                         : new List<string>();
                if (!mismoGuid && comunes.Count == 0) continue;
                // MuestraUniqueIds keeps at most five shared UniqueIds, in the order of the first
                // model's list.
                pares.Add(new SharedIdentityPair
                {
                    IndiceA = a, IndiceB = b, NombreA = ma.Nombre, NombreB = mb.Nombre,
                    MismoProjectGuid = mismoGuid,
                    MismoNombre = string.Equals(ma.Nombre, mb.Nombre, StringComparison.OrdinalIgnoreCase),
                    UniqueIdsCompartidos = comunes.Count, ElementosComparados = comparados,
                    MuestraUniqueIds = comunes.Take(5).ToList()
                });
            }

        // ItemsSinVinculo is the total minus the linked count, and ArchivoSinDuenoYBloqueado needs
        // both a blank file project id and blocked actions.
        return new ModelLinkAudit
        {
            Archivo = ModelRef.Parse(archivoProjectId),
            Activo = ModelRef.Parse(activoProjectGuid),
            Tablas = tablas,
            VinculosRvt = vinculosRvt,
            Modelos = modelos,
            NombresDuplicados = duplicados,
            IdentidadCompartida = pares,
            OtroDocumentoAlFrente = modelos.Any(m => m.Origen == ModelOrigen.Activo && !m.AlFrenteEnRevit),
            Standalone = standalone,
            AccionesModeloBloqueadas = accionesBloqueadas,
            ArchivoSinDuenoYBloqueado = string.IsNullOrWhiteSpace(archivoProjectId) && accionesBloqueadas,
            ModelosSinIdentificador = modelos.Count(m => m.ProjectGuid.Length == 0),
            NoSePudoLeerVinculos = vinculosIncompletos,
            NoSePudoLeerModelos = modelosIncompletos,
            ItemsTotal = lista.Count,
            ItemsVinculadas = vinculadas.Count,
            ItemsSinVinculo = lista.Count - vinculadas.Count,
            ItemsHuerfanas = vinculadas.Count(i => i.IsLinkBroken),
            ItemsSinElementos = vinculadas.Count(i => i.LinkedElementIds.Count == 0 && i.LinkedElementUniqueIds.Count == 0),
            ElementosTotal = vinculadas.Sum(i => i.LinkedElementIds.Count),
        };
    }
}
