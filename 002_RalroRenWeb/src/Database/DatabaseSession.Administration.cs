/*
 * Handles administrative database work: creating a missing database, working out which modules and
 * menus a user may see, saving hidden-module settings and checking native attachment windows. A
 * user's access comes from their configuration profile in dk_users and that profile's rows in
 * dk_permopt. The module catalog turns those rows into a ModuleAccessSnapshot, which is stored in
 * _moduleAccess and cached per transaction and per session. Saving uses a SHA-256 revision of the
 * profile's rows as an optimistic concurrency token. The client gets that token from
 * ModuleAccessSettings and must send it back unchanged, or the save fails with 409.
 */
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;
using Microsoft.Extensions.Configuration;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Authorization runs before any server connection is opened, so a caller without license or
    /// write permission never reaches CREATE DATABASE.
    /// </summary>
    private async Task CreateConfirmedMissingDatabaseAsync(DbConnectionRequest settings, CancellationToken ct)
    {
        await AuthorizeDatabaseInitializationAsync(settings, ct).ConfigureAwait(false);
        await using var server = ServerConnection(settings, false);
        await server.OpenAsync(ct).ConfigureAwait(false);
        try
        {
            // The name goes through Identifier because DDL cannot take parameters. The database is
            // created with utf8mb4 so it can store any Unicode text.
            await using var command = Command(server, null, "CREATE DATABASE " + Identifier(settings.Database) + " CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci");
            await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        catch (MySqlException error) when (error.Number == 1007)
        {
            throw new ApiException(409, "database_exists", "Baza o tej nazwie powstała w międzyczasie. Nie zmieniono jej. Połącz się ponownie.", error);
        }
    }

    /// <summary>
    /// Each check runs only when its service is configured. Write permission is checked against a
    /// ConnectionInfo built from the request, because there is no open connection to the target
    /// yet.
    /// </summary>
    private async Task AuthorizeDatabaseInitializationAsync(DbConnectionRequest settings, CancellationToken ct)
    {
        if (_licenses is not null) await _licenses.RequireWriteAsync(ct).ConfigureAwait(false);
        if (_schemaConfiguration is not null)
        {
            var target = new ConnectionInfo(settings.Host, settings.Port, settings.Database, settings.Username, settings.SslMode, "", DateTimeOffset.UtcNow) { Protocol = settings.Protocol };
            RequireWritePermission(_schemaConfiguration, target, true);
        }
    }

    /// <summary>
    /// The table is recorded in the checked set before RequireTable runs, so it is recorded even
    /// when the check throws.
    /// </summary>
    private void CheckModuleTable(string table)
    {
        _moduleTablesChecked.Add(table);
        _moduleAccess.RequireTable(table);
    }

    private void CheckModuleName(string module)
    {
        _moduleNamesChecked.Add(module);
        _moduleAccess.RequireModule(module);
    }

    /// <summary>
    /// Returns the id whose permission rows apply to the user. When dk_users has id_opiekun_konf
    /// and it holds a positive id other than the user's own, that profile is returned. Otherwise
    /// the user's own id is returned. Example: user "15" with id_opiekun_konf 7 returns "7" only if
    /// exactly one dk_users row has id 7. A value of 0 or 15 returns "15".
    /// </summary>
    private async Task<string> ModuleConfigurationUser(DbConnection c, DbTransaction? tx, string db, string user, CancellationToken ct)
    {
        var fields = await ReadUtilityColumnsAsync(c, tx, db, "dk_users", ct).ConfigureAwait(false);
        var select = fields.ContainsKey("id_opiekun_konf") ? "COALESCE(id_opiekun_konf,0)" : "0";
        // LIMIT 2 lets a duplicated user id show up as a second row, which the check below
        // rejects.
        await using var command = Command(c, tx, $"SELECT {select} FROM {Qualified(db, "dk_users")} WHERE id=@user LIMIT 2");
        BusinessDb.AddWithValue(command.Parameters, "@user", user);
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await reader.ReadAsync(ct).ConfigureAwait(false)) throw AccessProfileInvalid();
        var inherited = Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture);
        if (inherited < 0 || await reader.ReadAsync(ct).ConfigureAwait(false)) throw AccessProfileInvalid();
        // The reader is disposed early because the same connection runs another command next, and
        // MySQL allows only one open reader per connection.
        await reader.DisposeAsync().ConfigureAwait(false);
        if (inherited == 0 || inherited.ToString(CultureInfo.InvariantCulture) == user) return user;
        var profile = inherited.ToString(CultureInfo.InvariantCulture);
        await using var exists = Command(c, tx, "SELECT COUNT(*) FROM " + Qualified(db, "dk_users") + " WHERE id=@profile");
        BusinessDb.AddWithValue(exists.Parameters, "@profile", profile);
        if (Convert.ToInt64(await exists.ExecuteScalarAsync(ct).ConfigureAwait(false)) != 1) throw AccessProfileInvalid();
        return profile;
    }

    private static ApiException AccessProfileInvalid() => new(422, "module_access_profile", "Nie można jednoznacznie ustalić profilu konfiguracji użytkownika.");

    /// <summary>
    /// All four columns are required, because the filter, the selected values and the delete in
    /// SaveModuleAccessAsync use every one of them.
    /// </summary>
    private static bool HasAccessColumns(IReadOnlyDictionary<string, UtilityColumn> schema) => schema.ContainsKey("id_u") && schema.ContainsKey("nm_o") && schema.ContainsKey("nw_o") && schema.ContainsKey("nw_i");

    /// <summary>
    /// Only rows with nw_i=1 of kinds 'moduleaccess' and 'pages' count. LIMIT 10001 fetches one row
    /// past the 10000 cap so callers can detect overflow instead of silently truncating.
    /// </summary>
    private static string ModuleAccessSelect(string db) => "SELECT nm_o,nw_o FROM " + Qualified(db, "dk_permopt") + " WHERE id_u=@profile AND nm_o IN ('moduleaccess','pages') AND nw_i=1 ORDER BY nm_o,nw_o LIMIT 10001";

    private async Task<List<(string Kind, string Name)>> ModuleAccessRows(DbConnection c, DbTransaction? tx, string db, string profile, CancellationToken ct)
    {
        var schema = await ReadUtilityColumnsAsync(c, tx, db, "dk_permopt", ct).ConfigureAwait(false);
        // A missing dk_permopt table (no columns read) means no restrictions. A table that exists
        // but lacks the required columns is an error.
        if (schema.Count == 0) return [];
        if (!HasAccessColumns(schema)) throw AccessProfileInvalid();
        await using var command = Command(c, tx, ModuleAccessSelect(db));
        BusinessDb.AddWithValue(command.Parameters, "@profile", profile);
        var rows = new List<(string, string)>();
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            if (rows.Count >= 10000) throw AccessProfileInvalid();
            // The kind is lowercased so comparisons against "moduleaccess" work regardless of
            // stored case. The name keeps its stored spelling.
            rows.Add((LoginText(reader.GetValue(0)).ToLowerInvariant(), LoginText(reader.GetValue(1))));
        }
        return rows;
    }

    /// <summary>
    /// A 'moduleaccess' row names a hidden module directly. Any other row is expanded through the
    /// catalog's LegacyModules, and contributes nothing when there is no catalog.
    /// </summary>
    private IEnumerable<string> HiddenModuleNames(IEnumerable<(string Kind, string Name)> rows) => rows.SelectMany(row => row.Kind == "moduleaccess" ? [row.Name] : _moduleAccessCatalog?.LegacyModules(row.Name) ?? []);

    /// <summary>
    /// Ordinal sorting by kind, then name, makes the hash independent of row order. Duplicates
    /// still change it. The hex digest is 64 characters, which matches the Revision length check in
    /// SaveModuleAccessAsync.
    /// </summary>
    private static string ModuleAccessRevision(IEnumerable<(string Kind, string Name)> rows) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(rows.Select(row => new[] { row.Kind, row.Name }).OrderBy(row => row[0], StringComparer.Ordinal).ThenBy(row => row[1], StringComparer.Ordinal))));

    /// <summary>
    /// Fetches module rules (tagged 0) and menu rules (tagged 1) in one round trip with UNION ALL.
    /// Each kind is capped separately at 10000. The resolved result is cached in
    /// _sessionModuleAccess and reused only when database, user, profile, catalog source revision
    /// and the exact rule list all match. Both parameters are bound because the combined query may
    /// reference either.
    /// </summary>
    private async Task<ModuleAccessSnapshot> ReadSessionModuleAccess(DbConnection c, DbTransaction? tx, string db, string user, string profile, ModuleAccessCatalog catalog, CancellationToken ct)
    {
        var schema = await ReadUtilityColumnsAsync(c, tx, db, "dk_permopt", ct).ConfigureAwait(false);
        if (schema.Count == 0) { _sessionModuleAccess = null; return ModuleAccessSnapshot.Empty; }
        if (!HasAccessColumns(schema)) throw AccessProfileInvalid();
        var sql = $"SELECT 0,nm_o,nw_o FROM ({ModuleAccessSelect(db)}) AS module_rules " +
            $"UNION ALL SELECT 1,nm_o,nw_o FROM ({MenuAccessSelect(db)}) AS menu_rules";
        await using var command = Command(c, tx, sql);
        BusinessDb.AddWithValue(command.Parameters, "@profile", profile);
        BusinessDb.AddWithValue(command.Parameters, "@user", user);
        var rules = new List<(int Kind, string Name, string State)>();
        var moduleCount = 0;
        var menuCount = 0;
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            var kind = reader.GetInt32(0);
            // The counter for the row's own kind is incremented and tested. Example: 10001 module
            // rows fail even if there are no menu rows.
            if ((kind == 0 ? ++moduleCount : ++menuCount) > 10000) throw AccessProfileInvalid();
            rules.Add((kind, LoginText(reader.GetValue(1)), LoginText(reader.GetValue(2))));
        }
        await reader.DisposeAsync().ConfigureAwait(false);
        // No rules means no restrictions. The session cache is cleared so stale access cannot be
        // reused later.
        if (rules.Count == 0) { _sessionModuleAccess = null; return ModuleAccessSnapshot.Empty; }
        var source = catalog.CurrentSourceRevision();
        if (_sessionModuleAccess is { } cached && cached.Database == db && cached.User == user &&
            cached.Profile == profile && cached.Source == source && cached.Rules.SequenceEqual(rules))
        {
            using (OperationTrace.Measure("database.access-profile-cache-hit")) return cached.Access;
        }
        // Module rules are resolved first. Menu rules are then layered on top of that result
        // through ResolveMenuAccess, using only their nw_o values.
        var access = moduleCount == 0 ? ModuleAccessSnapshot.Empty : catalog.Resolve(HiddenModuleNames(rules.Where(row => row.Kind == 0).Select(row => (row.Name.ToLowerInvariant(), row.State))));
        if (menuCount > 0) access = catalog.ResolveMenuAccess(access, rules.Where(row => row.Kind == 1).Select(row => row.State));
        _sessionModuleAccess = new(db, user, profile, source, rules, access);
        return access;
    }

    /// <summary>
    /// Sets _moduleAccess for the given transaction. Unless fresh is set, a snapshot already cached
    /// for this transaction with the same database and user is reused. The single-query session
    /// path is used only for a transaction with a read authorization on a MySqlConnection. Every
    /// other case queries module and menu rows separately.
    /// </summary>
    private async Task RefreshModuleAccess(DbConnection c, DbTransaction? tx, string db, string user, CancellationToken ct, bool fresh = false)
    {
        if (_moduleAccessCatalog is null) { _moduleAccess = ModuleAccessSnapshot.Empty; return; }
        if (!fresh && _moduleAccessSnapshots.TryGetValue(tx!, out var cached) &&
            cached.Database == db && cached.User == user)
        {
            _moduleAccess = cached.Access;
            return;
        }
        var profile = await ModuleConfigurationUser(c, tx, db, user, ct).ConfigureAwait(false);
        if (!fresh && ReadAuthorizations.TryGetValue(tx!, out _) && c is MySqlConnection)
        {
            _moduleAccess = await ReadSessionModuleAccess(c, tx, db, user, profile, _moduleAccessCatalog, ct).ConfigureAwait(false);
        }
        else
        {
            var rows = await ModuleAccessRows(c, tx, db, profile, ct).ConfigureAwait(false);
            _moduleAccess = rows.Count == 0 ? ModuleAccessSnapshot.Empty : _moduleAccessCatalog.Resolve(HiddenModuleNames(rows));
            var menuRows = await MenuAccessRows(c, tx, db, user, profile, ct).ConfigureAwait(false);
            if (menuRows.Count > 0) _moduleAccess = _moduleAccessCatalog.ResolveMenuAccess(_moduleAccess, menuRows.Select(row => row.Item2));
        }
        // Any earlier entry for this transaction is removed before Add, so the new snapshot
        // replaces it rather than colliding with it.
        _moduleAccessSnapshots.Remove(tx!);
        _moduleAccessSnapshots.Add(tx!, new(db, user, _moduleAccess));
    }

    /// <summary>
    /// A null user falls back to the administration user's id.
    /// </summary>
    public Task<ModuleAccessState> ModuleAccessSettingsAsync(string user, CancellationToken ct) =>
        AdministrationQueryAsync(null, async (c, tx, info, token) =>
            await ModuleAccessSettings(c, tx, info, user ?? AdministrationUser.Id, token).ConfigureAwait(false), ct);

    /// <summary>
    /// Builds the settings view for one user. The user must be a positive numeric id and must
    /// appear in the first 2000 dk_users rows ordered by login. Each catalog module is flagged
    /// hidden by a case-insensitive match against the expanded permission rows. The returned
    /// revision must accompany a later save.
    /// </summary>
    private async Task<ModuleAccessState> ModuleAccessSettings(DbConnection c, DbTransaction? tx, ConnectionInfo info, string user, CancellationToken ct)
    {
        if (_moduleAccessCatalog is null || !long.TryParse(user, out var userId) || userId <= 0) throw AccessProfileInvalid();
        var people = new List<ModuleAccessPerson>();
        // LIMIT 2001 with the 2000 check turns an oversized user table into an error instead of a
        // truncated list.
        await using (var command = Command(c, tx, "SELECT id,login FROM " + Qualified(info.Database, "dk_users") + " ORDER BY login,id LIMIT 2001"))
        await using (var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false))
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                if (people.Count >= 2000) throw AccessProfileInvalid();
                people.Add(new ModuleAccessPerson(LoginText(reader.GetValue(0)), LoginText(reader.GetValue(1))));
            }
        if (!people.Any(person => person.Id == user)) throw AccessProfileInvalid();
        var profile = await ModuleConfigurationUser(c, tx, info.Database, user, ct).ConfigureAwait(false);
        var rows = await ModuleAccessRows(c, tx, info.Database, profile, ct).ConfigureAwait(false);
        var hidden = HiddenModuleNames(rows).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var modules = _moduleAccessCatalog.Modules()
            .Select(module => new ModuleAccessEntry(module.Item1, module.Item2, hidden.Contains(module.Item1), _moduleAccessCatalog.MainTables(module.Item1)))
            .ToArray();
        return new ModuleAccessState(AdministrationConnectionId(info), user, profile, ModuleAccessRevision(rows), people, modules);
    }

    public Task<ModuleAccessState> SaveModuleAccessAsync(IConfiguration configuration, ModuleAccessRequest request, CancellationToken ct)
    {
        // NumberStyles.None rejects signs and surrounding whitespace, so "+5" or " 5" fails. Every
        // hidden module name must be non-null, at most 128 characters and a valid form identifier.
        // All of this runs before any database work.
        if (request is null || string.IsNullOrWhiteSpace(request.ConnectionId) || request.ConnectionId.Length > 64 || !long.TryParse(request.UserId, NumberStyles.None, CultureInfo.InvariantCulture, out var userId) || userId <= 0 || !long.TryParse(request.ConfigurationUserId, NumberStyles.None, CultureInfo.InvariantCulture, out var profileId) || profileId <= 0 || request.Revision is not { Length: 64 } || request.HiddenModules is null || request.HiddenModules.Count > 2000 || request.HiddenModules.Any(module => module is null || module.Length > 128 || !Forms.FormCatalog.ValidIdentifier(module)))
            throw new ApiException(400, "module_access_invalid", "Wybierz poprawnego użytkownika, profil i moduły bieżącego połączenia.");
        // The whole save runs in one ReadCommitted transaction, so the deletes and inserts commit
        // or roll back together.
        return MutateAsync(configuration, async (c, tx, info, token) =>
        {
            // Rejects requests built against a different connection generation than the one
            // currently open.
            RequireAdministrationGeneration(info, request.ConnectionId);
            await RequireAdministrationIdentityAsync(c, tx, info, token).ConfigureAwait(false);
            if (_moduleAccessCatalog is null) throw AccessProfileInvalid();
            var known = _moduleAccessCatalog.Modules().Select(module => module.Item1).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (request.HiddenModules.Any(module => !known.Contains(module))) throw AccessProfileInvalid();
            // FOR UPDATE locks the user row until commit, so the user's profile assignment cannot
            // change between this read and the write.
            await using (var target = Command(c, tx, "SELECT id FROM " + Qualified(info.Database, "dk_users") + " WHERE id=@id FOR UPDATE"))
            {
                BusinessDb.AddWithValue(target.Parameters, "@id", request.UserId);
                if (await target.ExecuteScalarAsync(token).ConfigureAwait(false) is null) throw AccessProfileInvalid();
            }
            var profile = await ModuleConfigurationUser(c, tx, info.Database, request.UserId, token).ConfigureAwait(false);
            // The client saw the profile in ModuleAccessSettings. If it has changed since, the
            // hidden list was chosen for another profile, so the save is refused.
            if (profile != request.ConfigurationUserId) throw new ApiException(409, "module_access_changed", "Profil użytkownika zmienił się. Otwórz ustawienia ponownie.");
            // The profile row is locked too, since the permission rows written below belong to it.
            await using (var target = Command(c, tx, "SELECT id FROM " + Qualified(info.Database, "dk_users") + " WHERE id=@id FOR UPDATE"))
            {
                BusinessDb.AddWithValue(target.Parameters, "@id", profile);
                if (await target.ExecuteScalarAsync(token).ConfigureAwait(false) is null) throw AccessProfileInvalid();
            }
            var rows = await ModuleAccessRows(c, tx, info.Database, profile, token).ConfigureAwait(false);
            // The revision is computed the same way as in ModuleAccessSettings. Any change to the
            // profile's rows since the client loaded them makes the hashes differ.
            if (ModuleAccessRevision(rows) != request.Revision) throw new ApiException(409, "module_access_changed", "Inny zapis zmienił dostęp do modułów. Odśwież ustawienia.");
            var schema = await ReadUtilityColumnsAsync(c, tx, info.Database, "dk_permopt", token).ConfigureAwait(false);
            if (new[] { "id_u", "nm_o", "nw_o", "nw_i" }.Any(field => !schema.ContainsKey(field))) throw AccessProfileInvalid();
            // The engine must pass IsTransactionalTable, because the deletes and inserts below
            // rely on transaction rollback to stay all-or-nothing.
            await using (var engine = Command(c, tx, "SELECT ENGINE FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA=@db AND TABLE_NAME='dk_permopt'"))
            {
                BusinessDb.AddWithValue(engine.Parameters, "@db", info.Database);
                if (!BusinessDb.IsTransactionalTable(Convert.ToString(await engine.ExecuteScalarAsync(token).ConfigureAwait(false)))) throw new ApiException(422, "module_access_engine", "Zapis praw modułów wymaga tabeli dk_permopt InnoDB.");
            }
            // Only rows that affect modules known to the catalog are deleted: 'moduleaccess' rows
            // naming a known module, and other rows whose legacy mapping reaches one. Rows for
            // modules outside the catalog stay. Distinct avoids repeated deletes, and one delete
            // removes every duplicate of its row.
            foreach (var row in rows.Distinct().Where(row => row.Kind == "moduleaccess" ? known.Contains(row.Name) : _moduleAccessCatalog.LegacyModules(row.Name).Any(known.Contains)))
            {
                await using var delete = Command(c, tx, "DELETE FROM " + Qualified(info.Database, "dk_permopt") + " WHERE id_u=@user AND nm_o=@kind AND nw_o=@name AND nw_i=1");
                BusinessDb.AddWithValue(delete.Parameters, "@user", profile); BusinessDb.AddWithValue(delete.Parameters, "@kind", row.Kind); BusinessDb.AddWithValue(delete.Parameters, "@name", row.Name);
                await delete.ExecuteNonQueryAsync(token).ConfigureAwait(false);
            }
            // Duplicates are dropped case-insensitively, so "Sales" and "sales" produce one row
            // with the first spelling.
            foreach (var module in request.HiddenModules.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                _moduleAccessCatalog.MainTables(module);
                await using var insert = Command(c, tx, "INSERT INTO " + Qualified(info.Database, "dk_permopt") + "(id_u,nm_o,nw_o,nw_i) VALUES(@user,'moduleaccess',@module,1)");
                BusinessDb.AddWithValue(insert.Parameters, "@user", profile); BusinessDb.AddWithValue(insert.Parameters, "@module", module);
                await insert.ExecuteNonQueryAsync(token).ConfigureAwait(false);
            }
            // The state is re-read inside the same transaction, so the caller receives the new
            // revision for its next save.
            var result = await ModuleAccessSettings(c, tx, info, request.UserId, token).ConfigureAwait(false);
            return result;
        }, true, ct, IsolationLevel.ReadCommitted);
    }

    /// <summary>
    /// Accepts the target only while a pending native editor grant exists and passes its own
    /// validation. The grant's owner must match the current connection time, logged-in user, login
    /// time, branch, module, form and record. A target that carries a SourceIdentity is also
    /// refused, and any mismatch yields 409.
    /// </summary>
    private void ValidateNativeAttachment(AttachmentTarget target, ConnectionInfo info)
    {
        if (target.NativeEditor is not { } grant) throw new ApiException(409, "attachment_editor_expired", "Brakuje oczekującego okna załącznika.");
        grant.Validate();
        var login = _applicationSession;
        var expected = grant.Owner;
        if (login is null ||
            info.ConnectedAt != expected.ConnectedAt ||
            login.User.Id != expected.UserId ||
            login.LoggedInAt != expected.LoggedInAt ||
            login.Branch?.Id != expected.BranchId ||
            target.Module != expected.Module ||
            target.FormKey != expected.FormKey ||
            target.RecordId != expected.RecordId ||
            target.SourceIdentity is not null)
            throw new ApiException(409, "attachment_editor_expired", "Połączenie, użytkownik albo właściciel załącznika zmienił się.");
    }
}
