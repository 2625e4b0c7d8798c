using System.Collections.Generic;
using System.Linq;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>Informe del arreglo de identidad sobre el presupuesto vivo.
/// <para>Si una toma no trae los identificadores, no es un error: deja
/// <see cref="NoSeDejaronMarcar"/> positivo.</para></summary>
public sealed class IdentityFixResult
{
    /// <summary>
    /// Schedules processed. Ones read only partly are listed in TablasIncompletas.
    /// </summary>
    public int Tablas { get; set; }
    public bool Escalada { get; set; }
    public bool Barrido { get; set; }

    /// <summary>Tomas con filas y sin ningún identificador utilizable de forma
    /// estable: el presupuesto es válido, pero ligarlo al modelo después es más
    /// débil en este caso.</summary>
    public int NoSeDejaronMarcar { get; set; }

    /// <summary>Una entrada por rubro en <see cref="Items"/>. No se deduce de otras
    /// cuentas: cada rubro declara cómo quedó, y así la decisión del corrector y lo
    /// que se anuncia coinciden al rubro, no solo en la suma.</summary>
    public List<IdentityItemOutcome> Items { get; } = new();

    /// <summary>
    /// Counts only Resuelto outcomes, so Saltados (Items.Count minus this) also covers any outcome
    /// other than the two named skips. Example: 10 items with 6 resolved, 2 skipped by model and 1
    /// by guard give Saltados 4, one of them unnamed.
    /// </summary>
    public int Corregidos => Items.Count(o => o.Resultado == ResultadoDeVinculoIdentidad.Resuelto);
    public int SaltadosPorModelo => Items.Count(o => o.Resultado == ResultadoDeVinculoIdentidad.SaltadoPorModelo);
    /// <summary>
    /// These tallies are recomputed from Items on every read, so they can never drift from the
    /// per-item outcomes.
    /// </summary>
    public int SaltadosPorGuard => Items.Count(o => o.Resultado == ResultadoDeVinculoIdentidad.SaltadoPorGuard);

    /// <summary>Cualquier rubro que quedó sin identificación: todos los que no
    /// quedaron resueltos, no solo los saltos con nombre propio.</summary>
    public int Saltados => Items.Count - Corregidos;

    /// <summary>Para saber cómo le fue a un rubro concreto, sin volver a correr nada.</summary>
    public IdentityItemOutcome De(BudgetItem item)
        => Items.FirstOrDefault(o => o.Item == item);

    /// <summary>
    /// Get-only and created with the object, so this is never null, even when nothing was reported.
    /// </summary>
    public IdentityResidueReport Residuos { get; } = new();

    /// <summary>
    /// Tomas que el corrector no pudo recorrer por completo. Esto no es lo mismo
    /// que «no tenían nada que corregir». Se informa aparte para no maquillar una
    /// lectura incompleta como si fuera un presupuesto ya en regla.
    /// </summary>
    public List<string> TablasIncompletas { get; } = new();
}
