/*
 * Keeps an in-memory table of MCP sessions keyed by random hex ids, each tied to a scope and
 * credential, with every table and session change made under one shared lock. Open prunes idle
 * sessions and issues an id. Find checks a caller's id, scope and credential, and refreshes the
 * idle clock. Begin registers a request id for a session and returns a Request; disposing that
 * Request removes it from the session's active set. Cancel, Close and Clear cancel requests only
 * after the shared lock has been released.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RalroRen.Web.Database;

namespace RalroRen.Web.Rag;

/// <summary>Process-local MCP Streamable HTTP sessions. Sessions are scope- and
/// credential-bound; an expired or closed session is reported with 404. No persistence:
/// a restart drops all sessions.</summary>
internal sealed class McpSessions
{
    /// <summary>
    /// Guards the dictionary and every Session's mutable fields; each Request has its own separate
    /// lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, Session> _sessions = new(StringComparer.Ordinal);
    private readonly TimeProvider _clock;

    public McpSessions(TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
    }

    internal string Open(RagScope scope, string credential)
    {
        lock (_gate)
        {
            var now = _clock.GetUtcNow();
            // A session is pruned only when it has no active requests and has been idle over 30
            // minutes; the keys are copied with ToArray because the dictionary cannot change while
            // it is being enumerated.
            foreach (string expired in _sessions.Where(pair => pair.Value.Active.Count == 0
                                                              && now - pair.Value.LastUsed > TimeSpan.FromMinutes(30)).Select(pair => pair.Key).ToArray())
            {
                _sessions.Remove(expired);
            }
            // The limit of 64 is checked after pruning, so expired sessions do not count against
            // it.
            if (_sessions.Count >= 64) throw new ApiException(429, "mcp_sessions", "Za dużo sesji MCP. Zamknij nieużywane sesje.");
            // 32 random bytes become 64 lowercase hex characters.
            string id = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            _sessions.Add(id, new Session(scope, credential, now));
            return id;
        }
    }

    internal Session? Find(string id, RagScope scope, string credential)
    {
        lock (_gate)
        {
            // A wrong scope or credential returns null exactly like an unknown id.
            if (!_sessions.TryGetValue(id, out var session) || session.Scope != scope || session.Credential != credential) return null;
            // Uses the same expiry rule as Open, so a session with requests in flight never
            // expires here.
            if (session.Active.Count == 0 && _clock.GetUtcNow() - session.LastUsed > TimeSpan.FromMinutes(30))
            {
                _sessions.Remove(id);
                return null;
            }
            session.LastUsed = _clock.GetUtcNow();
            return session;
        }
    }

    internal Request Begin(Session session, JsonElement id, CancellationToken ct)
    {
        string key = Key(id) ?? throw new ApiException(400, "mcp_request_id", "Nieprawidłowy identyfikator MCP.");
        lock (_gate)
        {
            // Rejects a session that was closed, cleared or pruned after Find returned it.
            if (!_sessions.ContainsValue(session)) throw new ApiException(404, "mcp_session", "Sesja MCP wygasła.");
            // UsedIds is never trimmed, so an id cannot be reused even after its request finishes;
            // the 4096 cap bounds that set.
            if (session.UsedIds.Count >= 4096) throw new ApiException(429, "mcp_request_limit", "Otwórz nową sesję MCP po 4096 żądaniach.");
            if (!session.UsedIds.Add(key)) throw new ApiException(400, "mcp_duplicate_id", "Identyfikator żądania był już użyty w tej sesji MCP.");
            // The callback runs from Dispose and takes the shared lock again before touching the
            // session.
            var request = new Request(ct, () =>
            {
                lock (_gate)
                {
                    session.Active.Remove(key);
                    session.LastUsed = _clock.GetUtcNow();
                }
            });
            session.Active.Add(key, request);
            return request;
        }
    }

    internal void Cancel(Session session, JsonElement id)
    {
        string? key = Key(id);
        Request? request = null;
        // Looks up under the lock but cancels outside it; an invalid, unknown or finished id does
        // nothing.
        if (key != null) lock (_gate) session.Active.TryGetValue(key, out request);
        request?.Cancel();
    }

    internal void Close(string id, Session session)
    {
        Request[] active;
        lock (_gate)
        {
            // Reference equality means only the exact session object stored under this id can
            // close it.
            if (!_sessions.TryGetValue(id, out var stored) || !ReferenceEquals(stored, session)) return;
            _sessions.Remove(id);
            active = session.Active.Values.ToArray();
        }
        foreach (var request in active) request.Cancel();
    }

    internal void Clear()
    {
        Request[] active;
        lock (_gate)
        {
            active = _sessions.Values.SelectMany(s => s.Active.Values).ToArray();
            _sessions.Clear();
        }
        foreach (var request in active) request.Cancel();
    }

    /// <summary>
    /// Strings of at most 128 characters become "s:"+text and integers become "n:"+digits, so
    /// string "7" ("s:7") and number 7 ("n:7") stay distinct; fractions, null and other kinds yield
    /// null.
    /// </summary>
    private static string? Key(JsonElement id) => id.ValueKind switch
    {
        JsonValueKind.String when id.GetString() is { } s && s.Length <= 128 => "s:" + s,
        JsonValueKind.Number when id.TryGetInt64(out long n) => "n:" + n.ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => null
    };

    internal sealed class Session
    {
        internal readonly RagScope Scope;
        internal readonly string Credential;
        internal DateTimeOffset LastUsed;
        internal readonly HashSet<string> UsedIds = new(StringComparer.Ordinal);
        internal readonly Dictionary<string, Request> Active = new(StringComparer.Ordinal);

        public Session(RagScope scope, string credential, DateTimeOffset now)
        {
            Scope = scope;
            Credential = credential;
            LastUsed = now;
        }
    }

    internal sealed class Request : IDisposable
    {
        private readonly CancellationTokenSource _cancel;
        private readonly Action _remove;
        private readonly object _gate = new();
        private bool _disposed;
        internal bool Cancelled { get; private set; }
        internal CancellationToken Token => _cancel.Token;

        internal Request(CancellationToken ct, Action remove)
        {
            // The token fires when either the caller's token or Cancel triggers.
            _cancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _remove = remove;
        }

        internal void Cancel()
        {
            lock (_gate)
            {
                // Once disposed, Cancel does nothing, so the disposed source is never touched.
                if (_disposed) return;
                Cancelled = true;
                _cancel.Cancel();
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
                _cancel.Dispose();
            }
            // Called outside this lock, and the _disposed flag ensures it runs at most once.
            _remove();
        }
    }
}
