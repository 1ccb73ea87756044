/*
 * Holds private list-page presentations in memory under random 48-character hex tokens, in two
 * pools: ordinary pages created by Publish and pinned copies made by Retain for pages that a
 * client still references. Every member works under one lock. Retain, Publish, Read and FirstKey
 * first purge entries idle for more than 30 minutes and then evict least-recently-used entries to
 * stay within count and character limits. Read and FirstKey accept a token only for the same owner
 * object and an equivalent source, and refresh its Used time. SourceListCellReferences checks
 * client-supplied record-id-to-token maps before they reach Retain.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Navigation;

internal sealed class SourceListCellPages
{
    private readonly object _syncGate = new();
    private readonly Dictionary<string, Page> _pages = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Page> _pinned = new(StringComparer.Ordinal);
    /// <summary>
    /// Total snapshot characters across both pools; Remove lowers only this total, while
    /// RemovePinned lowers it and _pinnedCharacters.
    /// </summary>
    private long _characters;
    /// <summary>
    /// The pinned share of _characters, capped at 12,000,000 by Retain.
    /// </summary>
    private long _pinnedCharacters;

    internal int Count { get { lock (_syncGate) return _pages.Count + _pinned.Count; } }
    internal long Characters { get { lock (_syncGate) return _characters; } }

    /// <summary>
    /// The references map record ids to tokens. Grouping by token handles each page once, together
    /// with every id that points at it.
    /// </summary>
    internal void Retain(object owner, object source, IReadOnlyDictionary<string, string>? references,
        DateTimeOffset now)
    {
        lock (_syncGate)
        {
            Purge(now);
            var preserved = new List<KeyValuePair<string, Page>>();
            foreach (var group in (references ?? new Dictionary<string, string>()).GroupBy(p => p.Value))
            {
                // Tokens that are unknown or that belong to another owner or source are skipped
                // silently.
                if (!TryPage(group.Key, owner, source, out var old)) continue;
                var snapshot = old.Snapshot?.Keep(group.Select(p => p.Key));
                // A page whose existing snapshot gives a null result from Keep is dropped. A page
                // that never had a snapshot is carried forward with its failure text.
                if (snapshot is not null || old.Snapshot is null)
                    preserved.Add(new(group.Key, new(owner, source, snapshot, old.Failure, now)));
            }
            // The owner's earlier pinned set is discarded only after the new set is built, because
            // TryPage could still resolve tokens from it.
            foreach (var p in _pinned.Where(p => ReferenceEquals(p.Value.Owner, owner)).ToArray())
                RemovePinned(p.Key);
            foreach (var item in preserved)
            {
                long size = item.Value.Snapshot?.Characters ?? 0;
                // A single page above the whole pinned cap is never pinned.
                if (size > 12_000_000) continue;
                while (_pinned.Count >= 1024 || _pinnedCharacters + size > 12_000_000)
                    RemovePinned(_pinned.MinBy(p => p.Value.Used).Key);
                // Ordinary pages make room for the pinned copy under the 16,000,000 overall cap.
                // Pinned pages are not evicted by this loop.
                while (_pages.Count > 0 && _characters + size > 16_000_000)
                    Remove(_pages.MinBy(p => p.Value.Used).Key);
                _pinned.Add(item.Key, item.Value);
                _characters += size;
                _pinnedCharacters += size;
            }
        }
    }

    // The record key column always comes first, followed by the other source columns.
    internal static IReadOnlyList<string> Columns(NavigationItem presented, RowPreview data)
    {
        // A presented field layout selects its natively present columns; without one the
        // data columns are used as they stand.
        IEnumerable<string> serverColumns = presented.Fields.Count > 0
            ? presented.Fields.Where(f => f.NativePresent).Select(f => f.DataColumn ?? f.PhysicalColumn ?? f.Name)
            : data.Columns;
        // Example: RecordIdColumn "ID" with data columns ["name", "Id"] yields ["ID", "name"],
        // because the duplicate is matched without regard to case.
        string ownerColumn = data.RecordIdColumn ?? "id";
        return new[] { ownerColumn }
            .Concat(serverColumns.Where(name => !name.Equals(ownerColumn, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
    }

    // Inserts a full presentation under a random, independent token.  When the owner already holds
    // too many pages, its least recently used page is dropped; otherwise the least recently used
    // page overall makes room.
    internal string Publish(object owner, object source, SourceListCellSnapshot? snapshot, string? failure, DateTimeOffset now)
    {
        lock (_syncGate)
        {
            Purge(now);
            long size = snapshot?.Characters ?? 0;
            // No eviction could make room for a snapshot larger than the whole cap, so it is
            // rejected outright with 422.
            if (size > 16_000_000)
                throw new ApiException(422, "list_tree_snapshot_limit", "Prywatna prezentacja przekracza limit bufora list.");
            // The loop ends once _pages is empty, even if pinned pages still hold the character
            // total above the cap.
            while (_pages.Count >= 64
                || _pages.Values.Count(p => ReferenceEquals(p.Owner, owner)) >= 16
                || _pages.Count > 0 && _characters + size > 16_000_000)
            {
                // Example: an owner holding 16 pages loses its own oldest page, even if other
                // owners have older ones. The filtered set cannot be empty, because ownLimit
                // implies the owner has pages and the other conditions imply _pages is non-empty.
                bool ownLimit = _pages.Values.Count(p => ReferenceEquals(p.Owner, owner)) >= 16;
                Remove(_pages.Where(p => !ownLimit || ReferenceEquals(p.Value.Owner, owner))
                    .MinBy(p => p.Value.Used).Key);
            }
            // 24 random bytes become 48 uppercase hex characters, which matches the format checked
            // by Read and ValidToken.
            string token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
            _pages.Add(token, new(owner, source, snapshot, failure, now));
            _characters += size;
            return token;
        }
    }

    internal object Read(object owner, object source, string token, string id, object ordinal,
        DateTimeOffset now, IReadOnlyList<string>? expectedColumns = null, IReadOnlySet<string>? allowedColumns = null)
    {
        lock (_syncGate)
        {
            Purge(now);
            // Malformed and expired deliberately share one error so a browser cannot use
            // one to enumerate a foreign cache.
            if (token.Length != 48 || token.Any(c => !char.IsAsciiHexDigit(c))
                || !TryPage(token, owner, source, out var page))
                throw Expired();
            // The page was published with only a failure, so its stored message is reported
            // instead of cell data.
            if (page.Snapshot is null)
                throw new ApiException(422, "list_tree_cell_unavailable", page.Failure ?? "Brak gotowej prezentacji tej strony listy.");
            page.Snapshot.RequireColumns(expectedColumns, allowedColumns);
            object result = page.Snapshot.Read(id, ordinal);
            // Used is refreshed only after a successful read, so rejected requests do not extend a
            // page's life.
            page.Used = now;
            return result;
        }
    }

    internal string FirstKey(object owner, object source, string token,
        DateTimeOffset now, IReadOnlyList<string> expectedColumns, IReadOnlySet<string> allowedColumns)
    {
        lock (_syncGate)
        {
            Purge(now);
            // Unlike Read, this looks only in the ordinary pool and does not pre-check the token
            // format.
            if (!_pages.TryGetValue(token, out var page) || !ReferenceEquals(page.Owner, owner)
                || !SameSource(page.Source, source))
                throw Expired();
            var snapshot = page.Snapshot;
            // A first key exists only for a snapshot that starts the list.
            if (snapshot is null || !snapshot.StartsList)
                throw new ApiException(409, "list_tree_first_page",
                    "Wczytaj początek listy przed wykonaniem tej opcji.");
            snapshot.RequireColumns(expectedColumns, allowedColumns);
            page.Used = now;
            return snapshot.FirstKey;
        }
    }

    internal void RemoveOwner(object owner)
    {
        lock (_syncGate)
        {
            // ToArray materialises the matches so that entries can be removed while iterating.
            foreach (var p in _pages.Where(p => ReferenceEquals(p.Value.Owner, owner)).ToArray())
                Remove(p.Key);
            foreach (var p in _pinned.Where(p => ReferenceEquals(p.Value.Owner, owner)).ToArray())
                RemovePinned(p.Key);
        }
    }

    internal void Clear()
    {
        lock (_syncGate)
        {
            _pages.Clear();
            _pinned.Clear();
            _characters = 0;
            _pinnedCharacters = 0;
        }
    }

    private void Purge(DateTimeOffset now)
    {
        // An entry idle exactly 30 minutes survives; only a longer idle time removes it.
        foreach (var page in _pages.Where(p => now - p.Value.Used > TimeSpan.FromMinutes(30)).ToArray())
            Remove(page.Key);
        foreach (var page in _pinned.Where(p => now - p.Value.Used > TimeSpan.FromMinutes(30)).ToArray())
            RemovePinned(page.Key);
    }

    private void Remove(string token)
    {
        // A missing token is a no-op, so callers may remove keys that were already evicted.
        if (_pages.Remove(token, out var page)) _characters -= page.Snapshot?.Characters ?? 0;
    }

    private void RemovePinned(string token)
    {
        if (_pinned.Remove(token, out var page))
        {
            long size = page.Snapshot?.Characters ?? 0;
            _characters -= size;
            _pinnedCharacters -= size;
        }
    }

    private bool TryPage(string token, object owner, object source, out Page page)
    {
        // The ordinary pool is consulted first, so a token present in both pools resolves to its
        // ordinary page.
        if ((_pages.TryGetValue(token, out page) || _pinned.TryGetValue(token, out page))
            && ReferenceEquals(page.Owner, owner) && SameSource(page.Source, source))
            return true;
        page = null!;
        return false;
    }

    private static bool SameSource(object captured, object current) =>
        ReferenceEquals(captured, current)
        || captured is NavigationItem old && current is NavigationItem now
            && NavigationCatalog.SameSource(old, now)
        || captured is SourceChildCellDefinition oldChild && current is SourceChildCellDefinition nowChild
            && ReferenceEquals(oldChild, nowChild);

    private static ApiException Expired() =>
        new(409, "list_tree_page_expired", "Prezentacja należy do innej lub zamkniętej strony listy. Odśwież listę.");

    private sealed class Page
    {
        internal object Owner { get; }
        internal object Source { get; }
        internal SourceListCellSnapshot? Snapshot { get; }
        internal string? Failure { get; }
        /// <summary>
        /// Used is the only mutable member; eviction order and idle expiry both read it.
        /// </summary>
        internal DateTimeOffset Used;
        public Page(object owner, object source, SourceListCellSnapshot? snapshot, string? failure,
            DateTimeOffset used)
        { Owner = owner; Source = source; Snapshot = snapshot; Failure = failure; Used = used; }
    }
}

// Client reference semantics live beside the private snapshot store.
internal static class SourceListCellReferences
{
    /// <summary>
    /// A null token fails. Both upper- and lower-case hex digits are accepted.
    /// </summary>
    internal static bool ValidToken(string? token) =>
        token?.Length == 48 && token.All(char.IsAsciiHexDigit);

    internal static void ValidateFirstPage(string? token)
    {
        // Omitting the reference is allowed; only a present but malformed one is rejected.
        if (token is not null && !ValidToken(token))
            throw new ApiException(400, "list_tree_page_request",
                "Odwołanie do początku tabeli musi pochodzić z odczytu tej tabeli.");
    }

    // Draft sessions may use negative keys; ordinary sessions must keep positive canonical
    // record ids. The result is an owned read-only copy of the supplied references.
    internal static IReadOnlyDictionary<string, string>? Retention(
        IReadOnlyDictionary<string, string>? supplied, bool draft = false)
    {
        if (supplied is null) return null;
        // When ValidKey fails, or always in draft mode, an id must be a canonical nonzero integer
        // that round-trips exactly. Example: "007" and "+5" fail the round trip; "-5" passes only
        // for drafts.
        if (supplied.Count > 200 || supplied.Keys.Any(id =>
            (draft || !SourceListRow.ValidKey(id))
            && (!long.TryParse(id, draft ? NumberStyles.AllowLeadingSign : NumberStyles.None,
                CultureInfo.InvariantCulture, out long key) || key == 0
                || !draft && key < 0
                || key.ToString(CultureInfo.InvariantCulture) != id)))
            throw Invalid();
        // Every supplied key serves as the selection, so Copy adds only the token-format check
        // here.
        return Copy(supplied.Keys.ToArray(), supplied);
    }

    internal static IReadOnlyDictionary<string, string>? Copy(IReadOnlyList<string> selected,
        IReadOnlyDictionary<string, string>? supplied)
    {
        // An empty map collapses to null, the same as no map.
        if (supplied is null || supplied.Count == 0) return null;
        if (supplied.Count > 200 || supplied.Count > selected.Count)
            throw Invalid();
        HashSet<string> keys = selected.ToHashSet(StringComparer.Ordinal);
        var pages = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in supplied)
        {
            if (!keys.Contains(pair.Key) || !ValidToken(pair.Value))
                throw Invalid();
            pages.Add(pair.Key, pair.Value);
        }
        // The entries are copied into a new dictionary, so later changes to the caller's map are
        // not seen through the result.
        return new ReadOnlyDictionary<string, string>(pages);
    }

    internal static bool Same(IReadOnlyDictionary<string, string>? a,
        IReadOnlyDictionary<string, string>? b) =>
        (a?.Count ?? 0) == (b?.Count ?? 0) && (a is null || a.All(pair =>
            b is not null && b.TryGetValue(pair.Key, out string? other) && other == pair.Value));

    private static ApiException Invalid() =>
        new(400, "list_tree_page_request",
            "Odwołania do stron muszą dotyczyć wyłącznie zaznaczonych rekordów i pochodzić z odczytu tej listy.");
}
