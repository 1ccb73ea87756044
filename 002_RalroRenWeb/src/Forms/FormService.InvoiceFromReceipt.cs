/*
 * Turns a receipt row of dk_faktury into a new invoice row in the same table, using the caller's
 * connection and transaction. It first checks the receipt's state, permissions and program access
 * and asks for confirmation. It then locks the receipt's lines and its linked stock documents and
 * cash entries with FOR UPDATE, copies the header and each line with INSERT ... SELECT, points the
 * linked rows at the copies and marks the receipt. Afterwards it rereads every affected set and
 * throws if any row, link or FIFO fingerprint differs from what was captured before the writes.
 * The local functions share the receipt id, branch, audit handle and the copies map, which must be
 * filled before the relinking and comparisons that read it.
 */
using System.Data.Common;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Returns null when the user declines. When no reply has been given yet, it throws a question
    /// for the caller to ask before calling again. Nothing is written before that point.
    /// </summary>
    async Task<FormOpenCommand> IssueInvoiceFromReceiptAsync(FormSessions.Lease lease, PascalExecutionContext context, IReadOnlyDictionary<string, string> receipt, NativeConfirmationSessions.Reply? confirmation, DbConnection c, DbTransaction? tx, ConnectionInfo info, LicenseStatus? license, CancellationToken ct)
    {
        string id = context.RecordId;
        // Holds the connection, transaction and receipt id, so @source in the helper queries means
        // the receipt unless another document id is passed.
        var query = new ReceiptInvoiceQuery { c = c, tx = tx!, ct = ct, id = id, qualifiedTable = TableName };
        string branch = receipt.GetValueOrDefault("id_oddzial");
        XmlForm form = lease.Plan.Form;
        // Values are compared as text. id_dl must be exactly "4", id_dt exactly "0" and the
        // currency PLN. proforma and row_status may be missing, empty or "0". The branch must
        // equal the lease's branch, and a missing branch fails here unless the lease's branch is
        // also null.
        if (receipt.GetValueOrDefault("id_dl") != "4" || receipt.GetValueOrDefault("id_dt") != "0" || receipt.GetValueOrDefault("proforma") is not (null or "" or "0") || receipt.GetValueOrDefault("row_status") is not (null or "" or "0") || receipt.GetValueOrDefault("waluta_kod") != "PLN" || branch != lease.Scope.BranchId) throw ReceiptInvoiceUnavailable();
        // Any failed check is reported as a read-only form, before any data is touched.
        if (!PascalPermissionScope.Check(2, "dk_faktury", id) || !PascalPermissionScope.Check(1, "dk_faktury", "0") || !PascalPermissionScope.Check(1, "dk_faktury_pr", "0")) throw ReadOnlyFormFailure();
        await _access.RequireFormScopeAsync(c, tx, info, form.Module, form.Key, "0", null, ct);
        await RequireTransactionalTable(c, tx, info.Database, "dk_faktury", ct);
        // A link that points at the receipt itself is tolerated. Any other non-zero link means an
        // invoice already exists.
        if (receipt.GetValueOrDefault("id_paragon_fkt") is not (null or "" or "0") && receipt.GetValueOrDefault("id_paragon_fkt") != id) throw new ApiException(422, "receipt_invoice_exists", "Do tego paragonu wystawiono już fakturę.") { IsValidation = true };
        // Also catches another live row that links back to the receipt when the receipt's own link
        // is empty. COALESCE counts a null row_status as 0, and BINARY makes the id match
        // byte-exact.
        if (await QueryRows($"SELECT id FROM {TableName("dk_faktury")} WHERE id<>@source AND BINARY id_paragon_fkt=@source AND COALESCE(row_status,0)>=0 LIMIT 1") is { Count: > 0 }) throw new ApiException(422, "receipt_invoice_exists", "Do tego paragonu wystawiono już fakturę.") { IsValidation = true };
        // The receipt update near the end sets paragon_zwrot to 1, so a receipt that was already
        // converted stops here on a second run.
        if (receipt.GetValueOrDefault("paragon_zwrot") is not (null or "" or "0")) throw ReceiptInvoiceUnavailable();
        var nip = receipt.GetValueOrDefault("paragon_opis");
        // The first text is used when paragon_opis is blank, whitespace or "0"; otherwise the
        // plain question is asked.
        var question = NativeSourceQuestion.Read([string.IsNullOrWhiteSpace(nip) || nip == "0" ? "Paragon nie ma zapisanego numeru fiskalnego. Czy utworzyć do niego fakturę?" : "Czy utworzyć fakturę do tego paragonu?", "Faktura do paragonu", 36m], new PascalHostCallSite("dk_faktury", "utworzFaktureDoParagonu", 1248, 5));
        if ((confirmation ?? throw new NativeFormConfirmation(question)).Answer(question) != 6) return null!;
        SourceFormProgramAccess.Require(_configuration, _programs, license, form.Module, ["dk_faktury_pr"]);
        await _access.RequireTableAllowedAsync("dk_faktury_pr", ct, true);
        await RequireTransactionalTable(c, tx, info.Database, "dk_faktury_pr", ct);
        string[] linesColumns = ["id", "id_produktu", "id_magazynu", "typ", "sztuk", "s_cena_netto", "s_cena_brutto", "stawka_vat", "s_stawka_vat_dec", "k_cena_netto", "k_cena_brutto"];
        // Locks the receipt's lines, in id order. Every later reread uses the same columns, order
        // and limit, so the row sets can be compared position by position.
        var sourcePositions = await QueryRows($"SELECT {string.Join(',', linesColumns)} FROM {TableName("dk_faktury_pr")} WHERE id_dokumentu=@source ORDER BY id LIMIT 201 FOR UPDATE");
        // A receipt with no lines, or with any line that fails the permission check, cannot be
        // invoiced.
        if (sourcePositions.Count == 0 || !PascalPermissionScope.CheckMany(6, "dk_faktury_pr", [.. sourcePositions.Select(row => row[0])])) throw ReceiptInvoiceUnavailable();
        HashSet<string> sourceLines = sourcePositions.Select(row => row[0]).ToHashSet(StringComparer.Ordinal);
        // Stock documents whose id_faktury is the receipt, locked and read whatever their status.
        var sourceRows = await ReadSourceRows("dk_dokumenty", "id,id_oddzial,id_dl,row_status,id1,nrdok,data_dokumentu,waluta_kod,waluta_kurs");
        if (Enumerable.Any(sourceRows, IsUnavailableDocument)) throw ReceiptInvoiceUnavailable();
        var documentAttachments = new List<string[]>();
        // Only when stock documents exist are their lines read and checked. Otherwise
        // documentAttachments stays empty, so customPricing is false and no lines are relinked.
        if (sourceRows.Count > 0)
        {
            SourceFormProgramAccess.Require(_configuration, _programs, license, "03_magazyn", ["dk_dokumenty", "dk_dokumenty_pr"]);
            await _access.RequireTableAllowedAsync("dk_dokumenty_pr", ct, true);
            await RequireTransactionalTable(c, tx, info.Database, "dk_dokumenty_pr", ct);
            // Each row is line id, id_faktury_pr, document id. IsUnavailableDocumentLine rejects a
            // line that issues anything other than one of the receipt's locked lines, which
            // guarantees a copy exists for it when relinking.
            documentAttachments = await ReadDocumentLines(id, true);
            if (Enumerable.Any(documentAttachments, IsUnavailableDocumentLine) || documentAttachments.Count > 0 && !PascalPermissionScope.CheckMany(2, "dk_dokumenty_pr", [.. documentAttachments.Select(row => row[0])])) throw ReceiptInvoiceUnavailable();
        }
        var sourceCash = await ReadSourceRows("dk_kasa", "id,id_oddzial,row_status,nrdok,wartosc,data_dokumentu");
        if (Enumerable.Any(sourceCash, IsUnavailableCashEntry)) throw ReceiptInvoiceUnavailable();
        // The FIFO fingerprint is taken only when there are stock lines and the dk_dokumenty_prp
        // table exists.
        bool customPricing = documentAttachments.Count > 0 && NativeDatabase(context).TableExists("dk_dokumenty_prp");
        // Captured before the writes and compared with the invoice's fingerprint after relinking.
        string? customPricingTable = customPricing ? await ReadCustomPricing(id, true) : null;
        // The audit user is required before the first insert, so a missing user leaves nothing
        // written.
        ApplicationIdentity auditUser = _access.AdministrationUser ?? throw ReadOnlyFormFailure();
        long? audit = await LegacyRecordAudit.CaptureAsync(c, tx, info.Database, false, ct);
        var now = context.LocalNow().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        // Works on a clone so that numbering sees an invoice (id_dl "0", dated now) without
        // changing the form context.
        var source = FormSessions.Clone(context);
        source.Values["id_dl"] = "0";
        source.Values["data_dokumentu"] = now;
        InvoiceSymbolSelection selection = InvoiceNumbering.SelectSource(lease.Plan.SourceTable, source.Values);
        if (selection.Series != "faktura_std") throw ReceiptInvoiceUnavailable();
        // The number is reserved before the insert and then checked on the stored invoice. Casting
        // the host throws when the form is not an invoice form.
        InvoiceSymbolReservation reservation = await InvoiceNumbering.ReserveAsync(c, tx, info, selection, source, ((InvoiceFormPascalHost)context.Host).NumberIdentity(), ct);
        var values = await Columns(c, tx, info.Database, "dk_faktury", ct);
        var lineColumns = await Columns(c, tx, info.Database, "dk_faktury_pr", ct);
        // Without a licence, restrictions stay null and CopyRecord skips the insert limits.
        LegacyRestrictions? restrictions = license is null ? null : _programs?.Restrictions ?? LegacyRestrictions.ForConfiguration(_configuration, license.Product);
        // Header columns are copied when listed in ReceiptInvoiceHeader, or when they match a
        // pattern such as "a_cena" (second character an underscore, first one of a, b, o, w,
        // longer than two). "ab" fails that pattern. The overrides are always written.
        // PurchaseStockOption is "1" only when stock documents are linked.
        string invoice = await CopyRecord("dk_faktury", id, values, column => ReceiptInvoiceHeader.Contains(column) || column.Length > 2 && column[1] == '_' && column[0] is 'a' or 'b' or 'o' or 'w', new()
        {
            ["id_dt"] = "0",
            ["id_dl"] = "0",
            ["id_paragon_fkt"] = id,
            ["nrdok"] = reservation.Number,
            ["nrdokfak"] = nip ?? "",
            ["data_dokumentu"] = now,
            ["add_time"] = now,
            ["modyf_time"] = now,
            ["add_id_users"] = lease.Scope.UserId,
            ["modyf_id_users"] = lease.Scope.UserId,
            ["paragon_status"] = "0",
            ["paragon_zwrot"] = "0",
            ["paragon_opis"] = "",
            ["row_status"] = "0",
            ["proforma"] = "0",
            ["koncowa"] = "0",
            [PurchaseStockOption] = sourceRows.Count == 0 ? "0" : "1"
        });
        Dictionary<string, string> copies = new(StringComparer.Ordinal);
        // Each receipt line is copied onto the invoice, minus ReceiptLineRelations columns, and
        // the new id is recorded under the receipt line id.
        foreach (var row in sourcePositions) copies.Add(row[0], await CopyRecord("dk_faktury_pr", row[0], lineColumns, column => !ReceiptLineRelations.Contains(column), new() { ["id_dokumentu"] = invoice }));
        // copies[col[1]] cannot miss here, because every stock line was checked to issue one of
        // the receipt's lines.
        foreach (var col in documentAttachments) await UpdateLink("dk_dokumenty_pr", col[0], "id_faktury_pr=@value", copies[col[1]]);
        foreach (var col in sourceRows) await UpdateLink("dk_dokumenty", col[0], "id_faktury=@value", invoice);
        foreach (var day in sourceCash) await UpdateLink("dk_kasa", day[0], "id_faktury=@value", invoice);
        // Points the receipt at its invoice and sets paragon_zwrot to 1, which blocks a second
        // conversion.
        await UpdateLink("dk_faktury", id, "id_paragon_fkt=@value,paragon_zwrot=1,wystaw_dok_mag=0", invoice);
        await LegacyRecordAudit.RecordAsync(c, tx, info.Database, audit, auditUser, branch, "dk_faktury", id, form.Variant, false, true, ct);
        var created = await ReadRecord(c, tx, info.Database, "dk_faktury", invoice, true, ct);
        // Rereads every override that matters and throws if the database stored anything else. The
        // currency and branch are checked as copied from the receipt.
        if (created.GetValueOrDefault("id_dl") != "0" || created.GetValueOrDefault("id_dt") != "0" || created.GetValueOrDefault("id_paragon_fkt") != id || created.GetValueOrDefault("id_oddzial") != branch || created.GetValueOrDefault("waluta_kod") != "PLN" || created.GetValueOrDefault("nrdok") != reservation.Number || created.GetValueOrDefault("row_status") != "0" || created.GetValueOrDefault("paragon_zwrot") != "0" || created.GetValueOrDefault(PurchaseStockOption) != (sourceRows.Count == 0 ? "0" : "1") || (created.GetValueOrDefault("nrdokfak") ?? "") != (nip ?? "") || created.GetValueOrDefault("proforma") != "0" || created.GetValueOrDefault("koncowa") != "0") throw LinkedReceiptInvoiceChanged("Wystawiona faktura ma inny stan, numer lub powiązanie");
        var sourceReceiptCopy = await RequireLinkedReceiptAsync(invoice, created, c, tx, info, ct);
        // The receipt must now link to the invoice, keep its fiscal status and paragon_opis, and
        // have PurchaseStockOption "0".
        if (sourceReceiptCopy.GetValueOrDefault("id_paragon_fkt") != invoice || sourceReceiptCopy.GetValueOrDefault(PurchaseStockOption) != "0" || sourceReceiptCopy.GetValueOrDefault("paragon_status") != receipt.GetValueOrDefault("paragon_status") || sourceReceiptCopy.GetValueOrDefault("paragon_opis") != nip) throw LinkedReceiptInvoiceChanged("Zmienił się zapis fiskalny lub powiązanie paragonu");
        var invoiceLines = await QueryRows($"SELECT {string.Join(',', linesColumns)} FROM {TableName("dk_faktury_pr")} WHERE id_dokumentu=@source ORDER BY id LIMIT 201", invoice);
        // The receipt's own lines are reread unlocked. They must still equal the locked set
        // exactly, while the invoice's lines must be their copies.
        var ownedLines = await QueryRows($"SELECT {string.Join(',', linesColumns)} FROM {TableName("dk_faktury_pr")} WHERE id_dokumentu=@source ORDER BY id LIMIT 201");
        if (!RecordSetIdentity(sourcePositions, ownedLines) || !RecordSetIdentity(sourcePositions, invoiceLines, SameInvoiceLine)) throw LinkedReceiptInvoiceChanged("Pozycje faktury nie odpowiadają pozycjom paragonu");
        if (sourceRows.Count > 0)
        {
            // id_faktury is not in the column list, so the same document rows now linked to the
            // invoice compare equal to the captured ones.
            var createdRows = await ReadLinkedRows("dk_dokumenty", "id,id_oddzial,id_dl,row_status,id1,nrdok,data_dokumentu,waluta_kod,waluta_kurs", invoice, false, false);
            // Also fails if any active stock document still links to the receipt, if a stock line
            // does not now issue the copy of its old line, or if the FIFO fingerprint moved.
            bool changed = !RecordSetIdentity(sourceRows, createdRows)
                || (await ReadLinkedRows("dk_dokumenty", "id,id_oddzial,id_dl,row_status,id1,nrdok,data_dokumentu,waluta_kod,waluta_kurs", id, true, false)).Count != 0
                || !RecordSetIdentity(documentAttachments, await ReadDocumentLines(invoice, false), SameDocumentLine)
                || customPricing && customPricingTable != await ReadCustomPricing(invoice, false);
            if (changed) throw LinkedReceiptInvoiceChanged("Wydania magazynowe lub ich przydziały FIFO nie zostały zachowane");
        }
        if (sourceCash.Count > 0)
        {
            // Same rule for cash entries: all move to the invoice, and none active stays on the
            // receipt.
            var target = await ReadLinkedRows("dk_kasa", "id,id_oddzial,row_status,nrdok,wartosc,data_dokumentu", invoice, false, false);
            if (!RecordSetIdentity(sourceCash, target)) throw LinkedReceiptInvoiceChanged("Wpłaty paragonu nie zostały zachowane");
            var original = await ReadLinkedRows("dk_kasa", "id,id_oddzial,row_status,nrdok,wartosc,data_dokumentu", id, true, false);
            if (original.Count != 0) throw LinkedReceiptInvoiceChanged("Wpłaty paragonu nie zostały zachowane");
        }
        var command = new FormOpenCommand(form.Module, form.Key, invoice, form.Caption);
        // Scope is checked against the new invoice id before a token to open it is issued.
        await _access.RequireFormScopeAsync(c, tx, info, form.Module, form.Key, invoice, null, ct);
        return command with { OpenToken = _sourceOpens.Issue(lease.Scope, command, new Dictionary<string, string>(), null, null, null, lease.SourceContinuationCancellation) };

        // Database and table are quoted separately as database.table.
        string TableName(string table) => DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(table);
        // Rows of the receipt or the invoice, read as text; @source defaults to the receipt.
        Task<List<string[]>> QueryRows(string sql, string? documentId = null) => query.ReadRows(sql, documentId);
        // Stock documents or cash entries linked to a document through id_faktury. The receipt's
        // own rows are locked, as they are relinked to the invoice below.
        Task<List<string[]>> ReadLinkedRows(string table, string columns, string documentId, bool activeOnly, bool locked) =>
            query.ReadRows($"SELECT {columns} FROM {TableName(table)} WHERE id_faktury=@source"
                + (activeOnly ? " AND COALESCE(row_status,0)=0" : "") + " ORDER BY id LIMIT 201" + (locked ? " FOR UPDATE" : ""), documentId);
        // The receipt's own linked rows, of any status, locked because they are relinked to the
        // invoice.
        Task<List<string[]>> ReadSourceRows(string table, string columns) => ReadLinkedRows(table, columns, id, false, true);
        // Lines of the stock documents linked to a document: the line, the invoice line it issues
        // and its document.
        Task<List<string[]>> ReadDocumentLines(string documentId, bool locked) =>
            query.ReadRows($"SELECT p.id,p.id_faktury_pr,p.id_dokumentu FROM {TableName("dk_dokumenty_pr")} p JOIN {TableName("dk_dokumenty")} d ON d.id=p.id_dokumentu WHERE d.id_faktury=@source ORDER BY p.id LIMIT 201"
                + (locked ? " FOR UPDATE" : ""), documentId);
        // The FIFO allocations of those lines, as one fingerprint.
        Task<string> ReadCustomPricing(string documentId, bool activeOnly) => query.LinkedLinesFingerprint(activeOnly, documentId);
        // A linked stock document or cash entry can move with the receipt only when it is live and
        // in the receipt's branch; a stock line must issue one of the receipt's own lines.
        bool IsUnavailableDocument(string[] row) => row[1] != branch || row[3] is not ("" or "0");
        // Here row_status sits at row[2], matching the dk_kasa column list.
        bool IsUnavailableCashEntry(string[] row) => row[1] != branch || row[2] is not ("" or "0");
        // row[1] is id_faktury_pr, the receipt line the stock line issues.
        bool IsUnavailableDocumentLine(string[] row) => !sourceLines.Contains(row[1]);
        // Two row sets match when they hold the same rows in the same order.
        static bool RecordSetIdentity(List<string[]> expected, List<string[]> actual, Func<string[], string[], bool>? same = null) =>
            expected.Count == actual.Count && expected.Zip(actual).All(pair => same?.Invoke(pair.First, pair.Second) ?? pair.First.SequenceEqual(pair.Second));
        // An invoice line is the copy of its receipt line, with every other column unchanged.
        bool SameInvoiceLine(string[] receiptLine, string[] invoiceLine) =>
            copies.GetValueOrDefault(receiptLine[0]) == invoiceLine[0] && receiptLine.Skip(1).SequenceEqual(invoiceLine.Skip(1));
        // A stock line stays the same line and now issues the copy of the receipt line it issued.
        bool SameDocumentLine(string[] before, string[] after) =>
            before[0] == after[0] && copies.GetValueOrDefault(before[1]) == after[1] && before[2] == after[2];
        // Inserts a copy of one row: the chosen columns are copied as stored and the overrides are
        // written as parameters. The insert limits of the licence are checked first.
        async Task<string> CopyRecord(string table, string sourceId, IReadOnlyList<Column> columns, Func<string, bool> copied, Dictionary<string, string?> overrides)
        {
            if (restrictions is not null)
                await LegacyTableLimits.RequireInsertAsync(c, tx, info.Database, table, restrictions, license!, ct);
            // id is never copied, so the database assigns a new one. Names come from the table's
            // columns, so an override for a column the table lacks is dropped.
            var names = columns.Select(column => column.Name).Where(name => name != "id" && (overrides.ContainsKey(name) || copied(name))).ToArray();
            await using var insert = DatabaseSession.Command(c, tx,
                $"INSERT INTO {TableName(table)}({string.Join(',', names.Select(DatabaseSession.Identifier))}) SELECT "
                + string.Join(',', names.Select((name, index) => overrides.ContainsKey(name) ? "@value" + index : "source." + DatabaseSession.Identifier(name)))
                + $" FROM {TableName(table)} source WHERE source.id=@source");
            BusinessDb.AddWithValue(insert.Parameters, "@source", sourceId);
            for (var index = 0; index < names.Length; index++)
                if (overrides.TryGetValue(names[index], out var value)) BusinessDb.AddWithValue(insert.Parameters, "@value" + index, value);
            // Exactly one row must be inserted; zero means the source row is gone.
            if (await insert.ExecuteNonQueryAsync(ct) != 1) throw LinkedReceiptInvoiceChanged("Nie udało się skopiować rekordu " + table);
            // The new id is formatted invariantly so it matches ids read back as text.
            var copy = BusinessDb.InsertedId(insert).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Each inserted copy is audited under the receipt's branch, with the audit handle
            // captured before the writes.
            await LegacyRecordAudit.RecordAsync(c, tx, info.Database, audit, auditUser, branch, table, copy, "default", true, true, ct);
            return copy;
        }
        // Points one linked row at the invoice; the row must still exist.
        async Task UpdateLink(string table, string rowId, string assignment, string value)
        {
            // The assignment text supplies the columns and must use @value for the variable part;
            // the fixed values in it are literal.
            await using var update = DatabaseSession.Command(c, tx, $"UPDATE {TableName(table)} SET {assignment} WHERE id=@id");
            BusinessDb.AddWithValue(update.Parameters, "@value", value);
            BusinessDb.AddWithValue(update.Parameters, "@id", rowId);
            // A count other than one means the linked row no longer exists, and the conversion
            // fails.
            if (await update.ExecuteNonQueryAsync(ct) != 1) throw LinkedReceiptInvoiceChanged("Powiązany rekord " + table + " zmienił się");
        }
    }
}
