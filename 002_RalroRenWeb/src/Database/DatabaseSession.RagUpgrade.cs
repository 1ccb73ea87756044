/*
 * Creates and checks the MariaDB tables used for retrieval-augmented indexing, and loads one
 * attachment for indexing after confirming it still matches the revision the caller listed.
 * UpgradeRagAsync runs its scope, write-access and server-version checks, then issues CREATE TABLE
 * IF NOT EXISTS for the document table, the settings-specific vector table and every
 * RagPersistenceDefinitions entry, and finally reads back the vector column's declared type.
 * RagAttachmentAsync re-reads the file list, resolves media access and read scope, fetches the
 * attachment row, validates storage and size, and reads bytes only for storage mode "1". Both
 * methods run on the caller's connection, and RagAttachmentAsync also passes the caller's
 * transaction to every query.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using XmlCatalog = RalroRen.Web.Forms.FormCatalog;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Returns true on success; every failure is raised as an ApiException or a database exception
    /// rather than returned as false.
    /// </summary>
    private async Task<bool> UpgradeRagAsync(
        DbConnection c,
        ConnectionInfo info,
        Rag.RagScope scope,
        Rag.RagSettings settings,
        CancellationToken token
    )
    {
        RagExpected(info, scope);
        RagRequireWrite(info);
        // The version gate runs before any DDL, so an unsupported server leaves the schema
        // untouched and gets a 422.
        if (!RagVersion(info))
            throw new ApiException(422, "rag_database_version", "RAG wymaga MariaDB 12.3 lub nowszej. Przygotuj nowszy prywatny runtime programu.", null);
        // The vector table name is derived from the settings, and Qualified prefixes it with the
        // database name.
        var vector = Qualified(
            info.Database,
            Rag.RagSettingsStore.VectorTable(settings)
        );
        // The embedding width is written with the invariant culture, so Dimensions 768 yields
        // VECTOR(768). Because of IF NOT EXISTS, an existing table keeps whatever width it was
        // created with; the information_schema check below catches that case.
        string[] definitions = [
            "CREATE TABLE IF NOT EXISTS "
                + Qualified(info.Database, "g5_rag_documents")
                + " (profile CHAR(64) CHARACTER SET ascii NOT NULL,module_key VARCHAR(64) NOT"
                + " NULL,owner_table VARCHAR(64) NOT NULL,owner_id BIGINT NOT NULL,source_table"
                + " VARCHAR(64) NOT NULL,source_id BIGINT NOT NULL,source_revision CHAR(64) NOT"
                + " NULL,content_hash CHAR(64) NOT NULL,name VARCHAR(255) NOT NULL,state"
                + " VARCHAR(16) NOT NULL,chunks INT NOT NULL,error TEXT NULL,updated_at"
                + " DATETIME(6) NOT NULL,PRIMARY KEY(profile,module_key,owner_id,source_id))"
                + " ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
            "CREATE TABLE IF NOT EXISTS " + vector
                + " (id BIGINT UNSIGNED NOT NULL AUTO_INCREMENT,module_key VARCHAR(64) CHARACTER"
                + " SET ascii COLLATE ascii_bin NOT NULL,owner_table VARCHAR(64) NOT NULL,owner_id"
                + " BIGINT NOT NULL,source_table VARCHAR(64) NOT NULL,source_id BIGINT NOT"
                + " NULL,source_revision CHAR(64) NOT NULL,ordinal INT NOT NULL,page INT NULL,name"
                + " VARCHAR(255) NOT NULL,content MEDIUMTEXT NOT NULL,embedding VECTOR("
                + settings.Dimensions.ToString(CultureInfo.InvariantCulture)
                + ") NOT NULL,PRIMARY KEY(id),UNIQUE KEY rag_lineage"
                + "(module_key,owner_id,source_id,ordinal),KEY rag_owner(owner_table,owner_id),"
                + "VECTOR INDEX(embedding) M=8 DISTANCE=cosine) ENGINE=InnoDB DEFAULT"
                + " CHARSET=utf8mb4"
        ];
        foreach (var definition in definitions)
        {
            await using var ddl = Command(c, null, definition);
            _ = await ddl.ExecuteNonQueryAsync(token);
        }
        // Each entry must begin with a bare table name followed by a space. For "t (a INT)", the
        // text before the first space is qualified and the rest is appended, giving CREATE TABLE
        // IF NOT EXISTS plus the qualified t, then (a INT) and the engine suffix.
        foreach (var definition in RagPersistenceDefinitions)
        {
            var separator = definition.IndexOf(' ');
            await using var ddl = Command(
                c,
                null,
                "CREATE TABLE IF NOT EXISTS "
                    + Qualified(info.Database, definition[..separator])
                    + definition[separator..]
                    + " ENGINE=InnoDB DEFAULT CHARSET=utf8mb4"
            );
            _ = await ddl.ExecuteNonQueryAsync(token);
        }
        await using var definitionCommand = Command(
            c,
            null,
            "SELECT COLUMN_TYPE FROM information_schema.COLUMNS WHERE TABLE_SCHEMA=@db AND"
                + " TABLE_NAME=@table AND COLUMN_NAME='embedding'"
        );
        BusinessDb.AddWithValue(
            definitionCommand.Parameters,
            "@db",
            info.Database
        );
        BusinessDb.AddWithValue(
            definitionCommand.Parameters,
            "@table",
            Rag.RagSettingsStore.VectorTable(settings)
        );
        // If no row comes back, the result converts to an empty string, which fails the comparison
        // below just like a wrong width.
        var column = Convert.ToString(
            await definitionCommand.ExecuteScalarAsync(token)
        );
        // Case-insensitive match against the expected type: a table created as vector(1024) while
        // settings say 768 gives 422, and the table is not altered.
        if (
            !string.Equals(
                column,
                "vector(" + settings.Dimensions + ")",
                StringComparison.OrdinalIgnoreCase
            )
        )
            throw new ApiException(
                422,
                "rag_schema_dimension",
                "Istniejąca tabela RAG ma inny wymiar. Użyj nowej rewizji profilu.",
                null
            );
        return true;
    }
    /// <summary>
    /// Bytes is null unless the configured storage mode is "1".
    /// </summary>
    private async Task<(AttachmentItem Item, AttachmentSettings Config, byte[]? Bytes)> RagAttachmentAsync(
        DbConnection c,
        DbTransaction? tx,
        ConnectionInfo info,
        Rag.RagScope scope,
        XmlCatalog forms,
        Rag.RagFile file,
        AttachmentFtp ftp,
        CancellationToken token
    )
    {
        RagExpected(info, scope);
        // Passing file.Id narrows the lookup. The Id and Revision check then rejects, with 409, a
        // file whose content or binding changed since it was listed.
        var rows = await RagFiles(
            c,
            tx,
            info,
            forms,
            file.Target,
            token,
            file.Id
        );
        if (
            !rows.Any(f =>
                f.Id == file.Id && f.Revision == file.Revision
            )
        )
            throw new ApiException(
                409,
                "rag_file_changed",
                "Plik lub jego powiązanie zmieniło się. Ponów indeksowanie.",
                null
            );
        var form = RagForm(forms, file.Target);
        var media = await MediaObjectAccess(
            c,
            tx,
            info,
            forms,
            file.Target,
            "attachment",
            false,
            token
        );
        // The narrowed media scope is what AttachmentQuery receives, so the row lookup obeys the
        // same read restrictions.
        media = await BindAttachmentReadScope(
            c,
            tx,
            info,
            media,
            form,
            file.Target,
            token
        );
        AttachmentItem item;
        await using (var query = AttachmentQuery(
            c,
            tx,
            info,
            file.Target,
            form,
            file.Id,
            false,
            media,
            false,
            false,
            true
        ))
        {
            await using var reader = await query.ExecuteReaderAsync(token);
            // No matching row within that scope becomes the standard missing-attachment error.
            if (!await reader.ReadAsync(token))
                throw AttachmentMissing();
            item = AttachmentRow(reader);
        }
        var configs = await AttachmentConfigs(
            c,
            tx,
            info,
            false,
            token
        );
        var config = AttachmentConfiguration(configs, info);
        AttachmentSupportedStorage(config);
        // Size is checked before any content is read; negative sizes are rejected as well as those
        // above AttachmentMaximumBytes.
        if (item.Size < 0 || item.Size > AttachmentMaximumBytes)
            throw new ApiException(
                413,
                "rag_file_size",
                "Załącznik przekracza limit 20 MB.",
                null
            );
        var bytes =
            config.Mode == "1"
                ? (
                    await ReadAttachmentFileAsync(
                        c,
                        tx,
                        info,
                        ftp,
                        item,
                        config,
                        token,
                        true
                    )
                ).Bytes
                : null;
        return (item, config, bytes);
    }
}
