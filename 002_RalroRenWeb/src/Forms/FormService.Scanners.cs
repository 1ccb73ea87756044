/*
 * Supports retained private-draft rows and barcode-scanner flows for source forms.
 * RetainOpeningDraftRowsAsync loads the current user's previously retained child rows into a new
 * draft. BindSaveValidationOpen lets one narrowly matched Pascal call during save become a
 * form-open response by throwing SaveValidationOpen. ScannerEvent, IssueFormScanners and
 * RequireFormScanner build, issue and later re-check scanner sessions against the lease, the form
 * XML and the script snapshot. TryOpenDraftChildScannerAsync runs a child toolbar handler in a
 * restricted navigation host to collect scanner calls, validating the draft through
 * RequireDraftScannerChildAsync; RequireScannerChildAsync re-checks either draft or stored-parent
 * child origins.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Collects the current user's retained rows from each visible retaining child table and
    /// attaches them to the draft as StoredRows. Rows are matched by the owner convention the query
    /// encodes: the binding field holds the negated user id and add_id_users holds the user id.
    /// Each row keeps its read values plus an opening copy whose binding field is rewritten to the
    /// draft's relation id. A row that vanished or changed owner between the id query and the full
    /// read aborts with Changed.
    /// </summary>
    private async Task<SourceFormDraft> RetainOpeningDraftRowsAsync(
        SourceFormDraft draft,
        LegacyFormLayout layout,
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction transaction,
        ConnectionInfo info,
        Licensing.LicenseStatus license,
        CancellationToken ct)
    {
        // Only one show table per child table is kept, the first in layout order with names
        // compared case-insensitively, so two sources over the same table do not load the same
        // rows twice.
        var relatedTables = layout.ShowTables
            .Where(static source => !source.Hidden
                && SourceUnsavedChildren.RetainsStoredRows(source))
            .DistinctBy(source => source.ParentLink.ChildTable, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // With nothing to retain, the draft is returned unchanged and the user check below is
        // skipped.
        if (relatedTables.Length == 0)
        {
            return draft;
        }
        var user = RequireRetainedDraftUser();
        var stored = new List<SourceStoredDraftRow>();
        foreach (var retainedTable in relatedTables)
        {
            var link = retainedTable.ParentLink;
            // Access is checked for both the form table and the child table before any row is
            // read.
            SourceFormProgramAccess.Require(
                _configuration,
                _programs,
                license,
                layout.Module,
                [layout.Table, link.ChildTable]);
            await _database.RequireTableAllowedAsync(link.ChildTable, ct, true);
            // Single throws if the draft has zero or several bindings for this source identity.
            var binding = draft.Bindings.Single(item => item.Identity == retainedTable.SourceIdentity);
            var columns = await Columns(
                connection,
                transaction,
                info.Database,
                binding.Table,
                ct);
            // Both the owner column and the binding column must exist, because the query below
            // filters on them.
            if (!columns.Any(column => column.Name == "add_id_users")
                || !columns.Any(column => column.Name == binding.Field))
            {
                throw SourceFormDraft.Failure(
                    $"Brak kolumn właściciela zachowanych pozycji: {binding.Table}.");
            }
            var identifier = DatabaseSession.Identifier(info.Database) + "."
                + DatabaseSession.Identifier(binding.Table);
            // Fetching one row more than the 200-row limit lets the check below detect overflow
            // without counting the whole table: 201 returned ids always fail it.
            const int sourceLimit = 201;
            var ids = new List<long>();
            await using (var command = DatabaseSession.Command(
                connection,
                transaction,
                $"SELECT id FROM {identifier} WHERE {DatabaseSession.Identifier(binding.Field)}=@legacy AND add_id_users=@user ORDER BY id LIMIT {sourceLimit}"))
            {
                // For user 42, the query selects rows whose binding field is -42 and whose
                // add_id_users is 42.
                BusinessDb.AddWithValue(command.Parameters, "@legacy", -user);
                BusinessDb.AddWithValue(command.Parameters, "@user", user);
                await using var reader = await command.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    ids.Add(reader.GetInt64(0));
                }
            }
            // The limit covers all retained tables together: with 150 rows already collected, a
            // second table with 60 rows raises the failure.
            if (ids.Count + stored.Count > 200)
            {
                throw SourceFormDraft.Failure(
                    "Zachowane pozycje przekraczają limit 200 wierszy formularza.");
            }
            // The full rows are re-read by id inside the same transaction, then re-checked for
            // ownership below.
            var current = await SourceStoredDraftRows.ReadAsync(
                connection,
                transaction,
                info,
                binding.Table,
                ids,
                ct);
            var schema = SourceStoredDraftRows.Schema(columns.Select(column =>
                (column.Name, column.Type, column.Extra)));
            foreach (var id in ids)
            {
                // RetainedDraftOwner compares text ordinally, so only exactly formatted values
                // such as "-42" and "42" pass.
                if (!current.TryGetValue(id, out var row)
                    || !RetainedDraftOwner(row, binding.Field, user))
                {
                    throw SourceStoredDraftRows.Changed(binding.Table, id);
                }
                // The stored row keeps the original values, while the opening copy points the
                // binding field at the draft: with relation 17, the field becomes "17" in place of
                // "-42".
                var opening = SourceStoredDraftRows.Copy(row);
                opening[binding.Field] = draft.RelationId.ToString(
                    System.Globalization.CultureInfo.InvariantCulture);
                stored.Add(new SourceStoredDraftRow(
                    binding.Identity,
                    binding.Table,
                    id,
                    binding.Fingerprint,
                    0,
                    schema,
                    row,
                    opening)
                {
                    RetainedAtOpen = true
                });
            }
        }
        // Any StoredRows already on the draft are replaced by the list built here.
        return draft with { StoredRows = stored };
    }

    /// <summary>
    /// Parses the administration user id with NumberStyles.None, so signs, whitespace and
    /// separators are rejected; a null id, zero or unparsable text all fail.
    /// </summary>
    private long RequireRetainedDraftUser()
    {
        if (!long.TryParse(_database.AdministrationUser?.Id,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var user)
            || user <= 0)
        {
            throw SourceFormDraft.Failure(
                "Zachowane pozycje wymagają bieżącego użytkownika.");
        }
        return user;
    }

    /// <summary>
    /// A missing key yields null and therefore false; both values are compared as exact ordinal
    /// text against the invariant-culture forms of -user and user.
    /// </summary>
    private static bool RetainedDraftOwner(
        IReadOnlyDictionary<string, string> row,
        string relation,
        long user)
        => string.Equals(row.GetValueOrDefault(relation),
               (-user).ToString(System.Globalization.CultureInfo.InvariantCulture),
               StringComparison.Ordinal)
           && string.Equals(row.GetValueOrDefault("add_id_users"),
               user.ToString(System.Globalization.CultureInfo.InvariantCulture),
               StringComparison.Ordinal);

    /// <summary>
    /// Installs an OpenSourceForm callback only when the Pascal host is an InvoiceFormPascalHost;
    /// other hosts are left untouched. The callback never returns normally. It either rejects the
    /// open with a 422, or it throws SaveValidationOpen carrying the resolved form and a copy of
    /// the current messages.
    /// </summary>
    private void BindSaveValidationOpen(
        FormLifecyclePlan plan,
        PascalExecutionContext context,
        FormSessionScope scope,
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction transaction,
        ConnectionInfo info,
        Licensing.LicenseStatus license,
        CancellationToken token)
    {
        if (context.Host is not InvoiceFormPascalHost host)
        {
            return;
        }
        host.OpenSourceForm = arguments =>
        {
            var call = context.ActiveHostCallSite;
            var nativeInvoice = plan.NativeInvoice
                && string.Equals(plan.Form.Table, "dk_faktury", StringComparison.Ordinal);
            // Only one exact call shape is accepted: a native invoice plan on dk_faktury, called
            // from the named unit and routine, with at least one pending message. It needs nine
            // arguments: the company form for the current FirmaInfo id, empty slots, a fifth
            // argument that is empty or page-forcing, and 900 for both sizes. Any other open is
            // refused and, as the message states, the changes are rolled back. A null call site
            // makes the unit comparison false, so call.Routine is not read on null.
            if (!(nativeInvoice
                    && call?.UnitName == "functions_faktury"
                    && call.Routine.Equals(
                        "SprawdzWarunkiKseF",
                        StringComparison.OrdinalIgnoreCase)
                    && context.Messages.Count != 0
                    && arguments.Count == 9
                    && PascalDatabaseHost.Text(arguments[0]) == "dk_company"
                    && PascalDatabaseHost.Text(arguments[1]) == ""
                    && PascalDatabaseHost.Text(arguments[2])
                        == Convert.ToString(
                            host.Invoke(
                                "FirmaInfo",
                                ["id"]),
                            System.Globalization.CultureInfo.InvariantCulture)
                    && PascalDatabaseHost.Text(arguments[3]) == ""
                    && PascalDatabaseHost.Text(arguments[4]) is
                        ""
                        or "&force_page_left=rozszerzone"
                    && PascalDatabaseHost.Text(arguments[5]) == ""
                    && PascalDatabaseHost.Text(arguments[6]) == ""
                    && PascalDatabaseHost.Text(arguments[7]) == "900"
                    && PascalDatabaseHost.Text(arguments[8]) == "900"))
            {
                throw new ApiException(
                    422,
                    "form_save_open_unsupported",
                    "Otwarcie tego formularza podczas zapisu wymaga kontynuacji Pascala. Zmiany wycofano.");
            }
            // Arguments are copied so the page-forcing fifth argument can be blanked for
            // resolution, while arguments[4] still holds the original text tested below.
            var values = arguments.ToArray();
            values[4] = "";
            var opened = ResolveSourceOpen(
                plan.Form,
                scope,
                context,
                new FormLifecycleEvent(
                    plan.Scripts,
                    [call.Routine],
                    []),
                values,
                connection,
                transaction,
                info,
                license,
                token);
            // The "&force_page_left=rozszerzone" variant is turned into InitialPage instead of
            // being passed to ResolveSourceOpen.
            if (PascalDatabaseHost.Text(arguments[4]).Length != 0)
            {
                opened = opened with { InitialPage = "rozszerzone" };
            }
            // An open token is issued for the scope with an empty value dictionary and stored on
            // the opened form.
            opened = opened with
            {
                OpenToken = _sourceOpens.Issue(
                    scope,
                    opened,
                    new Dictionary<string, string>())
            };
            // Throwing unwinds the Pascal run and the save; the spread copies the messages, so
            // later changes to context.Messages do not alter the exception's list.
            throw new SaveValidationOpen(opened, [.. context.Messages]);
        };
    }

    /// <summary>
    /// Narrows every prepared script to its onBarcode hook and requires exactly one script to
    /// define it; zero or several raise a 422. That script must also pass analysis and have a
    /// signature accepted by SourceScannerCalls.Compatible. The returned event calls onBarcode with
    /// the scanned value as its only argument.
    /// </summary>
    private static FormLifecycleEvent ScannerEvent(
        FormLifecyclePlan plan,
        string value)
    {
        var scripts = plan.Scripts
            .Select(s => new FormPreparedScript(
                s.Name,
                s.Script.ForHooks(["onBarcode"])))
            .Where(s => s.Script.HookSignatures.ContainsKey("onBarcode"))
            .ToArray();
        if (scripts.Length != 1)
        {
            throw new ApiException(
                422,
                "source_scanner_callback",
                "Formularz musi mieć jedną jednoznaczną funkcję onBarcode w swoich źródłach.");
        }
        var script = scripts[0].Script;
        if (!script.Analysis.IsSupported)
        {
            throw new PascalRuntimeException(script.Analysis.Diagnostics);
        }
        if (!SourceScannerCalls.Compatible(script.HookSignatures["onBarcode"]))
        {
            throw new ApiException(
                422,
                "source_scanner_signature",
                "Funkcja onBarcode formularza musi przyjmować jeden argument tekstowy.");
        }
        return new FormLifecycleEvent(scripts, ["onBarcode"], [value]);
    }

    /// <summary>
    /// Re-validates a stored scanner against the current lease before use. The scope must always
    /// match; revision and parent revision are compared only when opening, because &amp;&amp; binds
    /// tighter than ||. A scanner issued without a parent has a null ParentRevision and matches
    /// only a null parent.
    /// </summary>
    private void RequireFormScanner(
        ScannerFormEntry scanner,
        FormSessions.Lease lease,
        FormSessions.Lease? parent,
        bool opening)
    {
        if (scanner.Scope != lease.Scope
            || opening
                && (scanner.Revision != lease.Revision
                    || scanner.ParentRevision != parent?.Revision))
        {
            throw new ApiException(
                409,
                "source_scanner_changed",
                "Formularz skanera zmienił się. Otwórz skaner ponownie.");
        }
        var owner = _catalog.Get(
            lease.Plan.Form.Module,
            lease.Plan.Form.Key);
        // Both XML trees are serialized without formatting before the string comparison, so any
        // change to the form config, or to the reloaded script snapshot, invalidates the scanner.
        var currentXml = _catalog.ReadFormConfig(owner).ToString(SaveOptions.DisableFormatting);
        if (currentXml != scanner.Plan.OwnerSource.ToString(SaveOptions.DisableFormatting)
            || !scanner.Plan.SameScriptSnapshot(lease.Plan.ReloadSources()))
        {
            throw new ApiException(
                409,
                "source_scanner_changed",
                "Źródła formularza zmieniły się od otwarcia skanera.");
        }
        // Only an explicit "false" or "0" disables the scanner; a missing value leaves it enabled.
        var enabled = lease.Context.HostValues.GetValueOrDefault("field:$form:Enabled");
        if (enabled is "false" or "0")
        {
            throw new ApiException(
                403,
                "source_scanner_disabled",
                "Formularz skanera jest obecnie wyłączony.");
        }
        // Scanners opened from a child-table action have more requirements. The action must still
        // exist by key, be supported and visible, and keep its training XML. Its prepared script
        // hashes must also equal the ones recorded at issue time.
        if (scanner.Child is { } origin)
        {
            var source = ChildMenuSource(
                lease,
                origin.SourceIdentity);
            var action = ChildActions(lease, source)
                .SingleOrDefault(item => item.Key == origin.Key);
            if (action is not { Supported: true, Visible: true }
                || ChildTrainingXml(source) != origin.Xml)
            {
                throw new ApiException(
                    409,
                    "source_scanner_changed",
                    "Źródłowa opcja podtabeli skanera zmieniła się.");
            }
            var childSource = SourceChildMenuActions.Script(source)
                ?? throw new ApiException(
                    409,
                    "source_scanner_changed",
                    "Źródłowa opcja podtabeli skanera zmieniła się.");
            var childPrepared = _pascal
                .WithHostCapabilities(NavigationPascalHost.Capabilities)
                .Prepare(
                    _catalog.ResolveScript(lease.Scope.Module, childSource),
                    [action.Handler]);
            SourceScannerCalls.RequireSameSources(
                origin.Sources,
                childPrepared.SourceHashes);
        }
    }

    /// <summary>
    /// Issues one FormScanner per call, bound to the lease id, scope, plan, revision, optional
    /// parent revision and child origin, and cancelled with the lease's source-continuation
    /// cancellation. ToArray forces issuing now, so enumerating the result twice does not register
    /// scanners twice.
    /// </summary>
    private IReadOnlyList<SourceScannerCommand> IssueFormScanners(
        IReadOnlyList<SourceScannerCall> calls,
        FormSessions.Lease lease,
        FormSessions.Lease? parent,
        ScannerChildOrigin? child = null)
        => calls.Select(call => call.Command(_formScanners.Issue(
            new FormScanner(
                call,
                lease.Id,
                lease.Scope,
                lease.Plan,
                lease.Revision,
                parent?.Revision,
                child),
            lease.SourceContinuationCancellation)))
            .ToArray();

    /// <summary>
    /// Returns null so other handling can take over in several cases. These are: the action is not
    /// a visible, supported, writable toolbar action on a native-host draft child; an input, dialog
    /// or answer is pending; or the handler is not a draft opener. Otherwise it runs the handler
    /// and returns a result that carries issued scanners only if the handler requested any.
    /// </summary>
    private async Task<Navigation.NavigationContextResult?>
        TryOpenDraftChildScannerAsync(
            FormSessions.Lease lease,
            LegacyFormShowTable source,
            ChildContextRequest request,
            Navigation.NavigationContextAction action,
            CancellationToken ct)
    {
        if (!lease.Plan.NativeHost
            || !action.Toolbar
            || action.ReadOnly
            || !action.Supported
            || !action.Visible
            || request.InputToken is not null
            || request.DialogToken is not null
            || request.Answer is not null
            || !SourceChildMenuActions.Supports(source)
            || SourceChildMenuActions.Script(source) is not { } childSource
            || SourceFormDraft.Get(lease.Context) is not { } authoritativeDraft
            || authoritativeDraft.Table(source) is null)
        {
            return null;
        }
        var scope = lease.Scope;
        var prepared = _pascal
            .WithHostCapabilities(NavigationPascalHost.Capabilities)
            .Prepare(
                _catalog.ResolveScript(scope.Module, childSource),
                [action.Handler])
            .ForHooks([action.Handler]);
        if (!SourceScannerCalls.IsDraftOpener(prepared, action.Handler))
        {
            return null;
        }
        Navigation.SourceListInvocation.Signature(prepared, action.Handler);
        // The result is discarded: the call only rejects a form without exactly one compatible
        // onBarcode hook, before any database work or handler run.
        _ = ScannerEvent(lease.Plan, "");
        // Posted values go into a prepared parent context, which is committed to the lease further
        // down only when scanners are issued.
        var parentContext = request.Values is null
            ? lease.Context
            : PrepareRelatedValues(lease, request.Values);
        // The origin records what RequireFormScanner and RequireDraftScannerChildAsync re-check
        // later, including the draft relation id.
        var origin = new ScannerChildOrigin(
            source.SourceIdentity,
            action.Key,
            ChildTrainingXml(source),
            request.SelectedIds,
            prepared.SourceHashes,
            authoritativeDraft.RelationId);
        var opened = await _database.QueryAsync(
            async (connection, transaction, info, token) =>
            {
                var license = await RequireLicense(token)
                    ?? throw new ApiException(
                        403,
                        "license_required",
                        "Nie można potwierdzić licencji.");
                await RequireDraftScannerChildAsync(
                    origin,
                    lease,
                    source,
                    parentContext,
                    connection,
                    transaction,
                    info,
                    license,
                    token);
                // A fresh context with no values targets the child table in List mode, carrying
                // the scope's login identity and this query's cancellation token.
                var context = new PascalExecutionContext(
                    new Dictionary<string, string>(),
                    scope.RecordId,
                    source.ParentLink.ChildTable,
                    "List")
                {
                    LoginIdentity = new PascalLoginIdentity(
                        scope.UserId,
                        scope.BranchId),
                    Cancellation = token,
                    SourceScannerTransport = true,
                    EntryFailureObserver =
                        RalroRen.Web.Diagnostics.ErrorPascalInvocations.Attach
                };
                SourceNavigationFormIdentity.BindParentValue(
                    context,
                    parentContext);
                // The host is restricted: only scanner functions are allowed as source functions,
                // every database member is refused and source database access is off.
                var host = new NavigationPascalHost(
                    context,
                    connection,
                    transaction,
                    info,
                    request.SelectedIds,
                    false,
                    token,
                    [],
                    null,
                    _configuration,
                    license)
                {
                    AllowsSourceFunction =
                        SourceScannerCalls.IsScannerFunction,
                    AllowsDatabaseMember = static (_, _) => false,
                    SourceDatabaseAllowed = false
                };
                context.Host = host;
                // The handler gets the selected ids joined with ';' (ids 5 and 9 give "5;9") and
                // an empty second argument.
                await Navigation.SourceListInvocation.ExecuteAsync(
                    prepared,
                    action.Handler,
                    context,
                    [string.Join(';', request.SelectedIds), ""]);
                // Every collected call must have a callback route; one invalid call fails the
                // whole query.
                var calls = SourceScannerCalls.Take(context);
                foreach (var call in calls)
                {
                    SourceScannerCalls.RequireCallbackRoute(call);
                }
                return (Scanners: calls,
                    Messages: context.Messages.ToArray());
            },
            ct);
        // The parent lease is held while scanners are issued, so its revision is recorded on each
        // one, and it is disposed when the block ends.
        if (opened.Scanners.Count != 0)
        {
            using var parent = await AcquireRelatedParentAsync(
                lease.Parent,
                ct);
            if (request.Values is not null)
            {
                lease.Commit(parentContext);
            }
            return new Navigation.NavigationContextResult(
                true,
                false,
                opened.Messages)
            {
                Scanners = IssueFormScanners(
                    opened.Scanners,
                    lease,
                    parent,
                    origin)
            };
        }
        return new Navigation.NavigationContextResult(
            true,
            false,
            opened.Messages);
    }

    /// <summary>
    /// Validates that a draft-based child scanner is still allowed. The form and license must be
    /// writable, the record still new, the same draft relation present on both origin and context,
    /// and the draft current for the layout. Program, scope and table access must be granted and
    /// the child table visible under resolved permissions. It then checks the child action and,
    /// when ids were selected, that each one is still in the draft's child snapshot.
    /// </summary>
    private async Task RequireDraftScannerChildAsync(
        ScannerChildOrigin origin,
        FormSessions.Lease lease,
        LegacyFormShowTable source,
        PascalExecutionContext context,
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction transaction,
        ConnectionInfo info,
        Licensing.LicenseStatus license,
        CancellationToken ct)
    {
        var scope = lease.Scope;
        if (license.ReadOnly
            || IsReadOnlyForm(context)
            || _database.ReadOnlyFormPreview)
        {
            throw ReadOnlyFormFailure();
        }
        var layout = new LegacyFormLayoutCatalog(_catalog).Get(
            scope.Module,
            scope.FormKey);
        var draft = SourceFormDraft.Get(context);
        // Draft scanners exist only on an unsaved record ("0"); a saved record, a missing draft or
        // a different relation id means the scanner is stale and gets a 409.
        if (scope.RecordId != "0"
            || draft is null
            || draft.RelationId != origin.DraftRelation
            || context.DraftRelationId != draft.RelationId
            || draft.Table(source) is null)
        {
            throw new ApiException(
                409,
                "source_scanner_changed",
                "Prywatny szkic skanera zmienił się. Otwórz skaner ponownie.");
        }
        draft.RequireCurrent(layout);
        var table = source.ParentLink.ChildTable;
        RequireProgramAccess(lease.Plan.Form, license);
        SourceFormProgramAccess.Require(
            _configuration,
            _programs,
            license,
            scope.Module,
            [table]);
        await _database.RequireFormScopeAsync(
            connection,
            transaction,
            info,
            scope.Module,
            scope.FormKey,
            scope.RecordId,
            scope,
            ct);
        await _database.RequireTableAllowedAsync(table, ct, true);
        var permission = await _database.GetNavigationPermissionContextAsync(
            connection,
            transaction,
            info,
            ct,
            LegacyFormLayoutService.RequiredConditions(layout),
            lease.Plan.Form.Table);
        var resolved = new LegacyFormLayoutService(
                new LegacyFormLayoutCatalog(_catalog),
                _database,
                _licenses)
            .Resolve(
                layout,
                license,
                permission with
                {
                    CurrentTable = lease.Plan.Form.Table,
                    FieldValues = context.Values
                });
        // A nonzero UserStatus blocks the scanner; Single throws if the resolved layout lacks this
        // source identity or holds it twice.
        if (permission.UserStatus != 0
            || resolved.ShowTables.Single(item =>
                item.SourceIdentity == source.SourceIdentity).Hidden)
        {
            throw new ApiException(
                403,
                "source_scanner_disabled",
                "Prywatna tabela skanera jest obecnie niedostępna.");
        }
        await RequireScannerChildActionAsync(
            origin,
            lease,
            source,
            table,
            connection,
            transaction,
            info,
            license,
            ct);
        // With no selected ids, the snapshot read is skipped entirely.
        if (origin.Ids.Count != 0)
        {
            var snapshot = await _database.ReadChildCellScopeAsync(
                connection,
                transaction,
                info,
                lease,
                source,
                license,
                ct,
                currentContext: context);
            var idColumn = snapshot.Data.Columns.ToList()
                .FindIndex(column => column.Equals("id",
                    StringComparison.OrdinalIgnoreCase));
            if (idColumn < 0)
            {
                throw new ApiException(
                    422,
                    "child_draft_identity",
                    "Źródło szkicu nie zwraca tożsamości pozycji.");
            }
            // Ids are compared as invariant-culture text, so a cell value 5 matches the selected
            // id "5".
            var available = snapshot.Data.Rows
                .Select(row => Convert.ToString(
                    row[idColumn],
                    System.Globalization.CultureInfo.InvariantCulture))
                .ToHashSet();
            // Any selected id missing from the snapshot, such as "9" after its row left the draft
            // or its filter, fails the request with 404.
            if (origin.Ids.Any(id => !available.Contains(id)))
            {
                throw new ApiException(
                    404,
                    "child_record_scope",
                    "Pozycja nie należy do bieżącego prywatnego szkicu lub jego filtra.");
            }
        }
    }

    /// <summary>
    /// Re-checks a child scanner origin. Draft origins are delegated to
    /// RequireDraftScannerChildAsync. Otherwise the child link, program access, parent record and
    /// action are verified, and each selected id must belong to that parent, checked one at a time
    /// in order.
    /// </summary>
    private async Task RequireScannerChildAsync(
        ScannerChildOrigin origin,
        FormSessions.Lease lease,
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction transaction,
        ConnectionInfo info,
        Licensing.LicenseStatus license,
        CancellationToken ct,
        PascalExecutionContext context)
    {
        var source = ChildMenuSource(
            lease,
            origin.SourceIdentity);
        if (origin.DraftRelation.HasValue)
        {
            await RequireDraftScannerChildAsync(
                origin,
                lease,
                source,
                context,
                connection,
                transaction,
                info,
                license,
                ct);
            return;
        }
        if (source.ParentLink?.ChildTable is not { } table)
        {
            throw new ApiException(
                409,
                "source_scanner_changed",
                "Podtabela skanera utraciła powiązanie.");
        }
        SourceFormProgramAccess.Require(
            _configuration,
            _programs,
            license,
            lease.Scope.Module,
            [table]);
        var parent = await ChildParentAsync(
            lease,
            source,
            connection,
            transaction,
            info,
            ct);
        await RequireScannerChildActionAsync(
            origin,
            lease,
            source,
            table,
            connection,
            transaction,
            info,
            license,
            ct);
        // Each id is checked against the parent value taken from the lease context, not from the
        // scanner's own data.
        foreach (var id in origin.Ids)
        {
            await RequireChildRowAsync(
                source,
                lease.Scope.RecordId,
                id,
                parent,
                connection,
                transaction,
                info,
                ct,
                SourceNavigationFormIdentity.ParentValue(lease.Context));
        }
    }
}
