/*
 * Hands out and tracks single-use tokens that guard resource-planner writes. A caller gets a token
 * from Issue, claims it with a payload through Begin, runs the write, then calls Complete with the
 * result or Failed on error. FormIntent later reads a completed result whose status is "form".
 * Every entry lives in one dictionary, and every method takes the same lock, so these state
 * changes never interleave. An entry moves from "issued" to "executing", then to "complete", back
 * to "issued", or to "uncertain".
 */
using RalroRen.Web.Database;

namespace RalroRen.Web.Navigation;

internal sealed class SourceResourcePlannerOperations(
    Func<DateTimeOffset>? clock = null)
{
    /// <summary>
    /// Keys are token strings compared ordinally. Entries are mutable class instances, so changes
    /// made through TryGetValue persist without writing back.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly object _sync = new();
    private DateTimeOffset Now => clock?.Invoke() ?? DateTimeOffset.UtcNow;

    internal string Issue(string scope, string origin)
    {
        lock (_sync)
        {
            // Every entry from another scope is dropped, so only the latest scope's tokens
            // survive. Expired entries go too, except "executing" and "uncertain" ones, which this
            // pruning never removes.
            foreach (var stale in _entries
                .Where(pair => pair.Value.Scope != scope || (pair.Value.State is not "executing" and not "uncertain" && pair.Value.Expires < Now))
                .Select(pair => pair.Key)
                .ToArray())
                _entries.Remove(stale);

            // At 512 live entries, the one with the earliest expiry among "issued" or "complete"
            // entries is evicted. If every entry is executing or uncertain, FirstOrDefault yields
            // a default pair with a null key, and the request fails with 429.
            if (_entries.Count >= 512)
            {
                var oldest = _entries
                    .Where(pair => pair.Value.State is "issued" or "complete")
                    .OrderBy(pair => pair.Value.Expires)
                    .FirstOrDefault();
                if (oldest.Key is null)
                    throw new ApiException(429, "resource_planner_operations",
                        "Zbyt wiele nierozstrzygniętych operacji planera. Odśwież dane.");
                _entries.Remove(oldest.Key);
            }
            var token = Guid.NewGuid().ToString("N");
            _entries.Add(token, new Entry(scope, origin, Now.AddMinutes(15)));
            return token;
        }
    }
    internal SourceResourcePlannerWriteResult? Begin(string token, string scope, string origin, string payload)
    {
        lock (_sync)
        {
            // Token, scope and origin must all match. An idle entry past its expiry is rejected,
            // while executing or uncertain entries pass this check and are handled below.
            if (!_entries.TryGetValue(token, out var entry) || entry.Scope != scope || entry.Origin != origin ||
                (entry.State is not "executing" and not "uncertain" && entry.Expires < Now))
                throw new ApiException(409, "resource_planner_token", "Operacja planera wygasła. Odśwież dane przed kolejną zmianą.");
            // The first Begin binds the payload. Retrying with the same payload is allowed, but a
            // different payload on the same token is refused.
            if (entry.Payload is not null && entry.Payload != payload)
                throw new ApiException(409, "resource_planner_token_payload", "Ten token został już przypisany do innej zmiany planera.");
            if (entry.State is "executing" or "uncertain")
                throw new ApiException(409, "resource_planner_operation_uncertain",
                    "Nie potwierdzono poprzedniego zapisu. Odśwież dane i sprawdź jego wynik przed ponowieniem.");
            // A second token carrying the same scope, origin and payload is also blocked while any
            // write of that payload is unconfirmed.
            if (_entries.Values.Any(other => other.Scope == scope && other.Origin == origin && other.Payload == payload && other.State == "uncertain"))
                throw new ApiException(409, "resource_planner_operation_uncertain",
                    "Nie potwierdzono poprzedniego zapisu. Odśwież dane i sprawdź jego wynik przed ponowieniem.");
            // A completed token replays its stored result marked Replayed instead of writing
            // again. A null return tells the caller to run the write.
            if (entry.Result is { } completed)
                return completed with { Replayed = true };
            entry.Payload = payload;
            entry.State = "executing";
            return null;
        }
    }
    internal void Complete(string token, SourceResourcePlannerWriteResult result)
    {
        lock (_sync)
        {
            if (_entries.TryGetValue(token, out var entry))
            {
                // Messages are copied into a read-only array, so later changes to the caller's
                // collection do not alter the stored replay. Expiry restarts 15 minutes from
                // completion.
                entry.Result = result with { Messages = Array.AsReadOnly(result.Messages.ToArray()) };
                entry.State = "complete";
                entry.Expires = Now.AddMinutes(15);
            }
        }
    }
    internal SourceResourcePlannerFormIntent FormIntent(string token, string scope, string origin)
    {
        lock (_sync)
        {
            // Succeeds only for an unexpired, completed entry of the same scope and origin whose
            // result has status "form" and a non-null Form.
            if (!_entries.TryGetValue(token, out var entry) || entry.Scope != scope ||
                entry.Origin != origin || entry.Expires < Now || entry.State != "complete" ||
                entry.Result is not { Status: "form", Form: not null } result)
                throw new ApiException(409, "resource_planner_form_permit",
                    "Otwarcie formularza wymaga aktualnego, zatwierdzonego wyboru w planerze.");
            return result.Form;
        }
    }

    internal void Failed(string token, bool uncertain)
    {
        lock (_sync)
        {
            // Only an executing entry changes. A known failure reopens it as "issued" for a retry
            // with the same payload, while an unknown outcome leaves it "uncertain" and blocks
            // Begin.
            if (_entries.TryGetValue(token, out var entry) && entry.State == "executing")
                entry.State = uncertain ? "uncertain" : "issued";
        }
    }
    private sealed class Entry(string scope, string origin, DateTimeOffset expires)
    {
        internal string Scope = scope, Origin = origin;
        internal string State = "issued";
        internal DateTimeOffset Expires = expires;
        internal string? Payload;
        internal SourceResourcePlannerWriteResult? Result;
    }
}
