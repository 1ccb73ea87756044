/*
 * Builds two things: a column-option preview for comparing duplicates in a list's physical table,
 * and the printing of a saved sale document on a fiscal printer. It also holds small helpers for
 * support contacts, reads in external mode, opening local files and registering migration targets.
 * PrintFiscalSaleAsync wraps the core in the service's trace. The core reads and validates the
 * sale through ReadFiscalSaleAsync, which locks header rows via ReadFiscalHeaderAsync, then hashes
 * the sale. It then either reuses an earlier journalled attempt or checks that the printer has no
 * pending sale and transmits. Finally it writes the fiscal number to the journal and to the
 * document row. External reads share the _gate lock, and _createdLocalTargets collects finished
 * migration targets.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Text;
using System.Text.Json;
using ExcelDataReader;
using Microsoft.AspNetCore.Http.Features;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Interface;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;
using Microsoft.Extensions.Configuration;
using Path = System.IO.Path;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable {
    /// <summary>
    /// Each check runs before any column data is read: list shape, form scope, bookmark,
    /// permissions, table type and key. The returned fingerprint hashes the scope, table, plugin,
    /// source fingerprints and both option lists, so a change to any of them yields a different
    /// value.
    /// </summary>
    private async Task<DuplicatePreviewOptions> ReadPluginColumnOptionsAsync(
        DbConnection c,
        DbTransaction? tx,
        ConnectionInfo info,
        NavigationItem list,
        LicenseStatus license,
        PascalRuntime runtime,
        string scriptRoot,
        ColumnPlugin plugin,
        CancellationToken ct
    ) {
        string table = list.Table ?? "";
        // The table name is later passed to SQL and schema lookups, so it must pass
        // ValidIdentifier first; navigate-only or non-"list" views are refused.
        if (!list.Supported || list.NavigateOnly || list.ViewKind != "list" || !FormCatalog.ValidIdentifier(table)) {
            throw new ApiException(422, "duplicates_table", "Wybierz zwykłą listę opartą na fizycznej tabeli.");
        }
        FormSessionScope scope =
            await RequireFormScopeAsync(c, tx, info, list.Module, $"{list.Menu}/{list.Name}", "List", null, ct);
        _programs?.RequireBookmark(list.Bookmark, license);
        NavigationPermissionContext permissions = await GetNavigationPermissionContextAsync(c, tx, info, ct,
            NavigationReadRequirements.Conditions(list), table);
        string? conditionDenied = NavigationConditions.Rejection(list.Conditions, license, permissions);
        // Any single condition denies access. When _programs is null, the `== false` comparison is
        // false, so that module check is skipped rather than failing.
        if (!license.CanUse || permissions.UserStatus != 0 || permissions.BranchRestricted || conditionDenied != null
            || _programs?.AllowsModule(list.Module, license, true) == false
            || permissions.ModuleAccess.HiddenModules.Contains(list.Module)
            || permissions.ModuleAccess.HiddenMenuEntries.Contains(
                ModuleAccessCatalog.MenuKey(list.Module, list.Menu))
            || permissions.ModuleAccess.HiddenMenuEntries.Contains(
                ModuleAccessCatalog.MenuKey(list.Module, list.Menu, list.Name))) {
            throw new ApiException(403, "duplicates_forbidden",
                conditionDenied ?? "Porównanie całej tabeli wymaga dostępu administratora do tej listy.");
        }
        await RequireTableAllowedAsync(table, ct, true);
        // Views report a TABLE_TYPE other than "BASE TABLE". The BINARY comparison makes the name
        // match case-sensitive, so a name differing only in case finds no row, the scalar is null,
        // and the call is rejected.
        await using (DbCommand physical = Command(c, tx,
            "SELECT TABLE_TYPE FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA=DATABASE() AND TABLE_NAME=@table AND BINARY TABLE_NAME=BINARY @table")) {
            BusinessDb.AddWithValue(physical.Parameters, "@table", table);
            if ((await physical.ExecuteScalarAsync(ct)) as string != "BASE TABLE") {
                throw new ApiException(422, "duplicates_table", "Wybrana lista nie wskazuje fizycznej tabeli.");
            }
        }
        Dictionary<string, UtilityColumn> columns =
            await ReadUtilityColumnsAsync(c, tx, info.Database, table, ct);
        // A missing id column, or one of a non-integer type such as varchar, ends here with 422.
        if (!columns.TryGetValue("id", out UtilityColumn? key) || key.Type is not ("int" or "bigint" or "smallint" or "mediumint")) {
            throw new ApiException(422, "duplicates_key", "Tabela nie ma obsługiwanego liczbowego identyfikatora id.");
        }
        // Keys are the physical column when set, else the field name, compared case-insensitively.
        // When two fields share a column, the first one's caption wins.
        var visible = NavigationConditions.ResolveFields(list, license, permissions).Fields
            .Where(field => field.Visible && field.DefaultVisible is not false && !field.Computed && !field.HtmlCode)
            .GroupBy(field => field.PhysicalColumn ?? field.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Caption, StringComparer.OrdinalIgnoreCase);
        // Only columns that exist in the table and are visible in the list survive, each mapped to
        // its SQL type for the plugin loader.
        Dictionary<string, string> fallback = columns.Values
            .Where(column => visible.ContainsKey(column.Name)).ToDictionary(column => column.Name, column => column.Type, StringComparer.OrdinalIgnoreCase);
        // The limit counts matched columns, not list fields; 513 matching columns is rejected
        // while 512 passes.
        if (fallback.Count > 512) throw new ApiException(422, "duplicates_fields", "Lista zawiera ponad 512 pól do porównania.");
        var values = SourcePluginColumns.Load(runtime, scriptRoot, plugin, table, fallback, ct);
        string fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new {
            scope, table, plugin, list.SourceFingerprint, values.Fingerprint, fallback,
            conventional = values.First, regulated = values.Second,
        })));
        DuplicateColumnOption[] Options(IReadOnlyList<LegacyFieldChoice> choices) => choices
            .Select(choice => new DuplicateColumnOption(choice.Value, choice.Caption)).ToArray();
        // Applying requires both a writable license and an "edit" action on the list, matched
        // case-sensitively.
        return new DuplicatePreviewOptions(table, list.Caption, fingerprint,
            Options(values.First), Options(values.Second)) {
            CanApply = !license.ReadOnly && list.Actions.Contains("edit", StringComparer.Ordinal),
        };
    }
    /// <summary>
    /// Uses the actor recorded in the incident's UI context, or null when the incident has no
    /// context.
    /// </summary>
    public Task<ErrorSubmissionContact> ErrorSubmissionContactAsync(
        Diagnostics.ErrorIncident incident,
        CancellationToken ct
    ) => ReadSupportContactAsync(incident.UiContext?.Actor, ct);
    public Task<ErrorSubmissionContact> SupportContactAsync(
        CancellationToken ct
    ) => ReadSupportContactAsync(null, ct);
    private Task<ErrorSubmissionContact> ReadSupportContactAsync(
        Diagnostics.UiActor? actor,
        CancellationToken ct
    ) {
        // Without an application session no database is touched, and a contact of six empty
        // strings is returned.
        if (_applicationSession is null) {
            return Task.FromResult(new ErrorSubmissionContact("", "", "", "", "", ""));
        }
        return ReadAsync((connection, transaction, info, token) =>
            ReadErrorSubmissionContactAsync(connection, transaction, info, actor, token), ct);
    }
    /// <summary>
    /// Only the Firebird protocol gets a snapshot; every other protocol yields null.
    /// </summary>
    private async Task<FirebirdSnapshot?> PrepareFirebirdCopyAsync(DbConnectionRequest settings, CancellationToken ct) {
        return settings.Protocol == "Firebird"
            ? await FirebirdSnapshot.PrepareAsync(settings.Database, _schemaConfiguration!, ct) : null;
    }
    public bool ExternalReadMode => _externalSettings is not null;
    internal Task RequireMigrationTargetLicenseAsync(DbConnectionRequest settings,
        CancellationToken ct) => RequireConnectionLicenseAsync(settings, ct);
    /// <summary>
    /// Only the host is lowercased, so hosts differ by case-insensitive match while database and
    /// user names stay exact. TryAdd ignores a repeat of the same target, and the 0 value is never
    /// read.
    /// </summary>
    internal void RegisterCompletedMigrationTarget(DbConnectionRequest settings) {
        _createdLocalTargets.TryAdd(new(settings.Host.ToLowerInvariant(), settings.Port,
            settings.Database, settings.Username), 0);
    }
    /// <summary>Opens a local SQLite or Firebird file as the session's database.</summary>
    public Task<ConnectionInfo> OpenLocalFileAsync(DbConnectionRequest settings, CancellationToken ct)
        => settings.Protocol is "SQLite" or "Firebird" ? ConnectAsync(settings, ct)
            : throw new ApiException(400, "local_database_required", "Otworzyć można tylko plik bazy SQLite lub Firebird.");

    /// <summary>
    /// Each call opens its own read source on the stored external settings and disposes it after
    /// the operation, all while holding _gate. Transport failures suspend the connection; other
    /// database errors become 502.
    /// </summary>
    private async Task<T> ReadExternalAsync<T>(
        Func<RelationalReadSource, CancellationToken, Task<T>> operation,
        CancellationToken ct
    ) {
        // The wait sits outside the try, so a wait cancelled before acquiring never reaches the
        // Release in finally.
        await _gate.WaitAsync(ct);
        try {
            RequireAvailableConnection();
            // Settings that were cleared between the caller's check and this point surface as a
            // 409 asking to choose the database again.
            DbConnectionRequest settings = _externalSettings ?? throw new ApiException(409,
                "database_connection_changed", "Połączenie zmieniło się. Wybierz bazę ponownie.");
            await using RelationalReadSource source = await RelationalReadSource.OpenAsync(settings, ct);
            return await operation(source, ct);
        } catch (Exception failure) when (DatabaseTransportFailure.Is(failure)) {
            throw SuspendConnection(failure);
        } catch (DbException failure) {
            throw new ApiException(502, "database_read_failed", "Nie udało się odczytać danych tej bazy.", failure);
        } finally {
            _gate.Release();
        }
    }
    /// <summary>
    /// Confirms the form scope and print permission inside a query. The empty object only satisfies
    /// QueryAsync's result type.
    /// </summary>
    internal Task AuthorizeFiscalDrawerAsync(FormSessionScope scope, CancellationToken ct) {
        return QueryAsync<object?>(async (c, tx, info, token) => {
            await RequireFormScopeAsync(c, tx, info, scope.Module, scope.FormKey, scope.RecordId, scope, token);
            await RequireApplicationPrintAsync(c, tx, info, token);
            return new { };
        }, ct);
    }
    /// <summary>
    /// Defaults leave the confirmed status at 0 and the idle confirmation off unless a caller
    /// passes them.
    /// </summary>
    internal Task<string?> PrintFiscalSaleAsync(
        DbConnection connection,
        DbTransaction transaction,
        ConnectionInfo info,
        string formRecordId,
        string documentId,
        Devices.DevicePreferenceValue settings,
        Devices.FiscalService fiscal,
        CancellationToken ct,
        int confirmedStatus = 0,
        bool confirmElzabIdle = false
    ) => fiscal.TraceSaleAsync(settings, () => PrintFiscalSaleCoreAsync(connection, transaction, info,
        formRecordId, documentId, settings, fiscal, ct, confirmedStatus, confirmElzabIdle));
    /// <summary>
    /// Prints the sale of a saved document once and returns its fiscal number. The attempt is
    /// journalled on a connection of its own before the printer receives the sale, so it survives
    /// a rollback: a later attempt for the same document only reads the printer's confirmation of
    /// that sale, and other sales on the printer wait until it is checked.
    /// </summary>
    private async Task<string?> PrintFiscalSaleCoreAsync(DbConnection connection, DbTransaction transaction,
        ConnectionInfo info, string formRecordId, string documentId, Devices.DevicePreferenceValue settings,
        Devices.FiscalService fiscal, CancellationToken ct, int confirmedStatus, bool confirmElzabIdle)
    {
        // Both the form record and the target document must parse as ids, which unsaved documents
        // do not.
        if (!FiscalId(formRecordId, out long formId) || !FiscalId(documentId, out long targetId))
            throw new ApiException(422, "source_fiscal_document", "Zapisz dokument sprzedaży przed wydrukiem paragonu.");
        // origin is the document whose id keys the journal; for a linked receipt it is the
        // document it points to.
        var (sale, origin) = await ReadFiscalSaleAsync(connection, transaction, formId, targetId, ct);
        ValidateFiscalSaleProtocol(settings, sale);
        string printerKey = FiscalPrinterKey(settings);
        // Lowercase hex SHA-256 of the serialized sale, compared with the stored attempt to detect
        // edits since that attempt.
        string fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(sale))).ToLowerInvariant();
        // The journal connection has no transaction, and every journal write below passes null for
        // it.
        await using DbConnection journal = await OpenAsync(info, ct);
        var attempt = await ReadFiscalAttemptAsync(journal, origin, ct);
        string marker;
        string? number;
        if (attempt.Marker is { } earlier)
        {
            // A changed sale or printer is never printed over an unchecked attempt; a stored
            // number is reused, otherwise the printer is asked for that same sale.
            if (attempt.Fingerprint != fingerprint || attempt.PrinterKey != printerKey)
                throw FiscalPendingHold(settings, earlier);
            marker = earlier;
            number = attempt.FiscalNumber ?? await fiscal.TransmitSaleAsync(settings, sale, marker, true,
                () => Task.CompletedTask, ct, confirmElzabIdle);
        }
        else
        {
            // The pending check runs in the document's transaction and only on the path that is
            // about to send a new sale.
            await RequireNoPendingFiscalSaleAsync(connection, transaction, printerKey, ct);
            // A 32-character GUID in "N" format is cut to its first 24 hex characters.
            marker = Guid.NewGuid().ToString("N")[..24];
            bool reserved = false;
            try
            {
                // The reservation runs inside the transmitter as a callback and sets reserved only
                // once it has completed. A failure before that point is rethrown as is, because
                // nothing was journalled.
                number = await fiscal.TransmitSaleAsync(settings, sale, marker, false,
                    () => ReserveFiscalSaleAsync(journal, origin, fingerprint, marker, printerKey, () => reserved = true, ct),
                    ct, confirmElzabIdle);
            }
            catch (Exception error) when (reserved && error is not OperationCanceledException)
            {
                // Once reserved, the printer may have printed the sale, so it must be checked.
                throw FiscalPendingHold(settings, marker, error);
            }
        }
        // A missing or malformed number leaves the journal row without a number, which keeps the
        // printer blocked for later sales until it is checked.
        if (number is null || !ValidFiscalNumber(number)) throw FiscalPendingHold(settings, marker);
        // CancellationToken.None stops a cancelled request from skipping the journal write after
        // the printer has returned a number.
        await using (DbCommand confirmed = FiscalCommand(journal, null,
            "UPDATE " + FiscalSaleJournal + " SET fiscal_number=@number WHERE document_id=@id AND marker=@marker",
            ("@number", number), ("@id", origin), ("@marker", marker)))
            await confirmed.ExecuteNonQueryAsync(CancellationToken.None);
        // The document row is updated in the caller's transaction, so it commits or rolls back
        // with the rest of the save.
        await using (DbCommand document = FiscalCommand(connection, transaction,
            "UPDATE dk_faktury SET paragon_opis=@number,paragon_status=@status WHERE id=@id",
            ("@number", number), ("@status", confirmedStatus), ("@id", targetId)))
            await document.ExecuteNonQueryAsync(ct);
        return number;
    }
    /// <summary>
    /// Only the "thermal" protocol has an extra sale check; other protocols pass unchanged.
    /// </summary>
    private static void ValidateFiscalSaleProtocol(Devices.DevicePreferenceValue settings,
        Devices.FiscalSale sale) {
        if (settings.Protocol == "thermal") {
            Devices.ThermalFiscalDriver.ValidateSale(settings, sale);
        }
    }
    /// <summary>
    /// A serial port only identifies a printer on one machine, so COM endpoints are keyed by
    /// machine name and port number, and network endpoints by host and port. The text is uppercased
    /// before hashing, so endpoints differing only in case share a key of the prefix plus 40 hex
    /// characters.
    /// </summary>
    private static string FiscalPrinterKey(Devices.DevicePreferenceValue settings) {
        Devices.FiscalEndpoint endpoint = Devices.FiscalEndpoint.Parse(settings.Endpoint);
        string printer = endpoint.ComPort is { } com
            ? $"{Environment.MachineName}/COM{com}" : $"{endpoint.Host}:{endpoint.Port}";
        return "meteor-fiscal-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(printer.ToUpperInvariant()))).Substring(0, 40);
    }
    /// <summary>
    /// Any journal row for this printer key that still has a null fiscal_number blocks the new
    /// sale, and the message names that row's document id.
    /// </summary>
    private static async Task RequireNoPendingFiscalSaleAsync(DbConnection connection,
        DbTransaction transaction, string printerKey, CancellationToken ct) {
        await using DbCommand pending = FiscalCommand(connection, transaction,
            "SELECT document_id FROM dk_meteoryt_fiscal_sale WHERE printer_key=@key AND fiscal_number IS NULL LIMIT 1",
            ("@key", printerKey));
        if (await pending.ExecuteScalarAsync(ct) is { } id) {
            throw new ApiException(409, "source_fiscal_pending_sale",
                $"Na tej drukarce pozostała fiskalizacja do sprawdzenia. Otwórz dokument o ID {id} i wybierz jego fiskalizację.");
        }
    }
    /// <summary>
    /// A document with id_dl "4" is treated as a non-invoice, and it resolves to its linked
    /// id_paragon_fkt document. For example, target 120 linked to 118 gives origin 118, and the
    /// open form must then be 120 or 118.
    /// </summary>
    private static async Task<(Devices.FiscalSale Sale, long OriginalId)> ReadFiscalSaleAsync(
        DbConnection connection, DbTransaction transaction, long formId, long targetId, CancellationToken ct
    ) {
        Dictionary<string, string> document =
            await ReadFiscalHeaderAsync(connection, transaction, targetId, ct);
        bool isInvoice = document["id_dl"] != "4";
        long origin = !isInvoice && FiscalId(document["id_paragon_fkt"], out long linked) && linked != targetId
            ? linked : targetId;
        if (targetId != formId && origin != formId) {
            throw new ApiException(403, "source_fiscal_scope", "Dokument fiskalny nie należy do otwartego formularza.");
        }
        Dictionary<string, string> original = origin == targetId ? document
            : await ReadFiscalHeaderAsync(connection, transaction, origin, ct);
        // The linked original must share the branch and may not itself have id_dl "4".
        if (original["id_oddzial"] != document["id_oddzial"] || origin != targetId && original["id_dl"] == "4") {
            throw new ApiException(409, "source_fiscal_scope", "Paragon i dokument sprzedaży muszą należeć do tego samego oddziału.");
        }
        // Both rows must pass these header rules: id_dt "0", no proforma or correction link, and
        // no deposit document. The target also needs PLN or an empty currency and a document
        // number.
        if (original["id_dt"] != "0" || original["id_dl"] is not ("0" or "4" or "5" or "6")
            || original["paragon_zwrot"] is not ("" or "0")
            || FiscalId(original["proforma"], out _) || FiscalId(original["id_korektyref"], out _)
            || document["id_dt"] != "0" || document["waluta_kod"] is not ("" or "PLN")
            || document["nrdok"].Length == 0
            || FiscalId(document["proforma"], out _) || FiscalId(document["id_korektyref"], out _)
            || FiscalId(document["id_dok_kaucja"], out _)) {
            throw new ApiException(422, "source_fiscal_document",
                "Do fiskalizacji potrzebna jest zapisana krajowa faktura sprzedaży lub paragon w PLN. Zwrot, korekta, proforma i dokument z kaucją wymagają odrębnej obsługi.");
        }
        // An invoice already pointing at a receipt counts as fiscalized.
        if (isInvoice && FiscalId(document["id_paragon_fkt"], out _)) throw AlreadyFiscal();
        // Any live row among the origin, the target, or id_dl 4 rows linked to the origin that
        // already carries a receipt description or a non-zero status blocks a second print.
        await using (DbCommand history = FiscalCommand(connection, transaction,
            "SELECT id FROM dk_faktury WHERE (id=@origin OR id=@target OR (id_dl=4 AND id_paragon_fkt=@origin))\n    AND COALESCE(row_status,0)>=0 AND (TRIM(COALESCE(paragon_opis,''))<>'' OR COALESCE(paragon_status,0)<>0)\nLIMIT 1",
            ("@origin", origin), ("@target", targetId))) {
            if (await history.ExecuteScalarAsync(ct) is not null) throw AlreadyFiscal();
        }
        var lines = new List<Devices.FiscalSaleLine>();
        // In gross mode the stored gross price is rounded to 2 places. Otherwise the net price is
        // rounded and then multiplied by 1 plus the rate. FOR UPDATE locks the lines for the rest
        // of the transaction.
        await using (DbCommand rows = FiscalCommand(connection, transaction,
            "SELECT p.nazwa,p.jednostka,p.sztuk,p.stawka_vat,\n    (SELECT MIN(idstawki) FROM dk_stawki_vat WHERE nazwa=p.stawka_vat) AS symbol,\n    CASE WHEN @gross=1 THEN ROUND(CAST(p.s_cena_brutto AS DECIMAL(17,6)),2)\n        ELSE ROUND(CAST(p.s_cena_netto AS DECIMAL(17,6)),2)*(1+p.s_stawka_vat_dec) END AS price\nFROM dk_faktury_pr AS p WHERE p.id_dokumentu=@id ORDER BY p.id FOR UPDATE",
            ("@id", targetId), ("@gross", document["typ_obliczen_sprzedaz"] == "1" ? 1 : 0)))
        await using (DbDataReader row = await rows.ExecuteReaderAsync(ct)) {
            while (await row.ReadAsync(ct)) {
                string name = FiscalText(row, "nazwa"); decimal quantity = FiscalDecimal(FiscalText(row, "sztuk"));
                decimal price = FiscalDecimal(FiscalText(row, "price"));
                string vatText = FiscalText(row, "stawka_vat").TrimEnd('%');
                // "zw" maps to 100, which the check below accepts only when the text really was
                // "zw"; a literal "100%" is rejected.
                decimal vat = vatText.Equals("zw", StringComparison.OrdinalIgnoreCase) ? 100 : FiscalDecimal(vatText);
                string group = FiscalText(row, "symbol").ToUpperInvariant();
                // "VAT_B" becomes "B". Only a single letter A to G is kept as the group; anything
                // else is passed as null.
                if (group.StartsWith("VAT_", StringComparison.Ordinal)) group = group[4..];
                // At most 500 lines are accepted; the 501st raises the error.
                if (name.Length == 0 || quantity <= 0 || price <= 0 || vat is < 0 or > 100 || lines.Count >= 500
                    || vat == 100 && !vatText.Equals("zw", StringComparison.OrdinalIgnoreCase)) {
                    throw new ApiException(422, "source_fiscal_lines", "Sprawdź nazwę, ilość, cenę i stawkę VAT pozycji dokumentu sprzedaży.");
                }
                lines.Add(new(name, FiscalText(row, "jednostka"), quantity, decimal.Round(price, 2, MidpointRounding.AwayFromZero),
                    vat, group.Length == 1 && group[0] is >= 'A' and <= 'G' ? group[0] : null));
            }
        }
        // Each line is rounded to 2 places away from zero before summing. For example, price 3.33
        // times quantity 3 gives 9.99.
        decimal total = lines.Sum(line => decimal.Round(line.Price * line.Quantity, 2, MidpointRounding.AwayFromZero));
        // An empty document, a non-positive sum, or a rounded view total that differs from the
        // line sum is rejected.
        await using (DbCommand totalCommand = FiscalCommand(connection, transaction,
            "SELECT s_wartosc_brutto FROM view_dk_faktury WHERE id=@id", ("@id", targetId)))
            if (lines.Count == 0 || total <= 0 || decimal.Round(FiscalDecimal(SqlTextValue.Value(
                    await totalCommand.ExecuteScalarAsync(ct) ?? DBNull.Value, "s_wartosc_brutto", "database_text_encoding")),
                2, MidpointRounding.AwayFromZero) != total) {
                throw new ApiException(422, "source_fiscal_total",
                    "Kwota pozycji po zaokrągleniu dla drukarki różni się od kwoty dokumentu. Sprawdź sposób liczenia i zapisz dokument.");
            }
        // Dashes and spaces are removed, so "123-456-78-90" becomes ten digits. A non-empty value
        // must be exactly 10 ASCII digits, and invoices require one.
        string nip = document["a_nip"].Replace("-", "").Replace(" ", "");
        if (nip.Length > 0 && (nip.Length != 10 || nip.Any(x => !char.IsAsciiDigit(x))) || isInvoice && nip.Length == 0) {
            throw new ApiException(422, "source_fiscal_nip", "Wpisz poprawny dziesięciocyfrowy NIP nabywcy.");
        }
        string buyer = document["a_nazwa"];
        // When the company name is empty, the first and last name are joined and trimmed instead.
        if (buyer.Length == 0) buyer = (document["a_imie"] + " " + document["a_nazwisko"]).Trim();
        if (isInvoice && buyer.Length == 0) throw new ApiException(422, "source_fiscal_buyer", "Uzupełnij dane nabywcy faktury.");
        // The address has two lines, street and building, then postal code and town; the parts are
        // trimmed separately.
        string address = (document["a_ulica"] + " " + document["a_numer_budynku"]).Trim() + "\n"
            + (document["a_kod_pocztowy"] + " " + document["a_miejscowosc"]).Trim();
        string payment = document["forma_platnosci"];
        // Receipts get empty invoice fields and a payment mode mapped by FiscalPayment. Invoices
        // get a null payment mode, their number, buyer, address and dates.
        return (new Devices.FiscalSale(isInvoice, isInvoice ? document["nrdok"] : "", nip, isInvoice ? buyer : "",
            isInvoice ? address : "", payment, isInvoice ? null : FiscalPayment(payment),
            isInvoice ? FiscalDate(document["data_sprzedazy"]) : "", isInvoice ? FiscalDate(document["termin_p_data"]) : "",
            document["paragon_komentarz"], total, lines), origin);
    }
    /// <summary>
    /// The row is locked FOR UPDATE and rows with negative row_status are ignored. A missing row
    /// gives 404. Every column, with the dates cast to CHAR, becomes trimmed text keyed by its
    /// exact column name, so callers can compare with plain strings such as "0".
    /// </summary>
    private static async Task<Dictionary<string, string>> ReadFiscalHeaderAsync(
        DbConnection connection, DbTransaction transaction, long id, CancellationToken ct
    ) {
        await using DbCommand command = FiscalCommand(connection, transaction,
            "SELECT id_dl,id_dt,id_oddzial,id_paragon_fkt,id_dok_kaucja,id_korektyref,proforma,paragon_zwrot,\n    waluta_kod,nrdok,typ_obliczen_sprzedaz,a_nip,a_nazwa,a_imie,a_nazwisko,a_ulica,\n    a_numer_budynku,a_kod_pocztowy,a_miejscowosc,forma_platnosci,paragon_komentarz,\n    CAST(data_sprzedazy AS CHAR) AS data_sprzedazy,CAST(termin_p_data AS CHAR) AS termin_p_data\nFROM dk_faktury WHERE id=@id AND COALESCE(row_status,0)>=0 FOR UPDATE",
            ("@id", id));
        await using DbDataReader rows = await command.ExecuteReaderAsync(ct);
        if (!await rows.ReadAsync(ct)) throw new ApiException(404, "source_fiscal_document", "Brak zapisanego dokumentu sprzedaży.");
        return Enumerable.Range(0, rows.FieldCount).ToDictionary(rows.GetName,
            index => SqlTextValue.Value(rows.GetValue(index), rows.GetName(index), "database_text_encoding").Trim(),
            StringComparer.Ordinal);
    }
}
