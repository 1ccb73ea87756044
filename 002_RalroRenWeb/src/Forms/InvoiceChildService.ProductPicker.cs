using System.Globalization;
using System.Security.Cryptography;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

public sealed partial class InvoiceChildService
{
    /// <summary>
    /// The product window of an invoice line: the source field picker of the line's "nazwa" field,
    /// read as the form field picker reads it. The first call opens it and issues a picker token;
    /// later calls with the token page, cancel or select a row. A selected row's values go into the
    /// line through its script host, inside a rolled-back draft, and the line session keeps them.
    /// </summary>
    public async Task<InvoiceChildPickerResult> ProductPickerAsync(string module, string key, string parentId,
        InvoiceChildPickerRequest request, CancellationToken ct)
    {
        // Search up to 200 characters, offset 0 to 5000 and tab 0 to 31, as in the form picker; a
        // cancel may not also carry a selection.
        if (request.Search is null || request.Search.Length > 200 || request.Offset is < 0 or > 5000
            || request.Tab is < 0 or > 31 || request.Cancelled && request.SelectedId is not null)
            throw SourceFieldPicker.Unsupported();
        var license = await RequireLicense(ct);
        RequireProgramAccess(module, license!);
        // Besides the module's own access, the picker needs access to the stock programs it reads.
        SourceFormProgramAccess.Require(configuration, programs, license, module, ["dk_magazyn", "dk_magazyn_lista"]);
        var scope = await ParentScope(module, key, parentId, ct);
        using var lease = await sessions.AcquireAsync(request.SessionId, scope, ct);
        var state = State(request.ChildSessionId, request.SessionId, scope);
        RequireProgramAccess(lease.Plan.Form, state.Plan.Form, license!);
        RequireMutationAllowed(lease.Context, state.SourceIdentity);
        RequireMutationAllowed(state.Context);
        RequireProductField(state, "nazwa", false);
        var picker = SourceFieldPicker.Read(state.Plan.SourceTable, state.Plan.Layout, "nazwa", forms.ReadConfig);
        // This also keeps request.Tab within picker.Tabs, so states[index] below is always in
        // range.
        if (picker.Loader is not null || request.Tab >= picker.Tabs.Count) throw SourceFieldPicker.Unavailable();
        // A continuing call must present the token of this line's open picker, for the same
        // definition and plan.
        var active = state.ProductPicker;
        // An initial call carries no token, no selection and no cancel. Every other call continues
        // an open picker.
        var initial = request.PickerToken is null && request.SelectedId is null && !request.Cancelled;
        if (!initial && (active is null || active.Token != request.PickerToken
            || active.Fingerprint != picker.Fingerprint || !ReferenceEquals(active.Plan, state.Plan)))
            throw new ApiException(409, "field_picker_expired",
                "Okno wyboru wygasło, zostało już zamknięte albo należy do innego pola. Otwórz je ponownie.");
        if (request.SelectedId is not null && request.Fingerprint != picker.Fingerprint)
            throw new ApiException(409, "field_picker_changed", "Definicja wyboru zmieniła się. Otwórz Szukaj ponownie.");
        var parent = Parent(lease, request.ParentValues);
        // The work is done on a clone of the line context. The session's context is replaced only
        // after a selection applies, so paging and cancel leave it unchanged.
        var context = FormSessions.Clone(state.Context);
        Apply(state.Plan.Form, context, request.Values);
        var snapshot = drafts.Snapshot(request.SessionId, scope);
        // A relation id is set only for a document that does not exist yet.
        context.DraftRelationId = snapshot.ExistingDocument ? null : snapshot.RelationId;
        parent.DraftRelationId = snapshot.ExistingDocument ? null : snapshot.RelationId;
        var pick = new FormFieldPickerRequest(request.SessionId, "nazwa", request.Values, request.Tab, request.Search,
            request.Offset, request.SelectedId, request.Fingerprint, null, request.PickerToken, request.Cancelled);
        // Everything in this draft is rolled back. Only the values copied into the cloned context,
        // and the parent committed afterwards, outlast it.
        var (tabs, tabIndex, page) = await database.RollbackInvoiceDraftAsync(configuration, async (c, tx, info, token) =>
        {
            await database.RequireFormScopeAsync(c, tx, info, module, key, parentId, scope, token);
            await RequireCurrentSavedParentAsync(c, tx, info, lease, token, true);
            var conditions = LegacyFormLayoutService.RequiredConditions(state.Plan.Layout)
                .Concat(SourceFieldPicker.Conditions(picker.Object))
                .Concat(picker.Object.Descendants().SelectMany(SourceFieldPicker.Conditions))
                .Distinct().ToArray();
            var permissions = (await database.GetNavigationPermissionContextAsync(c, tx, info, token, conditions,
                state.Plan.Form.Table)) with { FieldValues = context.Values };
            if (!SourceFieldPicker.Available(picker.Object, license!, permissions)) throw SourceFieldPicker.Unavailable();
            // A tab that does not compile is reported with its diagnostic instead of failing the
            // whole window.
            var states = picker.Tabs.Select((tab, index) =>
            {
                var caption = (string?)tab.Attribute("caption") ?? "Lista";
                try
                {
                    var compiled = SourceFieldPicker.Compile(tab);
                    var supported = SourceFieldPicker.Available(tab, license!, permissions)
                        && SourceFieldPicker.Available(compiled.Source, license!, permissions with { CurrentTable = compiled.Table });
                    return new FormFieldPickerTab(index, caption, supported, supported ? null : "Zakładka niedostępna według warunków XML.");
                }
                catch (ApiException error)
                {
                    return new FormFieldPickerTab(index, caption, false, error.Message);
                }
            }).ToArray();
            var index = request.Tab;
            // A plain browse falls back to the first supported tab; a selection is tied to its tab.
            if (!states[index].Supported)
            {
                if (request.SelectedId is null && !request.Cancelled && states.Any(tab => tab.Supported))
                    index = states.First(tab => tab.Supported).Index;
                else throw new ApiException(422, "field_picker_tab", states[index].Diagnostic);
            }
            AttachPositionHost(parent, c, tx, info, lease.Plan, token, license!);
            var nativeIds = await MaterializeSnapshotAsync(c, tx, info, state.Plan.Form, snapshot, scope, token,
                row => InvoiceSavedDeletion.Run(forms, pascal, database, lease.Plan, parent, scope, c, tx, info, row, token));
            // While in the draft, the line runs under its materialized native id. It is set back
            // to state.RowId after the rollback.
            context.RecordId = NativeProductRecordId(state, nativeIds).ToString(CultureInfo.InvariantCulture);
            var host = AttachPositionHost(context, c, tx, info, state.Plan, token, license!, parent);
            var query = SourceFieldPicker.Compile(picker.Tabs[index]);
            var live = permissions with { FieldValues = context.Values, CurrentTable = query.Table };
            if (!SourceFieldPicker.Available(query.Source, license!, live)) throw SourceFieldPicker.Unavailable();
            var columns = query.Columns.Where(column => SourceFieldPicker.Available(column.Source, license!, live)
                && SourceFieldPicker.PurchaseColumnAvailable(column.Source, live)).ToArray();
            // If no column of the tab is visible under the current conditions, the picker is
            // refused.
            if (columns.Length == 0) throw SourceFieldPicker.Unsupported();
            // A cancel still passes every check but reads no rows.
            if (request.Cancelled) return (states, index, (FormSelectionPage?)null);
            var rows = await FormService.ReadFieldPickerRowsAsync(database, configuration, c, tx, info, query, columns,
                context, context.RecordId, scope, pick, token);
            if (request.SelectedId is not null)
            {
                // A selection must match exactly one row; anything else means the product changed.
                if (rows.Count != 1)
                    throw new ApiException(409, "field_picker_row", "Wybrany produkt się zmienił. Wyszukaj go ponownie.");
                foreach (var pair in SourceFieldPicker.Import(query, columns, rows[0].Item2, state.Plan.Form, context.Values))
                    host.Invoke("SetValue", [pair.Key, pair.Value]);
                // A validation or operation failure here throws, so the draft is rolled back and
                // the session keeps its old context.
                state.Plan.ValidateFields(context);
                RequireCompletedSourceOperation(context, parent);
                return (states, index, null);
            }
            return (states, index, await FormService.FieldPickerPageAsync(database, c, tx, info, module, picker, query,
                columns, rows, request.Offset, context, license!, live, token));
        }, ct);
        // The hosts were bound to the rolled-back connection, so they are detached before the
        // context is kept.
        context.Host = null;
        parent.Host = null;
        context.RecordId = state.RowId.ToString(CultureInfo.InvariantCulture);
        if (request.Cancelled || request.SelectedId is not null)
        {
            // Cancel and selection both close the picker; a later call has to open it again with a
            // new token.
            state.ProductPicker = null;
            if (request.Cancelled) return new InvoiceChildPickerResult();
            state.Context = context;
            lease.Commit(parent);
            return new InvoiceChildPickerResult(Applied: new InvoiceChildResult(false, state.RowId, state.Version,
                Values(context), Values(parent), [], [.. context.Messages])
            {
                HostEffects = FormHostEffects.Project(context, true),
                ScriptButtons = state.Plan.Buttons(context)
            });
        }
        // Paging keeps the existing token. A new picker gets 24 random bytes, which makes 48 hex
        // characters.
        var pickerToken = active?.Token ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        state.ProductPicker = new FieldPickerState(pickerToken, "nazwa", picker.Fingerprint, tabIndex, state.Version, state.Plan);
        return new InvoiceChildPickerResult(new FormFieldPickerResult(
            picker.Caption == "Wybierz rekord" ? "Wybierz produkt z magazynu" : picker.Caption, picker.Fingerprint, tabs, page)
        {
            ActiveTab = tabIndex,
            PickerToken = pickerToken,
            Subtitle = picker.Subtitle
        });
    }
}
