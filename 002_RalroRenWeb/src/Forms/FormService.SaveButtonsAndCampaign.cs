/*
 * Enforces the form actions that buttons and navigation expose, and runs the call-center campaign
 * conversation for a form session. RequireSaveButton and RequireOriginAction check the layout's
 * declared buttons, host-value overrides and the navigation item a form was opened from.
 * BindButtonSelectionAsync checks a client's row selection against the live layout and database
 * before binding it into the Pascal context. CallCenterCampaignAsync validates the request's
 * shape, acquires the session lease, checks the saved conversation state, and runs the step in a
 * read or write transaction. It then issues any pending form-open token and commits the changed
 * conversation state back into the lease.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Mail;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Turns a false result from SaveButtonAvailable into a 403; closeAfterSave selects the "ok"
    /// button instead of "save".
    /// </summary>
    private static void RequireSaveButton(FormLifecyclePlan plan, PascalExecutionContext context, bool closeAfterSave = false)
    {
        if (!SaveButtonAvailable(plan, context, closeAfterSave))
            throw new ApiException(403, "form_save_disabled", "Źródłowa deklaracja przycisków nie udostępnia tej akcji zapisu.");
    }
    private static bool SaveButtonAvailable(FormLifecyclePlan plan, PascalExecutionContext context, bool closeAfterSave = false)
    {
        // Single throws if the layout declares no button with that name, or more than one.
        LegacyStandardButton button = plan.Layout.StandardButtons.Single(button => button.Name == (closeAfterSave ? "ok" : "save"));
        // The button must be declared visible and enabled, and no host value may override Visible
        // or Enabled to "false" or "0". With a null context the override checks do not block.
        return !button.Hidden && button.Enabled
                && !(context?.HostValues.GetValueOrDefault("button:" + button.Component + ":Visible") is "false" or "0")
                && !(context?.HostValues.GetValueOrDefault("button:" + button.Component + ":Enabled") is "false" or "0");
    }
    /// <summary>
    /// Checks the action only when both the origin menu and the origin item are present in host
    /// values; otherwise it returns without checking anything.
    /// </summary>
    private void RequireOriginAction(XmlForm form, PascalExecutionContext context, string action, LicenseStatus license)
    {
        if (!context.HostValues.TryGetValue("policy:origin:menu", out var menu)
                || !context.HostValues.TryGetValue("policy:origin:item", out var item)) return;
        // The origin module defaults to the form's own module when the host did not record one.
        string origin = context.HostValues.GetValueOrDefault("policy:origin:module", form.Module);
        // Uses the injected navigation catalog if there is one, or builds a new one from
        // configuration.
        NavigationItem current = (_navigation ?? new NavigationCatalog(_configuration)).GetCurrent(origin, menu, item);
        SourceNavigationFormBinding bound = SourceNavigationFormIdentity.Get(context);
        // A form bound to a navigation identity must still match its recorded revision.
        if (bound != null) RequireNavigationFormRevision(context, form);
        // The expected source table comes from the bound plan when present, or else from the
        // navigation item itself.
        string formSource = bound?.Plan.Table ?? SourceNavigationFormIdentity.Read(current).Table;
        SourceFormProgramAccess.Require(_configuration, _programs ,license, origin, current.Table);
        if (license != null) _programs?.RequireBookmark(current.Bookmark, license);
        // The item may carry a selector with several variants. Otherwise its single variant is the
        // only candidate, and a match needs just one variant.
        bool matched = (current.VariantSelector?.Variants ?? [current.Variant]).Any(variant =>
        {
            // Resolves the form each variant points to, limited to candidates the license allows.
            XmlForm source = _forms.ResolveNavigationForm(origin, form.Table, EffectiveFormKey(form.Table + ":" + variant, license),
                candidate => ProgramAllows(candidate.Module, candidate.Table, license));
            // A variant matches only if it resolves to exactly this form's module and key.
            return source is not null && source.Module == form.Module && source.Key == form.Key;
        });
        // Besides a matching variant, the source table must equal the form's table, the item must
        // be supported, and the action must be listed under ordinal comparison.
        if (!matched || formSource != form.Table
                || !current.Supported || !current.Actions.Contains(action, StringComparer.Ordinal))
            throw new ApiException(403, "form_action_disabled", "Źródłowa deklaracja buttons nie udostępnia tej akcji w wybranej liście.");
    }
    /// <summary>
    /// Checks a button selection that was prepared earlier against the current layout and data, and
    /// binds it into the context only when every check passes.
    /// </summary>
    private async Task BindButtonSelectionAsync(FormSessions.Lease lease, PascalExecutionContext context, SourceButtonSelection.Plan selection,
        DbConnection c, DbTransaction tx, ConnectionInfo info, LicenseStatus license, CancellationToken ct)
    {
        LegacyFormLayout layout = new LegacyFormLayoutCatalog(_forms).Get(lease.Scope.Module, lease.Scope.FormKey);
        // Prepares the selection again from the live layout, using the lease id and the same
        // button and ids, so a changed layout can be detected.
        SourceButtonSelection.Plan liveSelection = SourceButtonSelection.Prepare(layout, new(lease.Id, new Dictionary<string, string>(),
            null, null, null, selection.Button) { ButtonSelectedIds = selection.Ids });
        LegacyFormShowTable source = layout.ShowTables.SingleOrDefault(table => table.SourceIdentity == selection.Source.SourceIdentity);
        // Returns 409 if the show table is gone, the live selection points elsewhere, or the
        // table's child definition differs from the one used when the selection was made.
        if (source == null || liveSelection?.Source.SourceIdentity != selection.Source.SourceIdentity
                || ChildTrainingXml(source) != ChildTrainingXml(selection.Source))
            throw new ApiException(409, "button_selection_changed", "Definicja tabeli zaznaczenia zmieniła się. Otwórz formularz ponownie.");
        LegacyChildTableService.ValidateRelation(layout, source);
        SourceObjectLists.RequireAvailable(lease, source);
        // The form as a whole, the control, and the table's Enabled and Visible host values can
        // each block the selection.
        if (context.HostValues.GetValueOrDefault("field:$form:Enabled") is "false" or "0" || !SourceControlEnabled.Allowed(context, source.SourceIdentity)
                || context.HostValues.GetValueOrDefault("table:" + source.SourceIdentity + ":Enabled") is "false" or "0"
                || context.HostValues.GetValueOrDefault("table:" + source.SourceIdentity + ":Visible") is "false" or "0")
            throw new ApiException(403, "button_selection_disabled", "Źródłowy skrypt zablokował tabelę zaznaczenia.");
        // Program access is checked against the child table that holds the selectable rows.
        SourceFormProgramAccess.Require(_configuration, _programs, license, lease.Scope.Module, source.ParentLink.ChildTable);
        var parent = await ChildParentAsync(lease, source, c, tx, info, ct, currentContext: context);
        // Current context values override the stored parent values, so checks use what the user is
        // editing now.
        foreach (KeyValuePair<string, string> value in context.Values)
            parent[value.Key] = value.Value;
        // The id is assigned after the overlay so that a context value named "id" cannot replace
        // the lease's record id.
        parent["id"] = lease.Scope.RecordId;
        await RequireTransactionalTable(c, tx, info.Database, source.ParentLink.ChildTable, ct);
        // Confirms inside the transaction that every selected id is a row that belongs to this
        // parent.
        await _database.RequireButtonSelectedRowsAsync(c, tx, info, source, lease.Scope.RecordId, parent, selection.Ids, ct, SourceNavigationFormIdentity.ParentValue(lease.Context));
        SourceButtonSelection.Bind(context, selection);
    }
    /// <summary>
    /// Uses "nazwa" when it is not blank; otherwise it joins imie and nazwisko and trims. For
    /// example, imie "X" with no nazwisko gives "X".
    /// </summary>
    private static string CampaignContactName(IReadOnlyDictionary<string, string> contact)
        => string.IsNullOrWhiteSpace(contact.GetValueOrDefault("nazwa")) ? (contact.GetValueOrDefault("imie") + " " + contact.GetValueOrDefault("nazwisko")).Trim() : contact["nazwa"];
    /// <summary>
    /// Reads the current user's operator profile from dk_users, after the table allow and
    /// read-access checks.
    /// </summary>
    private async Task<CallCenterOperator> ReadCampaignOperator(DbConnection c, DbTransaction tx, ConnectionInfo info,
        FormSessionScope scope, CancellationToken ct)
    {
        await _database.RequireTableAllowedAsync("dk_users", ct, true);
        _database.RequireTableReadAccess("dk_users");
        // The column set is read at run time because the working-hours columns may appear under
        // either of two names.
        var columns = (await Columns(c, tx, info.Database, "dk_users", ct)).Select(column => column.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        string start = First("godz_start", "godz_pracy_od"), end = First("godz_koniec", "godz_pracy_do");
        // Returns the first candidate that exists. Enumerable.First throws if neither column
        // exists, and only these fixed names are ever put into the SQL.
        string First(params string[] names) => names.First(columns.Contains);
        string database = DatabaseSession.Identifier(info.Database);
        await using var command = DatabaseSession.Command(c, tx,
            $"SELECT imie,nazwisko,login,telefon,email,{start},{end} FROM {database}.dk_users WHERE id=@user");
        BusinessDb.AddWithValue(command.Parameters, "@user", scope.UserId);
        await using var reader = await command.ExecuteReaderAsync(ct);
        // A missing user row is reported the same way as a changed conversation.
        if (!await reader.ReadAsync(ct)) throw CampaignCallChanged();
        return new CallCenterOperator(
            (reader.GetString(0) + " " + reader.GetString(1)).Trim(), reader.GetString(2),
            reader.GetString(3), reader.GetString(4), DatabaseSession.ScheduleMinute(reader.GetValue(5)),
            DatabaseSession.ScheduleMinute(reader.GetValue(6)));
    }
    /// <summary>
    /// Builds the open command and prefilled values for a new planner task ("open-task") or, for
    /// any other operation, a new order, linked to the campaign contact.
    /// </summary>
    private async Task<(FormOpenCommand Open, Dictionary<string, string> Values)> PrepareCampaignContactForm(
        DbConnection c, DbTransaction tx, ConnectionInfo info, LicenseStatus license, FormSessionScope scope,
        string contactId, IReadOnlyDictionary<string, string> contact, string operation, CancellationToken ct)
    {
        bool task = operation == "open-task";
        XmlForm target = task ? _forms.Get("02_zaplanowane_zadania", "dk_planner:default") : _forms.Get("05_zamowienia", "dk_zamowienia:default");
        RequireProgramAccess(target, license);
        // Refuses when reads are branch-limited, when table-level permission 1 for a new record
        // ("0") fails, or when the contact fails permission 6.
        if (_database.IsBranchLimitedRead(tx) || !PascalPermissionScope.Check(1, target.Table, "0")
                || !PascalPermissionScope.Check(6, CampaignContact, contactId))
            throw new ApiException(403, "campaign_contact_action_scope", "Bieżące konto nie może dodać tego dokumentu dla klienta kampanii.");
        await _database.RequireFormScopeAsync(c, tx, info, target.Module, target.Key, "0", null, ct);
        // Uses server local time in a fixed invariant format.
        string value = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        // Without a branch in scope, id_oddzial is set to "0".
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["id_oddzial"] = scope.BranchId ?? "0", ["data_dokumentu"] = value };
        if (task)
        {
            values["tytul"] = "Kontakt do " + CampaignContactName(contact);
            values["typ"] = "Zadanie";
            values["priorytet"] = "1";
            values["opis"] = "Przełożony termin rozmowy";
        }
        string[] names = ["nazwa", "imie", "nazwisko", "ulica", "numer_budynku", "kod_pocztowy", "miejscowosc", "kraj", "nip"];
        // A task fills only "d_" fields; an order fills both "a_" and "b_", such as a_nazwa and
        // b_nazwa. Missing contact fields become empty strings.
        foreach (string prefix in task ? new[] { "d_" } : new[] { "a_", "b_" })
        {
            values[prefix + "id"] = contactId;
            foreach (string name in names)
                values[prefix + name] = contact.GetValueOrDefault(name) ?? "";
        }
        // Only persisted fields of the target form are kept, so prefill keys the form does not
        // store are dropped.
        var sourceFields = target.Fields.Where(field => field.Persist).Select(field => field.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The link field must exist, or the new document could not point to the client.
        if (!sourceFields.Contains(task ? "d_id" : "a_id"))
            throw new ApiException(409, "campaign_contact_action_source", "Formularz docelowy nie udostępnia powiązania z klientem.");
        foreach (string key in values.Keys.Where(key => !sourceFields.Contains(key)).ToArray())
            values.Remove(key);
        // Record id "0" is the same new-record id used in the scope checks above.
        return (new(target.Module, target.Key, "0", target.Caption), values);
    }
    /// <summary>
    /// Builds a mail draft to the campaign contact, with the sender label and the user's signature.
    /// </summary>
    private async Task<CallCenterMailDraft> PrepareCampaignMail(DbConnection c, DbTransaction tx, ConnectionInfo info,
        FormSessionScope scope, string conversation, string contactId, IReadOnlyDictionary<string, string> contact, CancellationToken ct)
    {
        if (_database.IsBranchLimitedRead(tx) || !PascalPermissionScope.Check(6, CampaignContact, contactId))
            throw new ApiException(403, "campaign_contact_action_scope", "Bieżące konto nie ma dostępu do adresu klienta kampanii.");
        string email = contact.GetValueOrDefault("email")?.Trim() ?? "";
        // The address must be 3 to 254 characters long with no control characters, and MimeKit
        // must parse it back to exactly the same string. Forms such as a display name with an
        // address in brackets are therefore rejected.
        if (email.Length is < 3 or > 254 || email.Any(char.IsControl)
                || !MimeKit.MailboxAddress.TryParse(email, out var parsed) || parsed.Address != email || !email.Contains('@'))
            throw new ApiException(422, "campaign_mail_recipient", "Kontakt kampanii nie ma poprawnego pojedynczego adresu e-mail.");
        await _database.RequireTableAllowedAsync("dk_users", ct, true);
        await _database.RequireTableAllowedAsync("dk_company", ct, true);
        string database = DatabaseSession.Identifier(info.Database);
        // The signature is returned only when it is at most 240000 bytes; its byte length is read
        // separately, so an oversized signature is detected without reading its body. The company
        // row id 1 is LEFT JOINed, so a missing company leaves its name NULL.
        await using var query = DatabaseSession.Command(c, tx, $"""
            SELECT u.imie,u.nazwisko,s.nazwa,
                CASE WHEN OCTET_LENGTH(u.stopka)<=240000 THEN u.stopka END,OCTET_LENGTH(u.stopka)
            FROM {database}.dk_users u LEFT JOIN {database}.dk_company s ON s.id=1 WHERE u.id=@user
            """);
        BusinessDb.AddWithValue(query.Parameters, "@user", scope.UserId);
        await using var reader = await query.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) throw CampaignCallChanged();
        // A NULL length means no signature; a length over the limit is rejected rather than cut
        // short.
        if (!reader.IsDBNull(4) && reader.GetInt64(4) > 240000L)
            throw new ApiException(422, "campaign_mail_signature_size", "Stopka użytkownika przekracza limit szkicu poczty.");
        string clientName = MailHeaderText.Clean(CampaignContactName(contact));
        // Joins the cleaned user name and company name with " - ", skipping empty parts. A user
        // with no company yields just the name.
        string sender = string.Join(" - ", new[] { MailHeaderText.Clean(SqlTextValue.Read(reader, 0) + " " + SqlTextValue.Read(reader, 1)), MailHeaderText.Clean(SqlTextValue.Read(reader, 2)) }.Where(value => value.Length > 0));
        string signature = reader.IsDBNull(3) ? "" : reader.GetString(3);
        // A signature is placed after an empty paragraph so the editor opens with room to type
        // above it; an empty signature yields null.
        return new("campaign-" + conversation, new MimeKit.MailboxAddress(clientName, email).ToString(false), sender,
            signature.Length == 0 ? null : "<p><br></p>" + MailHtml.ForEditor(signature));
    }
    /// <summary>
    /// Finds the neighbouring client row in the same campaign by id. Rows without a matching
    /// contact in the contacts table are skipped.
    /// </summary>
    private static async Task<string> AdjacentCampaignClient(DbConnection c, DbTransaction tx, string clients, string contacts,
        string campaign, string current, bool forward, CancellationToken ct)
    {
        // Forward picks the smallest id greater than current; backward picks the largest id
        // smaller than current.
        string comparison = forward ? ">" : "<", direction = forward ? "ASC" : "DESC";
        await using var query = DatabaseSession.Command(c, tx,
            $"SELECT q.id FROM {clients} q INNER JOIN {contacts} f ON f.id=q.a_id " +
            $"WHERE q.id_kampanii=@campaign AND q.id{comparison}@current ORDER BY q.id {direction} LIMIT 1");
        BusinessDb.AddWithValue(query.Parameters, "@campaign", campaign);
        BusinessDb.AddWithValue(query.Parameters, "@current", current);
        object value = await query.ExecuteScalarAsync(ct);
        // Returns null when no neighbour exists in that direction.
        return value is null ? null : SqlTextValue.Value(value, "wartość tekstowa SQL", "database_text_encoding");
    }
    /// <summary>
    /// The CampaignCall object holds the state shared by this request; its RunAsync runs inside the
    /// database transaction, and its outputs are read back here.
    /// </summary>
    internal async Task<CallCenterCampaignResult> CallCenterCampaignAsync(string module, string key, string id,
        CallCenterCampaignRequest request, CancellationToken ct)
    {
        var call = new CampaignCall { owner = this, module = module, key = key, id = id, request = request };
        ValidateId(id, false);
        // Each operation allows a fixed set of fields. Only "start" carries a client, "answer"
        // carries an answer, and "finish" carries a status from 1 to 6; every other known
        // operation needs a conversation token in 32-hex "N" form. Unknown operations are invalid.
        bool valid = request.Operation switch
        {
            "list" => request.Client == null && request.Conversation == null && request.CurrentStep == null
                && request.Answer == null && request.Status == null,
            "start" => request.Client != null && SourceListRow.ValidPhysical(request.Client) && request.Conversation == null
                && request.CurrentStep == null && request.Answer == null && request.Status == null,
            "answer" => request.Client == null && Guid.TryParseExact(request.Conversation, "N", out _)
                && request.Answer != null && SourceListRow.ValidPhysical(request.Answer) && request.Status == null,
            "back" or "cancel" or "history" or "product" or "invoice" or "products" or "customer" or "open-product"
                or "open-contact" or "edit-history" or "open-order" or "open-task" or "prepare-email" or "print-history"
                or "previous-client" or "next-client" or "add-history" or "prepare-history-delete" or "delete-history"
                or "cancel-history-delete" or "operator-profile"
                => request.Client == null && Guid.TryParseExact(request.Conversation, "N", out _)
                    && request.Answer == null && request.Status == null,
            "finish" => request.Client == null && Guid.TryParseExact(request.Conversation, "N", out _)
                && request.Answer == null && request.Status is >= 1 and <= 6,
            _ => false
        };
        // Optional fields are tied to operations. After is allowed only for list-style reads;
        // Product is required for product operations; Search only for "products", up to 120
        // characters; HistoryEntry is required for edit and delete steps and allowed for history
        // views only without After; delete tokens and baskets likewise. The ticket must always be
        // a GUID.
        if (!valid || !Guid.TryParseExact(request.Ticket, "N", out _)
                || request.After != null && (request.Operation is not ("list" or "history" or "products" or "customer" or "print-history")
                    || !SourceListRow.ValidPhysical(request.After))
                || (request.Operation is "product" or "open-product" ? !SourceListRow.ValidPhysical(request.Product ?? "") : request.Product != null)
                || request.Search != null && (request.Operation != "products" || request.Search.Length > 120 || request.Search.Any(char.IsControl))
                || (request.Operation is "edit-history" or "prepare-history-delete" or "delete-history" or "cancel-history-delete"
                    ? !SourceListRow.ValidPhysical(request.HistoryEntry ?? "")
                    : request.HistoryEntry != null && (request.Operation is not ("history" or "print-history")
                        || request.After != null || !SourceListRow.ValidPhysical(request.HistoryEntry)))
                || (request.Operation is "delete-history" or "cancel-history-delete"
                    ? !Guid.TryParseExact(request.HistoryDeleteToken, "N", out _) : request.HistoryDeleteToken != null)
                || (request.Operation == "invoice" ? !ValidCampaignBasket(request.Basket) : request.Basket != null)
                || request.CurrentStep != null && !SourceListRow.ValidPhysical(request.CurrentStep))
            throw new ApiException(400, "campaign_call_request", "Nieprawidłowe polecenie rozmowy.");
        call.license = await RequireLicense(ct);
        DatabaseStatus status = await _database.GetStatusAsync(ct);
        call.scope = FormSessionScope.From(status, module, key, id);
        // The lease is disposed by the using block below, so every exit path releases the session.
        call.lease = await _sessions.AcquireAsync(request.SessionId, call.scope, ct);
        using (call.lease)
        {
            call.form = call.lease.Plan.Form;
            _modalFlows.RequireIdle(call.lease.Id);
            RequireProgramAccess(call.form, call.license);
            call.scenarioId = call.lease.Context.HostValues.GetValueOrDefault("call-center:CampaignScenarioId", "");
            // Refuses child sessions, forms with no campaign, read-only forms or licenses, a
            // ticket other than the one the run stored, and an invalid scenario id.
            if (call.lease.Parent != null || !SourceCallCenterEditor.CampaignApplies(call.form) || IsReadOnlyForm(call.lease.Context)
                    || call.license?.ReadOnly == true
                    || call.lease.Context.HostValues.GetValueOrDefault("call-center:CampaignRunTicket") != request.Ticket
                    || !SourceListRow.ValidPhysical(call.scenarioId))
                throw new ApiException(403, "campaign_call_scope", "Otwórz rozmowę z bieżącego formularza kampanii.");
            call.finish = request.Operation == "finish";
            call.switchClient = request.Operation is "previous-client" or "next-client";
            // Only finish, invoice and delete-history write. They run through MutateAsync at
            // ReadCommitted; everything else runs through a read-only query.
            call.write = call.finish || request.Operation is "invoice" or "delete-history";
            // The conversation state lives in the lease's host values as JSON; none exists before
            // a call starts.
            call.currentState = call.lease.Context.HostValues.TryGetValue("call-center:CampaignConversation", out string saved)
                ? JsonSerializer.Deserialize<CampaignConversation>(saved)
                : null;
            // nextState starts equal to the current state, so the commit below happens only when
            // RunAsync replaces it.
            call.nextState = call.currentState;
            call.invoice = null;
            call.documentDefaults = null;
            call.historyContact = null;
            call.preparedContext = null;
            // Every operation except list and start must present the current token and the current
            // last step, so a stale or repeated request fails.
            if (request.Operation is not ("list" or "start")
                    && (call.currentState == null || call.currentState.Token != request.Conversation
                        || call.currentState.Trail[^1].Step != request.CurrentStep))
                throw CampaignCallChanged();
            CallCenterCampaignResult result = call.write
                ? await _database.MutateAsync<CallCenterCampaignResult>(_configuration, call.RunAsync, true, ct, IsolationLevel.ReadCommitted)
                : await _database.QueryAsync<CallCenterCampaignResult>(call.RunAsync, ct);
            FormOpenCommand open = result.OpenRequested;
            if (open != null)
            {
                // Any token left from an earlier open is revoked before a new one is issued.
                _sourceOpens.Revoke(call.currentState.PendingOpenToken);
                try
                {
                    // Defaults come from the invoice first, then the document defaults, then an
                    // empty map; only an invoice supplies a draft.
                    string openToken = _sourceOpens.Issue(call.scope, open,
                        call.invoice?.Defaults ?? call.documentDefaults ?? new Dictionary<string, string>(),
                        null, null, call.invoice?.Draft, _sessions.SourceCancellation(call.lease.Id, call.scope),
                        null, null, call.historyContact, null);
                    result = result with { OpenRequested = open with { OpenToken = openToken } };
                    // The new token is stored in the next state, and the prepared context is
                    // cleared so the context is rebuilt from that state.
                    call.nextState = call.nextState with { PendingOpenToken = openToken };
                    call.preparedContext = null;
                }
                catch
                {
                    // If issuing fails, any context RunAsync already prepared is still committed
                    // before the exception is rethrown.
                    if (call.preparedContext != null)
                        call.lease.Commit(call.preparedContext, null, null);
                    throw;
                }
            }
            // The states are records and compare by value, so an unchanged conversation is not
            // committed again.
            if (call.nextState != call.currentState)
                call.lease.Commit(call.preparedContext ?? call.PrepareContext(call.nextState), null, null);
            // When the next state holds no pending open, the old token is revoked so it cannot be
            // used later.
            if (call.nextState?.PendingOpenToken == null)
                _sourceOpens.Revoke(call.currentState?.PendingOpenToken);
            return result;
        }
    }
}
