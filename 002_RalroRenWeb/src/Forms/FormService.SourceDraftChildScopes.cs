/*
 * Opens a child row of a source document draft within a form session, and carries the state needed
 * to save one. SourceDraftChildOpen is filled field by field by its caller; OpenAsync then checks
 * the draft source, materializes the draft, and resolves which stored row the child maps to. It
 * attaches native hosts, narrows the layout by license when licensing is available, opens the
 * Pascal context and builds option lists for visible fields. SourceDraftChildSave only holds the
 * inputs for a save, including an optional parent save.
 */
using System.Data.Common;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private sealed partial class SourceDraftChildOpen
    {
        /// <summary>
        /// Fields declared with null! start out null, so the caller must assign every one of them
        /// before OpenAsync dereferences it.
        /// </summary>
        public FormService service = null!;
        public FormSessions.Lease lease = null!;
        public SourceFormDraft draft = null!;
        public LegacyFormShowTable source = null!;
        public PascalExecutionContext parent = null!;
        public LicenseStatus? license;
        public SourceDocumentDraft table = null!;
        public InvoiceChildOpenRequest request = null!;
        public XmlForm form = null!;
        public FormSessionScope scope = null!;
        public LegacyFormLayout layout = null!;
        public PreparedForm prepared = null!;
        public List<HookRun> runs = null!;
        public Dictionary<string, LegacyFieldOptions> options = null!;

        internal async Task<PascalExecutionContext> OpenAsync(DbConnection c, DbTransaction tx, ConnectionInfo info,
            CancellationToken token)
        {
            // The draft source is checked before the draft is materialized, so materialization
            // runs only against a source that passed.
            await service.RequireDraftSourceAsync(lease, draft, source, parent, c, tx, info, license, token);
            IReadOnlyList<long> materialized = await service.MaterializeFormDraftAsync(draft, c, tx, info, license, token, null);
            // A result of zero means no stored row: the row check is skipped and no record is
            // read, so the child opens with no stored values.
            long nativeId = SourceDraftNativeId(draft, table, request.RowId, materialized);
            if (nativeId != 0)
                await service.RequireSourceDraftRowAsync(source, RowId(nativeId), parent, draft, c, tx, info, token);
            // The parent context gets a native host on this connection and transaction, with
            // record id "0", before the child context is built.
            service.AttachNativeHost(lease.Plan, parent, c, tx, info, "0", token, license, null, null, false, null);
            IReadOnlyList<Column> columns = await Columns(c, tx, info.Database, form.Table, token, null);
            PhysicalKey physical = FormPhysicalKey(form, columns, null);
            // A form whose physical key column has any name other than id fails the open here.
            if (physical.Name != "id") throw SourceFormDraft.Failure("Bufor wymaga fizycznego klucza pozycji id.");
            // The scope is copied with this form's module, key and resolved row id, so the scope
            // check matches the row being opened.
            await service.database.RequireFormScopeAsync(c, tx, info, form.Module, form.Key, RowId(nativeId),
                scope with { Module = form.Module, FormKey = form.Key, RecordId = RowId(nativeId) }, token);
            Dictionary<string, string>? record = nativeId == 0
                ? null
                : await ReadRecord(c, tx, info.Database, form.Table, RowId(nativeId), false, token);
            // The layout is narrowed by license and permissions only when both a license service
            // and a license are present; otherwise it is used as passed in.
            if (service._licenses is not null && license is not null)
            {
                LegacyFormLayoutService layoutService = new(new LegacyFormLayoutCatalog(service._catalog),
                    service.database, service._licenses);
                NavigationPermissionContext permissionContext = await service.database.GetNavigationPermissionContextAsync(
                    c, tx, info, token, LegacyFormLayoutService.RequiredConditions(layout), form.Table,
                    (IReadOnlyList<string>?)null);
                NavigationPermissionContext permissionContextForLayout = permissionContext with { CurrentTable = form.Table };
                layout = layoutService.Resolve(layout, license, permissionContextForLayout);
            }

            // The callback binds the physical key, storage types and draft relation id on the new
            // native context, then attaches its host with the parent context.
            PascalExecutionContext context = prepared.Plan.OpenWithCancellation(RowId(nativeId),
                WireValues(form, columns, record), runs, token, null, parent.LoginIdentity, native =>
                {
                    BindPhysicalKey(native, physical);
                    BindStorageTypes(form, columns, native);
                    native.DraftRelationId = draft.RelationId;
                    return service.AttachNativeHost(prepared.Plan, native, c, tx, info, RowId(nativeId), token, license,
                        parent, null, false, null);
                }, layout, false);
            // The relation field is forced to the draft's relation id and marked read-only, which
            // keeps the child tied to its parent draft.
            context.Values[table.RelationField] = RowId(draft.RelationId);
            context.HostValues["field:" + table.RelationField + ":ReadOnly"] = "true";
            foreach (LegacyFieldOptionsDefinition option in prepared.Options)
            {
                // An option list is built only for a field that is not hidden in the layout and is
                // visible in the form.
                if (!layout.Fields.Any(field => field.Name == option.Field && !field.Hidden) ||
                    !form.Fields.Any(field => field.Name == option.Field && field.Visible)) continue;
                // An unsupported definition gets an entry with no values and both its availability
                // and has-more flags false, and no query is run for it.
                if (!option.Supported)
                {
                    options[option.Field] = new LegacyFieldOptions(option.Module, option.FormKey, option.Field, option.Editor,
                        false, option.AllowsCustomValue, false, option.ValueSemantics, [],
                        option.Sources, option.Diagnostics);
                    continue;
                }
                // Values are read through the opened child context and are capped by
                // CallCenterStepLimit.
                LegacyFieldOptionSnapshot result = await service.database.MaterializeLegacyFieldOptionsAsync(c, tx, info,
                    option, CallCenterStepLimit, token, false, context, null, null, null);
                options[option.Field] = new LegacyFieldOptions(option.Module, option.FormKey, option.Field, option.Editor,
                    true, option.AllowsCustomValue, result.HasMore, option.ValueSemantics, result.Options, option.Sources,
                    option.Diagnostics);
            }
            return context;
        }
    }

    private sealed partial class SourceDraftChildSave
    {
        public FormService service = null!;
        public FormSessions.Lease lease = null!;
        public SourceFormDraft draft = null!;
        public LegacyFormShowTable source = null!;
        public PascalExecutionContext parent = null!;
        public LicenseStatus license = null!;
        public SourceDraftChild state = null!;
        public SourceDocumentDraft table = null!;
        public FormSessionScope scope;
        public PascalExecutionContext child = null!;
        public InvoiceChildSaveRequest request = null!;
        public SourceHttpEffects effects = null!;
        public NativeConfirmationSessions.Reply reply = null!;
        public AfterAddParentSave? parentSave;
        public bool keepParentDraft;

        /// <summary>
        /// True once a parent save has been assigned; null means the save has no parent step.
        /// </summary>
        internal bool HasParentSave() => parentSave is not null;
    }
}
