/*
 * Holds the script runtime buffers: 1001 indexed string slots and named string values looked up
 * case-insensitively, all under one lock. An instance built with a parent is a view that checks
 * its cancellation token and then forwards each operation to that parent. BorrowForThread hands
 * out such views and counts them, and while any are out Fork also returns a view; otherwise Fork
 * returns an independent copy. CommitFrom copies a staged instance wholesale into the root.
 * ReserveResult instead diffs a before/after pair into one pending ResultPublication, which
 * Publish applies and Dispose drops. Names that a pending publication will add already count
 * toward the 10000-name limit.
 */
namespace RalroRen.Web.Forms;

public sealed class SourceRuntimeBuffers
{
    /// <summary>
    /// The cap covers names stored now plus names a pending publication will add.
    /// </summary>
    private const int NamedLimit = 10000;
    /// <summary>
    /// Non-null marks a view whose own slots and names are never used for reads or writes.
    /// </summary>
    private readonly SourceRuntimeBuffers? _shared;
    private readonly CancellationToken _sharedCancellation;
    private readonly object _gate = new();
    /// <summary>
    /// Slots 0 through 1000 inclusive, each starting as "".
    /// </summary>
    private readonly string[] _values = Enumerable.Repeat("", 1001).ToArray();
    private readonly Dictionary<string, string> _named =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Number of undisposed ThreadShares; Fork checks it.
    /// </summary>
    private int _threadShares;
    /// <summary>
    /// The single pending reservation, or null.
    /// </summary>
    private ResultPublication? _publication;

    public SourceRuntimeBuffers()
    {
    }

    private SourceRuntimeBuffers(SourceRuntimeBuffers shared, CancellationToken cancellation)
    {
        _shared = shared;
        _sharedCancellation = cancellation;
    }

    /// <summary>
    /// Every forwarding path reads this, so a view whose token is cancelled throws
    /// OperationCanceledException instead of touching the parent; a root's default token never
    /// cancels.
    /// </summary>
    private SourceRuntimeBuffers? Shared
    {
        get
        {
            _sharedCancellation.ThrowIfCancellationRequested();
            return _shared;
        }
    }

    public string Get(int index)
    {
        var shared = Shared;
        if (shared is not null)
        {
            return shared.Get(index);
        }
        lock (_gate)
        {
            // Reading an out-of-range index gives "" rather than throwing.
            return index is >= 0 and <= 1000 ? _values[index] : "";
        }
    }

    public void Set(int index, string value)
    {
        var shared = Shared;
        if (shared is not null)
        {
            shared.Set(index, value);
            return;
        }
        // The length check runs before the index check, so an over-long value throws even for an
        // out-of-range index, while other out-of-range writes are silently ignored.
        if (value.Length > 65536)
        {
            throw new ArgumentException("Bufor przekracza limit.");
        }
        lock (_gate)
        {
            if (index is >= 0 and <= 1000)
            {
                _values[index] = value;
            }
        }
    }

    public void Clear()
    {
        var shared = Shared;
        if (shared is not null)
        {
            shared.Clear();
            return;
        }
        lock (_gate)
        {
            Array.Fill(_values, "");
        }
    }

    public string GetNamed(string name)
    {
        var shared = Shared;
        if (shared is not null)
        {
            return shared.GetNamed(name);
        }
        lock (_gate)
        {
            return _named.GetValueOrDefault(name, "");
        }
    }

    public void SetNamed(string name, string value)
    {
        var shared = Shared;
        if (shared is not null)
        {
            shared.SetNamed(name, value);
            return;
        }
        if (name.Length > 256 || value.Length > 65536)
        {
            throw new ArgumentException("Bufor skojarzony przekracza limit.");
        }
        lock (_gate)
        {
            // Only a new name can hit the cap. If the pending publication will add it, it is
            // already counted, so it moves from reserved to present. Example: 9998 names plus 2
            // reserved reaches 10000, so any other new name throws.
            if (!_named.ContainsKey(name))
            {
                if (_publication is not null && _publication.Named.ContainsKey(name))
                {
                    _publication.MissingNames--;
                }
                else if (_named.Count + (_publication?.MissingNames ?? 0) >= NamedLimit)
                {
                    throw CapacityExceeded();
                }
            }
            _named[name] = value;
        }
    }

    /// <summary>
    /// On a view this does nothing and skips the cancellation check. After clearing, every name the
    /// pending publication will write counts as missing again.
    /// </summary>
    public void Reset()
    {
        if (_shared is not null)
        {
            return;
        }
        lock (_gate)
        {
            Array.Fill(_values, "");
            _named.Clear();
            if (_publication is not null)
            {
                _publication.MissingNames = _publication.Named.Count;
            }
        }
    }

    /// <summary>
    /// The view stops working once ct is cancelled; the caller must dispose the share to lower the
    /// count.
    /// </summary>
    internal ThreadShare BorrowForThread(CancellationToken ct)
    {
        var shared = Shared;
        if (shared is not null)
        {
            return shared.BorrowForThread(ct);
        }
        ct.ThrowIfCancellationRequested();
        lock (_gate)
        {
            _threadShares++;
            return new ThreadShare(this, new SourceRuntimeBuffers(this, ct));
        }
    }

    /// <summary>
    /// While thread shares are out, the fork writes straight into the root with no cancellation, so
    /// the threads see its changes; otherwise it gets a private copy. A view forks into a sibling
    /// view with the same parent and token.
    /// </summary>
    internal SourceRuntimeBuffers Fork()
    {
        var shared = Shared;
        if (shared is not null)
        {
            return new SourceRuntimeBuffers(shared, _sharedCancellation);
        }
        lock (_gate)
        {
            return _threadShares > 0
                ? new SourceRuntimeBuffers(this, CancellationToken.None)
                : Snapshot();
        }
    }

    internal SourceRuntimeBuffers SnapshotForResult() => (Shared ?? this).Snapshot();

    /// <summary>
    /// The copy is a fresh root with no publication and no thread shares.
    /// </summary>
    private SourceRuntimeBuffers Snapshot()
    {
        lock (_gate)
        {
            var snapshot = new SourceRuntimeBuffers();
            Array.Copy(_values, snapshot._values, _values.Length);
            foreach (var pair in _named)
            {
                snapshot._named.Add(pair.Key, pair.Value);
            }
            return snapshot;
        }
    }

    internal void CommitFrom(SourceRuntimeBuffers staged)
    {
        var target = Shared ?? this;
        // A staged instance that is the target or one of its views already wrote there, so there
        // is nothing to copy.
        if (ReferenceEquals(staged, target) || ReferenceEquals(staged._shared, target))
        {
            return;
        }
        if (_shared is not null)
        {
            target.CommitFrom(staged);
            return;
        }
        // The staged copy is taken before this instance's lock is entered, so both locks are never
        // held together.
        var snapshot = staged.SnapshotForResult();
        lock (_gate)
        {
            if (_publication is not null)
            {
                // Missing names are recomputed against the incoming set. Example: 9999 incoming
                // names plus 2 reserved names absent from them gives 10001, which throws before
                // anything is copied.
                var missing = _publication.Named.Keys.Count(key => !snapshot._named.ContainsKey(key));
                if (snapshot._named.Count + missing > NamedLimit)
                {
                    throw CapacityExceeded();
                }
                _publication.MissingNames = missing;
            }
            // Replaces all slots and names; names absent from the staged copy are dropped.
            Array.Copy(snapshot._values, _values, _values.Length);
            _named.Clear();
            foreach (var pair in snapshot._named)
            {
                _named.Add(pair.Key, pair.Value);
            }
        }
    }

    internal void ApplyResult(SourceRuntimeBuffers before, SourceRuntimeBuffers after)
    {
        // `using` releases the reservation if Publish throws.
        using var publication = ReserveResult(before, after);
        publication.Publish();
    }

    internal ResultPublication ReserveResult(SourceRuntimeBuffers before,
        SourceRuntimeBuffers after)
    {
        var shared = Shared;
        if (shared is not null)
        {
            return shared.ReserveResult(before, after);
        }
        // A view passed as after is resolved to its root and copied; before's own slots and names
        // are read directly.
        after = (after._shared ?? after).Snapshot();
        // Only names whose value differs from before are kept, with a missing name read as "".
        // Example: before {a:1, b:2} and after {a:1, b:3, c:""} give only b:3. Names removed in
        // after are not published.
        var named = after._named.Where(pair =>
                before._named.GetValueOrDefault(pair.Key, "") != pair.Value)
            .ToDictionary(pair => pair.Key, pair => pair.Value,
                StringComparer.OrdinalIgnoreCase);
        var indexed = new List<(int Index, string Value)>();
        for (var i = 0; i < _values.Length; i++)
        {
            if (before._values[i] != after._values[i])
            {
                indexed.Add((i, after._values[i]));
            }
        }
        lock (_gate)
        {
            // Only one reservation may be pending per root.
            if (_publication is not null)
            {
                throw new InvalidOperationException("Wynik źródłowy już oczekuje na zatwierdzenie.");
            }
            // Changed names not yet stored must still fit under the cap.
            var missing = named.Keys.Count(key => !_named.ContainsKey(key));
            if (_named.Count + missing > NamedLimit)
            {
                throw CapacityExceeded();
            }
            return _publication = new ResultPublication(this, named, indexed, missing);
        }
    }

    private static ArgumentException CapacityExceeded() =>
        new("Przekroczono liczbę buforów skojarzonych.");

    internal sealed class ThreadShare : IDisposable
    {
        private SourceRuntimeBuffers? _owner;

        public ThreadShare(SourceRuntimeBuffers owner, SourceRuntimeBuffers view)
        {
            _owner = owner;
            View = view;
        }

        internal SourceRuntimeBuffers View { get; }

        public void Dispose()
        {
            // The exchange makes Dispose decrement at most once, even when called twice or
            // concurrently.
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is not null)
            {
                lock (owner._gate)
                {
                    owner._threadShares--;
                }
            }
        }
    }

    internal sealed class ResultPublication : IDisposable
    {
        private readonly SourceRuntimeBuffers _owner;
        private readonly IReadOnlyDictionary<string, string> _named;
        private readonly IReadOnlyList<(int Index, string Value)> _indexed;
        /// <summary>
        /// The count of reserved names not yet in the owner; the owner's SetNamed, Reset and
        /// CommitFrom adjust it.
        /// </summary>
        internal int MissingNames;

        public ResultPublication(SourceRuntimeBuffers owner,
            IReadOnlyDictionary<string, string> named,
            IReadOnlyList<(int Index, string Value)> indexed, int missing)
        {
            _owner = owner;
            _named = named;
            _indexed = indexed;
            MissingNames = missing;
        }

        internal IReadOnlyDictionary<string, string> Named => _named;

        internal void Publish()
        {
            lock (_owner._gate)
            {
                // Fails if the reservation was released or replaced, for example after Dispose.
                if (!ReferenceEquals(_owner._publication, this))
                {
                    throw new InvalidOperationException("Wynik źródłowy nie jest już zarezerwowany.");
                }
                foreach (var change in _indexed)
                {
                    _owner._values[change.Index] = change.Value;
                }
                foreach (var pair in _named)
                {
                    _owner._named[pair.Key] = pair.Value;
                }
                _owner._publication = null;
            }
        }

        /// <summary>
        /// After a successful Publish this finds no reservation and does nothing.
        /// </summary>
        public void Dispose()
        {
            lock (_owner._gate)
            {
                if (ReferenceEquals(_owner._publication, this))
                {
                    _owner._publication = null;
                }
            }
        }
    }
}
