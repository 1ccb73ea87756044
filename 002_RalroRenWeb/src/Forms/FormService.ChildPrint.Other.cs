// Another version's PrintChildAsync (runtime list print over types that exist nowhere), kept out of the build; this version's is in FormService.ChildPrint.cs.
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
                limit: 5000, offset: 0, ct, fixedHistory: true, readGuard: ResourcePlannerReadGuard(this, session));
            // A period over 5000 rates is refused rather than printed truncated, because the
            // preview reads at most 5000 rows from offset 0.
            if (period.Data.HasMore) throw new ApiException(422, "child_print_limit", "Wybierz krótszy okres historii NBP do wydruku.");
            if (period.Data.Rows.Count == 0) throw new ApiException(404, "child_print_empty", "Brak kursów w wybranym okresie.");
            var names = period.Data.Columns.ToList();
            var columns = period.PhysicalColumns.Where(column => column.Visible).ToArray();
            var print = new SelectedListPrintRequest(
                columns.Select(column => column.Caption).ToArray(),
                period.Data.Rows.Select((row, index) => new SelectedListPrintRow(
                    "nbp-" + index.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Enumerable.Range(0, columns.Length).Select(position =>
                    {
                        var column = columns[position];
                        // A row shorter than the physical column list yields null for the missing
                        // cells instead of throwing.
                        var value = position < row.Count ? row[position] : null;
                        // Logical names are matched case-insensitively. When a column has no
                        // logical name in the result, its raw value is printed without
                        // list-specific formatting.
                        var logical = Array.FindIndex(names.ToArray(), name =>
                            string.Equals(name, column.LogicalName, StringComparison.OrdinalIgnoreCase));
                        return RalroRen.Web.Navigation.NavigationRecordReader.MailValue(column.Kind,
                            logical >= 0 ? SourceChildListCells.Value(module, source, names[logical], value) : value);
                    }).ToArray())).ToArray());
            var fields = columns.Select(session.NavigationField).ToArray();
            return await _database.QueryAsync((connection, transaction, info, cancellation) =>
                New(session, "child-print:" + source.SourceIdentity, module, key).PrintRuntimeList(
                    connection, transaction, status,
                    new RuntimeListPrintKind.NbpHistory(columns, period.PhysicalColumns, period.Data.Sql,
                        period.Data.Parameters),
                    fields, license, print, jobs, info, cancellation, readGuard: ResourcePlannerReadGuard(this, session)), ct);
        }
        return await _database.QueryAsync(async (connection, transaction, info, cancellation) =>
        {
            await _database.RequireApplicationExportAsync(connection, transaction, info, status, cancellation);
            var parent = await ChildParentAsync(session, source, connection, transaction, info, cancellation);
            // If the parent's own key is one of the draft's row keys, the parent exists only as a
            // draft. Printing is refused until the form is saved.
            if (draft?.RowKeys is { } keys && long.TryParse(parent[session.Plan.Form.PrimaryKeyName],
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var parentKey) &&
                keys.Contains(parentKey))
                throw new ApiException(409, "source_list_parent_required", "Najpierw zapisz formularz.");
            return await _legacy.PrintAsync(connection, transaction, info,
                status, source, parent, session.Values, new RuntimeListPrintRequest(license, request.RecordId,
                    SourceInvoiceProductRows.Authorize(module, source, request.RecordId, request.SourceRow)),
                jobs, request.TemplateId, session.NavigationFieldsAsync, cancellation,
                ResourcePlannerReadGuard(this, session), SourceNavigationFormIdentity.ParentValue(session.Context));
        }, ct);
    }
}
