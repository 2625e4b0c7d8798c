/*
 * Reads one numeric cell from a live schedule body by field identity and element identity, never
 * by column position. Each precondition on the body maps to its own failure code, and the first
 * one that fails wins. The body must have an ID column, marked data cells and complete field IDs.
 * Exactly one non-ID column must carry the field ID, and exactly one row must carry the element
 * UID. Only after all of that is the cell text parsed.
 */
using System;
using Bribenia.Helpers;
using Bribenia.Models;

namespace Bribenia.Services;

public readonly record struct StableCellValueResult(
    double? Value,
    StableCellValueFailure Failure)
{
    /// <summary>
    /// A result succeeds only when there is no failure code and the value is present and finite.
    /// </summary>
    public bool IsSuccess =>
        Failure == StableCellValueFailure.None && Value is { } value &&
        double.IsFinite(value);
}

/// <summary>
/// Resuelve campo + elemento sobre un cuerpo live. Columnas y elementos no
/// repetidos son límites explícitos; no se interpreta la columna por su índice.
/// </summary>
public static class StableCellValueResolver
{
    public static StableCellValueResult Resolve(
        ScheduleBody? body,
        StableCellReference reference)
    {
        StableCellValueResult Fail(StableCellValueFailure failure)
            => new(null, failure);

        if (!StableCellToken.IsValid(reference))
            return Fail(StableCellValueFailure.InvalidReference);
        if (body?.Rows == null || body.IdColumnIndex < 0)
            return Fail(StableCellValueFailure.MissingBody);
        if (!body.CeldasDeFilasDeDatos)
            return Fail(StableCellValueFailure.MissingDataCells);
        if (body.NoSeDejaronMarcar != 0)
            return Fail(StableCellValueFailure.IncompleteRead);

        var fieldIds = body.ColumnFieldIds;
        // Field IDs must line up one-to-one with column names and cover the ID column. Otherwise
        // no column can be trusted.
        if (fieldIds == null || body.ColumnNames == null ||
            fieldIds.Count != body.ColumnNames.Count ||
            body.IdColumnIndex >= fieldIds.Count)
            return Fail(StableCellValueFailure.MissingFieldIdentity);

        int matching = -1;
        // The scan skips the ID column and rejects duplicates instead of taking the first match.
        // For example, field IDs [10, 20, 20] with the ID column at 0 and FieldId 20 give
        // AmbiguousColumn.
        for (int index = 0; index < fieldIds.Count; index++)
        {
            if (index == body.IdColumnIndex)
                continue;

            if (fieldIds[index] == reference.FieldId)
            {
                if (matching >= 0)
                    return Fail(StableCellValueFailure.AmbiguousColumn);
                matching = index;
            }
        }

        if (matching < 0)
            return Fail(StableCellValueFailure.MissingColumn);

        string[]? target = null;
        // Null rows and rows too short to hold the ID column are ignored. UIDs are trimmed and
        // matched ignoring case, and a second matching row fails as ambiguous.
        foreach (var row in body.Rows)
        {
            if (row == null || body.IdColumnIndex >= row.Length)
                continue;

            if (string.Equals(
                row[body.IdColumnIndex]?.Trim(),
                reference.ElementUniqueId,
                StringComparison.OrdinalIgnoreCase))
            {
                if (target != null)
                    return Fail(StableCellValueFailure.AmbiguousElement);
                target = row;
            }
        }

        if (target == null)
            return Fail(StableCellValueFailure.MissingElement);
        // A matched row can be shorter than the chosen column. That case is reported as an invalid
        // value.
        if (matching >= target.Length ||
            !TableRefHelper.TryParseLiveCellValue(target[matching], out var value))
            return Fail(StableCellValueFailure.InvalidValue);

        return new StableCellValueResult(
            value,
            StableCellValueFailure.None);
    }
}
