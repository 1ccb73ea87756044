/*
 * Guards a saved invoice's discount against concurrent stock changes using a DiscountWarehouse
 * snapshot of the warehouse header, stock positions, issues, FIFO allocations and rate.
 * RequireDraftPositions or RequirePositions first compare the current stock rows with the
 * snapshot. UpdatePricesAsync then rewrites net and gross prices on the linked correction lines,
 * and RequireResultAsync rereads them in the same transaction. Every mismatch ends in
 * SavedInvoiceDiscountBlocked.
 */
using System.Data.Common;
using System.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
// An invoice line drawn from a warehouse is a stock position: its magazyn holds a warehouse id.
private static bool IsDiscountStockPosition(IReadOnlyDictionary<string, string> values) =>
values.GetValueOrDefault("magazyn") is { Length: > 0 } and not "0";

/// <summary>The stock positions of invoice rows, keyed by row id.</summary>
private static Dictionary<long, IReadOnlyDictionary<string, string>> DiscountStockPositions(
IEnumerable<Dictionary<string, string>> rows) =>
rows.Where(IsDiscountStockPosition).ToDictionary(row => long.Parse(row["id"], System.Globalization.CultureInfo.InvariantCulture),
row => (IReadOnlyDictionary<string, string>)row);

private sealed record DiscountAllocation(long Id, long Issue, long Receipt, long Product, long Warehouse,
decimal Quantity, long? IssueDocument, long? ReceiptDocument, long? ReceiptWarehouse);

private sealed record DiscountIssueRow(DiscountIssue Issue, decimal? Net, decimal? Gross,
DiscountAllocation Allocation);

private sealed record DiscountWarehouse(string[] Header, Dictionary<long, string[]> Positions,
DiscountIssue[] Issues, DiscountAllocation[] Allocations, decimal Rate)
{
/// <summary>
/// A draft row with no StoredVersion is a newly added stock position, and any such row blocks the
/// discount even when the stored rows match.
/// </summary>
public void RequireDraftPositions(IEnumerable<InvoiceDraftRow> rows) => RequirePositions(
rows.Where(row => IsDiscountStockPosition(row.Values) && row.StoredVersion is not null)
.ToDictionary(row => row.Id, row => row.Values),
rows.Any(row => IsDiscountStockPosition(row.Values) && row.StoredVersion is null));

private void RequirePositions(
IReadOnlyDictionary<long, IReadOnlyDictionary<string, string>> stock,
bool added = false)
{
// Positions must match one to one: the same count, each id present, and the
// DiscountWarehousePositionFields values equal in order, so one extra stock row or one changed
// field throws.
if (added || stock.Count != Positions.Count || stock.Any(pair =>
!Positions.TryGetValue(pair.Key, out var expected) || !DiscountWarehousePositionFields
	.Select(field => pair.Value.GetValueOrDefault(field)).SequenceEqual(expected)))
{
throw SavedInvoiceDiscountBlocked("Zapisz zmianę pozycji magazynowej oddzielnie od rabatu.");
}
}

public async Task UpdatePricesAsync(IReadOnlyList<Dictionary<string, string>> rows,
DbConnection connection, DbTransaction transaction, ConnectionInfo info,
string invoice, CancellationToken ct)
{
// Checked before any UPDATE, so a changed position is never repriced.
RequirePositions(DiscountStockPositions(rows));
var prices = Prices(rows);
// Only lines of correction documents tied to this invoice with id_dl=1 and a row_status of 0 or
// null are updated.
await using var command = DatabaseSession.Command(connection, transaction,
$"""
UPDATE {CorrectionTable(info, "dk_dokumenty_pr")} p
JOIN {CorrectionTable(info, "dk_dokumenty")} d ON d.id=p.id_dokumentu
SET p.s_cena_netto=@net,p.s_cena_brutto=@gross
WHERE p.id=@line AND d.id_faktury=@invoice AND d.id_dl=1 AND COALESCE(d.row_status,0)=0
""");
BusinessDb.AddWithValue(command.Parameters, "@invoice", invoice);
// The parameters are created once and rebound for each issue, so one command serves the whole
// loop.
var line = BusinessDb.Add(command.Parameters, "@line", System.Data.DbType.Int64);
var net = BusinessDb.Add(command.Parameters, "@net", System.Data.DbType.Decimal);
var gross = BusinessDb.Add(command.Parameters, "@gross", System.Data.DbType.Decimal);
foreach (var item in Issues)
{
// Each issue's invoice line must be a stock position in rows with both prices set, or the indexer
// or the ! unwrap throws.
var price = prices[item.InvoiceLine];
line.Value = item.Line; net.Value = price.Net!.Value; gross.Value = price.Gross!.Value;
await command.ExecuteNonQueryAsync(ct);
}
}

public async Task RequireResultAsync(IReadOnlyList<Dictionary<string, string>> rows,
IReadOnlyDictionary<string, string> header, DbConnection connection, DbTransaction transaction,
ConnectionInfo info, string invoice, CancellationToken ct)
{
var actual = await ReadDiscountIssuesAsync(connection, transaction, info, invoice, ct);
var prices = Prices(rows);
// Issues are compared after Distinct because several allocation rows can share one issue, OfType
// drops null allocations, and prices are compared after RoundWarehousePrice.
if (!DiscountWarehouseHeaderFields.Select(field => header.GetValueOrDefault(field)).SequenceEqual(Header)
|| !actual.Select(row => row.Issue).Distinct().SequenceEqual(Issues)
|| !actual.Select(row => row.Allocation).OfType<DiscountAllocation>().SequenceEqual(Allocations)
|| actual.Any(row => !prices.TryGetValue(row.Issue.InvoiceLine, out var price)
|| RoundWarehousePrice(row.Net) != price.Net || RoundWarehousePrice(row.Gross) != price.Gross))
{
throw SavedInvoiceDiscountBlocked("Ceny, ilości lub przydziały FIFO na powiązanym WZ zmieniły się podczas zapisu. Wycofano zmiany.");
}
}

/// <summary>
/// Keyed by invoice row id, with each price derived from its row using the snapshot's Rate.
/// </summary>
private Dictionary<long, StockCorrectionMovement> Prices(IEnumerable<Dictionary<string, string>> rows) =>
DiscountStockPositions(rows).ToDictionary(pair => pair.Key,
pair => StockPriceMovement(pair.Value, 0, "s", Rate));
}
}
