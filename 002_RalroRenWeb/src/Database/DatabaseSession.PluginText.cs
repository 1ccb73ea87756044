/*
 * Resolves picker captions and runs the column text plugins and the warehouse index plugin against
 * business tables. It also lists PrestaShop order profiles from configuration and initializes a
 * freshly prepared database. Each plugin has three entry points: options, a read-only preview, and
 * an apply that writes. The preview returns a SHA-256 fingerprint over the plugin options, the
 * inputs and at most 200 planned changes. The apply only accepts that fingerprint, recomputes the
 * preview inside its write transaction and rejects any mismatch or any set larger than 200. It
 * then authorizes an Administrator and re-checks every row before writing it.
 */
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Schema;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using RalroRen.Web.Database.Providers;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using MySqlConnector;
using FirebirdSql.Data.FirebirdClient;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Tries each lookup step in order to find a caption for every requested key. A 403, 404 or 422
    /// from a step is charged to the keys still unlabelled at that moment. A later step that labels
    /// a key clears its charge, so the call fails only when some key is left both unlabelled and
    /// charged.
    /// </summary>
    internal async Task<IReadOnlyDictionary<string, string>> PickerLabelsAsync(
        DbConnection connection,
        DbTransaction transaction,
        ConnectionInfo info,
        string field,
        IReadOnlyList<Forms.SourceChildLookupStep> steps,
        IReadOnlyList<string> values,
        PascalExecutionContext context,
        CancellationToken ct
    )
    {
        // Empty keys are dropped and duplicates are collapsed ordinally, so ["A","A",""] becomes
        // ["A"] and counts as one key against the 500-key limit.
        var wanted = values.Where(value => value.Length > 0).Distinct(StringComparer.Ordinal).ToArray();
        if (wanted.Any(value => value.Length > AttachmentRebuildLimit) || wanted.Length > 500)
        {
            throw new ApiException(
                422,
                "picker_lookup_limit",
                "Słownik pola " + field + " przekracza limit 500 kluczy lub 2000 znaków klucza."
            );
        }

        // Maps each key to the latest lookup error it met while it still had no label; entries are
        // removed whenever a step supplies that key's caption.
        var labels = new Dictionary<string, string>(StringComparer.Ordinal);
        var wantedSet = wanted.ToHashSet(StringComparer.Ordinal);
        var failures = new Dictionary<string, ApiException>(StringComparer.Ordinal);
        foreach (var step in steps)
        {
            // Constant steps need no database access and label their single value directly,
            // clearing any earlier error for it.
            Forms.LegacyFieldChoice? constant = step.Constant;
            if (constant is not null)
            {
                if (wantedSet.Contains(constant.Value))
                {
                    labels[constant.Value] = constant.Caption;
                    _ = failures.Remove(constant.Value);
                }

                continue;
            }

            // With nothing left to look up, dictionary steps are skipped entirely, so no access
            // checks or queries run.
            if (wanted.Length == 0)
            {
                continue;
            }

            try
            {
                string? diagnostic = step.Diagnostic;
                if (diagnostic is not null)
                {
                    throw new ApiException(422, "picker_lookup_source", diagnostic);
                }

                var definition = step.Dictionary!;
                // Each table the sources read, taken from the read query or else the source table,
                // is checked once case-insensitively. An ApiException from these checks with
                // status 403, 404 or 422 lands in the catch below like any other lookup failure.
                foreach (
                    string table in definition.Sources.SelectMany(source =>
                        source.ReadQuery?.Tables ?? [source.Table]
                    ).Distinct(StringComparer.OrdinalIgnoreCase)
                )
                {
                    await RequireTableAllowedAsync(table, ct, true);
                    RequireTableReadAccess(table);
                }

                // The wanted keys and the 500 cap are handed to the option loader; a result
                // flagged HasMore is rejected rather than truncated, so captions are never
                // silently incomplete.
                var options = await MaterializeLegacyFieldOptionsAsync(
                    connection,
                    transaction,
                    info,
                    definition,
                    500,
                    ct,
                    false,
                    context,
                    wanted
                );
                if (options.HasMore)
                {
                    throw new ApiException(
                        422,
                        "picker_lookup_limit",
                        "Słownik pola " + field + " zwraca ponad 500 podpisów dla kluczy tej strony; sprawdź idas i where."
                    );
                }

                foreach (
                    var choice in options.Options.Where(choice =>
                        wantedSet.Contains(choice.Value)
                    )
                )
                {
                    labels[choice.Value] = choice.Caption;
                    _ = failures.Remove(choice.Value);
                }
            }
            catch (ApiException e) when (e.StatusCode is 403 or 404 or 422)
            {
                // Only keys not yet labelled take this error, replacing any earlier one; keys
                // already resolved by previous steps are unaffected.
                foreach (string value in wanted.Where(value => !labels.ContainsKey(value)))
                {
                    failures[value] = e;
                }
            }
        }

        // Any surviving error fails the whole call with its original status, a message prefixed by
        // the field name, and the original exception kept as the inner one.
        ApiException? last = failures.Values.FirstOrDefault();
        if (last is not null)
        {
            throw new ApiException(
                last.StatusCode,
                "picker_lookup_source",
                "Słownik pola " + field + ": " + last.Message,
                last
            );
        }

        // Keys no step could label, but that raised no error, are simply absent from the result.
        return labels;
    }

    /// <summary>
    /// Options and preview run through QueryAsync and only read; writes happen solely in
    /// ApplyPluginTextAsync.
    /// </summary>
    internal Task<DuplicatePreviewOptions> PluginTextOptionsAsync(NavigationItem list, LicenseStatus license, PascalRuntime runtime, string scriptRoot, Forms.ColumnPlugin plugin, CancellationToken ct) =>
        QueryAsync((c, tx, info, token) => ReadPluginColumnOptionsAsync(c, tx, info, list, license, runtime, scriptRoot, plugin, token), ct);

    internal Task<PluginTextReview> PreviewPluginTextAsync(NavigationItem list, LicenseStatus license, PascalRuntime runtime, string scriptRoot, Forms.ColumnPlugin plugin, PluginTextRequest request, CancellationToken ct) =>
        QueryAsync((c, tx, info, token) => ReviewPluginTextAsync(c, tx, info, list, license, runtime, scriptRoot, plugin, request, token), ct);

    internal Task<int> ApplyPluginTextAsync(Microsoft.Extensions.Configuration.IConfiguration configuration, NavigationItem list, LicenseStatus license, PascalRuntime runtime, string scriptRoot, Forms.ColumnPlugin plugin, PluginTextRequest request, CancellationToken ct)
    {
        // Convert.ToHexString of a SHA-256 hash yields exactly 64 uppercase hex characters, so any
        // other value means the client never obtained a preview.
        if (request.Review is not { Length: 64 } || !request.Review.All(char.IsAsciiHexDigitUpper))
        {
            throw new ApiException(400, "plugin_text_review", "Najpierw przygotuj podgląd zmian.");
        }

        return MutateAsync(configuration, async (c, tx, info, token) =>
        {
            // The preview is rebuilt inside the write transaction. Its fingerprint covers every
            // before and after value, so any data drift since the preview gives a 409. So does a
            // set of more than 200 changes, meaning large sets cannot be applied in one run.
            var review = await ReviewPluginTextAsync(c, tx, info, list, license, runtime, scriptRoot, plugin, request, token);
            if (review.Fingerprint != request.Review || review.HasMore)
            {
                throw PluginTextChanged();
            }

            // The Administrator check runs after the review matches; the returned id and name
            // stamp the modified rows.
            var stamp = await AuthorizeMydataAuxiliaryWriteAsync(c, tx, info!, token);
            // Options are read again only to obtain the target table name for the SQL.
            DuplicatePreviewOptions options = await ReadPluginColumnOptionsAsync(c, tx, info, list, license, runtime, scriptRoot, plugin, token);
            string table = Qualified(info!.Database, options.Table), field = QuoteIdentifier(request.Field);
            int rows = 0;
            foreach (var change in review.Changes)
            {
                // The id is interpolated into the SQL text, so anything but ASCII digits is
                // refused.
                if (change.Id is not { Length: > 0 } id || !id.All(char.IsAsciiDigit))
                {
                    throw PluginTextChanged();
                }

                // LIMIT 2 exposes a duplicated id. The row must exist exactly once and still hold
                // the previewed value, with NULL compared as null.
                using (DbCommand select = Command(c, tx, $"SELECT {field} FROM {table} WHERE id={id} LIMIT 2"))
                await using (DbDataReader current = await select.ExecuteReaderAsync(token))
                {
                    if (!await current.ReadAsync(token)
                        || !string.Equals(current.IsDBNull(0) ? null : SqlTextValue.Read(current, 0), change.Before, StringComparison.Ordinal)
                        || await current.ReadAsync(token))
                    {
                        throw PluginTextChanged();
                    }
                }

                var (_, _, replaced) = change;
                using DbCommand update = Command(
                    c,
                    tx,
                    $"UPDATE {table} SET {field}=@v,modyfikowal_nazwa=@n,modyfikowal_id=@i WHERE id={id} AND {field}=@c");
                // The WHERE clause repeats the before-value test through @c, so a concurrent edit
                // between the select and the update leaves zero affected rows and aborts the
                // transaction.
                BusinessDb.AddWithValue(update.Parameters, "@v", replaced);
                BusinessDb.AddWithValue(update.Parameters, "@c", change.Before);
                BusinessDb.AddWithValue(update.Parameters, "@n", stamp.UserName);
                BusinessDb.AddWithValue(update.Parameters, "@i", stamp.UserId);
                int affected = await update.ExecuteNonQueryAsync(token);
                if (affected != 1)
                {
                    throw PluginTextChanged();
                }
                rows += affected;
            }
            return rows;
        }, true, ct, IsolationLevel.ReadCommitted);
    }

    /// <summary>
    /// Scans the chosen column in id order and builds at most 200 before/after pairs plus a
    /// fingerprint. PreviewPluginTextAsync returns the result, and ApplyPluginTextAsync recomputes
    /// it to detect changes.
    /// </summary>
    private async Task<PluginTextReview> ReviewPluginTextAsync(
        DbConnection c,
        DbTransaction tx,
        ConnectionInfo info,
        NavigationItem list,
        LicenseStatus license,
        PascalRuntime runtime,
        string scriptRoot,
        Forms.ColumnPlugin plugin,
        PluginTextRequest request,
        CancellationToken ct)
    {
        var search = request.Search ?? "";
        var replacement = request.Replacement ?? "";
        // Length limits apply only to Replace; the Phone plugin ignores search and replacement and
        // applies its fixed cleanup.
        if (plugin == Forms.ColumnPlugin.Replace && (search.Length is < 1 or > 255
            || replacement.Length > 255))
        {
            throw new ApiException(422, "plugin_text_input",
                "Podaj szukany tekst. Obie wartości mogą mieć maksymalnie 255 znaków.")
            {
                IsValidation = true,
            };
        }
        DuplicatePreviewOptions options = await ReadPluginColumnOptionsAsync(
            c, tx, info, list, license, runtime, scriptRoot, plugin, ct);
        // The request must carry the options fingerprint the client was shown, or the plugin
        // configuration is treated as changed.
        if (request.Fingerprint != options.Fingerprint)
        {
            throw PluginTextChanged();
        }
        // The field must be one offered by the plugin options; only then is it quoted into the SQL
        // below.
        if (!options.First.Any(option => option.Name == request.Field))
        {
            throw new ApiException(422, "plugin_text_field",
                "Wybierz pole udostępnione przez wtyczkę.")
            {
                IsValidation = true,
            };
        }
        string table = Qualified(info.Database, options.Table);
        string column = QuoteIdentifier(request.Field);
        // LEFT with limit+1 reads just enough characters to detect an overlong value without
        // fetching all of it. One row beyond DuplicateRowLimit is requested so exceeding the limit
        // can be reported.
        await using DbCommand command = Command(c, tx,
            $"SELECT id,LEFT({column},{PluginTextValueLimit + 1}) FROM {table} " +
            $"WHERE id>0 AND {column} IS NOT NULL ORDER BY id LIMIT {DuplicateRowLimit + 1}");
        var changes = new List<PluginTextChange>();
        int scanned = 0;
        await using DbDataReader reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            if (++scanned > DuplicateRowLimit)
            {
                throw new ApiException(422, "plugin_text_limit",
                    "Wtyczka może sprawdzić do 50 000 wartości w jednej tabeli.");
            }
            string value = SqlTextValue.Read(reader, 1);
            // Blank or whitespace-only values are never rewritten and do not count as changes.
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }
            if (value.Length > PluginTextValueLimit)
            {
                throw new ApiException(422, "plugin_text_value",
                    "Wybrane pole zawiera wartość dłuższą niż 2048 znaków.");
            }
            // Phone example: "(12) 345-67-89 w. 12" loses spaces, dashes, dots and brackets to
            // give "123456789w12". Any "tel" is then removed case-insensitively, and each "w" or
            // "W" becomes " w", giving "123456789 w12". Replace is case-insensitive, so searching
            // "ul." in "UL. Długa" also matches.
            string replaced = plugin == Forms.ColumnPlugin.Phone
                ? new string(value.Where(character => !PhoneFormatting.Contains(character)).ToArray())
                    .Replace("tel", "", StringComparison.OrdinalIgnoreCase)
                    .Replace("w", " w", StringComparison.OrdinalIgnoreCase)
                : value.Replace(search, replacement, StringComparison.OrdinalIgnoreCase);
            if (value == replaced)
            {
                continue;
            }
            // The rewritten text must also fit the limit, because the apply step writes it back
            // unchanged.
            if (replaced.Length > PluginTextValueLimit)
            {
                throw new ApiException(422, "plugin_text_value",
                    "Wynik zmiany przekracza 2048 znaków.");
            }
            changes.Add(new PluginTextChange(Id(reader), value, replaced));
            // Collecting a 201st change is enough to set HasMore, and the scan stops there, so
            // later rows are not inspected.
            if (changes.Count > 200)
            {
                break;
            }
        }
        PluginTextChange[] preview = changes.Take(200).ToArray();
        // The fingerprint hashes the options fingerprint, field, search, replacement and every
        // previewed before/after value. Any change to those inputs or to the affected rows alters
        // it.
        string fingerprint = Convert.ToHexString(SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(new { options.Fingerprint, request.Field,
                search, replacement, preview })));
        return new(fingerprint, preview, changes.Count > 200);
    }

    private static string? Id(DbDataReader row) => Convert.ToString(
        row.GetValue(0), CultureInfo.InvariantCulture);

    /// <summary>
    /// Status 409 tells the client to prepare a new preview; every drift check in the text plugin
    /// uses it.
    /// </summary>
    private static ApiException PluginTextChanged() => new(409, "plugin_text_changed",
        "Dane lub pola zmieniły się. Przygotuj podgląd ponownie.");

    internal Task<WarehousePluginOptions> WarehousePluginOptionsAsync(LicenseStatus license, PascalRuntime runtime, string scriptRoot, CancellationToken ct) =>
        QueryAsync((c, tx, info, token) => WarehouseOptions(c, tx, info, license, runtime, scriptRoot, token), ct);

    internal Task<WarehousePluginReview> PreviewWarehousePluginAsync(LicenseStatus license, PascalRuntime runtime, string scriptRoot, WarehousePluginRequest request, CancellationToken ct) =>
        QueryAsync((c, tx, info, token) => WarehouseReview(c, tx, info, license, runtime, scriptRoot, request, token), ct);

    internal Task<int> ApplyWarehousePluginAsync(Microsoft.Extensions.Configuration.IConfiguration configuration, LicenseStatus license, PascalRuntime runtime, string scriptRoot, WarehousePluginRequest request, CancellationToken ct)
    {
        // The same 64-character uppercase hex format as the text plugin review is required before
        // any transaction starts.
        if (request.Review is not { Length: 64 } || !request.Review.All(char.IsAsciiHexDigitUpper))
        {
            throw new ApiException(400, "warehouse_plugin_review", "Najpierw przygotuj podgląd brakujących pozycji.");
        }
        return MutateAsync(configuration, async (c, tx, info, token) =>
        {
            // The review is recomputed inside the write transaction. A different fingerprint, or
            // more than 200 missing pairs, aborts the apply with a 409.
            var review = await WarehouseReview(c, tx, info, license, runtime, scriptRoot, request, token);
            if (review.Fingerprint != request.Review || review.HasMore)
            {
                throw WarehousePluginChanged();
            }
            var stamp = await AuthorizeMydataAuxiliaryWriteAsync(c, tx, info!, token);
            string products = Qualified(info!.Database, "dk_magazyn");
            string warehouses = Qualified(info.Database, "dk_magazyn_lista");
            string stocks = Qualified(info.Database, "dk_magazyn_pr");
            int rows = 0;
            foreach (var pair in review.Pairs)
            {
                // Both ids are interpolated into SQL, so each must be non-empty ASCII digits.
                if (pair.ProductId is not { Length: > 0 } product || pair.WarehouseId is not { Length: > 0 } warehouse
                    || !product.All(char.IsAsciiDigit) || !warehouse.All(char.IsAsciiDigit))
                {
                    throw WarehousePluginChanged();
                }
                using DbCommand current = Command(c, tx,
                    $"SELECT NOT EXISTS(SELECT 1 FROM {stocks} WHERE idp={product} AND idm={warehouse})"
                    + $" AND EXISTS(SELECT 1 FROM {warehouses} WHERE id={warehouse} AND COALESCE(row_status,0)>=0)"
                    + $" AND EXISTS(SELECT 1 FROM {products} WHERE id={product} AND COALESCE(row_status,0)>=0 AND COALESCE(archiwum,0)<>10"
                    + " AND COALESCE(online_stan,'')=COALESCE(@o,''))");
                BusinessDb.AddWithValue(current.Parameters, "@o", pair.Online);
                // One query confirms that the pair is still missing, the warehouse and product are
                // still active and not archived, and the product's online_stan still equals the
                // previewed value. Providers return the boolean as bool, long or int, so all three
                // are accepted.
                if (await current.ExecuteScalarAsync(token) is not (true or 1L or 1))
                {
                    throw WarehousePluginChanged();
                }
                using DbCommand insert = Command(c, tx,
                    $"INSERT INTO {stocks} (idp,idm,sztuk,przyjety,rezerwacja,przyjeto_id,przyjeto_nazwa,"
                    + "data_przyjecia,data_modyfikacji"
                    + ") VALUES (" + product + "," + warehouse + ",@q,1,'nie',@id,@n," + (info.Protocol == "Firebird" ? "CURRENT_TIMESTAMP,CURRENT_TIMESTAMP" : "NOW(),NOW()") + ")");
                // Each new stock row gets the reviewed quantity, przyjety 1, rezerwacja 'nie' and
                // the Administrator stamp. Timestamps use CURRENT_TIMESTAMP on Firebird and NOW()
                // otherwise.
                BusinessDb.AddWithValue(insert.Parameters, "@q", review.Quantity);
                BusinessDb.AddWithValue(insert.Parameters, "@id", stamp.UserId);
                BusinessDb.AddWithValue(insert.Parameters, "@n", stamp.UserName);
                // This transaction runs at Serializable isolation, unlike the text apply at
                // ReadCommitted, so the existence check and the insert see a consistent view.
                rows += await insert.ExecuteNonQueryAsync(token);
            }
            return rows;
        }, true, ct, IsolationLevel.Serializable);
    }

    /// <summary>
    /// Gates the warehouse plugin and returns its online choices plus a fingerprint of the
    /// workspace scope and script path.
    /// </summary>
    private async Task<WarehousePluginOptions> WarehouseOptions(DbConnection c, DbTransaction tx, ConnectionInfo info, LicenseStatus license, PascalRuntime runtime, string scriptRoot, CancellationToken ct)
    {
        var (_, role) = await WorkspaceIdentity(c, tx, info, null, ct, true);
        CheckModuleName("03_magazyn");
        var caller = await GetNavigationPermissionContextAsync(c, tx, info, ct, [], "dk_magazyn");
        // The caller needs a usable licence, role 0, no branch restriction and a visible magazyn
        // module. A null _programs skips the module check, because only an explicit false rejects.
        if (!license.CanUse || role != 0 || caller.BranchRestricted
            || _programs?.AllowsModule("03_magazyn", license, true) == false
            || caller.ModuleAccess.HiddenModules.Contains("03_magazyn"))
        {
            throw WarehousePluginForbidden();
        }
        // The listed columns must exist in all three tables before any query uses them.
        await WorkspaceSchema(c, tx, info, "dk_magazyn", ["id", "online_stan", "row_status", "archiwum"], ct, false);
        await WorkspaceSchema(c, tx, info, "dk_magazyn_lista", ["id", "row_status"], ct, false);
        await WorkspaceSchema(c, tx, info, "dk_magazyn_pr", ["idp", "idm", "sztuk", "rezerwacja"], ct, false);
        // The plugin script must still offer exactly "tak" then "nie", in that order; otherwise
        // its options are treated as altered.
        var (online, _, path, _) = Forms.SourcePluginColumns.Load(runtime, scriptRoot, Forms.ColumnPlugin.Warehouse, "dk_magazyn", new Dictionary<string, string>(), ct);
        if (!online.Select(choice => choice.Value).SequenceEqual(["tak", "nie"]))
        {
            throw new ApiException(422, "warehouse_plugin_options", "Zmieniono opcje dostępności w oryginalnej wtyczce.");
        }
        string fingerprint = Convert.ToHexString(SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(new { Scope = WorkspaceScope(info), Script = path })));
        // The last value is the inverse of the licence's ReadOnly flag.
        return new(fingerprint, online, !license.ReadOnly);
    }

    /// <summary>The longest text value, before and after the change, that a text plugin handles.</summary>
    /// <summary>The PrestaShop order import runs in the system module's integration form (dk_extdb).</summary>
    private const string PrestaModule = "00_system", PrestaForm = "dk_extdb:default";
    /// <summary>
    /// The review reads LEFT(column, 2049), so any value of 2049 characters or more is reported as
    /// too long.
    /// </summary>
    private const int PluginTextValueLimit = 2048;

    /// <summary>Characters the phone cleanup removes from a number.</summary>
    private static readonly char[] PhoneFormatting = [' ', '-', '.', '(', ')', '/'];

    /// <summary>
    /// A plugin writes into business tables for the signed-in Administrator only, read again in the
    /// write transaction; its id and name stamp the changed rows.
    /// </summary>
    private async Task<(string UserId, string UserName)> AuthorizeMydataAuxiliaryWriteAsync(DbConnection c, DbTransaction? tx,
        ConnectionInfo info, CancellationToken ct)
    {
        // Without an application session the write is refused with 401 before any database check.
        var session = _applicationSession ?? throw new ApiException(401, "application_login_required", "Zaloguj się do aplikacji.");
        // The identity is re-read through the current connection and transaction, and any role
        // other than 0 is refused with 403.
        if (await RequireBusinessReadIdentityAsync(c, tx, info.Database, session.User.Id, ct, true) != 0)
            throw new ApiException(403, "plugin_write_forbidden", "Zmiany wtyczki wymagają konta Administratora.");
        return (session.User.Id, session.User.Name);
    }

    /// <summary>The most product–warehouse pairs, and the largest quantity, one warehouse index run accepts.</summary>
    private const int WarehousePluginMaximumPairs = 1_000_000;

    /// <summary>
    /// Validates the quantity and online choice, then lists active product–warehouse pairs that
    /// have no dk_magazyn_pr row. It returns up to 200 of them and a fingerprint that the apply
    /// step must match.
    /// </summary>
    private async Task<WarehousePluginReview> WarehouseReview(DbConnection c, DbTransaction tx, ConnectionInfo info, LicenseStatus license, PascalRuntime runtime, string scriptRoot, WarehousePluginRequest request, CancellationToken ct)
    {
        // A comma is accepted as the decimal separator. "12,5" becomes 12.5, while "1.1234567"
        // fails because rounding to six places changes it. "-0" parses to 0 and passes, but any
        // negative value is rejected.
        var normalized = (request.Quantity ?? "").Trim().Replace(',', '.');
        if (normalized.Length is 0 or > 24
            || !decimal.TryParse(normalized, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out decimal quantity)
            || quantity is < 0 or > WarehousePluginMaximumPairs || decimal.Round(quantity, 6) != quantity)
        {
            throw new ApiException(422, "warehouse_plugin_quantity",
                "Podaj ilość od 0 do 1 000 000, z maksymalnie sześcioma miejscami po przecinku.")
            { IsValidation = true };
        }
        var options = await WarehouseOptions(c, tx, info, license, runtime, scriptRoot, ct);
        if (options.Fingerprint != request.Fingerprint)
        {
            throw WarehousePluginChanged();
        }
        if (!options.OnlineChoices.Any(choice => choice.Value == request.Online))
        {
            throw new ApiException(422, "warehouse_plugin_online", "Wybierz dostępność online: tak lub nie.")
            {
                IsValidation = true,
            };
        }
        string products = Qualified(info.Database, "dk_magazyn");
        string warehouses = Qualified(info.Database, "dk_magazyn_lista");
        string stocks = Qualified(info.Database, "dk_magazyn_pr");
        // At least one active warehouse must exist, or there is nothing to pair products with.
        long warehouseCount = await Count(warehouses, "id>0 AND COALESCE(row_status,0)>=0");
        if (warehouseCount == 0)
        {
            throw new ApiException(422, "warehouse_plugin_empty", "Utwórz aktywny magazyn przed uzupełnieniem indeksu.");
        }
        long largestPossible = await Count(products, "id>0 AND COALESCE(row_status,0)>=0 AND COALESCE(archiwum,0)<>10");
        // Active products times active warehouses bounds the cross join. With 2,000 products and
        // 600 warehouses the product is 1,200,000, which exceeds the limit even if most pairs
        // already exist.
        if (largestPossible * warehouseCount > WarehousePluginMaximumPairs)
        {
            throw new ApiException(422, "warehouse_plugin_limit",
                "Sprawdzenie indeksu przekracza limit miliona par produkt–magazyn.");
        }
        // The cross join keeps only pairs missing from dk_magazyn_pr, ordered by product then
        // warehouse. A 201st row signals HasMore.
        await using DbCommand command = Command(c, tx,
            $"SELECT p.id,w.id,p.online_stan FROM {products} p CROSS JOIN {warehouses} w "
            + "WHERE p.id>0 AND w.id>0 AND COALESCE(p.row_status,0)>=0 AND COALESCE(w.row_status,0)>=0 "
            + "AND COALESCE(p.archiwum,0)<>10 AND NOT EXISTS(SELECT 1 FROM " + stocks
            + " s WHERE s.idp=p.id AND s.idm=w.id) "
            + "ORDER BY p.id,w.id LIMIT 201");
        var pairs = new List<WarehousePluginPair>();
        await using DbDataReader rows = await command.ExecuteReaderAsync(ct);
        while (await rows.ReadAsync(ct))
        {
            pairs.Add(new(
                Convert.ToString(rows.GetValue(0), CultureInfo.InvariantCulture),
                Convert.ToString(rows.GetValue(1), CultureInfo.InvariantCulture),
                rows.IsDBNull(2) ? null : Convert.ToString(rows.GetValue(2), CultureInfo.InvariantCulture)));
        }
        WarehousePluginPair[] preview = pairs.Take(200).ToArray();
        // The hash covers the options fingerprint, parsed quantity, online choice and previewed
        // pairs, each with the product's current online_stan.
        string review = Convert.ToHexString(SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(new { options.Fingerprint, quantity, request.Online, preview })));
        return new(review, quantity, request.Online, preview, pairs.Count > 200);

        // Counts rows with a fixed WHERE text on the same connection and transaction.
        async Task<long> Count(string table, string where)
        {
            await using DbCommand count = Command(c, tx, $"SELECT COUNT(*) FROM {table} WHERE {where}");
            return Convert.ToInt64(await count.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
        }
    }

    private static ApiException WarehousePluginChanged() => new(409, "warehouse_plugin_changed",
        "Stan indeksu lub opcje zmieniły się. Przygotuj podgląd ponownie.");

    private static ApiException WarehousePluginForbidden() => new(403,
        "warehouse_plugin_forbidden",
        "Uzupełnienie indeksu wymaga uprawnień administratora do modułu magazynu.");

    /// <summary>
    /// Returns configured external-database entries for the system module whose owner host, port
    /// and database match this connection. Each entry must also have a positive profile id and shop
    /// id. The result is empty when no schema configuration is set.
    /// </summary>
    private Microsoft.Extensions.Configuration.IConfigurationSection[] PrestaOrderProfiles(
        ConnectionInfo info) => _schemaConfiguration?.GetSection("SourceExternalDatabases")
            .GetChildren().Where(entry => entry["Module"] == PrestaModule
                && entry["OwnerHost"] == info.Host
                && entry.GetValue<int>("OwnerPort") == info.Port
                && entry["OwnerDatabase"] == info.Database
                && PrestaProfileId(entry) > 0
                && long.TryParse(entry["PrestaOrders:ShopId"], NumberStyles.None,
                    CultureInfo.InvariantCulture, out long shop) && shop > 0).ToArray()
            ?? [];

    /// <summary>
    /// NumberStyles.None accepts digits only, so signs, spaces or a missing value give 0, which the
    /// caller treats as no profile.
    /// </summary>
    private static long PrestaProfileId(Microsoft.Extensions.Configuration.IConfiguration entry) =>
        long.TryParse(entry["PrestaOrders:ProfileId"], NumberStyles.None,
            CultureInfo.InvariantCulture, out long value) ? value : 0;

    /// <summary>
    /// Fills an empty prepared database, then runs module schema synchronization when both a
    /// synchronizer and schema configuration are set.
    /// </summary>
    internal async Task<FirstRunResult> InitializePreparedDatabaseAsync(
        FirstRunDatabase.Prepared prepared,
        DbConnection connection,
        ConnectionInfo info,
        DatabasePreparationJournal.Operation progress,
        CancellationToken ct)
    {
        FirstRunResult result = await FirstRunDatabase.InitializeEmptyAsync(
            prepared,
            connection,
            info,
            async token =>
            {
                // This callback lets the initializer demand a writable licence and write
                // permission on the target before it writes.
                if (_licenses is not null)
                {
                    await _licenses.RequireWriteAsync(token);
                }
                if (_schemaConfiguration is not null)
                {
                    RequireWritePermission(_schemaConfiguration, info, true);
                }
            },
            ct,
            progress.Report);
        // Without a synchronizer or schema configuration, only the base initialization result is
        // returned.
        if (_moduleSchemaSynchronization is null || _schemaConfiguration is null)
        {
            return result;
        }

        // Schema steps are authorized as this fixed identity, id "1" with role 0, both globally
        // and per transaction and table set.
        ApplicationIdentity administrator = new("1", "Administrator") { Role = 0 };
        var structure = await _moduleSchemaSynchronization.SynchronizeAsync(
            connection,
            info,
            apply: true,
            ct,
            async token => await AuthorizeSchemaStepAsync(connection, info, _schemaConfiguration, token, administrator),
            async (transaction, tables, token) => await AuthorizeSchemaStepAsync(
                connection, info, _schemaConfiguration, token, administrator, transaction, tables),
            progress.Report);
        // Only "updated" or "current" count as complete; any other status raises a 422, and the
        // database is left as it is.
        if (structure.Status is not "updated" and not "current")
        {
            throw new ApiException(422, "first_run_incomplete",
                "Nie ukończono pełnej struktury programu i widoków. Zachowano bazę i diagnostykę; przygotowania nie oznaczono jako zakończonego.");
        }
        // The synchronization outcome and notes for the first login are added to the
        // initialization result.
        return result with
        {
            SchemaSynchronization = structure,
            Notes = ["Utworzono pełną dostępną strukturę wybranego programu, widoki i dane startowe.", "Pierwsze logowanie: Administrator, puste hasło. Kolejne wejścia sprawdzają wyłącznie potrzebne zmiany."],
        };
    }
}
