/*
 * Keeps parsed import files in memory for 30 minutes, keyed by a random id and tagged with the
 * caller's scope. Add parses the bytes and stores the result. Get and Remove return or drop an
 * upload only when the scope matches and it has not expired.
 */
namespace RalroRen.Web.Creator;

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;

public record CreatorMenu(CreatorDefinition[] Modules, IReadOnlyList<LegacyCreatorList> LegacyLists, string? Version = null);

public sealed class CreatorUploads
{
    /// <summary>
    /// Maps upload id to the scope that created it and the parsed upload.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (string Scope, CreatorUpload Upload)> items = new();

    public CreatorUploads(IConfiguration configuration)
    {
        // Falls back to default limits when the CreatorLimits section is missing.
        Limits = configuration.GetSection("CreatorLimits").Get<CreatorLimits>() ?? new();
    }

    public CreatorLimits Limits { get; }
    public void Clear() => items.Clear();

    public CreatorUpload Add(string scope, byte[] bytes, string name, char separator)
    {
        // Besides expired entries, this also removes entries of other scopes, so after the sweep
        // only this scope's live uploads remain.
        foreach (var stale in items.Where(p => p.Value.Upload.Expires < System.DateTimeOffset.UtcNow || p.Value.Scope != scope)) items.TryRemove(stale.Key, out _);
        // Limits the remaining uploads to three.
        if (items.Count >= 3) throw new RalroRen.Web.Database.ApiException(429, "creator_upload_limit", "Anuluj poprzedni import albo poczekaj na wygaśnięcie analizy (30 minut).");
        // Parsing runs before insertion, so a file that fails to parse adds nothing.
        var upload = new CreatorUpload(Guid.NewGuid().ToString("N"), CreatorFiles.Read(bytes, name, Limits, separator), System.DateTimeOffset.UtcNow.AddMinutes(30));
        items[upload.Id] = (scope, upload); return upload;
    }
    public CreatorUpload Get(string scope, string id)
    {
        // An upload whose expiry equals now is rejected here, though Add's sweep only removes
        // strictly earlier ones.
        if (!items.TryGetValue(id, out var entry) || entry.Scope != scope || entry.Upload.Expires <= System.DateTimeOffset.UtcNow) throw new RalroRen.Web.Database.ApiException(409, "creator_upload_expired", "Analiza wygasła lub zmieniła się sesja. Wczytaj plik ponownie.");
        return entry.Upload;
    }
    /// <summary>
    /// Get runs first, so removing an unknown, foreign or expired id throws 409 instead of silently
    /// doing nothing.
    /// </summary>
    public void Remove(string scope, string id) { Get(scope, id); items.TryRemove(id, out _); }
}
