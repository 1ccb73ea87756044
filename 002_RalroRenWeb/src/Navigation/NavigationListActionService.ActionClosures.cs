/*
 * Closure classes for NavigationListActionService's list actions, each keeping the state one
 * callback needs in fields and exposing that callback as a method, so it can be handed out as a
 * delegate. HostClosure is the hub: it holds a SessionClosure with the connection, transaction,
 * connection info, user scope and token of one request, and most other closures reach that through
 * their `callbacks` or `list` fields and then through `aifw`. Several closures store a delegate to
 * one of their own methods in a field on first use, so later calls pass the same delegate
 * instance. Synchronous methods here wait on async checks with GetAwaiter().GetResult(), so a
 * failed check surfaces as the exception thrown by that method. Checks fail with ApiException,
 * which carries a status (403, 409 or 422) and an error code.
 */
namespace RalroRen.Web.Navigation;

using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;
using RalroRen.Web.Columns;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using RalroRen.Web.Programs;

public sealed partial class NavigationListActionService
{
    /// <summary>
    /// Runs the action's prepared script for a list inside the authorized-script wrapper and
    /// returns the messages the script produced.
    /// </summary>
    sealed class ScriptClosure
    {
        public MeteorytDesktop.Web.Pascal.PascalPreparedScript
            script;
        public NavigationListActionService.axp list;
        /// <summary>
        /// Starts null and is set on the first RunAuthorizedAsync to a delegate for
        /// ExecuteScriptAsync, so later runs on this instance reuse the same delegate.
        /// </summary>
        public
            System.Func<System.Data.Common.DbConnection,
                System.Data.Common.DbTransaction,
                MeteorytDesktop.Web.Database.ConnectionInfo,
                MeteorytDesktop.Web.Forms.FormSessionScope,
                System.Threading.CancellationToken,
                System.Threading.Tasks.Task<MeteorytDesktop.Web.Pascal
                    .PascalMessage[]>> authorizedScript;

        /// <summary>
        /// Passes the list's definition, action, request panels and scope to
        /// AuthorizedListScriptAsync, together with an empty string array and ExecuteScriptAsync as
        /// the body to run. The wrapper, not this method, decides when and whether the body runs,
        /// and the two trailing false flags are passed through unchanged.
        /// </summary>
        public System.Threading.Tasks.Task
            <MeteorytDesktop.Web.Pascal.PascalMessage[]> RunAuthorizedAsync(System.
                Data.Common.DbConnection c,
                System.Data.Common.DbTransaction tx,
                MeteorytDesktop.Web.Database.ConnectionInfo info,
                System.Threading.CancellationToken token)
        {
            return this.list.aifw.ocs.AuthorizedListScriptAsync<
                MeteorytDesktop.Web.Pascal.PascalMessage[]>(c, tx, info,
                this.list.definition, this.list.action,
                System.Array.Empty<string>(), this.list.request.Panels, this.list.scope,
                authorizedScript ?? (authorizedScript =
                    new System.Func<System.Data.Common.DbConnection,
                        System.Data.Common.DbTransaction,
                        MeteorytDesktop.Web.Database.ConnectionInfo,
                        MeteorytDesktop.Web.Forms.FormSessionScope,
                        System.Threading.CancellationToken,
                        System.Threading.Tasks.Task<MeteorytDesktop.Web
                            .Pascal.PascalMessage[]>>(this.ExecuteScriptAsync)), token,
                false,
                false);
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task, so all of its work happens
        /// before the caller's first await.
        /// </summary>
        public System.Threading.Tasks.Task
            <MeteorytDesktop.Web.Pascal.PascalMessage[]> ExecuteScriptAsync(System.
                Data.Common.DbConnection a,
                System.Data.Common.DbTransaction b,
                MeteorytDesktop.Web.Database.ConnectionInfo c,
                MeteorytDesktop.Web.Forms.FormSessionScope current,
                System.Threading.CancellationToken cancel)
        {
            // The confirmation callback runs before any context is built, so an exception from it
            // stops the action before the script starts.
            this.list.requireConfirmation?.Invoke();
            // The login identity is taken from the scope the wrapper passes in (`current`), not
            // from the list's own scope field, and the parameter dictionary starts empty.
            MeteorytDesktop.Web.Pascal.PascalExecutionContext context =
 new MeteorytDesktop.Web.Pascal.PascalExecutionContext(new
                            System.Collections.Generic.Dictionary<string,
                        string>(), "0", this.list.definition.Table,
                    "List")
                {
                    LoginIdentity =
 new MeteorytDesktop.Web.Pascal.PascalLoginIdentity(current.UserId, current
                                                                       .BranchId),
                    Cancellation = cancel
                };
            // The context's host handles the script's host calls, and it records whether the
            // script made the call that sets `Requested`.
            SourceGoogleCalendarLogout host = new SourceGoogleCalendarLogout(context);
            context.Host = host;
            // The handler receives a single argument, an empty string.
            this.script.Execute(this.list.action.Handler, context,
                                new object[] {""});
            // If the script finished without making that request, the run fails, and any messages
            // it collected are dropped.
            if (!host.Requested)
                throw SourceGoogleCalendarLogout.Invalid();
            // The messages gathered in the context during Execute are copied into a new array.
            return System.Threading.Tasks.Task.FromResult <MeteorytDesktop.Web.Pascal.PascalMessage[]>(context.Messages.ToArray());
        }
    }

    /// <summary>
    /// Gate that must pass before a list is printed, built from the source print form and the host
    /// callbacks that hold the session.
    /// </summary>
    sealed class PrintAccessClosure
    {
        public MeteorytDesktop.Web.Forms.XmlForm printForm;
        public NavigationListActionService.HostClosure callbacks;

        /// <summary>
        /// Refuses with 403 list_print_disabled when there is no print form, when the list's
        /// actions lack "print" under default string equality, or when any standard button named
        /// "print" is hidden or disabled. For example, a "print" button with Enabled=true and
        /// Hidden=false passes, while Hidden=true fails even though it is enabled. Only after these
        /// local checks pass is the application-wide print check awaited on the session's
        /// connection and transaction.
        /// </summary>
        public void RequirePrintAllowed()
        {
            if (this.printForm == null ||
                !System.Linq.Enumerable.Contains(this.callbacks.session.list
                                                     .definition.Actions,
                    "print") ||
                System.Linq.Enumerable.Any(this.printForm.StandardButtons,
                                           new
                                               System.Func<MeteorytDesktop.
                                                   Web.Forms.
                                                   LegacyStandardButton, bool>((
                                               MeteorytDesktop.Web.Forms.
                                                   LegacyStandardButton button) =>
                                           {
                                               return button.Name ==
                                                   "print" &&
                                                   (button.Hidden ||
                                                       !button.Enabled);
                                           })))
                throw new MeteorytDesktop.Web.Database.ApiException(403,
                    "list_print_disabled",
                    "Źródłowa lista lub formularz wyłącza drukowanie.",
                    null);
            this.callbacks.session.list.aifw.ocs
                .RequireApplicationPrintAsync(this.callbacks.session.connection,
                                              this.callbacks.session.transaction,
                                              this.callbacks.session.info,
                                              this.callbacks.session.token)
                .GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Wraps an XML element so "is this key mapped" can be passed as a predicate.
    /// </summary>
    sealed class SmsTableClosure
    {
        public System.Xml.Linq.XElement smsTable;

        /// <summary>
        /// Returns true when no `field` element at any depth under smsTable has a `name` attribute
        /// equal to k, compared case-sensitively. For example, with &lt;field name="phone"/&gt;
        /// present, "phone" gives false and "body" gives true. A field with no `name` attribute
        /// casts to null, so it matches only a null k.
        /// </summary>
        public bool IsUnmappedField(string k)
        {
            return !System.Linq.Enumerable.Any(this.smsTable
                                                   .Descendants((
                                                   System.Xml.Linq.
                                                       XName)"field"), new
                                                   System.Func<System.Xml
                                                       .Linq.XElement,
                                                       bool>((System.Xml.
                                                      Linq.XElement f) =>
                {
                    return (string)
                            f
                               .Attribute((
                                              System.Xml.Linq.
                                              XName)
                                          "name") ==
                        k;
                }));
        }
    }

    /// <summary>
    /// Re-checks, just before an install action proceeds, that the action's source is still the one
    /// the user opened.
    /// </summary>
    sealed class InstallSourceClosure
    {
        public MeteorytDesktop.Web.Licensing.LicenseStatus
            license;
        public NavigationListActionService.axp list;

        /// <summary>
        /// Runs confirmation first, then the source-window check, then re-reads the current
        /// navigation item. It throws 409 list_source_changed unless that item has the same source
        /// as the stored definition and a freshly prepared script reports hook-search status
        /// exactly "missing-in-uses" for the handler, so any other status fails.
        /// </summary>
        public void RequireUnchangedSource()
        {
            this.list.requireConfirmation?.Invoke();
            this.list.aifw.ocs
                .RequireCurrentSourceListWindow(this.list.definition,
                                                this.list.threadWindow);
            NavigationItem current = this.list.readCurrent();
            if (!NavigationCatalog
                   .SameSource(this.list.definition,
                               current) || this.list.aifw
                                               .PrepareScript(current,
                                                              this.list
                                                                  .action
                                                              .Handler,
                                                              this.license)
                                               .DescribeHookSearch(this.list
                                                              .action
                                                              .Handler)
                                               .Status != "missing-in-uses")
                throw new MeteorytDesktop.Web.Database.ApiException(409,
                    "list_source_changed",
                    "Źródło akcji instalacji zmieniło się. Otwórz opcję ponownie.",
                    null);
        }
    }

    /// <summary>
    /// Bundles one request's connection, transaction, connection info, user scope and token, which
    /// the other closures read through `session`.
    /// </summary>
    sealed class SessionClosure
    {
        public MeteorytDesktop.Web.Forms.FormSessionScope
            current;
        public System.Threading.CancellationToken
            token;
        public System.Data.Common.DbConnection
            connection;
        public System.Data.Common.DbTransaction
            transaction;
        public MeteorytDesktop.Web.Database.ConnectionInfo
            info;
        public NavigationListActionService.axp list;
        public
            System.Func<System.Threading.CancellationToken,
                MeteorytDesktop.Web.Pascal.PascalExecutionContext>
            contextFactory;

        /// <summary>
        /// Builds a context like the one in ScriptClosure, but it also sends entry failures to
        /// ErrorPascalInvocations.Attach and uses the cancellation given by the caller rather than
        /// the `token` field.
        /// </summary>
        public MeteorytDesktop.Web.Pascal.PascalExecutionContext
            CreateContext(System.Threading.CancellationToken cancellation)
        {
            return new
                MeteorytDesktop.Web.Pascal.PascalExecutionContext(new
                    System.Collections.Generic.Dictionary<string,
                    string>(), "0", this.list.definition.Table,
                    "List")
                {
                    LoginIdentity =
                        new MeteorytDesktop.Web.Pascal.PascalLoginIdentity(
                            this.current.UserId, this.current.BranchId),
                    EntryFailureObserver = (System.Action<System.Exception,
                            MeteorytDesktop.Web.Pascal.PascalHookSignature,
                            System.Collections.Generic.
                                IReadOnlyList<object>>)(
                        MeteorytDesktop.Web.Diagnostics.
                        ErrorPascalInvocations.Attach),
                    Cancellation = cancellation
                };
        }
    }

    /// <summary>
    /// Per-run state behind the script host's callbacks: dialog replay position, lazily built
    /// record copier, stock-draft state and cached form filter, all tied to one session.
    /// </summary>
    sealed class HostClosure
    {
        public MeteorytDesktop.Web.Licensing.LicenseStatus
            license;
        public NavigationPascalHost host;
        public MeteorytDesktop.Web.Pascal.PascalExecutionContext
            context;
        public SourceListAssignment assignment;
        /// <summary>
        /// Index of the next recorded dialog in list.dialogs that OpenRecord will replay; it only
        /// moves forward.
        /// </summary>
        public int dialogIndex;
        /// <summary>
        /// Null until the first CopyRecord succeeds in building it, then reused for every later
        /// copy in this run.
        /// </summary>
        public NavigationRecordCopies copies;
        /// <summary>
        /// Audit value captured when the copier is built; it may stay set even if building the
        /// copier then fails.
        /// </summary>
        public System.Nullable<long> copyAudit;
        public
            MeteorytDesktop.Web.Forms.SourceSelectedRowsWritePolicy
            copyWrites;
        /// <summary>
        /// Null until OpenStockDraft succeeds; once set, any further OpenStockDraft call fails.
        /// </summary>
        public string stockDefaults;
        public NavigationStockDocument stock;
        public NavigationWarehouseRepair repair;
        public NavigationListActionService.SessionClosure session;
        /// <summary>
        /// Cached delegate to AllowsForm, created by the first CopyRecord.
        /// </summary>
        public System.Func<MeteorytDesktop.Web.Forms.XmlForm, bool>
            formFilter;

        /// <summary>
        /// Refuses with 403 menu_schema_access if the license is read-only, if the host's
        /// LoginUserStatus is not zero, or if PascalPermissionScope.Check with level 2 fails for
        /// the table. The status is converted with the invariant culture, so 0, "0" and null (which
        /// Convert.ToDecimal turns into zero) all pass. These three checks come first, so they
        /// decide the error before the program-access and table-allowed checks run.
        /// </summary>
        public async System.Threading.Tasks.Task RequireSchemaChangeAsync(string table)
        {
            if (this.license.ReadOnly ||
                System.Convert.ToDecimal(this.host.Invoke(
                                            "LoginUserStatus",
                                            System.Array.Empty<object>()),
                                        System.Globalization.
                                            CultureInfo
                                            .InvariantCulture) !=
                decimal.Zero ||
                !MeteorytDesktop.Web.Database.PascalPermissionScope.Check(this
                   .context, 2, table, "0"))
                throw new MeteorytDesktop.Web.Database.ApiException(403,
                    "menu_schema_access",
                    "Migracja wymaga administratora i prawa zmiany docelowej tabeli.",
                    null);
            MeteorytDesktop.Web.Forms.SourceFormProgramAccess.Require(this
                    .session.list
                    .aifw.oct,
                this.session.list.aifw.ocw,
                this.license, this.session.list.module,
                [table]);
            await this.session.list.aifw.ocs.RequireTableAllowedAsync(table,
                this.session.token, true);
        }

        /// <summary>
        /// Requires `assignment` to be set; the session's connection, transaction, info and token
        /// are added to the call.
        /// </summary>
        public string
            ChooseAssignment(System.Collections.Generic
                 .IReadOnlyList<object> arguments,
                 System.Func<NavigationInput, string> answer)
        {
            return this.assignment.Choose(this.session.connection,
                this.session.transaction, this.session.info,
                arguments, answer,
                this.session.token);
        }

        /// <summary>
        /// Either replays a dialog result recorded on an earlier pass or stops the script to ask
        /// for a record to be opened. Arguments are first turned into invariant strings, so (12m,
        /// "abc") becomes ["12", "abc"] and a null argument becomes "".
        /// </summary>
        public object
            OpenRecord(System.Collections.Generic.
                IReadOnlyList<object> arguments)
        {
            string[] values =
 System.Linq.Enumerable.
                           ToArray <string>(System.Linq.Enumerable.Select<object, string>((
                                                System.Collections.Generic.
                                                    IEnumerable<object>)
                                            arguments, new
                                                System.Func<object, string>((
                                                    object value) =>
                                            {
                                                return System.Convert
                                                            .ToString(value,
                                                        System.Globalization.
                                                            CultureInfo
                                                            .InvariantCulture) ??
                                                        "";
                                            })));
            // Replay happens only while recorded dialogs remain; when dialogIndex equals the
            // count, the call falls through to a new open request.
            if (this.dialogIndex < this.session.list.dialogs.Count)
            {
                NavigationListActionService.RecordDialogReturn dialog =
 this.session.list
                        .dialogs[this.dialogIndex++];
                // The recorded arguments must match element by element and in the same length.
                // Otherwise the script's inputs have shifted since recording and the run fails
                // with 409 list_dialog_changed.
                if (!System.Linq.Enumerable.SequenceEqual <string>((
                        System.Collections.Generic.IEnumerable<string>)dialog
                       .Arguments, (
                        System.Collections.Generic.IEnumerable<string>)values))
                    throw new MeteorytDesktop.Web.Database.ApiException(409,
                        "list_dialog_changed",
                        "Zmieniły się parametry otwieranego rekordu. Uruchom opcję ponownie.",
                        null);
                // The stored dialog result writes its buffer changes into the host before the
                // record id is returned to the script.
                dialog.Result.Apply(this.host.Buffers);
                return dialog.Result.RecordId;
            }
            // The record target is validated only when the host has already written during this
            // run.
            if (this.host.Wrote)
                this.session.list
                    .aifw.odb.RequireListRecordTargetAsync(this.session.current,
                        values,
                        this.session.connection,
                        this.session.transaction,
                        this.session.info, this.license,
                        this.context,
                        this.session.token).GetAwaiter().GetResult();
            // Host buffers are snapshotted onto the list before throwing, so the state at the
            // moment of the open request is kept for the result.
            this.session.list.openBuffers =
                this.host.Buffers.SnapshotForResult();
            // This exception is the normal way to ask for a record to be opened. InvokeHostAsync
            // catches it only in some cases, and otherwise it propagates to the caller.
            throw new NavigationRecordOpenRequired(values);
        }

        /// <summary>
        /// The first call runs all source checks and builds the copier, and later calls skip
        /// straight to Copy. If any check throws, `copies` stays null, so the next call repeats
        /// every check.
        /// </summary>
        public long
            CopyRecord(string table,
                 string id)
        {
            if (this.copies == null)
            {
                NavigationListActionService.CopyLimitClosure source =
 new NavigationListActionService
                           .CopyLimitClosure();
                source.callbacks = this;
                // The form is looked up by module, table and the key "table:variant" (table
                // "orders" with variant "2" gives "orders:2") and filtered by AllowsForm. No match
                // fails with 422 list_duplicate_form.
                source.form =
 this.session.list
                        .aifw.ocy.ResolveNavigationForm(this.session.list.module,
                             this.session.list.definition.Table,
                            this.session.list.definition.Table + ":" + this.session.list.definition.Variant,
                            this.formFilter ?? (this.formFilter =
                                new
                                    System.Func<MeteorytDesktop.Web.Forms.
                                        XmlForm, bool>(this.AllowsForm))) ?? throw new
                        MeteorytDesktop.Web.Database.ApiException(422,
                            "list_duplicate_form",
                            "Brak jednoznacznego formularza XML kopiowanego rekordu.",
                            null);
                MeteorytDesktop.Web.Forms.SourceRecordForms.RequireSource(
                    source.form,
                    this.session.list.aifw.ocy.ReadConfig(source.form.Module));
                // Copying counts as adding, so it is refused when the list's actions lack "add"
                // (ordinal comparison) or when any standard button of the form matches the
                // axk.ahth.aibu predicate, which is cached in axk.ahvr.
                if (!System.Linq.Enumerable.Contains(this.session.list
                                                         .definition.Actions,
                        "add",
                        System.StringComparer.Ordinal) ||
                    System.Linq.Enumerable.Any(source.form.StandardButtons,
                        NavigationListActionService.axk.ahvr ??
                        (NavigationListActionService.axk.ahvr = new System.Func<MeteorytDesktop.Web.Forms.LegacyStandardButton,
                                bool>(
                                NavigationListActionService.axk.ahth.aibu))))
                    throw new MeteorytDesktop.Web.Database.ApiException(403,
                        "list_duplicate_disabled",
                        "Źródłowa lista lub formularz wyłącza dodawanie rekordów.",
                        null);
                MeteorytDesktop.Web.Forms.SourceFormProgramAccess.Require(
                    this.session.list.aifw
                        .oct,
                    this.session.list.aifw.ocw, this.license,
                    source.form.Module,
                    [source.form.Table]);
                this.session.list.aifw.ocs.RequireImageImportAsync(
                        this.session.connection,
                        this.session.transaction,
                        this.session.info, source.form, this.session.token)
                    .GetAwaiter().GetResult();
                this.copyAudit =
                    MeteorytDesktop.Web.Database.LegacyRecordAudit
                       .CaptureAsync(this.session.connection,
                                     this.session.transaction, this.session.info
                                                                .Database,
                                     false, this.session.token).GetAwaiter()
                       .GetResult();
                // The copier gets the request's selected ids and copyWrites, and it uses
                // CopyLimitClosure.RequireInsert as its insert-limit check.
                this.copies = new
                        MeteorytDesktop.Web.Navigation.NavigationRecordCopies(
                            this.session.connection, this.session.transaction,
                            this.session.info,
                            source.form, this.session.list.request.SelectedIds, this.copyWrites,
                            new System.Action(source.RequireInsert),
                            this.session.token,
                            false);
            }
            return this.copies.Copy(table, id);
        }

        /// <summary>
        /// When ocw is null every form is allowed; otherwise the form's module must be allowed for
        /// the license.
        /// </summary>
        public bool
            AllowsForm(MeteorytDesktop.Web.Forms.XmlForm f)
        {
            return this.session.list.aifw.ocw?.AllowsModule(
                f.Module, this.license, false) ?? true;
        }

        /// <summary>
        /// Accepts a stock draft hand-off once per run and only in the exact shape checked below.
        /// On success it binds the variant, stores the defaults and reports 0 to the script.
        /// </summary>
        public object
            OpenStockDraft(System.Collections.Generic.
                IReadOnlyList<object> arguments)
        {
            NavigationListActionService.aya captured;
            captured.arguments = arguments;
            MeteorytDesktop.Web.Pascal.PascalHostCallSite site =
                this.context.ActiveHostCallSite;
            // Fails if defaults were already stored or there is no active host call site. It also
            // fails for a parent table other than "dk_zamowienia" unless the site is an open
            // reviewed cleanup or a terminal host statement. Finally it fails if odm at position 0
            // is not the parent table, if odm at position 2 is not "0", or if any argument from
            // the fifth onward is a non-empty invariant string; nulls there pass because they
            // convert to "".
            if (this.stockDefaults != null || site == null ||
                (this.stock.ParentTable != "dk_zamowienia" &&
                    !this.stock.ReviewedCleanupOpen(site) &&
                    !this.session.list.prepared.IsTerminalHostStatement(site, site.Routine)) ||
                NavigationListActionService.odm(0, ref captured) != this.stock.ParentTable ||
                NavigationListActionService.odm(2, ref captured) != "0" ||
                System.Linq.Enumerable.Any(System.Linq.Enumerable.Skip(arguments, 4),
                    (object value) => System.Convert.ToString(value,
                        System.Globalization.CultureInfo.InvariantCulture) != ""))
                throw MeteorytDesktop.Web.Forms.SourceDocumentDraft.Failure(
                    "Nieobsługiwane przekazanie szkicu do formularza.");
            // The variant and the defaults come from odm at positions 1 and 3, read only after all
            // checks pass.
            this.stock.BindOpenVariant(NavigationListActionService.odm(1, ref captured));
            this.stockDefaults = NavigationListActionService.odm(3, ref captured);
            this.stock.Opened = true;
            return decimal.Zero;
        }

        public bool
            AllowsDraftForm(MeteorytDesktop.Web.Forms.XmlForm f)
        {
            return this.session.list.aifw.ocw?.AllowsModule(
                f.Module, this.license, false) ?? true;
        }

        public bool
            AllowsCandidateForm(MeteorytDesktop.Web.Forms.XmlForm candidate)
        {
            return this.session.list.aifw.ocw?.AllowsModule(
                candidate.Module, this.license, false) ?? true;
        }

        /// <summary>
        /// Tries the host's async path first. Otherwise it calls Invoke and, in two cases, waits on
        /// the flow and then retries or answers. Any other exception propagates unchanged.
        /// </summary>
        public async
            System.Threading.Tasks.
                ValueTask<object?>
            InvokeHostAsync(string name,
                 System.Collections.Generic
                 .IReadOnlyList<object> args)
        {
            System.Threading.Tasks.ValueTask<object?>
                result;
            if (this.host.TryInvokeAsync(name, args, out result))
                return await result;
            try
            {
                // An input request is resolved here only for kinds "settings" and
                // "reference-data", or for any kind once the flow has a committed segment. The `is
                // ... or ...` pattern binds tighter than `||`.
                return this.host.Invoke(name, args);
            }
            catch
                (NavigationInputRequired
                        input) when (input.Input.Kind is "settings" or
                    "reference-data" ||
                    this.session.list.flow.HasCommittedSegment)
            {
                // The reply is staged into the host and Invoke runs once more. A second input
                // request from that retry is not caught by the clauses below and propagates.
                string reply = await this.session.list
                                              .flow.Wait(input.Input);
                this.host.StageInputReply(input.Input,
                    reply);
                return this.host.Invoke(name, args);
            }
            catch
                (NavigationRecordOpenRequired
                        instruction) when (this.session.list.flow
                                               .HasCommittedSegment ||
                    this.host.Wrote)
            {
                // A record-open request is answered through the flow only after a committed
                // segment or a host write. A null answer becomes "0".
                string answer =
 await this.session.list.flow
                                  .WaitRecord(instruction.Arguments);
                return answer ?? "0";
            }
        }

        /// <summary>
        /// Picks exactly one entry point in fixed precedence: scanner entry, then preview entry,
        /// then assignment, then warehouse repair, and otherwise plain selection.
        /// </summary>
        public
            System.Threading.Tasks.Task<string>
            ExecuteEntryAsync()
        {
            if (this.session.list.scannerEntry == null)
            {
                if (this.session.list.previewEntry == null)
                {
                    if (this.assignment == null)
                    {
                        // Plain selection gets NativeSelectionCsv as a delegate, so the CSV is
                        // built only if the invocation asks for it, plus an empty string argument.
                        if (this.repair == null)
                            return SourceListInvocation.ExecuteSelectionAsync(
                                    this.session.list.prepared,
                                    this.session.list.action.Handler,
                                    this.context,
                                    new System.Func<string>(this.host.NativeSelectionCsv),
                                    "")
                                .AsTask();
                        return this.repair.ExecuteAsync(
                            this.session.list.prepared,
                            this.session.list.action.Handler).AsTask();
                    }
                    return this.assignment.ExecuteAsync(this.context,
                        this.host).AsTask();
                }
                return SourceListInvocation.ExecutePreviewAsync(this.session.
                        list.prepared,
                    this.context,
                    this.session.list.previewEntry.Call);
            }
            // The scanner value is passed to the handler as its only argument.
            return SourceListInvocation.ExecuteAsync(this.session.list.prepared,
                this.session.list.action
                    .Handler,
                this.context,
                new[]
                {
                    this.session.list.scannerEntry.Value
                }).AsTask();
        }
    }

    /// <summary>
    /// Forwards record selection from a menu script to SelectMenuRecords together with the origin
    /// form, invocation text and session objects.
    /// </summary>
    sealed class MenuSelectionClosure
    {
        public MeteorytDesktop.Web.Forms.XmlForm origin;
        public string invocation;
        public NavigationListActionService.HostClosure callbacks;

        public object
            SelectRecords(System.Collections.Generic
                 .IReadOnlyList<object> arguments,
                 bool resultList,
                 System.Func<NavigationInput, string> ask)
        {
            // The continuation cancellation is the thread window collector's token when a window
            // exists, and otherwise the service-wide SourceContinuationCancellation.
            return this.callbacks.session.list
                .aifw.odb.SelectMenuRecords(this.origin, this.callbacks.session.list.scope,
                    this.invocation,
                    this.callbacks.context,
                    arguments, resultList, ask,
                    this.callbacks.session.connection,
                    this.callbacks.session.transaction, this.callbacks.session.info,
                    this.callbacks.license,
                    this.callbacks.session.list.prepared.SourceHashes,
                    this.callbacks.session.list
                                     .threadWindow?.Collector.Cancellation ??
                        this.callbacks.session.list.aifw.ocs
                                   .SourceContinuationCancellation,
                    this.callbacks.session.token);
        }
    }

    /// <summary>
    /// Forwards a row choice together with the host call site that is active when the call is made,
    /// not when the closure was created.
    /// </summary>
    sealed class RowChoiceClosure
    {
        public MeteorytDesktop.Web.Forms.XmlForm origin;
        public NavigationListActionService.HostClosure callbacks;

        public string
            ChooseRow(System.Collections.Generic
                 .IReadOnlyList<object> arguments,
                 System.Func<NavigationInput, string> answer)
        {
            return this.callbacks.session.list.aifw.odb
                       .ChooseListRow(this.origin,
                           this.callbacks.context.ActiveHostCallSite,
                           arguments,
                                      this.callbacks.session.connection,
                           this.callbacks.session.transaction,
                                      this.callbacks.session.info,
                           this.callbacks.license, answer, this
                                          .callbacks.session.token);
        }
    }

    /// <summary>
    /// Insert-limit check handed to the record copier, bound to the copied form's table.
    /// </summary>
    sealed class CopyLimitClosure
    {
        public MeteorytDesktop.Web.Forms.XmlForm form;
        public NavigationListActionService.HostClosure callbacks;

        public void RequireInsert()
        {
            // Restrictions come from ocw when it is set, and otherwise are built from oct and the
            // license's product.
            MeteorytDesktop.Web.Database.LegacyTableLimits.RequireInsertAsync(this
                    .callbacks.session
                    .connection,
                this.callbacks.session.transaction,
                this.callbacks.session.info.Database,
                this.form.Table,
                this.callbacks.session.list.aifw.ocw?.Restrictions ??
                LegacyRestrictions.ForConfiguration(this.callbacks.session.list.aifw.oct,
                    this.callbacks.license.Product, null),
                this.callbacks.license, this.callbacks.session.token, true)
                .GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Insert-limit check plus the audit write for a new record of one form.
    /// </summary>
    sealed class AuditedInsertClosure
    {
        public MeteorytDesktop.Web.Forms.XmlForm form;
        public System.Nullable<long> audit;
        public MeteorytDesktop.Web.Database.ApplicationIdentity
            actor;
        public NavigationListActionService.HostClosure callbacks;

        public void RequireInsert()
        {
            MeteorytDesktop.Web.Database.LegacyTableLimits.RequireInsertAsync(this
                    .callbacks.session
                    .connection,
                this.callbacks.session.transaction,
                this.callbacks.session.info.Database,
                this.form.Table,
                this.callbacks.session.list.aifw.ocw?.Restrictions ??
                LegacyRestrictions.ForConfiguration(this.callbacks.session.list.aifw.oct,
                    this.callbacks.license.Product, null),
                this.callbacks.license, this.callbacks.session.token, true)
                .GetAwaiter().GetResult();
        }

        /// <summary>
        /// Writes the audit entry for the inserted id, formatted with the invariant culture so
        /// 1234567 becomes "1234567" with no grouping, using the list scope's branch and the form's
        /// table and variant.
        /// </summary>
        public void
            RecordInsert(long id)
        {
            MeteorytDesktop.Web.Database.LegacyRecordAudit.RecordAsync(this.callbacks
                       .session
                       .connection,
                       this.callbacks.session.transaction,
                       this.callbacks.session.info.Database, this.audit, this.actor,
                this.callbacks.session.list.scope.BranchId,
                this.form.Table,
                id.ToString(System.Globalization
                               .CultureInfo.InvariantCulture),
                this.form.Variant, true, true,
                this.callbacks.session.token).GetAwaiter()
                .GetResult();
        }
    }

    /// <summary>
    /// Compares current script source hashes against those stored in a pending action.
    /// </summary>
    sealed class PendingSourcesClosure
    {
        public NavigationListActionService service;
        public string module;
        public
            NavigationListActionService.Pending
            pending;
        public System.Func<System.Collections.Generic.KeyValuePair<string,
            string>, bool> sourceChanged;

        /// <summary>
        /// True when the pending action has no entry for the key (the lookup then gives null, which
        /// differs from any hash) or when the stored hash differs. For example, pending {"a":"h1"}
        /// against ("a","h2") or ("b","h1") both give true.
        /// </summary>
        public bool
            SourceChanged(System.Collections.Generic
                 .KeyValuePair<string, string> p)
        {
            return System.Collections.Generic.CollectionExtensions
                   .GetValueOrDefault(this.pending.Sources, p.Key) !=
                p.Value;
        }
    }

    sealed class PendingFilesClosure
    {
        public MeteorytDesktop.Web.Navigation.NavigationItem
            definition;
        public
            MeteorytDesktop.Web.Navigation.NavigationContextAction
            action;
        public
            System.Collections.Generic.List<System.ValueTuple<string, byte[]>>
            data;
        public MeteorytDesktop.Web.Forms.FormSessionScope
            scope;
        public
            NavigationListActionService.PendingSourcesClosure
            sources;
        public
            System.Func<System.ValueTuple<string, byte[]>, string>
            stageFile;

        /// <summary>
        /// Re-validates the script, then stages every uploaded file in order. It returns the staged
        /// values plus one string: the first value for input kind "file", or a JSON array of all
        /// values otherwise, so two staged values "x" and "y" give ["x","y"].
        /// </summary>
        public async
            System.Threading.Tasks.Task<System.ValueTuple<string[], string>>
            StageFilesAsync(System.Data.Common.DbConnection c,
                 System.Data.Common.DbTransaction tx,
                 MeteorytDesktop.Web.Database.ConnectionInfo info,
                 MeteorytDesktop.Web.Forms.FormSessionScope current,
                 System.Threading.CancellationToken token)
        {
            MeteorytDesktop.Web.Licensing.LicenseStatus license =
                await this.sources.service.ocu.StatusAsync(token, false);
            MeteorytDesktop.Web.Forms.SourceFormProgramAccess.Require(
                this.sources.service.oct, this.sources.service.ocw,
                license, this.sources.module,
                [this.definition.Table]);
            MeteorytDesktop.Web.Pascal.PascalPreparedScript script =
                this.sources.service.PrepareScript(this.definition,
                                                   this.action.Handler,
                                                   license);
            // The count check catches added or removed sources, and the per-key check catches
            // changed hashes. Either one fails with 409 list_source_changed.
            if (script.SourceHashes.Count !=
                    this.sources.pending.Sources.Count ||
                System.Linq.Enumerable.Any(script.SourceHashes,
                    this.sources.sourceChanged ?? (this.sources.sourceChanged =
                        new System.Func<System.Collections.Generic.KeyValuePair<string,
                            string>, bool>(this.sources.SourceChanged))))
                throw new MeteorytDesktop.Web.Database.ApiException(409,
                    "list_source_changed",
                    "Skrypt zmienił się. Otwórz opcję ponownie.",
                    null);
            string[] values =
 System.Linq.Enumerable
                       .ToArray <string>(System.Linq.Enumerable.Select(this.data,
                            this.stageFile ?? (this.stageFile = new System.
                                Func<System.ValueTuple<string, byte[]>, string>(this.StageFile))));
            return new System.ValueTuple<string[], string>(values,
                this.sources.pending.InputKind == "file"
                    ? values[0]
                    : System.Text.Json.JsonSerializer.Serialize <string[]>(values,
                        (System.Text.Json.JsonSerializerOptions?)null));
        }

        /// <summary>
        /// Stages one file under the pending action's file session and the given scope, passing its
        /// string and byte array unchanged.
        /// </summary>
        public string
            StageFile(System.ValueTuple<string, byte[]> @file)
        {
            return this.sources.service._listFiles.Stage(this.sources.pending
                        .FileSession,
                this.scope, @file.Item1,
                @file.Item2);
        }
    }

    sealed partial class ListPrintClosure
    {
        /// <summary>
        /// State that list-print callbacks share across one print run. Fields start at their
        /// defaults and are filled as the run proceeds.
        /// </summary>
        public NavigationListActionService service;
        public string module;
        public string menu;
        public string item;
        public MeteorytDesktop.Web.Forms.FormSessionScope
            scope;
        public NavigationItem list;
        public string identity;
        public NavigationPrintTemplate template;
        public NavigationPrintRequest request;
        public MeteorytDesktop.Web.Forms.XmlForm printForm;
        public System.Collections.Generic.HashSet<string> denied;
        public string permissionIdentity;
        public NavigationPermissionContext callbackPermissions;
        public
            System.Collections.Generic.Dictionary<string,
                ColumnValue> layoutFields;
        /// <summary>
        /// Nullable, so it can stay unset as well as hold true or false.
        /// </summary>
        public System.Nullable<bool> nativeRows;
        public System.Collections.Generic.List<SourceListRow> actualRows;
        public string ownerColumn;
        public MeteorytDesktop.Web.Pascal.PascalExecutionContext
            context;
        public
            MeteorytDesktop.Web.Printing.SourcePrintHost print;
        public
            System.Collections.Generic.Dictionary<string,
                SourceListCellSnapshot> cells;
        public System.Collections.Generic.HashSet<string> wanted;
        /// <summary>
        /// Starts false as a field default.
        /// </summary>
        public bool cancelled;
        public NavigationField[] fields;
        public
            System.Collections.Generic.List<MeteorytDesktop.Web.Printing.
                SelectedListPrintRow> snapshotRows;
        public
            MeteorytDesktop.Web.Printing.PrintListLayout printLayout;
        public
            System.Collections.Generic.
                List<System.Collections.Generic.IReadOnlyDictionary<string,
                    string>> values;
        /// <summary>
        /// Resolver from a string key and an object to a value.
        /// </summary>
        public System.Func<string, object, object> valueResolver;
    }
}
