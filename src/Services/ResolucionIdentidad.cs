using System;
using System.Collections.Generic;
using Bribenia.Services.Pertenencia;

namespace Bribenia.Services;

/// <summary>
/// Why a grouped row does not resolve to its members; Ok is zero, so a default value means success.
/// </summary>
public enum MotivoIdentidad
{
    Ok = 0,
    SinColumnaDeId,
    SinCeldasDeFilasDeDatos,
    SinEtiqueta,
    ConfiguracionDeGrupoNoVerificada,
    AgrupadorConValorCalculado,
    Ambiguo,
    NoEncontrado
}

/// <summary>
/// Whether the rows found agree with a count the schedule declares; the resolver never learns one.
/// </summary>
public enum ConteoCalza
{
    NoDeclarado
}

/// <summary>
/// The members of one grouped row: distinct UniqueIds in first-seen order, the rows that matched, and
/// the group key they were read under.
/// </summary>
public sealed record ResolucionIdentidad(
    IReadOnlyList<string> UniqueIds,
    int Filas,
    int Distintos,
    int Declarado,
    ConteoCalza Calza,
    MotivoIdentidad Motivo)
{
    public IReadOnlyList<ValorDeAgrupador> ClaveDeGrupo { get; init; } = Array.Empty<ValorDeAgrupador>();

    /// <summary>A resolution with no members, carrying only its reason.</summary>
    public static ResolucionIdentidad Vacia(MotivoIdentidad motivo, int declarado)
        => new(Array.Empty<string>(), 0, 0, declarado, ConteoCalza.NoDeclarado, motivo);
}
