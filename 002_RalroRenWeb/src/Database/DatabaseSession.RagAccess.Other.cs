using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Attachments;
using RalroRen.Web.Rag;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace RalroRen.Web.Database;

// Another version's Presta order inspection and import, RAG preparation, file listing, file read
// and document save, moved whole from DatabaseSession.RagAccess.cs; kept out of the build (AddonVariant,
// AddonSyncService, ExtDbSecretStore, AttachmentStore, the RagSettingsStore table names and the
// wider RagFile exist in none of the parts). This version's bodies: AddressLayoutWrites
// InspectPrestaOrderImportAsync, WarehouseAndPrestaApply ApplyPrestaOrderPageAsync, RagUpgrade UpgradeRagAsync and
// RagAttachmentAsync, RagFileList RagFilesAsync, RagSave.cs ClaimRagAsync.
public sealed partial class DatabaseSession : IAsyncDisposable
{
    private async Task<AddonSyncInspection> WithPrestaOrdersAsync(AddonSyncInspection inspection,
        DbConnection connection, DbTransaction transaction, ConnectionInfo info, bool hasRowStatus,
        CancellationToken ct)
    {
        var variants = new List<AddonVariant>();
        foreach (var variant in inspection.Variants)
        {
            string? order = null;
            // Only existing files of at most 1,048,576 bytes (1 MiB) are read; a size of -1 or
            // anything larger leaves the order null, so the file is never loaded.
            if (variant.ExtDbJson.Exists && variant.ExtDbJson.Size is > -1 and <= 1_048_576)
            {
                var document = await File.ReadAllTextAsync(variant.ExtDbJson.Path, ct);
                order = AddonSyncService.TableOrder(document);
                // A null order from the document skips the runtime lookup, so the variant keeps a
                // null ExtDbOrder.
                if (order != null)
                    order = await RuntimeTableOrderAsync(connection, transaction, info, order,
                        hasRowStatus, ct);
            }
            variants.Add(variant with { ExtDbOrder = order });
        }
        return inspection with { Variants = variants };
    }

    internal Task<PrestaOrderPageResult> ImportPrestaOrderPageAsync(PrestaOrderPageRequest request,
        FormCatalog catalog, CancellationToken ct)
    {
        var configuration = _schemaConfiguration;
        if (configuration == null || _startup == null) throw PrestaImportUnavailable();
        return MutateAsync(configuration, async (connection, transaction, info, token) =>
        {
            var profiles = ExtDbSecretStore.Profiles(configuration);
            var approved = ApprovedPrestaExtDbProfile(configuration);
            // Profile ids are compared ordinally, so they must match exactly, including case.
            if (approved == null ||
                !string.Equals(ExtDbSecretStore.ProfileId(approved["Profile"]), request.ProfileId,
                    StringComparison.Ordinal) ||
                request.Scope != PrestaOrderScope(info, profiles))
                throw PrestaImportUnavailable();
            var source = await _startup.CurrentAsync(token);
            var runtime = BuildRuntime(source);
            var form = catalog.Get(PrestaModule, PrestaForm);
            var xml = catalog.ReadFormConfig(form);
            // The script may run only against a prepared snapshot. Any result other than Prepared:
            // true aborts before execution.
            if (runtime.PrepareSnapshot(connection, transaction, info, source,
                    configuration, xml) is not { Prepared: true })
                throw PrestaImportUnavailable();
            var script = runtime.CommittedScript;
            if (script == null) throw PrestaImportUnavailable();
            var result = await RunPrestaOrderPageAsync(script, form, xml, connection, transaction,
                info, configuration, new(_applicationSession!.User.Id, _applicationSession.Branch?.Id), request.ProfileId.ToString(CultureInfo.InvariantCulture), runtime.License, token);
            // The snapshot is rolled back only after the script succeeds. If the script throws,
            // this line is skipped and the mutation's own failure handling applies.
            await runtime.RollbackSnapshotAsync(connection, transaction, info);
            return result;
        }, true, ct, IsolationLevel.ReadCommitted);
    }

    public Task<bool> PrepareRagAsync(IConfiguration configuration, RagScope scope,
        RagSettings settings, CancellationToken ct)
    {
        return AdministrationOperationAsync(configuration, scope.ConnectionId, true, async (c, info, token) =>
        {
            RagExpected(info, scope);
            RagRequireWrite(info);
            await using (var user = c.CreateCommand())
            {
                user.CommandText = "SELECT COUNT(*) FROM " +
                    Qualified(info.Database, "ami_admins");
                // Zero rows in ami_admins stops preparation with 409 before anything is written.
                if (Convert.ToInt32(await user.ExecuteScalarAsync(token),
                        CultureInfo.InvariantCulture) < 1)
                    throw new ApiException(409, "rag_admin_unavailable",
                        "Użytkownik RAG nie istnieje.");
            }
            var profile = RagSettingsStore.Profile(settings);
            var dimension = settings.Dimensions;
            // The vector column dimension comes from the settings. Preparation stops when the
            // status dimension differs, so the table is never created with a dimension the status
            // does not report.
            if ((await RagStatusAsync(new FormCatalog(_schemaConfiguration ?? configuration), settings,
                    token)).Settings?.Dimensions != dimension)
                throw new ApiException(409, "rag_status_changed",
                    "Nie udało się przywrócić oczekiwanego stanu diagnostyki RAG.");
            // ON DUPLICATE KEY UPDATE profile=profile is a no-op update. Existing settings for the
            // profile are kept, and only a missing row is inserted.
            await using (var defaults = Command(c, null,
                             "INSERT INTO " + Qualified(info.Database, "g5_rag_settings") +
                             " (profile,endpoint,api_key,model,dimension,top_k,threshold,max_chars,timeout) VALUES(" +
                             "@profile,@ep,@enc,@m,@dim,@top,@th,@max,@timeout) ON DUPLICATE KEY UPDATE profile=profile"))
            {
                defaults.Parameters.AddWithValue("@profile", profile);
                defaults.Parameters.AddWithValue("@ep", RagSettingsStore.Endpoint(settings.EmbeddingUrl).AbsoluteUri);
                // The API key is stored as Base64 of its UTF-8 bytes. This is an encoding, not
                // encryption.
                defaults.Parameters.AddWithValue("@enc", Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.EmbeddingKey ?? "")));
                defaults.Parameters.AddWithValue("@m", settings.EmbeddingModel);
                defaults.Parameters.AddWithValue("@dim", settings.Dimensions);
                defaults.Parameters.AddWithValue("@top", RagSettingsStore.TopK(settings));
                defaults.Parameters.AddWithValue("@th", RagSettingsStore.Threshold(settings));
                defaults.Parameters.AddWithValue("@max", RagSettingsStore.MaximumCharacters(settings));
                defaults.Parameters.AddWithValue("@timeout", RagSettingsStore.HttpTimeoutSeconds(settings));
                await defaults.ExecuteNonQueryAsync(token);
            }
            var table = Qualified(info.Database, RagSettingsStore.VectorTable(settings));
            // The dimension is formatted with the invariant culture because it is concatenated
            // into DDL. IF NOT EXISTS leaves an existing table, and its dimension, unchanged.
            await using (var create = Command(c, null, "CREATE TABLE IF NOT EXISTS " + table +
                " (id VARCHAR(96) PRIMARY KEY, owner_table VARCHAR(128) NOT NULL,source_table VARCHAR(128) NOT NULL,source_id VARCHAR(128) NOT NULL,source_revision BIGINT NOT NULL,module_key VARCHAR(128) NOT NULL,owner_id VARCHAR(128) NOT NULL,module_file_id VARCHAR(40) NOT NULL,file_name VARCHAR(1024) NOT NULL,extension VARCHAR(32) NOT NULL,created_time DATETIME NOT NULL,chunk_index INT NOT NULL,content MEDIUMTEXT NOT NULL,content_hash VARCHAR(64) NOT NULL,vector VECTOR(" + dimension.ToString(CultureInfo.InvariantCulture) + ") NOT NULL,indexed_at DATETIME NOT NULL,KEY i_owner(module_key,owner_id),KEY i_profile_owner(id,module_key,owner_id),KEY i_source(owner_table,source_id),VECTOR INDEX v(vector) DISTANCE=euclidean) ENGINE=InnoDB"))
                await create.ExecuteNonQueryAsync(token);
            var missingLineage = Qualified(info.Database, RagSettingsStore.DocumentTable(settings));
            await using (var legacy = Command(c, null, "SELECT COUNT(*) FROM " + missingLineage +
                " WHERE profile=@profile AND owner_table IS NULL UNION ALL SELECT COUNT(*) FROM " + table +
                " WHERE owner_table IS NULL AND id LIKE @legacyDocument"))
            {
                legacy.Parameters.AddWithValue("@profile", profile);
                legacy.Parameters.AddWithValue("@legacyDocument", "legacy-sprawy\0%");
                await using var legacyRows = await legacy.ExecuteReaderAsync(token);
                // The UNION ALL returns one count per query. Any positive count aborts with 409
                // before the migration step runs, so no table is updated.
                while (await legacyRows.ReadAsync(token))
                    if (legacyRows.GetInt64(0) > 0)
                        throw new ApiException(409, "rag_incompatible_index",
                            "Istnieje obcy indeks z poprzedniej heurystyki RAG. Zatwierdź jawne przeindeksowanie.");
            }
            // Distinct avoids updating the same table twice when settings map two roles to one
            // name.
            var migrations = new[] { RagSettingsStore.DocumentTable(settings), RagSettingsStore.JobTable(settings),
                RagSettingsStore.JobFileTable(settings),
                RagSettingsStore.ConversationTable(settings), RagSettingsStore.MessageTable(settings),
                "ami_admins" }.Distinct(StringComparer.Ordinal);
            foreach (var name in migrations)
            {
                await using var legacyMigration = Command(c, null, "UPDATE " + Qualified(info.Database, name) + " SET deleted_by=-1 WHERE deleted_by=@legacy");
                // The value 255 is passed as a long parameter so that the comparison is numeric.
                legacyMigration.Parameters.AddWithValue("@legacy", (long)byte.MaxValue);
                await legacyMigration.ExecuteNonQueryAsync(token);
            }
            return true;
        }, ct);
    }

    private async Task<IReadOnlyList<RagFile>> RagFiles(DbConnection c, DbTransaction? tx,
        ConnectionInfo info, FormCatalog forms, AttachmentTarget target, CancellationToken ct,
        string? onlySource = null)
    {
        var form = RagForm(forms, target);
        await RequireTableAllowedAsync(form.Table, ct);
        var layout = await AttachmentStore.DetectAsync(c, tx, info.Database, form.Table, ct);
        if (layout != AttachmentStore.AttachmentLayout.Galveno) return Array.Empty<RagFile>();
        var (auto, _) = await ReadAttachmentTransportAsync(c, tx, info, ct);
        if (!auto) return Array.Empty<RagFile>();
        // Both subqueries are grouped by source id, and MAX collapses them into one row per id.
        // The record's own row is included under its id alongside its attachments.
        await using var command = Command(c, tx,
            "SELECT s.s,'main',MAX(s.rev),MAX(s.created),MAX(s.st),MAX(s.de),MAX(s.ext),MAX(s.size) FROM(" +
            "SELECT id AS s,id AS rev,created_time AS created,row_status AS st,deleted_time AS de,file_ext AS ext,file_size AS size FROM " +
            Qualified(info.Database, form.Table) + " WHERE id=@id" +
            " UNION ALL SELECT id,id,created_time,row_status,deleted_time,file_ext,file_size FROM " +
            Qualified(info.Database, GalvenoAttachmentTable) + " WHERE dk_sprawy_id=@id) s GROUP BY s.s" +
            (onlySource is null ? "" : " HAVING s.s=@only"));
        // The record id is parsed as an int with the invariant culture. A non-numeric id throws
        // here before the query runs.
        command.Parameters.AddWithValue("@id", int.Parse(target.RecordId, CultureInfo.InvariantCulture));
        if (onlySource is not null) command.Parameters.AddWithValue("@only", onlySource);
        var rows = new List<RagFile>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // A NULL row_status is read as state 1. A non-NULL deleted_time marks the file deleted
            // regardless of its state.
            var state = reader.IsDBNull(4) ? 1 : reader.GetInt32(4);
            var deleted = !reader.IsDBNull(5);
            var ext = reader.IsDBNull(6) ? "" : SqlTextValue.Read(reader, 6);
            // The display name is "Załącznik" plus the extension with leading dots stripped. For
            // example, ext ".pdf" gives "Załącznik.pdf" and extension "pdf".
            rows.Add(new(reader.GetInt64(0).ToString(CultureInfo.InvariantCulture),
                target, target.RecordId, reader.GetInt64(2), reader.GetDateTime(3), "Sprawy", info.Database,
                form.Table, GalvenoAttachmentTable, "Załącznik" + (ext == "" ? "" : "." + ext.TrimStart('.')),
                reader.GetInt64(0).ToString(CultureInfo.InvariantCulture), reader.IsDBNull(7) ? 0 : reader.GetInt64(7),
                ext.TrimStart('.').ToLowerInvariant(), reader.GetInt64(0) > 0, state, deleted));
        }
        return rows;
    }

    public async Task<AttachmentDownload> RagReadFileAsync(FormCatalog forms,
        AttachmentFtp ftp, RagScope scope, RagFile file, CancellationToken ct)
    {
        var snapshot = await AdministrationQueryAsync(scope.ConnectionId, async (c, tx, info, token) =>
        {
            RagExpected(info, scope);
            var form = RagForm(forms, file.Target);
            await RequireTableAllowedAsync(form.Table, token);
            if (await AttachmentStore.DetectAsync(c, tx, info.Database, form.Table, token) !=
                AttachmentStore.AttachmentLayout.Galveno)
                throw new ApiException(409, "rag_source_changed", "Zmieniono układ źródeł RAG.");
            var (auto, settings) = await ReadAttachmentTransportAsync(c, tx, info, token);
            if (!auto) throw new ApiException(423, "ftp_agent_disabled", "Agent FTP RAG jest wyłączony.");
            var candidates = await RagFiles(c, tx, info, forms, file.Target, token, file.Id);
            // The revision must equal the one the caller listed. A newer or deleted version fails
            // with 409, so stale text is never indexed under the old revision.
            var current = candidates.SingleOrDefault(x => x.Revision == file.Revision);
            if (current is null || current.Deleted) throw new ApiException(409, "rag_source_changed", "Plik RAG zmienił wersję.");
            // The size limit applies only when RagSecurity:MaximumFileBytes parses as a long.
            // Without it, no size check is made here.
            if (long.TryParse(_schemaConfiguration?.GetSection("RagSecurity")["MaximumFileBytes"],
                    CultureInfo.InvariantCulture, out var maxBytes) && current.Size > maxBytes)
                throw new ApiException(422, "rag_file_too_large", "Plik przekracza limit RAG.");
            var (local, item, _) = await AttachmentStore.ReadAsync(c, tx, info.Database, form.Table,
                Convert.ToInt32(file.Id, CultureInfo.InvariantCulture), 0, token, GalvenoAttachmentTable);
            return (item, settings, local);
        }, ct);
        // Locally stored bytes are used when present. Otherwise two media paths are passed:
        // "table-record/file" and "table-record-0/file".
        var bytes = snapshot.local ?? await ReadMedia(snapshot.settings, ftp,
            snapshot.item.Table + "-" + snapshot.item.RecordId + "/" + AttachmentPaths.File(snapshot.item.FileName),
            snapshot.item.Table + "-" + snapshot.item.RecordId + "-0/" + AttachmentPaths.File(snapshot.item.FileName),
            snapshot.item.Size, ct);
        return new(bytes, snapshot.item.FileName);
    }

    public Task<bool> RagSaveDocumentAsync(IConfiguration configuration, FormCatalog forms,
        RagScope scope, RagFile file, RagSettings settings, string hash,
        IReadOnlyList<RagChunk> chunks, IReadOnlyList<float[]> vectors, string? error,
        CancellationToken ct)
    {
        return MutateAsync(configuration, async (c, tx, info, token) =>
        {
            RagExpected(info, scope);
            RagRequireWrite(info);
            var live = (await RagFiles(c, tx, info, forms, file.Target, token, file.Id)).SingleOrDefault();
            // A recorded error skips the liveness check, so failures are stored even for a file
            // that has since changed.
            if ((error is null && (live is null || live.Revision != file.Revision || live.Deleted)) ||
                !await RagTableExists(c, tx, info, RagSettingsStore.VectorTable(settings), token))
                return false;
            if (error is null && await RagIsCurrent(c, tx, info, file, settings, hash, token, true))
                return true;
            var profile = RagSettingsStore.Profile(settings);
            var documents = Qualified(info.Database, "g5_rag_documents");
            // Removes chunks of older revisions of this source only, in batches of at most 128
            // rows per call.
            await using (var delete = Command(c, tx,
                "DELETE FROM " + Qualified(info.Database, RagSettingsStore.VectorTable(settings)) +
                " WHERE module_key=@module AND owner_id=@owner AND owner_table=@ownerTable AND source_table=@sourceTable AND source_id=@source AND source_revision<@revision LIMIT 128"))
            {
                RagParameters(delete, settings, file.Target);
                RagLineage(delete);
                delete.Parameters.AddWithValue("@source", file.Id);
                delete.Parameters.AddWithValue("@revision", file.Revision);
                await delete.ExecuteNonQueryAsync(token);
            }
            const string lineageValues = "@ownerTable,@sourceTable,@source,@revision,@created";
            // On the upsert, each IF keeps the stored values when the stored revision is newer; the
            // revision is assigned last, so the IFs see the stored one. A late failure for an old
            // revision therefore cannot overwrite a newer record.
            if (error is not null)
                await using (var insertError = Command(c, tx,
                    "INSERT INTO " + documents + $" (profile,module_key,owner_id,owner_table,source_table,source_id,source_revision,source_created_time,name,state,chunks,content_hash,error,moddate) VALUES(@profile,@module,@owner,{lineageValues},@name,'failed',0,@hash,@error,NOW()) ON DUPLICATE KEY UPDATE name=IF(source_revision>VALUES(source_revision),name,VALUES(name)),owner_table=VALUES(owner_table),source_table=VALUES(source_table),source_created_time=IF(source_revision>VALUES(source_revision),source_created_time,VALUES(source_created_time)),state=IF(source_revision>VALUES(source_revision),state,'failed'),chunks=IF(source_revision>VALUES(source_revision),chunks,0),content_hash=IF(source_revision>VALUES(source_revision),content_hash,VALUES(content_hash)),error=IF(source_revision>VALUES(source_revision),error,VALUES(error)),moddate=IF(source_revision>VALUES(source_revision),moddate,NOW()),source_revision=GREATEST(source_revision,VALUES(source_revision))"))
                {
                    RagParameters(insertError, settings, file.Target);
                    RagLineage(insertError);
                    insertError.Parameters.AddWithValue("@source", file.Id);
                    insertError.Parameters.AddWithValue("@revision", file.Revision);
                    insertError.Parameters.AddWithValue("@created", file.CreatedAt.UtcDateTime);
                    insertError.Parameters.AddWithValue("@name", file.Name);
                    insertError.Parameters.AddWithValue("@hash", hash);
                    insertError.Parameters.AddWithValue("@error", error);
                    await insertError.ExecuteNonQueryAsync(token);
                    return false;
                }
            // Passes a one-element vector built from the first value through VEC_FromText before
            // any chunk is inserted. A value the server cannot parse therefore fails before the
            // vector table is touched.
            await using (var v = Command(c, tx, "SELECT VEC_FromText(CONCAT('[',SUBSTRING_INDEX(@v,',','1'),']'))"))
            {
                v.Parameters.AddWithValue("@v", string.Join(",", vectors[0]
                    .Select(x => x.ToString(CultureInfo.InvariantCulture))));
                _ = await v.ExecuteScalarAsync(token);
            }
            var vectorTable = RagSettingsStore.VectorTable(settings);
            // INSERT IGNORE skips chunks whose id already exists. The id is a hash of revision,
            // target, name and content, so repeating a save does not duplicate chunks.
            await using (var insertChunks = Command(c, tx,
                $"INSERT IGNORE INTO {Qualified(info.Database, vectorTable)} (id,owner_table,source_table,source_id,source_revision,module_key,owner_id,module_file_id,file_name,extension,created_time,chunk_index,content,content_hash,vector,indexed_at) VALUES(@id,@ownerTable,@sourceTable,@source,@revision,@module,@owner,@fileId,@name,@ext,@created,@index,@content,@chunkHash,VEC_FromText(@vector),NOW())"))
            {
                RagParameters(insertChunks, settings, file.Target);
                RagLineage(insertChunks);
                insertChunks.Parameters.AddWithValue("@source", file.Id);
                insertChunks.Parameters.AddWithValue("@revision", file.Revision);
                insertChunks.Parameters.AddWithValue("@fileId", file.Locator);
                insertChunks.Parameters.AddWithValue("@name", file.Name);
                insertChunks.Parameters.AddWithValue("@ext", file.Extension);
                insertChunks.Parameters.AddWithValue("@created", file.CreatedAt.UtcDateTime);
                // The per-chunk parameters are created once and reassigned inside the loop. The
                // fixed lineage parameters stay bound across iterations.
                DbParameter Slot(string name)
                {
                    var parameter = insertChunks.CreateParameter();
                    parameter.ParameterName = name;
                    insertChunks.Parameters.Add(parameter);
                    return parameter;
                }
                var id = Slot("@id");
                var index = Slot("@index");
                var content = Slot("@content");
                var chunkHash = Slot("@chunkHash");
                var vector = Slot("@vector");
                for (var i = 0; i < chunks.Count; i++)
                {
                    // On the first vector of the wrong length, rows for this revision are deleted
                    // and the document is marked failed with the number of chunks already written
                    // (i). The method then returns false, so no 'ready' row is written.
                    if (vectors[i].Length != settings.Dimensions)
                    {
                        await using var reject = Command(c, tx,
                            "DELETE FROM " + Qualified(info.Database, vectorTable) + " WHERE module_key=@module AND owner_id=@owner AND owner_table=@ownerTable AND source_table=@sourceTable AND source_id=@source AND source_revision=@revision LIMIT 128");
                        RagParameters(reject, settings, file.Target);
                        RagLineage(reject);
                        reject.Parameters.AddWithValue("@source", file.Id);
                        reject.Parameters.AddWithValue("@revision", file.Revision);
                        await reject.ExecuteNonQueryAsync(token);
                        await using var incomplete = Command(c, tx,
                            "INSERT INTO " + documents + $" (profile,module_key,owner_id,owner_table,source_table,source_id,source_revision,source_created_time,name,state,chunks,content_hash,error,moddate) VALUES(@profile,@module,@owner,{lineageValues},@name,'failed',@count,@hash,@error,NOW()) ON DUPLICATE KEY UPDATE name=IF(source_revision>VALUES(source_revision),name,VALUES(name)),owner_table=VALUES(owner_table),source_table=VALUES(source_table),source_created_time=IF(source_revision>VALUES(source_revision),source_created_time,VALUES(source_created_time)),state=IF(source_revision>VALUES(source_revision),state,'failed'),chunks=IF(source_revision>VALUES(source_revision),chunks,VALUES(chunks)),content_hash=IF(source_revision>VALUES(source_revision),content_hash,VALUES(content_hash)),error=IF(source_revision>VALUES(source_revision),error,VALUES(error)),moddate=IF(source_revision>VALUES(source_revision),moddate,NOW()),source_revision=GREATEST(source_revision,VALUES(source_revision))");
                        RagParameters(incomplete, settings, file.Target);
                        RagLineage(incomplete);
                        incomplete.Parameters.AddWithValue("@source", file.Id);
                        incomplete.Parameters.AddWithValue("@revision", file.Revision);
                        incomplete.Parameters.AddWithValue("@created", file.CreatedAt.UtcDateTime);
                        incomplete.Parameters.AddWithValue("@name", file.Name);
                        incomplete.Parameters.AddWithValue("@count", i);
                        incomplete.Parameters.AddWithValue("@hash", hash);
                        incomplete.Parameters.AddWithValue("@error",
                            new EmbeddingResponse(vectors, settings.Dimensions).Validate("wektor"));
                        await incomplete.ExecuteNonQueryAsync(token);
                        return false;
                    }
                    // Fields are joined with \0 so that adjacent values cannot merge into the same
                    // hash input.
                    id.Value = Sha256(Encoding.UTF8.GetBytes(file.Revision + "\0" + (int)file.Target.Area +
                        "\0" + file.Target.Module + "\0" + file.Target.RecordId + "\0" + file.Name +
                        "\0" + chunks[i].Content));
                    index.Value = chunks[i].Ordinal;
                    content.Value = chunks[i].Content;
                    chunkHash.Value = Sha256(Encoding.UTF8.GetBytes(chunks[i].Content));
                    vector.Value = "[" + string.Join(",", vectors[i].Select(x => x.ToString(CultureInfo.InvariantCulture))) + "]";
                    _ = await insertChunks.ExecuteNonQueryAsync(token);
                }
            }
            // The 'ready' upsert overwrites unconditionally, unlike the failure upserts, which
            // keep a newer stored revision.
            await using var insert = Command(c, tx, $"INSERT INTO {documents} (profile,module_key,owner_id,owner_table,source_table,source_id,source_revision,source_created_time,name,state,chunks,content_hash,error,moddate) VALUES(@profile,@module,@owner,{lineageValues},@name,'ready',@chunks,@hash,NULL,NOW()) ON DUPLICATE KEY UPDATE name=VALUES(name),owner_table=VALUES(owner_table),source_table=VALUES(source_table),source_revision=VALUES(source_revision),source_created_time=VALUES(source_created_time),state=VALUES(state),chunks=VALUES(chunks),content_hash=VALUES(content_hash),error=NULL,moddate=NOW()");
            RagParameters(insert, settings, file.Target);
            RagLineage(insert);
            insert.Parameters.AddWithValue("@source", file.Id);
            insert.Parameters.AddWithValue("@revision", file.Revision);
            insert.Parameters.AddWithValue("@created", file.CreatedAt.UtcDateTime);
            insert.Parameters.AddWithValue("@name", file.Name);
            insert.Parameters.AddWithValue("@chunks", chunks.Count);
            insert.Parameters.AddWithValue("@hash", hash);
            await insert.ExecuteNonQueryAsync(token);
            // Reschedules active jobs (status 1) for this case. not_before is never moved earlier
            // than now.
            await using var schedule = Command(c, tx, "UPDATE " + Qualified(info.Database, "g5_rag_jobs") + " SET not_before=GREATEST(COALESCE(not_before,NOW()),NOW()),retriable=1,moddate=NOW() WHERE status=1 AND module_key=@module AND owner_id=@owner");
            schedule.Parameters.AddWithValue("@module", file.Target.Module);
            schedule.Parameters.AddWithValue("@owner", file.Target.RecordId);
            await schedule.ExecuteNonQueryAsync(token);
            return true;
        }, true, ct, IsolationLevel.ReadCommitted);
    }

    // Lower-case hex SHA-256, the form the chunk id and content_hash columns hold.
    private static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
