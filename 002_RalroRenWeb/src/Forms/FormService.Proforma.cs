using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Opens a new sales document issued from the saved pro-forma of the lease: an invoice of the
    /// pro-forma's kind, a receipt when paragon is true, or an advance invoice over the
    /// pro-forma's VAT rates when advance is true. Nothing is written here; the new document is
    /// handed over as an unsaved draft bound to the pro-forma, and its save checks the pro-forma
    /// again.
    /// </summary>
    private async Task<FormOpenCommand> OpenProformaInvoiceAsync(
        FormSessions.Lease lease, PascalExecutionContext context, Dictionary<string, string?>? source,
        DbConnection c, DbTransaction tx, ConnectionInfo info, LicenseStatus? license,
        CancellationToken ct, bool advance = false, bool paragon = false)
    {
        XmlForm form = lease.Plan.Form;
        string id = lease.Scope.RecordId;
        RequireProgramAccess(form, license);
        // The menu the pro-forma was opened from must allow adding a document.
        RequireOriginAction(form, context, "add", license!);
        // Only a live pro-forma of the session's branch, with no correction, final-invoice or
        // receipt link, can be issued. An advance pro-forma (kind 6, in an order's advance group)
        // issues only an advance; a receipt needs a plain PLN pro-forma.
        string? kind = source?.GetValueOrDefault("id_dl");
        if (source is null || form.Table != "dk_faktury" || source.GetValueOrDefault("proforma") != "1"
            || source.GetValueOrDefault("id_dt") != "0" || source.GetValueOrDefault("row_status") is not (null or "" or "0")
            || source.GetValueOrDefault("id_oddzial") != lease.Scope.BranchId
            || new[] { "id_korektyref", "koncowa", "id_paragon_fkt" }.Any(field => source.GetValueOrDefault(field) is not (null or "" or "0"))
            || (advance ? kind is not ("0" or "6") : kind is "4" or "6" || source.GetValueOrDefault("id_faktury_zal") is not (null or "" or "0"))
            || paragon && (advance || kind != "0" || source.GetValueOrDefault("waluta_kod") != "PLN"))
            throw SourceProformaIssue.Changed();
        string issuedKind = advance ? "6" : paragon ? "4" : kind ?? "0";
        string offer = source.GetValueOrDefault("id_oferty") is { Length: > 0 } linkedOffer ? linkedOffer : "0";
        // A pro-forma marked as paid carries its payment date, which the issue check guards.
        string? paid = source.GetValueOrDefault("termin_platnosci") == "Zapłacona" ? source.GetValueOrDefault("termin_platnosci_data") ?? "" : null;
        IReadOnlyList<Dictionary<string, string>> lines = await InvoiceChildService.ReadSavedRowsAsync(c, tx, info, id, true, ct);
        if (lines.Count == 0 || !PascalPermissionScope.CheckMany(6, "dk_faktury_pr", [.. lines.Select(row => row["id"])]))
            throw SourceProformaIssue.Changed();
        var origin = new SourceProformaIssue(id, Version(source), ProformaLines(lines), issuedKind, offer, paid!);
        // The same check runs again when the new document is saved: it locks the pro-forma, and
        // refuses one that already has a document or whose offer is no longer live.
        lines = await RequireProformaIssueAsync(origin, lease.Scope, c, tx, info, ct);
        await _database.RequireFormScopeAsync(c, tx, info, form.Module, "dk_faktury:idsprzedazowa", "0", null, ct);
        if (!PascalPermissionScope.Check(1, "dk_faktury", "0") || !PascalPermissionScope.Check(1, "dk_faktury_pr", "0"))
            throw ReadOnlyFormFailure();
        SourceFormProgramAccess.Require(_configuration, _programs, license, form.Module, ["dk_faktury_pr"]);
        await _database.RequireTableAllowedAsync("dk_faktury_pr", ct, true);
        // The header takes the persisted form fields of the pro-forma that a copy keeps, as the
        // list's invoice draft does; dates, payment state and people come from the new form.
        var header = form.Fields.Where(field => field.Persist && source.ContainsKey(field.Name)
                && (ReceiptInvoiceHeader.Contains(field.Name)
                || field.Name.Length > 2 && field.Name[1] == '_' && field.Name[0] is 'a' or 'b' or 'o' or 'w'))
            .ToDictionary(field => field.Name, field => source[field.Name] ?? "", StringComparer.OrdinalIgnoreCase);
        foreach (var name in new[] { "data_sprzedazy", "status_platnosci", "faktura_wydruk", "osoba_wystawiajaca",
                     "osoba_odbierajaca", "termin_platnosci_data" }) header.Remove(name);
        header["id_dt"] = "0"; header["id_dl"] = issuedKind; header["proforma"] = "0"; header["koncowa"] = "0";
        header["id_proformy"] = id; header["id_oferty"] = offer; header[PurchaseStockOption] = "0";
        string relation = (-1000001L).ToString(CultureInfo.InvariantCulture);
        InvoiceAdvanceDraft? advanceDraft = null;
        IReadOnlyList<Dictionary<string, string>> children;
        if (advance)
        {
            // The advance takes the whole pro-forma value, one line per VAT rate of the pro-forma.
            // A pro-forma of an order continues that order's advance group.
            var (rates, gross) = await ReadProformaAdvanceRatesAsync(id, lines, c, tx, info, ct);
            string currency = source.GetValueOrDefault("waluta_kod") is { Length: > 0 } code ? code : "PLN";
            InvoiceAdvanceOrigin? advanceOrigin = null;
            decimal orderGross = gross;
            if (source.GetValueOrDefault("id_zamowienia") is not (null or "" or "0") and { } order)
            {
                var current = await ReadAdvanceOrderAsync(order, c, tx, info, lease.Scope, license, ct);
                // A pro-forma already in the order's advance group must be in its active group.
                if (current.Origin.Currency != currency || gross > current.Open
                    || source.GetValueOrDefault("id_faktury_zal") is not (null or "" or "0") and var group && group != current.Origin.FirstId)
                    throw SourceProformaIssue.Changed();
                (advanceOrigin, orderGross) = (current.Origin, current.Gross);
                header["a_id"] = current.Origin.BuyerId;
            }
            else if (source.GetValueOrDefault("id_faktury_zal") is not (null or "" or "0")) throw SourceProformaIssue.Changed();
            header["id_zamowienia"] = advanceOrigin?.OrderId ?? "0";
            header["id_faktury_zal"] = advanceOrigin?.FirstId ?? "0";
            header["waluta_kod"] = currency;
            advanceDraft = new InvoiceAdvanceDraft(orderGross, gross,
                (int)decimal.Round(rates[0].Rate * 100m, MidpointRounding.AwayFromZero), currency, advanceOrigin!)
            { SourceRates = rates };
            children = advanceDraft.Positions(-1000001L);
        }
        else
        {
            // The lines are copied without their ids and line relations, attached to the same
            // placeholder document id as the draft below.
            children = lines.Select(row =>
            {
                var child = row.Where(field => field.Key != "id" && !ReceiptLineRelations.Contains(field.Key))
                    .ToDictionary(field => field.Key, field => field.Value, StringComparer.OrdinalIgnoreCase);
                child["id_dokumentu"] = relation;
                if (child.ContainsKey("status")) child["status"] = "0";
                return child;
            }).ToArray();
        }
        var draft = new SourceDocumentDraft("dk_faktury", "dk_faktury_pr", -1000001L, children)
        { Variant = "idsprzedazowa", ProformaIssue = origin };
        var open = new FormOpenCommand(form.Module, "dk_faktury:idsprzedazowa", "0", form.Caption);
        return open with { OpenToken = _sourceOpens.Issue(lease.Scope, open, header, null, null, draft,
            lease.SourceContinuationCancellation, advanceDraft) };
    }
}
