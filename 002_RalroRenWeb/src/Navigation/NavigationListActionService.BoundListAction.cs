/*
 * Runs a list's bound SQL action for the selected rows on the caller's connection and transaction,
 * after a program access check against the licence status. The first branch applies when every
 * statement is a related XML update, at least one targets another table, and the list has neither
 * a native identity nor an explicit edit target; it goes to RelatedXmlContextAsync. The second
 * branch applies when a native identity or a related edit target exists; it maps rows to native
 * keys, validates and executes XML update plans with owner checks before and after, then audits.
 * Otherwise each statement runs once per selected id and each id is audited.
 */
using RalroRen.Web.Database; using RalroRen.Web.Forms; using RalroRen.Web.Licensing; using RalroRen.Web.Pascal; using System.Data; using System.Data.Common; using System.Globalization; using System.Security.Cryptography; using System.Text.Json; using System.Xml.Linq;
namespace RalroRen.Web.Navigation;
public sealed partial class NavigationListActionService
{
 public async Task<NavigationContextResult> ActionAsync(NavigationListBindings list, LegacyActionMetadata action, ListActionRequest request,CurrentUser current,DbConnection c,DbTransaction? tx,DatabaseValue info,Action? requireConfirmation,CancellationToken token)
 {
  // The confirmation callback fires before any access check or database work.
  requireConfirmation?.Invoke();
  var status=await licenses.StatusAsync(token); SourceFormProgramAccess.Require(configuration,programs,status,list.Module,[list.Table]);
  if(action.SqlStatements.Any(sql=>SourceNativeXmlUpdate.Target(sql) is {} target && !target.Equals(list.Table,StringComparison.OrdinalIgnoreCase)) && list.SourceProjection?.NativeIdentity==null && !SourceNavigationFormIdentity.Read(list).ExplicitTarget && action.SqlStatements.All(sql=>SourceRelatedXmlUpdate.Read(sql)!=null))
  {
   return await RelatedXmlContextAsync(list,action,request,current,c,tx,info,status,token);
  }
  var menuWriteFields=SelectedMenuFields(list,status);
  // The guard is handed to the Pascal host as its statement validator, so host writes are checked
  // against the selected ids and the menu write fields.
  var fieldGuard=new SourceSelectedRowsWritePolicy(list.Table,request.SelectedIds,menuWriteFields);
  // Captured once before any statement runs and reused by every RecordAsync call below.
  var recordAudit=await LegacyRecordAudit.CaptureAsync(c,tx,info.Database,false,token);
  var pascalContext=new PascalExecutionContext(new Dictionary<string,string>(),"0",list.Table,"List"){LoginIdentity=new(current.UserId,current.BranchId)};
  var host=new PascalDatabaseHost(c,tx,info,pascalContext,true,token,null,fieldGuard.Validate,null);
  var nativeIdentity=list.SourceProjection?.NativeIdentity;
  var editIdentity=SourceNavigationFormIdentity.Read(list);
  // True only when the explicit target differs from the list table and at least one statement hits
  // that target.
  var relatedEdit=editIdentity.ExplicitTarget && !editIdentity.Table.Equals(list.Table,StringComparison.OrdinalIgnoreCase) && action.SqlStatements.Any(editIdentity.IsRelatedTarget);
  if(nativeIdentity!=null || relatedEdit)
  {
   var rows=request.SourceRows;
   var parser=true;
   if(nativeIdentity==null)
   {
    if(rows!=null) throw new ApiException(422,"list_xml_identity","Lista bez fieldid nie przyjmuje niestandardowych kluczy wierszy.");
    // Without a native identity each id maps to itself, so id "7" becomes row ("7","7").
    rows=request.SelectedIds.Select(id=>new SourceListRow(id,id)).ToArray();
   }
   else
   {
    if(rows==null)
    {
     // Native keys are read through the host, and each selected id is then looked up in the
     // returned map.
     var values=nativeIdentity.ReadSelected(host,pascalContext,request.SelectedIds);
     rows=request.SelectedIds.Select(id=>new SourceListRow(id,values[id])).ToArray();
    }
    // The parser flag stays true on the related-edit path and is otherwise decided by the row
    // check.
    parser=await database.RequireSourceListRowsAsync(c,tx,info,list,rows,request.Panels,status,token);
   }
   var rawPlans=action.SqlStatements.Select(SourceNativeXmlUpdate.Read).ToArray();
   var xmlPlans=rawPlans.Where(plan=>plan.Table.Equals(list.Table,StringComparison.OrdinalIgnoreCase)).ToArray();
   // If physical id 5 maps to native keys "A" and "B" while list-table plans exist, the whole
   // action is refused.
   if(xmlPlans.Length>0 && rows.GroupBy(row=>row.PhysicalId).Any(group=>group.Select(row=>row.NativeId).Distinct(StringComparer.Ordinal).Count()!=1))
    throw new ApiException(422,"list_xml_key_mapping","Proste UPDATE z XML wymaga jednego klucza fieldid dla każdego fizycznego właściciela. Nie wykonano części operacji.");
   var targets=new Dictionary<string,SourceNativeXmlTarget>(StringComparer.OrdinalIgnoreCase);
   // Each other table is prepared once, with table names compared case-insensitively.
   foreach(var table in rawPlans.Select(plan=>plan.Table).Distinct(StringComparer.OrdinalIgnoreCase).Where(table=>!table.Equals(list.Table,StringComparison.OrdinalIgnoreCase)))
    targets.Add(table,await PrepareXmlTargetAsync(list,table,rows,parser,c,tx,info,status,token));
   // Plan keys and the identity column are removed from the writable set, so plans are validated
   // only against the remaining fields. A qualified identity such as "Table.Col" counts only when
   // it carries the list table prefix.
   var assignedFields=menuWriteFields.ToHashSet(StringComparer.OrdinalIgnoreCase);
   foreach(var plan in xmlPlans) assignedFields.Remove(plan.Key);
   if(nativeIdentity is not null)
   {
    if(!nativeIdentity.Field.Contains('.')) assignedFields.Remove(nativeIdentity.Field);
    else if(nativeIdentity.Field.StartsWith(list.Table+".",StringComparison.OrdinalIgnoreCase)) assignedFields.Remove(nativeIdentity.Field[(list.Table.Length+1)..]);
   }
   foreach(var plan in xmlPlans) plan.Validate(list.Table,assignedFields);
   // Related targets follow the same rule, but their join column is removed instead of the
   // identity field.
   foreach(var target in targets.Values) {var relatedAssigned=MenuWriteFields(target.Form.Fields.Where(field=>field.Persist).Select(field=>field.Name)).ToHashSet(StringComparer.OrdinalIgnoreCase);relatedAssigned.Remove(target.Column);var relatedPlans=rawPlans.Where(plan=>plan.Table.Equals(target.Table,StringComparison.OrdinalIgnoreCase)).ToArray();foreach(var plan in relatedPlans) relatedAssigned.Remove(plan.Key);foreach(var plan in relatedPlans) plan.Validate(target.Table,relatedAssigned);}
   // Plans that differ only in letter case collapse to one owner check.
   var xmlMutations=rawPlans.DistinctBy(plan=>(plan.Table.ToUpperInvariant(),plan.Key.ToUpperInvariant(),plan.Quoted)).ToArray();
   // Owners are checked before and after execution, so a statement that moves an owner is
   // detected.
   foreach(var plan in xmlMutations) await plan.RequireOwners(c,tx,info.Database,RelatedTable(plan,targets),parser,token);
   // Rows are grouped by native key, and each plan runs once per key with the related physical ids
   // that map to that key.
   foreach(var group in rows.GroupBy(row=>row.NativeId,StringComparer.Ordinal)) foreach(var plan in rawPlans) await plan.Execute(c,tx,info.Database,group.Key,parser,[.. RelatedTable(plan,targets).Where(row=>row.NativeId==group.Key).Select(row=>row.PhysicalId).Distinct(StringComparer.Ordinal)],token);
   foreach(var plan in xmlMutations) await plan.RequireOwners(c,tx,info.Database,RelatedTable(plan,targets),parser,token);
   // A target mapping that differs from the one prepared before execution raises 409.
   foreach(var target in targets.Values)
    if(!SourceListRow.Same(await SourceNativeXmlUpdate.MapTargets(c,tx,info.Database,target.Table,target.Column,rows,parser,token),target.Rows))
     throw new ApiException(409,"list_xml_target_changed","Zmienił się fizyczny rekord celu "+target.Table+" powiązany przez fieldid. Transakcję wycofano.");
   if(xmlPlans.Length>0)
   {
    if(nativeIdentity is not null) nativeIdentity.RequireBindings(host,pascalContext,rows,parser);
    // Each selected id is recorded as changed because list-table XML plans ran.
    foreach(var id in request.SelectedIds) await LegacyRecordAudit.RecordAsync(c,tx,info.Database,recordAudit,database.AdministrationUser,current.BranchId,list.Table,id,list.Variant,false,true,token);
   }
   // Related targets are audited once per distinct physical id, using the target form's variant.
   foreach(var target in targets.Values) foreach(var id in target.Rows.Select(row=>row.PhysicalId).Distinct(StringComparer.Ordinal)) await LegacyRecordAudit.RecordAsync(c,tx,info.Database,recordAudit,database.AdministrationUser,current.BranchId,target.Table,id,target.Form.Variant,false,true,token);
   return new NavigationContextResult(true,true,[],null,null);
  }
  // On the plain path, client-supplied source rows are rejected.
  if(request.SourceRows!=null) throw new ApiException(422,"list_xml_identity","Lista nie ma źródłowej definicji fieldid dla przesłanych wierszy.");
  // Each statement is paired with a guarded plan, or null when none applies.
  var statements=action.SqlStatements.Select(sql=>(Sql:sql,Plan:SourceNativeXmlUpdate.GuardedPhysical(sql))).ToArray();
  foreach(var (_,plan) in statements) plan?.Validate(list.Table,plan.WithTechnicalStatus(menuWriteFields));
  foreach(var id in request.SelectedIds)
  {
   var changed=false;
   foreach(var (sql,plan) in statements)
    if(plan is not null) changed|=await plan.ExecuteGuardedAsync(c,tx,info.Database,id,token);
    else
    {
     // Raw statements get the id substituted for ":id:" and are validated before running. They
     // always mark the row as changed.
     var command=sql.Replace(":id:",id,StringComparison.Ordinal);
     fieldGuard.Validate(command);host.Execute(command);changed=true;
    }
   // One audit entry per id, flagged changed when any statement reported a change.
   await LegacyRecordAudit.RecordAsync(c,tx,info.Database,recordAudit,database.AdministrationUser,current.BranchId,list.Table,id,list.Variant,false,changed,token);
  }
  return new NavigationContextResult(true,true,[],null,null);
 }
}
