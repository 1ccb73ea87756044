/*
 * Implements the call-center campaign workflow for FormService: paging a campaign's client queue,
 * reading and locking a client's contact, saving a finished call and showing a customer card with
 * sales totals and recent purchases. Sales figures are computed only when AvailableCampaignSales
 * finds both invoice tables permitted and present, and ReadCampaignAmounts and
 * ReadCampaignPurchases depend on that set. SaveCampaignConversation captures an audit snapshot
 * first, then writes the history entry, fills its sales value, updates the campaign client and
 * contact, and records the audit last. The scenario editor entry points check the program, form
 * scope, session lease and ticket before opening or changing steps.
 */
using System.Data;
using System.Data.Common;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Printing;
using System.Security.Cryptography;
using System.Text;
using RalroRen.Web.Programs;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Returns one page of the queue for the given campaign, read from the given table in id order
    /// after the cursor.
    /// </summary>
    private static async Task<CallCenterCampaignResult> ReadCampaignQueue(DbConnection c, DbTransaction? tx, string table, string campaign, string title, string? after, CancellationToken ct)
    {
        // One row beyond the page size of 50 is fetched, so the code can tell whether another page
        // exists without running a count query.
        DbCommand command = DatabaseSession.Command(c, tx, $"SELECT id,a_nazwa,a_imie,a_nazwisko,a_komorka,a_telefon,status FROM {table} WHERE id_kampanii=@campaign AND id>@after ORDER BY id LIMIT 51");
        // A null cursor becomes "0", so the first page starts at the lowest id.
        try { BusinessDb.AddWithValue(command.Parameters, "@campaign", campaign); BusinessDb.AddWithValue(command.Parameters, "@after", after ?? "0"); List<CallCenterCampaignClient> queue = []; await using var reader = await command.ExecuteReaderAsync(ct);
            // The name falls back to first and last name joined and trimmed when the company is
            // blank, and the mobile column takes precedence over the phone column. A NULL status
            // becomes 0.
            while (await reader.ReadAsync(ct)) { string company = reader.IsDBNull(1) ? "" : reader.GetString(1), phone = reader.IsDBNull(4) ? "" : reader.GetString(4); queue.Add(new(reader.GetString(0), string.IsNullOrWhiteSpace(company) ? $"{(reader.IsDBNull(2) ? "" : reader.GetString(2))} {(reader.IsDBNull(3) ? "" : reader.GetString(3))}".Trim() : company, string.IsNullOrWhiteSpace(phone) ? (reader.IsDBNull(5) ? "" : reader.GetString(5)) : phone, reader.IsDBNull(6) ? 0 : reader.GetInt32(6))); }
            // With 51 rows back, the 51st is dropped and the cursor is the id of row 50, the last
            // one kept. With 50 rows or fewer, the cursor is null and the list is returned whole.
            string? next = queue.Count > 50 ? queue[49].Id : null; if (next is not null) queue.RemoveAt(50);
            return new(title, queue, next); } finally { if (command is not null) await command.DisposeAsync(); }
    }

    /// <summary>
    /// Reads one contact row as a map keyed by column name. WriteCampaignHistory indexes every one
    /// of these keys directly, so each name must stay in the fields array.
    /// </summary>
    private static async Task<IReadOnlyDictionary<string, string?>> ReadCampaignContact(DbConnection c, DbTransaction? tx, string table, string id, bool write, CancellationToken ct)
    {
        string[] fields = ["nazwa", "imie", "nazwisko", "telefon", "komorka", "email", "ulica", "numer_budynku", "kod_pocztowy", "miejscowosc", "kraj", "nip", "add_time"];
        // With write set, FOR UPDATE locks the row for the rest of the surrounding transaction, so
        // a concurrent save cannot change the contact while the call is recorded.
        DbCommand command = DatabaseSession.Command(c, tx, $"SELECT {string.Join(',', fields)} FROM {table} WHERE id=@id" + (write ? " FOR UPDATE" : ""));
        try { BusinessDb.AddWithValue(command.Parameters, "@id", id); await using var reader = await command.ExecuteReaderAsync(ct);
            // A missing row becomes a 404 rather than an empty map.
            if (!await reader.ReadAsync(ct)) throw new ApiException(404, "campaign_contact_missing", "Kontakt przypisany do klienta kampanii został usunięty.");
            Dictionary<string, string?> values = new(StringComparer.Ordinal);
            // add_time goes through StoredValue so CampaignDate can cut it later. The other
            // columns keep NULL as null, and SqlTextValue.Read decodes the rest.
            for (int i = 0; i < fields.Length; i++) values[fields[i]] = fields[i] == "add_time" ? StoredValue(reader, i) : (reader.IsDBNull(i) ? null : SqlTextValue.Read(reader, i));
            return values; } finally { if (command is not null) await command.DisposeAsync(); }
    }

    /// <summary>
    /// Inserts one history entry for a call, copying the contact's current fields into it, and
    /// returns the new entry's id as a string.
    /// </summary>
    private async Task<string> WriteCampaignHistory(DbConnection c, DbTransaction? tx, ConnectionInfo info, FormSessionScope scope, string title, CampaignConversation state, IReadOnlyDictionary<string, string?> contact, bool complete, CancellationToken ct)
    {
        // The id is passed as NULL so the table assigns it, and the operation date is the server's
        // current date.
        DbCommand insert = DatabaseSession.Command(c, tx, $"INSERT INTO {CampaignHistory}(id,typ,data_oper,firma,imie,nazwisko,telefon,komorka,email,ulica,numer_budynku,kod_pocztowy,miejscowosc,kraj,nip,opis,id_klienta,id_kampanii,zaplanowano_dzien,zaplanowano_godz,user_add,id_branch) VALUES(NULL,2,CURDATE(),@name,@first,@last,@phone,@mobile,@email,@street,@building,@postal,@city,@country,@nip,@notes,@client,@campaign,@follow,@time,@user,@branch)");
        try { BusinessDb.AddWithValue(insert.Parameters, "@name", contact["nazwa"] ?? ""); BusinessDb.AddWithValue(insert.Parameters, "@first", contact["imie"] ?? "");
            BusinessDb.AddWithValue(insert.Parameters, "@last", contact["nazwisko"] ?? ""); BusinessDb.AddWithValue(insert.Parameters, "@phone", contact["telefon"] ?? ""); BusinessDb.AddWithValue(insert.Parameters, "@mobile", contact["komorka"] ?? "");
            BusinessDb.AddWithValue(insert.Parameters, "@email", contact["email"] ?? ""); BusinessDb.AddWithValue(insert.Parameters, "@street", contact["ulica"] ?? ""); BusinessDb.AddWithValue(insert.Parameters, "@building", contact["numer_budynku"] ?? "");
            BusinessDb.AddWithValue(insert.Parameters, "@postal", contact["kod_pocztowy"] ?? ""); BusinessDb.AddWithValue(insert.Parameters, "@city", contact["miejscowosc"] ?? ""); BusinessDb.AddWithValue(insert.Parameters, "@country", contact["kraj"] ?? "");
            // Null contact fields are stored as empty strings. The notes carry the open-call
            // marker whenever complete is false.
            BusinessDb.AddWithValue(insert.Parameters, "@nip", contact["nip"] ?? ""); BusinessDb.AddWithValue(insert.Parameters, "@notes", ScenarioNotes(state.Notes, complete)); BusinessDb.AddWithValue(insert.Parameters, "@client", state.Client);
            BusinessDb.AddWithValue(insert.Parameters, "@campaign", state.Campaign); BusinessDb.AddWithValue(insert.Parameters, "@follow", state.FollowDate); BusinessDb.AddWithValue(insert.Parameters, "@time", state.FollowTime);
            BusinessDb.AddWithValue(insert.Parameters, "@user", scope.UserId); BusinessDb.AddWithValue(insert.Parameters, "@branch", scope.BranchId); await insert.ExecuteNonQueryAsync(ct);
            // The history id is the auto-increment value the insert just took.
            await using var last = DatabaseSession.Command(c, tx, "SELECT LAST_INSERT_ID()"); return Convert.ToString(await last.ExecuteScalarAsync(ct), System.Globalization.CultureInfo.InvariantCulture)!; } finally { if (insert is not null) await insert.DisposeAsync(); }
    }

    /// <summary>
    /// The history notes of a call: the steps walked, marked as still open when the entry is
    /// written before the call is finished (an invoice issued during the call).
    /// </summary>
    private static string ScenarioNotes(string notes, bool complete) => complete ? notes : notes + "\n(rozmowa w toku)";

    /// <summary>
    /// Records a finished call and returns the new history id. All statements share one connection
    /// and transaction, so a failure part-way leaves nothing half-written once the caller rolls
    /// back.
    /// </summary>
    private async Task<string> SaveCampaignConversation(DbConnection c, DbTransaction? tx, ConnectionInfo info, LicenseStatus license, FormSessionScope scope, string campaign, string title, CampaignConversation state, IReadOnlyDictionary<string, string?> contact, int status, CancellationToken ct)
    {
        // The audit snapshot is taken before any change so RecordAsync can compare against it at
        // the end. A missing administration user aborts with the 409 before anything is written.
        string db = info.Database; long? audit = await LegacyRecordAudit.CaptureAsync(c, tx, db, token: ct); ApplicationIdentity user = database.AdministrationUser ?? throw CampaignCallChanged();
        // The entry is written as complete, so its notes carry no open-call marker.
        string history = await WriteCampaignHistory(c, tx, info, scope, title, state, contact, true, ct);
        // Only calls with a history anchor get a sales value; for the rest, the column is left as
        // the insert set it.
        if (state.HistoryAnchor is not null)
        {
            HashSet<string> sources = await AvailableCampaignSales(c, tx, info, license, ct);
            // Passing the new history id limits the totals to invoices whose document link points
            // at this history entry.
            IReadOnlyList<CallCenterTurnover>? amounts = await ReadCampaignAmounts(c, tx, info, sources, state.Contact, history, ct);
            // A null result means the invoice tables are unavailable or a total could not be
            // computed, so the value is left unset rather than written as a partial sum.
            if (amounts is not null)
            {
                DbCommand total = DatabaseSession.Command(c, tx, $"UPDATE {DatabaseSession.Identifier(CampaignHistory)} SET wartosc_sprzedazy=@gross WHERE id=@id");
                // The stored value is the sum of Gross over all rows returned, one row per
                // currency.
                try { BusinessDb.AddWithValue(total.Parameters, "@id", history); BusinessDb.AddWithValue(total.Parameters, "@gross", amounts.Sum(amount => amount.Gross)); await total.ExecuteNonQueryAsync(ct); } finally { if (total is not null) await total.DisposeAsync(); }
            }
        }
        // The filter on campaign and contact, not just the client id, stops the status from being
        // written to a client row that now belongs elsewhere.
        DbCommand update = DatabaseSession.Command(c, tx, $"UPDATE {DatabaseSession.Identifier(CampaignClients)} SET status=@status,data_ost_kon=NOW(),modyf_time=NOW(),modyf_id_users=@user WHERE id=@client AND id_kampanii=@campaign AND a_id=@contact");
        try { BusinessDb.AddWithValue(update.Parameters, "@status", status); BusinessDb.AddWithValue(update.Parameters, "@user", scope.UserId); BusinessDb.AddWithValue(update.Parameters, "@client", state.Client);
            BusinessDb.AddWithValue(update.Parameters, "@campaign", campaign); BusinessDb.AddWithValue(update.Parameters, "@contact", state.Contact); await update.ExecuteNonQueryAsync(ct);
            // The contact's last-contact time is refreshed as well, so both tables show the same
            // call.
            DbCommand touch = DatabaseSession.Command(c, tx, $"UPDATE {DatabaseSession.Identifier(CampaignContact)} SET data_ost_kon=NOW() WHERE id=@contact"); try { BusinessDb.AddWithValue(touch.Parameters, "@contact", state.Contact); await touch.ExecuteNonQueryAsync(ct); } finally { if (touch is not null) await touch.DisposeAsync(); }
            // The audit is recorded against the campaign client row after all updates, using the
            // snapshot captured at the start.
            await LegacyRecordAudit.RecordAsync(c, tx, db, audit, user, scope.BranchId, CampaignClients, state.Client, token: ct); return history; } finally { if (update is not null) await update.DisposeAsync(); }
    }

    /// <summary>
    /// Builds the 409 error used when the call's state no longer matches what is stored.
    /// </summary>
    private static ApiException CampaignCallChanged() => new(409, "campaign_call_changed", "Rozmowa, jej klient lub scenariusz zmienił się. Otwórz bieżącą rozmowę ponownie.");

    /// <summary>
    /// Returns, case-insensitively, which invoice tables and views exist in the current schema. An
    /// empty set means sales data must not be shown.
    /// </summary>
    private async Task<HashSet<string>> AvailableCampaignSales(DbConnection c, DbTransaction? tx, ConnectionInfo info, LicenseStatus license, CancellationToken ct)
    {
        HashSet<string> sources = new(StringComparer.OrdinalIgnoreCase);
        // Any of these checks failing returns the empty set quietly instead of throwing, so the
        // customer card still opens without sales figures.
        if (database.IsBranchLimitedRead(tx) || !ProgramAllows("04_faktury", "dk_faktury", license) || !ProgramAllows("04_faktury", "dk_faktury_pr", license) || !PascalPermissionScope.Check(6, "dk_faktury", "0") || !PascalPermissionScope.Check(6, "dk_faktury_pr", "0")) return sources;
        // These requirement calls run only after the quiet checks pass, so they apply to accounts
        // that could otherwise read invoices.
        await database.RequireTableAllowedAsync("dk_faktury", ct, true); await database.RequireTableAllowedAsync("dk_faktury_pr", ct, true);
        database.RequireTableReadAccess("dk_faktury"); database.RequireTableReadAccess("dk_faktury_pr");
        // Only the two base tables and the two settlement views are looked up, in the schema of
        // the current connection.
        DbCommand lookup = DatabaseSession.Command(c, tx, "SELECT TABLE_NAME FROM information_schema.TABLES WHERE TABLE_SCHEMA=@db AND TABLE_NAME IN ('dk_faktury','dk_faktury_pr','view_dk_faktury_pr_korekty','view_dk_faktury_pr_koncowe')");
        try { BusinessDb.AddWithValue(lookup.Parameters, "@db", info.Database); await using var reader = await lookup.ExecuteReaderAsync(ct); while (await reader.ReadAsync(ct)) sources.Add(reader.GetString(0)); return sources; }
        finally { if (lookup is not null) await lookup.DisposeAsync(); }
    }

    /// <summary>
    /// Totals the gross invoice value per currency for a contact, optionally only for invoices
    /// linked to one history entry. Returns null instead of an incomplete list.
    /// </summary>
    private static async Task<IReadOnlyList<CallCenterTurnover>?> ReadCampaignAmounts(DbConnection c, DbTransaction? tx, ConnectionInfo info, IReadOnlySet<string> sources, string contact, string? history, CancellationToken ct)
    {
        // Korekty i faktury końcowe są wyłącznymi wariantami. Bez bezpośredniego dostępu do
        // tych widoków użycie identyfikatora bazowego wprowadziłoby w błąd, a identyfikatory
        // surowych pozycji korygowanych dokumentów pozwoliłoby odczytać ukryte wartości.
        if (!sources.Contains("dk_faktury") || !sources.Contains("dk_faktury_pr")) return null;
        // The history filter is appended only when an id is given, so the same query serves the
        // customer card and the saved call.
        var schema = DatabaseSession.Identifier(info.Database); var filter = history is null ? "" : " AND f.tabela='dk_historia' AND f.id_dokumentu=@history";
        // The gross of one invoice as its own settlement view reports it.
        string Grand(string view) => $"(SELECT COALESCE(SUM(v.s_wartosc_brutto),0) FROM {schema}.{DatabaseSession.Identifier(view)} v WHERE v.id_dokumentu=f.id)";
        // Each live invoice gets one gross figure. Corrections take the corrections view, final
        // invoices take the final view, and others sum their live lines. In net mode, a line of
        // net 10.005 × 3 is 30.015, rounded to 30.02, then times 1.23 VAT gives 36.9246, cast to
        // 36.92. An empty currency code counts as PLN. The third column counts invoices whose
        // gross came out NULL.
        DbCommand command = DatabaseSession.Command(c, tx, $"""
            SELECT currency, SUM(gross), COUNT(*)-COUNT(gross)
            FROM (
                SELECT COALESCE(NULLIF(f.waluta_kod,''),'PLN') AS currency, CAST(CASE
                    WHEN f.id_korektyref>0 THEN {Grand(CampaignCorrections)}
                    WHEN f.koncowa=1 THEN {Grand(CampaignFinal)}
                    ELSE (SELECT COALESCE(SUM(CASE WHEN COALESCE(f.typ_obliczen_sprzedaz,0)=0
                        THEN ROUND(CAST(p.s_cena_netto*p.sztuk AS DECIMAL(17,4)),2)*(1+COALESCE(p.s_stawka_vat_dec,0))
                        ELSE p.s_cena_brutto*p.sztuk END),0)
                        FROM {schema}.dk_faktury_pr p WHERE p.id_dokumentu=f.id AND COALESCE(p.row_status,0)=0)
                    END AS DECIMAL(17,2)) AS gross
                FROM {schema}.dk_faktury f WHERE f.a_id=@contact AND COALESCE(f.row_status,0)=0{filter}
            ) amounts GROUP BY currency ORDER BY currency LIMIT 201
            """);
        try
        {
            BusinessDb.AddWithValue(command.Parameters, "@contact", contact); if (history is not null) BusinessDb.AddWithValue(command.Parameters, "@history", history);
            List<CallCenterTurnover> totals = [];
            await using var reader = await command.ExecuteReaderAsync(ct);
            // Any currency with an uncomputed invoice, or a 201st currency row beyond the 200
            // kept, discards the whole result, so the caller never shows partial totals.
            while (await reader.ReadAsync(ct)) { if (reader.GetInt64(2) != 0 || totals.Count == 200) return null; totals.Add(new(SqlTextValue.Read(reader, 0), reader.GetDecimal(1))); }
            return totals;
        }
        finally { if (command is not null) await command.DisposeAsync(); }
    }

    /// <summary>
    /// Builds the customer card for one campaign contact, or, for the open-contact operation, a
    /// command that opens the full contact form instead.
    /// </summary>
    private async Task<CallCenterCampaignResult> ReadCampaignCustomer(DbConnection c, DbTransaction? tx, ConnectionInfo info, LicenseStatus license, string title, string id, IReadOnlyDictionary<string, string?> contact, string? status, CallCenterCampaignRequest request, CancellationToken ct)
    {
        // Missing keys and NULL values both read as empty strings.
        string Field(string name) => contact.GetValueOrDefault(name) ?? "";
        // The permission check and the branch-limited read check both apply before any branch, so
        // neither operation is available to an account that fails them.
        if (!PascalPermissionScope.Check(6, CampaignContact, id) || database.IsBranchLimitedRead(tx)) throw new ApiException(403, "campaign_customer_scope", "Bieżące konto nie ma dostępu do karty tego klienta.");
        // This path returns before any sales query runs, after checking program access and form
        // scope for the target record.
        if (request.Operation == "open-contact")
        {
            XmlForm target = catalog.Get("02_dane_kontaktowe", "dk_firmy:idfirma");
            RequireProgramAccess(target, license);
            await database.RequireFormScopeAsync(c, tx, info, target.Module, target.Key, id, null, ct);
            return new(title, null, null, null, null, null, null, null, null, null, null, new FormOpenCommand(target.Module, target.Key, id, target.Caption));
        }
        HashSet<string> sources = await AvailableCampaignSales(c, tx, info, license, ct);
        // Turnover is computed only for the first page. Requests with a cursor page through
        // purchases only, so turnover comes back null.
        IReadOnlyList<CallCenterTurnover>? turnover = request.After is null ? await ReadCampaignAmounts(c, tx, info, sources, id, null, ct) : null;
        (IReadOnlyList<CallCenterPurchase>? purchases, string? next) = sources.Contains("dk_faktury") && sources.Contains("dk_faktury_pr") ? await ReadCampaignPurchases(c, tx, info, id, request.After, ct) : (null, null);
        // Street with building number and postal code with city are each joined and trimmed, so
        // blank parts leave no stray spaces. A missing status becomes "0".
        CallCenterCustomer customer = new(Field("telefon"), Field("komorka"), $"{Field("ulica")} {Field("numer_budynku")}".Trim(), $"{Field("kod_pocztowy")} {Field("miejscowosc")}".Trim(), CampaignDate(Field("add_time")), status ?? "0", turnover, purchases);
        return new(title, null, next, null, null, null, null, null, null, null, null, null, customer);
    }

    /// <summary>
    /// Returns, for each product this contact bought on a live invoice, its most recent invoice
    /// line, paged by product id after the cursor.
    /// </summary>
    private static async Task<(IReadOnlyList<CallCenterPurchase>, string?)> ReadCampaignPurchases(DbConnection c, DbTransaction? tx, ConnectionInfo info, string contact, string? after, CancellationToken ct)
    {
        var schema = DatabaseSession.Identifier(info.Database);
        // The inner query takes the highest line id per product, and the outer join fetches that
        // line's name and dates. LIMIT 31 gives one extra row to detect a further page.
        DbCommand command = DatabaseSession.Command(c, tx, $"""
            SELECT latest.product,p.nazwa,p.add_time,p.data_waznosci FROM (
                SELECT p.id_produktu AS product,MAX(p.id) AS line FROM {schema}.dk_faktury f
                INNER JOIN {schema}.dk_faktury_pr p ON p.id_dokumentu=f.id
                WHERE f.a_id=@contact AND COALESCE(f.row_status,0)=0 AND COALESCE(p.row_status,0)=0 AND p.id_produktu>@after
                GROUP BY p.id_produktu ORDER BY p.id_produktu LIMIT 31
            ) latest INNER JOIN {schema}.dk_faktury_pr p ON p.id=latest.line ORDER BY latest.product
            """);
        try
        {
            BusinessDb.AddWithValue(command.Parameters, "@contact", contact); BusinessDb.AddWithValue(command.Parameters, "@after", after ?? "0");
            List<CallCenterPurchase> rows = [];
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct)) rows.Add(new(SqlTextValue.Value(reader.GetValue(0), "wartość tekstowa SQL", "database_text_encoding"), SqlTextValue.Value(reader.GetValue(1), "wartość tekstowa SQL", "database_text_encoding"), CampaignDate(StoredValue(reader, 2)), CampaignDate(StoredValue(reader, 3))));
            // With 31 rows, the 31st is dropped and the cursor becomes the product of row 30.
            string? next = rows.Count > 30 ? rows[29].Product : null; if (next is not null) rows.RemoveAt(30);
            return (rows, next);
        }
        finally { if (command is not null) await command.DisposeAsync(); }
    }

    /// <summary>
    /// Reduces a stored timestamp text to its date part for display.
    /// </summary>
    private static string? CampaignDate(string? value)
    {
        // Null input, text shorter than ten characters, or a date part sorting at or before
        // 1900-12-30 yields an empty string. Otherwise the first ten characters are kept, dropping
        // any time part.
        return value is null || value.Length < 10 || string.CompareOrdinal(value[..10], "1900-12-30") <= 0 ? "" : value[..10];
    }

    /// <summary>
    /// Prepares a command that opens the scenario form in editor mode for one scenario, after
    /// checking program access and form scope.
    /// </summary>
    internal async Task<FormOpenCommand> IssueScenarioEditorAsync(FormSessionScope origin, string id, DbConnection connection, DbTransaction? transaction, ConnectionInfo info, LicenseStatus license, CancellationToken owner, CancellationToken ct)
    {
        XmlForm form = catalog.Get("06_call_center", "dk_scenariusze:default");
        RequireProgramAccess(form, license);
        await database.RequireFormScopeAsync(connection, transaction, info, form.Module, form.Key, id, null, ct);
        FormOpenCommand command = new(form.Module, form.Key, id, form.Caption){ InitialScenarioEditor = true };
        // The open token is issued for the origin session with an empty ordinal map and the
        // owner's cancellation, and it is attached to a copy of the command.
        return command with { OpenToken = _sourceOpens.Issue(origin, command, new Dictionary<string, string>(StringComparer.Ordinal), ownerCancellation: owner) };
    }

    /// <summary>
    /// Serves the scenario editor inside an open session: previewing, editing or deleting a step.
    /// Writes go through a serializable transaction and reads through a plain query.
    /// </summary>
    internal async Task<CallCenterEditorResult> CallCenterEditorAsync(string module, string key, string id, CallCenterEditorRequest request, CancellationToken ct)
    {
        ValidateId(id);
        var edit = request.Edit; bool delete = request.DeleteVersion is not null;
        // The ticket must be a 32-digit GUID. Preview cannot be combined with a write. A delete
        // needs no edit, a step, a 64-character delete version and a tree version. A tree version
        // is allowed only for a read-only preview or a delete and must be 64 characters long. Any
        // failure gets the same denial.
        bool write = edit is not null || delete; bool valid = Guid.TryParseExact(request.Ticket, "N", out _) &&
            !(request.Preview && write) && (!delete || (edit is null && request.Step is not null && request.DeleteVersion.Length == 64 && request.TreeVersion is not null)) &&
            (request.TreeVersion is null || (((request.Preview && !write) || delete) && request.TreeVersion.Length == 64)) &&
            (request.Step is null || SourceListRow.ValidPhysical(request.Step));
        if (!valid) throw CallCenterEditorDenied();
        LicenseStatus license = await RequireLicense(ct);
        DatabaseStatus status = await database.GetStatusAsync(ct);
        FormSessionScope scope = FormSessionScope.From(status, module, key, id);
        using FormSessions.Lease lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        XmlForm form = lease.Plan.Form;
        _modalFlows.RequireIdle(lease.Id);
        RequireProgramAccess(form, license);
        // A preview may instead carry the session's run ticket. Only then is the editor ticket not
        // required.
        bool runTicket = request.Preview && lease.Context.HostValues.GetValueOrDefault("call-center:ScenarioRunTicket") == request.Ticket;
        // Denied for child sessions, forms the editor does not apply to, read-only forms or
        // licenses, and mismatched tickets.
        if (lease.Parent is not null || !SourceCallCenterEditor.Applies(form) || IsReadOnlyForm(lease.Context) || license?.ReadOnly == true || (!runTicket && lease.Context.HostValues.GetValueOrDefault("call-center:ScenarioEditorTicket") != request.Ticket)) throw CallCenterEditorDenied();
        // The button name passed to the core depends on whether the request came through the run
        // ticket.
        string button = runTicket ? "button_glowna2" : "button_glowna1";
        // The trimmed title must be 1 to 250 characters long. Question and notes must be present
        // and at most 60000 characters. The parent must be "0" or a valid physical id, and the
        // order must be from 0 to 100000.
        if (edit is not null && (edit.Title is null || edit.Title.Trim().Length is < 1 or > 250 || edit.Question is null || edit.Question.Length > 60000 || edit.Notes is null || edit.Notes.Length > 60000 || (edit.Parent != "0" && !SourceListRow.ValidPhysical(edit.Parent)) || edit.Order is < 0 or > 100000 || edit.Version is null))
        {
            throw new ApiException(422, "scenario_step_value", "Podaj tytuł, poprawny krok nadrzędny i kolejność od 0 do 100 000.");
        }
        // When a license is present, the program must also grant access to the steps table.
        if (license is not null) SourceFormProgramAccess.Require(configuration, _programs, license, module, CallCenterSteps);
        // Serializable isolation keeps concurrent edits of the same scenario tree from
        // interleaving. The read path always passes no delete and no edit.
        return write
            ? await database.MutateAsync(configuration, (c, tx, info, ct) => CallCenterEditorCoreAsync(c, tx, info, module, key, id, lease, license, request, button, delete, edit, ct), true, ct, System.Data.IsolationLevel.Serializable)
            : await database.QueryAsync((c, tx, info, ct) => CallCenterEditorCoreAsync(c, tx, info, module, key, id, lease, license, request, button, false, null, ct), ct);
    }
}
