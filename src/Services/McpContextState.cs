/*
 * Tracks nested MCP transitions as a stack of Scope objects under one lock, together with a
 * generation Guid, a blocked flag and a failure counter. Callers open a scope with a Begin method,
 * end it once with Complete, CommitSave or RollbackSaveCompleted, then Dispose it, innermost
 * first. Misuse blocks the context and bumps the failure counter: closing out of order, disposing
 * a pending scope, or opening under a finished one. Only a root-level LoadOrNew completed with no
 * failure since it opened clears the block. Changed is raised outside the lock on opening,
 * closing, failures and generation advances; a successful terminal call waits for Dispose.
 */
using System;
using System.Collections.Generic;

namespace Bribenia.Services
{
    internal sealed class McpContextState
    {
        private readonly object _gate = new();
        private readonly List<Scope> _stack = new();
        /// <summary>
        /// Replaced whenever earlier snapshots must stop matching: on opening LoadOrNew or
        /// ModelChange, on FailModelCheck, on AdvanceGeneration, and when a root scope carrying
        /// replaced saved work pops. Callers compare the Guid they captured against this.
        /// </summary>
        private Guid _generation = Guid.NewGuid();
        private bool _blocked;
        /// <summary>
        /// Only ever increases, once per blocking event. Each scope records it at open so End can
        /// tell whether any failure happened while that scope was live.
        /// </summary>
        private long _failureVersion;

        internal event Action? Changed;

        /// <summary>
        /// Idle means not blocked and no open scope. The snapshot pairs that with the current
        /// generation under one lock, so both describe the same moment.
        /// </summary>
        internal McpContextSnapshot Capture()
        {
            lock (_gate)
                return new McpContextSnapshot(_generation, !_blocked && _stack.Count == 0);
        }

        internal McpContextVisual CaptureVisual()
        {
            lock (_gate)
            {
                // The save-only flag is true only when the context is unblocked, at least one
                // scope is open, and every open scope is a Save that has not replaced existing
                // work. An empty stack yields false here even though it counts as idle.
                var soloGuardado = !_blocked && _stack.Count > 0;
                for (var i = 0; soloGuardado && i < _stack.Count; i++)
                    soloGuardado = _stack[i].Kind == McpContextScopeKind.Save
                        && !_stack[i].PendingSavedWorkReplacement;
                return new McpContextVisual(
                    _generation,
                    !_blocked && _stack.Count == 0,
                    soloGuardado);
            }
        }

        internal long FailureVersion { get { lock (_gate) return _failureVersion; } }
        internal bool IsBlocked { get { lock (_gate) return _blocked; } }
        internal int Depth { get { lock (_gate) return _stack.Count; } }

        // Comprobación atómica de commit y vigencia, incluida la identidad
        // del Scope, para cerrar la ventana entre leer y cerrar.
        internal bool EsElSaveSuperiorVigente(Scope scope, Guid generacion)
        {
            // Passing the generation read earlier makes the check fail if anything advanced it
            // since, even when the same Save is still on top.
            lock (_gate)
                return !_blocked
                    && _stack.Count > 0
                    && ReferenceEquals(_stack[^1], scope)
                    && scope.Kind == McpContextScopeKind.Save
                    && scope.Completion == McpContextScopeCompletion.Pending
                    && !scope.Disposed
                    && _generation == generacion;
        }

        internal Scope BeginLoadOrNew() => Begin(McpContextScopeKind.LoadOrNew);
        internal Scope BeginModelChange() => Begin(McpContextScopeKind.ModelChange);
        internal Scope BeginSave() => Begin(McpContextScopeKind.Save);
        internal Scope BeginHistoryRestore() => Begin(McpContextScopeKind.HistoryRestore);

        internal void FailModelCheck()
        {
            lock (_gate)
            {
                // A fresh generation plus the counter bump means a LoadOrNew already open cannot
                // clear the block when it completes. For example, if it opened at version 3, the
                // counter is now 4, so End leaves _blocked true.
                _generation = Guid.NewGuid();
                _blocked = true;
                _failureVersion++;
            }

            RaiseChanged();
        }

        internal void AdvanceGeneration()
        {
            lock (_gate) _generation = Guid.NewGuid();
            RaiseChanged();
        }

        private Scope Begin(McpContextScopeKind kind)
        {
            Scope? scope = null;

            // El rechazo por terminal previo se lanza fuera del lock, después
            // de avisar del bloqueo.
            InvalidOperationException? rechazo = null;

            lock (_gate)
            {
                var padre = _stack.Count > 0 ? _stack[^1] : null;
                // A top scope that has finished but is not yet disposed may not receive children;
                // this rejection blocks the context.
                if (padre is not null && padre.Completion != McpContextScopeCompletion.Pending)
                {
                    rechazo = Rechazar(
                        $"Transición MCP {kind} abierta bajo una {padre.Kind} ya terminada ({padre.Completion})");
                }
                else
                {
                    // Independent records that the scope opened at the root; only such a LoadOrNew
                    // can later unblock.
                    scope = new Scope(this, kind, _stack.Count == 0, _failureVersion);
                    _stack.Add(scope);
                    if (kind is McpContextScopeKind.LoadOrNew or McpContextScopeKind.ModelChange)
                        _generation = Guid.NewGuid();
                }
            }

            // Raised on success as well as on rejection, and only after the lock is released, so
            // handlers never run while it is held.
            RaiseChanged();
            if (rechazo is not null)
                throw rechazo;

            return scope!;
        }

        /// <summary>
        /// Must be called with _gate held. It sets the block and bumps the counter immediately, and
        /// leaves throwing to the caller.
        /// </summary>
        private InvalidOperationException Rechazar(string motivo)
        {
            _blocked = true;
            _failureVersion++;
            return new InvalidOperationException(
                motivo + ": el contexto queda bloqueado hasta una carga o un Nuevo completos.");
        }

        private InvalidOperationException? RechazarSiNoEsElTope(Scope scope, string terminal)
        {
            // Null means the scope is on top of the stack; any other result has already blocked
            // the context.
            return _stack.Count > 0 && ReferenceEquals(_stack[^1], scope)
                ? null
                : Rechazar($"{terminal} de una transición MCP {scope.Kind} con otra transición activa encima");
        }

        private void End(Scope scope)
        {
            InvalidOperationException? rechazo = null;

            lock (_gate)
            {
                // Disposing twice is a silent no-op with no notification, so a using block after
                // an explicit Dispose adds nothing.
                if (scope.Disposed) return;
                scope.Disposed = true;

                var index = _stack.IndexOf(scope);
                // A scope that is not on top, or not on the stack at all, is removed if present,
                // the context is blocked, and the exception is thrown after notifying. Any scopes
                // above it stay open.
                if (index < 0 || index != _stack.Count - 1)
                {
                    if (index >= 0) _stack.RemoveAt(index);
                    _blocked = true;
                    _failureVersion++;
                    rechazo = new InvalidOperationException(
                        $"Transición MCP {scope.Kind} cerrada fuera de orden: el contexto queda bloqueado hasta una carga o un Nuevo completos.");
                }
                else
                {
                    _stack.RemoveAt(index);
                    var padre = _stack.Count > 0 ? _stack[^1] : null;

                    switch (scope.Completion)
                    {
                        // Disposed without any terminal call, which counts as a failure.
                        case McpContextScopeCompletion.Pending:
                            _blocked = true;
                            _failureVersion++;
                            break;
                        case McpContextScopeCompletion.Completed:
                            // Only a completed root-level LoadOrNew with an unchanged failure
                            // counter lifts the block. A nested one, or one during which a failure
                            // happened, leaves it set.
                            if (scope.Kind == McpContextScopeKind.LoadOrNew
                                && scope.Independent
                                && _failureVersion == scope.FailureVersionAtStart)
                            {
                                _blocked = false;
                            }
                            break;
                    }

                    // Replaced saved work moves up one level per pop. When it reaches an empty
                    // stack the generation advances, so snapshots taken before the save stop
                    // matching. A rolled-back parent absorbs it with no effect.
                    if (scope.PendingSavedWorkReplacement
                        && scope.Completion != McpContextScopeCompletion.SaveRolledBack)
                    {
                        // El trabajo guardado reemplazado pasa al scope padre
                        // si lo hay.
                        if (padre is not null)
                        {
                            if (padre.Completion == McpContextScopeCompletion.SaveRolledBack)
                            {
                                // El padre ya deshizo su guardado: el reemplazo
                                // quedó sin efecto.
                            }
                            else
                            {
                                padre.PendingSavedWorkReplacement = true;
                            }
                        }
                        else
                        {
                            // Sin padre, el reemplazo avanza la generación.
                            _generation = Guid.NewGuid();
                        }
                    }
                }
            }

            RaiseChanged();

            if (rechazo is not null) throw rechazo;
        }

        private void RaiseChanged()
        {
            // Copying the delegate first keeps the list stable while it is walked. Each handler
            // runs separately and its exceptions are swallowed, so one failing subscriber neither
            // stops the others nor escapes into the state change that raised it.
            var handlers = Changed;
            if (handlers is null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try { handler(); } catch { }
            }
        }

        internal sealed class Scope : IDisposable
        {
            private readonly McpContextState _owner;

            internal Scope(
                McpContextState owner,
                McpContextScopeKind kind,
                bool independent,
                long failureVersionAtStart)
            {
                _owner = owner;
                Kind = kind;
                Independent = independent;
                FailureVersionAtStart = failureVersionAtStart;
            }

            internal McpContextScopeKind Kind { get; }
            internal bool Independent { get; }
            internal long FailureVersionAtStart { get; }
            internal McpContextScopeCompletion Completion { get; private set; }

            // Guardado del que proviene el trabajo pendiente reemplazado (un
            // Save con efecto de archivo).
            internal bool PendingSavedWorkReplacement { get; set; }

            internal bool Disposed { get; set; }

            public void Complete()
            {
                InvalidOperationException? rechazo;
                lock (_owner._gate)
                {
                    // The kind and pending checks throw directly, without blocking the context or
                    // raising Changed; only the not-on-top case blocks.
                    if (Kind == McpContextScopeKind.Save)
                        throw new InvalidOperationException(
                            "Un Save termina con CommitSave o RollbackSaveCompleted, no con Complete.");
                    EnsurePending();
                    rechazo = _owner.RechazarSiNoEsElTope(this, "Complete");
                    if (rechazo is null) Completion = McpContextScopeCompletion.Completed;
                }
                ThrowTrasAvisar(rechazo);
            }

            public void CommitSave(bool replacedExistingWork)
            {
                InvalidOperationException? rechazo;
                lock (_owner._gate)
                {
                    if (Kind != McpContextScopeKind.Save)
                        throw new InvalidOperationException("CommitSave sólo cierra un Save.");
                    EnsurePending();
                    rechazo = _owner.RechazarSiNoEsElTope(this, "CommitSave");
                    if (rechazo is null)
                    {
                        Completion = McpContextScopeCompletion.SaveCommitted;
                        // Only a commit that replaced existing work marks the scope; End carries
                        // the mark to the parent at Dispose.
                        if (replacedExistingWork) PendingSavedWorkReplacement = true;
                    }
                }
                // Los avisos se emiten fuera del lock, pero el rechazo y el
                // bloqueo quedan ya asentados.
                ThrowTrasAvisar(rechazo);
            }

            public void RollbackSaveCompleted()
            {
                InvalidOperationException? rechazo;
                lock (_owner._gate)
                {
                    if (Kind != McpContextScopeKind.Save)
                        throw new InvalidOperationException("RollbackSaveCompleted sólo cierra un Save.");
                    EnsurePending();
                    rechazo = _owner.RechazarSiNoEsElTope(this, "RollbackSaveCompleted");
                    if (rechazo is null)
                    {
                        // El rollback verificado deja en disco el guardado
                        // previo: el trabajo reemplazado vuelve a ser válido.
                        Completion = McpContextScopeCompletion.SaveRolledBack;
                        PendingSavedWorkReplacement = false;
                    }
                }
                ThrowTrasAvisar(rechazo);
            }

            /// <summary>
            /// Notification comes before the throw, so subscribers see the block
            /// RechazarSiNoEsElTope already recorded. On success nothing is raised here; Dispose
            /// does that.
            /// </summary>
            private void ThrowTrasAvisar(InvalidOperationException? rechazo)
            {
                if (rechazo is null) return;
                _owner.RaiseChanged();
                throw rechazo;
            }

            /// <summary>
            /// After a successful terminal call any further one throws, as does any call after
            /// Dispose. A rejected call leaves Completion at Pending.
            /// </summary>
            private void EnsurePending()
            {
                if (Disposed)
                    throw new ObjectDisposedException(nameof(Scope), "La transición MCP ya se cerró.");
                if (Completion != McpContextScopeCompletion.Pending)
                    throw new InvalidOperationException(
                        $"La transición MCP ya terminó ({Completion}); es terminal una sola vez.");
            }

            /// <summary>
            /// All stack changes and state transitions for closing happen in End; calls must mirror
            /// Begin in reverse order.
            /// </summary>
            public void Dispose() => _owner.End(this);
        }
    }
}
