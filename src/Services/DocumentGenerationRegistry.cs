/*
 * Tracks a generation number and an instance id for each native document object, so an
 * EstadoDelDocumento snapshot shows whether a document changed, closed or was replaced since it
 * was last read. States live in a weak table keyed by document wrapper, and wrappers that the
 * sameDocument callback deems equal share one State. Each public method except Read takes the
 * single gate lock and resolves the document through ResolveInApiContext, which first purges
 * wrappers that are no longer valid. Temporary read scopes hand out transaction names, so changes
 * made under those names do not advance the generation.
 */
using System.Runtime.CompilerServices;
using Bribenia.Services.Pertenencia;

namespace Bribenia.Services;

public sealed class DocumentGenerationRegistry
{
    /// <summary>
    /// Per-document record. Generation and Instance together form the snapshot that Read returns,
    /// and Scopes lists the read scopes open against this document.
    /// </summary>
    internal sealed class State
    {
        internal long Generation;
        internal bool Closed;
        internal Guid Instance = Guid.NewGuid();
        internal readonly HashSet<TemporaryReadScope> Scopes = new();
    }

    /// <summary>
    /// Tags a caller's own transactions so RecordChange can ignore them; disposing it unregisters
    /// it from its State.
    /// </summary>
    public sealed class TemporaryReadScope : IDisposable
    {
        private readonly DocumentGenerationRegistry _owner;
        private readonly State _state;
        private bool _disposed;
        /// <summary>
        /// Suffix unique to each scope, so names from different scopes do not collide even when the
        /// purpose is the same.
        /// </summary>
        private readonly string _operation = Guid.NewGuid().ToString("N");
        internal readonly HashSet<string> Names = new(StringComparer.Ordinal);

        internal TemporaryReadScope(DocumentGenerationRegistry owner, State state)
        {
            _owner = owner;
            _state = state;
        }

        public string TransactionName(string purpose)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(purpose);
            lock (_owner._gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                // For example, purpose "Read" yields "Read [" plus 32 hex digits plus "]";
                // RecordChange later matches this exact string ordinally.
                var name = $"{purpose} [{_operation}]";
                Names.Add(name);
                return name;
            }
        }

        public void Dispose()
        {
            lock (_owner._gate)
            {
                // A repeated Dispose does nothing.
                if (_disposed)
                    return;
                _disposed = true;
                _state.Scopes.Remove(this);
                Names.Clear();
            }
        }
    }

    private readonly Func<object, object, bool> _sameDocument;
    private readonly Func<object, bool> _isValidInApiContext;
    private readonly ConditionalWeakTable<object, State> _documents = new();
    private readonly object _gate = new();

    public DocumentGenerationRegistry(Func<object, object, bool>? sameDocument = null,
        Func<object, bool>? isValidInApiContext = null)
    {
        // Without callbacks, object.Equals decides whether two wrappers are the same document, and
        // every wrapper counts as valid.
        _sameDocument = sameDocument ?? object.Equals;
        _isValidInApiContext = isValidInApiContext ?? (_ => true);
    }

    public EstadoDelDocumento Read(object document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Read neither purges nor resolves; an unknown or closed document yields default.
        lock (_gate)
            return _documents.TryGetValue(document, out var state) && !state.Closed
                ? new EstadoDelDocumento(state.Instance, state.Generation)
                : default;
    }

    private State ResolveInApiContext(object document, bool reopen = false)
    {
        try
        {
        if (!_isValidInApiContext(document))
            throw new InvalidOperationException("Incoming native document wrapper is unavailable.");

        // Wrappers that are no longer valid are dropped first; their State is closed only if no
        // remaining wrapper still maps to it.
        var invalidStates = new HashSet<State>();
        foreach (var entry in _documents.ToArray())
        {
            if (!entry.Value.Closed && !_isValidInApiContext(entry.Key))
            {
                _documents.Remove(entry.Key);
                invalidStates.Add(entry.Value);
            }
        }
        foreach (var state in invalidStates)
        {
            var live = false;
            foreach (var entry in _documents)
                if (ReferenceEquals(entry.Value, state)) { live = true; break; }
            if (!live)
            {
                state.Closed = true;
                state.Scopes.Clear();
                Advance(state);
            }
        }

        // An exact wrapper match wins; otherwise an open State of an equivalent wrapper is adopted
        // and rebound to this wrapper.
        _documents.TryGetValue(document, out var exact);
        if (exact is { Closed: false })
            return exact;

        State? equivalent = null;
        foreach (var entry in _documents)
        {
            if (entry.Value.Closed)
                continue;
            if (!_sameDocument(entry.Key, document))
                continue;
            // Two distinct open States that both match the document cannot be merged, so
            // resolution fails.
            if (equivalent is not null && !ReferenceEquals(equivalent, entry.Value))
                throw new InvalidOperationException("Ambiguous native document lifetime.");
            equivalent = entry.Value;
        }
        // A closed document stays closed unless reopen is set by EnsureOpen; with reopen and no
        // equivalent, a fresh State with a new Instance replaces it.
        if (equivalent is null && exact is { Closed: true } && !reopen)
            return exact;
        equivalent ??= new State();
        _documents.Remove(document);
        _documents.Add(document, equivalent);
        return equivalent;
        }
        catch
        {
            // Any failure, including an invalid incoming wrapper, closes and advances every
            // tracked State, so no earlier snapshot still matches.
            foreach (var state in _documents.Select(e => e.Value).Distinct())
            {
                state.Closed = true;
                state.Scopes.Clear();
                Advance(state);
            }
            throw;
        }
    }

    public bool RecordChange(object document, IEnumerable<string>? transactionNames)
    {
        ArgumentNullException.ThrowIfNull(document);
        lock (_gate)
        {
            var state = ResolveInApiContext(document);
            var names = transactionNames?.ToArray();
            // The change is ignored only when every name is non-empty and belongs to an open scope
            // of this document. For example, ["Read [x]"] from a live scope returns false, while
            // null, an empty list or any foreign name advances the generation.
            if (names is { Length: > 0 } &&
                names.All(name => !string.IsNullOrEmpty(name) && state.Scopes.Any(scope => scope.Names.Contains(name))))
                return false;
            Advance(state);
            return true;
        }
    }

    public void MarkClosed(object document)
    {
        ArgumentNullException.ThrowIfNull(document);
        lock (_gate)
        {
            var state = ResolveInApiContext(document);
            state.Closed = true;
            state.Scopes.Clear();
            Advance(state);
        }
    }

    public void EnsureOpen(object document)
    {
        ArgumentNullException.ThrowIfNull(document);
        lock (_gate)
            ResolveInApiContext(document, true);
    }

    public void InvalidateAll()
    {
        // Advances each distinct State once, even when several wrappers share it, and closes none.
        lock (_gate)
            foreach (var state in _documents.Select(entry => entry.Value).Distinct())
                Advance(state);
    }

    private static void Advance(State state)
    {
        // At the limit the Instance changes, so a Generation reset to 0 still differs from every
        // earlier snapshot.
        if (state.Generation == long.MaxValue)
        {
            state.Instance = Guid.NewGuid();
            state.Generation = 0;
            return;
        }
        state.Generation++;
    }

    public TemporaryReadScope BeginTemporaryRead(object document)
    {
        ArgumentNullException.ThrowIfNull(document);
        lock (_gate)
        {
            var state = ResolveInApiContext(document);
            // Without reopen, ResolveInApiContext can return a closed State, so this check is
            // needed here.
            if (state.Closed)
                throw new InvalidOperationException("Document lifetime is closed.");
            var scope = new TemporaryReadScope(this, state);
            state.Scopes.Add(scope);
            return scope;
        }
    }
}
