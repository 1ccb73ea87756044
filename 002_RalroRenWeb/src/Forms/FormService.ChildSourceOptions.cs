/*
 * Guards two invoice form operations against the database inside a caller's connection and
 * transaction. ApplyChildSourceOptionsAsync checks that a child context action is visible and
 * supported under the current permission context. It then gathers the column names a child source
 * may use and passes them to the database layer for binding. ReadDiscountWarehouseAsync rejects a
 * discount saved together with changes to the warehouse option or its header fields. It then
 * snapshots the invoice's warehouse issues and FIFO allocations, or returns null when stock
 * handling is off. SameDiscountWarehouseHeader compares header values as text or as decimals.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;
public sealed partial class FormService {
private async Task ApplyChildSourceOptionsAsync(System.Data.Common.DbConnection c,System.Data.Common.DbTransaction tx,RalroRen.Web.Database.ConnectionInfo info,ChildContextRequest request,LegacyFormShowTable source,FormSessions.Lease lease,NavigationPascalHost host,NavigationContextAction action,RalroRen.Web.Licensing.LicenseStatus license,CancellationToken ct){
// Without cell pages there is nothing to bind, so the permission lookup and record read are
// skipped.
if(request.CellPages==null)return;
var table=source.ParentLink.ChildTable;
// The permission context is read for the child table, using the action's conditions plus the
// source's cell requirements with duplicates removed.
var parent=await _database.GetNavigationPermissionContextAsync(c,tx,info,ct,action.Conditions.Concat(SourceChildListCells.Requirements(source)).Distinct().ToArray(),table);
// Single throws unless exactly one menu entry comes back for the one action; a hidden or
// unsupported entry becomes a 403 carrying its reason or a default message.
var selected=NavigationContextMenus.Context([action],license,parent).Single();if(!selected.Visible||!selected.Supported)throw new ApiException(403,"child_context_restricted",selected.UnsupportedReason??"Opcja nie jest dostępna dla bieżącej sesji.");
var available=source.Columns.Select(column=>column.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
// When the source declares no columns, the available names come from the first selected record's
// keys plus the parent query's projection names, so SelectedIds must be non-empty here.
if(source.Columns.Count==0){
var selectedRecord=await ReadRecord(c,tx,info.Database,table,request.SelectedIds[0],false,ct)??throw new ApiException(404,"child_record_missing","Wybrana pozycja nie istnieje.");
available.UnionWith(selectedRecord.Keys);available.UnionWith(source.ParentLink.Query?.Projections.Select(p=>p.Item1)??Array.Empty<string>());
}
_database.BindChildSourceCells(host,lease,source,request.SelectedIds,request.CellPages,license,parent,available);
}
private async Task<DiscountWarehouse> ReadDiscountWarehouseAsync(IReadOnlyDictionary<string,string> stored,RalroRen.Web.Pascal.PascalExecutionContext context,System.Data.Common.DbConnection connection,System.Data.Common.DbTransaction transaction,RalroRen.Web.Database.ConnectionInfo info,RalroRen.Web.Licensing.LicenseStatus license,CancellationToken ct){
// The option counts as on only when its value is "1"; changing it in the same save as a discount
// is rejected.
var purchaseStock=stored.GetValueOrDefault(PurchaseStockOption)=="1";if(purchaseStock!=(context.Values.GetValueOrDefault(PurchaseStockOption)=="1"))throw SavedInvoiceDiscountBlocked("Zapisz zmianę opcji dokumentu magazynowego oddzielnie od rabatu.");
var database=NativeDatabase(context);
if(!purchaseStock){
// With the option off, a missing document table means no warehouse data, and a live header for
// this invoice (row_status null or at least 0) blocks the discount; FOR UPDATE locks the row it
// finds.
if(!database.TableExists("dk_dokumenty"))return null;
await using var header=DatabaseSession.Command(connection,transaction,"SELECT 1 FROM "+CorrectionTable(info,"dk_dokumenty")+" WHERE id_faktury=@invoice AND COALESCE(row_status,0)>=0 LIMIT 1 FOR UPDATE");
Database.Providers.BusinessDb.AddWithValue(header.Parameters,"@invoice",context.RecordId);if(await header.ExecuteScalarAsync(ct)!=null)throw SavedInvoiceDiscountBlocked("Faktura ma powiązany dokument magazynowy mimo wyłączonej opcji WZ.");
return null;
}
// The option itself was already checked above, so it is excluded here; other header fields are
// compared as plain strings.
var changedHeaderField=DiscountWarehouseHeaderFields.FirstOrDefault(field=>field!=PurchaseStockOption&&stored.GetValueOrDefault(field)!=context.Values.GetValueOrDefault(field));
if(changedHeaderField!=null)throw SavedInvoiceDiscountBlocked("Zapisz zmianę pola "+changedHeaderField+" oddzielnie od rabatu na fakturze z WZ.");
// Program access is required before table existence is checked, and all three tables must exist.
SourceFormProgramAccess.Require(_configuration,_programs,license,"04_faktury",["dk_dokumenty","dk_dokumenty_pr","dk_dokumenty_prp"]);if(!database.TableExists("dk_dokumenty")||!database.TableExists("dk_dokumenty_pr")||!database.TableExists("dk_dokumenty_prp"))throw SavedInvoiceDiscountBlocked("Brak tabel wymaganych do sprawdzenia WZ i FIFO.");
foreach(var table in new[]{"dk_dokumenty","dk_dokumenty_pr","dk_dokumenty_prp"})
await RequireTransactionalTable(connection,transaction,info.Database,table,ct);
var currency=stored.GetValueOrDefault("waluta_kod");
// PLN always uses rate 1; other currencies use the stored rate, which must be positive or the
// check below blocks.
var warehouseCurrencyExchange=currency=="PLN"?1m:CorrectionNumber(stored.GetValueOrDefault("waluta_kurs"));
var warehouseCurrency=warehouseCurrencyExchange==1?currency:"PLN";
var stock=DiscountStockPositions(await InvoiceChildService.ReadSavedRowsAsync(connection,transaction,info,context.RecordId,true,ct));
// Issues are deduplicated, and rows without an allocation are dropped by OfType.
var issueRows=await ReadDiscountIssuesAsync(connection,transaction,info,context.RecordId,ct);var issues=issueRows.Select(row=>row.Issue).Distinct().ToArray();var allocations=issueRows.Select(row=>row.Allocation).OfType<DiscountAllocation>().ToArray();
var groups=issues.ToLookup(issue=>issue.InvoiceLine);var byIssue=allocations.ToLookup(allocation=>allocation.Issue);
// Any of these blocks the discount: a non-positive rate, no stock positions, a count of distinct
// issues that differs from the stock positions, a stock position with no issue, or an issue with
// no allocation.
if(warehouseCurrencyExchange<=0||stock.Count==0||issues.Length!=stock.Count||stock.Keys.Any(line=>!groups.Contains(line))||issues.Any(issue=>!byIssue.Contains(issue.Line)))
throw SavedInvoiceDiscountBlocked("WZ lub przydział FIFO nie odpowiada zapisanym pozycjom faktury.");
// The snapshot keeps header values in field order and, for each stock position, its position field
// values in order, plus issues, allocations and the rate.
return new(DiscountWarehouseHeaderFields.Select(field=>stored.GetValueOrDefault(field)).ToArray(),
stock.ToDictionary(pair=>pair.Key,pair=>DiscountWarehousePositionFields.Select(field=>pair.Value.GetValueOrDefault(field)).ToArray()),
issues,allocations,warehouseCurrencyExchange);
}
/// <summary>
/// A warehouse header field is unchanged when its stored and current values match, a missing value
/// counting as empty and numbers compared by value, so "1.50" and "1.5" are the same.
/// </summary>
private static bool SameDiscountWarehouseHeader(string field,string? stored,string? current)=>
(stored??"")==(current??"")||
decimal.TryParse(stored,System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.InvariantCulture,out var left)&&
decimal.TryParse(current,System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.InvariantCulture,out var right)&&left==right;
}
