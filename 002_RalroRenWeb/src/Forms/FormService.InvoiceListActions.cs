/*
 * Covers sales-invoice list actions. Warehouse issue rows linked to an invoice are read and locked
 * for discount work. A saved invoice can be turned into an unsaved invoice, receipt or proforma
 * draft. Menu print handlers become print commands, and product rows are updated from a child
 * context. In the draft path, InvoiceListDraftKind picks the kind and InvoiceListDraftAsync takes
 * a session lease on the selected record. It then runs every check inside one transaction and
 * returns an open token carrying the copied header and line rows. The record's session is closed
 * in finally.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Reads the issue documents of an invoice inside the caller's transaction, locking them with
    /// FOR UPDATE. Each result row is one document, line and link combination, and a line with no
    /// link row gets a null allocation. The whole read fails rather than returning a partial set if
    /// any row breaks the rules below.
    /// </summary>
    private static async Task<List<DiscountIssueRow>> ReadDiscountIssuesAsync(
        DbConnection connection,
        DbTransaction transaction,
        ConnectionInfo info,
        string invoice,
        CancellationToken ct)
    {
        var warehouse = CorrectionTable(info, "dk_dokumenty");
        var lines = CorrectionTable(info, "dk_dokumenty_pr");
        var link = CorrectionTable(info, "dk_dokumenty_prp");
        await using var command = DatabaseSession.Command(connection, transaction,
            $"""
SELECT d.id,d.nrdok,d.id1,d.waluta_kod,d.waluta_kurs,d.id_oddzial,d.a_id,d.id_dl,COALESCE(d.row_status,0),
       p.id,p.id_faktury_pr,p.id_produktu,p.sztuk,p.s_cena_netto,p.s_cena_brutto,p.id_magazynu,p.id_dl,
       q.id,q.idp2,q.id_produktu,q.idm,q.sztuk,q.idw1,q.idw2,q.idmpz
FROM {warehouse} d
LEFT JOIN {lines} p ON p.id_dokumentu=d.id
LEFT JOIN {link} q ON q.idp1=p.id
WHERE d.id_faktury=@invoice AND COALESCE(d.row_status,0)>=0
ORDER BY d.id,p.id,q.id LIMIT 10001 FOR UPDATE
""");
        BusinessDb.AddWithValue(command.Parameters, "@invoice", invoice);
        await using var reader = await command.ExecuteReaderAsync(ct);
        var result = new List<DiscountIssueRow>();
        while (await reader.ReadAsync(ct))
        {
            // A row is rejected when any of these hold: the count has already reached
            // MaximumRecordXmlRows; the document has no line; d.id_dl is not 1; row_status is not
            // exactly 0 (the WHERE clause still lets positive values through); the line's id_dl is
            // not 1; or the line's id_magazynu differs from the document's id1.
            if (result.Count == MaximumRecordXmlRows || reader.IsDBNull(9) || reader.IsDBNull(10) ||
                reader.IsDBNull(11) || reader.IsDBNull(12) || reader.IsDBNull(15) || reader.IsDBNull(16) ||
                reader.GetInt32(7) != 1 || reader.GetInt32(8) != 0 || reader.GetInt32(16) != 1 ||
                reader.GetInt64(15) != reader.GetInt64(2))
            {
                throw SavedInvoiceDiscountBlocked("Powiązany dokument nie jest kompletnym, aktywnym WZ.");
            }

            // A null branch or a_id becomes 0, and a null number or currency code becomes an empty
            // string. A null exchange rate stays null.
            var issue = new DiscountIssue(reader.GetInt64(0), reader.GetInt64(9), reader.GetInt64(10),
                reader.GetInt64(2), reader.GetInt64(11), reader.GetDecimal(12),
                SqlTextValue.Read(reader, 1) ?? "", SqlTextValue.Read(reader, 3) ?? "",
                reader.IsDBNull(4) ? null : reader.GetDecimal(4),
                reader.IsDBNull(5) ? 0 : reader.GetInt64(5), reader.IsDBNull(6) ? 0 : reader.GetInt64(6));
            // An allocation exists only when a link row was joined. Its null ids become 0 and its
            // null quantity becomes 0m, while idw1, idw2 and idmpz stay nullable.
            var allocation = reader.IsDBNull(17) ? null : new DiscountAllocation(reader.GetInt64(17), issue.Line,
                reader.IsDBNull(18) ? 0 : reader.GetInt64(18), reader.IsDBNull(19) ? 0 : reader.GetInt64(19),
                reader.IsDBNull(20) ? 0 : reader.GetInt64(20),
                reader.IsDBNull(21) ? 0m : reader.GetDecimal(21),
                reader.IsDBNull(22) ? null : reader.GetInt64(22),
                reader.IsDBNull(23) ? null : reader.GetInt64(23),
                reader.IsDBNull(24) ? null : reader.GetInt64(24));
            result.Add(new DiscountIssueRow(issue,
                reader.IsDBNull(13) ? null : reader.GetDecimal(13),
                reader.IsDBNull(14) ? null : reader.GetDecimal(14),
                allocation));
        }

        return result;
    }
    /// <summary>
    /// Returns a kind only for the idsprzedazowa variant of dk_faktury in module 04_faktury. The
    /// handler is matched without regard to case, so "WystawFaktureZProformy" gives "invoice". Any
    /// other handler gives null.
    /// </summary>
    internal static string? InvoiceListDraftKind(NavigationItem list, NavigationContextAction action) =>
        list.Module == "04_faktury" && list.Table == "dk_faktury" && list.Variant == "idsprzedazowa" ? action.Handler.ToLowerInvariant() switch { "wystawfakturezproformy" => "invoice", "wystawparagonzproformy" => "receipt", "mmduplikuj" => "proforma", _ => null } : null;
    internal async Task<NavigationContextResult> InvoiceListDraftAsync(NavigationItem list, NavigationContextAction action, NavigationContextRequest request, FormSessionScope caller, Func<NavigationItem> current, CancellationToken ct)
    {
        var kind = InvoiceListDraftKind(list, action) ?? throw InvoiceListDraftFailure();
        // Needs exactly one selected id and no token, answer or source rows from an earlier round.
        if (request.SelectedIds.Count != 1 || request.InputToken is not null || request.DialogToken is not null || request.Answer is not null || request.SourceRows is not null)
            throw new ApiException(422,"invoice_list_draft_selection","Wybierz jeden dokument do otwarcia szkicu."){IsValidation=true};
        // LoadAsync opens a form session for the record. The finally below closes it with
        // CancellationToken.None so cleanup still runs after cancellation.
        var id=request.SelectedIds[0]; var record=await LoadAsync(list.Module,"dk_faktury:idsprzedazowa",id,ct);
        try { var status=await _database.GetStatusAsync(ct); var scope=FormSessionScope.From(status,list.Module,"dk_faktury:idsprzedazowa",id); using var lease=await _sessions.AcquireAsync(record.SessionId,scope,ct);
            // The callback runs inside the list script operation's ReadCommitted transaction, so
            // the checks and the reads share one snapshot.
            var opened=await _database.ListScriptOperationAsync(_configuration,list,action,request.SelectedIds,request.Panels,caller,async (c,tx,info,identity,token)=>
            { if (!NavigationCatalog.SameSource(list,current())) throw new ApiException(409,"list_source_changed","Źródło listy zmieniło się. Otwórz opcję ponownie.");
                var license=await RequireLicense(token); RequireProgramAccess(lease.Plan.Form, license); if (!(lease.Plan.NativeHost && lease.Plan.Form.StandardButtons.Any(button => button is { Name: "ok", Hidden: false, Enabled: true }))) throw ReadOnlyFormFailure();
                await _database.RequireFormScopeAsync(c,tx,info,list.Module,"dk_faktury:idsprzedazowa",id,scope,token);
                var source=await ReadRecord(c,tx,info.Database,"dk_faktury",id,true,token);
                // A source that is a proforma, opened as an invoice or receipt, goes to
                // OpenProformaInvoiceAsync with a copy of the lease context. paragon is true only
                // for the receipt kind.
                if(kind is not "proforma" && source.GetValueOrDefault("proforma")=="1")
                { var proformaContext=FormSessions.Clone(lease.Context); AttachNativeHost(lease.Plan,proformaContext,c,tx,info,id,token,license); return await OpenProformaInvoiceAsync(lease,proformaContext,source,c,tx,info,license,token,paragon:kind=="receipt"); }
                // A missing id_dt or id_dl gives null, which is not "0", so it also counts as a
                // correction.
                var hasCorrection=source.GetValueOrDefault("id_dt") != "0" || source.GetValueOrDefault("id_dl") != "0";
                var rowStatus=source.GetValueOrDefault("row_status");
                var saleActive=rowStatus is null or "" or "0";
                // Rejects corrections, inactive rows, a branch other than the scope's, and any
                // non-zero id_korektyref, id_faktury_zal or koncowa. It also rejects a receipt
                // whose currency is not PLN.
                if(hasCorrection||!saleActive||source.GetValueOrDefault("id_oddzial")!=scope.BranchId
                    || new[]{"id_korektyref","id_faktury_zal","koncowa"}.Any(field=>source.GetValueOrDefault(field) is not (null or "" or "0"))
                    || kind=="receipt" && source.GetValueOrDefault("waluta_kod") != "PLN")
                    throw InvoiceListDraftFailure();
                // Scope and permissions are also checked for a new record, id "0", because the
                // draft is opened as one.
                await _database.RequireFormScopeAsync(c,tx,info,list.Module,"dk_faktury:idsprzedazowa","0",null,token);
                if(!PascalPermissionScope.Check(1,"dk_faktury","0")
                    || !PascalPermissionScope.Check(1,"dk_faktury_pr","0"))
                    throw ReadOnlyFormFailure();
                SourceFormProgramAccess.Require(_configuration,_programs,license,list.Module,["dk_faktury_pr"]);
                await _database.RequireTableAllowedAsync("dk_faktury_pr",token,true);
                var rows=await InvoiceChildService.ReadSavedRowsAsync(c,tx,info,id,true,token);
                // The source must have at least one line, and every line id must pass permission
                // check 6.
                if(rows.Count==0||!PascalPermissionScope.CheckMany(6,"dk_faktury_pr",[.. rows.Select(row=>row["id"])]))
                    throw InvoiceListDraftFailure();
                // Copies persisted form fields present in the source when they are listed in
                // ReceiptInvoiceHeader or look like "x_…" with x being a, b, o or w. For example
                // "a_id" qualifies and "id_dl" does not. Null values become "".
                var header = lease.Plan.Form.Fields.Where(field => field.Persist && source.ContainsKey(field.Name)
                        && (ReceiptInvoiceHeader.Contains(field.Name)
                        || field.Name.Length > 2 && field.Name[1] == '_'
                            && field.Name[0] is 'a' or 'b' or 'o' or 'w'))
                    .ToDictionary(field => field.Name, field => source[field.Name] ?? "", StringComparer.OrdinalIgnoreCase);
                // These fields are dropped so the new document does not inherit sale date, payment
                // state, print flag, persons or due date.
                foreach (var name in new[] { "data_sprzedazy", "status_platnosci",
                    "faktura_wydruk", "osoba_wystawiajaca", "osoba_odbierajaca",
                    "termin_platnosci_data" }) header.Remove(name);
                // Clears the correction links. id_dl is set to "4" only for a receipt, and
                // proforma to "1" only for the proforma kind.
                header["id_dt"]="0"; header["id_dl"]=kind=="receipt"?"4":"0"; header["proforma"]=kind=="proforma"?"1":"0"; header[PurchaseStockOption]="0";
                // Each child is a case-insensitive copy of a saved line without its id and without
                // the ReceiptLineRelations keys.
                var children=rows.Select(row=>row.Where(field => field.Key != "id"
                    && !ReceiptLineRelations.Contains(field.Key))
                    .ToDictionary(field => field.Key, field => field.Value, StringComparer.OrdinalIgnoreCase)).ToArray();
                // Each child points at the placeholder document id -1000001, which matches the
                // draft's id. A status field, when present, is reset to "0".
                foreach(var child in children) { child["id_dokumentu"]=(-1000001L).ToString(CultureInfo.InvariantCulture); if(child.ContainsKey("status")) child["status"]="0"; }
                var draft=new SourceDocumentDraft("dk_faktury","dk_faktury_pr",-1000001L,children){Variant="idsprzedazowa"};
                // Opens record "0" of the form. The token from _sourceOpens ties the caller, the
                // header and the line draft to this open command.
                var open=new FormOpenCommand(list.Module,"dk_faktury:idsprzedazowa","0",lease.Plan.Form.Caption); return open with{OpenToken=_sourceOpens.Issue(caller,open,header,documentDraft:draft)};
            },ct,isolationLevel:IsolationLevel.ReadCommitted);
            return new(true, false, [], null, null) { OpenRequested = opened };
        } finally { await CloseAsync(list.Module,"dk_faktury:idsprzedazowa",id,record.SessionId,CancellationToken.None); }
    }
    private static ApiException InvoiceListDraftFailure() => new(422,"invoice_list_draft_source","Szkic proformy wymaga zwykłej aktywnej faktury sprzedaży bez powiązania z korektą lub grupą zaliczek."){IsValidation=true};

    /// <summary>
    /// Recognizes the four menu print handlers without regard to case, and only for table
    /// dk_faktury.
    /// </summary>
    internal static bool InvoiceMenuPrintAction(string table, string handler) =>
        table == "dk_faktury"
        && handler.ToLowerInvariant() is "mndrukujdokument" or "mnwezwaniebezodsetek"
            or "mnwezwanie" or "mnwezwanieprzedsadowe";

    internal async Task<SourceRecordPrintCommand> InvoiceMenuPrintCommandAsync(
        string variant, string id, string handler, DbConnection c,
        DbTransaction tx, ConnectionInfo info, LicenseStatus license,
        CancellationToken ct)
    {
        var form = _catalog.Get("04_faktury", "dk_faktury:" + variant);
        RequireProgramAccess(form, license);
        await _database.RequireFormScopeAsync(c, tx, info, form.Module,
            form.Key, id, null, ct);
        await _database.RequireApplicationPrintAsync(c, tx, info, ct);
        // The three reminder handlers map to templates p4, p5 and p6. "mndrukujdokument" gives
        // null, leaving the template choice to LegacyFormPrintTemplates.
        var template = handler.ToLowerInvariant() switch
        {
            "mnwezwaniebezodsetek" => "p4",
            "mnwezwanie" => "p5",
            "mnwezwanieprzedsadowe" => "p6",
            _ => null,
        };
        var layout = new LegacyFormLayoutCatalog(_catalog).Get(form.Module, form.Key);
        var permissions = await _database.GetNavigationPermissionContextAsync(
            c, tx, info, ct, LegacyFormLayoutService.RequiredConditions(layout),
            form.Table);
        var values = await ReadRecord(c, tx, info.Database, form.Table,
            id, false, ct);
        // The layout is resolved with the record's own values added to the permission context, so
        // conditions on buttons are judged against this record.
        layout = new LegacyFormLayoutService(new LegacyFormLayoutCatalog(_catalog), _database, _licenses)
            .Resolve(layout, license, permissions with
            {
                FieldValues = values.ToDictionary(pair => pair.Key,
                    pair => pair.Value ?? ""),
            });
        // Single throws unless the layout has exactly one print button. A hidden or disabled one
        // gives 403.
        if (layout.StandardButtons.Single(button =>
                button.Name == "print") is { Hidden: true } or { Enabled: false })
        {
            throw new ApiException(403, "form_print_disabled",
                "Drukowanie jest wyłączone w tym formularzu.");
        }
        LegacyFormPrintTemplates.Select(layout, template);
        return new SourceRecordPrintCommand(new FormOpenCommand(form.Module,
            form.Key, id, form.Caption), template);
    }

    private Task<NavigationContextResult> UpdateInvoiceProductsAsync(
        FormSessions.Lease lease, LegacyFormShowTable source,
        NavigationContextAction action,
        ChildContextRequest request, LicenseStatus license,
        (string Identity, int Version) change, CancellationToken ct)
    {
        // Rejects tokens and answers, and rejects a request that sets both SourceRow and
        // SourceRows.
        if (request.InputToken is not null || request.Answer is not null
            || request.DialogToken is not null
            || request.SourceRow is not null && request.SourceRows is not null)
            throw SourceInvoiceProductRows.Invalid();
        // Takes SourceRows, or else the single SourceRow, or else an empty list, and copies it
        // against SelectedIds with limit 200.
        var rows = SourceListRow.Copy(
            request.SourceRows ?? (request.SourceRow is null ? [] : [request.SourceRow]),
            request.SelectedIds, 200);
        if (rows.Any(row => !SourceListRow.ValidPhysical(row.NativeId)))
            throw SourceInvoiceProductRows.Invalid();
        // Editing is refused for a read-only license, form or action, for an action that is hidden
        // or unsupported, and when the child table does not allow "edit".
        if (license.ReadOnly || IsReadOnlyForm(lease.Context) || action.ReadOnly
            || !action.Visible || !action.Supported
            || !LegacyChildActions.Allows(source, "edit"))
            throw ReadOnlyFormFailure();
        // Related values from the request are applied to the lease before the mutation so
        // UpdateCollectionAsync sees them.
        ReceiveRelatedValues(lease, request.Values);
        return _database.MutateAsync(_configuration, async (c, tx, info, token) =>
        {
            return await UpdateCollectionAsync(lease, source, action, rows,
                c, tx, info, token, license, change);
        }, true, ct, IsolationLevel.ReadCommitted);
    }
}
