/*
 * Runs the buyer picker of a new sales invoice form. It lists active companies from dk_firmy with
 * a paged text search, and applies a chosen buyer by running the form's own script callback inside
 * a database transaction. Both public entry points do the same checks first: license and program
 * access, a scope limited to a new invoice of one form key, a form session lease, and a check that
 * the form's source XML declares the expected buyer selector. Selection works on a cloned context
 * and materializes the draft lines. It runs the fonautohintrun hook and reprices the lines when
 * the header discount differs. Only after the database callback returns does it publish repriced
 * rows and commit the context to the lease.
 */
using System.Data.Common;
using System.Globalization;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;

namespace RalroRen.Web.Forms;

public sealed partial class InvoiceBuyerService
{
    private readonly FormCatalog forms;
    private readonly DatabaseSession database;
    private readonly Microsoft.Extensions.Configuration.IConfiguration configuration;
    private readonly FormSessions sessions;
    private readonly InvoiceDraftRows drafts;
    /// <summary>
    /// Optional; when null, RequireLicense returns null and no license check is made.
    /// </summary>
    private readonly LicenseService? licenses;
    private readonly ProgramSelection? programs;

    public InvoiceBuyerService(FormCatalog forms, DatabaseSession database,
        Microsoft.Extensions.Configuration.IConfiguration configuration, FormSessions sessions, InvoiceDraftRows drafts,
        LicenseService? licenses = null, ProgramSelection? programs = null)
    {
        this.forms = forms;
        this.database = database;
        this.configuration = configuration;
        this.sessions = sessions;
        this.drafts = drafts;
        this.licenses = licenses;
        this.programs = programs;
    }

    public async Task<InvoiceBuyerChoices> ListAsync(string module, string key, string id, string sessionId,
        string? q = null, int limit = 50, CancellationToken ct = default, int offset = 0)
    {
        var license = await RequireLicense(ct);
        RequireProgramAccess(module, license, false);
        // Caps the page at 1 to 100 rows, the search text at 200 characters and the offset at 0 to
        // 4999, so paging cannot go arbitrarily deep.
        if (limit is < 1 or > 100 || q is { Length: > 200 } || offset is < 0 or >= 5000) throw new ApiException(400, "invoice_buyer_search",
            "Wpisz do 200 znaków wyszukiwania i wybierz poprawny zakres wyników.");
        var scope = await Scope(module, key, id, ct);
        using var lease = await sessions.AcquireAsync(sessionId, scope, ct);
        SourceFormProgramAccess.Require(configuration, programs, license, lease.Plan.Form.Module,
            [lease.Plan.Form.Table, "dk_firmy"]);
        RequireSource(lease);
        // The scope is checked again inside the database callback, on the same connection and
        // transaction as the buyer query.
        var results = await database.QueryAsync(async (c, tx, info, token) =>
        {
            await database.RequireFormScopeAsync(c, tx, info, module, key, id, scope, token);
            // Fetches one row more than the page size to detect a further page. With limit 50 the
            // query asks for 51 rows; if 51 come back, only 50 are returned and the more-results
            // flag is true.
            await using var command = BuyerCommand(c, tx, info, q?.Trim() ?? "", limit + 1, offset);
            await using var reader = await command.ExecuteReaderAsync(token);
            var results = new List<InvoiceBuyerChoice>();
            while (await reader.ReadAsync(token))
                results.Add(new(reader.GetString(0), SqlTextValue.Read(reader, 1), SqlTextValue.Read(reader, 2),
                    SqlTextValue.Read(reader, 3)));
            return results;
        }, ct);
        // "a_nazwa" names the form field these choices fill.
        return new(sessionId, "a_nazwa", [.. results.Take(limit)], results.Count > limit);
    }

    public async Task<FormEventResult> SelectAsync(string module, string key, string id,
        InvoiceBuyerSelectRequest request, CancellationToken ct)
    {
        var license = await RequireLicense(ct);
        RequireProgramAccess(module, license, true);
        var scope = await Scope(module, key, id, ct);
        using var lease = await sessions.AcquireAsync(request.SessionId, scope, ct);
        SourceFormProgramAccess.Require(configuration, programs, license, lease.Plan.Form.Module,
            [lease.Plan.Form.Table, "dk_firmy", "dk_faktury_pr"]);
        // A source script can disable the whole form through this host value; both "false" and "0"
        // count as locked.
        if (lease.Context.HostValues.GetValueOrDefault("field:$form:Enabled") is "false" or "0")
            throw new ApiException(422, "form_locked", "Źródłowy skrypt zablokował wybór nabywcy w tym formularzu.");
        RequireSource(lease);
        // The id must be 1 to 10 ASCII digits that parse as a positive int. For example, "0042"
        // becomes 42, while "+5" fails the digit check and "9999999999" fails the int parse by
        // overflow.
        if (request.BuyerId is not { Length: > 0 and <= 10 } || !request.BuyerId.All(char.IsAsciiDigit)
            || !int.TryParse(request.BuyerId, NumberStyles.None, CultureInfo.InvariantCulture, out var buyerId)
            || buyerId <= 0)
            throw new ApiException(400, "invoice_buyer_id", "Wybierz poprawny identyfikator nabywcy.");
        ValidateInput(lease, request.Values);
        var scripts = lease.Plan.Scripts.Select(script =>
            new FormPreparedScript(script.Name, script.Script.ForHooks("fonautohintrun"))).ToArray();
        // Every narrowed script must pass analysis, and every hook signature it keeps must take
        // exactly three string parameters. At least one script must define fonautohintrun itself.
        if (scripts.Any(script => !script.Script.Analysis.IsSupported
            || script.Script.HookSignatures.Values.Any(signature =>
                signature.ArgumentCount != 3 || signature.Parameters
                    .Any(parameter => !parameter.Type.Equals("string", StringComparison.OrdinalIgnoreCase))))
            || !scripts.Any(script => script.Script.HookSignatures.ContainsKey("fonautohintrun")))
            throw new ApiException(422, "invoice_buyer_callback", "Źródłowy callback wyboru nabywcy wymaga nieobsługiwanej funkcji lub sygnatury.");
        // All work is done on a clone; the lease's context changes only at Commit, so any
        // exception leaves the session as it was.
        var context = FormSessions.Clone(lease.Context);
        foreach (var pair in request.Values) context.Values[pair.Key] = pair.Value ?? "";
        // Taken after the request values are applied, so the response reports only what the
        // callback and repricing changed afterwards.
        var previous = new Dictionary<string, string>(context.Values, StringComparer.OrdinalIgnoreCase);
        var snapshot = drafts.Snapshot(request.SessionId, scope);
        context.DraftRelationId = snapshot.RelationId;
        // Cleared so the check after the hook can tell that this run, and not an earlier one, set
        // the hint to hidden.
        context.HostValues.Remove("autohint:Visible");
        var runs = new List<HookRun>();
        var repriced = await database.RollbackInvoiceDraftAsync(configuration, async (c, tx, info, token) =>
        {
            await database.RequireFormScopeAsync(c, tx, info, module, key, id, scope, token);
            // Re-checks inside the transaction that the buyer still exists and is active, since
            // the list the user saw may be out of date.
            await using (var found = DatabaseSession.Command(c, tx,
                $"SELECT id FROM {DatabaseSession.Identifier(info.Database)}.`dk_firmy` WHERE id=@id AND IFNULL(nieaktywny,0)=0 AND IFNULL(row_status,0)=0"))
            {
                BusinessDb.AddWithValue(found.Parameters, "@id", buyerId);
                if (await found.ExecuteScalarAsync(token) == null)
                    throw new ApiException(404, "invoice_buyer_missing", "Nabywca nie jest już dostępny. Odśwież listę.");
            }
            var childForm = forms.Get(module, "dk_faktury_pr:sprzedaz");
            // Maps each snapshot row id to the database id it was written as; RepriceDraftAsync
            // reverses this map.
            IReadOnlyDictionary<long, long>? materialized =
                await InvoiceChildService.MaterializeSnapshotAsync(c, tx, info, childForm, snapshot, scope, token);
            InvoiceFormPascalHost.Attach(context, c, tx, info, lease.Plan.Form, lease.Plan.Source, true, token,
                license: license, configuration: configuration);
            // The hook receives the unit name, the field name and the buyer id as its three string
            // arguments.
            FormLifecyclePlan.Run(scripts, "fonautohintrun", context, runs, ["dk_faktury", "a_nazwa",
                buyerId.ToString(CultureInfo.InvariantCulture)]);
            // The callback must have put the chosen id into a_id and hidden the hint; otherwise
            // the selection counts as unfinished.
            if (context.Values.GetValueOrDefault("a_id") != buyerId.ToString(CultureInfo.InvariantCulture))
                throw new ApiException(422, "invoice_buyer_callback", "Źródłowy callback nie przypisał wybranego nabywcy.");
            if (context.HostValues.GetValueOrDefault("autohint:Visible") != "false")
                throw new ApiException(422, "invoice_buyer_callback", "Źródłowy callback nie zakończył wyboru nabywcy.");
            var repriced = await RepriceSelectionAsync(lease, context, "a_nazwa", runs,
                drafts, () => childForm, c, tx, info, token, snapshot, materialized);
            lease.Plan.ValidateFields(context);
            FormService.ValidateNativeInput(lease.Plan.Form, context.Values
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase));
            FormService.RequireCompletedNativeDatabase(context);
            FormSessions.ValidateState(context);
            return repriced;
        }, ct);
        // The host is bound to the transaction's connection, so it is dropped before the context
        // is stored in the session.
        context.Host = null;
        // Null when no repricing took place, so the draft rows stay as they were.
        repriced?.Publish(drafts, lease);
        lease.Commit(context);
        // Returns only the values that differ from the snapshot taken before the callback, plus
        // messages, hook runs, buttons and host effects.
        return new(lease.Id,
            context.Values.Where(pair => !previous.TryGetValue(pair.Key, out var old) || old != pair.Value)
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase),
            context.Messages.ToArray(), runs, lease.Plan.Buttons(context))
        { HostEffects = FormHostEffects.Project(context, true) };
    }

    internal static async Task<RepricedRows?> RepriceSelectionAsync(FormSessions.Lease lease,
        PascalExecutionContext context, string field, List<HookRun> runs, InvoiceDraftRows drafts,
        Func<XmlForm> childForm, DbConnection connection, DbTransaction transaction, ConnectionInfo info,
        CancellationToken ct, InvoiceDraftSnapshot? snapshot = null,
        IReadOnlyDictionary<long, long>? materialized = null)
    {
        var form = lease.Plan.Form;
        // Returns null, meaning no repricing, unless the form is a supported invoice form on table
        // dk_faktury.
        if (!InvoiceFormPascalHost.Supports(form) || form.Table != "dk_faktury") return null;
        // For fields without the "a_" prefix, rabat is copied back from the lease. Any discount
        // set by the script is dropped, and RepriceDraftAsync then finds equal values and returns
        // null.
        if (!field.StartsWith("a_", StringComparison.OrdinalIgnoreCase))
            context.Values["rabat"] = lease.Context.Values.GetValueOrDefault("rabat", "");
        InvoiceDocumentPolicy.RequireSalesWorkflow(context.Values, InvoiceChildService.SupportsSavedCorrection(context));
        // On a saved invoice (record id not "0"), a discount change coming from a selection is
        // rejected rather than repriced.
        if (lease.Scope.RecordId != "0" && DifferentDiscount(context.Values.GetValueOrDefault("rabat"),
            lease.Context.Values.GetValueOrDefault("rabat")))
            throw DiscountError("Na zapisanej fakturze zmień rabat bezpośrednio w polu Rabat (%).");
        return await RepriceDraftAsync(lease, context, runs,
            drafts, childForm, connection, transaction, info, ct, snapshot, materialized);
    }

    /// <summary>
    /// Values id_dt, id_dl and proforma must be exactly "0", so null or empty fails for them. The
    /// other keys also accept null or empty, and wystaw_dok_mag additionally accepts "1".
    /// </summary>
    internal static bool IsIndependentSavedInvoice(Func<string, string?> value) => value("id_dt") == "0"
        && value("id_dl") == "0" && value("proforma") == "0"
        && value("koncowa") is null or "" or "0" && value("id_korektyref") is null or "" or "0"
        && value("wystaw_dok_mag") is null or "" or "0" or "1" && value("id_paragon_fkt") is null or "" or "0"
        && value("id_faktury_zal") is null or "" or "0"
        && value("invoice_ksef_number") is null or "" or "0"
        && value("lock_row") is null or "" or "0"
        && value("row_status") is null or "" or "0" && value("ksieguj") is null or "" or "0";

    /// <summary>
    /// The header discount reprices the lines only on the sales invoice form, and only while the
    /// invoice stands alone: no linked documents, corrections, advances, receipt, KSeF number or
    /// lock (new invoices are judged by the same values).
    /// </summary>
    internal static bool CanEditDraftDiscount(XmlForm? form, PascalExecutionContext context) =>
        form is { Module: "04_faktury", Key: "dk_faktury:idsprzedazowa" }
        && IsIndependentSavedInvoice(key => context.Values.GetValueOrDefault(key));

    /// <summary>
    /// True only when the form allows discount editing and the incoming values hold a rabat key, in
    /// any case, whose parsed value differs from the context's.
    /// </summary>
    internal static bool ChangedDraftDiscount(XmlForm form, PascalExecutionContext context,
        IReadOnlyDictionary<string, string> values) => CanEditDraftDiscount(form, context)
        && values.Any(pair => pair.Key.Equals("rabat", StringComparison.OrdinalIgnoreCase)
            && DifferentDiscount(pair.Value, context.Values.GetValueOrDefault("rabat")));

    /// <summary>
    /// Compares parsed values, so "" and "0" are equal. An out-of-range value on either side throws
    /// instead of returning.
    /// </summary>
    internal static bool DifferentDiscount(string? first, string? second) => Discount(first) != Discount(second);

    internal static async Task<RepricedRows?> RepriceDraftAsync(FormSessions.Lease lease,
        PascalExecutionContext context, List<HookRun> runs, InvoiceDraftRows drafts,
        Func<XmlForm> childForm, DbConnection connection, DbTransaction transaction, ConnectionInfo info,
        CancellationToken ct, InvoiceDraftSnapshot? snapshot = null,
        IReadOnlyDictionary<long, long>? materialized = null)
    {
        // Here "current" is the context's rabat after the scripts, and "requested" is the lease's
        // stored value.
        var current = Discount(context.Values.GetValueOrDefault("rabat"));
        var requested = Discount(lease.Context.Values.GetValueOrDefault("rabat"));
        if (requested == current) return null;
        if (!CanEditDraftDiscount(lease.Plan.Form, context)) throw DiscountError(
            "Rabat można zmienić na samodzielnej fakturze sprzedaży bez powiązanego rozliczenia.");
        // A value of -1 disables the discount and is treated as 0 here. For current -1 and
        // requested 0, effective is 0, both sides match and nothing is repriced.
        var effective = Math.Max(current, 0m);
        if (Math.Max(requested, 0m) == effective) return null;
        snapshot ??= drafts.Snapshot(lease.Id, lease.Scope);
        if (snapshot.Rows.Count == 0) return null;
        // Only a new draft takes the snapshot's relation id; a saved document keeps its own.
        if (!snapshot.ExistingDocument) context.DraftRelationId = snapshot.RelationId;
        materialized ??= await InvoiceChildService.MaterializeSnapshotAsync(connection, transaction, info,
            childForm(), snapshot, lease.Scope, ct);
        // Reversed to map database row id to snapshot row id for the checks below.
        var originalIds = materialized.ToDictionary(pair => pair.Value, pair => pair.Key);
        // Puts discounted lines back to their base prices with rabat 0, so the script recalculates
        // from undiscounted prices. Rows whose base prices are missing or both zero are skipped.
        await using (var reset = DatabaseSession.Command(connection, transaction,
            $"UPDATE {DatabaseSession.Identifier(info.Database)}.`dk_faktury_pr` SET s_cena_netto=s_cena_netto_pr,s_cena_brutto=s_cena_brutto_pr,rabat=0 WHERE id_dokumentu=@draft AND rabat>0 AND s_cena_netto_pr IS NOT NULL AND s_cena_brutto_pr IS NOT NULL AND (s_cena_netto_pr<>0 OR s_cena_brutto_pr<>0)"))
        {
            BusinessDb.AddWithValue(reset.Parameters, "@draft", snapshot.RelationId);
            await reset.ExecuteNonQueryAsync(ct);
        }
        var scripts = lease.Plan.Scripts.Select(script =>
            new FormPreparedScript(script.Name, script.Script.ForHooks("fonKeyUpAfter_dorabat")))
            .ToArray();
        // At least one script must define fonKeyUpAfter_dorabat in unit dk_faktury with exactly
        // one argument.
        if (!scripts.Any(script => script.Script.HookSignatures.TryGetValue("fonKeyUpAfter_dorabat", out var signature)
            && signature.UnitName == "dk_faktury" && signature.ArgumentCount == 1))
            throw DiscountError("Brakuje źródłowej procedury przeliczania rabatu faktury.");
        // Assumes the caller has attached an InvoiceFormPascalHost; another host type throws on
        // the cast.
        var host = (InvoiceFormPascalHost)context.Host!;
        var original = context.Values["rabat"];
        // Mode is "1" only when typ_obliczen_sprzedaz is exactly "1"; every other value, including
        // missing, gives "0".
        host.InvoiceDiscountCalculationMode = context.Values.GetValueOrDefault("typ_obliczen_sprzedaz") == "1" ? "1" : "0";
        // The script sees -1 as "0"; the finally block restores the original text.
        if (current == -1m) context.Values["rabat"] = "0";
        // The finally block clears the mode and restores rabat even when the script throws.
        try { FormLifecyclePlan.Run(scripts, "fonKeyUpAfter_dorabat", context, runs, [""]); }
        finally
        {
            host.InvoiceDiscountCalculationMode = null;
            context.Values["rabat"] = original;
        }
        // A saved document is read back by record id; a new draft is read back by relation id.
        var rows = await (snapshot.ExistingDocument
            ? InvoiceChildService.ReadSavedRowsAsync(connection, transaction, info, lease.Scope.RecordId, false,
                ct)
            : InvoiceChildService.ReadDraftRowsAsync(connection, transaction, info, snapshot.RelationId, ct));
        // After the script, the same set of lines must exist and every line must carry the
        // effective discount; a lost, extra or differently discounted line aborts.
        if (rows.Count != originalIds.Count || rows.Any(row =>
            !long.TryParse(row.GetValueOrDefault("id"), out var native) || !originalIds.ContainsKey(native)
            || Discount(row.GetValueOrDefault("rabat")) != effective))
            throw DiscountError("Przeliczenie rabatu nie zachowało wszystkich pozycji szkicu faktury.");
        // With the discount removed, the script's prices may still hold discounted amounts. Lines
        // that had a discount before get their stored base prices written back.
        if (effective == 0m)
        {
            var previousRows = snapshot.Rows.ToDictionary(row => row.Id);
            var restored = new Dictionary<string, (decimal Net, decimal Gross)>(StringComparer.Ordinal);
            await using var reset = DatabaseSession.Command(connection, transaction,
                $"UPDATE {DatabaseSession.Identifier(info.Database)}.`dk_faktury_pr` SET s_cena_netto=@net,s_cena_brutto=@gross WHERE id=@id AND id_dokumentu=@draft");
            // One command is reused for every line; only the parameter values change per row.
            var net = BusinessDb.AddWithValue(reset.Parameters, "@net", 0m);
            var gross = BusinessDb.AddWithValue(reset.Parameters, "@gross", 0m);
            var native = BusinessDb.AddWithValue(reset.Parameters, "@id", 0L);
            BusinessDb.AddWithValue(reset.Parameters, "@draft", snapshot.RelationId);
            foreach (var row in rows)
            {
                var line = long.Parse(row["id"]!, CultureInfo.InvariantCulture);
                var before = previousRows[originalIds[line]].Values;
                // Skips lines that had no positive discount, lack parseable base prices, or have
                // both base prices at zero, matching the bulk reset's filter.
                if (Discount(before.GetValueOrDefault("rabat")) <= 0m
                    || !InvoiceDocumentPolicy.TryRate(before.GetValueOrDefault("s_cena_netto_pr"), out var baseNet)
                    || !InvoiceDocumentPolicy.TryRate(before.GetValueOrDefault("s_cena_brutto_pr"), out var baseGross)
                    || baseNet == 0m && baseGross == 0m) continue;
                net.Value = baseNet;
                gross.Value = baseGross;
                native.Value = line;
                // Exactly one row must match the id and draft; any other count aborts.
                if (await reset.ExecuteNonQueryAsync(ct) != 1)
                    throw DiscountError("Nie udało się przywrócić ceny sprzed rabatu.");
                restored.Add(row["id"]!, (baseNet, baseGross));
            }
            // When any price was restored, rows are read again and each restored line must hold
            // exactly the written net and gross, with rabat 0 on all lines.
            if (restored.Count != 0)
            {
                rows = await (snapshot.ExistingDocument
                    ? InvoiceChildService.ReadSavedRowsAsync(connection, transaction, info,
                        lease.Scope.RecordId, false, ct)
                    : InvoiceChildService.ReadDraftRowsAsync(connection, transaction, info, snapshot.RelationId, ct));
                if (rows.Count != originalIds.Count || rows.Any(row =>
                    !long.TryParse(row.GetValueOrDefault("id"), out var native)
                    || !originalIds.ContainsKey(native)
                    || Discount(row.GetValueOrDefault("rabat")) != 0m
                    || restored.TryGetValue(row["id"]!, out var restoredRow)
                    && (!InvoiceDocumentPolicy.TryRate(row.GetValueOrDefault("s_cena_netto"), out var decimalNet)
                        || decimalNet != restoredRow.Net
                        || !InvoiceDocumentPolicy.TryRate(row.GetValueOrDefault("s_cena_brutto"),
                            out var decimalGross)
                        || decimalGross != restoredRow.Gross)))
                    throw DiscountError("Zapis nie zachował dokładnej ceny sprzed rabatu.");
            }
        }
        return new(snapshot.RelationId, rows, originalIds);
    }

    internal sealed record RepricedRows(long RelationId, IReadOnlyList<Dictionary<string, string?>> Rows,
        IReadOnlyDictionary<long, long> NativeIds)
    {
        internal void Publish(InvoiceDraftRows drafts, FormSessions.Lease lease)
        {
            // A positive relation id goes to the saved-discount replacement; zero or negative goes
            // to the source-rows replacement.
            if (RelationId > 0)
                drafts.ReplaceSavedDiscountRows(lease.Id, lease.Scope, Rows, NativeIds);
            else drafts.ReplaceSourceRows(lease.Id, lease.Scope, RelationId, Rows, NativeIds);
        }
    }

    /// <summary>
    /// Empty or null means 0. Accepted values are 0 to 99.999999 or exactly -1; for example "100"
    /// or "-2" throw a validation error.
    /// </summary>
    private static decimal Discount(string? value)
    {
        if (string.IsNullOrEmpty(value)) return 0;
        if (InvoiceDocumentPolicy.TryRate(value, out var rate) && (rate is >= 0 and <= 99.999999m or -1m))
            return rate;
        throw DiscountError("Rabat musi wynosić od 0% do 99,999999%. Wartość −1 wyłącza rabat.");
    }

    /// <summary>
    /// Status 422, marked as a validation error.
    /// </summary>
    private static ApiException DiscountError(string message) => new(422, "invoice_buyer_discount", message)
    { IsValidation = true };

    internal static void RequireSelectionBuyer(XmlForm form, PascalExecutionContext before,
        PascalExecutionContext context, PascalDatabaseHost database)
    {
        // Runs only for supported dk_faktury forms, and only when the script changed a_id compared
        // with the earlier context.
        if (!InvoiceFormPascalHost.Supports(form) || form.Table != "dk_faktury"
            || context.Values.GetValueOrDefault("a_id", "") == before.Values.GetValueOrDefault("a_id", "")) return;
        // The id is parsed with NumberStyles.None as a positive long before being formatted into
        // the SQL. The lookup must return the same id for an active, non-deleted company.
        if (!long.TryParse(context.Values.GetValueOrDefault("a_id"), NumberStyles.None,
            CultureInfo.InvariantCulture, out var id) || id <= 0 || database.Scalar(
                $"SELECT CAST(id AS CHAR) FROM dk_firmy WHERE id={id.ToString(CultureInfo.InvariantCulture)} AND IFNULL(nieaktywny,0)=0 AND IFNULL(row_status,0)=0",
                "", 0) != id.ToString(CultureInfo.InvariantCulture))
            throw new ApiException(404, "invoice_buyer_missing", "Nabywca nie jest już dostępny. Odśwież podpowiedzi.");
    }

    private static DbCommand BuyerCommand(DbConnection c, DbTransaction? tx, ConnectionInfo info,
        string query, int limit, int offset)
    {
            // An empty query matches all active companies. Otherwise it looks for a substring in
            // name, NIP or town, and ordering by name then id keeps pages stable.
            var command = DatabaseSession.Command(c, tx,
                $"SELECT CAST(id AS CHAR),COALESCE(nazwa,''),COALESCE(nip,''),COALESCE(miejscowosc,'') FROM {DatabaseSession.Identifier(info.Database)}.`dk_firmy` WHERE IFNULL(nieaktywny,0)=0 AND IFNULL(row_status,0)=0 AND (@q='' OR LOCATE(@q,COALESCE(nazwa,''))>0 OR LOCATE(@q,COALESCE(nip,''))>0 OR LOCATE(@q,COALESCE(miejscowosc,''))>0) ORDER BY nazwa,id LIMIT @limit OFFSET @offset");
            BusinessDb.AddWithValue(command.Parameters, "@q", query); BusinessDb.AddWithValue(command.Parameters, "@limit", limit); BusinessDb.AddWithValue(command.Parameters, "@offset", offset); return command;
    }

    private async Task<FormSessionScope> Scope(string module, string key, string id, CancellationToken ct)
    {
        // Only a new invoice (id "0") of this one module and form key is accepted.
        if (module != "04_faktury" || key != "dk_faktury:idsprzedazowa" || id != "0")
            throw new ApiException(422, "invoice_buyer_scope",
                "Wybór nabywcy dotyczy otwartej nowej krajowej faktury sprzedaży.");
        var status = await database.GetStatusAsync(ct);
        return FormSessionScope.From(status, module, key, id);
    }

    private void RequireProgramAccess(string module, LicenseStatus? license, bool materializesPositions) =>
        SourceFormProgramAccess.Require(configuration, programs, license, module,
        materializesPositions ? ["dk_faktury", "dk_firmy", "dk_faktury_pr"] : ["dk_faktury", "dk_firmy"]);

    private static void RequireSource(FormSessions.Lease lease)
    {
        SourceControlEnabled.RequireField(lease.Context, "a_nazwa");
        var field = FormCatalog.PhysicalFields(lease.Plan.SourceTable)
            .SingleOrDefault(field => (string?)field.Attribute("name") == "a_nazwa");
        // The field must belong to a native invoice and be a physical a_nazwa field with the
        // expected search button and relation fields. It must also not be blocked by policy.
        if (!lease.Plan.NativeInvoice || field is null || (string?)field.Attribute("btncode") != "*a_szukajbtn"
            || (string?)field.Attribute("field_relation") != "a_id,a_pr"
            || lease.Context.HostValues.ContainsKey("policy:blocked:a_nazwa"))
            throw new ApiException(422, "invoice_buyer_source", "Pole nie zawiera dostępnego źródłowego wyboru nabywcy.");
        ValidateSourceSelector(lease.Plan.SourceTable);
    }

    public static void ValidateSourceSelector(System.Xml.Linq.XElement table)
    {
        // Take(2) is enough to tell one matching query from several.
        var query = table.Elements("form").Descendants("object")
            .Where(node => (string?)node.Attribute("id") == "a_szukajbtn")
            .SelectMany(node => node.Descendants("query"))
            .Where(node => (string?)node.Attribute("table") == "dk_firmy").Take(2).ToArray();
        // Exactly one query is allowed, keyed by idfirma, with a where clause that, ignoring
        // whitespace and case, is the active-company filter that BuyerCommand also applies.
        if (query.Length != 1 || (string?)query[0].Attribute("idname") != "idfirma" || string.Concat(((string?)query[0]
            .Attribute("where") ?? "").Where(character => !char.IsWhiteSpace(character)))
            .ToLowerInvariant() != "ifnull(dk_firmy.nieaktywny,0)=0andifnull(dk_firmy.row_status,0)=0")
            throw new ApiException(422, "invoice_buyer_source", "Źródłowy wybór nabywcy wymaga innego zakresu danych niż obsługiwany aktywny klient.");
    }

    private static void ValidateInput(FormSessions.Lease lease, Dictionary<string, string?> values)
    {
        // At most 1000 keys and 2,000,000 characters of values in total. Every key must name a
        // non-read-only form field, compared case-insensitively.
        if (values is null || values.Count > 1000 || values.Sum(pair => pair.Value?.Length ?? 0L) > 2_000_000
            || values.Keys.Any(key => !lease.Plan.Form.Fields.Any(field =>
                field.Name.Equals(key, StringComparison.OrdinalIgnoreCase) && !field.ReadOnly)))
            throw new ApiException(400, "unknown_field", "Żądanie zawiera pole spoza edytowalnego formularza.");
        FormService.ValidateNativePolicy(lease.Plan.Form, lease.Context, values);
        FormService.ValidateNativeInput(lease.Plan.Form, values);
    }

    private async Task<LicenseStatus?> RequireLicense(CancellationToken ct)
    {
        if (licenses is null) return null;
        var license = await licenses.StatusAsync(ct);
        // A present license that cannot be used gives 403; otherwise the status is passed on to
        // the access checks.
        if (!license.CanUse) throw new ApiException(403, "license_required", "Licencja nie zezwala na pracę.");
        return license;
    }
}
