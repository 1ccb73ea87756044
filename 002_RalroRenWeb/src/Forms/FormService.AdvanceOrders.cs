/*
 * Checks an incoming order before an advance invoice is issued or saved against it, and guards
 * advances that a final invoice has already settled. ReadAdvanceOrderAsync checks program access,
 * form scope and the order row, sums the order's gross value, then reads the order's invoices to
 * rebuild the advance group and its corrections and work out the open amount.
 * RequireSavedAdvanceOrderAsync runs that read again in its permissive mode and requires the same
 * origin. The remaining helpers compare settled fields with numbers normalized, project the
 * discount policy into Pascal host values and build 422 validation errors.
 */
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

public sealed partial class FormService
{
    /// <summary>
    /// Returns the origin, the order gross, the open amount (gross minus reserved advances), the
    /// order row and the final invoice id. With allowSettled, a fully used order passes and only an
    /// overrun fails. With allowClosed, the invoice rows are locked and one final invoice plus one
    /// correction of it are accepted.
    /// </summary>
    private async Task<(InvoiceAdvanceOrigin Origin, decimal Gross, decimal Open, IReadOnlyDictionary<string, string> Row, string? FinalId)>
        ReadAdvanceOrderAsync(string orderId, DbConnection connection, DbTransaction transaction, ConnectionInfo info,
            FormSessionScope scope, LicenseStatus? license, CancellationToken ct, bool allowSettled = false,
            bool allowClosed = false)
    {
        SourceFormProgramAccess.Require(_configuration, _programs, license, "05_zamowienia", "dk_zamowienia", "dk_zamowienia_pr");
        SourceFormProgramAccess.Require(_configuration, _programs, license, "04_faktury", "dk_faktury", "dk_faktury_pr");
        await _database.RequireFormScopeAsync(connection, transaction, info, "05_zamowienia", "dk_zamowienia:default", orderId, null, ct);
        await _database.RequireTableAllowedAsync("dk_zamowienia_pr", ct, true);
        await RequireTransactionalTable(connection, transaction, info.Database, "dk_zamowienia", ct);
        var row = await ReadRecord(connection, transaction, info.Database, "dk_zamowienia", orderId, true, ct);
        // The order must belong to the scope's branch, or to "0" when there is none. It must also
        // have row_status empty, 0 or 1, id_rodzaj 0, a status other than 3 and if_paragon other
        // than 1.
        if (row is null || row.GetValueOrDefault("id_oddzial") != (scope.BranchId ?? "0")
            || row.GetValueOrDefault("row_status") is not (null or "" or "0" or "1")
            || row.GetValueOrDefault("id_rodzaj") != "0"
            || row.GetValueOrDefault("status") == "3" || row.GetValueOrDefault("if_paragon") == "1")
            throw AdvanceOrderError("Zaliczka wymaga aktywnego zamówienia przychodzącego w bieżącym oddziale.");
        // A missing currency defaults to PLN. Any other currency also needs a positive rate.
        var currency = row.GetValueOrDefault("waluta_kod") is { Length: > 0 } code ? code : "PLN";
        if (!InvoiceDocumentPolicy.IsCurrencyCode(currency)
            || (currency != "PLN" && !InvoiceDocumentPolicy.PositiveRate(row.GetValueOrDefault("waluta_kurs"))))
            throw AdvanceOrderError("Uzupełnij poprawną walutę i dodatni kurs zamówienia.");
        var buyer = row.GetValueOrDefault("a_id") ?? "0";
        var db = DatabaseSession.Identifier(info.Database);
        // In mode 0 each line is net times quantity, rounded to 2 places, then multiplied by 1 +
        // VAT. For example, 10.00 × 3 at 0.23 gives 30.00 × 1.23 = 36.90. Other modes sum the
        // rounded gross lines. Only the final sum is cast to two decimals.
        var order = DatabaseSession.Command(connection, transaction,
            $@"SELECT CAST(COALESCE(SUM(CASE WHEN @mode=0 THEN ROUND(s_cena_netto*sztuk,2)*(1+COALESCE(s_stawka_vat_dec,0)) ELSE ROUND(s_cena_brutto*sztuk,2) END),0) AS DECIMAL(17,2)) FROM {db}.`dk_zamowienia_pr` WHERE id_dokumentu=@order");
        await using var orderCommand = order;
        order.Parameters.AddWithValue("@order", orderId);
        order.Parameters.AddWithValue("@mode", row.GetValueOrDefault("typ_obliczen_sprzedaz") ?? "0");
        var gross = Convert.ToDecimal(await order.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
        if (gross <= 0) throw AdvanceOrderError("Zamówienie nie ma dodatniej wartości brutto.");
        // FOR UPDATE is added only in allowClosed mode, so the invoice rows stay locked while a
        // save is checked.
        var locked = allowClosed ? " FOR UPDATE" : "";
        // Role 0 marks an invoice whose id_dt, currency (matched case-sensitively through BINARY),
        // buyer or branch differs from the order. Otherwise role 1 is an advance (id_dl 6, not
        // final), role 2 a final invoice and role 3 another id_dl 0 document. Deleted rows and
        // proformas are skipped. LIMIT 201 is just enough to trip the 200-row cap.
        var advances = DatabaseSession.Command(connection, transaction,
            $@"SELECT id, COALESCE(id_faktury_zal,0),
    CASE WHEN id_dt=0 AND BINARY waluta_kod=@currency AND a_id=@buyer AND id_oddzial=@branch THEN
        CASE WHEN id_dl=6 AND COALESCE(koncowa,0)=0 THEN 1
             WHEN id_dl=0 AND koncowa=1 THEN 2
             WHEN id_dl=0 AND COALESCE(koncowa,0)=0 THEN 3
             ELSE 0 END ELSE 0 END,
    CAST(COALESCE((SELECT SUM(CASE WHEN f.typ_obliczen_sprzedaz=0
        THEN ROUND(p.s_cena_netto*p.sztuk,2)*(1+COALESCE(p.s_stawka_vat_dec,0)) ELSE ROUND(p.s_cena_brutto*p.sztuk,2) END)
        FROM {db}.`dk_faktury_pr` p WHERE p.id_dokumentu=f.id),0) AS DECIMAL(17,2)),
    COALESCE(id_korektyref,0),COALESCE(row_status,0)
FROM {db}.`dk_faktury` f WHERE id_zamowienia=@order AND COALESCE(row_status,0)>=0 AND COALESCE(proforma,0)=0 ORDER BY id LIMIT 201{locked}");
        await using var advanceCommand = advances;
        advances.Parameters.AddWithValue("@order", orderId); advances.Parameters.AddWithValue("@buyer", buyer);
        advances.Parameters.AddWithValue("@branch", scope.BranchId ?? "0"); advances.Parameters.AddWithValue("@currency", currency);
        await using var reader = await advances.ExecuteReaderAsync(ct);
        // first becomes the id of the lowest original advance, which is the group id that every
        // advance must carry.
        var reserved = 0m; long first = 0, final = 0, finalGroup = 0, finalCorrectionBasis = 0; var count = 0;
        var originals = new Dictionary<long, (decimal Gross, bool Open)>();
        var corrected = new HashSet<long>();
        var corrections = new List<(long Id, long Basis, decimal Gross)>();
        while (await reader.ReadAsync(ct))
        {
            var id = reader.GetInt64(0);
            var group = reader.GetInt64(1);
            var role = reader.GetInt32(2);
            var total = reader.GetDecimal(3);
            var basis = reader.GetInt64(4);
            // Only row_status 0 counts as open. Closed originals still add to reserved, but they
            // cannot be corrected.
            var open = reader.GetInt32(5) == 0;
            if (++count > 200) throw AdvanceOrderError("Zamówienie przekracza limit dokumentów w rozliczeniu zaliczek.");
            // Only the first open final invoice is kept, and only when it has a group and is not
            // itself a correction.
            if (allowClosed && open && role == 2 && final == 0 && group > 0 && basis == 0)
            {
                final = id; finalGroup = group;
            }
            else if (allowClosed && open && role == 3 && basis > 0 && group == 0 && finalCorrectionBasis == 0)
            {
                finalCorrectionBasis = basis;
            }
            else
            {
                // Every other row must be an advance. Without allowClosed, any final invoice or
                // other document rejects the order.
                if (role != 1) throw AdvanceOrderError("Zamówienie ma dokument końcowy albo niespójną grupę zaliczek.");
                if (basis == 0)
                {
                    // Because rows come in id order, the first advance must point to itself. For
                    // example, 501 (group 501) and 507 (group 501) pass, but 501 with group 0
                    // fails.
                    if (first == 0) first = id;
                    if (group != first || total <= 0) throw AdvanceOrderError("Zamówienie ma niespójną grupę zaliczek.");
                    originals.Add(id, (total, open)); reserved += total;
                }
                else
                {
                    // The correction's basis must be an earlier open original in the same group,
                    // and each original can be corrected only once. The delta is corrected total
                    // minus original: 1000 corrected to 800 gives −200, which lowers reserved.
                    if (group != first || !open || total < 0
                        || !originals.TryGetValue(basis, out var source) || !source.Open || !corrected.Add(basis))
                        throw AdvanceOrderError("Korekta zaliczki wymaga jednej aktywnej podstawy w tej samej grupie.");
                    corrections.Add((id, basis, total - source.Gross));
                }
            }
        }
        // The reader is closed here so that the per-correction queries below can run on the same
        // connection.
        await reader.DisposeAsync();
        // If a correction of a final invoice is present, its basis must be the accepted final
        // invoice. When there is no final invoice, any such correction fails.
        if ((final != 0 && finalGroup != first) || (finalCorrectionBasis != 0 && finalCorrectionBasis != final))
            throw AdvanceOrderError("Faktura końcowa lub jej korekta nie należy do rozliczenia tej grupy zaliczek.");
        foreach (var correction in corrections)
        {
            await RequireAdvanceCorrectionDeltaAsync(connection, transaction, info, correction.Id, correction.Basis, correction.Gross, ct);
            reserved += correction.Gross;
        }
        // Worked example with gross 1000 and reserved 1000: a new advance fails as already
        // settled, while saved mode passes with open 0. Saved mode fails only when reserved is
        // above 1000.
        if (reserved > gross && allowSettled)
            throw new ApiException(422, "invoice_advance_total", "Suma zaliczek nie może przekroczyć wartości zamówienia.")
                { IsValidation = true };
        if (reserved >= gross && !allowSettled)
            throw AdvanceOrderError("Zamówienie jest już w pełni rozliczone.");
        // When no advance exists, first stays 0, so the group id is "0".
        return (new InvoiceAdvanceOrigin(orderId, first.ToString(CultureInfo.InvariantCulture), buyer, currency), gross,
            gross - reserved, row, final == 0 ? null : final.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The correction passes only if all of the following hold. It has between 1 and 200 lines.
    /// Each line matches a distinct basis line of type 1 with the same VAT rate and non-negative
    /// quantity. The line count equals the basis line count. Every line has a value in the view,
    /// and those values sum to exactly the given delta. The join to the basis also requires the
    /// same calculation mode and, for a non-PLN invoice, the same rate; otherwise no rows come back
    /// and the count of 0 fails.
    /// </summary>
    private static async Task RequireAdvanceCorrectionDeltaAsync(DbConnection connection, DbTransaction transaction,
        ConnectionInfo info, long id, long basis, decimal delta, CancellationToken ct)
    {
        var db = DatabaseSession.Identifier(info.Database);
        var command = DatabaseSession.Command(connection, transaction,
            $@"SELECT COUNT(*),COUNT(DISTINCT o.id),
    (SELECT COUNT(*) FROM {db}.`dk_faktury_pr` b WHERE b.id_dokumentu=@basis),
    COUNT(v.s_wartosc_brutto),SUM(v.s_wartosc_brutto)
FROM {db}.`dk_faktury_pr` p
JOIN {db}.`dk_faktury` f ON f.id=p.id_dokumentu
JOIN {db}.`dk_faktury` base ON base.id=@basis
    AND COALESCE(base.typ_obliczen_sprzedaz,0)=COALESCE(f.typ_obliczen_sprzedaz,0)
    AND (f.waluta_kod='PLN' OR base.waluta_kurs=f.waluta_kurs)
LEFT JOIN {db}.`dk_faktury_pr` o ON o.id=p.id_korekty_pr AND o.id_dokumentu=@basis
    AND o.id_korekty_prf=p.id AND o.typ=1 AND p.typ=1 AND p.sztuk>=0
    AND COALESCE(o.s_stawka_vat_dec,0)=COALESCE(p.s_stawka_vat_dec,0)
LEFT JOIN {db}.`view_dk_faktury_pr_kor_zal_przed` v ON v.id=p.id AND v.id_dokumentu=@id
WHERE p.id_dokumentu=@id");
        await using (command)
        {
            command.Parameters.AddWithValue("@basis", basis);
            command.Parameters.AddWithValue("@id", id);
            await using var reader = await command.ExecuteReaderAsync(ct);
            if (!(await reader.ReadAsync(ct)) || reader.GetInt64(0) < 1 || reader.GetInt64(0) > 200
                || reader.GetInt64(0) != reader.GetInt64(1) || reader.GetInt64(0) != reader.GetInt64(2)
                || reader.GetInt64(0) != reader.GetInt64(3) || reader.IsDBNull(4) || reader.GetDecimal(4) != delta)
                throw new ApiException(422, "invoice_advance_correction_delta",
                    "Sprawdź powiązanie pozycji, stawkę VAT, kurs oraz kwotę korekty zaliczki. Zmiany wycofano.")
                    { IsValidation = true };
        }
    }

    /// <summary>
    /// Runs the full order read again with both flags set and requires the origin to equal the
    /// expected one. Returns the final invoice id, or null when there is none.
    /// </summary>
    private async Task<string?> RequireSavedAdvanceOrderAsync(InvoiceAdvanceOrigin expected, DbConnection connection,
        DbTransaction transaction, ConnectionInfo info, FormSessionScope scope, LicenseStatus? license, CancellationToken ct)
    {
        var saved = await ReadAdvanceOrderAsync(expected.OrderId, connection, transaction, info, scope, license,
            ct, allowSettled: true, allowClosed: true);
        if (saved.Origin != expected) throw AdvanceOrderError("Powiązanie z zamówieniem lub grupą zaliczek zmieniło się.");
        return saved.FinalId;
    }

    /// <summary>
    /// Pairs the fingerprint of the advance invoice with the settlement read of its final invoice.
    /// </summary>
    private static async Task<SettledAdvance> ReadSettledAdvanceAsync(string invoiceId, string finalId,
        DbConnection connection, DbTransaction transaction, ConnectionInfo info, CancellationToken ct)
    {
        var invoice = await SavedFinalFingerprintAsync(invoiceId, false, connection, transaction, info, ct,
            final: false);
        var final = await ReadFinalCorrectionSettlementAsync(finalId, connection, transaction, info, ct, false);
        return new SettledAdvance(invoice, final);
    }

    /// <summary>
    /// The rate counts as a settled field even though SettledAdvanceFields does not list it,
    /// because RequireSettledAdvanceFields checks it separately.
    /// </summary>
    private static bool IsSettledAdvanceField(string name) =>
        name.Equals("waluta_kurs", StringComparison.OrdinalIgnoreCase)
        || SettledAdvanceFields.Contains(name, StringComparer.OrdinalIgnoreCase);

    private static void RequireSettledAdvanceFields(Func<string, string?> before, Func<string, string?> after)
    {
        // Reports the first listed field whose normalized value differs before and after.
        var changed = SettledAdvanceFields.FirstOrDefault(field => NormalizedFieldValue(field, before(field))
            != NormalizedFieldValue(field, after(field)));
        if (changed != null) throw SettledAdvanceChanged(changed);
        var originalRate = before("waluta_kurs");
        var currentRate = after("waluta_kurs");
        // Rates that differ as text still pass if both parse to the same value. A rate that
        // differs and cannot be parsed fails.
        if (originalRate != currentRate
            && (!InvoiceDocumentPolicy.TryRate(originalRate, out var left)
                || !InvoiceDocumentPolicy.TryRate(currentRate, out var right) || left != right))
            throw SettledAdvanceChanged("waluta_kurs");
    }

    /// <summary>
    /// Trims the value and writes a number by its value, so "10", "10.00" and "10,00" compare equal;
    /// a missing value counts as empty.
    /// </summary>
    private static string NormalizedFieldValue(string field, string? value)
    {
        var text = value?.Trim() ?? "";
        // Thousands separators are disabled, so "1,000.5" turns into "1.000.5", fails to parse and
        // is compared as trimmed text. The format drops trailing zeros, so "10.50" becomes "10.5".
        return decimal.TryParse(text.Replace(',', '.'), NumberStyles.Number & ~NumberStyles.AllowThousands,
            CultureInfo.InvariantCulture, out var number)
            ? number.ToString("0.############################", CultureInfo.InvariantCulture) : text;
    }

    /// <summary>
    /// When a field is named, the error also marks that field with its own message.
    /// </summary>
    private static ApiException SettledAdvanceChanged(string? field = null) => new(422,
        "invoice_advance_settled", "Zaliczka jest rozliczona fakturą końcową. Możesz zmienić uwagi. Pola rozliczenia, pozycje i kwoty muszą pozostać zgodne z fakturą końcową.")
    { IsValidation = true, FieldErrors = field == null ? null
        : new Dictionary<string, string> { [field] = "Zachowaj wartość rozliczonej zaliczki." } };

    private static ApiException AdvanceOrderError(string message) => new(422, "invoice_advance_order", message)
        { IsValidation = true };

    /// <summary>
    /// Acts only on the sales invoice form. A blocked discount sets the policy flag, and an allowed
    /// one removes it. The field flag is written in both cases.
    /// </summary>
    private static void ProjectInvoiceDiscountPolicy(XmlForm? form, PascalExecutionContext context)
    {
        if (form?.Module != "04_faktury" || form.Key != "dk_faktury:idsprzedazowa") return;
        var allowed = InvoiceBuyerService.CanEditDraftDiscount(form, context);
        if (allowed) context.HostValues.Remove("policy:blocked:rabat");
        else context.HostValues["policy:blocked:rabat"] = "true";
        context.HostValues["field:rabat:PolicyBlocked"] = allowed ? "false" : "true";
    }

    /// <summary>
    /// Prefixes the given reason to the shared message about dependent documents.
    /// </summary>
    private static ApiException SavedInvoiceDiscountBlocked(string reason) => new(422,
        "invoice_saved_discount_dependency", $"{reason} Zmiana rabatu wymaga obsługi powiązanych dokumentów.")
        { IsValidation = true };
}
