using System.Collections.Generic;
using System.Linq;

namespace Bribenia.Models;

/// <summary>
/// Foto completa del estado del repositorio tal y como
/// <c>ComputeAccountsMask()</c> lo serializa: cada cuenta activa dentro
/// de <c>GlobalAccounts</c> más cada sub-cuenta de cada capítulo en
/// <c>GlobalSubAccounts</c>, identificadas siempre por su
/// <c>"code|||name"</c> de casado. Suficiente para reconstruir selección e
/// inclusión con ORDEN EXACTO, que es lo que distingue finalizar (la cuenta
/// a COPIAR, el <c>[·]</c> y el mapa del destino lo exigen) de una simple
/// reconstrucción de pertenencia. Copia propia de cada entrada.
/// </summary>
public sealed record AccountsHistoryState(
    IReadOnlyList<AccountState> Cuentas)
{
    /// <summary>
    /// ToArray copies the list but not the entries; AccountState is an immutable record, so the new
    /// snapshot cannot be changed through the old list.
    /// </summary>
    internal AccountsHistoryState Copy()
        => new(Cuentas.ToArray());
}

public sealed record AccountState(
    string Code,
    string Name);
