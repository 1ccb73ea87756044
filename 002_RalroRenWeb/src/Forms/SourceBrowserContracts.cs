/*
 * Keeps short-lived, single-use requests to open a page. Add or AddExternal stores a document
 * under a random hex id, together with the caller's form session scope and an expiry five minutes
 * ahead. Take later removes the entry by that id. It returns the document only if the entry has
 * not expired and a scope rebuilt from the current database status still equals the stored one.
 * Expired entries are purged at the start of each Add.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed record SourceBrowserDocument(string Id, string Caption, string Url, int Width, int Height)
{ public bool External { get; init; } }
public sealed record SourceBrowserRequest(string Id);
public sealed class SourceBrowserStore
{
    /// <summary>
    /// The key is the document id; the value pairs the document with the scope it was created in
    /// and its absolute UTC expiry.
    /// </summary>
    private readonly ConcurrentDictionary<string, (SourceBrowserDocument Document, FormSessionScope Scope, DateTimeOffset Expires)> _items = new();
    internal SourceBrowserDocument AddExternal(string url, FormSessionScope scope)
    {
        var normalized = SourceExternalUrl.Normalize(url);
        // An address that normalizes to nothing is rejected with 422, so no document is created
        // for it.
        if (normalized.Length == 0) throw new ApiException(422, "open_url_empty", "Brak adresu do otwarcia.");
        return Add("Otwórz stronę", normalized, 1000, 800, scope, true);
    }
    internal SourceBrowserDocument Add(string caption, string url, int width, int height, FormSessionScope scope, bool external = false)
    {
        // Purging before the count check means expired entries do not count toward the 128-entry
        // limit below.
        foreach (var stale in _items.Where(static pair => pair.Value.Expires < DateTimeOffset.UtcNow))
            _items.TryRemove(stale.Key, out _);
        if (_items.Count >= 128)
            throw new ApiException(429, "source_browser_limit", "Zamknij poprzednie okna strony.");
        var document = new SourceBrowserDocument(Guid.NewGuid().ToString("N"), caption, url, width, height) { External = external };
        _items[document.Id] = (document, scope, DateTimeOffset.UtcNow.AddMinutes(5));
        return document;
    }
    public SourceBrowserDocument Take(string? id, DatabaseStatus status)
    {
        // TryRemove runs before the expiry check, so an id is consumed on its first Take even when
        // that Take then fails as expired or out of scope.
        if (id is null || !_items.TryRemove(id, out var item) || item.Expires < DateTimeOffset.UtcNow)
            throw new ApiException(409, "source_browser_expired", "Polecenie otwarcia strony wygasło.");
        // The scope is rebuilt with the stored module, form key and record id, so only the
        // database status part can differ and cause a mismatch.
        if (FormSessionScope.From(status, item.Scope.Module, item.Scope.FormKey, item.Scope.RecordId) != item.Scope)
            throw new ApiException(409, "source_browser_scope", "Polecenie pochodzi z innej sesji bazy danych.");
        return item.Document;
    }
}
