/*
 * Prepares a new sales invoice form from an order's advance-payment group, either as one more
 * advance invoice or as the closing invoice. The code reads the group's current state, checks that
 * a source invoice belongs to that group, and asks for advance amounts through a callback. It then
 * fills default and group-derived field values. For a closing invoice, it copies the order's lines
 * as positions together with a SHA-256 hash of them. Header and positions share the placeholder id
 * -1000001, and everything travels inside an issued open token.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Returns null when the advance questions end without amounts, even though the declared type
    /// is not nullable.
    /// </summary>
    internal async Task<FormOpenCommand> ModifyFinalInvoiceAsync(
        FormSessions.Lease lease, IReadOnlyDictionary<string, string> source,
        DbConnection connection, DbTransaction transaction, ConnectionInfo info,
        LicenseStatus license, CancellationToken ct, bool final, bool proforma,
        Func<NativeSourceQuestion, string?> answer)
    {
        var isInvoiceDocument = lease.Plan.Form.Table == "dk_faktury";
        // An invoice source names its order in id_zamowienia; any other source is the order record
        // itself.
        var orderId = isInvoiceDocument ? source.GetValueOrDefault("id_zamowienia") : lease.Scope.RecordId;
        // NumberStyles.None rejects signs, spaces and separators, so "-5", " 5" and "0" all fail
        // here.
        if (!long.TryParse(orderId, NumberStyles.None, CultureInfo.InvariantCulture, out var numericOrderId)
            || numericOrderId <= 0)
            throw AdvanceOrderError("Zapisany dokument nie ma powiązanego zamówienia.");
        var current = await ReadAdvanceOrderAsync(orderId!, connection, transaction, info, lease.Scope,
            license, ct, final).ConfigureAwait(false);
        // The source must be a non-proforma advance invoice (id_dl "6", the same value written
        // below for advances) in the group's currency, and the group must already have a first
        // invoice.
        if (isInvoiceDocument &&
            (current.Origin.FirstId == "0" ||
             source.GetValueOrDefault("id_faktury_zal") != current.Origin.FirstId ||
             source.GetValueOrDefault("id_dl") != "6" ||
             source.GetValueOrDefault("proforma") != "0" ||
             source.GetValueOrDefault("waluta_kod") != current.Origin.Currency))
            throw AdvanceOrderError("Dokument nie należy do aktywnej grupy zaliczek tego zamówienia.");
        // Closing invoices skip the amount questions, so advance stays null on that path.
        var advance = final
            ? null
            : InvoiceAdvanceDraft.AskAmounts(current.Gross, current.Open,
                current.Origin.Currency, current.Origin, answer, proforma);
        if (!final && advance is null) return null!;

        var xmlForm = _catalog.Get("04_faktury", "dk_faktury:idsprzedazowa");
        RequireProgramAccess(xmlForm, license);
        await database.RequireFormScopeAsync(connection, transaction, info,
            xmlForm.Module, xmlForm.Key, "0", null, ct).ConfigureAwait(false);
        // Only persisted fields with a default are seeded, and their names are matched
        // case-insensitively.
        var fieldValues = xmlForm.Fields
            .Where(static field => field.Persist && field.Default is not null)
            .ToDictionary(field => field.Name, field => field.Default!,
                StringComparer.OrdinalIgnoreCase);
        fieldValues["a_id"] = current.Origin.BuyerId;
        fieldValues["id_zamowienia"] = current.Origin.OrderId;
        fieldValues["id_faktury_zal"] = current.Origin.FirstId;
        fieldValues["id_dl"] = final ? "0" : "6";
        fieldValues["id_dt"] = "0";
        fieldValues["proforma"] = proforma ? "1" : "0";
        fieldValues[PurchaseStockOption] = "0";
        fieldValues["typ_obliczen_sprzedaz"] = "1";
        fieldValues["waluta_kod"] = fieldValues["waluta_kod_wyd"] = current.Origin.Currency;
        var rate = source.GetValueOrDefault("waluta_kurs");
        // A PLN invoice gets rate 1. Otherwise a positive rate from a source invoice wins over the
        // order row's stored rate.
        fieldValues["waluta_kurs"] = current.Origin.Currency == "PLN" ? "1" :
            isInvoiceDocument && InvoiceDocumentPolicy.PositiveRate(rate) ? rate! : current.Row["waluta_kurs"];
        fieldValues["nrdok_pow"] = current.Row.GetValueOrDefault("nrdok") ?? "";
        InvoiceFinalDraft? finalDraft = null;
        IReadOnlyList<Dictionary<string, string?>> positions;
        if (final)
        {
            var order = await ReadFinalOrderPositionsAsync(orderId!, connection, transaction, info, ct)
                .ConfigureAwait(false);
            positions = order.Positions;
            var balance = await ExpectedFinalBalanceAsync(current.Origin, connection, transaction, info, ct)
                .ConfigureAwait(false);
            // A missing mode is read as "0", and any value other than "0" or "1" is refused.
            var mode = current.Row.GetValueOrDefault("typ_obliczen_sprzedaz") ?? "0";
            if (mode is not ("0" or "1")) throw InvoiceFinalDraft.Invalid();
            finalDraft = new InvoiceFinalDraft(current.Origin, balance,
                order.Basis, positions.Count, mode, proforma);
            // Every copied position points at the same placeholder header id that the draft below
            // uses.
            foreach (var row in positions) row["id_dokumentu"] =
                (-1000001L).ToString(CultureInfo.InvariantCulture);
            fieldValues["koncowa"] = "1";
            fieldValues["typ_obliczen_sprzedaz"] = mode;
            // The option becomes "1" only for a non-proforma invoice with at least one position
            // whose typ is not "1". For example, lines with typ "1" and "2" give "1", while lines
            // all of typ "1" give "0".
            fieldValues[PurchaseStockOption] = proforma || !positions
                .Any(row => row.GetValueOrDefault("typ") != "1") ? "0" : "1";
        }
        else
            positions = [advance!.Position(-1000001L, false)];
        var draft = new SourceDocumentDraft("dk_faktury", "dk_faktury_pr",
            -1000001L, positions)
        { Variant = "idsprzedazowa" };
        var open = new FormOpenCommand(xmlForm.Module, xmlForm.Key, "0", xmlForm.Caption);
        return open with { OpenToken = _sourceOpens.Issue(lease.Scope, open,
            fieldValues, null, null, draft, default, advance, finalDraft, null, null) };
    }

    /// <summary>
    /// The order's lines as positions of its closing invoice, without their own ids, and a hash of
    /// the lines as stored, so a final draft can tell when the order changed before it is saved.
    /// More than 200 lines are refused rather than cut.
    /// </summary>
    private static async Task<(IReadOnlyList<Dictionary<string, string?>> Positions, string Basis)>
        ReadFinalOrderPositionsAsync(string orderId, DbConnection connection, DbTransaction transaction,
            ConnectionInfo info, CancellationToken ct)
    {
        // LIMIT 201 fetches one row past the cap, so an order with 201 or more lines reaches the
        // refusal instead of being silently cut to 200.
        await using var command = DatabaseSession.Command(connection, transaction,
            $"SELECT * FROM {DatabaseSession.Identifier(info.Database)}.`dk_zamowienia_pr` WHERE id_dokumentu=@order ORDER BY id LIMIT 201");
        BusinessDb.AddWithValue(command.Parameters, "@order", orderId);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var positions = new List<Dictionary<string, string?>>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // The check runs before the 201st row is added, so exactly 200 lines still pass.
            if (positions.Count == 200)
                throw new ApiException(422, "invoice_final_positions", "Zamówienie ma więcej niż 200 pozycji do faktury końcowej.");
            var row = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < reader.FieldCount; index++) row[reader.GetName(index)] = StoredValue(reader, index);
            // Each row is hashed before its id is removed, in column and id order, so a changed,
            // added or deleted line gives a different basis.
            hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(row));
            row.Remove("id");
            positions.Add(row);
        }
        if (positions.Count == 0)
            throw new ApiException(422, "invoice_final_positions", "Zamówienie nie ma pozycji do faktury końcowej.");
        // The basis is the uppercase hex text of the digest.
        return (positions, Convert.ToHexString(hash.GetHashAndReset()));
    }
}
