using System;

namespace Bribenia.Services;

public static class UnsavedBudgetChanges
{
    /// <summary>
    /// Una única decisión antes de invalidar el árbol. Guardar es obligatorio;
    /// descartar debe ser explícito; cancelar no cambia ni invalida nada.
    /// </summary>
    public static bool CanContinue(
        bool hasChanges,
        Func<UnsavedBudgetDecision> ask,
        Func<bool> save)
    {
        // Without changes, the prompt is never shown.
        if (!hasChanges)
            return true;

        // Save continues only if saving succeeds. Any decision other than Save or Discard stops
        // without changing anything.
        return ask() switch
        {
            UnsavedBudgetDecision.Save => save(),
            UnsavedBudgetDecision.Discard => true,
            _ => false,
        };
    }
}
