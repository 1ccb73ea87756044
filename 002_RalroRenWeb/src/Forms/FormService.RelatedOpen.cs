/*
 * Opens the child form behind a related-table row of a parent form. The request is checked against
 * the module's base layout, then against the session's effective layout, and license and program
 * access are verified. A session lease for the parent scope is then taken. Context values are
 * resolved through a database query on a ShowOpenState, and a target form is located from the
 * resolved table and variant. Seed values for a new child are built and passed to LoadCoreAsync,
 * together with a RelatedFormBinding that ties the child to the parent lease.
 */
using System.Data.Common;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Returns the loaded child record or throws ApiException with 403, 404 or 422. RecordId "0"
    /// means adding a row, and any other value means editing one. When sourceDefaults is given, its
    /// entries override the relation-derived defaults, and it is also passed on to LoadCoreAsync.
    /// </summary>
    internal async Task<FormRecord> OpenRelatedAsync(RelatedFormRequest request, string module,
        string key, string parentId, CancellationToken ct, SourceOpeningDialogs.Job job,
        IReadOnlyDictionary<string, string>? sourceDefaults = null)
    {
        // The trace is disposed when the method returns, so the measurement includes the final
        // child load.
        using var trace = OperationTrace.Measure("form.open-related");
        var parent = _catalog.Get(module, key); ValidateId(parentId);
        ValidateId(request.RecordId, true);
        var layout = new LegacyFormLayoutCatalog(this._catalog).Get(module, key);
        // SingleOrDefault throws if two rows match the request. No match is reported as 404.
        var source = layout.ShowTables.SingleOrDefault(row => SameSourceIdentity(row, request))
            ?? throw new ApiException(404, "child_table_missing", "Nie znaleziono źródłowej tabeli podrzędnej.");
        var link = LegacyChildTableService.ValidateRelation(layout, source);
        var invoiceChild = SourceInvoiceProductRows.List(module, source);
        // Invoice product tables need a SourceRow that is valid for the record id, and every other
        // table must not send one. Both mismatches are rejected.
        if (invoiceChild
            ? request.SourceRow == null || !SourceInvoiceProductRows.Valid(request.SourceRow, request.RecordId)
            : request.SourceRow != null) throw SourceInvoiceProductRows.Invalid();
        // A table-edit target always edits an existing record, so the check below refuses an add
        // through it.
        var editTarget = SourceTableEdit.Read(source, request.DoubleClick, request.RecordId == "0");
        if (editTarget != null && request.RecordId == "0")
            throw SourceTableEdit.Bad("To powiązanie edytuje istniejący rekord. Dodaj nowy rekord przez źródłową listę wyboru.");
        if (request.RecordId == "0" && !LegacyChildTableService.SourceAllowsAdd(source))
            throw new ApiException(403, "child_add_disabled", "Źródłowy XML nie udostępnia dodawania w tej tabeli.");
        // A double-click is checked against its own permission instead of the plain "edit" action.
        if (request.RecordId != "0" && (request.DoubleClick
            ? !LegacyChildActions.AllowsDoubleClick(source) : !LegacyChildActions.Allows(source, "edit")))
            throw new ApiException(403, "child_edit_disabled", "Źródłowy XML nie udostępnia edycji w tej tabeli.");
        if (source.Adapter is not "source-records" and not "source-context"
            and not "source-query")
            throw new ApiException(422, "child_form_unsupported",
                "Ten typ pozycji używa osobnego formularza szkicu.");
        // The license is fetched and checked before _licenses is tested for null, so a missing
        // license context is reported only after the access checks.
        var license = await RequireLicense(ct); RequireProgramAccess(parent, license);
        if (_licenses == null) throw new ApiException(422, "child_form_unsupported",
            "Brakuje kontekstu licencji.");
        // The base layout is passed in, and the effective one adds session state such as hidden
        // tables. Single assumes the row matched earlier is still present, and it throws if that
        // row is missing.
        var effectiveLayout = await new LegacyFormLayoutService(new LegacyFormLayoutCatalog(this._catalog), _database, _licenses)
            .GetAsync(module, key, ct, layout);
        var popupSource = effectiveLayout.ShowTables.Single(row => SameSourceIdentity(row, request));
        if (popupSource.Hidden)
            throw new ApiException(403, "child_table_hidden", popupSource.UnavailableReason
                ?? "Tabela podrzędna jest ukryta dla tej sesji.");
        // The edit target's table takes precedence over the relation's child table.
        var targetTable = editTarget?.Table ?? link.ChildTable;
        var targetId = request.RecordId;
        var variant = invoiceChild ? "#if#id_dt#idsprzedazowa|0?idsprzedazowa|1?idzakupowa"
            : editTarget?.Variant ?? LegacyChildActions.Variant(source, null, false);
        var selector = SourceFormVariant.Parse(variant);
        var status = await _database.GetStatusAsync(ct);
        var scope = FormSessionScope.From(status, module, key, parentId);
        // Everything from here on runs inside try, so the lease is disposed in finally on every
        // path, including failures.
        var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        try
        {
            if (InvoiceChildService.IsPurchaseCorrection(lease.Context)
                && InvoiceChildService.PurchaseCorrectionTable(source))
                throw PurchaseCorrectionPositionFailure();
            SourceUnsavedChildren.Require(parentId, parent, source);
            // The native parent value from the lease context is preferred over the parentId from
            // the request.
            var nativeParentId = SourceNavigationFormIdentity.ParentValue(lease.Context);
            var relationId = nativeParentId ?? parentId;
            // Merged source variables must remain available until every
            // nested continuation or external handoff started from this
            // form has reached its own terminal state.
            using var contextCancel = lease.SourceContinuationCancellation.Register(job.Cancel);
            // Checked after the registration, so a cancellation that arrived earlier still stops
            // the open here.
            ct.ThrowIfCancellationRequested();
            SourceObjectLists.RequireAvailable(lease, source);
            ReceiveRelatedValues(lease, request.Values);
            // An Enabled value that is missing does not match "false" or "0", so only an explicit
            // false or zero on the form or the table blocks the open.
            if (lease.Context.HostValues.GetValueOrDefault("field:$form:Enabled") is
                    "false" or "0" || !SourceControlEnabled.Allowed(lease.Context, source.SourceIdentity)
                || lease.Context.HostValues.GetValueOrDefault(
                    $"table:{source.SourceIdentity}:Enabled") is "false" or "0") throw
                new ApiException(403, "child_form_disabled",
                    "Źródłowy skrypt zablokował tę tabelę lub dokument.");
            // parentId is kept only when the parent form is the lease's own scope, and otherwise
            // it is set to null.
            var open = new ShowOpenState
            {
                service = this, module = module, key = key, scope = scope, lease = lease, request = request,
                editTarget = editTarget, source = source, parent = parent, link = link, relationId = relationId,
                nativeParentId = nativeParentId, selector = selector, targetTable = targetTable, targetId = targetId,
                variant = variant, parentId = parent.Module == lease.Scope.Module
                    && parent.Key == lease.Scope.FormKey ? parentId : null!
            };
            // The context query may rewrite targetId and variant, so both are copied back from the
            // state.
            var values = await _database.QueryAsync(open.ResolveShowOpenContextAsync, ct);
            (targetId, variant) = (open.targetId, open.variant);
            // Lease context values overwrite query values that have the same key.
            foreach (var pair in lease.Context.Values) values[pair.Key] = pair.Value;
            // Only the segment after the first colon is used. For example, a result of "t:default"
            // gives the group "default".
            var targetGroup = EffectiveFormKey(targetTable + ":" + variant, license).Split(':')[1];
            // Invoice children always look up their form in the "04_faktury" module. For a new
            // record, the table's own missing-editor reason is preferred in the error.
            var target = SourcePlanner.Target(_catalog, source, invoiceChild ? "04_faktury" : module,
                targetGroup,
                form => ProgramAllowsForm(form, license!),
                targetTable, false, license)
                ?? throw new ApiException(422, "child_form_ambiguous",
                    targetId == "0" ? LegacyChildActions.MissingEditorReason(source, _catalog)
                        ?? "Nie znaleziono formularza wskazanego przez XML w module ani wspólnej definicji systemowej."
                        : "Nie znaleziono formularza wskazanego przez XML w module ani wspólnej definicji systemowej.");
            // Promise lookup assigns main values by form-field label.
            IReadOnlyDictionary<string, string> relatedDefaults = editTarget != null
                && !SourceTableEdit.UsesListDefaults(source, request.DoubleClick)
                ? new Dictionary<string, string>()
                : SourceContextRelation.Defaults(
                    source.QueryAttributes.GetValueOrDefault("default", ""), relationId, values);
            if (sourceDefaults != null)
            {
                // The merge is case-insensitive, and entries from sourceDefaults win over relation
                // defaults that have the same key.
                var merged = new Dictionary<string, string>(relatedDefaults,
                    StringComparer.OrdinalIgnoreCase);
                foreach (var pair in sourceDefaults) merged[pair.Key] = pair.Value;
                relatedDefaults = merged;
            }
            // ECOM appends its own current-user criterion; the shared WEB cart passes idr=-id.
            if (parentId == "0" && SourceOperationalForms.UserCart(parent)
                && target.Table == CartPositionTable && request.RecordId == "0")
                relatedDefaults = new Dictionary<string, string>(relatedDefaults ?? new Dictionary<string, string>())
                    { ["idr"] = "-" + scope.UserId };
            // True only for a purchase-invoice parent opening the purchase detail form without an
            // edit target. In that case the child field of the link becomes the relation field.
            var purchaseCorrectionMaster = module == "04_faktury"
                && parent.Key == "dk_faktury:idzakupowa"
                && target.Key == "dk_faktury_pr:zakup"
                && link.ChildField == "id_dokumentu" && editTarget == null;
            // With an edit target, no automatic relation field is derived.
            var autoRelationField = purchaseCorrectionMaster
                    ? link.ChildField
                    : editTarget == null
                    ? SourceShowTableRelation.AutoRelationField(source.QueryAttributes,
                        link.ChildTable)
                : null;
            // Only the source-records adapter falls back to the link's child field.
            var relationField = autoRelationField
                ?? (source.Adapter == "source-records" ? link.ChildField : null);
            var childSeedValues = relatedDefaults;
            // The relation is seeded only for a new record whose target form has the field. TryAdd
            // keeps an existing default, so a default id_dokumentu=5 stays 5 even when relationId
            // is 7.
            if (relationField != null
                && request.RecordId == "0"
                && target.Fields.Any(field => IsRelationField(field, relationField)))
            {
                var seeded = new Dictionary<string, string>(relatedDefaults ?? new Dictionary<string, string>(),
                    StringComparer.OrdinalIgnoreCase);
                seeded.TryAdd(relationField, relationId);
                childSeedValues = seeded;
            }
            // Blank values and keys the target form lacks are dropped, and the result stays
            // case-insensitive.
            if (childSeedValues != null)
                childSeedValues = childSeedValues
                        .Where(pair => pair.Value.Trim().Length > 0
                            && TargetHasField(target, pair))
                        .ToDictionary(pair => pair.Key, pair => pair.Value,
                            StringComparer.OrdinalIgnoreCase);
            // Modal calculations apply only to the order header form that opens its detail form
            // through id_dokumentu.
            var modalCalculations = module == "05_zamowienia"
                && key == "dk_zamowienia:default"
                && target.Module == module && target.Key == "dk_zamowienia_pr:default"
                && link.ChildField == "id_dokumentu";
            // RelationId carries the native parent value, which may be null, rather than
            // relationId. EditTarget is set only when the table defines an edit target.
            var binding = new RelatedFormBinding(lease.Id, lease.Scope,
                    source.SourceIdentity, modalCalculations
                    ? RelatedParentCalculationMode(lease.Context) : "")
                    { AutoRelationField = autoRelationField, RelationId = nativeParentId,
                    OnlyModal = source.OnlyModal,
                    EditTarget = editTarget == null ? null : new RelatedEditTarget(
                        request.RecordId, target.Table, targetId, request.DoubleClick,
                        SourceTableEdit.Fingerprint(source)) };
            // Source child rows place calculations and enabled state in merged
            // scripting; promoted source-records rows carry modal calculations
            // when both tables are the admitted order header and detail form.
            return await LoadCoreAsync(target.Module, target.Key, targetId, null,
                childSeedValues is null ? null : new(childSeedValues, StringComparer.OrdinalIgnoreCase),
                ct, binding, lease, executeFormActions: true, keepAlive: false,
                sourceDefaults: sourceDefaults, job: job);
        }
        finally { lease.Dispose(); }
    }
}
