/*
 * Handles address-label printing, administrator gating for tools, assistant list reads and
 * attachment-archive selection for the session. Print layouts are stored per user under a hashed
 * name, and a SHA-256 revision of the stored JSON lets saves detect concurrent changes. Entry
 * points run inside QueryAsync, ReadAsync or MutateAsync, which supply the connection, transaction
 * and connection info. Before touching list data they check the form scope, the license, the
 * program bookmark, the permission conditions, hidden modules and menu entries, and table read
 * access. Shared state comes from _applicationSession, _licenses, _programs and the atomic
 * _catalogRevision counter.
 */
using System.Data;
using System.Data.Common;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.Json;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Printing;
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;
using RalroRen.Web.Licensing;
using RalroRen.Web.Programs;
using RalroRen.Web.Attachments;
using RalroRen.Web.Rag;
using Microsoft.Extensions.Configuration;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Print permission is checked before the value. A null value gives 400. Image failures whose
    /// code starts with "address_" come back as a null image plus the error message, so a preview
    /// can show why it failed. Any other exception propagates.
    /// </summary>
    public Task<object?> AddressBarcodePreviewAsync(
        string? value, CancellationToken ct = default, string format = "code39", decimal width = 1300,
        decimal height = 1300) =>
        QueryAsync<object?>(async (c, tx, info, t) =>
        {
            await RequireApplicationPrintAsync(c, tx, info, t);
            if (value is null) throw new ApiException(400, "address_barcode", "Podaj wartość kodu.");
            try
            {
                return new { image = AddressLabelCodes.Image(value, format, width, height) };
            }
            catch (ApiException error) when (error.Code.StartsWith("address_", StringComparison.Ordinal))
            {
                // The cast to string? gives this branch the same anonymous-type shape as a
                // successful result plus an error field.
                return new { image = (string?)null, error = error.Message };
            }
        }, ct);
    /// <summary>
    /// Builds a per-user layout name from module, form key, kind and format; the newline separators
    /// keep neighbouring parts from running together. Only the first 24 hex characters (12 bytes)
    /// of the hash are kept, while the user id stays readable in the prefix.
    /// </summary>
    private static string AddressLayoutName(FormSessionScope scope, string kind, string format)
    {
        var bytes = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(scope.Module + "\n" +
            scope.FormKey + "\n" + kind + "\n" + format));
        return "g5_print_v1_" + scope.UserId + "_" + Convert.ToHexString(bytes)[..24];
    }

    /// <summary>
    /// The revision is the full 64-character hex SHA-256 of the exact stored JSON, or "none" when
    /// nothing is stored, so any change in formatting yields a new revision.
    /// </summary>
    private static string AddressLayoutRevision(string? json) => json is null ? "none" :
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(json)));

    /// <summary>
    /// Returns (null, "none") when no row exists. Otherwise it parses and validates the stored JSON
    /// and returns it with its revision. Oversized, unparsable, JSON null or invalid layouts all
    /// become a 422 that points to the g5_print_v1 entry.
    /// </summary>
    internal static async Task<(AddressPrintLayout? Layout, string Revision)> ReadAddressLayoutAsync(DbConnection c,
        DbTransaction? tx, ConnectionInfo info, FormSessionScope scope, string kind, string format, CancellationToken ct)
    {
        var row = await ReadAddressLayoutRowAsync(c, tx, info, AddressLayoutName(scope, kind, format), false, ct);
        if (row is null) return (null, "none");
        var json = row.Value.Item2;
        try
        {
            // The limit is in UTF-8 bytes, not characters: 15,001 two-byte letters (30,002 bytes)
            // already fail. Throwing JsonException sends the case through the same 422 path as bad
            // JSON.
            if (Encoding.UTF8.GetByteCount(json) > 30000) throw new JsonException();
            var layout = System.Text.Json.JsonSerializer.Deserialize<AddressPrintLayout>(json,
                AddressPrintLayout.Json) ?? throw new JsonException();
            layout.Validate();
            return (layout, AddressLayoutRevision(json));
        }
        catch (Exception error) when (error is JsonException or ApiException)
        {
            throw new ApiException(422, "address_layout_saved",
                "Zapisany układ jest niepoprawny. Sprawdź wpis g5_print_v1 w dk_configs.", error);
        }
    }
    /// <summary>
    /// Saves a layout for a list the user may still read, returning the new revision from
    /// WriteAddressLayoutAsync. The scope check runs before the caller's program requirement and
    /// the license checks, and all of them run inside the mutation's transaction.
    /// </summary>
    internal Task<string> SaveAddressLayoutAsync(IConfiguration configuration, NavigationItem list,
        NavigationContextAction action, AddressLayoutSaveRequest request,
        Func<CancellationToken, Task> requireProgram, CancellationToken ct) =>
        MutateAsync(configuration, async (c, tx, info, t) =>
        {
            // The layout belongs to the list scope the client opened the print from.
            var scope = await RequireFormScopeAsync(c, tx, info, list.Module, list.Menu + "/" + list.Name, "List",
                request.Scope, t);
            await requireProgram(t);
            // Without a license service the save is refused with 403 rather than done unlicensed.
            if (_licenses is null) throw new ApiException(403, "license_required", "Nie można potwierdzić licencji.");
            var license = await _licenses.StatusAsync(t);
            _programs?.RequireBookmark(list.Bookmark, license);
            var context = await GetNavigationPermissionContextAsync(c, tx, info, t,
                NavigationReadRequirements.Conditions(list), list.Table);
            // Any single check blocks the save. A null _programs skips the module check because
            // null == false is false. Two menu keys are tested: the whole menu (null name) and
            // this list's own entry.
            if (!license.CanUse || license.ReadOnly || NavigationConditions.Rejection(list.Conditions, license,
                context) is not null || _programs?.AllowsModule(list.Module, license, true) == false ||
                context.ModuleAccess.HiddenModules.Contains(list.Module) ||
                context.ModuleAccess.HiddenMenuEntries.Contains(ModuleAccessCatalog.MenuKey(
                    list.Module, list.Menu, null)) ||
                context.ModuleAccess.HiddenMenuEntries.Contains(ModuleAccessCatalog.MenuKey(
                    list.Module, list.Menu, list.Name)))
                throw new ApiException(403, "address_layout_forbidden",
                    "Lista nie jest dostępna w bieżącym programie.");
            // Table read access is checked only after the program and menu visibility checks pass.
            RequireTableReadAccess(list.Table);
            // WriteAddressLayoutAsync saves only while the stored revision still equals the one the
            // client started from; otherwise the request gets 409.
            var after = await WriteAddressLayoutAsync(c, tx, info, scope, request.Kind, request.Format,
                request.Layout, request.Revision, t);
            return after;
        }, true, ct);
    /// <summary>
    /// Runs the administration checks with a no-op operation; only their exceptions matter. A null
    /// connection id skips the generation check.
    /// </summary>
    public async Task RequireAdministratorAsync(CancellationToken ct = default) =>
        await AdministrationQueryAsync<object?>(null,
            static (_, _, _, _) => Task.FromResult<object?>(null), ct);
    /// <summary>
    /// A different thread scope for the current connection and session means the catalog was opened
    /// under another session, so the caller gets 409 and must reopen it.
    /// </summary>
    internal void RequirePluginInstallSession(ConnectionInfo info, string expected)
    {
        if (DatabaseStatus.ThreadScopeFor(info, _applicationSession) != expected)
            throw new ApiException(409, "plugin_install_session",
                "Zmieniono sesję. Otwórz ponownie katalog wtyczek.");
    }
    /// <summary>
    /// Order matters: the cheap connection-id comparison runs first, then the identity check
    /// against the database, then the operation, all on one connection and transaction from
    /// ReadAsync.
    /// </summary>
    internal Task<T> AdministrationQueryAsync<T>(string? expectedConnectionId,
        Func<DbConnection, DbTransaction?, ConnectionInfo, CancellationToken, Task<T>> operation,
        CancellationToken ct, bool userTableOnly = false) => ReadAsync(async (connection, transaction, info, token) =>
    {
        RequireAdministrationGeneration(info, expectedConnectionId);
        await RequireAdministrationIdentityAsync(connection, transaction, info, token, userTableOnly);
        return await operation(connection, transaction, info, token);
    }, ct);
    /// <summary>
    /// Returns false only for the two listed refusal codes; other ApiExceptions propagate. Writing
    /// is allowed under server write permissions, on a created local target, or on the configured
    /// schema-synchronization database when the port also matches. An unset port defaults to -1.
    /// </summary>
    internal bool AdministrationWriteAllowed(IConfiguration configuration, ConnectionInfo info)
    {
        try { RequireWritePermission(configuration, info, true); }
        catch (ApiException error) when (error.Code is "write_not_authorized" or "license_read_only")
        { return false; }
        return UsesServerWritePermissions(configuration) || IsCreatedLocalTarget(info.Host, info.Port,
                info.Database, info.Username) || (string.Equals(info.Database,
                    configuration["SchemaSynchronizationDatabase"], StringComparison.Ordinal) &&
                info.Port == configuration.GetValue("SchemaSynchronizationPort", -1));
    }
    /// <summary>
    /// Interlocked keeps increments atomic across concurrent requests, and Interlocked.Read below
    /// returns a whole 64-bit value even on 32-bit platforms.
    /// </summary>
    internal long AdvanceAdministrationCatalogRevision() => Interlocked.Increment(ref _catalogRevision);
    internal long AdministrationCatalogRevision => Interlocked.Read(in _catalogRevision);
    /// <summary>
    /// These three values are null when no application session exists.
    /// </summary>
    internal ApplicationIdentity? AdministrationUser => _applicationSession?.User;
    internal string? AdministrationBranchId => _applicationSession?.Branch?.Id;
    internal DateTimeOffset? AdministrationLoggedInAt => _applicationSession?.LoggedInAt;
    internal static string AdministrationConnectionId(ConnectionInfo info) => ConnectionId(info);
    internal async Task RequireAdministrationPlanTableAsync(DbConnection connection, DbTransaction? transaction,
        ConnectionInfo info, string table, CancellationToken ct) =>
        await RequireAdministrationPlanTablesAsync(connection, transaction, info, new[] { table }, ct);
    internal async Task RequireAdministrationPlanTablesAsync(DbConnection connection, DbTransaction? transaction,
        ConnectionInfo info, IReadOnlyList<string> tables, CancellationToken ct)
    {
        // Precondition: an application session must exist, because the null-forgiving access
        // throws otherwise. Module access is refreshed first so the table checks below use current
        // data.
        await RefreshModuleAccess(connection, transaction, info.Database, AdministrationUser!.Id, ct);
        foreach (var table in tables)
            await RequireTableAllowedAsync(table, ct, verified: true);
    }
    internal async Task RequireAdministrationIdentityAsync(DbConnection connection, DbTransaction? transaction,
        ConnectionInfo info, CancellationToken ct, bool userTableOnly = false)
    {
        // No application session gives 401 before any catalog is read.
        if (_applicationSession is not { } identity)
            throw new ApiException(401, "tools_login_required",
                "Zaloguj się jako Administrator aplikacji, aby użyć narzędzi administracyjnych.");
        // With userTableOnly the catalog is read for dk_users only instead of the whole database
        // catalog.
        var catalog = userTableOnly ? await ReadChildCatalogAsync(connection, transaction, info.Database, [],
            ["dk_users"], ct) : await ReadCatalogAsync(connection, transaction, info.Database, ct);
        await RequireCurrentUtilityAdministratorAsync(connection, transaction, info.Database, catalog,
            identity.User.Id, ct);
    }
    /// <summary>
    /// A null expected id disables the check. Otherwise the id must match ordinally, and a changed
    /// connection gives 409.
    /// </summary>
    private static void RequireAdministrationGeneration(ConnectionInfo info, string? expectedConnectionId)
    {
        if (expectedConnectionId is not null && !string.Equals(expectedConnectionId,
                ConnectionId(info), StringComparison.Ordinal))
            throw new ApiException(409, "administration_connection_changed",
                "Połączenie z bazą zmieniło się. Otwórz narzędzia administracyjne ponownie.");
    }
    /// <summary>
    /// Reads document items through the fourth element of the preview result, always from offset 0.
    /// Command timeouts become a 504 marked as a user notice. The result is taken as non-null when
    /// an item reader is passed.
    /// </summary>
    internal async Task<AssistantItemsResult> ReadAssistantChildrenAsync(NavigationItem source,
        LicenseStatus license, AssistantRecordRead.Selection selection, AssistantItemsReader read,
        CancellationToken ct)
    {
        try
        {
            var (_, _, _, result) = await PreviewNavigationCoreAsync(source, license, selection.Limit, 0, null, true,
                null, null, null, null, ct, null, assistantSelection: selection, assistantRead: read);
            return result!;
        }
        catch (Exception error) when (DatabaseCommandTimeout.Is(error))
        {
            throw new ApiException(504, "assistant_read_timeout", "Upłynął czas odczytu pozycji dokumentu.", error)
            { IsUserNotice = true };
        }
    }
    /// <summary>
    /// Same preview call as above, but it returns the row preview and honours the selection's
    /// offset. Timeouts map to a 504 whose message asks the user to narrow the period or filter.
    /// </summary>
    internal async Task<RowPreview> ReadAssistantNavigationAsync(NavigationItem source, LicenseStatus license,
        AssistantRecordRead.Selection selection, CancellationToken ct)
    {
        try
        {
            var (preview, _, _, _) = await PreviewNavigationCoreAsync(source, license, selection.Limit,
                selection.Offset, null, true, null, null, null, null, ct, null, assistantSelection: selection);
            return preview;
        }
        catch (Exception error) when (DatabaseCommandTimeout.Is(error))
        {
            throw new ApiException(504, "assistant_read_timeout",
                "Upłynął czas odczytu listy. Zawęź okres lub podaj dokładniejszy filtr.", error)
            { IsUserNotice = true };
        }
    }
    /// <summary>
    /// Applies the same visibility checks as the layout save but requires export permission, and
    /// reports the condition's own rejection text when there is one. It then resolves the chosen or
    /// filtered records and hands the confirmed ids to the caller's read delegate.
    /// </summary>
    internal Task<T> NavigationAttachmentSelectionAsync<T>(NavigationItem list, IReadOnlyList<string> ids,
        IReadOnlyList<string> excluded, IReadOnlyDictionary<string, NavigationPanelValue> panels,
        DatabaseStatus expected, Func<DbConnection, DbTransaction?, ConnectionInfo, IReadOnlyList<string>,
        CancellationToken, Task<T>> read, CancellationToken ct) =>
        ReadAsync(async (c, tx, info, token) =>
        {
            var scope = await RequireFormScopeAsync(c, tx, info, list.Module, list.Menu + "/" + list.Name, "List",
                null, token);
            await RequireApplicationExportAsync(c, tx, info, expected, token);
            if (_licenses is null) throw new ApiException(403, "license_required", "Nie można potwierdzić licencji.");
            var license = await _licenses.StatusAsync(token);
            _programs?.RequireBookmark(list.Bookmark, license);
            var context = await GetNavigationPermissionContextAsync(c, tx, info, token,
                NavigationReadRequirements.Conditions(list), list.Table);
            var rejection = NavigationConditions.Rejection(list.Conditions, license, context);
            if (!license.CanUse || license.ReadOnly || rejection is not null ||
                _programs?.AllowsModule(list.Module, license, true) == false ||
                context.ModuleAccess.HiddenModules.Contains(list.Module) ||
                context.ModuleAccess.HiddenMenuEntries.Contains(ModuleAccessCatalog.MenuKey(
                    list.Module, list.Menu, null)) ||
                context.ModuleAccess.HiddenMenuEntries.Contains(ModuleAccessCatalog.MenuKey(
                    list.Module, list.Menu, list.Name)))
                throw new ApiException(403, "attachment_archive_forbidden",
                    rejection ?? "Lista nie jest dostępna w bieżącym programie.");
            RequireTableReadAccess(list.Table);
            var selection = await SelectListRecordsAsync(c, tx, info, list, ids, panels, scope, license, context,
                "attachment_selection_changed", token, excluded);
            // A selection of 0 or 201 records, or one with ids that
            // NavigationAttachmentArchiveRequest.ValidIds rejects, gives 422 before any attachment
            // is read.
            if (selection.Count is < 1 or > 200 || !NavigationAttachmentArchiveRequest.ValidIds(selection))
                throw new ApiException(422, "attachment_selection",
                    "Zawęź filtry albo wybierz od 1 do 200 zapisanych rekordów.");
            return await read(c, tx, info, selection, token);
        }, ct);

    /// <summary>
    /// Archives at most 200 files and 40 MiB (40 × 1024 × 1024 = 41,943,040 bytes). The KSeF name
    /// map read with the items is passed on to the writer.
    /// </summary>
    internal async Task<AttachmentDownload> ReadAttachmentArchiveAsync(DbConnection c, DbTransaction? tx,
        ConnectionInfo info, string table, IReadOnlyList<string> ids, AttachmentFtp ftp, CancellationToken token,
        bool ksef = false)
    {
        var (files, names) = await ReadAttachmentArchiveItemsAsync(c, tx, info, table, ids, 200, ksef, token);
        return await WriteAttachmentArchiveAsync(c, tx, info, ftp, token, files, names, 200, 40L * 1024 * 1024);
    }

    /// <summary>
    /// Reads the attachment rows for the given owner records of one table. In KSeF mode it keeps
    /// only files whose address or name matches the expected KSeF names.
    /// </summary>
    private async Task<(List<AttachmentItem> Files, IReadOnlyDictionary<string, KsefArchiveFiles>? Names)>
        ReadAttachmentArchiveItemsAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info, string table,
        IReadOnlyList<string> ids, int maximumFiles, bool ksef, CancellationToken token, bool pendingGalveno = false)
    {
        RequireTableReadAccess(table);
        RequireTableReadAccess(GalvenoAttachmentTable);
        await AttachmentContext(c, tx, info, null, token, schema =>
        {
            // A pending Galveno read filters on galveno_id, so the schema check must fail with 422
            // before the query is built.
            if (pendingGalveno && !schema.ContainsKey("galveno_id"))
                throw new ApiException(422, "galveno_schema", "Brakuje pola dk_attachments.galveno_id.");
        });
        // In KSeF mode the expected names are read first, since they become query parameters
        // below.
        var names = ksef ? await ReadKsefArchiveFilesAsync(c, tx, info, ids, token) : null;
        var files = new List<AttachmentItem>();
        // KSeF mode reads three times as many candidates, e.g. 600 for 200 files, because name
        // matching narrows them afterwards.
        var candidateLimit = ksef ? maximumFiles * 3 : maximumFiles;
        await using (var command = AttachmentQuery(c, tx, info, null, null!, null, false, details: pendingGalveno ? false : null))
        {
            // One parameter per id: @owner0, @owner1 and so on.
            var parameters = ids.Select((_, i) => "@owner" + i).ToArray();
            // A row's owner is idrec when it is positive, otherwise id_rel. In KSeF mode each
            // owner must also match by address (number or reference name) or by name (label or
            // short name). BINARY makes those comparisons byte-exact and case-sensitive.
            var ownerPredicate = names is null ? "(CASE WHEN IFNULL(idrec,0)>0 THEN idrec ELSE id_rel END) IN (" +
                    string.Join(',', parameters) + ")" :
                "(" + string.Join(" OR ", parameters.Select((parameter, i) =>
                    "((CASE WHEN IFNULL(idrec,0)>0 THEN idrec ELSE id_rel END)=" + parameter +
                    " AND (BINARY adres IN (BINARY @file" + i + ", BINARY @reference" + i +
                    ") OR BINARY nazwa IN (BINARY @label" + i + ", BINARY @short" + i + ")))")) + ")";
            // Pending Galveno reads keep only rows whose galveno_id is empty or at most 10
            // characters. ORDER BY id makes truncation stable, and LIMIT candidateLimit + 1 (e.g.
            // 201 for 200) lets a result larger than the limit show as such.
            command.CommandText += " AND rel_type=@table AND " + ownerPredicate + (pendingGalveno ?
                " AND LENGTH(IFNULL(galveno_id,''))<=10" : "") + " ORDER BY id LIMIT " + (candidateLimit + 1);
            BusinessDb.AddWithValue(command.Parameters, "@table", table);
            for (var i = 0; i < ids.Count; i++)
            {
                BusinessDb.AddWithValue(command.Parameters, parameters[i], ids[i]);
                if (names is not null)
                {
                    // Every id must have an entry in the KSeF name map, since the indexer is used
                    // directly.
                    var name = names[ids[i]];
                    BusinessDb.AddWithValue(command.Parameters, "@file" + i, name.NumberName);
                    BusinessDb.AddWithValue(command.Parameters, "@reference" + i, name.ReferenceName);
                    // With an empty digest the label parameter is NULL, which never matches in IN,
                    // so only the short name can match by name.
                    BusinessDb.AddWithValue(command.Parameters, "@label" + i,
                        name.Digest.Length == 0 ? null : name.NumberName);
                    BusinessDb.AddWithValue(command.Parameters, "@short" + i, name.ShortName);
                }
            }
            await using var reader = await command.ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token)) files.Add(AttachmentRow(reader));
        }
        // KSeF candidates are reduced by name matching, using the same candidate limit as the
        // query.
        if (names is not null) files = SelectKsefArchiveFiles(files, names, candidateLimit);
        // Galveno reads may come back empty. A normal archive request with no files is a user
        // error, not an empty download.
        if (!pendingGalveno && files.Count == 0) throw new ApiException(422,
                "attachment_archive_empty", "Zaznaczone rekordy nie mają załączników.");
        // The name map is returned with the files so the archive writer can use it.
        return (files, names);
    }
}
