using System;
using Bribenia.Helpers;
using Bribenia.Models;

namespace Bribenia.Services;

public sealed record TablaParaCeldaEstable(
    string ScheduleUniqueId,
    bool Itemizada,
    bool ComputoDeMateriales);

/// <summary>
/// Frontera de contexto y lectura estable para tablas persistidas y tablas
/// temporales. Centraliza el orden y los límites de datos ya aceptados.
/// </summary>
public static class StableCellReadPolicy
{
    /// <param name="modeloDelDocumento">Identidad del modelo activo. null = no pudo
    /// determinarse (nunca coincide con una referencia real).</param>
    /// <param name="tabla">Tabla vigente cuyo UID identifica el contexto; null si
    /// falta o la recuperación falló.</param>
    public static StableCellValueResult Leer(
        StableCellReference referencia,
        string? modeloDelDocumento,
        TablaParaCeldaEstable? tabla,
        Func<ScheduleBody?> leerCuerpo)
    {
        // Every failure carries a null value.
        StableCellValueResult Falla(StableCellValueFailure f) => new(null, f);

        // The order of checks decides which failure is reported when several apply: reference,
        // then model, schedule, schedule kind and body.
        if (!StableCellToken.IsValid(referencia))
            return Falla(StableCellValueFailure.InvalidReference);
        // A null or empty model identity is always a mismatch, even against a reference with an
        // empty key.
        if (string.IsNullOrEmpty(modeloDelDocumento) ||
            !string.Equals(referencia.ModelKey, modeloDelDocumento, StringComparison.Ordinal))
            return Falla(StableCellValueFailure.ModelMismatch);
        // A null schedule and a schedule whose UID differs both report MissingSchedule.
        if (tabla == null ||
            !string.Equals(tabla.ScheduleUniqueId, referencia.ScheduleUniqueId, StringComparison.Ordinal))
            return Falla(StableCellValueFailure.MissingSchedule);
        if (!tabla.Itemizada)
            return Falla(StableCellValueFailure.ScheduleNotItemized);
        if (tabla.ComputoDeMateriales)
            return Falla(StableCellValueFailure.MaterialTakeoff);
        // The body is only read after every context check has passed.
        if (leerCuerpo == null)
            return Falla(StableCellValueFailure.MissingBody);

        return StableCellValueResolver.Resolve(leerCuerpo(), referencia);
    }
}
