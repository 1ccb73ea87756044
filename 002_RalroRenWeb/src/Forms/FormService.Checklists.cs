/*
 * Form checklist fields (Kind "ids") are handled here: reading their option lists for a live
 * session, merging those lists into a form and layout, and checking submitted comma-separated
 * selections against them. Child-table access for the open document is also guarded here: locating
 * the table, enforcing enable/hide flags and parent version, confirming a child row belongs to the
 * parent, and running Pascal hooks whose "false" result blocks the action. ChecklistAsync,
 * ResolveChecklists and ValidateChecklists all obtain options through ReadChecklist. The
 * child-table helpers run inside a caller-supplied connection and transaction.
 */
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Pascal;
namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>Otwarte lista wyborów. Jej zbiór pochodzi wyłącznie z istniejącego źródła XML.</summary>
    public async Task<FormChecklist> ChecklistAsync(string module, string key,string id, FormChecklistRequest request,CancellationToken ct)
    {
        // The request is rejected with 400 before any session or license work when it is missing,
        // has no Values, or names a field that is not a valid identifier.
        if (request is null||request.Values is null || !FormCatalog.ValidIdentifier(request.Field))
        {
            throw new ApiException(400,"checklist_request","Nieprawidłowe żądanie listy zaznaczeń.");
        }
        ValidateId(id);var license=await RequireLicense(ct);
        var status=await _database.GetStatusAsync(ct);var scope=FormSessionScope.From(status,module,key,id);
        // The session lease and the related parent lease are held for the whole method and
        // released by the using declarations on return or exception.
        using var lease=await _sessions.AcquireAsync(request.SessionId,scope,ct);
        using var parentLease=await AcquireRelatedParentAsync(lease.Parent,ct);
        _modalFlows.RequireIdle(lease.Id);
        RequireProgramAccess(lease.Plan.Form,license);
        // Field names are matched case-sensitively, so "Tags" and "tags" are different fields.
        var field=lease.Plan.Form.Fields.SingleOrDefault(candidate=>string.Equals(candidate.Name,request.Field,StringComparison.Ordinal));
        // Each of these conditions gives the same 422 response, so callers cannot tell whether the
        // form, the license, or the field made the checklist unavailable.
        if(lease.Plan.NativeHost !=true||!lease.Plan.Supported||IsReadOnlyForm(lease.Context)||license?.ReadOnly==true||
            field is null||field.ReadOnly||field.Checklist?.Kind!="ids")
        {
            throw new ApiException(422,"checklist_unavailable","Lista zaznaczeń jest niedostępna.");
        }
        // Incoming values are validated, normalized against the source definition, then checked
        // against native policy and native input rules. This matches the order used elsewhere for
        // native saves.
        ValidateRequest(lease.Plan.Form,request.Values);
        FormLifecyclePlan.NormalizeSourceInput(lease.Plan.Form,request.Values);ValidateNativePolicy(lease.Plan.Form,lease.Context,request.Values);
        ValidateNativeInput(lease.Plan.Form,request.Values);
        var document=_catalog.ReadFormConfig(lease.Plan.Form);
        // The form's XML is read again, and the table whose parent attribute equals the form table
        // is compared with the table captured in the plan. Any difference, including the table now
        // being absent, returns 409 so options are never built from a changed definition.
        var current=document.Descendants("tables").Elements("table").SingleOrDefault(table=>
            string.Equals((string?)table.Attribute("parent"),lease.Plan.Form.Table,StringComparison.Ordinal));
        if(!XNode.DeepEquals(current,lease.Plan.SourceTable))
        {
            throw new ApiException(409,"checklist_changed","Definicja formularza zmieniła się. Otwórz go ponownie.");
        }
        var layout=LegacyFormLayoutCatalog.Parse(document,module,lease.Plan.Form.Table,lease.Plan.Form.Variant);
        // The bulk lifecycle step runs on FormSessions.Clone of the lease context rather than on
        // the lease context itself.
        var context=FormSessions.Clone(lease.Context);FormLifecyclePlan.ApplyBulk(context,()=>{});
        return await _database.QueryAsync(async(connection,transaction,info,token)=>
            await ReadChecklist(lease.Plan,request.Field,context,connection,transaction,info,token),ct);
    }

    /// <summary>
    /// Produces one field's option list. An unsupported source definition or an over-limit result
    /// gives an empty list with Supported=false rather than an exception, so callers must check
    /// Supported.
    /// </summary>
    private async Task<FormChecklist> ReadChecklist(
        FormLifecyclePlan plan,string field,PascalExecutionContext context,DbConnection connection,DbTransaction transaction,ConnectionInfo info,CancellationToken ct)
    {
        var definition=SourceChecklists.Options(plan.Form,plan.SourceTable,field);
        if(!definition.Supported)
        {
            // Diagnostics are joined with single spaces into the checklist's diagnostic text.
            return new FormChecklist(false,"ids",Array.Empty<FormOption>(),string.Join(" ",definition.Diagnostics));
        }
        var snapshot=await _database.MaterializeLegacyFieldOptionsAsync(
            connection,transaction,info,definition,CallCenterStepLimit,ct,false,context);
        // HasMore means the read stopped at CallCenterStepLimit. A partial list is never returned,
        // because selections could then be wrongly rejected.
        if(snapshot.HasMore)
        {
            return new FormChecklist(false,"ids",Array.Empty<FormOption>(),
                "Lista zaznaczeń przekracza limit pełnego odczytu opcji.");
        }
        return new FormChecklist(true,"ids",snapshot.Options.Select(
            option=>new FormOption(option.Value,option.Caption)).ToArray())
        {
            // ContextKey is set only on success and is derived from the definition and the context
            // values used for this read.
            ContextKey=SourceChecklists.ContextKey(definition,context)
        };
    }

    /// <summary>
    /// Returns the form and layout with live checklists attached to each visible "ids" field.
    /// Fields whose list is supported are marked EditorSupported in the layout.
    /// </summary>
    private async Task<(XmlForm Form,LegacyFormLayout Layout)> ResolveChecklists(
        FormLifecyclePlan plan,XmlForm form,LegacyFormLayout layout,PascalExecutionContext context,
        DbConnection connection,DbTransaction transaction,ConnectionInfo info,CancellationToken ct)
    {
        var definitions=new Dictionary<string,FormChecklist>(StringComparer.Ordinal);
        // A field is included only when it is visible in both the form definition and the layout
        // under the current context.
        foreach(var field in form.Fields.Where(field=>field.Checklist?.Kind=="ids" && field.Visible &&
            FormRequiredFields.Visible(field.Name,layout,context)))
        {
            try
            {
                definitions[field.Name]=await ReadChecklist(plan,field.Name,context,connection,transaction,info,ct);
            }
            catch(ApiException exception) when(exception.StatusCode==422)
            {
                // A 422 while reading keeps the field's existing checklist definition and records
                // the error message as its diagnostic. Other exceptions propagate.
                definitions[field.Name]=field.Checklist! with{Diagnostic=exception.Message};
            }
        }
        // With no qualifying fields, the inputs are returned unchanged.
        if(definitions.Count==0)
        {
            return (form,layout);
        }
        var supported=definitions.Where(item=>item.Value.Supported).Select(item=>item.Key)
            .ToHashSet(StringComparer.Ordinal);
        // Layout source identities of supported fields are collected. Below,
        // "layout_editor_adapter_required" diagnostics are dropped only for these identities,
        // while diagnostics for unsupported fields remain.
        var identities=layout.Fields.Where(field=>supported.Contains(field.Name))
            .Select(field=>field.SourceIdentity).ToHashSet(StringComparer.Ordinal);
        return (form with{Fields=form.Fields.Select(field=>definitions.TryGetValue(field.Name,out var checklist)
                ?field with{Checklist=checklist}:field).ToArray()},
            layout with{Fields=layout.Fields.Select(field=>supported.Contains(field.Name)
                ?field with{EditorSupported=true}:field).ToArray(),Diagnostics=layout.Diagnostics.Where(
                diagnostic=>diagnostic.Code!="layout_editor_adapter_required" ||
                    !identities.Contains(diagnostic.SourceIdentity)).ToArray()});
    }

    /// <summary>
    /// Checks, before saving, that every editable checklist value uses only allowed options. The
    /// allowed set is the currently readable options plus, while the checklist context is
    /// unchanged, the values already stored.
    /// </summary>
    private async Task ValidateChecklists(FormLifecyclePlan plan,PascalExecutionContext context,
        IReadOnlyDictionary<string,string>? stored,
        DbConnection connection,DbTransaction transaction,ConnectionInfo info,CancellationToken ct)
    {
        foreach(var field in plan.Form.Fields.Where(field=>field.Checklist?.Kind=="ids" && !field.ReadOnly))
        {
            var value=context.Values.GetValueOrDefault(field.Name,"");
            var before=stored?.GetValueOrDefault(field.Name)??"";
            // A field with a policy block whose value is unchanged from the stored record is
            // skipped without reading its options.
            if(context.HostValues.ContainsKey("policy:blocked:"+field.Name) && value==before)
            {
                continue;
            }
            var checklist=await ReadChecklist(plan,field.Name,context,connection,transaction,info,ct);
            var contextChanged=SourceChecklists.ContextChanged(
                SourceChecklists.Options(plan.Form,plan.SourceTable,field.Name),context,stored);
            // Example: stored "a, b", new value "b,c", current options {a,c}. With the context
            // unchanged, allowed is {a,c,b}, so the value passes. If the context changed, b is no
            // longer allowed and the save fails.
            var unavailable=contextChanged?Array.Empty<string>() : before.Split(
                ',',StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            var allowed=checklist.Options.Select(option=>option.Value).Concat(unavailable).ToHashSet(StringComparer.Ordinal);
            var selected=value.Split(',',StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            // An unsupported checklist fails even when nothing is selected. Its diagnostic
            // replaces the generic message.
            if(!checklist.Supported || selected.Any(choice=>!allowed.Contains(choice)))
            {
                throw new ApiException(422,"checklist_invalid_option",
                    checklist.Diagnostic ?? "Wybierz opcje dostępne na liście: "+field.Caption)
                {
                    IsValidation=true,
                    FieldErrors=new Dictionary<string,string>{[field.Name]="Opcje listy zmieniły się. Otwórz formularz ponownie."}
                };
            }
        }
    }
    /// <summary>
    /// For "print" on a purchase correction the table is resolved in read-menu mode, so the
    /// purchase-correction position check in ChildMenuSource is skipped. The XML must still allow
    /// the action.
    /// </summary>
    private LegacyFormShowTable ChildSource(FormSessions.Lease lease,string identity,string action)
    {
        var table=ChildMenuSource(lease,identity,action=="print" && InvoiceChildService
            .IsPurchaseCorrection(lease.Context));
        if(!LegacyChildActions.Allows(table,action))
        {
            throw new ApiException(403,"child_action_disabled","Źródłowy XML nie udostępnia tej akcji tabeli.");
        }
        return table;
    }

    private LegacyFormShowTable ChildMenuSource(FormSessions.Lease lease,string identity,bool readMenu=false,
        bool insideEvent=false,LegacyFormLayout? verifiedLayout=null)
    {
        // Outside a script event with developer mode on, sources are reloaded first so edited XML
        // is used, and a running modal flow blocks this.
        if(!insideEvent && _licenses?.DeveloperEnabled==true)
        {
            _modalFlows.RequireIdle(lease.Id);
            lease.ReloadSources();
        }
        // A layout the caller has already verified is reused. Otherwise it is read again from the
        // catalog for the session's module and form key.
        var layout=verifiedLayout??new LegacyFormLayoutCatalog(_catalog).Get(lease.Scope.Module,lease.Scope.FormKey);
        var table=layout.ShowTables.SingleOrDefault(table=>table.SourceIdentity==identity)
            ?? throw new ApiException(404,"child_table_missing","Nie znaleziono tej tabeli w otwartym formularzu.");
        LegacyChildTableService.ValidateRelation(layout,table);
        if(!readMenu && InvoiceChildService.IsPurchaseCorrection(lease.Context) &&
            InvoiceChildService.PurchaseCorrectionTable(table))
        {
            throw PurchaseCorrectionPositionFailure();
        }
        SourceObjectLists.RequireAvailable(lease,table);
        if(table.Hidden)
        {
            throw new ApiException(403,"child_action_disabled","Źródłowy XML nie udostępnia tej tabeli.");
        }
        // For a read-menu request on a read-only form, a missing read:FormEnabled counts as
        // "false" and blocks. Otherwise a missing field:$form:Enabled is null and does not block.
        var formDisabled=readMenu && IsReadOnlyForm(lease.Context)
            ?lease.Context.HostValues.GetValueOrDefault("read:FormEnabled","false")
            :lease.Context.HostValues.GetValueOrDefault("field:$form:Enabled");
        // "false" and "0" are both treated as disabled, for the form and for the table-specific
        // Enabled flag.
        if(formDisabled is "false" or "0" || !SourceControlEnabled.Allowed(lease.Context,table.SourceIdentity) ||
            lease.Context.HostValues.GetValueOrDefault("table:"+table.SourceIdentity+":Enabled") is "false" or "0")
        {
            throw new ApiException(403,"child_form_disabled","Źródłowy skrypt zablokował tabelę lub dokument.");
        }
        return table;
    }

    /// <summary>
    /// Loads the stored parent record for a child-table operation after checking form scope and
    /// table permission. It rejects a parent that changed since the lease was taken or a table
    /// hidden for this session.
    /// </summary>
    private async Task<Dictionary<string,string>> ChildParentAsync(
        FormSessions.Lease lease,LegacyFormShowTable source,DbConnection c,DbTransaction tx,ConnectionInfo info,
        CancellationToken ct,bool forUpdate=false,PascalExecutionContext? currentContext=null,bool invoiceDraft=false,
        Action<IReadOnlyDictionary<string,string>>? storedObserver=null)
    {
        // The unsaved-children check is skipped for invoice drafts.
        if(!invoiceDraft)
        {
            SourceUnsavedChildren.Require(lease.Scope.RecordId,lease.Plan.Form,source);
        }
        await _database.RequireFormScopeAsync(
            c,tx,info,lease.Scope.Module,lease.Scope.FormKey,lease.Scope.RecordId,lease.Scope,ct);
        await _database.RequireTableAllowedAsync(source.ParentLink.ChildTable,ct,true);
        var stored=await ReadRelatedParentAsync(lease,c,tx,info,forUpdate,ct);
        // The observer receives the stored parent before the version check, so it also sees data
        // that is about to be rejected.
        storedObserver?.Invoke(stored);
        // Record id "0" skips the version comparison. Any other id must match the version captured
        // in the lease, otherwise 409.
        if(lease.Scope.RecordId!="0" && Version(stored)!=lease.Version)
        {
            throw new ApiException(409,"child_parent_changed","Dokument zmienił się od otwarcia. Wczytaj go ponownie.");
        }
        // Updates to invoice positions (dk_faktury to dk_faktury_pr) on an existing record also
        // require the purchase advance positions to be mutable.
        if(forUpdate && lease.Scope.RecordId!="0" && source.ParentLink is
            { ParentTable:"dk_faktury", ChildTable:"dk_faktury_pr" })
        {
            await RequireMutablePurchaseAdvancePositionsAsync(
                lease.Scope.RecordId,stored,c,tx,info,ct);
        }
        var layout=new LegacyFormLayoutCatalog(_catalog).Get(lease.Scope.Module,lease.Scope.FormKey);
        var currentTable=layout.ShowTables.Single(t=>t.SourceIdentity==source.SourceIdentity);
        // Only conditions whose attribute starts with "if" go to the navigation permission
        // context, with duplicates removed.
        var conditions=currentTable.Conditions.Where(condition=>condition.Attribute.StartsWith("if",StringComparison.Ordinal))
            .Select(condition=>new Navigation.NavigationCondition(condition.Attribute,condition.Value)).Distinct().ToArray();
        var baseContext=await _database.GetNavigationPermissionContextAsync(
            c,tx,info,ct,conditions,lease.Plan.Form.Table);
        // A missing license context fails here, before IsHidden needs _licenses.
        _ = _licenses??throw new ApiException(422,"child_license_context","Brakuje kontekstu licencji.");
        // Visibility is judged against the caller's current context values when given, otherwise
        // against the lease context.
        var permissionContext=LegacyFormLayoutService.LayoutPermissions(
            layout.Table,baseContext with{FieldValues=(currentContext??lease.Context).Values});
        if(LegacyFormLayoutService.IsHidden(currentTable.Hidden,currentTable.Conditions,
            await _licenses.StatusAsync(ct,false),permissionContext))
        {
            throw new ApiException(403,"child_table_hidden","Tabela jest ukryta dla bieżącej sesji.");
        }
        return stored;
    }

    /// <summary>
    /// Throws 404 unless childId is a row reachable from the parent through the table's link. A
    /// read query, a joined relation, or the table's "where" attribute is tried in that order.
    /// </summary>
    private async Task RequireChildRowAsync(
        LegacyFormShowTable source,string parentId,string childId,
        Dictionary<string,string> parent,DbConnection c,DbTransaction tx,ConnectionInfo info,CancellationToken ct,
        string? nativeParentId=null)
    {
        if(source.ParentLink.ReadQuery is not null)
        {
            await _database.RequireReadChildAsync(c,tx,info,source,
                parentId,childId,parent,ct,nativeParentId);
            return;
        }
        if(source.ParentLink is { Query:SourceJoinedRelation joined } link)
        {
            await _database.RequireJoinedChildAsync(
                c,tx,info,joined,parentId,childId,ct,link.ParentTable,parent,nativeParentId);
            return;
        }
        // The "where" predicate is compiled against the child table's real column names and the
        // parent values. The native parent id takes precedence when given.
        var columns=await Columns(c,tx,info.Database,source.ParentLink.ChildTable,ct);
        var predicate=Navigation.NavigationPredicate.Compile(
            source.QueryAttributes.GetValueOrDefault("where",""),source.ParentLink.ChildTable,
            columns.Select(column=>column.Name).ToArray(),
            SourceContextRelation.Values(nativeParentId??parentId,parent));
        // Database and table names go through DatabaseSession.Identifier, while the child id and
        // predicate values are bound as parameters. LIMIT 1 turns the check into an existence
        // test.
        await using var command=DatabaseSession.Command(c,tx,
            $"SELECT `id` FROM {DatabaseSession.Identifier(info.Database)}.{DatabaseSession.Identifier(source.ParentLink.ChildTable)} " +
            $"WHERE ({predicate.Sql}) AND id=@child LIMIT 1");
        BusinessDb.AddWithValue(command.Parameters,"@child",childId);
        foreach(var parameter in predicate.Parameters)
        {
            BusinessDb.AddWithValue(command.Parameters,parameter.Name,parameter.Value);
        }
        if(await command.ExecuteScalarAsync(ct) is null)
        {
            throw new ApiException(404,"child_record_scope","Rekord nie należy do tej tabeli dokumentu.");
        }
    }

    private static void ChildHook(PascalPreparedScript prepared,string hook,PascalExecutionContext context,List<HookRun> runs,
        params object?[] arguments)
    {
        // Only messages added during this run are passed on, so the rejection text comes from this
        // hook rather than from earlier output.
        var position=context.Messages.Count;
        var run=RunChildHook(prepared,hook,context,runs,arguments);
        RequireChildHookAccepted(run,context.Messages.Skip(position));
    }

    /// <summary>
    /// Returns null when the hook is absent, after first throwing if the uses graph has import
    /// problems that make absence uncertain. Only hooks that actually ran are appended to runs.
    /// </summary>
    private static HookRun? RunChildHook(PascalPreparedScript prepared,string hook,PascalExecutionContext context,List<HookRun> runs,
        params object?[] arguments)
    {
        var executable=prepared.ForHooks(hook);
        if(!executable.HookSignatures.TryGetValue(hook,out var signature))
        {
            var diagnosis=executable.DescribeHookSearch(hook);
            if(diagnosis.ImportProblems.Count>0)
            {
                throw new PascalRuntimeException(new[]
                {
                    new PascalDiagnostic("child_hook_source", "Nie można potwierdzić hooka " + hook + ": graf uses zawiera brakujące lub niepoprawne źródła.", 0, 0, hook, diagnosis.RootUnit, diagnosis.RootSource)
                    { SourceSearch = diagnosis }
                });
            }
            return null;
        }
        // Raw arguments are fitted to the hook's declared signature before execution.
        var evaluated=executable.Execute(hook,context,SourceDeleteHookArguments.Resolve(executable,signature,arguments));
        if(!evaluated.HookFound)
        {
            return null;
        }
        var run=new HookRun(hook,"showtable",evaluated.Result);
        runs.Add(run);
        return run;
    }

    private static void RequireChildHookAccepted(HookRun? run,IEnumerable<PascalMessage> messages)
    {
        // Only a result equal to "false", ignoring case, rejects the action. A null run (no hook)
        // or any other result is accepted.
        if(string.Equals(run?.Result,"false",StringComparison.OrdinalIgnoreCase))
        {
            throw ApiUserMessages.HookRejected(messages,"Pascal zablokował usunięcie rekordu.");
        }
    }
}
