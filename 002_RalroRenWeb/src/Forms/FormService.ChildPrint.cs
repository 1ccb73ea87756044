using RalroRen.Web.Navigation;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    public async Task<object> PrintChildAsync(string module, string key, string parentId,
        ChildPrintRequest request, PrintJobStore jobs, CancellationToken ct)
    {
        // Zero is allowed here because a parent of "0" means an unsaved document whose child list
        // lives in the session draft.
        ValidateId(parentId, allowNew: true);
        // Offsets outside 0 to 5000 are rejected before any licence or session work.
        if (request.Offset is < 0 or > 5000) throw new ApiException(400, "child_page_invalid", "Niepoprawna strona listy.");
        var license = await RequireLicense(ct);
        var status = await _database.GetStatusAsync(ct);
        var scope = FormSessionScope.From(status, module, key, parentId);
        using var session = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        ReceiveRelatedValues(session, request.Values);
        RequireProgramAccess(session.Plan.Form, license);
        var source = ChildSource(session, request.SourceIdentity, "print");
        var invoiceRows = SourceInvoiceProductRows.List(module, source);
        // A supplied row key must fit the kind of list. Invoice product rows use their own check.
        // Reservation documents need the physical id to equal RecordId and a native id of at most
        // 110 characters. Any other list refuses a row key.
        if (request.SourceRow is not null && !(invoiceRows
                ? SourceInvoiceProductRows.Valid(request.SourceRow, request.RecordId)
                : SourceReservationDocument.List(module, source) && request.SourceRow.PhysicalId == request.RecordId
                    && request.SourceRow.NativeId is { Length: <= 110 }))
            throw new ApiException(400, "child_print_selection", "Klucz wiersza wydruku nie odpowiada tej liście.");
        // On invoice product lists a record id is accepted only together with its row key.
        if (invoiceRows && request.RecordId is not null && request.SourceRow is null) throw SourceInvoiceProductRows.Invalid();
        // A draft table exists only for an unsaved parent. For saved parents it stays null and
        // RecordId is validated as a database id.
        var named = parentId == "0" ? SourceFormDraft.Get(session.Context) : null;
        var draft = named?.Table(source);
        // The stored draft must match the current form layout before its rows can be printed.
        if (draft is not null) named.RequireCurrent(new LegacyFormLayoutCatalog(_catalog).Get(module, key));
        if (request.RecordId is not null)
        {
            // A private draft list accepts only negative keys that are already in the draft. The
            // key must also round-trip exactly, so "-07" or "+-7" is refused even though it parses
            // to a draft key.
            if (draft is null) ValidateId(request.RecordId, request.SourceRow is not null);
            else if (!(long.TryParse(request.RecordId,
                           System.Globalization.NumberStyles.AllowLeadingSign,
                           System.Globalization.CultureInfo.InvariantCulture,
                           out var rowKey) && rowKey < 0 &&
                       draft.RowKeys?.Contains(rowKey) == true &&
                       rowKey.ToString(System.Globalization.CultureInfo.InvariantCulture) == request.RecordId))
                throw new ApiException(404, "child_print_selection",
                    "Pozycja nie należy do prywatnej listy tego dokumentu.");
        }
        var search = SourceChildSearch.Normalize(request.Search ??
            session.Context.HostValues.GetValueOrDefault($"table:{source.SourceIdentity}:SearchValue"));
        // The unsaved-children check is skipped for exchange-rate history and for draft lists,
        // which print from their own data.
        if (source.Adapter != "nbp-history" && draft is null)
            SourceUnsavedChildren.Require(parentId, session.Plan.Form, source);
        if (source.Adapter == "nbp-history")
        {
            if (request.TemplateId is not null)
                throw new ApiException(403, "list_print_template_denied", "Historia NBP udostępnia wydruk systemowy.");
            if (SourceChildSearch.Active(search, request.SearchOptions)) throw new ApiException(422, "child_search_unsupported", "Historia NBP wymaga własnego adaptera wyszukiwania.");
            // The exchange-rate history prints the whole chosen period, so template, search and
            // single-row selection are all refused.
            if (request.RecordId is not null) throw new ApiException(422, "child_print_selection", "Historia NBP udostępnia wydruk wybranego okresu.");
            if (_licenses is null) throw new ApiException(422, "child_license_context", "Brakuje kontekstu licencji.");
            var period = await (_currencyHistory ?? NbpCurrencyHistory.Shared).PreviewAsync(_database, session, source, _licenses, _programs,
                limit: 5000, offset: 0, ct, printing: true, authorizeParent: ResourcePlannerReadGuard(this, session));
            // A period over 5000 rates is refused rather than printed truncated, because the
            // preview reads at most 5000 rows from offset 0.
            if (period.Data.HasMore) throw new ApiException(422, "child_print_limit", "Wybierz krótszy okres historii NBP do wydruku.");
            if (period.Data.Rows.Count == 0) throw new ApiException(404, "child_print_empty", "Brak kursów w wybranym okresie.");
            return await PrintChildRowsAsync(module, key, parentId, scope, session, source, period, null, jobs, ct);
        }
        var snapshot = await _database.QueryAsync(async (connection, transaction, info, cancellation) =>
        {
            await _database.RequireApplicationExportAsync(connection, transaction, info, status, cancellation);
            var parent = await ChildParentAsync(session, source, connection, transaction, info, cancellation);
            // If the parent's own key is one of the draft's row keys, the parent exists only as a
            // draft. Printing is refused until the form is saved.
            if (draft?.RowKeys is { } keys && long.TryParse(parent["id"],
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var parentKey) &&
                keys.Contains(parentKey))
                throw new ApiException(409, "source_list_parent_required", "Najpierw zapisz formularz.");
            // Without a selected record up to 5000 rows are read from the start; with one, a page
            // of 200 from the request offset that holds it.
            var snapshot = await _database.ReadLegacyChildrenAsync(connection, transaction, info, source, source.ParentLink,
                long.Parse(parentId, System.Globalization.CultureInfo.InvariantCulture),
                request.RecordId is null ? 5000 : 200, request.RecordId is null ? 0 : request.Offset, cancellation,
                license: license, module: module, formKey: key, parentValues: parent, documentDraft: draft,
                search: search, searchOptions: request.SearchOptions,
                nativeParentId: SourceNavigationFormIdentity.ParentValue(session.Context));
            // A whole-list print that would be cut at 5000 rows is refused.
            if (request.RecordId is null && snapshot.Data.HasMore)
                throw new ApiException(422, "child_print_limit", "Lista przekracza limit 5000 rekordów wydruku. Zaznacz rekord.");
            // The list's print hooks run on the rows to print: fonprintbefore may cancel the print,
            // and a preview rendered by fonprint (for a chosen template) or fonlistprint replaces
            // the standard list.
            var template = request.TemplateId is null ? null : NavigationPrintTemplates.Select(
                NavigationPrintTemplates.Resolve(SourceChildListCells.PrintTemplates(source), source.ParentLink.ChildTable,
                    license ?? throw new ApiException(403, "license_required", "Nie można potwierdzić licencji."),
                    snapshot.SummaryPermissions), request.TemplateId);
            var rows = ChildPrintRows(source, snapshot, request.RecordId, cancellation);
            var hooks = RunChildPrintHooks(session, source, template, request.RecordId, rows.Data, rows.Indexes,
                rows.Columns.Select(column => column.Name).ToArray(), rows.IdIndex, connection, transaction, info,
                license!, cancellation);
            object? printed = hooks.Cancelled ? new { cancelled = true } : hooks.SourcePrintHost?.Publish(jobs);
            return (Snapshot: snapshot, Printed: printed);
        }, ct);
        return snapshot.Printed ?? await PrintChildRowsAsync(module, key, parentId, scope, session, source,
            snapshot.Snapshot, request.RecordId, jobs, ct);
    }

    /// <summary>
    /// The presented rows of a child list that a print takes: its visible columns and, with a
    /// record id, only the row whose id equals it.
    /// </summary>
    private static (RowPreview Data, List<string> Names, LegacyChildPhysicalColumn[] Columns, int IdIndex, int[] Indexes)
        ChildPrintRows(LegacyFormShowTable source, LegacyChildSnapshot snapshot, string? recordId, CancellationToken ct)
    {
        var data = SourceChildListCells.Present(source, snapshot.Data, snapshot.DisplayValues, DateTime.Now, ct);
        var names = data.Columns.ToList();
        var columns = snapshot.PhysicalColumns.Where(column => column.Visible && names.Contains(column.Name)).ToArray();
        if (columns.Length == 0) throw new ApiException(422, "child_print_columns", "Brak widocznych kolumn do wydruku.");
        var idIndex = names.IndexOf("id");
        if (idIndex < 0 && recordId is not null)
            throw new ApiException(422, "child_print_selection", "To zestawienie udostępnia wydruk całej listy.");
        var indexes = Enumerable.Range(0, data.Rows.Count).Where(index => recordId is null ||
            Convert.ToString(data.Rows[index][idIndex], System.Globalization.CultureInfo.InvariantCulture) == recordId).ToArray();
        if (indexes.Length == 0) throw new ApiException(404, "child_print_empty", recordId is null
            ? "Brak rekordów do wydruku w bieżącej tabeli. Sprawdź filtry i odśwież listę."
            : "Zaznaczona pozycja nie jest już dostępna do wydruku. Odśwież tabelę i zaznacz ją ponownie.");
        return (data, names, columns, idIndex, indexes);
    }

    /// <summary>Prints the rows of a read child list (ChildPrintRows) as the standard list layout.</summary>
    private async Task<object> PrintChildRowsAsync(string module, string key, string parentId,
        FormSessionScope scope, FormSessions.Lease session, LegacyFormShowTable source, LegacyChildSnapshot snapshot,
        string? recordId, PrintJobStore jobs, CancellationToken ct)
    {
        var (data, names, columns, _, indexes) = ChildPrintRows(source, snapshot, recordId, ct);
        var print = new SelectedListPrintRequest(columns.Select(column => column.Caption).ToArray(),
            indexes.Select(row => data.Rows[row]).Select((row, index) => new SelectedListPrintRow(
                (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                columns.Select(column => Convert.ToString(row[names.IndexOf(column.Name)],
                    System.Globalization.CultureInfo.InvariantCulture) ?? "").ToArray())).ToArray());
        // A column declared in the list prints with its own format; any other as plain text.
        var fields = columns.Select(column => source.Columns.FirstOrDefault(field => field.Name == column.Name) is { } declared
            ? SourceChildListCells.Field(declared)
            : new NavigationField(column.Name, column.Caption, column.Type, true, false, column.Name)).ToArray();
        return await CreateSourceListPrintAsync(module, key, parentId, scope, session, source, jobs, fields, print,
            columns, ct);
    }
}
