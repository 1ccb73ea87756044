/*
 * Gathers the session operations behind the PrestaShop order import and the RAG prototype for case
 * records. An order page is imported inside a read-committed mutation; RunPrestaOrderPageAsync
 * runs the Pascal hook import_presta against the mutation's connection and reads the added and
 * visible counts back from the script host. Every RAG entry point taking a RagScope runs inside an
 * administration query or operation and first confirms, through RagExpected, that the scope still
 * matches the connection, user and login time. Writes also pass RagRequireWrite. Storage readiness
 * is judged by whether six named tables exist.
 */
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Attachments;
using RalroRen.Web.Pascal;
using RalroRen.Web.Rag;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Fingerprints the workspace together with every key/value pair of the given profile sections,
    /// giving a 64-character uppercase hex SHA-256 of the JSON. Pairs are sorted by key with an
    /// ordinal comparison, so configuration enumeration order does not change the hash. Because
    /// OrderBy is stable, equal keys from different profiles keep their profile order.
    /// </summary>
    private string PrestaOrderScope(ConnectionInfo info, IConfigurationSection[] profiles) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            Workspace = WorkspaceScope(info),
            Profiles = profiles.SelectMany(profile => profile.AsEnumerable())
                .OrderBy(pair => pair.Key, StringComparer.Ordinal).ToArray()
        })));
    /// <summary>
    /// Adds the Presta order import offer to the inspection when an approved profile exists.
    /// </summary>
    private Task<AddonSyncInspection> WithPrestaOrdersAsync(AddonSyncInspection inspection,
        DbConnection connection, DbTransaction transaction, ConnectionInfo info, bool hasRowStatus,
        CancellationToken ct) =>
        InspectPrestaOrderImportAsync(info, inspection, hasRowStatus, connection, transaction, ct);

    /// <summary>
    /// Imports one page of shop orders inside a read-committed mutation; the profile, scope and
    /// rights checks run in ApplyPrestaOrderPageAsync.
    /// </summary>
    internal Task<PrestaOrderPageResult> ImportPrestaOrderPageAsync(PrestaOrderPageRequest request,
        FormCatalog catalog, CancellationToken ct)
    {
        // Reading the field into a local means the value tested here is the same instance the
        // lambda later receives.
        var configuration = _schemaConfiguration;
        // Without schema configuration or startup state, the request fails with the 409 validation
        // error from PrestaImportUnavailable.
        if (configuration == null || _startup == null) throw PrestaImportUnavailable();
        // ReadCommitted is passed as the mutation's isolation level. The lambda hands the
        // mutation's connection, transaction and connection info to ApplyPrestaOrderPageAsync.
        return MutateAsync(configuration, (connection, transaction, info, token) =>
            ApplyPrestaOrderPageAsync(request, configuration, catalog, connection, transaction!, info, token),
            true, ct, IsolationLevel.ReadCommitted);
    }

    /// <summary>
    /// Runs the import hook for one form record and returns the page counts the script host
    /// collected. The hook must exist in the prepared script with exactly one argument and must be
    /// declared in unit extdb_scripts, compared case-insensitively. Otherwise a 422 is thrown
    /// before any script code runs.
    /// </summary>
    internal static async Task<PrestaOrderPageResult> RunPrestaOrderPageAsync(PascalPreparedScript script,
        XmlForm form, System.Xml.Linq.XDocument xml, DbConnection connection, DbTransaction transaction,
        ConnectionInfo info, IConfiguration configuration, PascalLoginIdentity identity, string id,
        LicenseStatus license, CancellationToken ct)
    {
        if (!script.Analysis.IsSupported ||
            !script.HookSignatures.TryGetValue(PrestaImport, out var signature) ||
            signature.ArgumentCount != 1 || !signature.UnitName.Equals("extdb_scripts", StringComparison.OrdinalIgnoreCase))
            throw new ApiException(422, "source_extdb_presta_hook",
                "W bieżących źródłach brakuje obsługiwanej procedury import_presta.");
        // The context runs in "Edit" mode for the form's table and record id. It carries the
        // caller's login identity and cancellation token into the script.
        var context = new PascalExecutionContext(new(), id, form.Table, "Edit")
        { LoginIdentity = identity, Cancellation = ct };
        // The cast throws InvalidCastException if the attached host is not an
        // InvoiceFormPascalHost. PrestaOrderPage is read from that concrete type.
        var host = (InvoiceFormPascalHost)InvoiceFormPascalHost.AttachSource(context, connection, transaction,
            info, form, xml, true, ct, license: license, configuration: configuration);
        // The record id is the hook's single argument, matching the ArgumentCount == 1 check
        // above.
        await script.ExecuteAsync(PrestaImport, context, id);
        // Completion of the script's native database work is verified before any counts are read.
        FormService.RequireCompletedNativeDatabase(context);
        var (added, visible) = host.Database.PrestaOrderPage;
        return new(added, visible);
    }

    // The extdb_scripts hook that imports one page of shop orders.
    private const string PrestaImport = "import_presta";

    /// <summary>
    /// A 409 flagged as a validation error; ImportPrestaOrderPageAsync throws it when configuration
    /// or startup state is missing.
    /// </summary>
    private static ApiException PrestaImportUnavailable() =>
        new(409, "source_extdb_presta_import_scope",
            "Zmieniono sesję lub zatwierdzony profil PrestaShop. Odśwież okno integracji.")
        { IsValidation = true };

    /// <summary>
    /// A scope is the triple of administration connection id, user id and login time. Nullable
    /// .Value throws InvalidOperationException when no login time is set.
    /// </summary>
    private RagScope RagIdentity(ConnectionInfo info) =>
        new(AdministrationConnectionId(info), AdministrationUser.Id, AdministrationLoggedInAt!.Value);

    private void RagExpected(ConnectionInfo info, RagScope scope)
    {
        // A null scope, or one that differs from the identity rebuilt for the current connection,
        // is rejected with 409 rag_scope_changed.
        if (scope is null || scope != RagIdentity(info))
            throw new ApiException(409, "rag_scope_changed", "Zmieniono bazę lub użytkownika. Otwórz panel AI ponownie.");
    }

    /// <summary>
    /// Example: ServerVersion "12.3.1-MariaDB" splits to "12.3.1", which parses as 12.3.1 and is at
    /// least 12.3, so true. "11.8.2-MariaDB" gives false. A bare "12" fails Version.TryParse, which
    /// needs major.minor, and also gives false. Protocol must equal "MariaDB" exactly.
    /// </summary>
    private static bool RagVersion(ConnectionInfo info) =>
        info.Protocol == "MariaDB" &&
        System.Version.TryParse(info.ServerVersion.Split('-')[0], out var version) &&
        version >= new System.Version(12, 3);

    private bool RagWriteAllowed(ConnectionInfo info) => IsCreatedLocalTarget(info.Host, info.Port,
        info.Database, info.Username) || (_schemaConfiguration?["SchemaSynchronizationMode"] ==
            "LocalTest" && info.Host == "127.0.0.1" && info.Database ==
            _schemaConfiguration["SchemaSynchronizationDatabase"] &&
            info.Port == _schemaConfiguration.GetValue("SchemaSynchronizationPort", -1));

    /// <summary>
    /// Throws 403 rag_private_database whenever RagWriteAllowed is false.
    /// </summary>
    private void RagRequireWrite(ConnectionInfo info)
    {
        if (!RagWriteAllowed(info))
            throw new ApiException(403, "rag_private_database",
                "Prototyp RAG zapisuje wyłącznie w zweryfikowanej prywatnej bazie programu lub dokładnie wskazanej lokalnej bazie testowej.");
    }

    /// <summary>
    /// Resolves the case form for a target. A null target gives 400. A table other than dk_sprawy,
    /// or any native editor, gives 422.
    /// </summary>
    private static XmlForm RagForm(FormCatalog forms, AttachmentTarget target)
    {
        if (target is null) throw new ApiException(400, "rag_target", "Wybierz sprawę.");
        var form = forms.Get(target.Module, target.FormKey);
        if (form.Table != "dk_sprawy" || target.NativeEditor is not null)
            throw new ApiException(422, "rag_module", "Pierwsza wersja RAG obsługuje moduł Sprawy (dk_sprawy).");
        AttachmentId(target.RecordId);
        return form;
    }

    /// <summary>
    /// Runs without a scope on the current administration connection and builds the status the RAG
    /// panel starts from, including the scope later calls must present.
    /// </summary>
    public Task<RagStatus> RagStatusAsync(FormCatalog forms, RagSettings settings, CancellationToken ct) =>
        AdministrationQueryAsync(null, async (c, tx, info, token) =>
        {
            var modules = new List<RagModule>();
            // Only modules whose names start with "02_sprawy" (ordinal) are offered. Each
            // contributes its first visible dk_sprawy form, and modules without one are skipped.
            foreach (var m in forms.Modules().Where(m => m.Name.StartsWith("02_sprawy", StringComparison.Ordinal)))
            {
                var f = forms.ForModule(m.Name).FirstOrDefault(f => f.Table == "dk_sprawy" && !f.Hidden);
                if (f is null) continue;
                // Table permission is checked per offered module, so a denied table throws instead
                // of being silently left out.
                await RequireTableAllowedAsync(f.Table, token);
                modules.Add(new(f.Module, f.Key, "Sprawy — " + f.Module));
            }
            // The vector table name comes from the settings, so changing the profile can turn a
            // ready store into a not-ready one.
            var tables = new[] { RagSettingsStore.VectorTable(settings), "g5_rag_documents",
                "g5_rag_jobs", "g5_rag_job_files", "g5_ai_conversations", "g5_ai_messages" };
            // One placeholder per name (@table0 to @table5) keeps the table names out of the SQL
            // text.
            await using var count = Command(c, tx,
                "SELECT COUNT(DISTINCT TABLE_NAME) FROM information_schema.TABLES WHERE TABLE_SCHEMA=@db AND TABLE_TYPE='BASE TABLE' AND TABLE_NAME IN (" +
                string.Join(',', tables.Select((_, i) => "@table" + i)) + ")");
            count.Parameters.AddWithValue("@db", info.Database);
            for (var i = 0; i < tables.Length; i++) count.Parameters.AddWithValue("@table" + i, tables[i]);
            // Ready only when all six exist as base tables. Example: five found gives 5 != 6, so
            // false.
            var ready = Convert.ToInt32(await count.ExecuteScalarAsync(token), CultureInfo.InvariantCulture) == tables.Length;
            return new RagStatus(RagIdentity(info), RagVersion(info), RagWriteAllowed(info), ready,
                info.ServerVersion, RagSettingsStore.Profile(settings), modules, settings.Public());
        }, ct);

    /// <summary>
    /// Returns true after the scope check and dk_sprawy permission pass; a failure surfaces as a
    /// thrown exception.
    /// </summary>
    public Task<bool> RagAuthorizeAsync(RagScope scope, CancellationToken ct) =>
        WithMcpAuthorizationAsync(scope, async token =>
        {
            await RequireTableAllowedAsync("dk_sprawy", token);
            return true;
        }, ct);

    /// <summary>
    /// Runs an action inside an administration query on the scope's connection, but only after
    /// RagExpected. A null scope passes a null connection id and is then rejected by RagExpected.
    /// </summary>
    internal Task<T> WithMcpAuthorizationAsync<T>(RagScope scope,
        Func<CancellationToken, Task<T>> action, CancellationToken ct) =>
        AdministrationQueryAsync(scope?.ConnectionId, (_, _, info, token) =>
        {
            RagExpected(info, scope!);
            return action(token);
        }, ct);

    /// <summary>
    /// Scope and write-target checks only; no command is sent to the database.
    /// </summary>
    public Task<bool> RagAuthorizeWriteAsync(RagScope scope, CancellationToken ct) =>
        AdministrationQueryAsync(scope?.ConnectionId, (_, _, info, _) =>
        {
            RagExpected(info, scope!);
            RagRequireWrite(info);
            return Task.FromResult(true);
        }, ct);

    /// <summary>
    /// True only when exactly one base table with this name exists in the connection's database.
    /// </summary>
    private static async Task<bool> RagTableExists(DbConnection c, DbTransaction? tx, ConnectionInfo info,
        string table, CancellationToken ct)
    {
        await using var command = Command(c, tx,
            "SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA=@db AND TABLE_NAME=@table AND TABLE_TYPE='BASE TABLE'");
        command.Parameters.AddWithValue("@db", info.Database);
        command.Parameters.AddWithValue("@table", table);
        return Convert.ToInt32(await command.ExecuteScalarAsync(ct),
            CultureInfo.InvariantCulture) == 1;
    }

    /// <summary>
    /// Prepares the RAG storage: the scope and write checks, then the tables and the vector
    /// dimension check of UpgradeRagAsync.
    /// </summary>
    public Task<bool> PrepareRagAsync(IConfiguration configuration, RagScope scope,
        RagSettings settings, CancellationToken ct) =>
        AdministrationOperationAsync(configuration, scope.ConnectionId, true,
            (c, info, token) => UpgradeRagAsync(c, info, scope, settings, token), ct);

    /// <summary>
    /// Keyset paging over case ids: up to 100 ids greater than after, ascending. The next call
    /// passes the last id returned. Example: after=0 yields the first 100; after=the 100th id
    /// yields the next page.
    /// </summary>
    public Task<IReadOnlyList<string>> RagRecordIdsAsync(FormCatalog forms, RagScope scope,
        AttachmentTarget target, long after, CancellationToken ct)
    {
        return AdministrationQueryAsync(scope.ConnectionId, async (c, tx, info, token) =>
        {
            RagExpected(info, scope);
            var form = RagForm(forms, target);
            await RequireTableAllowedAsync(form.Table, token);
            // The column list decides the soft-delete filter. row_status takes precedence,
            // accepting NULL or non-negative values. Otherwise deleted_time must be NULL. With
            // neither column, no filter is applied.
            var columns = await ReadUtilityColumnsAsync(c, tx, info.Database, form.Table, token);
            await using var command = Command(c, tx, "SELECT id FROM " +
                Qualified(info.Database, form.Table) + " WHERE id>@after" +
                (columns.ContainsKey("row_status") ? " AND IFNULL(row_status,0)>=0" :
                 columns.ContainsKey("deleted_time") ? " AND deleted_time IS NULL" : "") + " ORDER BY id LIMIT 100");
            command.Parameters.AddWithValue("@after", after);
            var ids = new List<string>();
            await using var reader = await command.ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token))
                ids.Add(Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture)!);
            // The cast makes the lambda's result type IReadOnlyList<string>, matching the declared
            // task type.
            return (IReadOnlyList<string>)ids;
        }, ct);
    }

    /// <summary>
    /// Lists every readable attachment of the case after the scope check; no single source is
    /// selected.
    /// </summary>
    public Task<IReadOnlyList<RagFile>> RagFilesAsync(FormCatalog forms, RagScope scope,
        AttachmentTarget target, CancellationToken ct)
    {
        return AdministrationQueryAsync(scope.ConnectionId, async (c, tx, info, token) =>
        {
            RagExpected(info, scope);
            return await RagFiles(c, tx, info, forms, target, token);
        }, ct);
    }

    /// <summary>
    /// Lists the case's readable attachments as RAG files. onlySource restricts the result to one
    /// attachment id.
    /// </summary>
    private Task<IReadOnlyList<RagFile>> RagFiles(DbConnection c, DbTransaction? tx,
        ConnectionInfo info, FormCatalog forms, AttachmentTarget target, CancellationToken ct,
        string? onlySource = null) => RagFilesAsync(c, tx, info, target, forms, onlySource, ct);

    /// <summary>
    /// Validates the file inside a query (scope, revision, read scope, size limit), then
    /// downloads outside it. A slow transfer therefore does not hold the database query open.
    /// </summary>
    public async Task<AttachmentDownload> RagReadFileAsync(FormCatalog forms,
        AttachmentFtp ftp, RagScope scope, RagFile file, CancellationToken ct)
    {
        // The snapshot holds the attachment item, its media configuration and, when stored in the
        // database, its bytes.
        var snapshot = await AdministrationQueryAsync(scope.ConnectionId, (c, tx, info, token) =>
            RagAttachmentAsync(c, tx, info, scope, forms, file, ftp, token), ct);
        // Bytes stored in the database come with the snapshot. Otherwise two media paths are
        // passed: "table-record/file" and "table-record-0/file".
        var bytes = snapshot.Bytes ?? await ReadMedia(snapshot.Config, ftp,
            snapshot.Item.Table + "-" + snapshot.Item.RecordId + "/" + AttachmentPaths.File(snapshot.Item.FileName),
            snapshot.Item.Table + "-" + snapshot.Item.RecordId + "-0/" + AttachmentPaths.File(snapshot.Item.FileName),
            snapshot.Item.Size, ct);
        // The download pairs the bytes with the stored file name, not the requested one.
        return new(bytes, snapshot.Item.FileName);
    }

    /// <summary>
    /// Reports index state per attachment of one case under the current profile. Before the
    /// documents table exists, the result is an empty list rather than an error.
    /// </summary>
    public Task<IReadOnlyList<RagDocumentState>> RagDocumentsAsync(RagScope scope, AttachmentTarget target,
        RagSettings settings, CancellationToken ct) =>
        AdministrationQueryAsync<IReadOnlyList<RagDocumentState>>(scope.ConnectionId, async (c, tx, info, token) =>
        {
            RagExpected(info, scope);
            if (!await RagTableExists(c, tx, info, "g5_rag_documents", token))
                return Array.Empty<RagDocumentState>();
            await using var query = Command(c, tx,
                "SELECT source_id,name,state,chunks,error FROM " + Qualified(info.Database, "g5_rag_documents") +
                " WHERE profile=@profile AND module_key=@module AND owner_id=@owner ORDER BY source_id");
            RagParameters(query, settings, target);
            var rows = new List<RagDocumentState>();
            await using var reader = await query.ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token))
                rows.Add(new(reader.GetInt64(0).ToString(CultureInfo.InvariantCulture),
                    SqlTextValue.Read(reader, 1), SqlTextValue.Read(reader, 2),
                    reader.GetInt32(3), reader.IsDBNull(4) ? null : SqlTextValue.Read(reader, 4)));
            return rows;
        }, ct);

    /// <summary>
    /// Profile, module and owner record id form the filter shared by the document listing and the
    /// currency check, so both select the same rows.
    /// </summary>
    private static void RagParameters(DbCommand command, RagSettings settings, AttachmentTarget target)
    {
        command.Parameters.AddWithValue("@profile", RagSettingsStore.Profile(settings));
        command.Parameters.AddWithValue("@module", target.Module);
        command.Parameters.AddWithValue("@owner", target.RecordId);
    }

    /// <summary>
    /// Fixes the lineage to case owners in dk_sprawy and attachments in GalvenoAttachmentTable.
    /// </summary>
    private static void RagLineage(DbCommand command)
    {
        command.Parameters.AddWithValue("@ownerTable", "dk_sprawy");
        command.Parameters.AddWithValue("@sourceTable", GalvenoAttachmentTable);
    }

    /// <summary>
    /// Public currency check without row locking, run after the scope check.
    /// </summary>
    public Task<bool> RagIsCurrentAsync(RagScope scope, RagFile file, RagSettings settings, string contentHash,
        CancellationToken ct) =>
        AdministrationQueryAsync(scope.ConnectionId, async (c, tx, info, token) =>
        {
            RagExpected(info, scope);
            return await RagIsCurrent(c, tx, info, file, settings, contentHash, token);
        }, ct);

    /// <summary>
    /// True only when a 'ready' row matches profile, module, owner, lineage, source id, revision
    /// and content hash. A new revision or hash returns false, so the file is indexed again.
    /// lockDocument appends FOR UPDATE to lock the matching row within the caller's transaction.
    /// </summary>
    private static async Task<bool> RagIsCurrent(DbConnection c, DbTransaction? tx, ConnectionInfo info,
        RagFile file, RagSettings settings, string contentHash, CancellationToken token, bool lockDocument = false)
    {
        await using var query = Command(c, tx,
            "SELECT 1 FROM " + Qualified(info.Database, "g5_rag_documents") +
            " WHERE profile=@profile AND module_key=@module AND owner_id=@owner AND " +
            "owner_table=@ownerTable AND source_table=@sourceTable AND source_id=@source " +
            "AND source_revision=@revision AND content_hash=@hash AND state='ready' LIMIT 1" +
            (lockDocument ? " FOR UPDATE" : ""));
        RagParameters(query, settings, file.Target);
        RagLineage(query);
        query.Parameters.AddWithValue("@source", file.Id);
        query.Parameters.AddWithValue("@revision", file.Revision);
        query.Parameters.AddWithValue("@hash", contentHash);
        // With LIMIT 1, the scalar is either 1 or null when no row matched.
        return await query.ExecuteScalarAsync(token) is not null;
    }

    /// <summary>
    /// Stores one file's index result (its chunks and vectors, or the error) through ClaimRagAsync.
    /// </summary>
    public Task<bool> RagSaveDocumentAsync(IConfiguration configuration, FormCatalog forms,
        RagScope scope, RagFile file, RagSettings settings, string hash,
        IReadOnlyList<RagChunk> chunks, IReadOnlyList<float[]> vectors, string? error,
        CancellationToken ct) =>
        ClaimRagAsync(configuration, file, forms, chunks, vectors, hash, settings, error, scope, ct);

    /// <summary>
    /// Runs the full search context and returns only its hits.
    /// </summary>
    public async Task<IReadOnlyList<RagHit>> RagSearchAsync(FormCatalog forms, RagScope scope,
        AttachmentTarget target, RagSettings settings, float[] vector, CancellationToken ct) =>
        (await RagSearchContextAsync(forms, scope, target, settings, vector, ct)).Hits;

}
