/*
 * Serves the product picker of an invoice position form. It authorizes the device, resolves the
 * child session and its leased plan, and rebuilds a Pascal context from the posted record state.
 * All database work then runs inside one repeatable-read transaction in the local PickAsync.
 * PickAsync checks scope and parent, resolves layout, permissions and tabs, and may attach hosts
 * and materialize the draft snapshot. It then runs hooks, reads rows and imports a selected row
 * into the context. A cancelled request ends with null after cancel hooks and validation;
 * otherwise a result with the tabs and one page of rows is returned.
 */
using System.Data.Common;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Forms;

public sealed partial class InvoiceChildService
{
    public async Task<FormFieldPickerResult?> SelectProductAsync(InvoiceChildProductSelectRequest request, string deviceId, CancellationToken ct)
    {
        // Negative offsets fail with 422 before the device is authorized; zero is accepted.
        if (request.Offset < 0) throw new ApiException(422, "offset", "Przesunięcie listy wyboru nie jest dodatnie.");
        (await auth.AuthorizeDeviceAsync(deviceId, ct)).RequireConnected();
        (string module, string key, string? parentId, FormSessionScope scope) = ChildSession.Require(request);
        var lease = scope.Lease;
        DataDefinition definition = await schemas.RequireAsync(lease.Plan.Document, ct);
        // Only cancelled requests look for a hook named "PoAnuluj" that has a macro;
        // SingleOrDefault throws if more than one matches. The hook, or null, is passed into the
        // child context below.
        FormPascalBinding? beforeHook = request.Cancelled ? lease.Plan.Hooks.SingleOrDefault(h => h.Name == "PoAnuluj" && h.Macro is not null) : null;
        // When parentId is null the parent context receives an empty string as its id.
        PascalExecutionContext parent = FormService.CreateParentContext(lease.Plan.Document, lease.Plan.CreationValues(parentId!),
            parentId ?? "", parentId);
        LicenseStatus license = FormService.RuntimeLicenseRequirements(lease.Plan, lease.License);
        ChildState state = ChildState.Read(request.RecordState);
        PascalExecutionContext context = FormService.CreateChildContext(lease.Plan.Form, lease.Plan.Layout, scope.RecordId, license,
            null, request.HostCallSite, [beforeHook]);
        context.PreserveInvalidDates = lease.Plan.PreserveInvalidDates;
        // Posted values are copied first, so the offset written next overrides any posted value
        // under the same key. For example, offset 40 is stored as "40" in invariant culture.
        ChildState.Copy(state.Values, context.Values);
        context.Values["_nazwa_grid_offset"] = request.Offset.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Draft validation applies only when the parent table is "FSpozycja".
        if (lease.Plan.ParentTable == "FSpozycja") ChildState.ValidateDraft(state, definition);
        // Both locals are captured by PickAsync and by the confirm callback. While confirmation is
        // null, that callback throws NativeFormConfirmation instead of answering.
        string? confirmationState = null;
        NativeConfirmationSessions.Reply? confirmation = null;
        var runs = new List<HookRun>();
        int activeTab = lease.Plan.ActivePositionPickerTab;
        // A host is needed if there is a parent, the state carries rows, the session is not New,
        // or the plan asks for one. A New session with no parent, no rows and no plan flag skips
        // host attachment and the later field validation.
        bool needsHost = parentId is not null || state.Rows is not null || scope.Mode != FormSessionMode.New || lease.Plan.NeedsHost;
        await using MySqlConnector.MySqlConnection c = new(database.Connection(scope.DatabaseToken).ConnectionString);
        await c.OpenAsync(ct);
        var info = InfirmaInitialization.For(schemas, configuration).Connection(database.ConnectionInfo(scope.LicenceToken));
        // Repeatable read keeps every read in PickAsync on one consistent view; connection and
        // transaction are disposed when the method returns.
        await using DbTransaction tx = await c.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);
        return await PickAsync(c, tx, info, ct);

        // The parameters shadow the outer connection, transaction and info with the same objects.
        async Task<FormFieldPickerResult?> PickAsync(DbConnection c, DbTransaction tx, RalroRen.Web.Database.ConnectionInfo info, CancellationToken token)
        {
            await database.RequireFormScopeAsync(c, tx, info, module, key, parentId, scope, token);
            await RequireCurrentSavedParentAsync(c, tx, info, lease, token, needsHost);
            // Conditions from the layout, the picker object and all its descendants are
            // deduplicated, so the permission lookup covers each of them once.
            NavigationCondition[] conditions = LegacyFormLayoutService.RequiredConditions(lease.Plan.Layout)
                .Concat(SourceFieldPicker.Conditions(lease.Plan.PositionPicker.Object))
                .Concat(lease.Plan.PositionPicker.Object.Descendants().SelectMany(SourceFieldPicker.Conditions))
                .Distinct().ToArray();
            // The permission context evaluates conditions against the current form values instead
            // of whatever the lookup returned.
            NavigationPermissionContext permissions = (await database.GetNavigationPermissionContextAsync(c, tx, info, token, conditions, lease.Plan.Form.Table))
                with { FieldValues = context.Values };
            LegacyFormLayout layout = new LegacyFormLayoutService(new LegacyFormLayoutCatalog(schemas), database, formLayouts)
                .Resolve(lease.Plan.Layout, license, permissions);
            // The picker requires a visible "nazwa" field and an available picker object.
            if (!layout.Fields.Any(field => field.Name == "nazwa" && !field.Hidden) || !SourceFieldPicker.Available(lease.Plan.PositionPicker.Object, license, permissions)) throw SourceFieldPicker.Unavailable();
            // Each tab is compiled and checked on its own. A compile error becomes an unsupported
            // tab carrying the error message, so one broken tab does not fail the whole request.
            var tabs = lease.Plan.PositionPicker.Tabs.Select((tab, index) =>
            {
                string caption = (string?)tab.Attribute("caption") ?? "Lista";
                try
                {
                    SourceFieldPicker.Query q = SourceFieldPicker.Compile(tab);
                    bool ok = SourceFieldPicker.Available(tab, license, permissions) && SourceFieldPicker.Available(q.Source, license, permissions with { CurrentTable = q.Table });
                    return new FormFieldPickerTab(index, caption, ok, ok ? null : "Zakładka niedostępna według warunków XML.");
                }
                catch (ApiException error)
                {
                    return new FormFieldPickerTab(index, caption, false, error.Message);
                }
            }).ToArray();
            // An unsupported active tab is an error for cancelled requests or when no tab is
            // supported. Otherwise the first supported tab is used; with support [false, true,
            // true] and active tab 0, the active tab becomes 1.
            if (!tabs[activeTab].Supported)
            {
                if (request.Cancelled || !tabs.Any(tab => tab.Supported)) throw new ApiException(422, "field_picker_tab", tabs[activeTab].Diagnostic);
                activeTab = tabs.First(tab => tab.Supported).Index;
            }
            // Each page is named by the tab's "name" attribute or "tab" plus its index, for
            // example "tab2", and is enabled only if the tab is supported.
            using var pages = new SourcePickerPager(context, tabs.Select(tab =>
                new SourcePickerPager.Page((string?)lease.Plan.PositionPicker.Tabs[tab.Index].Attribute("name") ?? "tab" + tab.Index, tab.Caption, () => tab.Supported)),
                activeTab);
            if (needsHost)
            {
                InvoiceDraftSnapshot persistedContext = drafts.Snapshot(request.SessionId, scope);
                // Existing documents get no draft relation id; new drafts use the snapshot's
                // relation id.
                parent.DraftRelationId = context.DraftRelationId = persistedContext.ExistingDocument ? null : persistedContext.RelationId;
                AttachPositionHost(parent, c, tx, info, lease.Plan, token, license, null);
                // The returned id map is used to resolve the record id that the child context runs
                // under.
                IReadOnlyDictionary<long, long> idMap = await InvoiceChildService.MaterializeSnapshotAsync(c, tx, info, lease.Plan.Form, persistedContext, scope, token,
                    row => InvoiceSavedDeletion.Run(schemas, listViews, database, lease.Plan, parent, scope, c, tx, info, row, token));
                context.RecordId = InvoiceChildService.NativeProductRecordId(state, idMap).ToString(System.Globalization.CultureInfo.InvariantCulture);
                var childHost = (InvoiceFormPascalHost)AttachPositionHost(context, c, tx, info, lease.Plan, token, license, parent);
                if (request.Cancelled) childHost.ConfirmSourceAction = arguments =>
                {
                    NativeSourceQuestion question = NativeSourceQuestion.Read(arguments, context.ActiveHostCallSite);
                    return (confirmation ?? throw new NativeFormConfirmation(question)).Answer(question);
                };
            }
            if (beforeHook is not null) await FormLifecyclePlan.RunAsync(lease.Plan.NativeFieldHook(beforeHook, 0, false), beforeHook, context, runs);
            // The active index is read back after the hook, so a page change made while it ran is
            // honoured.
            activeTab = pages.ActiveIndex;
            SourceFieldPicker.Query query = SourceFieldPicker.Compile(lease.Plan.PositionPicker.Tabs[activeTab]);
            NavigationPermissionContext live = permissions with { FieldValues = context.Values, CurrentTable = query.Table };
            if (!SourceFieldPicker.Available(query.Source, license, live)) throw SourceFieldPicker.Unavailable();
            var rows = new List<(string Display, string[] Values)>();
            // Columns must pass both the availability check and the purchase-column rule; if none
            // remain, the picker is unsupported.
            SourceFieldPicker.Column[] columns = query.Columns.Where(column => SourceFieldPicker.Available(column.Source, license, live)
                && SourceFieldPicker.PurchaseColumnAvailable(column.Source, live)).ToArray();
            if (columns.Length == 0) throw SourceFieldPicker.Unsupported();
            // Rows are read when the request is not cancelled or carries a selection; a cancelled
            // request without a selection keeps the empty list.
            if (!request.Cancelled || request.SelectedId is not null) rows = await FormService.ReadFieldPickerRowsAsync(database, configuration, c, tx, info, query, columns,
                context, state.RowId.ToString(System.Globalization.CultureInfo.InvariantCulture), scope, request, token);
            if (request.SelectedId is not null)
            {
                // A selection must match exactly one row; any other count means the product
                // changed and gives 409.
                if (rows.Count != 1) throw new ApiException(409, "field_picker_row", "Wybrany produkt się zmienił. Wyszukaj go ponownie.");
                // The confirmation state joins the session state with the row's display text, so a
                // changed row or document no longer matches a stored confirmation.
                confirmationState = NativeConfirmationSessions.State(lease, state.Context) + rows[0].Display;
                if (confirmation is not null && confirmation.AdapterState != confirmationState)
                    throw new ApiException(409, "form_confirmation_changed", "Produkt lub dokument się zmienił. Wybierz produkt ponownie.");
                // Imported values pass through the plan's pre-import step before being set through
                // the host. Defaults from the source's "default" attribute follow, except "id" and
                // keys that are not form fields.
                IReadOnlyDictionary<string, string> values = SourceFieldPicker.Import(query, columns, rows[0].Values, lease.Plan.Form, context.Values);
                values = lease.Plan.PickerImportBefore(context, query.ImportIdField, query.Table, values, runs);
                foreach (var pair in values) context.Host.Invoke("SetValue", pair.Key, pair.Value);
                foreach (var pair in SourceContextRelation.Defaults((string?)query.Source.Attribute("default") ?? "", context.RecordId,
                    context.Values.ToDictionary(pair => pair.Key, pair => pair.Value), false))
                    if (pair.Key != "id" && lease.Plan.Form.Fields.Any(field => field.Name == pair.Key)) context.Host.Invoke("SetValue", pair.Key, pair.Value);
                await ApplyPickerCurrencyAsync(parent, context, c, tx, info, query, token);
            }
            if (request.Cancelled)
            {
                // Cancellation points the host buffer at the query table before the cancel hook
                // runs.
                context.Host?.Invoke("SetBuffer", query.Table, 80);
                if (lease.Plan.HasCancel) await FormLifecyclePlan.RunAsync(lease.Plan.NativeFieldHook(lease.Plan.Hook, 0, false), lease.Plan.Hook, context, runs);
                if (request.SelectedId is not null) NormalizeMarginProduct(lease.Plan, parent, context, runs);
                // A confirmation that was obtained but never used makes the request fail with 409.
                if (confirmation is { Used: false }) throw new ApiException(409, "form_confirmation_changed", "Wybierz produkt ponownie.");
            }
            // Field, source-operation and session validation run only on the host path.
            if (needsHost)
            {
                lease.Plan.ValidateFields(context);
                RequireCompletedSourceOperation([context, parent]);
                FormSessions.ValidateState(context);
            }
            // Cancelled requests return null, but only after all hooks and validation above have
            // run.
            if (request.Cancelled) return null;
            FormSelectionPage page = await FormService.FieldPickerPageAsync(database, c, tx, info, module,
                lease.Plan.PositionPicker, query, columns, rows, request.Offset, context, license, live, token, draft: true);
            // The generic caption "Wybierz rekord" is replaced with a product-specific one; any
            // other caption is kept.
            return new FormFieldPickerResult(lease.Plan.PositionPicker.Caption == "Wybierz rekord" ? "Wybierz produkt z magazynu" :
                lease.Plan.PositionPicker.Caption, lease.Plan.PositionPicker.Fingerprint, tabs, page)
            { ActiveTab = activeTab, PickerToken = lease.Plan.PositionPickerToken, Subtitle = lease.Plan.PositionPicker.Subtitle, IconIndex = lease.Plan.PositionPicker.IconIndex };
        }
    }
}
