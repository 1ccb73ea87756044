/*
 * Lists the attachments of a record or scope. It resolves the access context, the media binding
 * and the read scope, then runs two queries: one for the distinct category names and one for a
 * page of rows, with optional search and category filters. The page query asks for one row more
 * than it returns, so the caller learns whether another page exists. The file also removes
 * uploaded media without letting errors escape, forwards identity schema authorization, and
 * gathers first-column text values from a parameterized query.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private async Task<AttachmentListing> ListAttachmentsAsync(System.Data.Common.DbConnection c,
        System.Data.Common.DbTransaction? tx, ConnectionInfo info, FormCatalog catalog, AttachmentListRequest request,
        XmlForm? form, CancellationToken token)
    {
        using var trace = OperationTrace.Measure("attachments.list");
        // Order matters here: the context and media access come first, then the owner check (only
        // when a form is given), and last the read-scope binding. Its result replaces `media`, so
        // later queries limit rows to the bound folder.
        var scope = await AttachmentContext(c, tx, info, request.Scope, token);
        var media = await MediaObjectAccess(c, tx, info, catalog, request.Target, "attachment", false, token);
        if (form is not null)
            await AttachmentOwner(c, tx, info, form, request.Target.RecordId, false, token);
        media = await BindAttachmentReadScope(c, tx, info, media, form, request.Target, token);

        var attachmentColumns = await ReadUtilityColumnsAsync(c, tx, info.Database,
            GalvenoAttachmentTable, token);
        var categories = new List<string>();
        await using (var distinct = AttachmentQuery(c, tx, info, request.Target, form,
                              null, false, media, null, true, true))
        {
            // Only non-empty categories are kept, sorted by the first selected column and capped
            // at 200 names.
            distinct.CommandText += " AND IFNULL(kategoria,'')<>'' ORDER BY 1 LIMIT 200";
            await using var reader = await distinct.ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token))
                categories.Add(AttachmentTextValue(reader, 0, 200));
        }
        // The column-presence flags let the query use `pobran` and `publiczny` only when the table
        // has them.
        await using var command = AttachmentQuery(c, tx, info, request.Target, form,
            null, false, media, attachmentColumns.ContainsKey("pobran"),
            false, attachmentColumns.ContainsKey("publiczny"));
        if (request.SearchOptions is { } searchOptions)
        {
            // Type detection assumes both `modyf_time` and `add_time` exist, because the
            // dictionary indexer throws when a key is missing.
            var modifiedIsTemporal = attachmentColumns["modyf_time"].Type is
                "datetime" or "timestamp" or "date";
            var createdIsTemporal = attachmentColumns["add_time"].Type is
                "datetime" or "timestamp" or "date";
            AttachmentSearch.Apply(command, request.Search, searchOptions,
                downloads: attachmentColumns.ContainsKey("pobran"),
                modifiedDate: modifiedIsTemporal,
                createdDate: createdIsTemporal);
        }
        else if (!string.IsNullOrEmpty(request.Search))
        {
            // This is a case-insensitive substring match over name, description, category,
            // relation type and id text. A `LOCATE` result above 0 means the term was found. The
            // term is trimmed first.
            command.CommandText += " AND LOCATE(LOWER(CONVERT(@search USING utf8mb4)) COLLATE " +
                                   "utf8mb4_unicode_ci,LOWER(CONVERT(CONCAT_WS(' ',nazwa,opis," +
                                   "kategoria,rel_type,CAST(id AS CHAR)) USING utf8mb4)) COLLATE " +
                                   "utf8mb4_unicode_ci)>0";
            BusinessDb.AddWithValue(command.Parameters, "@search", request.Search.Trim());
        }
        if (request.Category is not null)
        {
            // A null category applies no filter. An empty string matches uncategorized rows, since
            // `IFNULL` maps NULL to an empty string.
            command.CommandText += " AND IFNULL(kategoria,'')=@category";
            BusinessDb.AddWithValue(command.Parameters, "@category", request.Category);
        }
        // Example: with offset 0, up to 101 rows come back. If all 101 arrive, only 100 are
        // returned and the "more" flag is true.
        command.CommandText +=
            " ORDER BY id DESC LIMIT 101 OFFSET @offset";
        BusinessDb.AddWithValue(command.Parameters, "@offset", request.Offset);
        var rows = new List<AttachmentItem>();
        await using (var reader = await command.ExecuteReaderAsync(token))
            while (await reader.ReadAsync(token)) rows.Add(AttachmentRow(reader));
        // The lookup turns `ModifiedBy` user ids into names. When the lookup is null or has no
        // entry for an id, the raw value is kept.
        var modifierNames = await ReadClosureUserNamesAsync(c, tx, info.Database,
            ["id_user"], rows.Select(item => new object[] { item.ModifiedBy })
                .ToArray(), token);
        return new AttachmentListing(scope,
            rows.Take(100).Select(item => item with
            {
                ModifiedBy = modifierNames?.GetValueOrDefault(item.ModifiedBy, item.ModifiedBy)
                    ?? item.ModifiedBy,
                CanUnlink = request.Target is null || (item.Table == form!.Table &&
                    item.RecordId == request.Target.RecordId &&
                    (media is null || item.Folder == media.Folder)),
            }).ToArray(), rows.Count > 100, DatabaseSession.AttachmentMaximumBytes,
            media?.ReadOnly ?? false)
        {
            Categories = categories,
        };
    }

    private async Task DeleteUploadedMediaQuietlyAsync(AttachmentSettings settings,
        AttachmentFtp ftp, string remote)
    {
        // The timeout is separate from any caller token, so the cleanup stops after ten seconds.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try
        {
            await DeleteMediaUploaded(settings, ftp, remote, timeout.Token);
        }
        catch (Exception exception)
        {
            // Failures are logged as an orphaned file and not rethrown, so the caller's flow goes
            // on.
            _errors?.RecordException(exception, "attachments", "upload-cleanup",
                "attachment_orphan_file", null, null);
        }
    }

    /// <summary>
    /// This overload runs authorization with no transaction and no table list.
    /// </summary>
    private Task AuthorizeIdentitySchemaAsync(DbConnection connection, ConnectionInfo info,
        ApplicationLoginResult identity, CancellationToken cancellation)
        => AuthorizeSchemaStepAsync(connection, info, _schemaConfiguration, cancellation,
            identity.User, null, null);

    private Task AuthorizeIdentitySchemaAsync(DbConnection connection, ConnectionInfo info,
        ApplicationLoginResult identity, DbTransaction transaction,
        IReadOnlyCollection<string> tables, CancellationToken cancellation)
        => AuthorizeSchemaStepAsync(connection, info, _schemaConfiguration, cancellation,
            identity.User, transaction, tables);

    private static async Task<HashSet<string>> ReadMatchingValuesAsync(DbConnection c,
        DbTransaction? tx, string[] names, IReadOnlyList<string> ids, string sql,
        IEnumerable<(string Name, object Value)> parameters, CancellationToken ct)
    {
        await using var command = Command(c, tx, sql);
        foreach (var (name, value) in parameters)
            BusinessDb.AddWithValue(command.Parameters, name, value);
        // Names and ids are paired by index, so `names` needs at least as many entries as `ids`.
        // Each id is parsed as a long in the invariant culture, and a non-numeric id throws.
        for (int index = 0; index < ids.Count; index++)
            BusinessDb.AddWithValue(command.Parameters, names[index],
                long.Parse(ids[index], CultureInfo.InvariantCulture));
        await using var reader = await command.ExecuteReaderAsync(ct);
        // Ordinal comparison removes exact duplicates, and it is case-sensitive.
        var found = new HashSet<string>(StringComparer.Ordinal);
        while (await reader.ReadAsync(ct))
            found.Add(SqlTextValue.Value(reader.GetValue(0), "wartość tekstowa SQL",
                "database_text_encoding"));
        return found;
    }
}
