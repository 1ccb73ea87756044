/*
 * Runs one call-center campaign request against an open connection and optional transaction, first
 * checking the form scope, source view, form configuration, button availability, table permissions
 * and the campaign and scenario records. It then branches on the request's operation; the queue
 * list and cancel need no client, while every other branch reads the campaign client and its
 * contact. Inputs such as finish, switchClient, write and currentState are fields set before
 * RunAsync is called. The resulting conversation state, invoice, document defaults, history
 * contact and prepared context are written to fields, not returned. Results that need no client
 * return before it is read, and every operation but start must match the versions saved in
 * currentState.
 */
using System.Data.Common;
using System.Text.Json;
using System.Xml.Linq;
using MySqlConnector;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Mail;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private sealed partial class CampaignCall
    {
        /// <summary>
        /// Supplies the database, catalog and campaign helpers that RunAsync calls.
        /// </summary>
        public FormService owner;

        /// <summary>
        /// The id is the campaign record in form.Table, and a client row belongs to it only when
        /// its id_kampanii equals this value; scenarioId must equal the campaign's id_scenariusz.
        /// </summary>
        public string module, key, id, scenarioId;

        public CallCenterCampaignRequest request;

        public LicenseStatus? license;

        public FormSessionScope scope;

        public FormSessions.Lease lease;

        public XmlForm form;

        /// <summary>
        /// When write is set, every record read is made in write mode and all campaign tables must
        /// be transactional; switchClient moves to the adjacent client instead of answering a step.
        /// </summary>
        public bool finish, switchClient, write;

        /// <summary>
        /// The state before the call and the state RunAsync produces; cancel sets nextState to
        /// null.
        /// </summary>
        public CampaignConversation? currentState, nextState;

        /// <summary>
        /// Set only by the invoice operation.
        /// </summary>
        public CampaignInvoiceOpening? invoice;

        /// <summary>
        /// Set by add-history, edit-history, open-order and open-task.
        /// </summary>
        public IReadOnlyDictionary<string, string>? documentDefaults;

        /// <summary>
        /// Set only by add-history and edit-history.
        /// </summary>
        public string? historyContact;

        /// <summary>
        /// Set only by invoice and finish, and only after FormSessions.ValidateState has accepted
        /// it.
        /// </summary>
        public PascalExecutionContext? preparedContext;

        /// <summary>
        /// A copy of the form context carrying the given conversation state, or none when the
        /// state is null; the lease commits it as the call's next state.
        /// </summary>
        internal PascalExecutionContext PrepareContext(CampaignConversation? state)
        {
            // Works on a clone so the lease's own context keeps the old state until the new one is
            // committed.
            var context = FormSessions.Clone(lease.Context);
            if (state is null) context.HostValues.Remove(SourceCallCenterEditor.CampaignConversation);
            else context.HostValues[SourceCallCenterEditor.CampaignConversation] = JsonSerializer.Serialize(state);
            return context;
        }

        internal async Task<CallCenterCampaignResult> RunAsync(
            DbConnection connection,
            DbTransaction? transaction,
            ConnectionInfo info,
            CancellationToken token)
        {
            var db = info.Database;
            // Quotes both names with backticks, so a database named shop and table t become
            // `shop`.`t`.
            string Db(string table) => $"`{db}`.`{table}`";
            await owner._database.RequireFormScopeAsync(connection, transaction, info, module, key, id, scope, token);
            await owner.RequireSourceViewContextAsync(lease.Context, form, connection, transaction, info, token, write);
            // Matches the table element by name and by idname, which counts as "default" when
            // absent; SingleOrDefault yields null for no match and throws for more than one.
            var liveTable = owner._catalog.ReadFormConfig(form).Descendants("tables").Elements("table")
                .SingleOrDefault(table =>
                    (string?)table.Attribute("name") == form.Table &&
                    ((string?)table.Attribute("idname") ?? "default") == form.Variant);
            // Any change to that table definition since the plan was built gives 409; if both
            // sides are null, XNode.DeepEquals treats them as equal.
            if (!XNode.DeepEquals(liveTable, lease.Plan.SourceTable))
                throw new ApiException(409, "campaign_source_changed",
                    "Definicja kampanii zmieniła się. Otwórz formularz ponownie.");
            // The button check needs a license, so it is skipped when license is null.
            if (license is not null)
            {
                var page = await owner._database.GetNavigationPermissionContextAsync(
                    connection, transaction, info, token,
                    LegacyFormLayoutService.RequiredConditions(lease.Plan.Layout), form.Table, null);
                SourceXmlButtons.RequireAvailable("button_glowna2", null,
                    LegacyFormLayoutService.ResolveContext(lease.Plan.Layout, license,
                        page with { FieldValues = lease.Context.Values }));
            }
            var campaignTables = new[]
            {
                CampaignClients, CampaignContact, CampaignScenarioTable,
                CallCenterSteps, CampaignHistory
            };
            // All five tables must be allowed and readable for every operation, even read-only
            // ones.
            foreach (var campaignTable in campaignTables)
            {
                await owner._database.RequireTableAllowedAsync(campaignTable, token, true);
                owner._database.RequireTableReadAccess(campaignTable);
            }
            if (write)
            {
                // Writes also need the campaign's own table to be transactional, so it is checked
                // along with the five.
                foreach (var campaignTable in campaignTables.Prepend(form.Table))
                    await RequireTransactionalTable(connection, transaction, db, campaignTable, token);
            }
            var campaign = await ReadRecord(connection, transaction, db, form.Table, id, write, token);
            // A changed record version or a swapped scenario means the session is stale, so the
            // request fails before anything is read from the scenario.
            if (Version(campaign) != lease.Version ||
                campaign.GetValueOrDefault("id_scenariusz") != scenarioId)
                throw new ApiException(409, "campaign_record_changed",
                    "Zapisz bieżący scenariusz kampanii i otwórz rozmowę ponownie.");
            var scenario = await ReadRecord(connection, transaction, db, CampaignScenarioTable, scenarioId, write, token);
            // The comparison is on the string "3", so a missing status or any other value fails
            // with 422.
            if (scenario.GetValueOrDefault("status") != "3") throw new ApiException(422, "campaign_scenario_status",
                "Kampania wymaga zatwierdzonego scenariusza rozmowy.");
            var opening = campaign.GetValueOrDefault("temat") ?? "";
            // The queue list and cancel return here, before any client is read or versions are
            // compared.
            if (request.Operation == "list") return await ReadCampaignQueue(connection, transaction,
                Db(CampaignClients), id, opening, request.After, token);
            if (request.Operation == "cancel")
            {
                nextState = null;
                return new CallCenterCampaignResult(opening, null, null, null, null, null, null, null, null, null);
            }
            // Once the conversation has been saved, repeating finish with the same status returns
            // the stored history and does not save again; a different status means the call
            // changed.
            var hasOpenHistory = currentState?.History is not null;
            if (hasOpenHistory && finish)
            {
                if (currentState!.Outcome != request.Status) throw CampaignCallChanged();
                return new CallCenterCampaignResult(opening, null, null, null, null, null,
                    currentState.History, null, null, null);
            }
            // After a save, only start can open a new conversation.
            if (request.Operation != "start" && currentState?.History is not null)
                throw CampaignCallChanged();
            var clientPath = request.Client ?? currentState!.Client;
            var client = await ReadRecord(connection, transaction, db, CampaignClients, clientPath, write, token);
            // The client row must belong to this campaign and point to a valid contact; otherwise
            // 404.
            if (client.GetValueOrDefault("id_kampanii") != id ||
                client.GetValueOrDefault("a_id") is not { } clientContact ||
                !SourceListRow.ValidPhysical(clientContact))
                throw new ApiException(404, "campaign_client_missing",
                    "Klient nie należy do bieżącej kampanii lub nie ma powiązanego kontaktu.");
            var contact = await ReadCampaignContact(connection, transaction,
                Db(CampaignContact), clientContact, write, token);
            var clientVersion = Version(client);
            var scenarioVersion = Version(scenario);
            var steps = await owner.Steps(connection, transaction,
                Db(CallCenterSteps), scenarioId, write, token);
            var treeVersion = CallCenterTreeVersion(steps);
            // Start builds a new snapshot, while every other operation must see the same client,
            // contact, scenario and step tree as when the conversation began.
            if (request.Operation != "start")
            {
                if (currentState!.ClientVersion != clientVersion || currentState.Contact != clientContact ||
                    currentState.ScenarioVersion != scenarioVersion || currentState.TreeVersion != treeVersion)
                    throw CampaignCallChanged();
            }
            if (request.Operation == "history")
            {
                return await owner.LoadCampaignHistoryEntry(module, request, connection, transaction, info,
                    opening, clientContact, token);
            }
            if (request.Operation == "print-history")
            {
                return new CallCenterCampaignResult(opening, null, null, null, null, null,
                    null, null, null, null, null, null, null, null,
                    false, null, false, false, false, false, null, await owner.PrintCampaignHistoryAsync(
                        module, clientContact, request, connection, transaction, info, form, scope, token));
            }
            if (request.Operation == "prepare-history-delete")
            {
                var prepared = await owner.PrepareCampaignHistoryDeletion(
                    connection, transaction, info, module, clientContact, request.HistoryEntry, token);
                // The prepared entry goes into state so the delete or cancel request that follows
                // can be checked against it.
                nextState = currentState! with { PendingHistoryDelete = prepared.Item1 };
                return new CallCenterCampaignResult(opening, null, null, null, null, null,
                    null, null, null, null, null, null, null, null,
                    false, null, false, false, false, false, prepared.Item2);
            }
            if (request.Operation is "delete-history" or "cancel-history-delete")
            {
                var pending = currentState!.PendingHistoryDelete;
                // Entry, token and expiry must all match. A cancel only clears the pending entry
                // and deletes nothing.
                if (pending is null || pending.Entry != request.HistoryEntry ||
                    pending.Token != request.HistoryDeleteToken || pending.Expires <= DateTimeOffset.UtcNow)
                    throw CampaignHistoryChanged();
                if (request.Operation == "delete-history")
                    await owner.DeleteCampaignHistory(
                        connection, transaction, info, scope, module, clientContact, pending, token);
                nextState = currentState! with { PendingHistoryDelete = null };
                return new CallCenterCampaignResult(opening, null, null, null, null, null,
                    null, null, null, null);
            }
            if (request.Operation is "add-history" or "edit-history")
            {
                var prepared = await owner.PrepareCampaignHistoryForm(
                    connection, transaction, info, license, module, clientContact,
                    contact, request.HistoryEntry, token);
                documentDefaults = prepared.Item2;
                historyContact = clientContact;
                return new CallCenterCampaignResult(opening, null, null, null, null, null, null,
                    null, null, null, null, prepared.Item1, null, null, false, null,
                    false, false, false, false, null, null);
            }
            if (request.Operation is "products" or "product" or "open-product")
            {
                return await owner.LoadCampaignCatalogCoreAsync(license, request, info,
                    opening, connection, transaction, token);
            }
            if (request.Operation is "customer" or "open-contact")
            {
                return await owner.ReadCampaignCustomer(connection, transaction, info,
                    license, opening, clientContact, contact,
                    client.GetValueOrDefault("status"), request, token);
            }
            if (request.Operation is "open-order" or "open-task")
            {
                var opened = await owner.PrepareCampaignContactForm(connection, transaction,
                    info, license, scope, clientContact, contact, request.Operation, token);
                documentDefaults = opened.Item2;
                return new CallCenterCampaignResult(opening, null, null, null, null, null, null,
                    null, null, null, null, opened.Item1);
            }
            if (request.Operation == "prepare-email")
            {
                return new CallCenterCampaignResult(opening, null, null, null, null, null,
                    null, null, null, null, null, null, null,
                    await owner.PrepareCampaignMail(connection, transaction, info,
                        scope, currentState!.Token, clientContact, contact, token));
            }
            if (request.Operation == "operator-profile")
            {
                return new CallCenterCampaignResult(opening, null, null, null, null, null, null, null, null, null, null, null, null, null, false, null, false, false, false, false, null, null,
                    await owner.ReadCampaignOperator(connection, transaction, info, scope, token));
            }
            if (request.Operation == "invoice")
            {
                // One frame means only the introduction has been shown, so no answer has been
                // given; Started is also required.
                if (currentState!.Trail.Length < 2 || currentState.Started is null) throw CampaignCallChanged();
                invoice = await owner.PrepareCampaignInvoice(connection, transaction, info, license,
                    scope, opening, currentState, contact, request.Basket, token);
                // The source view revision is checked again after the invoice is prepared and
                // before the new context is built.
                owner.RequireSourceViewRevision(lease.Context, form);
                nextState = currentState with { HistoryAnchor = invoice.History };
                preparedContext = PrepareContext(nextState);
                FormSessions.ValidateState(preparedContext);
                return new CallCenterCampaignResult(opening, null, null, null, null, null, null, null, null, null,
                    null, invoice.Command);
            }
            if (finish)
            {
                // The same guard as for invoices: the conversation needs at least one answered
                // step before it can be saved.
                if (currentState!.Trail.Length < 2 || currentState.Started is null) throw CampaignCallChanged();
                var job = await owner.SaveCampaignConversation(connection, transaction, info, license, scope,
                    id, opening, currentState, contact, request.Status!.Value, token);
                owner.RequireSourceViewRevision(lease.Context, form);
                // Saving records the history and the outcome, which the repeated-finish branch
                // above compares against, and clears PendingOpenToken.
                nextState = currentState with { History = job, Outcome = request.Status, PendingOpenToken = null };
                preparedContext = PrepareContext(nextState);
                FormSessions.ValidateState(preparedContext);
                return new CallCenterCampaignResult(opening, null, null, null, null, null, job, null, null, null);
            }
            // A client can be changed only before the conversation has started.
            if (switchClient)
            {
                if (currentState!.Started is not null)
                    throw new ApiException(409, "campaign_client_started",
                        "Zakończ albo przerwij rozmowę przed zmianą klienta.");
                var next = await AdjacentCampaignClient(connection, transaction, Db(CampaignClients),
                    Db(CampaignContact), id, clientPath, request.Operation == "next-client", token);
                // At the end of the queue, a message is returned and nextState is left unset.
                if (next is null)
                    return new CallCenterCampaignResult(opening, null, null, null, null, null, null, null, null, null,
                        null, null, null, null, false,
                        "Nie ma kolejnego klienta w tym kierunku.");
                clientPath = next;
                // The adjacent client is read with write false even when the call writes.
                client = await ReadRecord(connection, transaction, db, CampaignClients, clientPath, false, token);
                if (client.GetValueOrDefault("id_kampanii") != id ||
                    client.GetValueOrDefault("a_id") is not { } nextContact ||
                    !SourceListRow.ValidPhysical(nextContact))
                    throw CampaignCallChanged();
                clientContact = nextContact;
                contact = await ReadCampaignContact(connection, transaction, Db(CampaignContact),
                    clientContact, false, token);
                clientVersion = Version(client);
            }
            // Start and client switches both begin a new conversation with an empty trail.
            var restart = request.Operation == "start" || switchClient;
            var trail = restart ? [] : currentState!.Trail;
            // A null stepId means the scenario introduction. An answer is accepted only when the
            // chosen step's parent is the last frame's step, or "0" after the introduction; back
            // needs at least two frames. Any other operation fails as a changed call.
            string? stepId = request.Operation switch
            {
                "start" or "previous-client" or "next-client" => null,
                "answer" when steps.TryGetValue(request.Answer!, out var next) &&
                              next.Parent == (trail[^1].Step ?? "0") => next.Id,
                "back" when trail.Length > 1 => trail[^2].Step,
                _ => throw CampaignCallChanged()
            };
            // The introduction text comes from the scenario record, and step text comes from the
            // steps table.
            var body = await ReadCallCenterQuestion(connection, transaction,
                Db(stepId is null ? CampaignScenarioTable : CallCenterSteps), stepId ?? scenarioId, token);
            var plain = MailHtml.Plain(body);
            // The plain text is cut to 1200 characters plus an ellipsis, so 1500 characters of
            // text are shown as the first 1200 and "…".
            var frame = new CampaignFrame(stepId, stepId is null ? "Wstęp" : steps[stepId].Title,
                plain.Length > 1200 ? plain[..1200] + "…" : plain);
            // Back drops the last two frames and adds the re-read one, so with frames intro, A and
            // B, back re-reads A and the trail becomes intro and A.
            trail = request.Operation == "back"
                ? [.. trail[..^2], frame]
                : [.. trail, frame];
            // A restart gets a new 32-hex-digit token and no start time. Otherwise the token
            // stays, and Started is set on the first answer or back.
            nextState = restart
                ? new(Guid.NewGuid().ToString("N"), clientPath, clientVersion, clientContact, scenarioVersion, treeVersion,
                      null, trail) { Campaign = id }
                : currentState! with { Trail = trail, Started = currentState.Started ?? DateTimeOffset.UtcNow };
            var mobile = contact.GetValueOrDefault("komorka");
            // The mobile number is used when it is not blank, then the telephone, and otherwise an
            // empty string.
            var phone = !string.IsNullOrWhiteSpace(mobile)
                ? mobile
                : contact.GetValueOrDefault("telefon") ?? "";
            // A missing or non-numeric client status becomes 0.
            var callClient = new CallCenterCampaignClient(clientPath, CampaignContactName(contact), phone,
                int.TryParse(client.GetValueOrDefault("status"), out var outcome) ? outcome : 0);
            // The steps offered next are the children of the current step, or of "0" at the
            // introduction. Elapsed seconds are clamped at 0 and truncated, so 12.9 seconds
            // becomes 12.
            return new CallCenterCampaignResult(opening, null, null, callClient,
                new(stepId, body, OrderedSteps(steps.Values.Where(step => step.Parent == (stepId ?? "0")))),
                nextState.Token, null, null, null, null, null, null, null, null, nextState.Started is null,
                null, false, false, false, false, null, null, null,
                nextState.Started is null ? null : (long)Math.Max(0,
                    (DateTimeOffset.UtcNow - nextState.Started.Value).TotalSeconds));
        }
    }
}
