using System;
using System.Collections.Generic;
using System.Linq;

namespace Bribenia.Models;

/// <summary>
/// Política transversal de lectura de los hallazgos de identidad.
/// Vive junto al dominio para que cualquier UI reciba una regla compartida
/// y pueda probarla en consola.
/// </summary>
public static class ChapterIdentity
{
    /// <summary>
    /// Todos los capítulos por orden de recorrido con una ruta estable. Sobre
    /// una lista plana ese orden coincide con la posición; sobre un bosque
    /// recursivo la numeración solo cambia de subárbol. Un capítulo que por
    /// error se contenga a sí mismo no se vuelve a recorrer dentro de su propia
    /// rama; las rutas identifican el nodo.
    /// </summary>
    public static IReadOnlyList<(string Ruta, BudgetChapter Capitulo)>
        Recorrer(IEnumerable<BudgetChapter> raices)
    {
        // Null roots give an empty list rather than throwing, so the checks below treat a missing
        // forest as having no chapters.
        var salida = new List<(string, BudgetChapter)>();
        if (raices == null)
            return salida;

        // Reference equality keeps two distinct chapters with equal values from being taken as a
        // cycle.
        var ancestros = new HashSet<BudgetChapter>(
            ReferenceEqualityComparer.Instance);
        int indice = 0;
        // Roots are numbered c0, c1, ...; children extend the path as c0.s0, c0.s1, so each
        // visited node gets a distinct path.
        foreach (var raiz in raices)
            Bajar(raiz, $"c{indice++}", salida, ancestros);

        return salida;
    }

    private static bool EsVacio(string? id) => string.IsNullOrWhiteSpace(id);

    /// <summary>
    /// ¿Cada capítulo, sin importar su nivel, tiene un identificador propio?
    /// Recorre todo el bosque, no solo el primer nivel.
    /// </summary>
    public static bool SonUnicos(IEnumerable<BudgetChapter> raices)
        => IdsRepetidosOVacios(raices).Count == 0;

    /// <summary>
    /// Identificadores que aparecen más de una vez o que están vacíos, sin
    /// repetir ninguno. La diferenciación de los capítulos usa por defecto el
    /// primero de ellos, así que dos iguales hacen que una inclusión arrastre
    /// un capítulo que nunca se eligió.
    /// </summary>
    public static IReadOnlyList<string> IdsRepetidosOVacios(
        IEnumerable<BudgetChapter> raices)
    {
        var vistos = new HashSet<string>(StringComparer.Ordinal);
        var mal = new List<string>();
        var marcados = new HashSet<string>(StringComparer.Ordinal);

        foreach (var (_, capitulo) in Recorrer(raices))
        {
            // Null and whitespace ids are folded into one empty key so they are reported once, as
            // "".
            var id = EsVacio(capitulo.Id) ? string.Empty : capitulo.Id;
            if (id.Length == 0 || !vistos.Add(id))
            {
                // A third copy of an id still fails vistos.Add; marcados keeps it from being
                // listed twice.
                if (marcados.Add(id))
                    mal.Add(id);
            }
        }

        return mal;
    }

    /// <summary>
    /// El capítulo con ese identificador, o null si no existe o si hay más de
    /// uno. Resolver el primero por repetidos haría lo mismo que eligió
    /// Excluir con repetidos, ahora en sentido contrario.
    /// </summary>
    public static BudgetChapter? BuscarPorId(
        IEnumerable<BudgetChapter> raices, string id)
    {
        if (EsVacio(id))
        {
            return null;
        }

        BudgetChapter? encontrado = null;
        foreach (var (_, capitulo) in Recorrer(raices))
        {
            // Null ids never match because the requested id is already non-blank.
            if (!string.Equals(capitulo.Id, id, StringComparison.Ordinal))
            {
                continue;
            }

            // A second match means the id is ambiguous, so the search stops and returns null.
            if (encontrado != null)
            {
                return null;
            }

            encontrado = capitulo;
        }

        return encontrado;
    }

    /// <summary>
    /// Reasigna un identificador nuevo a los capítulos cuyo id esté repetido o
    /// vacío. Devuelve cuántos capítulos recibieron uno nuevo.
    /// </summary>
    public static int RegenerarRepetidas(IEnumerable<BudgetChapter> raices)
    {
        // Materialized once because the roots are walked twice, once for the check and once for
        // renaming; a lazy sequence could change between walks.
        var lista = raices?.ToList() ?? new List<BudgetChapter>();
        var repetidos = new HashSet<string>(
            IdsRepetidosOVacios(lista), StringComparer.Ordinal);
        if (repetidos.Count == 0)
            return 0;

        var cambiados = 0;
        var tocados = new HashSet<BudgetChapter>(ReferenceEqualityComparer.Instance);
        // Every holder of a repeated id is renamed, including the first, so none keeps the old id.
        var recorridos = Recorrer(lista).Select(x => x.Capitulo).ToList();
        foreach (var capitulo in recorridos)
        {
            var id = EsVacio(capitulo.Id) ? string.Empty : capitulo.Id;
            // The same chapter object reached under two parents is renamed and counted only once.
            if (repetidos.Contains(id) && tocados.Add(capitulo))
            {
                capitulo.Id = System.Guid.NewGuid().ToString();
                cambiados++;
            }
        }

        return cambiados;
    }

    private static void Bajar(
        BudgetChapter? capitulo,
        string ruta,
        List<(string, BudgetChapter)> salida,
        HashSet<BudgetChapter> ancestros)
    {
        // A chapter already on the current path is a cycle and is skipped; one shared by sibling
        // branches is still emitted again.
        if (capitulo == null || !ancestros.Add(capitulo))
            return;

        salida.Add((ruta, capitulo));
        var hijos = capitulo.SubChapters;
        for (int i = 0; i < hijos.Count; i++)
            Bajar(hijos[i], $"{ruta}.s{i}", salida, ancestros);

        // Removing on the way back up allows the same chapter to be visited again in another
        // branch.
        ancestros.Remove(capitulo);
    }
}
