using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// La captura de destino de una partida o capítulo concreto: foto de QUÉ nodo es y, cuando
/// importa, DE DÓNDE CUELGA, para que la aplicación rechace si la estructura se movió entre
/// proponer y aplicar.
/// </summary>
internal static class CapturaDeDestino
{
    /// <summary>
    /// Captura el Id propio de la partida y el Id propio de su capítulo padre. Devuelve null si
    /// pudo tomar el destino, o el motivo de rechazo (sin foto no hay garantía posible).
    /// </summary>
    internal static string? DePartida(IReadOnlyList<BudgetChapter> roots, BudgetItem item, ProposedItem fila)
    {
        if (string.IsNullOrWhiteSpace(item.Id))
            return "la partida no tiene identidad (Id vacío): no se puede proponer sin saber a cuál apunta. "
                 + "Guardá y volvé a abrir el presupuesto, y reintentá.";

        // Dos partidas con el mismo Id no dicen bien cuál designa: se rechaza en vez de
        // tomar la primera.
        var repetidas = McpBudgetTarget.Enumerate(roots, "").Count(x => string.Equals(x.Item.Id, item.Id, StringComparison.Ordinal));
        if (repetidas != 1)
            return "la identidad de esa partida está repetida en el presupuesto: no designa a una sola. No se propone.";

        // Si no se puede comprobar de quién cuelga, no hay garantía posible: se rechaza.
        var owner = ProposalTargetGuard.CaptureItemOwnerId(roots, item);
        // A null owner covers both an unreadable structure and a parent with an empty or repeated
        // Id.
        if (owner == null)
            return "no se pudo comprobar de qué capítulo cuelga la partida (hay identidades vacías o repetidas en el presupuesto). "
                 + "No se propone.";

        // The fields are written only after every check has passed, so a rejected proposal leaves
        // the row untouched.
        fila.TargetItemId = item.Id;
        fila.TargetOwnerChapterId = owner;
        return null;
    }

    /// <summary>
    /// Captura el Id propio del capítulo y, en una baja (<paramref name="baja"/>), la foto de lo
    /// que cuelga de él. Devuelve null si pudo tomar el destino, o el motivo de rechazo.
    /// </summary>
    internal static string? DeCapitulo(IReadOnlyList<BudgetChapter> roots, BudgetChapter chapter, ProposedItem fila, bool baja)
    {
        if (string.IsNullOrWhiteSpace(chapter.Id))
            return "el capítulo no tiene identidad (Id vacío): no se puede proponer sin saber a cuál apunta. "
                 + "Guardá y volvé a abrir el presupuesto, y reintentá.";

        // A lookup by Id that returns a different instance means the Id is shared by more than one
        // chapter.
        if (!object.ReferenceEquals(ChapterIdentity.BuscarPorId(roots, chapter.Id), chapter))
            return "la identidad de ese capítulo está repetida en el presupuesto: no designa a uno solo. No se propone.";

        string? estructura = null;
        if (baja)
        {
            // The contents are captured only for a deletion, so applying it can refuse if children
            // were added or moved in the meantime.
            estructura = ProposalTargetGuard.CaptureChapterMembers(chapter);
            if (estructura == null)
                return "no se pudo tomar la foto de lo que cuelga del capítulo (identidades vacías o repetidas adentro). "
                     + "No se propone la baja.";
        }

        fila.TargetChapterId = chapter.Id;
        if (baja)
        {
            // The old name is kept alongside the contents so the deletion can be checked against
            // what was proposed.
            fila.DeleteOldName = chapter.Name;
            fila.DeleteChapterMembers = estructura;
        }
        return null;
    }
}
