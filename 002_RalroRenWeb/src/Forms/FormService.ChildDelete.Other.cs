using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Pascal;
namespace RalroRen.Web.Forms;

// Another version's child delete, moved whole from FormService.ChildDelete.cs: its rules, events,
// cascades and atomic script runner (SourceChildDeleteRule, SourceChildDeleteEvents,
// SourceChildDeleteCascade, AtomicPascalExecution, SourceDataset ...) exist in none of the parts.
// This version's DeleteChildAsync stands in FormService.ChildDelete.cs. It stays out of the build.
public sealed partial class FormService
{
    /// <summary>Usuwa rekord wyłącznie istniejącego uczestnika Showtable i przetwarza jego hook DELETE.</summary>
    public async Task<object> DeleteChildAsync(string module, string key,string parentId,ChildDeleteRequest request,CancellationToken ct)
    {
        ValidateId(parentId);ValidateId(request.RecordId,false);
        // The delete must name the 64-character version of the row snapshot the client saw.
        if(request.Version is not { Length: 64 })
        {
            throw new ApiException(400,"child_version_required","Odśwież tabelę przed usunięciem rekordu.");
        }
        var license=await RequireLicense(ct);
        var status=await _database.GetStatusAsync(ct);var scope=FormSessionScope.From(status,module,key,parentId);
        using var lease=await _sessions.AcquireAsync(request.SessionId,scope,ct);
        ReceiveRelatedValues(lease,request.Values);
        RequireProgramAccess(lease.Plan.Form,license);
        if(IsReadOnlyForm(lease.Context))
        {
            throw ReadOnlyFormFailure();
        }
        var source=ChildSource(lease,request.SourceIdentity,"delete");
        var invoiceProducts=SourceInvoiceProductRows.List(module,source);
        // Invoice product lists require a valid source row matching the record, and every other
        // list must send none.
        if(invoiceProducts ? request.SourceRow is null || !SourceInvoiceProductRows.Valid(request.SourceRow,request.RecordId)
            : request.SourceRow is not null)
        {
            throw SourceInvoiceProductRows.Invalid();
        }
        if(source.Adapter is not ("source-records" or "source-context" or "source-query"))
        {
            throw new ApiException(422,"child_delete_unsupported","Ta tabela używa odrębnego mechanizmu szkicu lub zamknięć.");
        }
        var replacement=SourceChildDeleteCommand.Read(source);
        var xmlEvents=SourceChildDeleteEvents.Declarations(source);
        var relatedDelete=SourceChildDeleteEvents.ReadRelatedDelete(source,xmlEvents);
        var sourceSoftDelete=SourceShowTableRelation.SoftDelete(source.QueryAttributes);
        var hooks=new List<HookRun>();var parentContext=FormSessions.Clone(lease.Context);
        var messages=await _database.MutateAsync(_configuration,
            async(c,tx,info,token)=>
        {
            // The parent is read for update, which locks it for the transaction and also rechecks
            // the session's version.
            var parent=await ChildParentAsync(lease,source,c,tx,info,token,true);
            if(parent["FormEnabled"]==IntegerBoolean.False ||
                parent["FormLocked"]==IntegerBoolean.True ||
                lease.Plan.Form.Access.ModificationForbidden)
            {
                throw new ApiException(403,"form_readonly","Formularz jest tylko do odczytu w bieżącym kontekście.");
            }
            await RequireChildRowAsync(source,parentId,request.RecordId,parent,c,tx,info,token);
            var layout=new LegacyFormLayoutCatalog(_catalog).Get(module,key);
            var parentTable=layout.Table with{Conditions=layout.Table.Conditions};
            var table=layout.ShowTables.Single(t=>t.SourceIdentity==source.SourceIdentity);
            var parentPermissionContext=await _database.GetNavigationPermissionContextAsync(
                c,tx,info,token,null,null);
            var childPermissionContext=await _database.GetNavigationPermissionContextAsync(
                c,tx,info,token,
                conditions:table.Conditions.Where(condition=>condition.Attribute.StartsWith("if",StringComparison.Ordinal))
                    .Select(condition=>new Navigation.NavigationCondition(condition.Attribute,condition.Value)).Distinct().ToArray(),
                parentTable.Access.OwnershipTable);
            if(LegacyFormLayoutService.IsHidden(
                    parentTable.Hidden,parentTable.Conditions,
                    await _licenses!.StatusAsync(token,true,c,tx,info),
                    LegacyFormLayoutService.LayoutPermissions(parentTable,parentPermissionContext) with
                    {FieldValues=lease.Context.Values}) ||
                LegacyFormLayoutService.IsHidden(
                    table.Hidden,table.Conditions,
                    await _licenses.StatusAsync(token,true,c,tx,info),childPermissionContext) ||
                lease.Context.HostValues.GetValueOrDefault("field:$form:Enabled") is "false" or "0" or null ||
                lease.Context.HostValues.GetValueOrDefault("table:" + table.SourceIdentity + ":Enabled") is "false" or "0" or null)
            {
                throw new ApiException(403,"child_action_forbidden","Źródłowe reguły bieżącego kontekstu blokują usunięcie.");
            }
            var authority=SourceGeneratedParentAuthorities.Declare(module,lease.Plan.Form,parent,
                SourceGeneratedParentAuthorities.FromHost(lease.Context));
            var columns=await Columns(
                c,tx,info.Database,source.ParentLink.ChildTable,CancellationToken.None);
            var rows=replacement?.Source.Presentation!.Rows;
            if(replacement!=null)
            {
                await _database.ReplacementSourceBeforeWriteAsync(
                    parentId,await ValidReplacementCommandAsync(
                        replacement,rows!.Select(row=>row.Id),c,tx,info,token),module,key,
                    c.ConnectionTimeout,async(connection,transaction,commandToken)=>
                {
                    await DatabaseSession.RefreshLoginAsync(connection,transaction,commandToken);
                });
            }
            // Only keys where01 to where99 count. They are ordered numerically from the suffix
            // after "where", so where10 follows where9 rather than where1.
            var attributes=source.QueryAttributes.Where(item=>Regex.IsMatch(item.Key,@"^where(0[1-9]|[1-9][0-9]?)$"))
                .OrderBy(item=>int.Parse(item.Key.Substring(5),System.Globalization.CultureInfo.InvariantCulture))
                .Select(item=>item.Value).ToArray();
            var rule=SourceChildDeleteRule.Compile(source.ParentLink.ChildTable,attributes,
                source.QueryAttributes.GetValueOrDefault("hook","but"),default,
                new SourceDataset(source.SourceIdentity,table.Page,table.Title,source.ParentLink.ChildTable,
                    Array.Empty<SourceDatasetParameter>(), columns.Select(column=>column.Name).ToArray(),
                    source.RelativePath,Array.Empty<SourceDatasetWhere>(),source.RequiredPredicateValues),columns,parentId,
                SourceContextRelation.Values(parentId,parent),otherWhere:predicate=>
                SourceRecordWindow.Expand(table.Conditions,columns.Where(
                    column=>column.TypeName.Contains("int") || column.TypeName.Contains("decimal"))
                    .Select(column=>column.Name).ToHashSet(StringComparer.Ordinal),predicate,parent,
                    lease.Context.Values,lease.Context.InitialValues));
            // Only the "if" and "but" hooks exist, and any other value means no hook runs.
            var hook=NormalizeHook(source.QueryAttributes.GetValueOrDefault("hook")) is "if" or "but"
                ?NormalizeHook(source.QueryAttributes.GetValueOrDefault("hook")) : null;
            var scriptIdentity=SourceIdentities.ChildEventCarrier(table.SourceIdentity,
                string.Equals(DatabaseSession.NormalizeTableName(module),"faktury",StringComparison.OrdinalIgnoreCase)?
                SourceShowTableRelation.Tables(source.QueryAttributes).ToArray():Array.Empty<string>());
            // With no hook and a trivially true rule, no script is prepared. Every later use of
            // preparedEvent and childEvent is guarded by that.
            var preparedEvent=hook==null && rule.Sql=="true"?null:_pascal.Prepare(
                _database.ReadScript("tables",table.SourceIdentity),
                new PascalScriptOptions(PascalDatabaseSource.FromStatus(status),module,key,parentId,
                    RequestIdentity(HttpContext,status.Login??"system"),null,DeleteEvents:xmlEvents.Where(name=>name=="delete").ToArray(),BeforeHookName:preparedName=>
                        PascalChildDeleteInputs.UsesOnBeforeInput(preparedName,xmlEvents)),
                scriptIdentity);
            var childRunner=new AtomicPascalExecution(c,tx,_configuration,ct,16);
            var orderedParent=await childRunner.Complete(token,async()=>
                await _database.ReadOrderedParentAsync(c,tx,info,parentId,parent,token));
            var childEvent=preparedEvent==null?null:SourceChildDeleteEvents.Context(source,request.Values,
                BulkArguments.CopyHostFieldSnapshots(parentContext,lease.Context),authority,default,null,
                BulkArguments.AdaptSource(lease.Context.SourceInformation!,lease.Plan.Form)with{ChildEvent=true},
                null,orderedParent);var deleted=0;
            // The ledger context is reset before related events run so replacement writes start
            // from a fresh native state.
            if(replacement!=null)await ResetNativeLedgerContext(parentContext,c,tx,_database,_licenses!,token);
            // Related deletes run twice, once before the DELETE hook and cascades and again after,
            // so each pass sees the rows as they stand at that point.
            foreach(var relatedContext in relatedDelete==null||childEvent==null?Array.Empty<PascalExecutionContext>():
                SourceChildDeleteEvents.RelatedDeleteContexts(childEvent,xmlEvents))
            {
                ReadonlyPascalEvaluation related;
                try
                {
                    related=_pascal.EvaluateReadonly(preparedEvent!.QueryIdentity(),preparedEvent.Script,relatedDelete,relatedContext);
                }
                catch(PascalFeatureUnavailabilityException)
                {
                    SourceNativeEventUnavailable.Throw();throw;
                }
                await SourceChildDeleteEvents.ExecuteRelatedNonQueriesAsync(related,c,tx,info,
                    replacement,replacement==null?Array.Empty<string>():rows!.Select(row=>row.Id),token);
            }
            if(hook!=null)
            {
                // The before hook uses ChildHook, so a "false" result aborts the whole transaction
                // before any cascade delete.
                ChildHook(preparedEvent!,"on"+hook+"DELETE",childEvent!,hooks,SourceChildDeleteHookArguments.Argument(
                    SourceChildDeleteHookArguments.Resolve(_pascal.Prepare(table.Script),
                    _pascal.Prepare(table.Script).DescribeHook("onifDELETE")??
                    _pascal.Prepare(table.Script).DescribeHook("onbutDELETE"),
                    SourceChildDeleteHookArguments.RawTable(columns,0,""),"onifDELETE"),
                    "on"+hook+"DELETE","",null,columns,"",parentId,authority));
            }
            foreach(var cascade in SourceChildDeleteCascade.List(
                Path.GetDirectoryName(_catalog.FormPath(lease.Plan.Form)??"")))
            {
                // Cascades cannot be combined with replacement commands or table-matched deletes,
                // so these are refused instead of partly applied.
                if(replacement!=null || cascade.DeleteMatchesTable!=null)
                {
                    throw NativeCascadeRefused();
                }
                var cascadeColumns=await _database.ReadTableColumnsAsync(c,tx,cascade.Table,info.Database);
                JoinedLegacyTable? cascadeJoin=null;
                if(cascade.JoinedTable!=null)
                {
                    cascadeJoin=SourceJoinedRelation.LegacyTable(_database.Connection.Provider,cascade.Table,cascade.JoinedTable,
                        SourceJoinedRelation.LegacyBindings(cascade.MatchColumn,cascade.JoinedMatchColumn,cascade.JoinedKeyColumn),0);
                }
                else if(await _database.RelatedParentRowExistsAsync(
                    c,tx,cascade.Table,cascade.MatchColumn,cascade.ParentColumn,parentId,token))
                {
                    throw await _database.ChildDeletionBlockedAsync(c,tx,cascade.Table,parent,token);
                }
                var cascadePredicate=cascadeJoin is null
                    ?Navigation.NavigationPredicate.Compile(
                    cascade.Where,cascade.Table,cascadeColumns.Select(column=>column.Name).ToArray(),
                    SourceContextRelation.Values(parentId,parent))
                    :Navigation.NavigationPredicate.Compile(cascade.Where,
                        SourceJoinedRelation.PredicateColumns(cascade.Table,cascade.JoinedTable,"jn")!.Value.Table,
                        SourceJoinedRelation.ColumnNames(cascadeColumns),
                        SourceContextRelation.Values(parentId,parent),cascadeJoin.Source);
                var cascadeAncestors=cascadeJoin is null ?null:await _database.ReadJoinedRelationAncestorsAsync(c,tx,
                    info.Database,cascadeJoin.Source,token,new[]{parentId});
                if(cascadeAncestors is not null)
                {
                    // Parameters are the parent id followed by each ancestor id under the given
                    // name, one pair per ancestor.
                    object?[]?[] parameters(string identifier)=>cascadeAncestors
                        .Select(ancestor=>new object?[]{identifier,ancestor})
                        .Prepend(new object?[]{SourceJoinedRelation.ParameterPrefix+"parent",parentId}).ToArray();
                    await _database.RequireJoinedMutationTargetAuthorizedAsync(c,tx,info,cascade.Table,
                        SourceJoinedRelation.LegacyBindings(cascade.MatchColumn,cascade.JoinedMatchColumn,cascade.JoinedKeyColumn),
                        SourceJoinedRelation.LegacyTarget(cascadeJoin!.Source),0,parameters,
                        SourceJoinedRelation.BuildMutationDeleteSource(cascadeJoin.Source,0,
                            this.CurrentServerTime(),predicate=>Navigation.NavigationPredicate.Compile(predicate,
                                SourceJoinedRelation.PredicateColumns(cascade.Table,cascade.JoinedTable,"jn")!.Value.Table,
                                SourceJoinedRelation.ColumnNames(cascadeColumns),SourceContextRelation.Values(parentId,parent),cascadeJoin.Source)));
                }
                // deleted is overwritten on each pass, so it holds the last cascade's row count
                // only.
                deleted=await _database.ExecuteAsync($"DELETE FROM {DatabaseSession.Identifier(info.Database)}.{
                    DatabaseSession.Identifier(cascade.Table)} WHERE ({cascadePredicate.Sql})",c,tx,
                    cascadePredicate.Parameters.Select(parameter=>
                        new KeyValuePair<string,object?>(parameter.Name,parameter.Value)),token,
                    SourceJoinedRelation.ParameterValues(cascadeAncestors,parentId));
            }
            if(relatedDelete!=null)
            {
                foreach(var relatedContext in SourceChildDeleteEvents.RelatedDeleteContexts(childEvent!,xmlEvents))
                {
                    ReadonlyPascalEvaluation related;
                    try
                    {
                        related=_pascal.EvaluateReadonly(preparedEvent!.QueryIdentity(),preparedEvent.Script,relatedDelete,relatedContext);
                    }
                    catch(PascalFeatureUnavailabilityException)
                    {
                        SourceNativeEventUnavailable.Throw();throw;
                    }
                    await SourceChildDeleteEvents.ExecuteRelatedNonQueriesAsync(related,c,tx,info,
                        replacement,replacement==null?Array.Empty<string>():rows!.Select(row=>row.Id),token);
                }
            }
            await Pomniki.NativeFiles.ClientFileDocumentRefreshes.FormDelete(
                c,tx,info,source,request.RecordId,request.Values,token);
            var authorized=!SourceChildPredicateWindow.VerifyNative(rules=>
                SourceDeleteMatches.Count(c,tx,info,source.Table,rules)==1,source.SelectedRowRule);
            // Removing a row from the first document of a series renumbers it, but only when
            // pel_numer is exactly "1".
            if(parent.TryGetValue("ds",out var documentSeries) && string.Equals(parent["pel_numer"],"1",StringComparison.Ordinal))
            {
                await _database.NormalizeFirstDocumentNumberAsync(c,tx,info,parentId,documentSeries,token);
            }
            // A zero count by itself is not a failure, since deleted only reflects the last
            // cascade table and stays 0 when no cascade exists. The record is treated as missing
            // only when the selected-row rule also disagrees.
            if(deleted==0 && !authorized)
            {
                // A soft-delete table reports the race through the no-mutation message rather than
                // a 404, because its row still exists with a deleted mark.
                throw sourceSoftDelete
                    ?ApiUserMessages.NoMutationFailure("Rekord został już usunięty przez inną sesję.")
                    :new ApiException(404,"child_record_missing","Rekord został już usunięty przez inną sesję.");
            }
            // The after hook runs through RunChildHook, so its result is recorded but cannot roll
            // back the delete.
            if(hook!=null && childEvent!=null)
            {
                RunChildHook(preparedEvent!,"on"+hook+"DELETE",childEvent,hooks,SourceChildDeleteHookArguments.Argument(
                    SourceChildDeleteHookArguments.Resolve(_pascal.Prepare(table.Script),
                    _pascal.Prepare(table.Script).DescribeHook("onifDELETE")??
                    _pascal.Prepare(table.Script).DescribeHook("onbutDELETE"),
                    SourceChildDeleteHookArguments.RawTable(columns,0,""),"onifDELETE"),
                    "on"+hook+"DELETE","",null,columns,"",parentId,authority));
            }
            // Cancellation is checked last, so a request cancelled during the hooks rolls back
            // before commit.
            token.ThrowIfCancellationRequested();
            return childEvent?.Messages.ToArray()??Array.Empty<PascalMessage>();
        },true,ct,IsolationLevel.ReadCommitted);
        // Session changes from the hooks are committed only after the transaction succeeded.
        lease.Commit(parentContext);
        return new{deleted=true,recordId=request.RecordId,messages,hooks,hostValues=FormHostEffects.Project(parentContext,true)};
    }
}
