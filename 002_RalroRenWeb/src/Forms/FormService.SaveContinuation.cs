/*
 * Holds the connection, transaction, leases, scope and script context that a save's script steps
 * share. Run wraps each step. When a continuation is present, it activates that continuation on
 * the state. If the step suspends, Run drops the SQL handles and leases while the step is awaited.
 * Once the step finishes, Run reloads them from the continuation, which may return a different
 * connection, transaction, lease, license and scope.
 */
using System.Linq;
using System.Text.Json;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    sealed class SourceSaveScope
    {
        public SourceSaveContinuation? continuation;
        public System.Data.Common.DbConnection? c;
        public System.Data.Common.DbTransaction? tx;
        public FormSessions.Lease? lease;
        public PascalExecutionContext? nativeParent;
        public FormLifecyclePlan relatedParentPlan;
        public FormSessions.Lease? relatedParentLease;
        public ConnectionInfo info;
        public LicenseStatus? license;
        public CancellationToken token;
        public FormSessionScope currentScope;
        public PascalExecutionContext context;
        public FormService service;
        public PreparedForm prepared;
        public Dictionary<string, string>? stored;
        public IReadOnlyList<Column> columns;
        public RelatedFormBinding parentBinding;
        public SourceFormDraft? relatedParentDraft;
        public IReadOnlyList<long>? materializedDraftIds;
        public NativeConfirmationSessions.Reply? confirmation;

        public async Task Run(
            PascalExecutionContext state, Func<Task> run)
        {
            continuation?.Activate(state);
            Task source = run();
            // Clearing happens only when a continuation exists and the step did not finish
            // synchronously; a step that completed at once keeps the current handles.
            if (continuation is not null && !source.IsCompleted)
            {
                c = null;
                tx = null;
                lease = null;
                nativeParent = null;
                relatedParentPlan = null!;
                relatedParentLease = null;
            }
            await source;
            if (continuation is not null)
            {
                // After the step, every handle, including the current scope taken from the new
                // lease, comes from the continuation, so later steps use what it supplies.
                SourceSaveSql sql = continuation.Sql();
                c = sql.Connection;
                tx = sql.Transaction;
                lease = sql.Lease;
                info = sql.Info;
                license = sql.License;
                token = sql.Cancellation;
                currentScope = sql.Lease.Scope;
                nativeParent = sql.Parent;
                relatedParentPlan = sql.ParentPlan!;
                relatedParentLease = sql.ParentLease;
            }
        }

        /// <summary>
        /// True when the form field has no table column of the same name (compared ignoring case),
        /// so it is not stored in the row.
        /// </summary>
        public bool FormField(FormField f)
        {
            return !columns.Any(col => col.Name.Equals(f.Name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
