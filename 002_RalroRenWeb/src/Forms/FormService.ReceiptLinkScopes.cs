/*
 * Nested helpers of FormService that run checks and writes for linking invoices and receipts on a
 * caller-supplied connection and transaction, so reads, checks and updates all see the same
 * transactional state. ReceiptInvoiceQuery reads text rows and fingerprints linked document lines.
 * ReceiptLinkWrite re-reads a saved invoice record to confirm that only the intended field
 * changed. ReceiptLinkUpdate compares per-rate amounts of two documents and updates a single
 * field, requiring exactly one affected row. RecordXmlExportScope only carries values for an XML
 * export.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private sealed partial class ReceiptInvoiceQuery
    {
        public DbConnection c = null!;
        public DbTransaction tx = null!;
        public CancellationToken ct;
        public string id = null!;
        // The qualified name of a table of the business database.
        public Func<string, string> qualifiedTable = null!;

        /// <summary>
        /// Returns a SHA-256 hex digest of the rows of dk_dokumenty_prp under dk_dokumenty_pr whose
        /// document has id_faktury equal to documentId. When activeOnly is set, only documents with
        /// row_status null or 0 count. Ordering by p.id and q.id keeps the digest stable, so two
        /// calls give equal results only if those rows are unchanged.
        /// </summary>
        internal async Task<string> LinkedLinesFingerprint(bool activeOnly, string documentId)
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using var command = DatabaseSession.Command(c, tx, $"SELECT p.id,q.id,q.idp2,q.sztuk FROM {qualifiedTable("dk_dokumenty_pr")} p JOIN {qualifiedTable("dk_dokumenty")} d ON d.id=p.id_dokumentu\nJOIN {qualifiedTable("dk_dokumenty_prp")} q ON q.idp1=p.id\nWHERE d.id_faktury=@source{(activeOnly ? " AND COALESCE(d.row_status,0)=0" : "")} ORDER BY p.id,q.id");
            BusinessDb.AddWithValue(command.Parameters, "@source", documentId);
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct)) hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(Enumerable.Range(0, reader.FieldCount).Select(index => InvoiceChildService.ReadStoredValue(reader.GetValue(index))).ToArray()));
            return Convert.ToHexString(hash.GetHashAndReset());
        }

        internal async Task<List<string[]>> ReadRows(string query, string? documentId = null)
        {
            await using var command = DatabaseSession.Command(c, tx, query);
            BusinessDb.AddWithValue(command.Parameters, "@source", documentId ?? id);
            await using var reader = await command.ExecuteReaderAsync(ct);
            var rows = new List<string[]>();
            // The check runs before each add, so reading a 201st row throws
            // ReceiptInvoiceUnavailable and at most 200 rows are ever returned.
            while (await reader.ReadAsync(ct)) { if (rows.Count == 200) throw ReceiptInvoiceUnavailable(); rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => SqlTextValue.Value(reader.GetValue(i), "wartość tekstowa SQL", "database_text_encoding")).ToArray()); }
            return rows;
        }
    }

    private sealed class ReceiptLinkWrite
    {
        public ConnectionInfo info;
        public DbConnection connection;
        public DbTransaction transaction;
        public CancellationToken ct;

        /// <summary>
        /// Fails if the saved field does not equal value, or if any other field listed in before
        /// now differs from its earlier value. A field missing from the saved record reads as null
        /// and so counts as changed.
        /// </summary>
        internal async Task VerifySavedLink(string key, IReadOnlyDictionary<string, string> before, string field, string value)
        {
            var saved = await ReadRecord(connection, transaction, info.Database, "dk_faktury", key, false, ct);
            if (saved.GetValueOrDefault(field) != value || before.Any(pair => pair.Key != field && saved.GetValueOrDefault(pair.Key) != pair.Value)) throw ReceiptLinkFailure("Zapis powiązania zmienił także inne dane dokumentu. Wycofano operację.");
        }
    }

    private sealed class ReceiptLinkUpdate
    {
        public string id;
        public string receiptId;
        public string table;
        public ReceiptLinkWrite link;

        /// <summary>
        /// Sums net, VAT and gross per VAT rate, rounded to two decimals, for both documents,
        /// ordered by rate. The two sequences must match exactly. For example, invoice (23, 100.00,
        /// 23.00, 123.00) against the same receipt row passes, while a receipt lacking a rate
        /// fails. An invoice with no rows always fails.
        /// </summary>
        internal async Task EnsureMatchingAmounts()
        {
            var amountSql = DatabaseSession.Identifier(link.info.Database);
            await using var command = DatabaseSession.Command(link.connection, link.transaction, $"SELECT id_dokumentu,stawka_vat,ROUND(SUM(s_wartosc_netto),2),ROUND(SUM(s_wartosc_vat),2),ROUND(SUM(s_wartosc_brutto),2)\nFROM {amountSql}.`view_faktury_pr_s` WHERE id_dokumentu IN (@id,@receipt)\nGROUP BY id_dokumentu,stawka_vat ORDER BY stawka_vat");
            BusinessDb.AddWithValue(command.Parameters, "@id", id); BusinessDb.AddWithValue(command.Parameters, "@receipt", receiptId);
            var invoiceAmounts = new List<(string Rate, string Net, string Vat, string Gross)>(); var receiptAmounts = new List<(string Rate, string Net, string Vat, string Gross)>();
            await using var reader = await command.ExecuteReaderAsync(link.ct);
            // A row goes to the invoice list only if its document id equals id; every other row
            // goes to the receipt list. A null sum aborts the comparison.
            while (await reader.ReadAsync(link.ct)) { var target = StoredValue(reader, 0) == id ? invoiceAmounts : receiptAmounts; if (reader.IsDBNull(2) || reader.IsDBNull(3) || reader.IsDBNull(4)) throw ReceiptLinkFailure("Brakuje kwot potrzebnych do porównania faktury i paragonu."); target.Add((StoredValue(reader, 1), StoredValue(reader, 2), StoredValue(reader, 3), StoredValue(reader, 4))); }
            if (invoiceAmounts.Count == 0 || !invoiceAmounts.SequenceEqual(receiptAmounts)) throw ReceiptLinkFailure("Faktura i paragon muszą mieć zgodne kwoty netto, VAT i brutto w każdej stawce.");
        }

        internal async Task UpdateField(string key, string field, string value)
        {
            // The field name is quoted with Identifier, but table is inserted as given, so callers
            // must pass an already qualified table name.
            await using var command = DatabaseSession.Command(link.connection, link.transaction, $"UPDATE {table} SET {DatabaseSession.Identifier(field)}=@value WHERE id=@id");
            BusinessDb.AddWithValue(command.Parameters, "@value", value); BusinessDb.AddWithValue(command.Parameters, "@id", key);
            // Zero affected rows means no row with this id was updated, and more than one means
            // the id was not unique; either way the link is refused.
            if (await command.ExecuteNonQueryAsync(link.ct) != 1) throw ReceiptLinkFailure("Stan dokumentu zmienił się przed zapisem.");
        }
    }

    private sealed partial class RecordXmlExportScope
    {
        /// <summary>
        /// Groups the service, identifiers, session scope, leases, form, license and database
        /// status, and request of one record XML export into a single object.
        /// </summary>
        public FormService service;
        public string module;
        public string key;
        public string id;
        public FormSessionScope scope;
        public FormSessions.Lease lease;
        public XmlForm form;
        public FormSessions.Lease parentLease;
        public LicenseStatus license;
        public DatabaseStatus status;
        public RecordXmlExportRequest request;
    }
}
