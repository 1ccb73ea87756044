/*
 * Binds a stock correction to its database transaction before draft movements are flushed, then
 * checks the saved result inside that same transaction. BindAsync works out which products need
 * their FIFO assignment rebuilt. It takes them from price revaluations whose document and sale
 * dates differ and from retired receipts that still have links. It snapshots their FIFO coverage,
 * deletes links for retired movements, and points the host at the scratch draft.
 * RequireResultAsync must then be called on the record BindAsync returns, because only that copy
 * carries the FifoBeforeFlush snapshot. It throws on the first mismatch it finds.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private sealed partial record StockCorrection
    {
        internal async Task<StockCorrection> BindAsync(
            PascalDatabaseHost host,
            DbConnection c,
            DbTransaction tx,
            ConnectionInfo info,
            string invoice,
            CancellationToken ct)
        {
            // The record captured its transaction earlier; a different transaction object means
            // the bound state no longer matches, so the save must be retried.
            if (!ReferenceEquals(tx, Transaction))
                throw StockCorrectionFailure("Transakcja korekty magazynowej zmieniła się. Ponów zapis.");
            var products = new HashSet<long>();
            if (Revaluations.Count > 0)
            {
                // A missing invoice row or a NULL date both fail. Revalued products join the FIFO
                // set only when the two dates fall on different days, and each revaluation key
                // must also be a key of Lines.
                await using var dates = DatabaseSession.Command(c, tx,
                    $"SELECT DATE(data_dokumentu)<>DATE(data_sprzedazy) FROM {CorrectionTable(info, "dk_faktury")} WHERE id=@invoice");
                BusinessDb.AddWithValue(dates.Parameters, "@invoice", invoice);
                if (await dates.ExecuteScalarAsync(ct) is not { } value || value is DBNull)
                    throw StockCorrectionFailure("Korekta ceny wymaga zapisanych dat dokumentu i sprzedaży.");
                if (Convert.ToBoolean(value, CultureInfo.InvariantCulture))
                    products.UnionWith(Revaluations.Keys.Select(id => Lines[id].Product));
            }
            var receipts = new List<long>();
            if (RetiredReceipts.Count > 0)
            {
                // DISTINCT keeps only retired receipts that still have link rows, so receipts
                // without links add no product; each id returned is a RetiredReceipts key because
                // of the IN filter.
                await using var reader = DatabaseSession.Command(c, tx, $"SELECT DISTINCT idp2 FROM {CorrectionTable(info, "dk_dokumenty_prp")} WHERE idp2 IN ({MovementIds(RetiredReceipts.Keys)})");
                await using var rows = await reader.ExecuteReaderAsync(ct);
                while (await rows.ReadAsync(ct))
                {
                    var id = rows.GetInt64(0);
                    receipts.Add(id);
                    products.Add(RetiredReceipts[id]);
                }
            }
            StockCorrectionFifoScope? fifo = null;
            if (products.Count > 0)
            {
                // The coverage snapshot taken here is compared after the flush, so the products'
                // state must not change in between under a weaker isolation level.
                if (tx.IsolationLevel != System.Data.IsolationLevel.Serializable)
                    throw StockCorrectionFailure("Przebudowa FIFO wymaga transakcji chroniącej stan produktów.");
                var productIds = products.ToArray();
                var fifoProducts = productIds;
                // Per-product coverage as it stands before the links are deleted;
                // RequireResultAsync requires the rebuilt coverage to be no lower.
                var assigned = await ReadStockCorrectionFifoCoverageAsync(c, tx, info, invoice, productIds, ct);
                fifo = new StockCorrectionFifoScope(fifoProducts, assigned);
            }
            if (RetiredIssues.Count > 0 || receipts.Count > 0)
            {
                // Builds one or two filters joined by OR. With both kinds present the condition
                // reads "idp1 IN (...) OR idp2 IN (...)"; receipts are limited to those found with
                // links above.
                var filters = new List<string>(2);
                if (RetiredIssues.Count > 0) filters.Add($"idp1 IN ({MovementIds(RetiredIssues)})");
                if (receipts.Count > 0) filters.Add($"idp2 IN ({MovementIds(receipts)})");
                await using var remove = DatabaseSession.Command(c, tx, $"DELETE FROM {CorrectionTable(info, "dk_dokumenty_prp")} WHERE {string.Join(" OR ", filters)}");
                await remove.ExecuteNonQueryAsync(ct);
            }
            // Draft rows are written under the scratch id; RequireResultAsync fails if any row
            // still carries it.
            host.BindPrivateListDraft("dk_dokumenty_pr", "id_dokumentu", Scratch);
            host.StockCorrectionInvoiceCurrency = NormalizedInvoiceCurrency;
            // The with-expression returns a new record, so the original keeps a null
            // FifoBeforeFlush.
            return this with { FifoBeforeFlush = fifo };
        }

        internal async Task RequireResultAsync(
            DbConnection c,
            DbTransaction tx,
            ConnectionInfo info,
            string invoice,
            CancellationToken ct)
        {
            if (!ReferenceEquals(tx, Transaction))
                throw StockCorrectionFailure("Transakcja korekty magazynowej zmieniła się. Ponów zapis.");
            // Each correction line's net movement must equal its quantity; for example, a line of
            // -3 needs movements whose TotalMovement is -3.
            var actual = await ReadCorrectionMovementsAsync(c, tx, info, invoice,
                DocumentKind, Lines, ct, WarehouseCurrency);
            if (Lines.Values.Any(line => TotalMovement(actual, line.Id) != line.Quantity))
                throw StockCorrectionFailure("Źródłowy dokument magazynowy nie odpowiada zmianie ilości na korekcie.");
            foreach (var (id, expected) in Revaluations)
            {
                // Rows with zero quantity are dropped, the rest are ordered by quantity, and
                // PhysicalId is zeroed so that it is ignored. A line with no movements yields
                // null, and "!= true" rejects it.
                if (actual.GetValueOrDefault(id)?.Where(row => row.Quantity != 0m)
                        .OrderBy(row => row.Quantity).Select(row => row with { PhysicalId = 0 })
                        .SequenceEqual(expected) != true)
                {
                    throw StockCorrectionFailure("Korekta ceny wymaga dwóch przeciwnych ruchów z pierwotną i skorygowaną ceną.");
                }
            }
            if (ConvertedPrices is not null)
                RequireForeignMovementPrices(actual, ConvertedPrices, Revaluations, null);
            // The basis document is read again to prove that the save did not alter the quantities
            // it already had.
            var original = await ReadCorrectionMovementsAsync(c, tx, info, Basis, DocumentKind,
                BasisLines, ct, WarehouseCurrency, ReceiptBasis);
            if (BasisLines.Values.Any(line => TotalMovement(original, line.Id) != line.Quantity))
                throw StockCorrectionFailure("Zapis korekty zmienił ilość w pierwotnym dokumencie magazynowym.");
            var beforeSource = ProtectedSourceFingerprint;
            if (beforeSource is not null)
            {
                var after = await SavedFinalFingerprintAsync(Basis, !ReceiptBasis, c, tx, info, ct,
                    final: true, cash: BasisCash);
                // A difference in the document part always fails. A FIFO difference is tolerated
                // when a rebuild was scheduled in BindAsync.
                if (after.Document != beforeSource.Document
                    || (FifoBeforeFlush is null && after.WarehouseFifo != beforeSource.WarehouseFifo))
                {
                    // A receipt basis gets its own error, whose message names whichever part
                    // changed.
                    if (ReceiptBasis)
                    {
                        throw LinkedReceiptInvoiceChanged(after.Document != beforeSource.Document
                            ? "Korekta zmieniła pierwotne pozycje, WZ lub wpłatę"
                            : "Korekta zmieniła koszt albo przydział FIFO pierwotnego WZ");
                    }
                    throw new ApiException(422, "invoice_final_correction_warehouse_changed",
                        "Korekta zmieniła pierwotną fakturę końcową, jej WZ lub przypisania FIFO. Zmiany wycofano.",
                        null) { IsValidation = true };
                }
            }
            // The basis movements must match the snapshot exactly: the same set of keys and an
            // equal sequence for each.
            if (original.Count != BasisMovements.Count
                || BasisMovements.Any(pair => !original.TryGetValue(pair.Key, out var expected)
                    || !expected.SequenceEqual(pair.Value)))
            {
                throw StockCorrectionFailure("Zapis korekty zmienił ceny lub pozycje pierwotnego dokumentu magazynowego. Zmiany wycofano.");
            }
            if (AdditionalDemand.Count > 0)
            {
                var balances = await ReadStockCorrectionBalancesAsync(c, tx, info, AdditionalDemand.Keys, ct);
                // A key missing from the balances reads as 0 and passes; only a negative balance
                // fails.
                if (AdditionalDemand.Keys.Any(key => balances.GetValueOrDefault(key) < 0))
                    throw StockCorrectionFailure("Po zapisie korekty stan magazynowy byłby ujemny.");
            }
            // Each revalued line takes the quantity of the single move that IsIssue accepts;
            // Single throws unless there is exactly one. Only issue lines then go to the FIFO
            // check.
            var fifoLines = Lines.Values.Select(line => Revaluations.TryGetValue(line.Id, out var rows)
                ? line with { Quantity = rows.Single(move => IsIssue(DocumentKind, move.Quantity)).Quantity }
                : line).Where(line => IsIssue(DocumentKind, line.Quantity)).ToArray();
            await RequireStockCorrectionFifoAsync(c, tx, info, invoice, DocumentKind, fifoLines, ct);
            if (FifoBeforeFlush is { } before)
            {
                var assigned = await ReadStockCorrectionFifoCoverageAsync(c, tx, info, invoice,
                    before.Products, ct);
                // A product missing from the new coverage counts as 0, so any earlier assignment
                // that was not restored fails.
                if (before.Assigned.Any(pair => assigned.GetValueOrDefault(pair.Key) < pair.Value))
                    throw StockCorrectionFailure("Przebudowa FIFO nie odtworzyła przypisania wcześniejszego wydania. Zmiany wycofano.");
            }
            await using var scratch = DatabaseSession.Command(c, tx, $"SELECT id FROM {CorrectionTable(info, "dk_dokumenty_pr")} WHERE id_dokumentu=@scratch LIMIT 1");
            BusinessDb.AddWithValue(scratch.Parameters, "@scratch", Scratch);
            // Any row left under the scratch id means that some draft movements were never moved
            // onto the correction document.
            if (await scratch.ExecuteScalarAsync(ct) is not null)
                throw StockCorrectionFailure("Nie przeniesiono wszystkich roboczych ruchów do dokumentu korekty.");
        }
    }
    internal sealed record ListVirtualDialog(string Token, FormOpenCommand Command);
    internal sealed partial record ListVirtualWrite(
        string? Selection,
        Func<DbConnection, DbTransaction, ConnectionInfo, CancellationToken, Task> Authorize,
        CancellationToken Lifetime);
}
