using System.Data.Common;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private sealed partial class ChildActionRun
    {
        /// <summary>
        /// The menu function of one child-table action, run in RunChildContextAsync's transaction
        /// (FormService.ChildContextRun): the table script's handler gets the selected ids ("4;9") on a list
        /// host of the child table bound to the parent record, with the answers and record dialogs
        /// given so far replayed in order. A further question or record dialog is thrown to the
        /// caller; the list state, scanners and prints it leaves are kept for the caller to publish.
        /// </summary>
        internal async Task<NavigationContextResult> RunHandlerAsync(DbConnection c, DbTransaction? tx,
            ConnectionInfo info, CancellationToken token)
        {
            var open = outer;
            var service = open.service;
            var license = await service.RequireLicense(token)
                ?? throw new ApiException(403, "license_required", "Nie można potwierdzić licencji.");
            if (!action.ReadOnly && license.ReadOnly) throw LicenseService.ReadOnlyFailure();
            prepared = service._pascal.WithHostCapabilities(NavigationPascalHost.Capabilities)
                .Prepare(service._catalog.ResolveScript(open.scope.Module, SourceChildMenuActions.Script(open.source)), [action.Handler])
                .ForHooks([action.Handler]);
            // An answered question replays only against the same scripts it was asked by.
            if (pending is not null && (pending.Scripts.Count != prepared.SourceHashes.Count
                || pending.Scripts.Any(pair => prepared.SourceHashes.GetValueOrDefault(pair.Key) != pair.Value)))
                throw new ApiException(409, "child_context_changed", "Skrypt tabeli zmienił się. Otwórz opcję ponownie.");
            var parent = await service.ChildParentAsync(open.lease, open.source, c, tx!, info, token);
            // The selected rows must belong to this parent; their hash pins them for a replay.
            var rows = new Dictionary<string, Dictionary<string, string?>?>(StringComparer.Ordinal);
            foreach (var id in open.request.SelectedIds.Order(StringComparer.Ordinal))
            {
                if (open.scope.RecordId != "0")
                    await service.RequireChildRowAsync(open.source, open.scope.RecordId, id, parent, c, tx!, info, token,
                        SourceNavigationFormIdentity.ParentValue(open.lease.Context));
                rows[id] = open.scope.RecordId == "0" ? null
                    : await ReadRecord(c, tx!, info.Database, open.source.ParentLink.ChildTable, id, false, token);
            }
            fingerprint = ChildReferenceHash(rows);
            if (pending is not null && pending.Rows != fingerprint)
                throw new ApiException(409, "child_context_changed", "Zmieniono wybrane pozycje. Otwórz opcję ponownie.");
            var initialized = open.lease.ChildList(open.source.SourceIdentity);
            if (initialized is not null && initialized.Fingerprint != ChildScriptFingerprint(open.source, prepared))
                throw new ApiException(409, "child_initialize_changed", "Skrypt zainicjalizowanej tabeli zmienił się. Otwórz formularz ponownie.");
            var form = new ChildFormState
            {
                table = open.source.ParentLink.ChildTable, license = license, parent = parent, initialized = initialized!,
                parentContext = open.lease.Context,
                PrintGuard = new PrintCheck { Connection = c, Transaction = tx, info = info, token = token, ContextResult = this }
            };
            var context = form.CreateExecutionContext(token);
            SourceNavigationFormIdentity.BindParentValue(context, open.lease.Context);
            var host = new NavigationPascalHost(context, c, tx!, info, open.request.SelectedIds, !action.ReadOnly, token,
                answers, null, service._configuration, license)
            {
                Buffers = buffers,
                OpenRecordForm = form.OpenRecordDialog
            };
            form.context = context;
            form.host = host;
            form.nativeSelection = open.request.SelectedIds;
            print = new SourcePrintHost(service._catalog, open.lease.Plan.Form, host.Database, context, service._configuration);
            host.Printing = print;
            context.Host = host;
            await form.RunListInvocation();
            var calls = SourceScannerCalls.Take(context);
            foreach (var call in calls) SourceScannerCalls.RequireCallbackRoute(call);
            scanners = calls;
            if (initialized is not null)
            {
                changedState = initialized with { Context = context };
                open.lease.ValidateChildList(open.source.SourceIdentity, changedState);
            }
            return new NavigationContextResult(true, host.Wrote, context.Messages.ToArray(), null, null);
        }

        /// <summary>The run's writes count as saved once its handler has been prepared and run.</summary>
        internal bool KeepConnection() => prepared is not null;

        /// <summary>
        /// After the commit, a flow handed to a continuation is published, so its token is resumed
        /// only once the browser can receive it.
        /// </summary>
        internal void ReleaseConnection()
        {
            if (retainFlow) flow?.Publish();
        }
    }
}
