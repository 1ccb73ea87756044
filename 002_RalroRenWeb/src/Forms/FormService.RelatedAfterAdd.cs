/*
 * Decides and runs the follow-up work after a row is added, edited inline or imported into a child
 * list of a parent form. One method builds a SourceUpdateGuard that holds the connection,
 * transaction, lease and mode-specific labels, and returns its RequireSourceUpdate method as the
 * callback for child writes. Another validates the child save, then optionally runs the onafteradd
 * host script, a barcode step, a parent save and implicit scripts, in that order. It returns a
 * cloned parent context for the list refresh. Child forms and their table attributes are looked up
 * through the catalog's XML form definitions.
 */
using System.Data.Common;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// The returned delegate carries all arguments through the guard, so the connection and
    /// transaction must stay open for as long as the callback can be invoked.
    /// </summary>
    private async Task<Action<string>> PrepareChildCallbackAsync(LicenseStatus license, ConnectionInfo info, CancellationToken ct, FormSessions.Lease lease, PascalExecutionContext draftContext, DbConnection c, DbTransaction tx, string? importDraftRelation, Dictionary<string,Dictionary<string,string>>? before, SourceFormDraft? draft, LegacyFormShowTable source, Dictionary<string, string> parent, bool import, bool inlineEdit)
    {
        // Import takes priority over inline edit, so import=true with inlineEdit=true yields
        // "ondone", code "child_import_" and the import rollback message.
        string event_name; event_name = import?"ondone":(inlineEdit?ChildInlineHook:"onafteradd");
        string code; code = import?"child_import_":(inlineEdit?"child_inline_":"child_afteradd_");
        string rollback; rollback = import?"Wycofano import.":(inlineEdit?"Wycofano edycję komórki.":"Wycofano wybór.");
        string table = source.ParentLink.ChildTable;
        // True only for a plain after-add without a draft, on a saved parent (RecordId not "0"),
        // for these two tables. The onafteradd attribute must name this procedure, ignoring case,
        // surrounding spaces and leading '%' signs. When true, a missing child form is tolerated
        // below.
        bool correspondenceAttachments = !import && !inlineEdit && draft==null && lease.Scope.RecordId!="0" && lease.Plan.Form.Table=="dk_ks_koresp" && table=="dk_ks_koresp_spr" &&
           (source.QueryAttributes.GetValueOrDefault("onafteradd","").Trim().TrimStart('%')).Equals("aktualizuj_zalaczniki_dodaj",StringComparison.OrdinalIgnoreCase);
        // Invoice product row lists resolve their child form in the "04_faktury" module instead of
        // the session's module.
        string source_module = SourceInvoiceProductRows.List(lease.Scope.Module,source) ? "04_faktury" : lease.Scope.Module;
        XmlForm? child = _catalog.ResolveNavigationForm(source_module, table, table + ":" + LegacyChildActions.Variant(source,null,false), f =>
        {
            // A candidate form must target the child table and either declare no
            // parent_other_table or declare one equal to the parent table, ignoring case.
            var po=FormTableAttribute(f,"parent_other_table"); return string.Equals(f.Table,source.ParentLink.ChildTable,StringComparison.OrdinalIgnoreCase) && (string.IsNullOrEmpty(po)||string.Equals(po,source.ParentLink.ParentTable,StringComparison.OrdinalIgnoreCase));
        });
        if(child is null && !correspondenceAttachments) throw new ApiException(422,"child_schema_invalid","Rejestr docelowy pozycji listy podrzędnej nie zawiera pól źródła.");
        string relationField=draft?.Table(source)?.RelationField??source.ParentLink.ChildField;
        // When the child table marks parent_other_table as "1", only the relation field may be
        // written. Otherwise every field except id_dok, prefix and nr_dok is allowed. The set is
        // null when no child form was found.
        HashSet<string>? allowed=child==null?null:child.Fields.Where(field=>FormTableAttribute(child,"parent_other_table")=="1"?field.Name==relationField:!string.Equals(field.Name,"id_dok",StringComparison.OrdinalIgnoreCase)&&!string.Equals(field.Name,"prefix",StringComparison.OrdinalIgnoreCase)&&!string.Equals(field.Name,"nr_dok",StringComparison.OrdinalIgnoreCase)).Select(field=>field.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An import relation wins. Without a draft the id comes from the session record, and with
        // a draft it comes from the draft's relation id.
        string relationId=importDraftRelation ?? (draft==null?SourceNavigationFormIdentity.SourceId(lease.Scope.RecordId,lease.Context):RowId(draft.RelationId));
        NavigationPredicatePlan? scopePredicate=null;
        // A scope predicate is compiled only when the parent link has neither a query nor a read
        // query. It uses the list's "where" attribute against the child table's real columns.
        if(child!=null&&source.ParentLink.Query==null&&source.ParentLink.ReadQuery==null)
        {
            string where=source.QueryAttributes.GetValueOrDefault("where",""); string childTable=table;
            var childColumns = await Columns(c,tx,info.Database,table,ct);
            scopePredicate = NavigationPredicate.Compile(where,childTable,childColumns.Select(column=>column.Name).ToArray(),
                SourceContextRelation.Values(relationId,parent));
        }
        // A missing before-snapshot becomes an empty dictionary, so the guard never has to check
        // for null.
        return new SourceUpdateGuard{service=this,code=code,eventName=event_name,table=table,relationField=relationField,info=info,ct=ct,
            correspondenceAttachments=correspondenceAttachments,lease=lease,draftContext=draftContext,c=c,tx=tx,allowed=allowed,rollback=rollback,
            importDraftRelation=importDraftRelation,before=before??new(),scopePredicate=scopePredicate,draft=draft,source=source,parent=parent}.RequireSourceUpdate;
    }

    /// <summary>
    /// Acts only on the purchase invoice variant, and only when the draft has dk_faktury_pr rows
    /// with native ids and both the stock option and id_dt are "1" after the scripts.
    /// </summary>
    private static async Task CompleteInvoicePurchaseStockAsync(FormLifecyclePlan plan, SourceFormDraft? draft, PascalExecutionContext after, DbConnection connection, DbTransaction? transaction, ConnectionInfo info, List<HookRun> runs, CancellationToken ct)
    {
        XmlForm? plannedForm=plan.Form;
        if(plannedForm?.Module=="04_faktury" && plannedForm.Key=="dk_faktury:idzakupowa")
        {
            IReadOnlyList<long>? rows=draft?.Tables.SingleOrDefault(tableDraft=>tableDraft.ChildTable=="dk_faktury_pr")?.NativeIds;
            if(rows!=null&&rows.Count>0&&after.Values.GetValueOrDefault(PurchaseStockOption)=="1"&&after.Values.GetValueOrDefault("id_dt")=="1")
                await CompletePurchaseStockRowsAsync(plan,after,rows,connection,transaction,info,runs,ct);
        }
    }

    private async Task<RelatedChildListUpdate?> RunRelatedAfterAddAsync(AfterAddParentSave? earlyParentSave, RelatedFormBinding binding, string childId, DbConnection c, DbTransaction? tx, ConnectionInfo info, LegacyRestrictions? restrictions, LicenseStatus? license, CancellationToken ct, PascalExecutionContext? parentContext, FormSessions.Lease? parentLease, List<HookRun>? runs, LegacyFormShowTable earlySource, bool added, FormLifecyclePlan? parentPlan, bool requestedParentSave, SourceFormDraft? parentDraft, NativeConfirmationSessions.Reply? confirmation, IReadOnlyList<long>? materializedIds, PascalExecutionContext? caller)
    {
        // The parent was already saved earlier. If it was new, the binding is re-pointed at the
        // newly assigned record id so validation checks the real parent, and the stored values are
        // re-read. A vanished parent gives 409.
        if (earlyParentSave != null)
        {
            RelatedFormBinding nativeParent=earlyParentSave.WasNew?binding with
            {
                Scope=binding.Scope with{RecordId=earlyParentSave.RecordId},
                RelationId=earlyParentSave.RecordId
            }:binding;
            await ValidateRelatedSaveAsync(nativeParent,childId,false,c,tx,info,restrictions,license!,ct,parentContext!);
            Dictionary<string,string> parentState = await ReadRecord(c,tx,info.Database,parentLease!.Plan.Form.Table,earlyParentSave.RecordId,false,ct,PhysicalKeyName(parentContext!)) ?? throw new ApiException(409,"child_parent_changed","Źródłowy zapis pozycji nie pozostawił zapisanego rodzica.");
            RequireCompletedNativeDatabase(parentContext!);
            FormSessions.ValidateState(parentContext!);
            runs!.AddRange(earlyParentSave.Saved.Runs);
            // No script state and no barcode run are reported on this path. The saved snapshot is
            // replaced by the fresh database read.
            return new RelatedChildListUpdate(earlySource.SourceIdentity,null,FormSessions.Clone(parentContext!),earlyParentSave with { Saved=earlyParentSave.Saved with { Stored=parentState } },false);
        }
        LegacyFormShowTable? child = await ValidateRelatedSaveAsync(binding,childId,added,c,tx,info,restrictions,license!,ct,parentContext!);
        if (child is null) return null;
        // Host scripts run only for additions whose child list declares a non-blank onafteradd.
        bool host = added && !string.IsNullOrWhiteSpace(child.QueryAttributes.GetValueOrDefault("onafteradd"));
        // Barcode rows added under a saved stock label record get their own after-add step instead
        // of implicit scripts.
        bool productLabel = added && parentLease?.Scope is FormSessionScope { Module: "03_magazyn", RecordId: not "0" } &&
            parentPlan?.Form.Table == StockLabelTable && child.ParentLink is { ChildTable: "dk_kodykreskowe", ChildField: "id_produktu" };
        FormPreparedScript[] implicitScripts = added && !productLabel && parentLease != null && parentContext != null ? ImplicitAfterAddScripts(parentLease, parentContext) : [];
        // With nothing to run and no save requested, the result is null and no parent session is
        // required.
        if (!host && !requestedParentSave && !productLabel && implicitScripts.Length == 0) return null;
        if (parentPlan is null || parentContext is null || runs is null)
            throw new ApiException(422,"child_afteradd_context","Akcja onafteradd wymaga sesji źródłowego formularza nadrzędnego.");
        if (parentLease is null || license is null)
            throw new ApiException(422,"child_afteradd_context","Akcja onafteradd wymaga aktualnej sesji i uprawnień rodzica.");
        if (requestedParentSave)
        {
            // Permission is checked as "add" for an unsaved parent (RecordId "0") and "edit"
            // otherwise.
            RequireOriginAction(parentPlan.Form,parentContext,parentContext.RecordId=="0"?"add":"edit",license);
            RequireSaveButton(parentPlan,parentContext);
        }
        RequireBoundParentState(parentLease,parentContext,parentDraft);
        WdbAfterAddOutcome? outcome = null;
        if (host)
        {
            var plan = WdbAfterAddScripts(parentLease,child); var prior = new Dictionary<string,Dictionary<string,string>>();
            outcome = await RunWdbAfterAddAsync(parentLease,child,plan,parentContext,parentDraft,confirmation,c,tx,info,license,materializedIds,caller,parentContext.Values.ToDictionary(p=>p.Key,p=>p.Value),prior,false,runs,ct);
        }
        bool barcodeRun = productLabel && await RunProductBarcodeAfterAddAsync(parentLease,parentContext,childId,c,tx,info,license,runs,ct);
        AfterAddParentSave? parentSave = outcome?.SavedParent;
        // The parent is saved here only when the host script did not already save it.
        if (requestedParentSave && parentSave is null)
            parentSave = await SaveAfterAddParentAsync(parentLease,parentContext,c,tx,info,license,ct,parentDraft,materializedIds,confirmation,caller);
        // Implicit scripts are skipped when the save asked to close the form or when the save
        // button is not available.
        if (implicitScripts.Length != 0 && parentSave?.Saved.CloseRequested != true && SaveButtonAvailable(parentPlan,parentContext))
            RunImplicitAfterAdd(parentLease,parentContext,implicitScripts,child.ParentLink.ChildTable,childId,"1",c,tx,info,license,runs,ct);
        RequireCompletedNativeDatabase(parentContext);
        // Parent-save runs are appended after the runs already recorded by the scripts.
        if (parentSave is not null)
            runs.AddRange(parentSave.Saved.Runs);
        return new RelatedChildListUpdate(child.SourceIdentity,outcome?.State,FormSessions.Clone(parentContext),parentSave,barcodeRun);
    }

    // An attribute of the form's own table element in its XML definition.
    private string? FormTableAttribute(XmlForm form, string name) =>
        (string?)_catalog.ReadFormConfig(form).Descendants("tables").Elements("table").FirstOrDefault(table =>
            (string?)table.Attribute("name") == form.Table && ((string?)table.Attribute("idname") ?? "default") == form.Variant)
            ?.Attribute(name);
}
