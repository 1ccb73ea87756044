/*
 * Helper classes capture per-request values whose methods are handed as delegates into list-script
 * and import operations on service.ocs. Each checks that the list source, window and license still
 * hold before doing its work. RequestDeclaredConfirmationAsync resolves source hashes inside a
 * read-committed operation. It stores them with a frozen copy of the request in a pending input
 * that expires after five minutes, and returns a yes/no message box with that input's token.
 * ListScriptConfirmation later re-checks the same sources before running the handler.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Integrations;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using RalroRen.Web.Tools;
using System.Data;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    private sealed partial class GoogleCalendarImportRun
    {
        internal async Task<GoogleCalendarImportCount> ImportEventsAsync(System.Data.Common.DbConnection c, System.Data.Common.DbTransaction tx, ConnectionInfo info, FormSessionScope actor, System.Threading.CancellationToken cancel)
        {
            // The source is checked both before the license lookup and after the import. A change
            // during either await then ends in a failure rather than a returned count.
            RequireUnchangedSource();
            LicenseStatus license;
            GoogleCalendarImportCount imported;
            LicenseStatus status = await service.ocu.StatusAsync(cancel, false);
            license = status;
            // Access is checked against a freshly read license for the list's own module and table
            // only; if Require throws, no events are imported.
            SourceFormProgramAccess.Require(service.oct, service.ocw, license, list.Module, new string[]
            {
                list.Table
            });
            // The caller's connection and transaction are handed on unchanged, together with the
            // events held by the enclosing run.
            GoogleCalendarImportCount result = await service.ocs.ImportGoogleCalendarAsync(c, tx, info, actor, license, batch.Events, cancel);
            imported = result;
            RequireUnchangedSource();
            return imported;
        }
    }

    /// <summary>
    /// Holds what was captured when the confirmation was requested. RunAsync hands ExecuteAsync to
    /// AuthorizedListScriptAsync, and ExecuteAsync re-verifies everything through RequireUnchanged
    /// before the handler runs.
    /// </summary>
    private sealed class ListScriptConfirmation
    {
        public NavigationListActionService service;
        public NavigationScriptReference source;
        public NavigationContextAction action;
        public NavigationItem list;
        /// <summary>
        /// Returns the navigation item as it is now, so RequireUnchanged can compare it with the
        /// captured list.
        /// </summary>
        public Func<NavigationItem> current;
        public PascalPreparedScript script;
        public SourceThreadListWindow window;
        public NavigationContextRequest request;
        public FormSessionScope scope;
        /// <summary>
        /// Filled on the first RunAsync call and reused afterwards, so repeated runs pass the same
        /// delegate instance.
        /// </summary>
        public Func<System.Data.Common.DbConnection, System.Data.Common.DbTransaction, ConnectionInfo, FormSessionScope, System.Threading.CancellationToken, Task<bool>> execute;

        internal PascalPreparedScript PrepareCurrentScript()
        {
            // Prepares only the action's handler, with the host's capabilities, so its snapshot
            // can be compared with the captured script.
            return service.ocv.PrepareList(source.Module, source.File, GoogleContactsListHost.Capabilities, [
                action.Handler
            ]);
        }

        /// <summary>
        /// Three checks in a fixed order: the navigation item's source, then a freshly prepared
        /// script's snapshot, then the list window. The first two throw InvalidConfirmation on
        /// mismatch; the window check is left to RequireCurrentSourceListWindow.
        /// </summary>
        internal void RequireUnchanged()
        {
            if (!NavigationCatalog.SameSource(list, current.Invoke()))
            {
                throw NavigationListActionService.InvalidConfirmation();
            }
            PascalPreparedScript prepared = PrepareCurrentScript();
            if (!prepared.SameSourceSnapshot(script))
            {
                throw NavigationListActionService.InvalidConfirmation();
            }
            service.ocs.RequireCurrentSourceListWindow(list, window);
        }

        internal Task<bool> RunAsync(System.Data.Common.DbConnection c, System.Data.Common.DbTransaction tx, ConnectionInfo info, System.Threading.CancellationToken cancel)
        {
            // The empty array is the selection argument; panels and scope come from the captured
            // request.
            return service.ocs.AuthorizedListScriptAsync<bool>(c, tx, info, list, action, [], request.Panels, scope, execute ?? (execute = ExecuteAsync), cancel, false, false, null, null, false, null, null);
        }

        internal Task<bool> ExecuteAsync(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction transaction, ConnectionInfo info, FormSessionScope actor, System.Threading.CancellationToken op)
        {
            // Re-verified at execution time, since the list or script may have changed between the
            // confirmation prompt and this run.
            RequireUnchanged();
            GoogleContactsListHost host = new GoogleContactsListHost();
            // The context starts with an empty variable dictionary and carries the user and branch
            // from the captured scope plus the operation's cancellation token.
            PascalExecutionContext context = new PascalExecutionContext(new Dictionary<string, string>(), "0", list.Table, "List")
            {
                Host = host,
                LoginIdentity = new PascalLoginIdentity(scope.UserId, scope.BranchId),
                Cancellation = op
            };
            // Fails when the handler hook is missing or when the script ran without the host
            // recording a request; both cases throw GoogleContactsListHost.Invalid(). The
            // connection and transaction are not used here.
            if (!script.Execute(action.Handler, context, [
                ""
            ]).HookFound || !host.Requested)
            {
                throw GoogleContactsListHost.Invalid();
            }
            return Task.FromResult(true);
        }
    }

    private sealed class PhotoListTicketFilter
    {
        public SourcePhotoListReview review;
        public DateTimeOffset now;

        /// <summary>
        /// Removes a ticket when it has expired, when its window's collector was cancelled, or when
        /// it belongs to the reviewed window. Expires equal to now counts as expired. Example: now
        /// 12:00, expiry 12:05, not cancelled: kept for another window, removed for the same one.
        /// </summary>
        internal bool ShouldRemove(KeyValuePair<string, PhotoListTicket> entry)
        {
            if (!(entry.Value.Expires <= now))
            {
                if (!entry.Value.Review.Window.Collector.Cancellation.IsCancellationRequested)
                {
                    // Compared by reference, so a distinct but equal window object does not match.
                    return (object)entry.Value.Review.Window == (object)review.Window;
                }
            }
            return true;
        }
    }

    private sealed class ListPreviewBinder
    {
        public NavigationListActionService service;
        public ListPreviewOwner owner;

        internal SourcePrintDocument BindPreview(SourcePrintDocument document)
        {
            // With no preview calls, binding is skipped and the document is returned as is.
            if (document.PreviewCalls.Count != 0 && !service.ocz.BindListActions(document.JobId, new SourcePreviewBinding<ListPreviewOwner>(owner, document.PreviewCalls)))
            {
                // When binding fails, a copy without actions is returned, so the preview offers
                // nothing that could not be bound.
                return document with {
                    Actions = null
                };
            }
            return document;
        }
    }

    private sealed class ListScannerIssuer
    {
        public NavigationListActionService service;
        public NavigationItem definition;
        public NavigationContextRequest frozen;
        public FormSessionScope scope;
        public PascalPreparedScript source;
        public System.Threading.CancellationToken lifetime;

        internal SourceScannerCommand IssueCommand(SourceScannerCall call)
        {
            // The scanner records the list definition, frozen request, scope and the script's
            // source hashes. It is issued for the given lifetime, and call.Command wraps the
            // issued value.
            return call.Command(
                service._listScanners.Issue(new ListScanner(
                    call,
                    definition,
                    frozen,
                    scope,
                    source.SourceHashes),
                    lifetime));
        }
    }

    private sealed class ListActionSources
    {
        public NavigationListActionService service;
        public NavigationItem definition;
        public SourceThreadListWindow window;
        public NavigationContextRequest request;
        public SourceReferenceListEntry nativeReference;
        public NavigationContextAction action;

        internal async Task<IReadOnlyDictionary<string, string>> ResolveSourcesAsync(System.Data.Common.DbConnection c, System.Data.Common.DbTransaction tx, ConnectionInfo info, FormSessionScope scope, System.Threading.CancellationToken token)
        {
            // Order matters: window, license and program access are checked before any rows are
            // read or sources chosen.
            service.ocs.RequireCurrentSourceListWindow(definition, window);
            LicenseStatus license = await service.ocu.StatusAsync(token, false);
            SourceFormProgramAccess.Require(service.oct, service.ocw, license, definition.Module, [
                definition.Table
            ]);
            IReadOnlyList<SourceListRow> rows = request.SourceRows;
            // A null row list skips the row check; an empty list still goes through it.
            if (rows != null)
            {
                await service.ocs.RequireSourceListRowsAsync(c, tx, info, definition, rows, request.Panels, license, token, false, null, false, null);
            }
            // A native reference supplies its own sources, and no script is prepared.
            if (nativeReference != null)
            {
                return nativeReference.Sources;
            }
            // Ordinal string comparison. An "xml-update" action gets an empty source map without
            // preparing any script.
            if (action.Kind == "xml-update")
            {
                return new Dictionary<string, string>();
            }
            PascalPreparedScript script = service.PrepareScript(definition, action.Handler, license, null);
            // Falls back to the script's own hashes when Resolve returns null or has no Sources.
            return SourceListAssignment.Resolve(definition, action, script, service.ocv)?.Sources ?? script.SourceHashes;
        }
    }

    private async Task<NavigationContextResult> RequestDeclaredConfirmationAsync(NavigationItem definition, SourceThreadListWindow window, NavigationContextRequest request, SourceReferenceListEntry nativeReference, NavigationContextAction action, FormSessionScope scope, CancellationToken ct)
    {
        ListActionSources sources = new ListActionSources
        {
            service = this,
            definition = definition,
            window = window,
            request = request,
            nativeReference = nativeReference,
            action = action
        };
        try
        {
            // ResolveSourcesAsync runs inside the list operation at read-committed isolation. The
            // flag before the trailing nulls is true only when a native reference exists.
            IReadOnlyDictionary<string, string> hashes = await ocs.ListScriptOperationAsync<IReadOnlyDictionary<string, string>>(
                oct,
                sources.definition,
                sources.action,
                sources.request.SelectedIds,
                sources.request.Panels,
                scope,
                sources.ResolveSourcesAsync,
                ct,
                false,
                false,
                IsolationLevel.ReadCommitted,
                null,
                null,
                null,
                sources.nativeReference != null,
                null,
                null,
                null
            );
            // Panels are rebuilt with an ordinal comparer and each Selected array is copied, so
            // later changes to the caller's request cannot alter the stored one; null Panels stays
            // null.
            NavigationContextRequest frozen = sources.request with {
                Panels = sources.request.Panels?.ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value with {
                        Selected = pair.Value.Selected?.ToArray()
                    },
                    StringComparer.Ordinal)
            };
            // The pending input carries the frozen request and resolved hashes, expires five
            // minutes after now in UTC, and is bound to the window token if a window exists.
            string token = IssueInput(
                new Pending(
                    frozen,
                    sources.definition,
                    scope,
                    hashes,
                    Array.Empty<string>(),
                    DateTimeOffset.UtcNow.AddMinutes(5.0)
                )
                {
                    InputKind = DeclaredConfirmation,
                    ThreadWindowBinding = sources.window?.Token
                }
            );
            // The yes and no options answer "6" and "7"; closing the box counts as "7", the no
            // answer.
            return new NavigationContextResult(false, false, Array.Empty<PascalMessage>(), new NavigationInput(sources.action.Caption, sources.action.Confirmation, "", [
                new NavigationInputOption("6", "Tak"),
                new NavigationInputOption("7", "Nie")
            ])
            {
                Kind = "messagebox",
                MessageIcon = "question",
                CloseValue = "7"
            }, token);
        }
        catch (PascalRuntimeException failure)
        {
            // Pascal runtime errors raised while resolving sources are rethrown through
            // ListPascalFailure for this definition and action.
            throw ListPascalFailure(sources.definition, sources.action, failure, false);
        }
    }

    [StructLayout(LayoutKind.Auto)]
    private partial struct ContextSegmentStateMachine : IAsyncStateMachine
    {
        /// <summary>
        /// These fields carry the method's progress and the values it needs across each await;
        /// state marks where execution resumes.
        /// </summary>
        public int state;
        public AsyncTaskMethodBuilder<NavigationContextResult> builder;
        public Func<NavigationItem> readCurrent;
        public NavigationListActionService service;
        public NavigationContextRequest request;
        public string module;
        public bool scannerTransport;
        public SourceReferenceListReply referenceReply;
        public string menu;
        public string item;
        /// <summary>
        /// The caller's token, passed on to the awaited operations that this method starts.
        /// </summary>
        public CancellationToken ct;
        private axp list;
        private axq aivy;
        private axu aivz;
        private axs aiwa;
        private IDisposable aiwb;
        private bool aiwc;
        private bool aiwd;
        private bool aiwe;
        private bool aiwf;
        private SourceListRow[] rows;
        private string aiwh;
        private Pending pending;
        private string aiwj;
        private TaskAwaiter<DatabaseStatus> statusAwaiter;
        private TaskAwaiter<SourceThreadListWindow> windowAwaiter;
        private TaskAwaiter<NavigationContextResult> resultAwaiter;
        private TaskAwaiter awaiter;
        private TaskAwaiter<List<SourceRecordPrintCommand>> printCommandsAwaiter;
        private NavigationItem definition;
        private string aiwq;
        private TaskAwaiter<LicenseStatus> licenseAwaiter;
        private PascalMessage[] messages;
        private TaskAwaiter<PascalMessage[]> messagesAwaiter;
        private CancellationTokenSource cancellation;
        private TaskAwaiter<string> textAwaiter;
        private TaskAwaiter<ReferenceCurrencyImportResult> currencyImportAwaiter;
        private NavigationContextAction action;
        private NavigationContextResult aiwy;
        private NavigationContextResult aiwz;
        private TaskAwaiter<SourcePhotoListCommand> photoListAwaiter;
        private NavigationOpenRequired openRequired;
    }
}
