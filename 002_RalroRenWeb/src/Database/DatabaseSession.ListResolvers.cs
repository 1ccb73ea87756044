/*
 * Finds, inside the caller's open transaction, the single live row that a photo collector plan
 * should update, and decides whether a list can offer record trash and what that needs. Both
 * methods check the physical table through ReadUtilityColumnsAsync before building any SQL. Plans
 * that don't match the schema throw, while unsupported or ambiguous cases return "0" or null.
 */
namespace RalroRen.Web.Database;
using System.Data.Common;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Navigation;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
public sealed partial class DatabaseSession : IAsyncDisposable
{
    internal async Task<string> ResolvePhotoListOwnerAsync(DbConnection connection, DbTransaction transaction, ConnectionInfo info, NavigationItem list, SourcePhotoPlan plan, SourcePhotoValues values, LicenseStatus license, CancellationToken ct)
    {
        // A plan that targets another table, or names its own record id, is rejected before any
        // query runs.
        if (list.Table != plan.Table || plan.RecordId is not null) throw SourcePhotoPlan.Invalid("Kolektor nie może zmienić źródłowej tabeli ani sam wskazać rekordu.");
        // An insert-only plan, or one with no match fields, returns "0" without querying.
        if (!plan.Update || values.Match.Count == 0) return "0";
        // The table must have row_status, a primary key made of exactly the single column id, and
        // every match field as a real column, so Identifier only ever wraps existing column names.
        var schema=await ReadUtilityColumnsAsync(connection,transaction,info.Database,plan.Table,ct); if(!schema.ContainsKey("row_status")||!new[]{"id"}.SequenceEqual(await ReadPrimaryKeyAsync(connection,transaction,info.Database,plan.Table,ct))||values.Match.Keys.Any(name=>!schema.ContainsKey(name)))throw SourcePhotoPlan.Invalid("Fizyczne pola kolektora różnią się od źródłowej definicji dopasowania.");
        // Placeholders are numbered while enumerating Keys and values are bound while enumerating
        // Values, so both must follow the same order; for match {code, date} this builds
        // code=@photo0 AND date=@photo1. LIMIT 2 is enough to tell one match from many, and zero
        // or two live rows both give "0", so an ambiguous match never picks a row. FOR UPDATE
        // locks the rows read until the transaction ends.
        await using var ids=Command(connection,transaction,"SELECT id FROM "+Qualified(info.Database,plan.Table)+" WHERE IFNULL(row_status,0)=0 AND "+string.Join(" AND ",values.Match.Keys.Select((name,index)=>Identifier(name)+"=@photo"+index))+" ORDER BY id LIMIT 2 FOR UPDATE");var index=0;foreach(var value in values.Match.Values)ids.Parameters.AddWithValue("@photo"+index++,value);string id;await using(var found=await ids.ExecuteReaderAsync(ct)){if(!await found.ReadAsync(ct))return "0";id=Convert.ToString(found.GetValue(0),System.Globalization.CultureInfo.InvariantCulture)!;if(await found.ReadAsync(ct))return "0";}
        // The id is returned only after the navigation record check for this list passes.
        await RequireNavigationRecordAsync(connection,transaction,info,list,id,license,ct);return id;
    }
    internal async Task<RecordTrashTable?> ResolveRecordTrashAsync(IConfiguration configuration,DbConnection c,DbTransaction tx,ConnectionInfo info,NavigationItem list,CancellationToken ct)
    {
        // Trash is offered only to role 0 users on lists that support it; null hides the feature.
        if (_applicationSession?.User.Role != 0 || !NavigationListActionService.SupportsRecordTrash(list)) return null;
        // A missing write permission hides trash, but any other ApiException propagates.
        var license=await _licenses.StatusAsync(ct); if(!license.CanUse||license.ReadOnly)return null; try{RequireWritePermission(configuration,info,true);}catch(ApiException error)when(error.Code is "write_not_authorized"){return null;}
        // A hidden module or menu entry, branch restriction, nonzero user status or rejected
        // condition returns null. A null _programs skips the module check, because null == false
        // is false. Failures from the later bookmark, program and form scope requirements are not
        // caught here.
        var table=list.Table;var context=await GetNavigationPermissionContextAsync(c,tx,info,ct,NavigationReadRequirements.Conditions(list),table);if(context.UserStatus!=0||context.BranchRestricted||context.BranchLimitedProfile||context.ModuleAccess.HiddenModules.Contains(list.Module)||context.ModuleAccess.HiddenMenuEntries.Contains(ModuleAccessCatalog.MenuKey(list.Module,list.Menu))||context.ModuleAccess.HiddenMenuEntries.Contains(ModuleAccessCatalog.MenuKey(list.Module,list.Menu,list.Name))||_programs?.AllowsModule(list.Module,license)==false||NavigationConditions.Rejection(list.Conditions,license,context)is not null)return null;_programs?.RequireBookmark(list.Bookmark,license);SourceFormProgramAccess.Require(configuration,_programs,license,list.Module,new[]{table});var scope=await RequireFormScopeAsync(c,tx,info,list.Module,list.Menu+"/"+list.Name,"List",null,ct);
        // Trash needs an integer id as the only primary key, an integer row_status and a
        // transactional table. The last argument is a select fragment with one term for each of
        // guid, add_time, modyf_time and deleted_time that exists. Each term is led by a comma and
        // gives the column's hex value, or '-' when the value is null.
        await RequireTableAllowedAsync(table,ct,verified: true);var schema=await ReadUtilityColumnsAsync(c,tx,info.Database,table,ct);if(schema.TryGetValue("id",out var id)&&id.Key=="PRI"&&IntegerType(id.Type)&&schema.Values.Count(column=>column.Key=="PRI")==1&&schema.TryGetValue("row_status",out var status)&&IntegerType(status.Type)&&await TransactionalTrashTableAsync(c,tx,info.Database,table,ct))return new(scope,table,Qualified(info.Database,table),string.Concat(new[]{"guid","add_time","modyf_time","deleted_time"}.Where(schema.ContainsKey).Select(name=>", COALESCE(HEX(CAST("+Identifier(name)+" AS BINARY)), '-')")));return null;
    }
}
