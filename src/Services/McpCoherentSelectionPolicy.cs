/*
 * Compares a previously selected table with the live table view without rereading the model. The
 * table key built from the model key and schedule id must equal the live one. The visible fields
 * must equal the given list in order, and the row and column counts must agree.
 */
using Bribenia.Services.Pertenencia;

namespace Bribenia.Services;

/// <summary>Compara una instantánea prestada con la tabla viva sin releer Revit ni leer la GUI.</summary>
public static class McpCoherentSelectionPolicy
{
    public static bool Matches(System.Data.DataTable? selected, IReadOnlyList<int>? fields, VistaDeTabla live, string? modelKey, string? scheduleUniqueId)
    {
        if (selected is null || fields is null || live is null ||
            !live.Tabla.Equals(ClaveDeTabla.Crear(modelKey, scheduleUniqueId)) ||
            !fields.SequenceEqual(live.Definicion.CamposVisibles) ||
            selected.Columns.Count != fields.Count || selected.Rows.Count != live.Filas)
            return false;
        // Every selected cell must be a string equal, by ordinal comparison, to the live cell. A
        // non-string selected cell or a null live cell fails.
        for (var fila = 0; fila < selected.Rows.Count; fila++)
            for (var columna = 0; columna < fields.Count; columna++)
                if (selected.Rows[fila][columna] is not string esperado ||
                    live.CeldaEnColumna(fila, columna) is not { } actual ||
                    !string.Equals(esperado, actual, StringComparison.Ordinal))
                    return false;
        return true;
    }
}
