/*
 * Collects PrestaShop stock and price changes while a local database transaction runs, then pushes
 * them to each remote shop database in separate serializable MySQL transactions. Bind makes an
 * instance the ambient operation for the current async flow and ties it to one local transaction.
 * For finds that operation only through the same transaction, and Dispose restores the previous
 * ambient value. StageStock and StagePrice group changes by Target, reject contradictory values
 * for the same key and cap the total at 20000. PublishAsync writes each target's batch, re-reads
 * every changed row to confirm it, and tags failures with the profile ids that fed the batch.
 */
using System.Data;
using System.Data.Common;
using RalroRen.Web.Database.Providers;
using MySqlConnector;

namespace RalroRen.Web.Database;

internal sealed class PrestaWriteOperation : IDisposable
{
    /// <summary>
    /// Held per async flow, so concurrent requests each see their own operation; nested Bind calls
    /// form a stack through _previous.
    /// </summary>
    private static readonly AsyncLocal<PrestaWriteOperation?> Ambient = new();
    private readonly PrestaWriteOperation? _previous;
    /// <summary>
    /// Only compared by reference in For; the remote writes never use it.
    /// </summary>
    private readonly DbTransaction _localTransaction;
    /// <summary>
    /// One batch per Target key, so profiles with equal targets share one remote transaction.
    /// </summary>
    private readonly Dictionary<Target, Batch> _pending = new();
    /// <summary>
    /// Counts staged changes across all targets; duplicates accepted as no-ops are not counted.
    /// </summary>
    private int _count;
    private PrestaWriteOperation(DbTransaction transaction)
    {
        _localTransaction = transaction;
        _previous = Ambient.Value;
        Ambient.Value = this;
    }
    internal static PrestaWriteOperation Bind(DbTransaction transaction) => new(transaction);
    internal static PrestaWriteOperation? For(DbTransaction transaction)
    {
        PrestaWriteOperation? operation = Ambient.Value;
        // Returns null when nothing is bound or another transaction owns the ambient operation, so
        // staging only happens for the caller's own transaction.
        return operation is null || !ReferenceEquals(operation._localTransaction, transaction) ? null : operation;
    }
    private Batch GetBatch(Target target, long profile)
    {
        if (!_pending.TryGetValue(target, out Batch? batch))
        {
            _pending[target] = batch = new Batch();
        }
        // The profile is recorded even if the staging call then throws a conflict.
        batch.Profiles.Add(profile);
        return batch;
    }
    private void ReserveChange()
    {
        // Incremented before the check, so the 20000th change is accepted and the 20001st throws.
        if (++_count > 20000)
        {
            throw new ApiException(422, "source_extdb_presta_stock_limit", "Synchronizacja przekracza limit 20000 zmian PrestaShop.");
        }
    }
    internal void StageStock(Target target, long profile, long product, long variant, int quantity)
    {
        Dictionary<(long Product, long Variant), int> updates = GetBatch(target, profile).Stock;
        // A repeated key with the same quantity is a no-op; staging (5, 0) = 3 twice keeps one
        // entry and one counted change, while 3 then 4 throws.
        if (updates.TryGetValue((product, variant), out int existing))
        {
            if (existing != quantity)
            {
                throw new ApiException(422, "source_extdb_presta_stock_conflict", "Źródło podało różne ilości dla tego samego produktu, wariantu i sklepu PrestaShop.");
            }
            return;
        }
        ReserveChange();
        updates.Add((product, variant), quantity);
    }
    /// <summary>
    /// A base-price update is only accepted as a follow-up: the same product must already be staged
    /// at the same price without updateBase, and the second call just sets the flag.
    /// </summary>
    internal void StagePrice(Target target, long profile, long product, decimal price, bool updateBase)
    {
        Dictionary<long, Price> prices = GetBatch(target, profile).Prices;
        if (prices.TryGetValue(product, out Price? existing))
        {
            if (existing.Value != price)
            {
                throw PriceConflict();
            }
            if (updateBase)
            {
                prices[product] = existing with { UpdateBase = true };
            }
            return;
        }
        // No shop price has been staged for this product yet, so a base-only request is rejected.
        if (updateBase)
        {
            throw PriceConflict();
        }
        ReserveChange();
        // Always stored with UpdateBase false; only a later matching call with updateBase can
        // raise it.
        prices.Add(product, new Price(price, false));
    }
    private static ApiException PriceConflict() => new(422, "source_extdb_presta_price_conflict", "Źródło podało różne ceny produktu PrestaShop lub nie podało ceny zatwierdzonego sklepu.");
    internal async Task PublishAsync(CancellationToken ct)
    {
        // Each target commits on its own, so batches written before a failing one stay committed
        // remotely.
        foreach (var (target, updates) in _pending)
        {
            try
            {
                await WriteAsync(target, updates, ct);
            }
            catch (ApiException error)
            {
                // Only ApiException is wrapped; other exceptions pass through without profile ids.
                throw WithProfiles(error, updates.Profiles);
            }
        }
    }
    /// <summary>
    /// Copies status, code, diagnostics and the inner error, and prefixes the message with the
    /// sorted profile ids; profiles {7, 3} give "PrestaShop #3, #7. " before the original message.
    /// </summary>
    internal static ApiException WithProfiles(ApiException error, IEnumerable<long> profiles) => new(
        error.StatusCode,
        error.Code,
        "PrestaShop " + string.Join(", ", profiles.Order().Select(id => "#" + id.ToString(System.Globalization.CultureInfo.InvariantCulture))) + ". " + error.Message,
        error)
    {
        IsValidation = error.IsValidation,
        FieldErrors = error.FieldErrors,
        ResourceDiagnostic = error.ResourceDiagnostic,
        ServiceDiagnostic = error.ServiceDiagnostic,
        SchemaRepair = error.SchemaRepair,
        PascalLocation = error.PascalLocation,
        PascalFunction = error.PascalFunction
    };
    private static async Task WriteAsync(Target target, Batch updates, CancellationToken ct)
    {
        try
        {
            // A fresh connection per batch, independent of the local transaction.
            await using MySqlConnection connection = RelationalReadSource.CreateMySqlConnection(target.Connection);
            await connection.OpenAsync(ct);
            // Serializable isolation with the FOR UPDATE reads keeps rows locked from check
            // through update and re-read; disposing without commit after an exception rolls the
            // batch back.
            await using MySqlTransaction transaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
            if (updates.Stock.Count > 0)
            {
                await WriteStockAsync(target, updates.Stock, connection, transaction, ct);
            }
            if (updates.Prices.Count > 0)
            {
                await WritePricesAsync(target, updates.Prices, connection, transaction, ct);
            }
            await transaction.CommitAsync(ct);
        }
        catch (MySqlException error)
        {
            // Driver errors become the stock-write API error with the driver exception kept as
            // inner; ApiExceptions raised inside pass through unchanged.
            throw RemoteFailure("Serwer PrestaShop nie potwierdził zapisu partii.", error);
        }
    }
    private static async Task WriteStockAsync(Target target, Dictionary<(long Product, long Variant), int> updates, DbConnection connection, DbTransaction transaction, CancellationToken ct)
    {
        // Row locks from FOR UPDATE need a transactional engine, so the table engine is checked
        // first.
        await RequireInnoDbAsync("ps_stock_available", connection, transaction, ct);
        // LIMIT 2 is enough to tell one match from several.
        await using DbCommand find = BusinessDb.Command("SELECT id_stock_available,quantity FROM ps_stock_available WHERE id_product=@product AND id_product_attribute=@variant AND id_shop=@shop AND id_shop_group=@group LIMIT 2 FOR UPDATE", connection, transaction, 30);
        await using DbCommand write = BusinessDb.Command("UPDATE ps_stock_available SET quantity=@quantity WHERE id_stock_available=@id AND id_product=@product AND id_product_attribute=@variant AND id_shop=@shop AND id_shop_group=@group", connection, transaction, 30);
        // The 30 second timeout given at creation is lowered to 15 for both commands.
        foreach (DbCommand command in new[] { find, write })
        {
            command.CommandTimeout = 15;
            BusinessDb.AddWithValue(command.Parameters, "@shop", target.Shop);
            BusinessDb.AddWithValue(command.Parameters, "@group", target.ShopGroup);
            BusinessDb.Add(command.Parameters, "@product", DbType.Int64);
            BusinessDb.Add(command.Parameters, "@variant", DbType.Int64);
        }
        BusinessDb.Add(write.Parameters, "@id", DbType.Int64);
        BusinessDb.Add(write.Parameters, "@quantity", DbType.Int32);
        // Ascending product then variant order makes concurrent writers lock rows in the same
        // sequence.
        foreach (KeyValuePair<(long Product, long Variant), int> pair in updates.OrderBy(pair => pair.Key.Product).ThenBy(pair => pair.Key.Variant))
        {
            var (product, variant) = pair.Key;
            int desired = pair.Value;
            find.Parameters["@product"].Value = write.Parameters["@product"].Value = product;
            find.Parameters["@variant"].Value = write.Parameters["@variant"].Value = variant;
            (long Id, int Quantity) before = await ReadStockAsync(find, ct);
            // Unchanged rows are skipped, so re-running a sync with the same values writes
            // nothing.
            if (before.Quantity == desired)
            {
                continue;
            }
            write.Parameters["@id"].Value = before.Id;
            write.Parameters["@quantity"].Value = desired;
            int changed = await write.ExecuteNonQueryAsync(ct);
            // The re-read must show the same row id holding the desired quantity; another
            // affected-row count, a vanished or duplicated row, or a different value fails the
            // batch.
            if (changed != 1 || await ReadStockAsync(find, ct) is var after && (after.Id != before.Id || after.Quantity != desired))
            {
                throw RemoteFailure("Zapisany stan PrestaShop różni się od przesłanej ilości.");
            }
        }
    }
    private static async Task RequireInnoDbAsync(string table, DbConnection connection, DbTransaction transaction, CancellationToken ct)
    {
        // BINARY makes the name match case-sensitive, and only base tables in the current schema
        // count; a missing table yields null and fails like a non-InnoDB engine.
        await using DbCommand engine = BusinessDb.Command("SELECT ENGINE FROM information_schema.tables WHERE TABLE_SCHEMA=DATABASE() AND BINARY TABLE_NAME=@table AND TABLE_TYPE='BASE TABLE'", connection, transaction, 30);
        BusinessDb.AddWithValue(engine.Parameters, "@table", table);
        if (await engine.ExecuteScalarAsync(ct) as string is not { } value || !string.Equals(value, "InnoDB", StringComparison.OrdinalIgnoreCase))
        {
            throw RemoteFailure($"Tabela {table} musi być fizyczną tabelą InnoDB.");
        }
    }
    private static async Task WritePricesAsync(Target target, Dictionary<long, Price> prices, DbConnection connection, DbTransaction transaction, CancellationToken ct)
    {
        await RequireInnoDbAsync("ps_product_shop", connection, transaction, ct);
        await RequireInnoDbAsync("ps_product", connection, transaction, ct);
        // With a positive group, the price shop must map to exactly one ps_shop row in that group;
        // the reader is disposed at the end of this block, before other commands run on the
        // connection.
        if (target.ShopGroup > 0)
        {
            await RequireInnoDbAsync("ps_shop", connection, transaction, ct);
            await using DbCommand group = BusinessDb.Command("SELECT id_shop_group FROM ps_shop WHERE id_shop=@shop LIMIT 2", connection, transaction, 30);
            BusinessDb.AddWithValue(group.Parameters, "@shop", target.PriceShop);
            await using DbDataReader reader = await group.ExecuteReaderAsync(ct);
            if (!await reader.ReadAsync(ct) || reader.GetInt64(0) != target.ShopGroup || await reader.ReadAsync(ct))
            {
                throw PriceFailure("Sklep cen nie należy jednoznacznie do zatwierdzonej grupy magazynowej.");
            }
        }
        foreach (KeyValuePair<long, Price> pair in prices.OrderBy(pair => pair.Key))
        {
            (long product, Price price) = pair;
            await WritePriceAsync("ps_product_shop", product, target.PriceShop, price.Value, connection, transaction, ct);
            if (!price.UpdateBase)
            {
                continue;
            }
            // Locks any row of another shop for this product; ps_product's base price changes only
            // when no other shop has the product.
            await using DbCommand exclusive = BusinessDb.Command("SELECT 1 FROM ps_product_shop WHERE id_product=@product AND id_shop<>@shop LIMIT 1 FOR UPDATE", connection, transaction, 30);
            BusinessDb.AddWithValue(exclusive.Parameters, "@product", product);
            BusinessDb.AddWithValue(exclusive.Parameters, "@shop", target.PriceShop);
            if (await exclusive.ExecuteScalarAsync(ct) is null)
            {
                await WritePriceAsync("ps_product", product, null, price.Value, connection, transaction, ct);
            }
        }
    }
    private static async Task WritePriceAsync(string table, long product, long? shop, decimal price, DbConnection connection, DbTransaction transaction, CancellationToken ct)
    {
        // With shop null the scope is only the product, which is how ps_product is addressed;
        // table names come only from constants passed by WritePricesAsync.
        string scope = "id_product=@product" + (shop is null ? "" : " AND id_shop=@shop");
        await using DbCommand read = Command("SELECT price FROM `" + table + "` WHERE " + scope + " LIMIT 2 FOR UPDATE");
        // Decimal equality ignores scale, so a stored 10.500000 matches a sent 10.5 and no update
        // is issued.
        if (await Read() == price) return;
        await using DbCommand write = Command("UPDATE `" + table + "` SET price=@price WHERE " + scope);
        BusinessDb.AddWithValue(write.Parameters, "@price", price);
        // The update must touch exactly one row and the re-read must return the sent price.
        if (await write.ExecuteNonQueryAsync(ct) != 1 || await Read() != price) throw PriceFailure("Zapisana cena PrestaShop różni się od przesłanej kwoty.");
        DbCommand Command(string sql)
        {
            DbCommand command = BusinessDb.Command(sql, connection, transaction, 15);
            BusinessDb.AddWithValue(command.Parameters, "@product", product);
            if (shop is not null) BusinessDb.AddWithValue(command.Parameters, "@shop", shop.Value);
            return command;
        }
        // Requires exactly one non-null price; the reader closes before returning so the update
        // can run on the same connection.
        async Task<decimal> Read()
        {
            await using DbDataReader reader = await read.ExecuteReaderAsync(ct);
            if (!await reader.ReadAsync(ct) || reader.IsDBNull(0)) throw PriceFailure("Brak ceny dla zatwierdzonego rekordu PrestaShop.");
            decimal result = reader.GetDecimal(0);
            if (await reader.ReadAsync(ct)) throw PriceFailure("Znaleziono kilka cen dla zatwierdzonego rekordu PrestaShop.");
            return result;
        }
    }
    private static async Task<(long Id, int Quantity)> ReadStockAsync(DbCommand find, CancellationToken ct)
    {
        // Exactly one row must match; the reader closes before the caller's update.
        await using DbDataReader reader = await find.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
        {
            throw RemoteFailure("Brak rekordu stanu w zatwierdzonym sklepie lub grupie PrestaShop.");
        }
        (long Id, int Quantity) result = (reader.GetInt64(0), reader.GetInt32(1));
        if (await reader.ReadAsync(ct))
        {
            throw RemoteFailure("Znaleziono kilka rekordów stanu w zatwierdzonym sklepie lub grupie PrestaShop.");
        }
        return result;
    }
    /// <summary>
    /// Used for stock, engine and connection failures alike; the prefix says the local write has
    /// finished, so only the remote side needs attention.
    /// </summary>
    private static ApiException RemoteFailure(string message, Exception? inner = null) => new(422, "source_extdb_presta_stock_write", "Lokalny zapis zakończono. " + message + " Sprawdź stan sklepu i ponów synchronizację.", inner);
    private static ApiException PriceFailure(string message) => new(422, "source_extdb_presta_price_write", "Lokalny zapis zakończono. " + message + " Sprawdź konfigurację cen sklepu i ponów synchronizację.");
    /// <summary>
    /// Scopes must be disposed innermost first, or an outer operation would be replaced by a stale
    /// one.
    /// </summary>
    public void Dispose() => Ambient.Value = _previous;

    /// <summary>
    /// A record compared member by member, which decides which staged changes share a batch.
    /// </summary>
    internal sealed record Target(DbConnectionRequest Connection, long Shop, long ShopGroup, long PriceShop);
    private sealed record Price(decimal Value, bool UpdateBase);
    private sealed class Batch
    {
        internal readonly Dictionary<(long Product, long Variant), int> Stock = new();
        internal readonly Dictionary<long, Price> Prices = new();
        /// <summary>
        /// Profile ids that staged anything into this batch, used to label failures.
        /// </summary>
        internal readonly HashSet<long> Profiles = new();
    }
}
