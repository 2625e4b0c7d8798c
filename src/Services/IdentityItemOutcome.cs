using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>Cómo quedó un rubro en el arreglo de identidad.</summary>
public enum ResultadoDeVinculoIdentidad
{
    Resuelto,
    SaltadoPorModelo,
    SaltadoPorGuard,
    /// <summary>Recorrido, pero sin identificador utilizable.</summary>
    SinIdentidad,
}

public sealed record IdentityItemOutcome(BudgetItem Item, ResultadoDeVinculoIdentidad Resultado);
