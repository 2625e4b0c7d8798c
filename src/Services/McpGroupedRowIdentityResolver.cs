/*
 * Maps one row of a preview grid to the unique ids of the schedule body rows that share its group
 * key. It checks body completeness and field-id consistency between grid and body, then reads the
 * group-field values from the selected preview row. That key must occur in exactly one preview
 * row; the body is then scanned for rows whose group columns carry the same trimmed text. Each
 * failure returns an empty result tagged with a MotivoIdentidad. Success returns the distinct ids,
 * the matching row count and the key as field-value pairs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Bribenia.Services.Pertenencia;

namespace Bribenia.Services
{
    /// <summary>
    /// Host-side identity adapter. It does no Revit I/O and never learns the
    /// pivot's total row: a key must occur exactly once among the preview rows.
    /// A preview grid column is not itself a group declaration.
    /// </summary>
    public static class McpGroupedRowIdentityResolver
    {
        // Única resolución de fábrica que usa la vista viva: la clave se
        // lee de la copia congelada y sus columnas se reverifican por id.
        public static ResolucionIdentidad Resolve(
            ScheduleBody body, VistaDeTabla vista, int rowIndex)
            => Resolve(body, vista.CopiarPrevia(), rowIndex,
                vista.Definicion.CamposVisibles, vista.Definicion.Agrupadores,
                vista.Definicion.CamposNoEstandar);

        /// <summary>
        /// Same key reading as the resolver: trimmed cell text in the order of the given columns,
        /// and false for a deleted or detached row or a non-string cell.
        /// </summary>
        internal static bool LocalizarClave(
            System.Data.DataRow row, System.Collections.Generic.IReadOnlyList<int> columns,
            out string[] key)
            => TryReadPreviewKey(row, columns, out key);

        public static ResolucionIdentidad Resolve(
            ScheduleBody body,
            System.Data.DataTable preview,
            int rowIndex,
            System.Collections.Generic.IReadOnlyList<int> visibleFieldIds,
            System.Collections.Generic.IReadOnlyList<int> groupFieldIds,
            System.Collections.Generic.IReadOnlyCollection<int> nonStandardFieldIds)
        {
            // The order of checks fixes which reason is reported when several apply: body shape
            // first, then the grid, then the field configuration.
            if (body?.Rows == null || body.IdColumnIndex < 0)
                return Empty(MotivoIdentidad.SinColumnaDeId);
            // The body must report that it read data-row cells and that both problem counters are
            // zero; any shortfall makes its rows unreliable.
            if (!body.CeldasDeFilasDeDatos
                || body.NoSeDejaronMarcar != 0
                || body.CeldasNoLeidas != 0)
            {
                return Empty(MotivoIdentidad.SinCeldasDeFilasDeDatos);
            }

            // Se comprueban la grilla y los campos declarados.
            if (preview == null
                || rowIndex < 0
                || rowIndex >= preview.Rows.Count
                || visibleFieldIds == null
                || groupFieldIds == null
                || visibleFieldIds.Count == 0
                || visibleFieldIds.Count != preview.Columns.Count
                || groupFieldIds.Count == 0
                || visibleFieldIds.Any(id => id < 0)
                || groupFieldIds.Any(id => id < 0)
                || visibleFieldIds.Distinct().Count() != visibleFieldIds.Count
                || groupFieldIds.Distinct().Count() != groupFieldIds.Count)
            {
                return Empty(MotivoIdentidad.SinEtiqueta);
            }

            if (nonStandardFieldIds == null
                || nonStandardFieldIds.Any(id => id < 0))
                return Empty(MotivoIdentidad.ConfiguracionDeGrupoNoVerificada);
            // Un agrupador con valor calculado no sirve como clave.
            if (groupFieldIds.Any(nonStandardFieldIds.Contains))
                return Empty(MotivoIdentidad.AgrupadorConValorCalculado);
            // Preview column i holds field visibleFieldIds[i], which is why the counts had to
            // match above. Duplicates were already rejected, so ToDictionary cannot throw.
            var visibleMap = visibleFieldIds
                .Select((id, column) => (id, column))
                .ToDictionary(value => value.id, value => value.column);
            // Every group field must be visible, otherwise its value cannot be read from the grid.
            if (groupFieldIds.Any(id => !visibleMap.ContainsKey(id)))
                return Empty(MotivoIdentidad.SinEtiqueta);

            // La identidad vale únicamente si la columna de id está en su
            // sitio y los demás campos del cuerpo coinciden con los visibles.
            var bodyFields = body.ColumnFieldIds;
            // The body has one extra column, the id column, marked -1 in ColumnFieldIds. For
            // visible fields [10, 20, 30] the body could be [10, -1, 20, 30] with IdColumnIndex 1.
            var expectedColumns = visibleFieldIds.Count + 1;
            if (bodyFields == null
                || bodyFields.Count != expectedColumns
                || body.ColumnNames == null
                || body.ColumnNames.Count != expectedColumns
                || body.IdColumnIndex >= expectedColumns
                || bodyFields[body.IdColumnIndex] != -1)
            {
                return Empty(MotivoIdentidad.SinColumnaDeId);
            }
            // The remaining body fields must be exactly the visible set, but their order may
            // differ from the grid, which is why body columns get their own map.
            var nonIdBodyFields = bodyFields.Where(
                (_, column) => column != body.IdColumnIndex).ToArray();
            if (nonIdBodyFields.Any(id => id < 0)
                || nonIdBodyFields.Distinct().Count() != nonIdBodyFields.Length
                || !nonIdBodyFields.ToHashSet().SetEquals(visibleFieldIds))
            {
                return Empty(MotivoIdentidad.SinColumnaDeId);
            }
            // Only the id column holds -1, since the other fields were checked to be non-negative
            // and distinct, so every key here is unique.
            var bodyMap = bodyFields
                .Select((id, column) => (id, column))
                .ToDictionary(value => value.id, value => value.column);
            // Both arrays follow groupFieldIds order, so position p of the key names the same
            // field in grid and body.
            var keyColumns = groupFieldIds.Select(id => visibleMap[id]).ToArray();
            var bodyColumns = groupFieldIds.Select(id => bodyMap[id]).ToArray();

            if (!TryReadPreviewKey(preview.Rows[rowIndex], keyColumns, out var selectedKey))
                return Empty(MotivoIdentidad.SinEtiqueta);

            // Dos filas distintas con la misma etiqueta hacen imposible
            // distinguir la fila a cambiar: no se adivina por posición.
            var matchingPreviewRows = 0;
            // Every preview row must be readable, not only the selected one. The selected row
            // counts itself, so exactly one match means no other row shares its trimmed ordinal
            // key.
            foreach (DataRow row in preview.Rows)
            {
                if (!TryReadPreviewKey(row, keyColumns, out var candidate))
                    return Empty(MotivoIdentidad.SinEtiqueta);
                if (candidate.SequenceEqual(selectedKey, StringComparer.Ordinal))
                {
                    matchingPreviewRows++;
                }
            }
            if (matchingPreviewRows != 1)
                return Empty(MotivoIdentidad.Ambiguo);

            var values = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var matchingBodyRows = 0;
            foreach (var cells in body.Rows)
            {
                // One malformed row aborts the whole resolution; rows blank in every cell are
                // skipped.
                if (cells == null || cells.Length != expectedColumns
                    || cells.Any(cell => cell == null))
                    return Empty(MotivoIdentidad.SinCeldasDeFilasDeDatos);
                if (cells.All(string.IsNullOrWhiteSpace))
                    continue;

                // Body cells are trimmed before the ordinal comparison, matching the trimming
                // applied to the preview key.
                var rowKey = cells[body.IdColumnIndex].Trim();
                var matchesGroup = true;
                for (var position = 0; position < selectedKey.Length; position++)
                {
                    if (!string.Equals(
                            cells[bodyColumns[position]].Trim(),
                            selectedKey[position],
                            StringComparison.Ordinal))
                    {
                        matchesGroup = false;
                        break;
                    }
                }

                if (!matchesGroup) continue;

                // Una celda de id que no parece un id único invalida la
                // lectura del cuerpo.
                if (!ScheduleIdentityMap.IsUniqueIdLike(rowKey))
                    return Empty(MotivoIdentidad.SinCeldasDeFilasDeDatos);

                // Rows are counted even when their id repeats, while values keeps each id once in
                // first-seen order. Matching ids A, B, A give a count of 3 and values [A, B].
                matchingBodyRows++;
                if (seen.Add(rowKey)) values.Add(rowKey);
            }

            if (matchingBodyRows == 0)
                return Empty(MotivoIdentidad.NoEncontrado);

            // ValorDeAgrupador.Crear may refuse a field-value pair, which turns an otherwise found
            // group into a SinEtiqueta result.
            var keyPairs = new ValorDeAgrupador[groupFieldIds.Count];
            for (var position = 0; position < keyPairs.Length; position++)
            {
                var pair = ValorDeAgrupador.Crear(
                    groupFieldIds[position], selectedKey[position]);
                if (pair is null) return Empty(MotivoIdentidad.SinEtiqueta);
                keyPairs[position] = pair;
            }
            // The result receives the distinct ids, the matching row count and the distinct id
            // count, with the group key attached.
            return new ResolucionIdentidad(
                values,
                matchingBodyRows,
                values.Count,
                0,
                ConteoCalza.NoDeclarado,
                MotivoIdentidad.Ok)
            {
                ClaveDeGrupo = System.Array.AsReadOnly(keyPairs),
            };
        }

        // Lee la clave de una fila de la grilla: falla si la fila está
        // separada o borrada o si alguna celda no es texto.
        private static bool TryReadPreviewKey(System.Data.DataRow row,
            System.Collections.Generic.IReadOnlyList<int> columns, out string[] key)
        {
            // The array is allocated before any check, so the out value is never null even when
            // reading fails.
            key = new string[columns.Count];
            var state = row.RowState;
            if (state is System.Data.DataRowState.Detached or System.Data.DataRowState.Deleted)
                return false;
            for (var position = 0; position < columns.Count; position++)
            {
                // DBNull and non-text values fail the read instead of being converted.
                if (!(row[columns[position]] is string text)) return false;
                key[position] = text.Trim();
            }
            return true;
        }

        private static ResolucionIdentidad Empty(MotivoIdentidad reason)
            => ResolucionIdentidad.Vacia(reason, 0);
    }
}
