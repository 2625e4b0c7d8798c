using System.Collections.Generic;
using System.Linq;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// Un codigo de empate propuesto: agrupa las "caras" con las que un mismo recurso aparece
/// escrito de forma distinta en dos o mas lugares del presupuesto, para asignarles
/// a todas la misma clave canonica.
/// </summary>
public sealed class CodigoCruzado
{
    /// <summary>Posicion dentro de su prefijo, para armar la clave automatica.</summary>
    public int CodeNumber { get; init; }

    /// <summary>Prefijo de la familia de codigos.</summary>
    public string Prefijo { get; init; } = string.Empty;

    /// <summary>Clave automatica ya formateada: prefijo seguido del numero con cuatro digitos.</summary>
    public string Codigo => $"{Prefijo}{CodeNumber:D4}";

    /// <summary>Las formas en que este mismo recurso aparece en el presupuesto.</summary>
    public IReadOnlyList<CaraDeCodigo> Caras { get; init; } = System.Array.Empty<CaraDeCodigo>();

    /// <summary>Total de apariciones de este recurso en todo el presupuesto (suma de ocurrencias de todas sus caras).</summary>
    public int TotalOcurrencias => Caras.Sum(c => c.Recursos.Count);

    /// <summary>True si todas las caras comparten el mismo nombre normalizado, es decir, solo difieren en la unidad.</summary>
    public bool SoloDifiereLaUnidad => Caras.Select(c => ResourceUnitCoherence.NormalizeName(c.Nombre)).Distinct(System.StringComparer.Ordinal).Count() == 1;
}

/// <summary>Una forma concreta en que un recurso aparece escrito en el presupuesto.</summary>
public sealed class CaraDeCodigo
{
    /// <summary>Clave de esta forma escrita del recurso.</summary>
    public string Clave { get; init; } = string.Empty;
    /// <summary>
    /// Written name of this form as it appears in the budget. SoloDifiereLaUnidad compares these
    /// only after ResourceUnitCoherence.NormalizeName, with ordinal matching, so spelling variants
    /// that normalize alike count as one name. A code with a single face reports true, and one with
    /// no faces reports false.
    /// </summary>
    public string Nombre { get; init; } = string.Empty;
    /// <summary>
    /// Unit written for this form. It plays no part in SoloDifiereLaUnidad, which looks only at the
    /// normalized names.
    /// </summary>
    public string Unidad { get; init; } = string.Empty;

    /// <summary>Las ocurrencias (por linea) concretas de esta forma escrita del recurso.</summary>
    public IReadOnlyList<BudgetResource> Recursos { get; init; } = System.Array.Empty<BudgetResource>();
}
