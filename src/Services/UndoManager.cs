using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// Deshacer y rehacer del árbol del presupuesto: cada estado es una copia profunda de los
/// capítulos tomada antes de una edición.
/// </summary>
public sealed class UndoManager
{
    private const int Tope = 50;
    private readonly LinkedList<(List<BudgetChapter> Arbol, string Motivo)> _undo = new();
    private readonly Stack<List<BudgetChapter>> _redo = new();

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>Guarda el árbol actual; una edición nueva vacía el rehacer.</summary>
    public void SaveState(IEnumerable<BudgetChapter> chapters, string motivo)
    {
        _undo.AddLast((Copiar(chapters), motivo));
        if (_undo.Count > Tope) _undo.RemoveFirst();
        _redo.Clear();
    }

    /// <summary>El árbol anterior (null si no hay); el actual pasa a rehacer.</summary>
    public List<BudgetChapter>? Undo(IEnumerable<BudgetChapter> actual)
    {
        if (_undo.Count == 0) return null;
        var previo = _undo.Last!.Value.Arbol;
        _undo.RemoveLast();
        _redo.Push(Copiar(actual));
        return previo;
    }

    /// <summary>El árbol deshecho (null si no hay); el actual vuelve a deshacer.</summary>
    public List<BudgetChapter>? Redo(IEnumerable<BudgetChapter> actual)
    {
        if (_redo.Count == 0) return null;
        _undo.AddLast((Copiar(actual), "redo"));
        return _redo.Pop();
    }

    public void Reset() { _undo.Clear(); _redo.Clear(); }

    private static List<BudgetChapter> Copiar(IEnumerable<BudgetChapter> chapters) => chapters.Select(Copiar).ToList();

    private static BudgetChapter Copiar(BudgetChapter c)
    {
        var copia = new BudgetChapter { Id = c.Id, Code = c.Code, Name = c.Name, Note = c.Note, IsRoot = c.IsRoot, IsExpanded = c.IsExpanded };
        foreach (var i in c.Items) { var ci = i.Clone(); ci.Id = i.Id; copia.Items.Add(ci); }
        foreach (var s in c.SubChapters) copia.SubChapters.Add(Copiar(s));
        return copia;
    }
}
