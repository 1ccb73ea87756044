/*
 * Hands out short-lived thumbnail tickets for gallery images and serves the scaled bytes when a
 * ticket is redeemed. WithThumbnailsAsync finds the first active gallery row per owner and stores
 * a grant in _thumbnailGrants under a random ticket. DownloadThumbnailAsync later looks the ticket
 * up and checks table access and navigation conditions again before reading the image. The same
 * partial class also keeps per-workspace UI activity memory under _uiActivityGate, gates activity
 * writes on the configured tracking target, and on close marks the session's activity log row as
 * closed.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    public async Task<byte[]> DownloadThumbnailAsync(
        string ticket,
        AttachmentFtp ftp,
        CancellationToken ct = default)
    {
        // Grant lookup and every database check run inside the QueryAsync callback; the image read
        // runs after it with the returned source.
        var source = await QueryAsync(async (connection, transaction, info, token) =>
        {
            // An unknown ticket and an expired grant both give the same 404, so the client only
            // learns to refresh the list.
            if (!_thumbnailGrants.TryGetValue(ticket, out var grant) || grant.Expires < DateTimeOffset.UtcNow)
                throw new ApiException(
                    404,
                    "thumbnail_expired",
                    "Odśwież listę, aby ponownie wczytać miniaturę.");
            // The scope recorded when the ticket was issued is passed on here, not one built from
            // the current session.
            await GalleryContext(connection, transaction, info, grant.Scope, token);
            await RequireTableAllowedAsync(grant.Table, token, verified: true);
            // Navigation conditions are checked again only when the grant carries some and a
            // licence service is present. This catches licence or permission changes after the
            // ticket was issued.
            if (grant.Conditions.Count > 0 && _licenses is not null)
            {
                var tables = await ReadChildCatalogAsync(
                    connection,
                    transaction,
                    info.Database,
                    grant.Conditions,
                    [grant.Table],
                    token);
                var permissions = await ReadNavigationPermissionContextAsync(
                    connection,
                    transaction,
                    info.Database,
                    tables,
                    _applicationSession!.User.Id,
                    token,
                    grant.Conditions,
                    currentTable: grant.Table);
                var rejection = NavigationConditions.Rejection(
                    grant.Conditions,
                    await _licenses.StatusAsync(token),
                    permissions);
                if (rejection is not null)
                    throw new ApiException(403, "thumbnail_conditions", rejection);
            }
            // Preview options fix the width at 400, matching the width passed to
            // ReadGalleryImageAsync below.
            var options = new LegacyMediaObject(grant.Table, grant.Folder, true, false, null, 400, []);
            var item = await GalleryGet(
                connection,
                transaction,
                info,
                options,
                grant.Owner,
                grant.GalleryId,
                token);
            // Tickets are issued only for rows with status 0, so any other status means the main
            // picture was replaced or removed since the list was loaded.
            if (item.Status is not 0)
                throw new ApiException(
                    404,
                    "thumbnail_changed",
                    "Zdjęcie główne zmieniło się. Odśwież listę.");
            var configs = await AttachmentConfigs(connection, transaction, info, false, token);
            var settings = AttachmentConfiguration(configs, info);
            AttachmentSupportedStorage(settings);
            return new GalleryThumbnailSource(info, grant.Scope, options, grant.Owner, item, settings);
        }, ct);
        byte[] bytes;
        // A missing attachment directory is turned into a thumbnail-specific user notice; other
        // errors pass through unchanged.
        try { bytes = await ReadGalleryImageAsync(source, ftp, true, ct, width: 400); }
        catch (ApiException exception) when (exception is { StatusCode: 404, Code: "attachment_directory_missing" })
        {
            throw new ApiException(
                404,
                "thumbnail_source_missing",
                "Brak pliku zdjęcia głównego w galerii.",
                exception) { IsUserNotice = true };
        }
        // The scope is checked again after the read, so bytes are returned only if that check
        // still passes once the image has been loaded.
        await RequireThumbnailScopeAsync(source.Scope, ct);
        return bytes;
    }

    /// <summary>
    /// Adds ticketed thumbnail cells to a row preview. Each (Key, Table, Column) entry names a
    /// column whose value is a gallery owner id. Rows with no matching gallery image get a cell
    /// with a null ticket.
    /// </summary>
    internal async Task<RowPreview> WithThumbnailsAsync(
        DbConnection connection,
        DbTransaction transaction,
        ConnectionInfo info,
        RowPreview data,
        IReadOnlyList<(string Key, string Table, string Column)> images,
        CancellationToken ct,
        IReadOnlyList<NavigationCondition>? conditions = null)
    {
        // Nothing to attach without image columns, rows or a signed-in application session; the
        // preview is returned as is.
        if (images.Count is 0 || data.Rows.Count is 0 || _applicationSession is null) return data;
        var cells = new List<ThumbnailCell>();
        // The grant scope combines the connection time, the user and the login time, so a
        // reconnect or a new login gives a different scope.
        var scope = new AttachmentScope(
            info.ConnectedAt,
            _applicationSession.User.Id,
            _applicationSession.LoggedInAt);
        var now = DateTimeOffset.UtcNow;
        // Before new tickets are issued, grants that have expired or belong to another scope are
        // dropped. Tickets from an earlier connection or login stop working here.
        foreach (var expired in _thumbnailGrants
            .Where(pair => pair.Value.Expires < now || pair.Value.Scope != scope)
            .Select(pair => pair.Key)
            .ToArray()) _thumbnailGrants.Remove(expired);
        // The gallery table's columns are read once and shared by every table group below.
        var schema = await ReadUtilityColumnsAsync(connection, transaction, info.Database, "dk_gallery", ct);
        foreach (var group in images.GroupBy(image => image.Table))
        {
            await RequireTableAllowedAsync(group.Key, ct, verified: true);
            // Builds one reference per image column and row. If the column is not in the preview,
            // the owner is empty and later finds no match.
            var references = group.SelectMany(image => data.Rows.Select(
                (row, index) =>
                {
                    var position = data.Columns.ToList().IndexOf(image.Column);
                    var owner = position >= 0
                        ? Convert.ToString(row[position], CultureInfo.InvariantCulture) ?? ""
                        : "";
                    return (Index: index, image.Key, Owner: owner);
                })).ToArray();
            // Only positive integer owner ids are queried, without duplicates and capped at 200.
            // For example, "", "0", "abc" and a second "17" are all left out.
            var owners = references
                .Select(r => r.Owner)
                .Where(id => long.TryParse(id, out var value) && value > 0)
                .Distinct()
                .Take(200)
                .ToArray();
            var matches = new Dictionary<string, (string Id, string Folder)>();
            if (owners.Length > 0)
            {
                var requiredColumns = new[] { "id", "tabela", "idr", "folder", "status" };
                // If dk_gallery lacks any of these columns, no query runs and every cell in the
                // group gets a null ticket.
                if (requiredColumns.All(schema.ContainsKey))
                {
                    await RequireTableAllowedAsync("dk_gallery", ct, verified: true);
                    // The subquery takes the lowest id per idr among status-0 rows of the table.
                    // If owner 5 has gallery rows 12 and 9, row 9 is used. A missing folder reads
                    // as 0.
                    await using var command = Command(connection, transaction,
                        $"SELECT id,idr,IFNULL(folder,0) FROM {Qualified(info.Database, "dk_gallery")} WHERE id IN (SELECT MIN(id) FROM {Qualified(info.Database, "dk_gallery")} WHERE tabela=@table AND status=0 AND idr IN ({string.Join(',', owners.Select((_, i) => "@i" + i))}) GROUP BY idr) ORDER BY id LIMIT 201");
                    BusinessDb.AddWithValue(command.Parameters, "@table", group.Key);
                    for (var i = 0; i < owners.Length; i++) BusinessDb.AddWithValue(command.Parameters, "@i" + i, owners[i]);
                    await using var reader = await command.ExecuteReaderAsync(ct);
                    // Matches are keyed by the idr text; TryAdd keeps the first row seen for an
                    // owner.
                    while (await reader.ReadAsync(ct))
                        matches.TryAdd(
                            Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture) ?? "",
                            (Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture) ?? "",
                                Convert.ToString(reader.GetValue(2), CultureInfo.InvariantCulture) ?? ""));
                }
            }
            foreach (var reference in references)
            {
                string? ticket = null;
                if (matches.TryGetValue(reference.Owner, out var match))
                {
                    // The grant store is capped at 4096. When full, one entry is removed, the
                    // first key in enumeration order.
                    if (_thumbnailGrants.Count >= 4096)
                        _thumbnailGrants.Remove(_thumbnailGrants.Keys.First());
                    // 24 random bytes give a 48-character lowercase hex ticket.
                    ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
                    // Every matched reference gets its own ticket, even when several rows share
                    // one owner. Each grant is valid for 30 minutes from the time this call
                    // started.
                    _thumbnailGrants[ticket] = new ThumbnailGrant(
                        scope,
                        group.Key,
                        reference.Owner,
                        match.Id,
                        match.Folder,
                        now.AddMinutes(30),
                        conditions ?? []);
                }
                cells.Add(new ThumbnailCell(reference.Index, reference.Key, ticket));
            }
        }
        return data with { ImageCells = cells };
    }

    /// <summary>
    /// Returns the activity memory for the current workspace, creating it when the scope changes. A
    /// new memory gets a fresh random session id in its actor.
    /// </summary>
    UiActivityMemory? UiActivityMemorySnapshot()
    {
        // Both fields are read once, so the checks below use one consistent pair even if the
        // session changes meanwhile.
        var application = _applicationSession;
        var info = _connectionInfo;
        lock (_uiActivityGate)
        {
            // Memory is cleared when there is no application session, no connection, or the
            // session's database differs from the connected one.
            if (application is null || info is null || application.Database != info.Database)
            {
                _uiActivity = null;
                return null;
            }
            var scope = WorkspaceScope(info);
            if (_uiActivity?.Scope != scope)
                _uiActivity = new UiActivityMemory(
                    scope,
                    new UiActor(application.User.Id, application.User.Name, application.Branch?.Id, Guid.NewGuid().ToString("N")));
            return _uiActivity;
        }
    }

    public UiActor? UiActorSnapshot() => UiActivityMemorySnapshot()?.Actor;

    /// <summary>
    /// Builds an error context from the last recorded click's context, or an empty one. The actor
    /// and a copy of all clicks are added; the click list is null when nothing was clicked.
    /// </summary>
    public ErrorUiContext? UiErrorContextSnapshot()
    {
        var memory = UiActivityMemorySnapshot();
        if (memory is null) return null;
        lock (_uiActivityGate)
        {
            // Clicks are read under the same gate that guards the activity memory.
            var context = memory.Clicks.LastOrDefault()?.Context ?? new ErrorUiContext();
            return context with
            {
                Actor = memory.Actor,
                Clicks = memory.Clicks.Count is 0 ? null : memory.Clicks.ToArray()
            };
        }
    }

    public object UiActivityStatus()
    {
        var memory = UiActivityMemorySnapshot();
        // Reports active as false and null scope and actor when no workspace memory exists.
        return new { scope = memory?.Scope, actor = memory?.Actor, active = memory is not null };
    }

    /// <summary>
    /// Reads one gallery image. A preview (thumbnail or banner) is scaled to the given width and
    /// kept in the thumbnail cache under the row's revision and the cache's refresh marks.
    /// </summary>
    async Task<byte[]> ReadGalleryImageAsync(GalleryThumbnailSource source, AttachmentFtp ftp, bool preview,
        CancellationToken ct, int width = 400)
    {
        // The main gallery path serves as both path arguments to ReadMedia and as part of the
        // cache identity.
        var main = source.Options.GalleryPath(source.Owner, source.Item.FileName);
        // A full image bypasses scaling and the thumbnail cache entirely.
        if (!preview) return await ReadMedia(source.Settings, ftp, main, main, -1L, ct);
        var context = new GalleryPreviewContext { source = source, ftp = ftp, main = main, previewWidth = width };
        // Without readable refresh marks a cached copy could be stale, so the image is scaled anew.
        if (_thumbnails?.Revision(source.Info, source.Options.Table, source.Owner) is not { } marks)
            return await context.LoadPreviewBytesAsync(ct);
        // The cache key joins server, port, database, table, owner, gallery id, row revision,
        // path, width and refresh marks. A change to any of them, such as a new revision, misses
        // the old entry.
        var identity = string.Join('|', source.Info.Host, source.Info.Port.ToString(CultureInfo.InvariantCulture),
            source.Info.Database, source.Options.Table, source.Owner, source.Item.Id, source.Item.Revision, main,
            width.ToString(CultureInfo.InvariantCulture), marks);
        return await _thumbnails.GetAsync(identity, context.LoadPreviewBytesAsync, ct);
    }

    /// <summary>UI activity rows are stored with web (camelCase) property names.</summary>
    static readonly JsonSerializerOptions UiActivityJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// 409 marks the current database as not an allowed target for UI activity writes.
    /// </summary>
    static ApiException TrackingTargetError() => new(409, "ui_activity_target",
        "Zapis aktywności UI nie jest dozwolony dla bieżącej bazy.");

    /// <summary>
    /// With a dedicated tracking target configured, activity is written only while the session is
    /// connected to that target: every configured host, port and database must match.
    /// </summary>
    void RequireSessionTrackingTarget(ConnectionInfo info)
    {
        // Called only after the configuration has been checked for null.
        var host = _schemaConfiguration!["SessionTrackingHost"];
        var port = _schemaConfiguration["SessionTrackingPort"];
        var database = _schemaConfiguration["SessionTrackingDatabase"];
        // Blank settings are not compared. Host is compared case-insensitively, port as trimmed
        // text, database case-sensitively. For example, host " DB1 " matches a connection to
        // "db1".
        if (!string.IsNullOrWhiteSpace(host) && !string.Equals(host.Trim(), info.Host, StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrWhiteSpace(port) && port.Trim() != info.Port.ToString(CultureInfo.InvariantCulture)
            || !string.IsNullOrWhiteSpace(database) && !string.Equals(database.Trim(), info.Database, StringComparison.Ordinal))
            throw TrackingTargetError();
    }

    /// <summary>
    /// A signed-in session holds a licence lease; an ended or taken-over lease fails the
    /// operation. Without a lease there is nothing to check.
    /// </summary>
    Task ValidateApplicationLeaseAsync(DbConnection connection, DbTransaction? transaction, CancellationToken ct)
        => _applicationLease is { } lease ? lease.ValidateAsync(connection, transaction, ct) : Task.CompletedTask;

    /// <summary>
    /// Called under the session gate: a lease that ended in the background signs the user out,
    /// keeps its notice for the status and is released.
    /// </summary>
    async Task CheckApplicationLeaseStatusAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (_applicationLease is not { Ended: true } lease) return;
        _licenseSessionNotice = lease.EndNotice;
        _applicationSession = null;
        await ReleaseApplicationLeaseAsync();
    }

    /// <summary>
    /// With no schema configuration, activity writes are refused. If any tracking setting is filled
    /// in, the dedicated target rules apply; otherwise the general write-permission check decides.
    /// </summary>
    void RequireUiActivityTarget(ConnectionInfo info)
    {
        if (_schemaConfiguration is null)
            throw TrackingTargetError();
        if (new[] { "SessionTrackingHost", "SessionTrackingPort", "SessionTrackingDatabase" }
            .Any(key => !string.IsNullOrWhiteSpace(_schemaConfiguration[key])))
            RequireSessionTrackingTarget(info);
        else RequireWritePermission(_schemaConfiguration, info);
    }

    /// <summary>
    /// Marks this session's persisted activity row as closed, with a status of "closed" and the
    /// clicks collected so far.
    /// </summary>
    async Task CloseUiActivityAsync()
    {
        var memory = UiActivityMemorySnapshot();
        // Skipped unless the memory was already persisted and the session has its own connection
        // string, no external settings and no reconnect in progress.
        if (memory?.PersistedAt is null || _connectionString is null || _connectionInfo is null ||
            _externalSettings is not null || _reconnecting) return;
        try
        {
            RequireUiActivityTarget(_connectionInfo);
            // The whole close is capped at 1.5 s, and the command itself at 1 s.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(1500));
            await using var connection = SessionConnection();
            await SqlServerEndpoint.OpenBusinessAsync(connection, _connectionInfo, timeout.Token);
            var now = DateTimeOffset.UtcNow;
            var json = JsonSerializer.Serialize(new
            {
                version = 1,
                actor = memory.Actor,
                lastSeenAt = now,
                status = "closed",
                clicks = memory.Clicks
            }, UiActivityJson);
            // Only the row with this actor's "UI/" session key, added by this user, is updated.
            // When the row id is known, it is matched as well.
            await using var write = Command(connection, null,
                $"""
                UPDATE {Qualified(_connectionInfo.Database, "dk_logs")}
                SET opis_zdarzenia=@json,opis='Aktywność UI: sesja zamknięta',modyf_time=@now,modyf_id_users=@user
                WHERE typ=7 AND idname='g5_ui_activity' AND nrdok=@key AND add_id_users=@user
                """ + (memory.RowId is null ? "" : " AND id=@id"));
            write.CommandTimeout = 1;
            BusinessDb.AddWithValue(write.Parameters, "@json", json);
            BusinessDb.AddWithValue(write.Parameters, "@now", now.UtcDateTime);
            BusinessDb.AddWithValue(write.Parameters, "@user", memory.Actor.UserId);
            BusinessDb.AddWithValue(write.Parameters, "@key", "UI/" + memory.Actor.Session);
            if (memory.RowId is { } id) BusinessDb.AddWithValue(write.Parameters, "@id", id);
            await write.ExecuteNonQueryAsync(timeout.Token);
        }
        catch (Exception) { }
    }
}
