/*
 * Validates and reads the warehouse data behind an invoice stock correction, working on the
 * caller's connection and optional transaction, and reports each mismatch as a 422 validation
 * ApiException through StockCorrectionFailure. Several reads take row locks with FOR UPDATE: they
 * confirm product currencies, fetch current balances, check FIFO allocations for issued quantities
 * and gather existing movements grouped by correction line id. Helpers parse form values into
 * StockCorrectionLine and StockCorrectionMovement records, scale prices by a rate, round them to
 * six decimals and qualify table names with the connection's database. Id lists are built from
 * long values in invariant culture and placed directly in the SQL, while the invoice and currency
 * strings go through parameters.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Counts locked StockLabelTable rows whose waluta_kod is 'PLN' or the given currency and
    /// returns true only when every distinct product matched. For example, with 3 distinct products
    /// where one has another currency, 2 != 3 gives false. Products are deduplicated first so that
    /// repeated lines for one product do not raise the expected count.
    /// </summary>
    private async Task<bool> CanNormalizeStockCatalogCurrencyAsync(DbConnection connection, DbTransaction? transaction, ConnectionInfo info,
        IEnumerable<StockCorrectionLine> lines, string currency, CancellationToken ct)
    {
        await _database.RequireTableAllowedAsync(StockLabelTable, ct, true); _database.RequireTableReadAccess(StockLabelTable);
        var products = lines.Select(line => line.Product).Distinct().ToArray();
        await using var command = DatabaseSession.Command(connection, transaction,
            $"SELECT id FROM {CorrectionTable(info, StockLabelTable)} WHERE id IN ({MovementIds(products)}) AND BINARY waluta_kod IN ('PLN',@currency) FOR UPDATE");
        // BINARY makes the currency comparison byte-exact, so a code in a different letter case
        // does not match.
        BusinessDb.AddWithValue(command.Parameters, "@currency", currency);
        await using var reader = await command.ExecuteReaderAsync(ct);
        var matched = 0;
        while (await reader.ReadAsync(ct)) matched++;
        return matched == products.Length;
    }
    /// <summary>
    /// Reads the current sztuk for each (product, warehouse) pair. Pairs with no row are left out
    /// of the result, and a NULL quantity counts as 0.
    /// </summary>
    private static async Task<Dictionary<(long Product, long Warehouse), decimal>> ReadStockCorrectionBalancesAsync(DbConnection c,
        DbTransaction? tx, ConnectionInfo info, IEnumerable<(long Product, long Warehouse)> keys, CancellationToken ct)
    {
        // Builds the row-value list invariantly, so keys (5,2) and (7,2) become "(5,2),(7,2)".
        var where = string.Join(',', keys.Select(key => FormattableString.Invariant($"({key.Product},{key.Warehouse})")));
        await using var command = DatabaseSession.Command(c, tx,
            $"SELECT idp,idm,sztuk FROM {CorrectionTable(info, "view_dk_magazyn_pr2")} WHERE (idp,idm) IN ({where})");
        await using var reader = await command.ExecuteReaderAsync(ct);
        var balances = new Dictionary<(long Product, long Warehouse), decimal>();
        // A pair returned twice would make the balance ambiguous, so TryAdd failing aborts the
        // correction instead of keeping one of the values.
        while (await reader.ReadAsync(ct))
            if (!balances.TryAdd((reader.GetInt64(0), reader.GetInt64(1)), reader.IsDBNull(2) ? 0M : reader.GetDecimal(2)))
                throw StockCorrectionFailure("Magazyn zwrócił więcej niż jeden stan dla tego samego produktu.");
        return balances;
    }
    /// <summary>
    /// For each line, sums the positive dk_dokumenty_prp allocations on its warehouse rows that
    /// have the same product and warehouse. The sum must equal |Quantity|, so a line of -4 with 3
    /// allocated fails. Kind 0 looks at rows with negative sztuk and other kinds at positive ones,
    /// matching IsIssue.
    /// </summary>
    private static async Task RequireStockCorrectionFifoAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info,
        string invoice, int documentKind, IReadOnlyList<StockCorrectionLine> lines, CancellationToken ct)
    {
        // Returning early on an empty list keeps the query from being built with an empty IN list.
        if (lines.Count == 0) return;
        var ids = string.Join(',', lines.Select(line => line.Id.ToString(CultureInfo.InvariantCulture)));
        // The LEFT JOIN plus CASE makes a row with no allocations contribute 0 rather than vanish.
        // A line with no rows at all is read as 0 by GetValueOrDefault.
        await using var command = DatabaseSession.Command(c, tx,
            "SELECT p.id_faktury_pr,SUM(CASE WHEN a.idp2>0 AND a.id_produktu=p.id_produktu AND a.idm=p.id_magazynu AND a.sztuk>0 THEN a.sztuk ELSE 0 END) FROM " +
            CorrectionTable(info, "dk_dokumenty_pr") + " p JOIN " + CorrectionTable(info, "dk_dokumenty") + " d ON d.id=p.id_dokumentu LEFT JOIN " +
            CorrectionTable(info, "dk_dokumenty_prp") + " a ON a.idp1=p.id WHERE d.id_faktury=@invoice AND " + (documentKind == 0 ? "p.sztuk<0" : "p.sztuk>0") +
            " AND p.id_faktury_pr IN (" + ids + ") GROUP BY p.id_faktury_pr");
        BusinessDb.AddWithValue(command.Parameters, "@invoice", invoice);
        await using var reader = await command.ExecuteReaderAsync(ct);
        var allocations = new Dictionary<long, decimal>();
        while (await reader.ReadAsync(ct)) allocations.Add(reader.GetInt64(0), reader.GetDecimal(1));
        if (lines.Any(line => allocations.GetValueOrDefault(line.Id) != Math.Abs(line.Quantity)))
            throw StockCorrectionFailure("Dodatkowe wydanie z korekty nie ma pełnego rozliczenia FIFO.");
    }
    /// <summary>
    /// Loads locked warehouse rows and groups them by correction line id, using k_ price columns
    /// for kind 0 and s_ columns otherwise. Every row must belong to this invoice, document kind,
    /// an active header and a known line whose product and warehouse (both d.id1 and p.id_magazynu)
    /// match.
    /// </summary>
    private static async Task<Dictionary<long, List<StockCorrectionMovement>>> ReadCorrectionMovementsAsync(DbConnection c,
        DbTransaction? tx, ConnectionInfo info, string invoice, int documentKind, IReadOnlyDictionary<long, StockCorrectionLine> lines,
        CancellationToken ct, StockCorrectionCurrency? warehouseCurrency, bool allowSplitWarehouse = false)
    {
        var headers = CorrectionTable(info, "dk_dokumenty"); var rows = CorrectionTable(info, "dk_dokumenty_pr");
        var ids = string.Join(',', lines.Keys.Select(id => id.ToString(CultureInfo.InvariantCulture)));
        var unitPrice = documentKind == 0 ? "p.k" : "p.s";
        // The OR branch also pulls rows tied to these lines from other invoices or inactive
        // headers, so the checks below reject them rather than skip them. LIMIT 401 with the 400
        // counter detects overflow instead of silently truncating.
        var sql = "SELECT d.id,d.id1,d.id_dl,d.id_faktury,p.id_faktury_pr,p.id_produktu,p.id_magazynu,p.sztuk,IFNULL(d.row_status,0)," +
            $"{unitPrice}_cena_netto,{unitPrice}_cena_brutto,p.id,d.waluta_kod,d.waluta_kurs FROM {headers} d " +
            $"LEFT JOIN {rows} p ON p.id_dokumentu=d.id WHERE (d.id_faktury=@invoice AND IFNULL(d.row_status,0)=0)" +
            (lines.Count == 0 ? "" : " OR p.id_faktury_pr IN (" + ids + ")") + " ORDER BY d.id,p.id LIMIT 401 FOR UPDATE";
        await using var command = DatabaseSession.Command(c, tx, sql); BusinessDb.AddWithValue(command.Parameters, "@invoice", invoice);
        await using var reader = await command.ExecuteReaderAsync(ct);
        var warehouses = new Dictionary<long, long>(); var movements = new Dictionary<long, List<StockCorrectionMovement>>(); int seen = 0;
        while (await reader.ReadAsync(ct))
        {
            // A NULL in the first eight columns fails, which includes an active header with no
            // rows, because the LEFT JOIN leaves its row columns empty.
            if (++seen > 400 || Enumerable.Range(0, 8).Any(reader.IsDBNull) || reader.GetInt64(3).ToString(CultureInfo.InvariantCulture) != invoice ||
                reader.GetInt32(2) != documentKind || reader.GetInt32(8) != 0 || !lines.TryGetValue(reader.GetInt64(4), out var line) ||
                line.Warehouse != reader.GetInt64(1) || line.Product != reader.GetInt64(5) || line.Warehouse != reader.GetInt64(6))
                throw StockCorrectionFailure("Dokument magazynowy lub jego pozycja wskazuje inne powiązanie faktury, produktu albo magazynu.");
            // With a warehouse currency, both the code and the decimal rate must match exactly.
            // Prices are then rounded to six places.
            if (warehouseCurrency is not null && (reader.IsDBNull(12) || SqlTextValue.Read(reader, 12) != warehouseCurrency.Code ||
                reader.IsDBNull(13) || reader.GetDecimal(13) != warehouseCurrency.Rate))
                throw StockCorrectionFailure("Waluta lub kurs dokumentu magazynowego nie odpowiada fakturze. Zmiany wycofano.");
            // Unless split warehouses are allowed, a second header id for the same warehouse
            // throws.
            long headerId = reader.GetInt64(0); if (!allowSplitWarehouse && warehouses.TryGetValue(line.Warehouse, out var previous) && headerId != previous) throw StockCorrectionFailure("Faktura ma więcej niż jeden aktywny dokument tego rodzaju w tym magazynie."); warehouses[line.Warehouse] = headerId;
            if (!movements.TryGetValue(line.Id, out var moves)) movements[line.Id] = moves = [];
            var movement = new StockCorrectionMovement(reader.GetDecimal(7), reader.IsDBNull(9) ? null : reader.GetDecimal(9), reader.IsDBNull(10) ? null : reader.GetDecimal(10), reader.GetInt64(11));
            moves.Add(warehouseCurrency is null ? movement : NormalizeForeignStockPrice(movement));
        }
        // The reader is closed before the next command runs on the same connection.
        await reader.DisposeAsync();
        if (lines.Count > 0)
        {
            // Rows whose header is missing cannot appear in the header-driven query above, so they
            // are looked for separately.
            await using var orphan = DatabaseSession.Command(c, tx, "SELECT p.id FROM " + rows + " p LEFT JOIN " + headers + " d ON d.id=p.id_dokumentu WHERE p.id_faktury_pr IN (" + ids + ") AND d.id IS NULL LIMIT 1 FOR UPDATE");
            if (await orphan.ExecuteScalarAsync(ct) is not null) throw StockCorrectionFailure("Pozycja magazynowa korekty wskazuje nieistniejący dokument.");
        }
        return movements;
    }
    /// <summary>
    /// Returns 0 for a line with no movements.
    /// </summary>
    private static decimal TotalMovement(IReadOnlyDictionary<long, List<StockCorrectionMovement>> movements, long id) => movements.GetValueOrDefault(id)?.Sum(row => row.Quantity) ?? 0;
    private static bool IsIssue(int documentKind, decimal quantity) => documentKind == 0 ? quantity < 0 : quantity > 0;
    private static string MovementIds(IEnumerable<long> ids) => string.Join(',', ids.Select(id => id.ToString(CultureInfo.InvariantCulture)));
    /// <summary>
    /// Builds the expected movement (id 0) from prefix_cena_netto and prefix_cena_brutto. A missing
    /// price fails parsing. With a rate, net 10.5 at rate 4.25 becomes 44.625, and a decimal
    /// overflow turns into a 422.
    /// </summary>
    private static StockCorrectionMovement StockPriceMovement(IReadOnlyDictionary<string, string> values, decimal quantity, string prefix, decimal? rate = null)
    {
        var price = new StockCorrectionMovement(quantity, CorrectionNumber(values.GetValueOrDefault(prefix + "_cena_netto")), CorrectionNumber(values.GetValueOrDefault(prefix + "_cena_brutto")), 0);
        if (rate is null) return price;
        try { return NormalizeForeignStockPrice(price with { Net = price.Net * rate, Gross = price.Gross * rate }); }
        catch (OverflowException) { throw StockCorrectionFailure("Cena magazynowa po przeliczeniu kursu przekracza obsługiwany zakres."); }
    }
    private static void RequireForeignMovementPrices(IReadOnlyDictionary<long, List<StockCorrectionMovement>> actual,
        IReadOnlyDictionary<long, StockCorrectionMovement> prices, IReadOnlyDictionary<long, StockCorrectionMovement[]>? revaluations = null,
        string? diagnostic = null)
    {
        // Movements with zero quantity, and lines listed in revaluations, skip the comparison. All
        // others must carry exactly the line's expected Net and Gross.
        if (actual.Any(pair => revaluations?.ContainsKey(pair.Key) != true && pair.Value.Any(move => move.Quantity != 0 && (move.Net, move.Gross) != (prices[pair.Key].Net, prices[pair.Key].Gross))))
            throw StockCorrectionFailure(diagnostic ?? "Ceny ruchu magazynowego nie odpowiadają cenom faktury przeliczonym według jej kursu. Zmiany wycofano.");
    }
    private static StockCorrectionMovement NormalizeForeignStockPrice(StockCorrectionMovement movement)
        => movement with { Net = RoundWarehousePrice(movement.Net), Gross = RoundWarehousePrice(movement.Gross) };
    /// <summary>
    /// AwayFromZero turns 1.2345675 into 1.234568.
    /// </summary>
    private static decimal? RoundWarehousePrice(decimal? value) => value is null ? null : Math.Round(value.Value, 6, MidpointRounding.AwayFromZero);
    private static StockCorrectionLine ReadStockLine(long id, IReadOnlyDictionary<string, string> values)
    {
        var quantity = CorrectionNumber(values.GetValueOrDefault("sztuk"));
        // Only lines whose typ is absent, empty or "0" and whose quantity is non-negative are
        // accepted.
        if (values.GetValueOrDefault("typ") is not (null or "" or "0") || quantity < 0) throw StockCorrectionFailure("Ruch korekty wymaga zwykłej pozycji towarowej z nieujemną ilością.");
        return new StockCorrectionLine(id, CorrectionId(values.GetValueOrDefault("id_produktu")), CorrectionId(values.GetValueOrDefault("id_magazynu")), quantity);
    }
    private static long CorrectionId(string? value) => value is null || !SourceListRow.ValidPhysical(value) ? throw StockCorrectionFailure("Brakuje identyfikatora pozycji, produktu albo magazynu korekty.") : long.Parse(value, CultureInfo.InvariantCulture);
    /// <summary>
    /// Commas become dots, so "12,5" parses as 12.5. Thousands separators and exponents are not
    /// allowed, so "1.000,5" fails.
    /// </summary>
    private static decimal CorrectionNumber(string? value) => decimal.TryParse(value?.Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number) ? number : throw StockCorrectionFailure("Pozycja korekty zawiera nieprawidłową ilość lub cenę.");
    private static string CorrectionTable(ConnectionInfo info, string table) => DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(table);
    /// <summary>
    /// Marked as validation with HTTP 422 and a fixed error code shared by every check above.
    /// </summary>
    private static ApiException StockCorrectionFailure(string message) => new(422, "invoice_correction_stock_unsupported", message, null) { IsValidation = true };
}
