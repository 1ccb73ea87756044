/*
 * Serves attachment downloads and mail drafts for rows of a child table inside a parent form, and
 * builds the per-row forms, shared writable fields and hidden columns that child lists and imports
 * use. Both attachment entry points pass a source predicate and a database reader to one shared
 * routine. That routine checks the ids, the license and the form session, and tests the predicate.
 * Inside a single database query it then checks export rights and each selected row before the
 * reader runs. Workbook import checks the child import request before parsing the file.
 */
using RalroRen.Web.Navigation;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    public Task<Attachments.AttachmentDownload> DownloadChildAttachmentsAsync(string module, string key, string parentId,
        ChildAttachmentArchiveRequest request, Attachments.AttachmentFtp ftp, CancellationToken ct)
    {
        // The download passes DownloadAttachments as its gate, so a source without that flag is
        // rejected with 422 before any database work.
        return WithChildAttachmentSelectionAsync(module, key, parentId, request,
            source => source.DownloadAttachments,
            (connection, transaction, info, table, ids, token) =>
                _database.ReadAttachmentArchiveAsync(connection, transaction, info, table, ids, ftp, token), ct);
    }

    public Task<Mail.RecordAttachmentMailDraft> PrepareChildAttachmentMailAsync(string module, string key, string parentId,
        ChildAttachmentArchiveRequest request, Attachments.AttachmentFtp ftp, CancellationToken ct)
    {
        // The local mail requirement is checked before the selection routine runs, so it fails
        // ahead of id, license or session checks.
        Mail.RecordAttachmentMailDraft.RequireLocal(_configuration);
        return WithChildAttachmentSelectionAsync(module, key, parentId, request,
            source => source.MailAttachments,
            (connection, transaction, info, table, ids, token) =>
                _database.ReadAttachmentMailAsync(connection, transaction, info, table, ids, ftp, token), ct);
    }

    private async Task<T> WithChildAttachmentSelectionAsync<T>(string module, string key, string parentId,
        ChildAttachmentArchiveRequest request, Func<LegacyFormShowTable, bool> allows,
        Func<global::System.Data.Common.DbConnection, global::System.Data.Common.DbTransaction?, ConnectionInfo,
            string, IReadOnlyList<string>, CancellationToken, Task<T>> read, CancellationToken ct)
    {
        ValidateId(parentId, allowNew: false);
        var ids = NavigationAttachmentArchiveRequest.ValidateSelection(request.SelectedIds);
        var license = await RequireLicense(ct);
        // A null license passes this check; only an explicit ReadOnly of true is refused.
        if (license?.ReadOnly == true) throw new ApiException(403, "attachment_archive_forbidden",
            "Licencja udostępnia formularz wyłącznie do odczytu.");
        var status = await _database.GetStatusAsync(ct);
        var scope = FormSessionScope.From(status, module, key, parentId);
        // The session is disposed when the method returns, which is after the awaited query has
        // finished using it.
        using var session = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        RequireProgramAccess(session.Plan.Form, license);
        var source = ChildMenuSource(session, request.SourceIdentity);
        if (!allows(source)) throw new ApiException(422, "attachment_archive_list", "Ta tabela dokumentu nie udostępnia pobierania załączników.");
        // Export rights, the parent lookup, the row checks and the read all share one connection
        // and transaction.
        return await _database.QueryAsync(async (connection, transaction, info, cancellation) =>
        {
            await _database.RequireApplicationExportAsync(connection, transaction, info, status, cancellation);
            var parent = await ChildParentAsync(session, source, connection, transaction, info, cancellation);
            // The reader runs only after every selected id has gone through RequireChildRowAsync
            // against the same parent.
            foreach (var id in ids)
                await RequireChildRowAsync(source, parentId, id, parent, connection, transaction, info, cancellation,
                    SourceNavigationFormIdentity.ParentValue(session.Context));
            // The null-forgiving ParentLink assumes the source is a linked child table; the reader
            // gets that child table's name.
            return await read(connection, transaction, info, source.ParentLink!.ChildTable, ids, cancellation);
        }, ct);
    }

    private Dictionary<string, XmlForm> ChildRecordForms(string module, LegacyFormShowTable source,
        IReadOnlyDictionary<string, Dictionary<string, string?>> rows, LicenseStatus? license)
    {
        var table = source.ParentLink!.ChildTable;
        // Caches one resolved form per variant, compared case-insensitively, so rows with variants
        // "a" and "A" trigger a single catalog lookup.
        var variants = new Dictionary<string, XmlForm>(StringComparer.OrdinalIgnoreCase);
        return rows.ToDictionary(pair => pair.Key, pair =>
        {
            var variant = LegacyChildActions.Variant(source, pair.Value);
            if (variants.TryGetValue(variant, out var form)) return form;
            form = _catalog.ResolveNavigationForm(module, table, table + ":" + variant,
                candidate => ProgramAllows(candidate.Module, candidate.Table, license));
            variants.Add(variant, form);
            return form;
        }, StringComparer.Ordinal);
    }

    /// <summary>
    /// Intersects the persisted field names of all forms. For example, {name, qty} and {qty, price}
    /// give {qty}. A null form contributes an empty set and so empties the result.
    /// </summary>
    private static HashSet<string> CommonChildWriteFields(IEnumerable<XmlForm> forms, string relation)
    {
        HashSet<string>? common = null;
        foreach (var form in forms)
        {
            var names = form?.Fields.Where(field => field.Persist).Select(field => field.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase) ?? [];
            if (common is null) common = names;
            else common.IntersectWith(names);
        }
        common ??= [];
        // System, relation and credential columns are removed even when every form persists them.
        common.ExceptWith(["id", relation, "id_oddzial", "add_id_users", "add_time", "haslo", "login"]);
        return common;
    }

    private static IReadOnlySet<string> ChildProjectionDenied(LegacyFormShowTable source,
        IEnumerable<XmlForm> forms, LicenseStatus? license, NavigationPermissionContext permissions)
    {
        var denied = SourceChildListCells.DeniedNames(source, license, permissions)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Fields with an md5 editor in any non-null form are hidden by name.
        denied.UnionWith(forms.Where(form => form is not null).SelectMany(form => form.Fields)
            .Where(field => field.Editor == "md5").Select(field => field.Name));
        // Legacy uploaded-file cells are external links/files, never DataTable
        // text, so a stale select alias must not export their stored value.
        denied.UnionWith(source.Columns.Where(column =>
            column.Editor is "md5" or "image").SelectMany(column => new[] { column.Name, SourceChildListCells.Name(source, column) }));
        denied.Add("haslo");
        return denied;
    }

    public async Task<ImportWorkbook> ChildImportWorkbookAsync(string module, string key, string parentId,
        string sessionId, string sourceIdentity, IFormFile file, int sheet, CancellationToken ct)
    {
        await ChildImportAsync(module, key, parentId, new ChildImportRequest(sessionId, sourceIdentity), ct);
        var workbook = await ReadImportWorkbookAsync(file, sheet, ct);
        // 201 allows a header row plus 200 data rows, so a sheet of 202 rows is rejected.
        if (workbook.Rows.Count > 201)
            throw new ApiException(422, "import_workbook", "Podziel plik na partie po maksymalnie 200 wierszy i nagłówek.");
        return workbook;
    }
}
