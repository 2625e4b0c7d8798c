using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>Las dos formas de resolver la partida destino de una fila de bajas/actualización
///  del asistente embebido.</summary>
internal static class FilasDelAsistenteEmbebido
{
    /// <summary>Una fila de borrado → la propuesta de BORRAR la línea cuyo código cita la
    ///  respuesta. Capítulo o partida exactos; ambiguo o ausente → rechazo motivado y
    ///  <b>no se borra ninguna</b>.</summary>
    /// <param name="rechazos">Donde se acumulan los rechazos. <see langword="null"/> = mudo.</param>
    internal static ProposedItem? FilaDeBaja(
        System.Collections.Generic.IReadOnlyList<BudgetChapter> roots,
        string? codigo,
        string just,
        System.Collections.Generic.ICollection<(string Codigo, string Motivo)>? rechazos = null)
    {
        // A blank code is recorded as a rejection, with "" as its code.
        if (string.IsNullOrWhiteSpace(codigo))
        {
            return Rechazo("falta 'codigo_existente': una baja sin código no se propone.");
        }

        // All matches are collected so that duplicates are detected instead of taking the first
        // one.
        var items = ChapterCodeResolver.FindItemAll(roots, codigo);
        if (items.Count > 1)
        {
            // With more than one match, nothing is proposed, which prevents deleting the wrong
            // line.
            return Rechazo("código de partida duplicado: ambiguo, no se borra ninguna.");
        }

        var item = items.Count == 1 ? items[0] : null;
        if (item != null)
        {
            var pi = new ProposedItem
            {
                Name = item.CustomName ?? item.TypeName ?? codigo,
                Quantity = item.Quantity,
                Unit = item.Unit ?? "",
                UnitCost = item.UnitCost,
                TargetItemCode = codigo,
                Delete = true,
                DeleteIsChapter = false,
                DeleteInfo = "partida",
                Rationale = just,
                Accepted = true, // la fila del asistente viaja ya decidida
            };
            // The target identity is captured on the proposal. A non-null message means the
            // proposal is rejected.
            var rechazoDeEscritura = CapturaDeDestino.DePartida(roots, item, pi);
            return rechazoDeEscritura == null ? pi : Rechazo(rechazoDeEscritura);
        }

        // Si no es partida, se busca el código como capítulo.
        var chapter = ChapterCodeResolver.Find(roots, codigo);
        if (chapter != null)
        {
            var pc = new ProposedItem
            {
                Name = chapter.Name ?? codigo,
                TargetItemCode = codigo,
                Delete = true,
                DeleteIsChapter = true,
                DeleteInfo = "capítulo",
                Rationale = just,
                Accepted = true, // idem: viene del propio asistente
            };
            // baja marks the capture as belonging to a chapter deletion.
            var rechazoDeEscritura = CapturaDeDestino.DeCapitulo(roots, chapter, pc, baja: true);
            return rechazoDeEscritura == null ? pc : Rechazo(rechazoDeEscritura);
        }
        return Rechazo("no existe esa partida ni capítulo.");

        // Each rejection returns null, and the reason is added only when a collection was
        // supplied.
        ProposedItem? Rechazo(string motivo)
        {
            rechazos?.Add((codigo ?? "", motivo));
            return null;
        }
    }

    /// <summary>Una fila de actualización → la línea DESTINO es la existente indicada.</summary>
    internal static ProposedItem FilaDeActualizacion(BudgetItem existente, ProposedItem fila)
    {
        // Code and Id are both set, and the same row instance is returned after it has been
        // changed.
        fila.TargetItemCode = existente.Code;
        fila.TargetItemId = existente.Id;
        return fila;
    }
}
