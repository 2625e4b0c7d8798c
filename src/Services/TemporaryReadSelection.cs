/*
 * Holds a copy of a selection taken before a read. On Dispose it puts that selection back at most
 * once, and only if the context is unchanged and the current selection is empty. Failures are
 * passed to a reporter and never leave Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bribenia.Services;

internal sealed class TemporaryReadSelection<T> : IDisposable
{
    private readonly IReadOnlyList<T> _snapshot;
    private readonly Func<bool> _sameContext;
    private readonly Func<bool> _isEmpty;
    private readonly Action<IReadOnlyList<T>> _restore;
    private readonly Action<Exception> _reportFailure;
    private bool _finished;

    public TemporaryReadSelection(
        IEnumerable<T> snapshot,
        Func<bool> sameContext,
        Func<bool> isEmpty,
        Action<IReadOnlyList<T>> restore,
        Action<Exception> reportFailure)
    {
        _snapshot = Array.AsReadOnly(snapshot.ToArray());
        _sameContext = sameContext;
        _isEmpty = isEmpty;
        _restore = restore;
        _reportFailure = reportFailure;
    }

    public void Dispose()
    {
        if (_finished)
            return;
        // The flag is set before any work, so a repeated or re-entrant Dispose does nothing even
        // if restoring throws.
        _finished = true;

        // An empty snapshot has nothing to restore.
        if (_snapshot.Count == 0)
            return;

        try
        {
            // Restauración exactamente una vez y nunca sobre una selección
            // creada durante la lectura o sobre un UiDocument distinto.
            if (_sameContext() && _isEmpty() && _sameContext() && _isEmpty())
                _restore(_snapshot);
        }
        catch (Exception ex)
        {
            // An exception from the reporter is swallowed too, so Dispose never throws.
            try { _reportFailure(ex); }
            catch { }
        }
    }
}
