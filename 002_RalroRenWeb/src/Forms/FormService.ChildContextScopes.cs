/*
 * Nested helper classes of FormService that hold captured state for child-record actions: the
 * caller sets their public fields, and their small methods (key predicates, guard checks, host
 * invocations and record reads) use that state. Scopes reach one another through `outer` fields,
 * so ChildActionHostCall gets the request, lease, connection and transaction through its run and
 * that run's outer scope. ReferenceChildScope compares the current catalog, form config and script
 * hashes with stored snapshots before it authorizes. SmsContactScope and AssistantContactScope run
 * permission and access checks on the connection and transaction they are given before they read a
 * database row.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;
using RalroRen.Web.Navigation;
using RalroRen.Web.Printing;
using Microsoft.Extensions.Logging;
using System.Xml.Linq;
using Microsoft.Extensions.Caching.Memory;
using System.Linq;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private sealed partial class ChildActionHostCall
    {
        /// <summary>
        /// Gives access to the input flow, the prepared script, the action and the outer request
        /// that the methods below read.
        /// </summary>
        public ChildActionRun run;

        public RalroRen.Web.Navigation.NavigationPascalHost host;

        public RalroRen.Web.Pascal.PascalExecutionContext context;

        public DbConnection c;

        public DbTransaction tx;

        public ConnectionInfo info;

        public CancellationToken token;

        /// <summary>
        /// Tries the host's async path first and awaits it when offered; otherwise invokes
        /// synchronously. If that raises NavigationInputRequired and the input kind is "settings"
        /// or "reference-data", or the flow already has a committed segment, it waits for the
        /// user's reply through the flow, stages it on the host and invokes once more. Any other
        /// input request propagates, as does an input request from the retried Invoke, because the
        /// retry is not guarded.
        /// </summary>
        internal async ValueTask<object> InvokeAsync(string name, IReadOnlyList<object> args)
        {
            ValueTask<object> task;
            if (host.TryInvokeAsync(name, args, out task))
            {
                object result = await task;
                return result;
            }
            try
            {
                return host.Invoke(name, args);
            }
            catch (RalroRen.Web.Navigation.NavigationInputRequired input) when (input.Input.Kind is "settings" or "reference-data" || run.flow.HasCommittedSegment)
            {
                string reply = await run.flow.Wait(input.Input);
                host.StageInputReply(input.Input, reply);
                return host.Invoke(name, args);
            }
        }

        /// <summary>
        /// Passes the handler two arguments: the selected ids joined with ';' and an empty string.
        /// For example, ids "4" and "9" become "4;9".
        /// </summary>
        internal Task<string> ExecuteSelectionAsync() => RalroRen.Web.Navigation.SourceListInvocation.ExecuteAsync(run.prepared, run.action.Handler, context, [String.Join(';', run.outer.request.SelectedIds), ""]).AsTask();

    }

    private sealed class CellTextScope
    {
        public int index;

        /// <summary>
        /// index must lie inside row. Invariant culture keeps a decimal such as 1.5 as "1.5"
        /// whatever the thread culture, and a null cell gives an empty string.
        /// </summary>
        internal string CellText(IReadOnlyList<object> row) => Convert.ToString(row[index], CultureInfo.InvariantCulture);

    }

    private sealed class VisibleIdScope
    {
        public HashSet<string> visibleIds;

        /// <summary>
        /// Throws a 404 ApiException when the id is not in the set. Matching follows the comparer
        /// the set was built with.
        /// </summary>
        internal void RequireVisible(string id)
        {
            if (!visibleIds.Contains(id))
                throw new RalroRen.Web.Database.ApiException(404, "child_record_scope", "Pierwsza pozycja nie należy do bieżącego szkicu.");
        }
    }

    private sealed class NamedCellScope
    {
        public IReadOnlyList<object> row;

        /// <summary>
        /// Pairs the given name with the invariant-culture text of row[i].
        /// </summary>
        internal (string Name, string Value) NamedCell(string name, int i) => (name, Convert.ToString(row[i], CultureInfo.InvariantCulture));
    }

    private sealed class ChildRowScope
    {
        public Dictionary<string, string> parent;

        public FormService.ChildActionHostCall outer;

        /// <summary>
        /// Blocks the calling thread until the async child-row check completes. It takes the
        /// source, record id, connection, transaction, info and token through the outer chain and
        /// the parent value from the lease context. GetAwaiter().GetResult() rethrows the check's
        /// exception directly rather than wrapping it in an AggregateException.
        /// </summary>
        internal void RequireChildRow(string id) => outer.run.outer.service.RequireChildRowAsync(outer.run.outer.source, outer.run.outer.scope.RecordId, id, parent, outer.c, outer.tx, outer.info, outer.token, SourceNavigationFormIdentity.ParentValue(outer.run.outer.lease.Context)).GetAwaiter().GetResult();
    }

    private sealed class ChildContextScope
    {
        public ChildContextRequest request;

        public FormService service;

        public string module;

        public string key;

        public Func<NavigationContextAction, bool> matchesRequest;

        /// <summary>
        /// Compares keys with ordinal, case-sensitive string equality.
        /// </summary>
        internal bool MatchesRequest(RalroRen.Web.Navigation.NavigationContextAction a) => a.Key == request.Key;

    }

    private sealed class ReferenceChildScope
    {
        public SourceReferenceChildWork work;

        public FormSessions.Lease lease;

        public CancellationToken token;

        public LegacyFormShowTable source;

        public string expectedXml;

        public RalroRen.Web.Navigation.NavigationContextAction action;

        public IReadOnlyDictionary<string, string> expectedScripts;

        public FormService.ChildSourcePending pendingWrite;

        public string expectedRows;

        public FormService.ChildContextScope outer;

        /// <summary>
        /// Returns false as soon as the token or the flow is cancelled. Otherwise it reloads the
        /// layout and finds the show table with the same source identity; SingleOrDefault throws if
        /// more than one matches. It then compares the training XML and the whole form config, both
        /// serialized without formatting, against the lease plan, and finally re-prepares the
        /// script for the handler so its hashes can be checked.
        /// </summary>
        internal bool IsSourceCurrent()
        {
            if (token.IsCancellationRequested || work.Flow.IsCanceled)
                return false;
            LegacyFormShowTable candidate = new LegacyFormLayoutCatalog(outer.service._catalog).Get(outer.module, outer.key).ShowTables.SingleOrDefault(s => s.SourceIdentity == source.SourceIdentity);
            if (candidate is null || ChildTrainingXml(candidate) != expectedXml || outer.service._catalog.ReadFormConfig(outer.service._catalog.Get(outer.module, outer.key)).ToString(SaveOptions.DisableFormatting) != lease.Plan.Source.ToString(SaveOptions.DisableFormatting))
                return false;
            PascalPreparedScript prepared = outer.service._pascal.WithHostCapabilities(NavigationPascalHost.Capabilities).Prepare(outer.service._catalog.ResolveScript(outer.module, SourceChildMenuActions.Script(candidate)), [action.Handler]).ForHooks([action.Handler]);
            // Equal counts, plus every expected key matching, means both maps hold exactly the
            // same keys and hashes. For example, expected {a:h1} against prepared {a:h1, b:h2}
            // fails on count, and expected {a:h1} against prepared {a:h9} fails on the value.
            return expectedScripts.Count == prepared.SourceHashes.Count && expectedScripts.All(p => prepared.SourceHashes.GetValueOrDefault(p.Key) == p.Value);
        }

        internal async Task AuthorizeAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken cancel)
        {
            // A pending write records the parent version and a hash of the parent values. If
            // either differs from the lease now, it throws 409 before any database authorization
            // runs.
            if (pendingWrite is not null && (pendingWrite.ParentVersion != lease.Version || pendingWrite.ParentValues != ChildReferenceHash(lease.Context.Values)))
                throw new RalroRen.Web.Database.ApiException(409, "child_reference_parent_changed", "Zmieniono dane formularza importu kursów.");
            await outer.service.AuthorizeChildReferenceAsync(lease, source, outer.request, action, work.ReadOnly, expectedRows, c, tx, info, cancel);
        }

    }

    private sealed class SmsContactScope
    {
        public FormService service;

        public RalroRen.Web.Licensing.LicenseStatus license;

        public FormSessions.Lease lease;

        public LegacyFormShowTable source;

        public RalroRen.Web.Navigation.NavigationContextAction action;

        public string id;

        public Func<NavigationContextAction, bool> matchesAction;

        /// <summary>
        /// Checks run in order: program access, parent values, permission context, a rebuilt action
        /// that must be visible and supported, table read access, then that the child row belongs
        /// to this parent record. Only after those does it read the recipient row.
        /// </summary>
        internal async Task<NavigationContextResult> OpenContactAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken token)
        {
            SourceFormProgramAccess.Require(service._configuration, service._programs, license, lease.Scope.Module, "dk_massms_pr");
            Dictionary<string, string> parent = await service.ChildParentAsync(lease, source, c, tx, info, token);
            NavigationPermissionContext scope = await service._database.GetNavigationPermissionContextAsync(c, tx, info, token, action.Conditions, "dk_massms_pr");
            // Single throws if the action key is no longer among the rebuilt child actions, or
            // appears more than once.
            NavigationContextAction current = NavigationContextMenus.Context(ChildActions(lease, source), license, scope).Single(item => item.Key == action.Key);
            if (!current.Visible || !current.Supported)
                throw new RalroRen.Web.Database.ApiException(403, "sms_contact_access", "Bieżąca sesja nie może otworzyć kontaktu odbiorcy SMS.");
            service._database.RequireTableReadAccess("dk_massms_pr");
            await service.RequireChildRowAsync(source, lease.Scope.RecordId, id, parent, c, tx, info, token);
            var row = await FormService.ReadRecord(c, tx, info.Database, "dk_massms_pr", id, false, token);
            string physical = row?.GetValueOrDefault("idf");
            // A missing row, a missing idf or an invalid physical id yields an informational
            // message instead of an error, and nothing is opened.
            if (physical is null || !SourceListRow.ValidPhysical(physical))
                return new NavigationContextResult(true, false, [new PascalMessage("info", "Odbiorca nie ma powiązanego kontaktu.")], null, null);
            await service._database.RequireTableAllowedAsync(CampaignContact, token);
            service._database.RequireTableReadAccess(CampaignContact);
            // Record-level check on the contact table for the resolved physical id. It runs after
            // the table-level allow and read checks.
            if (!PascalPermissionScope.Check(6, CampaignContact, physical))
                throw new RalroRen.Web.Database.ApiException(403, "sms_contact_access", "Bieżące konto nie może odczytać kontaktu odbiorcy SMS.");
            // The result carries no messages; OpenRequested reports what OpenTrainingContactAsync
            // returned.
            return new NavigationContextResult(true, false, Array.Empty<PascalMessage>(), null, null)
                { OpenRequested = await service.OpenTrainingContactAsync(lease.Scope, physical, c, tx, info, license, token) };
        }

        internal bool MatchesAction(RalroRen.Web.Navigation.NavigationContextAction item) => item.Key == action.Key;
    }

    private sealed class AssistantContactScope
    {
        public RalroRen.Web.Database.GlobalSearchRow contact;

        public RalroRen.Web.Database.DatabaseStatus status;

        public FormService service;

        public string link;

        public string prefix;

        public Func<FormField, bool> exposedField;

        internal async Task<IReadOnlyDictionary<string, string>> ReadContactAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken token)
        {
            // Only a record from the company table is accepted; the error is flagged as a user
            // notice.
            if (contact.Form.Table != AssistantCompany.Table)
                throw new RalroRen.Web.Database.ApiException(422, "assistant_contact", "Wybierz kontrahenta z danych kontaktowych.") { IsUserNotice = true };
            FormSessionScope scope = FormSessionScope.From(status, contact.Form.Module, contact.Form.Key, contact.Id);
            await service._database.RequireFormScopeAsync(c, tx, info, contact.Form.Module, contact.Form.Key, contact.Id, scope, token);
            service._database.RequireTableReadAccess(contact.Form.Table);
            await service._database.RequireTableAllowedAsync(contact.Form.Table, token);
            IReadOnlyList<Column> columns = await Columns(c, tx, info.Database, contact.Form.Table, token);
            var allowed = contact.Form.Fields.Where(field => field.Persist && SourcePrivateFields.Expose(contact.Form, field.Name)).Select(field => field.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            string[] fields = AssistantContactFields.Where(field => allowed.Contains(field) && columns.Any(column => column.Name == field)).ToArray();
            if (fields.Length == 0)
                throw MissingAssistantContact();
            string table = DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(contact.Form.Table);
            // Each soft-delete filter is added only when its column exists, so tables without
            // row_status or visdel still query. COALESCE treats NULL as 0, which keeps the row.
            string rowStatus = columns.Any(column => column.Name == "row_status") ? " AND COALESCE(row_status,0)=0" : "", deleted = columns.Any(column => column.Name == "visdel") ? " AND COALESCE(visdel,0)=0" : "";
            // Table and column names go through DatabaseSession.Identifier, the id is bound as a
            // parameter, and the command timeout is 30.
            await using DbCommand command = BusinessDb.Command("SELECT " + String.Join(',', fields.Select(DatabaseSession.Identifier)) + " FROM " + table + " WHERE id=@id" + rowStatus + deleted, c, tx, 30);
            BusinessDb.AddWithValue(command.Parameters, "@id", contact.Id);
            await using DbDataReader reader = await command.ExecuteReaderAsync(token);
            if (!await reader.ReadAsync(token))
                throw MissingAssistantContact();
            // The link key maps to the contact id. Field values are stored under prefix plus field
            // name, so prefix "k_" with field "nazwa" gives "k_nazwa", and blank values are
            // dropped.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [link] = contact.Id };
            for (int i = 0; i < fields.Length; i++)
            {
                string value = SqlTextValue.Value(reader.GetValue(i), "wartość tekstowa SQL", "database_text_encoding");
                if (!String.IsNullOrWhiteSpace(value))
                    values[prefix + fields[i]] = value;
            }
            // At least one of nazwa or nazwisko must be non-blank, or the contact counts as
            // missing.
            if (!values.ContainsKey(prefix + "nazwa") && !values.ContainsKey(prefix + "nazwisko"))
                throw MissingAssistantContact();
            return values;
        }

    }

    private sealed class ChildActionScope
    {
        public ChildContextRequest request;

        public FormService service;

        internal FormService Service => service;

        public FormSessions.Lease lease;

        public LegacyFormShowTable source;

        public FormSessionScope scope;

        public SourceReferenceChildReply referenceReply;

        public Func<Dictionary<string, string>, bool> notOwned;

        internal bool MatchesRequest(RalroRen.Web.Navigation.NavigationContextAction a) => a.Key == request.Key;

        /// <summary>
        /// True when SourceInspectionStatusActions does not count the row as owned by the current
        /// scope's record.
        /// </summary>
        internal bool NotOwned(Dictionary<string, string> row) => !SourceInspectionStatusActions.Owns(scope.RecordId, row);

    }

    private sealed partial class ChildActionRun
    {
        public NavigationContextAction action;

        public SourceFormDraft purchaseDraft;

        public IReadOnlyList<NavigationContextAction> actions;

        public ChildSourcePending pending;

        public SourceDocumentDraft draftTable;

        public string fingerprint;

        public RalroRen.Web.Pascal.PascalPreparedScript prepared;

        public ChildPreviewEntry previewEntry;

        public bool markproPosition;

        public IReadOnlyList<ChildRecordReturn> dialogs;

        public bool markproPartial;

        /// <summary>
        /// Input flow that ChildActionHostCall.InvokeAsync waits on when a script asks for user
        /// input.
        /// </summary>
        public SourceListInputFlow flow;

        public List<string> answers;

        public bool purchaseAction;

        public SourceRuntimeBuffers buffers;

        public SourceHttpEffects httpEffects;

        public SourceMenuSchema schema;

        public AfterAddParentSave receiptParentSave;

        public SourceRuntimeBuffers openBuffers;

        public RalroRen.Web.Pascal.PascalExecutionContext boundParentContext;

        public RalroRen.Web.Pascal.PascalExecutionContext receiptParentContext;

        public SourcePrintHost print;

        public bool parentControlsChanged;

        public InvoiceDraftSnapshot refreshedInvoiceDraft;

        public IReadOnlyList<Dictionary<string, string>> refreshedInvoiceRows;

        public bool draftReceiptReady;

        public string parentSqlVersion;

        public string issuedFlowToken;

        public string xml;

        public RalroRen.Web.Pascal.PascalExecutionContext selectionParentContext;

        public IReadOnlyList<SourceScannerCall> scanners;

        public ChildListState changedState;

        public bool retainFlow;

        public FormService.ChildActionScope outer;

        internal FormService.ChildActionScope OpenState => outer;

        public Func<NavigationContextAction, bool> matchesAction;

        public Func<string, bool> missingRow;

        public Func<KeyValuePair<string, string>, bool> changedFromOwner;

        public Func<KeyValuePair<string, string>, bool> changedFromPending;

        public Func<bool> hasReceiptSave;

        internal bool MatchesAction(RalroRen.Web.Navigation.NavigationContextAction a) => a.Key == action.Key;

        /// <summary>
        /// A negative index means the draft has no such row. long.Parse throws on non-numeric or
        /// out-of-range ids instead of returning false.
        /// </summary>
        internal bool IsMissingRow(string id) => FormService.SourceDraftRowIndex(draftTable, long.Parse(id, CultureInfo.InvariantCulture)) < 0;

        /// <summary>
        /// True when the owner's hash differs or the key is absent, because GetValueOrDefault
        /// yields null and null never equals a non-null value.
        /// </summary>
        internal bool ChangedFromOwner(KeyValuePair<string, string> pair) => previewEntry.Owner.Sources.GetValueOrDefault(pair.Key) != pair.Value;

        /// <summary>
        /// Same comparison against the scripts stored on the pending write.
        /// </summary>
        internal bool ChangedFromPending(System.Collections.Generic.KeyValuePair<string, string> p) => this.pending.Scripts.GetValueOrDefault(p.Key) != p.Value;

        internal bool HasReceiptSave() => receiptParentSave is not null;

    }
}
