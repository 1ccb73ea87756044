/*
 * Runs a context-menu action on selected child-table rows of a form session, taking the rows
 * either from a private draft or from saved records, inside a Pascal script flow that can pause
 * for user input. The method checks the license, program access, layout visibility and action
 * visibility. It then collects the selected rows and their column names and hashes them into a
 * fingerprint. Next it starts a new SourceListInputFlow or resumes a pending one. If the flow
 * stops at an input boundary, the pending state is stored under a token and returned; otherwise
 * the changed context goes on the lease and the script messages are returned.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using AngleSharp;
using MailKit.Net.Smtp;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Mail;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using MySqlConnector;
using ZXing.Common;
using ZXing.Datamatrix;
using ZXing.PDF417;
using ZXing.QrCode;
using Connection = MySqlConnector.MySqlConnection;
namespace RalroRen.Web.Forms;
public sealed partial class FormService
{
    /// <summary>
    /// A non-null request.Flow means a resume of an earlier paused run. In that case the rows,
    /// fingerprint and source hashes must match what was recorded when that run paused. All reads
    /// use the given connection and transaction.
    /// </summary>
    internal async Task<NavigationContextResult> RunChildContextAsync(
        DbConnection c,
        DbTransaction tx,
        ConnectionInfo info,
        FormSessions.Lease lease,
        SourceNavigationFormIdentity source,
        SourceNavigationAction action,
        NavigationContextActionRequest request,
        SourceDocumentDraft? draft,
        SourceInvoiceDraftLease? invoiceDraft,
        CancellationToken token)
    {
        // A missing license ends the call with 403 before any database work.
        var license = await RequireLicense(token).ConfigureAwait(false) ?? throw new ApiException(403, "license_required", "Nie można potwierdzić licencji.");
        RequireProgramAccess(lease.Plan.Form, license);
        var table = source.ParentLink.ChildTable;
        // Program access is checked for the child table only, not for the parent form's table.
        SourceFormProgramAccess.Require(RegisteredApplicationPrograms, _guidedZipMaster, license, lease.Scope.Module, [table]);
        var scope = await _forms.RequireFormScopeAsync(
            c, tx, info, lease.Scope.Module,
            lease.Scope.FormKey, lease.Scope.RecordId, lease.Scope, token).ConfigureAwait(false);
        var layout = new LegacyFormLayoutCatalog(_pathNormalizer).Get(lease.Scope.Module, lease.Scope.FormKey);
        var summaryPermissions = await _forms.GetNavigationPermissionContextAsync(
            c, tx, info, token, LegacyFormLayoutService.RequiredConditions(layout), lease.Plan.Form.Table).ConfigureAwait(false);
        // Visibility is resolved against the parent table and the lease's current field values, so
        // a value-dependent condition can hide the child table.
        var shows = new LegacyFormLayoutService(new LegacyFormLayoutCatalog(_pathNormalizer), _forms, _limits)
            .Resolve(layout, license, summaryPermissions with { CurrentTable = lease.Plan.Form.Table, FieldValues = lease.Context.Values });
        // Single throws if no show table, or more than one, carries this source identity.
        var show = shows.ShowTables.Single(s => s.SourceIdentity == source.SourceIdentity);
        if (show.Hidden)
            throw new ApiException(403, "child_table_hidden", "Tabela jest ukryta dla bieżącej sesji.");
        var childActions = ChildActions(lease, source);
        // The permission context is rebuilt for the child table from the distinct conditions of
        // the list cells and of every child action. It replaces the parent-table context used for
        // the layout.
        summaryPermissions = await _forms.GetNavigationPermissionContextAsync(c, tx, info, token,
            [.. SourceChildListCells.Requirements(source).Concat(childActions.SelectMany(a => a.Conditions)).Distinct()], table).ConfigureAwait(false);
        var actions = NavigationContextMenus.Context(childActions, license, summaryPermissions);
        // Single throws if the action key is not among the resolved actions.
        var requested = actions.Single(a => a.Key == action.Key);
        if (!requested.Visible || !requested.Supported)
            throw new ApiException(403, "child_context_restricted", requested.UnsupportedReason ?? "Źródłowa opcja lub jej menu nadrzędne nie jest dostępne.");
        Dictionary<string, Dictionary<string, string>> rows;
        HashSet<string> formColumns = new(StringComparer.OrdinalIgnoreCase);
        // Checks that a first-cell page id belongs to the current scope. It stays null on the
        // draft path when no FirstCellPage is requested.
        Action<string>? reserveFirst = null;
        if (draft is not null || invoiceDraft is not null)
        {
            var child = await _forms.ReadChildCellScopeAsync(
                c, tx, info, lease, source, license, token, invoiceDraft).ConfigureAwait(false);
            summaryPermissions = child.SummaryPermissions;
            formColumns.UnionWith(child.Data.Columns);
            formColumns.UnionWith(child.Data.ColumnAliases.Keys);
            // The identity column is found case-insensitively; without it no selected id can be
            // matched, hence 422.
            var idIndex = child.Data.Columns.ToList().FindIndex(name => name.Equals("id", StringComparison.OrdinalIgnoreCase));
            if (idIndex < 0)
                throw new ApiException(422, "child_draft_identity", "Źródło szkicu nie zwraca tożsamości pozycji.");
            if (request.FirstCellPage is not null)
            {
                // Only ids the draft and its filter currently return are accepted as the first
                // item.
                var visibleIds = child.Data.Rows.Select(row => Convert.ToString(row[idIndex], CultureInfo.InvariantCulture) ?? "").ToHashSet(StringComparer.Ordinal);
                reserveFirst = id =>
                {
                    if (!visibleIds.Contains(id))
                        throw new ApiException(404, "child_record_scope", "Pierwsza pozycja nie należy do bieżącego szkicu.");
                };
            }
            rows = [];
            foreach (var row in child.Data.Rows)
            {
                var id = Convert.ToString(row[idIndex], CultureInfo.InvariantCulture) ?? "";
                // Only selected rows are kept, keyed by id, with case-insensitive column names. If
                // the data holds a duplicate id, the later row overwrites the earlier one.
                if (request.SelectedIds.Contains(id, StringComparer.Ordinal))
                    rows[id] = child.Data.Columns.Select((name, i) => (name, value: Convert.ToString(row[i], CultureInfo.InvariantCulture)))
                        .ToDictionary(p => p.name, p => p.value, StringComparer.OrdinalIgnoreCase);
            }
            // Example: if ids "3" and "7" are selected and the draft returns rows 3 and 5, then 7
            // is missing and the call fails with 404.
            if (request.SelectedIds.Any(id => !rows.ContainsKey(id)))
                throw new ApiException(404, "child_record_scope", "Pozycja nie należy do bieżącego prywatnego szkicu lub jego filtra.");
        }
        else
        {
            var parent = await ChildParentAsync(lease, source, c, tx, info, token).ConfigureAwait(false);
            reserveFirst = id =>
            {
                // The first cell must equal the reservation recorded on the parent; a missing key
                // fails the same way.
                if (!parent.TryGetValue(SourceFormCellFields.FirstReservationKey, out var recorded) || recorded != id)
                    throw new ApiException(422, "child_cell_scope", "Pierwsza komórka nie należy do zapisanego dokumentu.");
            };
            rows = [];
            foreach (var id in request.SelectedIds)
            {
                // Ids starting with '-' are rejected because they can only exist in a draft, never
                // in saved records.
                if (id.StartsWith('-'))
                    throw new ApiException(404, "child_record_scope", "Wirtualna pozycja nie należy do zapisanego dokumentu.");
                // The row's link to the parent record is checked before the record itself is read.
                await RequireChildRowAsync(source, lease.Scope.RecordId, id, parent, c, tx, info, token,
                    SourceNavigationFormIdentity.ParentValue(lease.Context)).ConfigureAwait(false);
                rows[id] = await ReadRecord(c, tx, info.Database, table, id, false, token).ConfigureAwait(false)
                    ?? throw new ApiException(404, "child_record_missing", "Wybrana pozycja nie istnieje.");
                formColumns.UnionWith(rows[id].Keys);
            }
            // Projection columns of the parent link count as form columns even when a read record
            // lacks them.
            formColumns.UnionWith(source.ParentLink.Query?.Projections.Select(p => p.Column) ?? []);
        }
        // The fingerprint is SHA-256 hex over JSON of the rows, the draft, the invoice draft
        // version and the host values, so a change in any of them alters it.
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            rows,
            draft,
            invoiceDraft = SourceChildReadOnly.InvoiceVersion(invoiceDraft),
            hostValues = lease.Context.Values
        }))));
        if (request.Flow is { } pending)
        {
            // A resume requires the same fingerprint and the same source hashes: equal counts and
            // an equal value for each key. Otherwise it fails with 409 and the action must be run
            // again.
            if (pending.Fingerprint != fingerprint
                || pending.Sources.Count != lease.PreparedContext.SourceHashes.Count
                || lease.PreparedContext.SourceHashes.Any(p => pending.Sources.GetValueOrDefault(p.Key) != p.Value))
                throw new ApiException(409, "child_context_rows_changed", "Szkic, dane lub skrypt zmieniły się podczas pytania. Uruchom opcję ponownie.");
        }
        // A fresh flow either clones the lease's initialized context or builds an empty "List"
        // context with the user's login identity. The answer count is passed along.
        var flow = request.Flow?.Flow ?? new SourceListInputFlow(
            lease.SourceContinuationCancellation,
            cancellation => lease.InitializedContext is not null
                ? FormSessions.Clone(lease.InitializedContext.Context, lease.Scope.RecordId, null, cancellation)
                : new PascalExecutionContext(new Dictionary<string,string>(), lease.Scope.RecordId, table, "List")
                {
                    LoginIdentity = new PascalLoginIdentity(lease.Scope.UserId, lease.Scope.BranchId),
                    Cancellation = cancellation
                }, request.Answers.Count, _forms.SourceContinuationCancellation);
        var context = flow.Context;
        SourceNavigationFormIdentity.BindParentValue(context, lease.Context);
        // When resuming, the continuation's existing host must be a NavigationPascalHost, or the
        // continuation counts as expired.
        NavigationPascalHost? resumed = request.Flow?.Flow is null
            ? null
            : context.Host as NavigationPascalHost ?? throw new ApiException(409, "child_context_expired", "Kontynuacja nie ma hosta odczytu tej tabeli.");
        context.EntryFailureObserver = ErrorPascalInvocations.Attach;
        context.HostValues["list:developer"] = license.Developer ? "true" : "false";
        // The host allows no database members, and only SourceChildReadOnly.Function may run as a
        // source function. Reference import is offered only when an active release id exists.
        var host = new NavigationPascalHost(context, c, tx, info, request.SelectedIds, false, token, request.Answers,
            null, RegisteredApplicationPrograms, license,
            null, null, null, null, 200)
        {
            AllowsSourceFunction = SourceChildReadOnly.Function,
            AllowsDatabaseMember = (member, target) => false,
            ReferenceImportAvailable = CdmActiveReleaseId is not null
        };
        host.BindChildSelectionProjection(lease.Scope.Module, source, lease.Context.Values,
            ChildProjectionDenied(source, ChildRecordForms(lease.Scope.Module, source, rows, license).Values, license, summaryPermissions));
        _forms.BindChildSourceCells(host, lease, source, request.SelectedIds, request.CellPages, license, summaryPermissions,
            formColumns, invoiceDraft, request.FirstCellPage, reserveFirst);
        // On resume, the earlier host keeps its state and only takes over the new host's input
        // binding before it becomes the context host again.
        if (resumed is not null) { resumed.RebindInput(host); host = resumed; }
        context.Host = host;
        // Async calls are answered synchronously by the host and wrapped in a completed ValueTask.
        context.AsyncInvoke = (member, parameters) => ValueTask.FromResult(host!.Async(member, parameters));
        // The registration is disposed in finally, so the request token no longer reaches the flow
        // once this call returns.
        CancellationTokenRegistration requestCancellation = flow.BindRequestCancellation(token);
        NavigationInput? input;
        try
        {
            // A first run executes the ListOnListCommand hooks under PascalLimits. It yields
            // "zamknij" when no hook exists or the hook returns null.
            if (request.Flow?.Flow is null) flow.Start(() => PascalLimits.RunAsync(context.Cancellation, async snapshot =>
            {
                var hooks = await InvokeHooksNormalizedAsync(context.Source.Functions, [PascalHookKeys.ListOnListCommand],
                    c, tx, info, parameters: null, hostValues: context.Values, features: null, license,
                    RegisteredApplicationPrograms, _guidedZipMaster,
                    executionContextSnapshot: snapshot, messageSink: context.Messages,
                    messageHost: null, conversionHost: null, rightsHost: null, environmentHost: null,
                    jsonHost: host, netHost: host, htmlHost: null, pdfHost: null, emailHost: null,
                    configurationHost: host, processHost: null, fileSystemHost: host,
                    databaseHost: null, printerHost: null)
                 .ConfigureAwait(false);
                return (hooks is null ? null : await hooks.ExecuteAsync(snapshot.PinAsync, context.Cancellation).ConfigureAwait(false)) ?? "zamknij";
            }));
            else
            {
                // Resuming after settings or reference-data input requires settings access on the
                // new host.
                if (request.Flow.InputKind is "settings" or "reference-data") host.RequireSettingsAccess();
                if (request.Flow.InputKind == "reference-data") flow.ResumeReference(request.ReferenceReply!.Failure);
                else flow.Resume(request.Answer);
            }
            // Waits until the script either asks for input (non-null) or finishes (null).
            input = await flow.UntilBoundaryAsync().ConfigureAwait(false);
        }
        finally
        {
            requestCancellation.Dispose();
        }
        RequireCompletedNativeDatabase(context);
        if (input is not null)
        {
                // The pending state keeps everything a resume is checked against, including the
                // fingerprint, source hashes, cell pages and answers so far. It expires five
                // minutes from now.
                var token2 = IssueChildReadInput(new ChildReadPending(lease.Id, lease.Scope, ChildTrainingXml(source),
                action.Key, [.. request.SelectedIds], fingerprint, lease.PreparedContext.SourceHashes, request.CellPages,
                [.. request.Answers], DateTimeOffset.UtcNow.AddMinutes(5))
            {
                Flow = flow,
                InputKind = input.Kind,
                FirstCellPage = request.FirstCellPage
            });
            // Reference-data input returns no prompt; instead it returns a reference work item
            // carrying the token and the flow.
            return input.Kind == "reference-data"
                ? new NavigationContextResult(false, false, [], null, null)
                {
                    ChildReferenceWork = new SourceReferenceChildWork(
                        _forms.ReferenceImportScope(info), token2, lease.Scope, flow, true)
                }
                : new NavigationContextResult(false, false, [], input, token2);
        }
        // The changed context is recorded and validated only when the lease had an initialized
        // context.
        if (lease.InitializedContext is not null)
        {
            lease.ChangedContext = lease.InitializedContext with { Context = context };
            lease.ValidateChildList(source.SourceIdentity, lease.ChangedContext);
        }
        // The completed run reports success, the host's refresh flag and all collected messages.
        return new NavigationContextResult(true, host.Refresh, context.Messages.ToArray());
    }
}
