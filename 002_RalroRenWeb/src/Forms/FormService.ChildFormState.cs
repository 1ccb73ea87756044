/*
 * Holds the shared state and callbacks for one child-form action run inside FormService.
 * PrintCheck carries the connection, transaction, connection info, cancellation token and run
 * result. ChildFormState reaches the open state, service and database through its PrintGuard, so
 * PrintGuard must be assigned before most of its methods run. The callbacks gate the print, copy,
 * migration, dialog, stock, receipt and parent-save steps, mostly by throwing ApiException.
 * ReceiptOpener and CopyResolver work through a ChildFormState, while BarcodeFilter,
 * ChildRecordFilter and TrainingRun supply predicates for filtering rows, ids, actions and
 * scripts.
 */
using System.Data.Common;
using System.Globalization;
using System.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Bundles the database handle and run result that the other helpers reach through
    /// ChildFormState.PrintGuard; its fields must be set before RequirePrint or any ChildFormState
    /// method that uses them.
    /// </summary>
    private sealed class PrintCheck
    {
        public DbConnection Connection = null!;
        public DbTransaction? Transaction;
        public ConnectionInfo info = null!;
        public CancellationToken token;
        public ChildActionRun ContextResult = null!;
        public Action? RequirePrintAction;

        /// <summary>
        /// Checks two gates in order: the source table's legacy action list must allow "print"
        /// (otherwise 403 child_print_disabled), then the application-level print check. The check
        /// blocks on the async call so that it fits a synchronous callback.
        /// </summary>
        internal void RequirePrint()
        {
            if (!LegacyChildActions.Allows(ContextResult.OpenState.source, "print")) throw new ApiException(403, "child_print_disabled", "Źródłowa tabela wyłącza wydruk.");
            ContextResult.OpenState.Service.database.RequireApplicationPrintAsync(Connection, Transaction, info, token).GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Per-run state for a child form; the caller fills the fields, and the methods are handed to
    /// script hosts and helpers as callbacks.
    /// </summary>
    private sealed class ChildFormState
    {
        public IReadOnlyDictionary<string, string> storedParentBefore = null!;
        public IReadOnlyList<long> materializedDraftIds = null!;
        /// <summary>
        /// Rows keyed by id as they stood before the action; IsNewRow treats any id missing here as
        /// new.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> before = null!;
        public XmlForm childForm = null!;
        public SourceSelectedRowsWritePolicy policy = null!;
        public string table = null!;
        public LicenseStatus license = null!;
        public Dictionary<string, string> parent = null!;
        public ChildListState initialized = null!;
        public PascalExecutionContext context = null!;
        public NavigationPermissionContext permissions = null!;
        public string selectionInvocation = null!;
        public PascalExecutionContext parentContext = null!;
        /// <summary>
        /// Position in the recorded dialogs that OpenRecordDialog replays; it advances by one on
        /// each replayed call.
        /// </summary>
        public int dialogIndex;
        public NavigationPascalHost host = null!;
        /// <summary>
        /// Stays null until BindStockDocument succeeds; once it is set, a second bind is rejected.
        /// </summary>
        public string? stockDefaults;
        public NavigationStockDocument stock = null!;
        public SourceDocumentQuantity quantity = null!;
        public SourcePurchaseReceipt purchaseReceipt = null!;
        public FormOpenCommand? receiptOpen;
        public bool acceptDraftReceipt;
        public IReadOnlyList<string> nativeSelection = null!;
        public PrintCheck PrintGuard = null!;

        // The argument at index as invariant text; a missing or null argument reads as "".
        private static string ArgumentText(IReadOnlyList<object> arguments, int index) =>
            arguments.Count > index ? Convert.ToString(arguments[index], CultureInfo.InvariantCulture) ?? "" : "";

        /// <summary>
        /// Copies into a case-insensitive dictionary; two keys that differ only by case, such as
        /// "Id" and "ID", make ToDictionary throw.
        /// </summary>
        internal void StoreParentBefore(IReadOnlyDictionary<string, string> stored)
        {
            storedParentBefore = stored.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        }

        internal string ResolveRowId(string id)
        {
            // Parses id as an invariant long, which throws on non-numeric text, maps it through
            // the draft tables and materialized draft ids, then formats the result with RowId.
            return RowId(SourceDraftNativeId(PrintGuard.ContextResult.purchaseDraft, PrintGuard.ContextResult.draftTable, long.Parse(id, CultureInfo.InvariantCulture), materializedDraftIds));
        }

        internal bool IsNewRow(string id)
        {
            return !before.ContainsKey(id);
        }

        internal async Task<NavigationRecordCopies> CreateRecordCopies()
        {
            var open = PrintGuard.ContextResult.OpenState;
            // Rejects with 403 when there is no child form, when it belongs to a module other than
            // the scope's, when the source disallows "add", or when its standard "ok" button is
            // hidden or disabled. The null test comes first so that Module is read safely.
            if (childForm is null || childForm.Module != open.scope.Module || !LegacyChildActions.Allows(open.source, "add") || childForm.StandardButtons.Any(button => button.Name == "ok" && (button.Hidden || !button.Enabled)))
                throw new ApiException(403, "child_duplicate_disabled", "Źródłowa tabela lub formularz wyłącza dodawanie pozycji.");
            SourceRecordForms.RequireSource(childForm, open.Service._catalog.ReadConfig(childForm.Module));
            await open.Service.database.RequireImageImportAsync(PrintGuard.Connection, PrintGuard.Transaction, PrintGuard.info, childForm, PrintGuard.token);
            // The insert-limit check is passed as a callback rather than run here; it takes
            // restrictions from the program selection when there is one, otherwise from
            // configuration and the license product.
            return new NavigationRecordCopies(PrintGuard.Connection, PrintGuard.Transaction, PrintGuard.info, childForm, open.request.SelectedIds, policy, () =>
            {
                LegacyTableLimits.RequireInsertAsync(PrintGuard.Connection, PrintGuard.Transaction, PrintGuard.info.Database, table, open.Service.programSelection?.Restrictions ?? LegacyRestrictions.ForConfiguration(open.Service._configuration, license.Product, null), license, PrintGuard.token, true).GetAwaiter().GetResult();
            }, PrintGuard.token, true);
        }

        internal async Task AuditCopies(NavigationRecordCopies copies, long? audit)
        {
            var open = PrintGuard.ContextResult.OpenState;
            // Each created copy is first confirmed as a child of the parent record and then
            // audited; if a check throws, the copies before it are already audited and the ones
            // after it are not.
            foreach (var created in copies.Created)
            {
                var id = RowId(created);
                await open.Service.RequireChildRowAsync(open.source, open.scope.RecordId, id, parent, PrintGuard.Connection, PrintGuard.Transaction, PrintGuard.info, PrintGuard.token, SourceNavigationFormIdentity.ParentValue(open.lease.Context));
                await LegacyRecordAudit.RecordAsync(PrintGuard.Connection, PrintGuard.Transaction, PrintGuard.info.Database, audit, open.Service.database.AdministrationUser, open.scope.BranchId, table, id, childForm.Variant, true, false, PrintGuard.token);
            }
        }

        internal PascalExecutionContext CreateExecutionContext(CancellationToken cancellation)
        {
            var scope = PrintGuard.ContextResult.OpenState.scope;
            // Reuses the initialized list context when there is one, cloning it onto the scope's
            // record id. Otherwise it builds a fresh "List" context for the table with empty
            // variables, the user and branch login identity, and the failure observer.
            if (initialized is not null)
                return FormSessions.Clone(initialized.Context, scope.RecordId, null, cancellation);
            return new PascalExecutionContext(new Dictionary<string, string>(), scope.RecordId, table, "List")
            {
                LoginIdentity = new PascalLoginIdentity(scope.UserId, scope.BranchId),
                Cancellation = cancellation,
                EntryFailureObserver = ErrorPascalInvocations.Attach
            };
        }

        internal string ReadSalesOnly(string sql)
        {
            return SourceOrderPositionActions.ReadSalesOnly(sql, context.ActiveHostCallSite);
        }

        internal async Task RequireMigrationAccess(string target)
        {
            // Migration needs a writable license, a UserStatus of 0 and the level-2 permission on
            // the target table; after that, the program access and table allowance checks follow.
            if (license.ReadOnly || permissions.UserStatus != 0 || !PascalPermissionScope.Check(context, 2, target, "0"))
                throw new ApiException(403, "menu_schema_access", "Migracja wymaga administratora i prawa zmiany docelowej tabeli.");
            var open = PrintGuard.ContextResult.OpenState;
            SourceFormProgramAccess.Require(open.Service._configuration, open.Service.programSelection, license, open.scope.Module, new[] { target });
            await open.Service.database.RequireTableAllowedAsync(target, PrintGuard.token, true);
        }

        internal object SelectMenuRecords(IReadOnlyList<object> arguments, bool resultList, Func<NavigationInput, string> ask)
        {
            var open = PrintGuard.ContextResult.OpenState;
            // Passes the run's form, scope, selection invocation, both contexts, the database
            // handle and the source hashes on to the service.
            return open.Service.SelectMenuRecords(open.lease.Plan.Form, open.scope, selectionInvocation, context, arguments, resultList, ask, PrintGuard.Connection, PrintGuard.Transaction, PrintGuard.info, license, PrintGuard.ContextResult.prepared.SourceHashes, open.lease.SourceContinuationCancellation, PrintGuard.token, parentContext);
        }

        internal object OpenRecordDialog(IReadOnlyList<object> arguments)
        {
            // Replays dialogs: each call converts its arguments to invariant strings and, while
            // recorded dialogs remain, takes the next one. Its arguments must match exactly, or
            // the call fails with 409; on a match, its result is applied to the buffers and its
            // record id returned. With two recorded dialogs, a third call finds dialogIndex 2 and
            // drops through.
            var values = arguments.Select(value => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "").ToArray();
            var result = PrintGuard.ContextResult;
            if (dialogIndex < result.dialogs.Count)
            {
                var dialog = result.dialogs[dialogIndex++];
                if (!dialog.Arguments.AsSpan().SequenceEqual(values))
                    throw new ApiException(409, "child_context_changed", "Zmieniły się parametry okna.");
                dialog.Result.Apply(result.buffers);
                return dialog.Result.RecordId;
            }
            // Only checks the target when the host has written something; after that, the buffers
            // are snapshotted and NavigationRecordOpenRequired carries the values out to request a
            // real dialog.
            if (host.Wrote)
                result.OpenState.Service.RequireListRecordTargetAsync(result.OpenState.scope, values, PrintGuard.Connection, PrintGuard.Transaction, PrintGuard.info, license, context, PrintGuard.token).GetAwaiter().GetResult();
            result.openBuffers = result.buffers.SnapshotForResult();
            throw new NavigationRecordOpenRequired(values);
        }

        internal bool OmitAbsentTotal(string target, string field)
        {
            return SourceOrderPositionActions.OmitAbsentPurchaseTotal(target, field, context.ActiveHostCallSite);
        }

        internal void RequireChildRow(string id)
        {
            var open = PrintGuard.ContextResult.OpenState;
            open.Service.RequireChildRowAsync(open.source, open.scope.RecordId, id, parent, PrintGuard.Connection, PrintGuard.Transaction, PrintGuard.info, PrintGuard.token, SourceNavigationFormIdentity.ParentValue(open.lease.Context)).GetAwaiter().GetResult();
        }

        internal object BindStockDocument(IReadOnlyList<object> arguments)
        {
            var call = context.ActiveHostCallSite;
            // Accepts a single bind from a terminal host statement whose arguments look like
            // [parentTable, variant, "0", defaults], where any arguments from index 4 on must be
            // empty. Anything else fails, including a second call or a first argument that differs
            // from stock.ParentTable.
            if (stockDefaults != null || call is null || !PrintGuard.ContextResult.prepared.IsTerminalHostStatement(call, call.Routine) || ArgumentText(arguments, 0) != stock.ParentTable || ArgumentText(arguments, 2) != "0" || arguments.Skip(4).Any(value => Convert.ToString(value, CultureInfo.InvariantCulture) != ""))
                throw SourceDocumentDraft.Failure("Nieobsługiwane przekazanie szkicu do formularza.");
            stock.BindOpenVariant(ArgumentText(arguments, 1));
            stockDefaults = ArgumentText(arguments, 3);
            stock.Opened = true;
            // Zero is the value handed back to the calling script.
            return decimal.Zero;
        }

        internal object RecalculateQuantity(IReadOnlyList<object> args)
        {
            return quantity.Recalculate(host, args);
        }

        internal long SaveParentRecord(bool close)
        {
            var result = PrintGuard.ContextResult;
            // The origin action is "add" when the parent record id is "0" and "edit" otherwise.
            result.OpenState.Service.RequireOriginAction(result.OpenState.lease.Plan.Form, parentContext, parentContext.RecordId == "0" ? "add" : "edit", license);
            RequireSaveButton(result.OpenState.lease.Plan, parentContext, close);
            result.receiptParentContext = parentContext;
            result.receiptParentSave = result.OpenState.Service.SaveAfterAddParentAsync(result.OpenState.lease, parentContext, PrintGuard.Connection, PrintGuard.Transaction, PrintGuard.info, license, PrintGuard.token, null, null, null, context, null, close).GetAwaiter().GetResult();
            // Moves the child context onto the saved parent id, so later script steps see the new
            // record. For an invoice host, SaveCurrentForm points back here, so later saves pass
            // the same checks.
            context.RecordId = result.receiptParentSave.RecordId;
            if (parentContext.Host is InvoiceFormPascalHost invoiceHost)
                invoiceHost.SaveCurrentForm = SaveParentRecord;
            host.ParentControls = parentContext.Host;
            // Parses the saved record id as a long, which throws if it is not numeric.
            return long.Parse(result.receiptParentSave.RecordId, CultureInfo.InvariantCulture);
        }

        internal bool ProgramAllowsForm(XmlForm form)
        {
            return PrintGuard.ContextResult.OpenState.Service.ProgramAllows(form.Module, form.Table, license);
        }

        internal void ObservePurchase(DbConnection connection, DbTransaction? transaction, ConnectionInfo connectionInfo, CancellationToken cancellation, string sql, IReadOnlyList<(string, object)> parameters)
        {
            // Only the SQL text and its parameters are passed on; the connection arguments are not
            // used here.
            purchaseReceipt.Observe(sql, parameters);
        }

        internal Task<string> RunListInvocation()
        {
            var result = PrintGuard.ContextResult;
            // Without a preview entry, the action handler gets the native selection joined by ';'
            // and an empty second argument; for example, ["12","15"] becomes "12;15".
            if (result.previewEntry is null)
                return SourceListInvocation.ExecuteAsync(result.prepared, result.action.Handler, context, new[] { string.Join(';', nativeSelection), "" }).AsTask();
            return SourceListInvocation.ExecutePreviewAsync(result.prepared, context, result.previewEntry.Call);
        }
    }

    private sealed class BarcodeFilter
    {
        public string currentMark = null!;

        internal bool HasDifferentBarcode(KeyValuePair<string, Dictionary<string, string>> row)
        {
            // A missing or null mark reads as "0", so such a row differs from any current mark
            // other than "0".
            return (row.Value.GetValueOrDefault("kodkreskowy_ozn") ?? "0") != currentMark;
        }
    }

    private sealed class ReceiptOpener
    {
        public XmlForm target = null!;
        public LegacyRestrictions restrictions = null!;
        public ChildFormState State = null!;

        internal object OpenReceipt(IReadOnlyList<object> arguments)
        {
            var guard = State.PrintGuard;
            // The receipt id must pass the form-scope check and the stored-count limit for
            // "dk_dokumenty_pr" before receiptOpen is recorded; if either check throws, no open
            // command is kept.
            var id = State.purchaseReceipt.Open(arguments);
            guard.ContextResult.OpenState.Service.database.RequireFormScopeAsync(guard.Connection, guard.Transaction, guard.info, target.Module, target.Key, id, null, guard.token).GetAwaiter().GetResult();
            LegacyTableLimits.RequireStoredCountAsync(guard.Connection, guard.Transaction, guard.info.Database, "dk_dokumenty_pr", restrictions, State.license, guard.token).GetAwaiter().GetResult();
            State.receiptOpen = new FormOpenCommand(target.Module, target.Key, id, target.Caption);
            return decimal.Zero;
        }
    }

    private sealed class CopyResolver
    {
        public NavigationRecordCopies? copies;
        public Dictionary<string, Dictionary<string, string>> afterRows = null!;
        public ChildFormState State = null!;

        /// <summary>
        /// Creates the copies lazily on the first call and reuses them on every later call,
        /// blocking on the async creation.
        /// </summary>
        internal long CopyId(string copyTable, string id)
        {
            if (copies == null)
                copies = State.CreateRecordCopies().GetAwaiter().GetResult();
            return copies.Copy(copyTable, id);
        }

        internal bool IsNotAfterRow(string id)
        {
            return !afterRows.ContainsKey(id);
        }
    }

    private sealed class ChildRecordFilter
    {
        public string parentId = null!;
        public ChildContextRequest request = null!;
        public FormService Service = null!;
        public string module = null!;
        public Func<KeyValuePair<string, ChildTrainingPending>, bool>? NotAliveFilter;

        internal bool IsMismatchedId(string id)
        {
            // An id is accepted only when it is a canonical nonzero long. A leading sign, and so a
            // negative id, is allowed only when parentId is "0". For example, "007" parses to 7
            // and is rejected because "7" differs; "-5" passes with parent "0" but fails to parse
            // under any other parent; "+5" parses to 5 but is rejected as non-canonical.
            if (long.TryParse(id, parentId == "0" ? NumberStyles.AllowLeadingSign : NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value != 0L && (parentId == "0" || value >= 0L))
                return value.ToString(CultureInfo.InvariantCulture) != id;
            return true;
        }

        internal bool MatchesKey(NavigationContextAction action)
        {
            return action.Key == request.Key;
        }

        internal bool IsNotAlive(KeyValuePair<string, ChildTrainingPending> p)
        {
            // True when the service no longer reports the list's virtual dialog for this key and
            // scope as alive.
            return !Service.IsListVirtualDialogAlive(p.Key, p.Value.Scope);
        }
    }

    private sealed partial class TrainingRun
    {
        public FormSessions.Lease lease = null!;
        public LegacyFormShowTable source = null!;
        public Dictionary<string, Dictionary<string, string>> before = null!;
        public NavigationContextAction action = null!;
        public IReadOnlyDictionary<string, string> hashes = null!;
        public ChildTrainingPending pending = null!;
        public FormSessionScope scope = null!;
        public string target = null!;
        public ChildRecordFilter Filter = null!;
        public Func<KeyValuePair<string, string>, bool>? ScriptMismatch;

        internal bool ScriptChanged(KeyValuePair<string, string> p)
        {
            // True when the pending script for the key differs from the given value; a key missing
            // from Scripts reads as null, which differs from any non-null value.
            return pending.Scripts.GetValueOrDefault(p.Key) != p.Value;
        }
    }
}
