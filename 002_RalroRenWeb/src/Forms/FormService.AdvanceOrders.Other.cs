using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Programs;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

// Other version's uncalled bodies moved whole from FormService.AdvanceOrders.cs: they need AddSourceRecord,
// FormatRecordId, CopyOrderRow and PersistInvoiceHeader, which exist nowhere here. Kept out of the build.
public sealed partial class FormService
{
    private async Task<string> CreateAdvanceOrderAsync(InvoiceAdvanceDraft draft, PascalExecutionContext invoice,
        DbConnection connection, DbTransaction transaction, ConnectionInfo info, FormSessionScope scope,
        LicenseStatus? license, long? audit, ApplicationIdentity? user, CancellationToken ct,
        IReadOnlyList<Dictionary<string, string>>? sourceRows = null, string? offer = null)
    {
        SourceFormProgramAccess.Require(_configuration, _programs, license, "05_zamowienia", "dk_zamowienia", "dk_zamowienia_pr");
        await _database.RequireFormScopeAsync(connection, transaction, info, "05_zamowienia", "dk_zamowienia:default", "0", null, ct);
        await _database.RequireTableAllowedAsync("dk_zamowienia_pr", ct, true);
        // Insert limits are checked only when a license is present, and they lock the tables for
        // the rest of the transaction.
        if (license is not null)
        {
            var restrictions = _programs?.Restrictions
                ?? LegacyRestrictions.ForConfiguration(_configuration, license.Product);
            await LegacyTableLimits.RequireInsertAsync(connection, transaction, info.Database, "dk_zamowienia",
                restrictions, license, ct, lockForInsert: true);
            await LegacyTableLimits.RequireInsertAsync(connection, transaction, info.Database, "dk_zamowienia_pr",
                restrictions, license, ct, lockForInsert: true);
        }
        var orderValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["a_id"] = invoice.Values.GetValueOrDefault("a_id", "0")!, ["id_rodzaj"] = "0",
            ["data_dokumentu"] = invoice.Values["data_dokumentu"],
            ["typ_obliczen_sprzedaz"] = invoice.Values.GetValueOrDefault("typ_obliczen_sprzedaz", "0")!,
            ["waluta_kod"] = draft.Currency, ["waluta_kod_wyd"] = draft.Currency,
            ["waluta_kurs"] = draft.Currency == "PLN" ? "1" : invoice.Values["waluta_kurs"],
        };
        // Copied source rows require the row table to be transactional, so a failure partway
        // through rolls back every inserted row.
        if (sourceRows != null)
        {
            await RequireTransactionalTable(connection, transaction, info.Database, "dk_zamowienia_pr", ct);
            orderValues["id_oferta"] = offer ?? "0";
        }
        var orderContext = new PascalExecutionContext(orderValues, "0", "dk_zamowienia", "Add")
            { LoginIdentity = invoice.LoginIdentity };
        var advanceSource = new InvoiceSymbolSelection("nrdok", "zamowienia_p", "data_dokumentu",
            new Dictionary<string, string>());
        // The number is reserved before the insert because nrdok is part of the inserted values.
        var advanceNumber = await SourceRecordNumbering.ReserveAsync(connection, transaction, info, advanceSource, orderContext,
            ((InvoiceFormPascalHost)invoice.Host!).NumberIdentity(), ct);
        orderValues["nrdok"] = advanceNumber.Number;
        var orderId = AddSourceRecord("dk_zamowienia",
            orderValues.Select(pair => KeyValuePair.Create(pair.Key, pair.Value)));
        await LegacyRecordAudit.RecordAsync(connection, transaction, info.Database, audit, user, scope.BranchId,
            "dk_zamowienia", FormatRecordId(orderId), "default", added: true, includeMaster: true, ct);
        // Without source rows, the order gets a single position built from the draft.
        var orderRows = sourceRows == null
            ? new[] { draft.Position(orderId, true) }
            : sourceRows.Select(CopyOrderRow).ToArray();
        foreach (var row in orderRows)
        {
            var rowId = AddSourceRecord("dk_zamowienia_pr", row);
            await LegacyRecordAudit.RecordAsync(connection, transaction, info.Database, audit, user, scope.BranchId,
                "dk_zamowienia_pr", FormatRecordId(rowId), "default", added: true, includeMaster: true, ct);
        }
        return FormatRecordId(orderId);
    }

    private async Task<FormEventResult> ManualInvoiceDiscountAsync(FormSessions.Lease lease, FormEventRequest request, LicenseStatus? license, CancellationToken ct)
    {
        var plan = lease.Plan;
        var rateEditable = !SourceFieldRules.InputDisabled(lease.Context, "rabat")
                           && lease.Context.HostValues.GetValueOrDefault("field:$form:Enabled") is not ("false" or "0");
        // A locked field is rejected before any state is cloned or written.
        if (!rateEditable) throw new ApiException(422, "invoice_discount_locked", "Pole rabatu jest w tym formularzu niedostępne.") { IsValidation = true };
        var action = plan.Event(request, lease.Context);
        // Work is done on a clone, so the lease keeps its old state if anything below throws. It
        // is replaced only by Commit.
        var context = FormSessions.Clone(lease.Context);
        SourceDynamicControls.Receive(context, request.DynamicValues, true);
        FormLifecyclePlan.ApplyBulk(context, plan.ApplyBulk);
        InvoiceDocumentPolicy.RequireSalesWorkflow(context.Values, advance: false);
        var changed = InvoiceBuyerService.ChangedDraftDiscount(plan.Form, lease.Context, request.Values);
        var runs = new List<HookRun>();
        SourceFormProgramAccess.Require(_configuration, _programs, license, plan.Form.Module, "dk_faktury", "dk_faktury_pr");
        // Persisting runs inside a rolled-back transaction, which recalculates the draft without
        // keeping database changes.
        var repriced = await _database.RollbackInvoiceDraftAsync(_configuration, (connection, transaction, info, innerToken) =>
            PersistInvoiceHeader(context, plan.Form, null, null, false, runs, connection, transaction, info, innerToken), ct);
        // The host is detached before the context is committed to the lease.
        context.Host = null;
        repriced?.Publish(_invoiceDrafts, lease);
        lease.Commit(context);
        return new FormEventResult(lease.Id, SourcePrivateFields.Project(plan.Form,
            context.Values.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase)),
            context.Messages.ToArray(), runs, plan.Buttons(context))
        {
            HasPendingChanges = changed,
            HostEffects = FormHostEffects.Project(context, true),
            Version = lease.Version,
        };
    }

}
