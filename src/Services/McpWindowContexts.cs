/*
 * Keeps a per-session registry that ties live windows to opaque identifiers of the form prefix,
 * session in "N" format, a colon, then a per-entry context guid, so outside callers can refer back
 * to a window's view model. Windows join and leave the live list through WindowOpened and
 * WindowClosed. TryEmit issues or reuses an identifier keyed on the view model instance and the
 * snapshot generation. Resolve and Preflight parse an identifier, check its session and revalidate
 * it through the delegates, which run outside the lock, and prune entries that have gone stale.
 * OwnerOf and VisualOwnerOf map a view model back to exactly one live entry. All three collections
 * are guarded by _gate.
 */
using System.Collections.Generic;

namespace Bribenia.Services;

// Registro vivo, tipado y testeable de contextos MCP por ventana.
//
// No conoce WPF dispatchers, HTTP, ni Revit vivo. Recibe delegates genéricos
// para extraer el ViewModel de una ventana, pedir un snapshot inmutable y,
// opcionalmente, leer una captura visual.
internal sealed class McpWindowContexts<TWindow, TVm>
    where TWindow : class
    where TVm : class
{
    /// <summary>
    /// Rejects an empty session guid, since its N form is embedded in every identifier issued. The
    /// visual delegate is optional; without it VisualOwnerOf falls back to OwnerOf.
    /// </summary>
    internal McpWindowContexts(
        System.Guid sessionId,
        System.Func<TWindow, TVm?> vmOf,
        System.Func<TVm, McpContextSnapshot> snapshotOf,
        System.Func<TVm, McpContextVisual>? visualOf = null)
    {
        if (sessionId == System.Guid.Empty)
            throw new System.ArgumentException(
                "La sesión MCP no puede ser Guid.Empty.", nameof(sessionId));
        SessionId = sessionId;
        // The "N" format gives 32 lowercase hex digits without hyphens, which is exactly what
        // TryParse's character check accepts.
        SessionN = sessionId.ToString("N");
        _vmOf = vmOf ?? throw new System.ArgumentNullException(nameof(vmOf));
        _snapshotOf = snapshotOf
            ?? throw new System.ArgumentNullException(nameof(snapshotOf));
        _visualOf = visualOf;
    }

    internal System.Guid SessionId { get; }
    internal string SessionN { get; }
    internal const string Prefix = "q2:";
    private const int GuidN = 32;
    // "q2:" + N + ":" + N. Rechazar por longitud antes de particionar evita
    // índices fuera de rango con entradas adversariales.
    private static readonly int TokenLength = Prefix.Length + GuidN + 1 + GuidN;
    /// <summary>
    /// Guards _live, _byWindow and _byContext; the delegates are never invoked while it is held.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Compared by reference through IndexOfLive, so the lookup is a linear scan and a window is
    /// held at most once.
    /// </summary>
    private readonly System.Collections.Generic.List<TWindow> _live = new();
    /// <summary>
    /// The reference comparer keys by instance, so windows that override Equals never share an
    /// entry; each window has at most one entry.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<TWindow, Entry> _byWindow
        = new(System.Collections.Generic.ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Holds the same Entry objects as _byWindow, keyed by context guid; Remove keeps both maps in
    /// step.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<System.Guid, Entry> _byContext = new();
    private readonly System.Func<TWindow, TVm?> _vmOf;
    private readonly System.Func<TVm, McpContextSnapshot> _snapshotOf;
    private readonly System.Func<TVm, McpContextVisual>? _visualOf;

    /// <summary>
    /// Calling this twice for the same window leaves a single copy in the list.
    /// </summary>
    internal void WindowOpened(TWindow window)
    {
        lock (_gate)
            if (IndexOfLive(window) < 0) _live.Add(window);
    }

    /// <summary>
    /// Besides leaving the live list, the window's issued entry is dropped, so its identifier
    /// resolves to NotFound afterwards.
    /// </summary>
    internal void WindowClosed(TWindow window)
    {
        lock (_gate)
        {
            int i = IndexOfLive(window);
            if (i >= 0) _live.RemoveAt(i);
            if (_byWindow.TryGetValue(window, out Entry? byWindow))
                Remove(byWindow!);
        }
    }

    // Un cambio de DataContext invalida la entrada emitida para la ventana.
    internal void DataContextChanged(TWindow window)
    {
        lock (_gate)
            if (_byWindow.TryGetValue(window, out Entry? entry))
                Remove(entry!);
    }

    /// <summary>
    /// Returns a copy so the caller can iterate without holding the lock.
    /// </summary>
    internal System.Collections.Generic.IReadOnlyList<TWindow> LiveWindows()
    {
        lock (_gate) return _live.ToArray();
    }

    /// <summary>
    /// The delegates run before the lock is taken. The method fails with an empty id when there is
    /// no view model, the snapshot is unavailable or the window is not live. An existing entry is
    /// reused only if it has the same view model instance and the same generation. For example, a
    /// move from generation G1 to G2 removes the old entry and issues a new context guid, and the
    /// old identifier stops resolving.
    /// </summary>
    internal bool TryEmit(TWindow window, out string windowId)
    {
        windowId = "";
        TVm? vm = _vmOf(window);
        if (vm is null) return false;
        McpContextSnapshot snapshot = _snapshotOf(vm);
        if (!snapshot.Available) return false;

        lock (_gate)
        {
            // Only windows registered through WindowOpened can receive an identifier.
            if (IndexOfLive(window) < 0) return false;
            if (_byWindow.TryGetValue(window, out Entry? existing))
            {
                if (ReferenceEquals(existing!.Vm, vm)
                    && existing.Generation == snapshot.Generation)
                {
                    windowId = existing.WindowId;
                    return true;
                }
                Remove(existing);
            }

            var entry = new Entry(window, vm, snapshot.Generation,
                System.Guid.NewGuid(), SessionN);
            _byWindow[window] = entry;
            _byContext[entry.ContextId] = entry;
            windowId = entry.WindowId;
            return true;
        }
    }

    /// <summary>
    /// Classifies in a fixed order: Missing for null or empty input, Malformed when parsing fails,
    /// ForeignSession when the session part differs, NotFound when the context is unknown or the
    /// window is closed, then it revalidates the view model and generation outside the lock.
    /// </summary>
    internal McpContextResolveResult<TWindow, TVm> Resolve(string windowId)
    {
        if (string.IsNullOrEmpty(windowId))
            return new(McpContextResolution.Missing, default!, default!, null);
        if (!TryParse(windowId, out string sessionN, out System.Guid contextId))
            return new(McpContextResolution.Malformed, default!, default!, null);
        if (!string.Equals(sessionN, SessionN, System.StringComparison.Ordinal))
            return new(McpContextResolution.ForeignSession, default!, default!, null);

        TWindow? window;
        TVm? vm;
        McpContextSnapshot snapshot;
        Entry? entry;
        lock (_gate)
        {
            if (!_byContext.TryGetValue(contextId, out entry))
                return new(McpContextResolution.NotFound, default!, default!, null);
            window = entry!.Window;
            vm = entry.Vm;
            // An entry whose window is no longer live is pruned lazily here.
            if (IndexOfLive(window) < 0)
            {
                Remove(entry);
                return new(McpContextResolution.NotFound, default!, default!, null);
            }
        }

        // Los delegates se invocan fuera del lock; si el ViewModel o la
        // generación cambiaron, la entrada caduca.
        if (!ReferenceEquals(_vmOf(window), vm))
        {
            // Between the two lock sections the entry may already have been removed or replaced,
            // so it is removed only if it is still the one registered under its context id.
            lock (_gate) RemoveIfCurrent(entry!);
            return new(McpContextResolution.NotFound, default!, default!, null);
        }

        snapshot = _snapshotOf(vm!);
        if (snapshot.Generation != entry!.Generation)
        {
            lock (_gate) RemoveIfCurrent(entry);
            return new(McpContextResolution.NotFound, default!, default!, null);
        }

        // Unavailable still reports the window but carries neither view model nor identifier.
        if (!snapshot.Available)
            return new(McpContextResolution.Unavailable, entry.Window, default!, null);
        return new(McpContextResolution.Resolved, entry.Window, entry.Vm, entry.WindowId);
    }

    /// <summary>
    /// A lighter check than Resolve. It looks only at session, existence, generation and
    /// availability, not at liveness or view model identity. An empty or foreign-format string also
    /// yields Continue.
    /// </summary>
    internal McpPreflightResult Preflight(string windowId)
    {
        // Un identificador sin el formato propio no se trata como identidad
        // ajena: se deja continuar para que lo clasifique la validación posterior.
        if (!TryParse(windowId, out string sessionN, out System.Guid contextId))
            return McpPreflightResult.Continue;
        if (!string.Equals(sessionN, SessionN, System.StringComparison.Ordinal))
            return McpPreflightResult.ForeignSession;

        Entry? entry;
        lock (_gate)
        {
            if (!_byContext.TryGetValue(contextId, out entry))
                return McpPreflightResult.NotFound;
        }

        McpContextSnapshot snapshot = _snapshotOf(entry!.Vm);
        if (snapshot.Generation != entry.Generation)
            return McpPreflightResult.NotFound;
        if (!snapshot.Available)
            return McpPreflightResult.Unavailable;
        return McpPreflightResult.Continue;
    }

    /// <summary>
    /// Requires an available snapshot and exactly one live entry for this view model instance whose
    /// generation matches the current snapshot.
    /// </summary>
    internal McpProposalOwner? OwnerOf(TVm? vm)
    {
        if (vm is null) return null;
        Entry[] candidates = CandidatasDe(vm);
        if (candidates.Length == 0) return null;
        McpContextSnapshot snapshot = _snapshotOf(vm);
        if (!snapshot.Available) return null;
        return UnicaEntradaViva(vm, candidates, snapshot.Generation);
    }

    // Actor visual, no escritor: si no hay snapshot todavía pero la ventana ya
    // tiene autoría guardada, usa la autoría como fuente de sólo lectura. La
    // escritura sigue pasando por OwnerOf.
    internal McpProposalOwner? VisualOwnerOf(TVm? vm)
    {
        if (vm is null) return null;
        if (_visualOf is null) return OwnerOf(vm);
        Entry[] candidates = CandidatasDe(vm);
        if (candidates.Length == 0) return null;
        McpContextVisual visual = _visualOf(vm);
        // Goes ahead when the visual is available or only saved authorship exists, and compares
        // against the visual's generation rather than the snapshot's.
        if (!visual.Available && !visual.SoloGuardado) return null;
        return UnicaEntradaViva(vm, candidates, visual.Generation);
    }

    /// <summary>
    /// Callers must hold _gate.
    /// </summary>
    private int IndexOfLive(TWindow window)
    {
        for (int i = 0; i < _live.Count; i++)
            if (ReferenceEquals(_live[i], window)) return i;
        return -1;
    }

    /// <summary>
    /// Candidates are copied under the lock so that UnicaEntradaViva can call _vmOf outside it.
    /// </summary>
    private Entry[] CandidatasDe(TVm vm)
    {
        lock (_gate)
        {
            var candidates = new System.Collections.Generic.List<Entry>();
            foreach (Entry e in _byWindow.Values)
                if (ReferenceEquals(e.Vm, vm) && IndexOfLive(e.Window) >= 0)
                    candidates.Add(e);
            return candidates.ToArray();
        }
    }

    /// <summary>
    /// Counts the candidates whose window still reports the same view model and whose generation
    /// matches. Zero matches, or two (for example the same view model shown in two windows), yield
    /// null. The survivor is then rechecked under the lock to confirm it is still registered and
    /// its window is still live.
    /// </summary>
    private McpProposalOwner? UnicaEntradaViva(
        TVm vm, Entry[] candidates, System.Guid generacion)
    {
        Entry? survivor = null;
        int count = 0;
        foreach (Entry e in candidates)
        {
            if (!ReferenceEquals(_vmOf(e.Window), vm) || e.Generation != generacion)
                continue;
            survivor = e;
            count++;
        }
        if (count != 1) return null;

        lock (_gate)
        {
            if (!_byContext.TryGetValue(survivor!.ContextId, out Entry? current)
                || !ReferenceEquals(current, survivor)
                || IndexOfLive(survivor.Window) < 0) return null;
        }

        return new McpProposalOwner(SessionId, survivor.ContextId);
    }

    /// <summary>
    /// Callers must hold _gate. The window mapping is dropped only if it points to this entry, so a
    /// newer entry for the same window is kept.
    /// </summary>
    private void Remove(Entry entry)
    {
        if (_byWindow.TryGetValue(entry.Window, out Entry? byWindow)
            && ReferenceEquals(byWindow, entry))
            _byWindow.Remove(entry.Window);
        _byContext.Remove(entry.ContextId);
    }

    private void RemoveIfCurrent(Entry entry)
    {
        if (_byContext.TryGetValue(entry.ContextId, out Entry? current)
            && ReferenceEquals(current, entry))
            Remove(entry);
    }

    /// <summary>
    /// The total length must be 3 + 32 + 1 + 32 = 68. Only lowercase hex is accepted, so an
    /// uppercase identifier is Malformed even if it names a real guid.
    /// </summary>
    internal static bool TryParse(string windowId, out string sessionN, out System.Guid contextId)
    {
        sessionN = "";
        contextId = System.Guid.Empty;
        if (windowId is null || windowId.Length != TokenLength
            || !windowId.StartsWith(Prefix, System.StringComparison.Ordinal))
            return false;
        // Formato: "q2:" + 32 hex + ":" + 32 hex. Los caracteres se validan antes
        // de Guid.ParseExact para no lanzar FormatException con entradas ajenas.
        if (windowId[Prefix.Length + GuidN] != ':') return false;
        for (int i = Prefix.Length; i < TokenLength; i++)
        {
            if (i == Prefix.Length + GuidN) continue;
            char c = windowId[i];
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
        }
        // The session part stays a string so callers can compare it ordinally with SessionN.
        sessionN = windowId.Substring(Prefix.Length, GuidN);
        contextId = System.Guid.ParseExact(
            windowId.Substring(Prefix.Length + GuidN + 1, GuidN), "N");
        return true;
    }

    /// <summary>
    /// Immutable; WindowId is built once from the session and context guid.
    /// </summary>
    private sealed class Entry
    {
        internal Entry(TWindow window, TVm vm,
            System.Guid generation, System.Guid contextId, string sessionN)
        {
            Window = window;
            Vm = vm;
            Generation = generation;
            ContextId = contextId;
            WindowId = Prefix + sessionN + ":" + contextId.ToString("N");
        }
        internal TWindow Window { get; }
        internal TVm Vm { get; }
        internal System.Guid Generation { get; }
        internal System.Guid ContextId { get; }
        internal string WindowId { get; }
    }
}
