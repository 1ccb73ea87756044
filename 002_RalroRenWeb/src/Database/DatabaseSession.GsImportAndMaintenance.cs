/*
 * Covers three jobs on the database session. The first is binding and checking legacy creator
 * projects, whose structure XML is hashed into a revision. The second is a two-step GS file
 * import: ReviewGsImportAsync builds per-file state and an HMAC token over it, and
 * ApplyGsImportAsync rebuilds the same state and replaces the ready files only if the token still
 * matches. The third is the module lifecycle: it stores callbacks, reports status and runs quick
 * maintenance or a maintenance save. Lifecycle entry points hold _gate for their whole run and
 * first confirm that the current connection and login still match the caller.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Concurrent;
using System.Data;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Mail;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.Globalization;
using System.Net.Security;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Pascal;
using RalroRen.Web.Creator;
using RalroRen.Web.Forms;
using RalroRen.Web.Schema;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Tools;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;
using ExcelDataReader;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Finds the published creator project whose own_table is this table and whose owner is the
    /// current user, reads its design, and returns a binding carrying the design id, name and a
    /// revision hash of its structure.
    /// </summary>
    internal Task<LegacyCreatorRecordSource> ResolveLegacyCreatorRecordAsync(string table, CancellationToken ct)
        => QueryAsync(async (c, tx, info, token) =>
        {
            var identity = await RequireLegacyCreatorOwner(c, tx, info, null, token);
            await RequireTableAllowedAsync(table, token, true);
            var catalog = Qualified(info.Database, "dk_creator");
            // The BINARY comparison makes the match exact in case and bytes, so a project for
            // "orders" is not returned when "Orders" is asked for.
            await using var command = Command(c, tx, $"SELECT p.id FROM {catalog} p WHERE p.own_table=@table AND BINARY p.own_table=BINARY @table AND p.add_id_users=@owner AND {LegacyPublishedTable(catalog)}");
            BusinessDb.AddWithValue(command.Parameters, "@table", table); BusinessDb.AddWithValue(command.Parameters, "@owner", identity.UserId);
            // An empty id is treated as no matching project for this user.
            var id = LoginText(await command.ExecuteScalarAsync(token));
            if (id.Length == 0) throw new ApiException(404, "creator_legacy_missing", "Formularz projektu jest niedostępny dla bieżącego użytkownika.");
            var design = await ReadOwnedCreatorDesign(c, tx, info, identity, id, false, token);
            var structure = LegacyCreatorXml.Structure(design);
            return new LegacyCreatorRecordSource(new LegacyCreatorRecordBinding(design.Id, design.Name, CreatorRecordRevision(structure)), structure);
        }, ct);
    /// <summary>
    /// Rechecks a binding handed out earlier, before a record is read or written, and passes write
    /// on to ReadOwnedCreatorDesign. A renamed design or a changed structure gives 409 so the
    /// client reopens the record instead of using a stale layout.
    /// </summary>
    internal async Task RequireLegacyCreatorRecordAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, LegacyCreatorRecordBinding binding, CancellationToken ct, bool write)
    {
        var identity = await RequireLegacyCreatorOwner(c, tx, info, null, ct);
        await RequireTableAllowedAsync(binding.Table, ct, true);
        var design = await ReadOwnedCreatorDesign(c, tx, info, identity, binding.Project, write, ct);
        if (design.Name != binding.Table || CreatorRecordRevision(LegacyCreatorXml.Structure(design)) != binding.Revision)
            throw new ApiException(409, "creator_legacy_changed", "Definicja projektu zmieniła się. Otwórz rekord ponownie.");
    }
    /// <summary>
    /// The revision is the uppercase hex SHA-256 of the structure XML serialized without
    /// formatting, so it is always 64 characters and changes whenever the serialized structure
    /// changes.
    /// </summary>
    private static string CreatorRecordRevision(XDocument document) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(document.ToString(SaveOptions.DisableFormatting))));
    internal Task<SchemaPlan> PlanLegacyCreatorStructureAsync(XmlSchemaPlanner planner, string scope, string id, CancellationToken ct)
        => QueryAsync(async (c, tx, info, token) =>
        {
            // Planning reads the design without the lock flag and compares the compiled definition
            // against a snapshot of the live schema.
            var definition = await ReadLegacyCreatorStructure(c, tx, info, planner, scope, id, token);
            var snapshot = await SchemaCoordinator.SnapshotForPlanAsync(c, info.Database, definition, token, tx);
            return XmlSchemaPlanner.BuildPlan(definition, snapshot, info.Database, false);
        }, ct);
    internal Task<LegacyCreatorStructureResult> ApplyLegacyCreatorStructureAsync(
        IConfiguration configuration, XmlSchemaPlanner planner, string id, LegacyCreatorStructureRequest request, CancellationToken ct)
    {
        // The id is parsed before the scope and fingerprint checks, so a malformed id fails first.
        var project = ParseLegacyCreatorId(id);
        if (string.IsNullOrWhiteSpace(request.Scope)) throw new ApiException(409, "creator_session", "Sesja zmieniła się. Otwórz kreator ponownie.");
        // The fingerprint must be exactly 64 uppercase hex digits, the same shape ToHexString
        // produces; a lowercase or shorter value is rejected with 400 before any database work.
        var fingerprint = request.Fingerprint; if (fingerprint == null || fingerprint.Length != 64 || !request.Fingerprint.All(char.IsAsciiHexDigitUpper)) throw new ApiException(400, "schema_fingerprint", "Najpierw przygotuj i przejrzyj plan struktury projektu.");
        // The structure is applied outside a transaction, since schema changes commit on their own;
        // the checkpointed apply rereads the design and refuses one that changed.
        return MutateAsync(configuration, (c, _, info, token) =>
            InitializeLegacyCreatorStructureAsync(request, c, info, token, planner, id, project, configuration),
            false, ct, IsolationLevel.ReadCommitted);
    }
    /// <summary>
    /// Compiles a design into a schema definition under the "99_creator" name. The physical table
    /// name must already be lowercase: "orders" passes, while "Orders" gives 422.
    /// </summary>
    private async Task<SchemaDefinition> ReadLegacyCreatorStructure(DbConnection c, DbTransaction? tx, ConnectionInfo info, XmlSchemaPlanner planner, string scope, string id, CancellationToken ct, bool lockDesign = false)
    {
        var identity = await RequireLegacyCreatorOwner(c, tx, info, scope, ct);
        var design = await ReadOwnedCreatorDesign(c, tx, info, identity, id, lockDesign, ct);
        await RequireTableAllowedAsync(design.Name, ct, true);
        if (design.Name != design.Name.ToLowerInvariant()) throw new ApiException(422, "creator_legacy_schema", "Nazwa fizyczna tabeli projektu musi być zapisana małymi literami.");
        return planner.CompileGenerated("99_creator", LegacyCreatorXml.Structure(design));
    }
    /// <summary>
    /// A review that finds the GS schema or engine unusable still returns previews, each with zero
    /// existing rows and status "preview", plus the error message but no token. Otherwise a token
    /// is issued only when at least one file is ready.
    /// </summary>
    internal Task<GsImportReview> ReviewGsImportAsync(IReadOnlyList<GsImportUpload> files, string source, CancellationToken ct)
        => QueryAsync(async (c, tx, info, token) =>
        {
            await RequireAdministrationIdentityAsync(c, tx, info, token, false);
            try { await RequireGsTables(c, tx, info, files, token); }
            catch (ApiException exception) when (exception.Code is "workspace_schema" or "workspace_engine")
                { return new GsImportReview(files.Select(file => FormService.GsPreview(file.File, 0, "preview")).ToArray(), null, exception.Message); }
            var state = await GsState(c, tx, info, files, token);
            return new GsImportReview(state.Select(file => FormService.GsPreview(file.Upload.File, file.Existing, file.Status)).ToArray(), state.Any(file => file.Status == "ready") ? GsReview(info, state, source) : null);
        }, ct);
    /// <summary>
    /// Apply repeats the schema check and the state read inside a serializable transaction. It
    /// accepts only the exact token from review and needs at least one ready file.
    /// </summary>
    internal Task<object> ApplyGsImportAsync(IConfiguration? configuration, IReadOnlyList<GsImportUpload> files, string review, string source, CancellationToken ct)
        => MutateAsync<object>(configuration, async (c, transaction, info, token) =>
        {
            var tx = transaction;
            await RequireAdministrationIdentityAsync(c, tx, info, token, false);
            await RequireGsTables(c, tx, info, files, token);
            var state = await GsState(c, tx, info, files, token);
            if (GsReview(info, state, source) != review || state.All(file => file.Status != "ready")) throw new ApiException(409, "gs_review_changed", "Pliki, sesja lub dane GS zmieniły się. Sprawdź pliki ponownie.");
            var imported = 0; var records = 0;
            // Only ready files are replaced; empty and current files are skipped but still count
            // toward the token. Two ready files with 10 and 5 rows return imported 2, records 15.
            foreach (var file in state.Where(file => file.Status == "ready"))
            {
                await ReplaceGsFile(c, tx, info, file, token);
                imported++; records += file.Upload.File.Rows.Count;
            }
            return new { imported, records };
        }, true, ct, IsolationLevel.Serializable);
    /// <summary>
    /// The journal must have id, plik and modyf, an integer id, a datetime or timestamp modyf, and
    /// a primary key of exactly id. Each target table must have the union of its files' first-row
    /// keys plus plik.
    /// </summary>
    private async Task RequireGsTables(DbConnection c, DbTransaction? tx, ConnectionInfo info, IReadOnlyList<GsImportUpload> files, CancellationToken ct)
    {
        var journal = await WorkspaceSchema(c, tx, info, GsJournal, ["id", "plik", "modyf"], ct, true);
        if (!IntegerType(journal["id"].Type) || journal["modyf"].Type is not ("datetime" or "timestamp") || !(await ReadPrimaryKeyAsync(c, tx, info.Database, GsJournal, ct)).SequenceEqual(["id"]))
            throw GsSchemaChanged(GsJournal);
        RequireLegacyTextWriteAccess(journal, GsJournal);
        // Files are grouped by table, so each target table's schema is read once even when several
        // uploads go to it.
        foreach (var group in files.GroupBy(file => file.File.Table, StringComparer.Ordinal))
            RequireLegacyTextWriteAccess(await WorkspaceSchema(c, tx, info, group.Key,
                [.. group.SelectMany(file => file.File.Rows.FirstOrDefault()?.Keys ?? []).Append("plik").Distinct(StringComparer.Ordinal)], ct, true), group.Key);
    }

    /// <summary>
    /// An imported GS file is replaced by its name: plik is written and matched as text, so the
    /// column must hold text in the journal and in every target table.
    /// </summary>
    private static void RequireLegacyTextWriteAccess(IReadOnlyDictionary<string, UtilityColumn> schema, string table)
    {
        // A missing plik column or a non-text one counts as a changed schema and stops the whole
        // import.
        if (!schema.TryGetValue("plik", out var file) || !TextType(file.Type)) throw GsSchemaChanged(table);
    }

    private static ApiException GsSchemaChanged(string table) => new(422, "gs_import_schema",
        $"Tabela {table} nie ma struktury wymaganej przez import GS. Nie zaimportowano plików.");

    /// <summary>
    /// Files are taken in ordinal name order, so the state list, and with it the token, does not
    /// depend on the order of the uploads.
    /// </summary>
    private static async Task<List<GsFileState>> GsState(DbConnection c, DbTransaction? tx, ConnectionInfo info, IReadOnlyList<GsImportUpload> files, CancellationToken ct)
    {
        var state = new List<GsFileState>();
        foreach (var upload in files.OrderBy(file => file.File.Name, StringComparer.Ordinal))
        {
            long? id = null; DateTime? modified = null;
            // The stored name is lowercased and compared byte-exact to the upload name, so a
            // journal "ABC.gs" matches the upload "abc.gs" but not "ABC.gs". LIMIT 2 is enough to
            // detect a duplicate entry.
            await using (var journal = Command(c, tx, $"SELECT id,modyf FROM {Qualified(info.Database, GsJournal)} WHERE BINARY LOWER(plik)=BINARY @file LIMIT 2"))
            {
                BusinessDb.AddWithValue(journal.Parameters, "@file", upload.File.Name);
                await using var row = await journal.ExecuteReaderAsync(ct);
                if (await row.ReadAsync(ct))
                {
                    id = row.GetInt64(0); modified = row.IsDBNull(1) ? null : row.GetDateTime(1);
                    if (await row.ReadAsync(ct)) throw new ApiException(422, "gs_journal_duplicate", $"Plik {upload.File.Name} ma kilka wpisów w dzienniku GS.");
                }
            }
            // Counts the rows the file contributed earlier, using the same name rule as the
            // journal lookup; this count appears in the preview and is part of the token.
            await using var count = Command(c, tx, $"SELECT COUNT(*) FROM {Qualified(info.Database, upload.File.Table)} WHERE BINARY LOWER(plik)=BINARY @file");
            BusinessDb.AddWithValue(count.Parameters, "@file", upload.File.Name);
            var existing = Convert.ToInt32(await count.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
            // A file with no rows is "empty". A file whose journal entry has a date that the
            // upload is not later than is "current", and an equal time also gives "current". A
            // missing journal entry or a null modyf gives "ready".
            var status = upload.File.Rows.Count == 0 ? "empty"
                : modified != null && !(upload.Modified > modified) ? "current" : "ready";
            state.Add(new GsFileState(upload, id, modified, existing, status));
        }
        return state;
    }
    /// <summary>
    /// Builds the review token as an HMAC-SHA256 under _gsReviewKey. It covers the JSON of the
    /// workspace scope, the source and, for each file, its name, table, digest, upload time,
    /// journal id and time and existing row count.
    /// </summary>
    private string GsReview(ConnectionInfo info, IReadOnlyList<GsFileState> files, string source)
    {
        var value = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Scope = WorkspaceScope(info), source,
            Files = files.Select(file => new { file.Upload.File.Name, file.Upload.File.Table, file.Upload.Digest, file.Upload.Modified, file.JournalId, JournalModified = file.Modified, file.Existing })
        });
        // Any change between review and apply alters the hash and makes apply refuse with 409.
        // That includes another session scope, a different file digest, a journal update or rows
        // added for the file.
        return Convert.ToHexString(HMACSHA256.HashData(_gsReviewKey, value));
    }

    /// <summary>
    /// Deletes every row previously imported under this file name, inserts the new rows and then
    /// writes the journal. It is called only for ready files, so Rows[0] exists.
    /// </summary>
    private static async Task ReplaceGsFile(DbConnection c, DbTransaction? tx, ConnectionInfo info, GsFileState state, CancellationToken ct)
    {
        var file = state.Upload.File;
        var target = Qualified(info.Database, file.Table);
        await using (var delete = Command(c, tx, $"DELETE FROM {target} WHERE BINARY LOWER(plik)=BINARY @file"))
        { BusinessDb.AddWithValue(delete.Parameters, "@file", file.Name); await delete.ExecuteNonQueryAsync(ct); }
        // Column names come from the first row and every row is read by those same keys.
        var columns = file.Rows[0].Keys.ToArray();
        // 600 rows become chunks of 250, 250 and 100 rows, each sent as one multi-row INSERT.
        foreach (var chunk in file.Rows.Chunk(250))
        {
            // The text is set after the parameters are added, because each parameter name is taken
            // from the running count. With three columns the first chunk uses @p0 to @p749.
            await using var insert = Command(c, tx, "");
            var rows = new List<string>();
            foreach (var row in chunk)
            {
                var names = new string[columns.Length];
                for (var i = 0; i < columns.Length; i++)
                { names[i] = "@p" + insert.Parameters.Count; BusinessDb.AddWithValue(insert.Parameters, names[i], row[columns[i]]); }
                rows.Add("(" + string.Join(',', names) + ")");
            }
            insert.CommandText = $"INSERT INTO {target} ({string.Join(',', columns.Select(Identifier))}) VALUES " + string.Join(',', rows);
            await insert.ExecuteNonQueryAsync(ct);
        }
        var gsJournal = Qualified(info.Database, GsJournal);
        // A file without a journal id gets a new journal row; otherwise its existing row is
        // updated, and plik is rewritten with the upload name.
        await using var update = Command(c, tx, state.JournalId == null
            ? $"INSERT INTO {gsJournal} (plik,modyf) VALUES (@file,@modified)"
            : $"UPDATE {gsJournal} SET plik=@file,modyf=@modified WHERE id=@id");
        BusinessDb.AddWithValue(update.Parameters, "@file", file.Name);
        BusinessDb.AddWithValue(update.Parameters, "@modified", state.Upload.Modified);
        if (state.JournalId != null) BusinessDb.AddWithValue(update.Parameters, "@id", state.JournalId.Value);
        await update.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Each Register method stores a single callback, and a later call replaces the earlier one.
    /// </summary>
    internal void RegisterAutomaticSqlBackup(Func<DbConnectionRequest, ConnectionInfo, CancellationToken, Task<string>> backup)
        => _automaticBackup = backup;

    public void RegisterLifecycleConfirmation(Func<IReadOnlyList<object>, int> confirmation)
        => _lifecycleConfirm = confirmation;

    public void RegisterLifecycleNotification(Action<PascalMessage> notification)
        => _lifecycleNotify = notification;

    public void RegisterLifecycleProgress(Action<ModuleLifecycleProgress> progress)
        => _lifecycleProgress = progress;

    /// <summary>
    /// The snapshot is taken under _gate, so it is not read while a lifecycle run that holds the
    /// gate is changing it.
    /// </summary>
    public async Task<DatabaseLifecycleStatus> GetLifecycleStatusAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try { return new DatabaseLifecycleStatus(_lifecycleReady, _cronState, _lifecycleExecutions.ToArray()); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns false rather than throwing in these cases: configuration or startup is missing,
    /// ModuleLifecycleEnabled is false (it defaults to true), or write permission fails.
    /// </summary>
    private bool LifecycleTargetAllowed(ConnectionInfo info, ModuleLifecycleEvent? operation = null)
    {
        if (_schemaConfiguration == null || _startup == null || !_schemaConfiguration.GetValue("ModuleLifecycleEnabled", true)) return false;
        try { RequireWritePermission(_schemaConfiguration, info, true); }
        catch (ApiException) { return false; }
        // Quick maintenance and maintenance save are allowed outright when server write
        // permissions are in use.
        if ((operation is ModuleLifecycleEvent.QuickMaintenance or ModuleLifecycleEvent.MaintenanceSave) && UsesServerWritePermissions(_schemaConfiguration)) return true;
        // && binds tighter than ||, so a locally created target passes alone. Otherwise host (any
        // case), port and database (exact case) must all match configuration. A missing
        // ModuleLifecyclePort is compared as -1.
        return IsCreatedLocalTarget(info.Host, info.Port, info.Database, info.Username)
            || string.Equals(info.Host, _schemaConfiguration["ModuleLifecycleHost"], StringComparison.OrdinalIgnoreCase)
                && info.Port == _schemaConfiguration.GetValue("ModuleLifecyclePort", -1)
                && string.Equals(info.Database, _schemaConfiguration["ModuleLifecycleDatabase"], StringComparison.Ordinal);
    }

    internal async Task<DatabaseLifecycleExecution> ExecuteQuickMaintenanceAsync(string connectionId, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // The connection id must name the current connection, so a request prepared against an
            // earlier connection fails with 409.
            if (_connectionInfo is not { } info || _applicationSession is not { } identity || ConnectionId(info) != connectionId)
                throw new ApiException(409, "quick_maintenance_connection", "Połączenie zmieniło się przed uruchomieniem konserwacji.");
            RequireMaintenanceAccess(info);
            return await ExecuteLifecycleAsync(ModuleLifecycleEvent.QuickMaintenance, identity, ct);
        }
        finally { _gate.Release(); }
    }

    internal async Task<DatabaseLifecycleExecution> ExecuteMaintenanceSaveAsync(FormSessionScope scope, XmlForm form, IReadOnlyDictionary<string, string> values, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // The scope must equal one built from the current connection time, user, branch, login
            // time and the form's module and key with "0". Any change of login or connection
            // rejects the save.
            if (_connectionInfo is not { } info || _applicationSession is not { } identity
                || scope != new FormSessionScope(info.ConnectedAt, identity.User.Id, identity.Branch?.Id, identity.LoggedInAt, form.Module, form.Key, "0"))
                throw new ApiException(409, "form_session_scope", "Połączenie lub użytkownik zmienił się przed zapisem konserwacji.");
            RequireMaintenanceAccess(info);
            // A form without a quick-maintenance caption is refused before the lifecycle runs.
            if (string.IsNullOrWhiteSpace(SourceMaintenanceTableRebuild.QuickCaption(form)))
                throw SourceMaintenanceTableRebuild.Invalid("Brakuje oryginalnego formularza szybkiej konserwacji.");
            return await ExecuteLifecycleCoreAsync(ModuleLifecycleEvent.MaintenanceSave, identity, ct, [],
                new MaintenanceSaveSource(form, SourceMaintenanceTableRebuild.DesktopSaveValues(form, values)), null);
        }
        finally { _gate.Release(); }
    }

    private void RequireMaintenanceAccess(ConnectionInfo info)
    {
        // The developer license, schema configuration and synchronization service must all be
        // present. The target must pass the quick-maintenance lifecycle check and allow
        // administration writes, and SchemaSynchronizationEnabled (default true) must hold;
        // failing any of these gives 403.
        if (_licenses?.DeveloperEnabled != true || _schemaConfiguration == null || _moduleSchemaSynchronization == null
            || !LifecycleTargetAllowed(info, ModuleLifecycleEvent.QuickMaintenance) || !AdministrationWriteAllowed(_schemaConfiguration, info)
            || !_schemaConfiguration.GetValue("SchemaSynchronizationEnabled", true))
            throw new ApiException(403, "quick_maintenance_access", "Szybka konserwacja wymaga trybu developera i bazy dopuszczonej do odbudowy.");
    }

    /// <summary>
    /// Passes the given arguments on with neither a maintenance-save source nor the last extra
    /// value.
    /// </summary>
    private Task<DatabaseLifecycleExecution> ExecuteLifecycleAsync(ModuleLifecycleEvent operation, ApplicationLoginResult identity, CancellationToken ct, params object[] args)
        => ExecuteLifecycleCoreAsync(operation, identity, ct, args, null, null);
}
