/*
 * Builds a print job for a child list shown under a parent form, either for every row or for one
 * selected record. Access is checked first, then child rows are read with the "if" conditions,
 * shaped into presented cells and narrowed to the requested record. The rows become a numbered
 * list source, and print hooks run next; they may suppress the print or supply their own
 * rendering. Otherwise a file template is filled per row, or the list is styled as a system print
 * and added to the job store with a layout record for the columns.
 */
using System.Globalization;
using System.Data.Common;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private async Task<object> PublishSourceListPrint(
        FormSessions.Lease lease,
        string named,
        LegacyFormShowTable source,
        FormSessionScope scope,
        SourceFormDraft? draft,
        DbConnection? c,
        DbTransaction? tx,
        ConnectionInfo info,
        LicenseStatus? license,
        string module,
        string key,
        string parentId,
        string search,
        ShowTablePrintContentRequest request,
        PrintJobStore jobs,
        CancellationToken token)
    {
        // Draft forms check the draft's source, while saved forms check the parent-child link
        // instead; both run before any data is read.
        if(draft!=null)await RequireDraftSourceAsync(lease,named,source,lease.Context,c,tx,info,license,token);
        else await ChildParentAsync(lease,source,c,tx,info,token);
        await Database.RequireApplicationPrintAsync(c,tx,info,token);
        // Only condition attributes and query keys starting with lowercase "if" (ordinal,
        // case-sensitive) are passed on, source conditions first; duplicates are kept.
        var conditions=source.Conditions.Where(condition=>condition.Attribute.StartsWith("if",StringComparison.Ordinal)).Select(condition=>new NavigationCondition(condition.Attribute,condition.Value)).Concat(source.QueryAttributes.Where(pair=>pair.Key.StartsWith("if",StringComparison.Ordinal)).Select(pair=>new NavigationCondition(pair.Key,pair.Value))).ToArray();
        // A whole-list print reads up to 5000 rows from offset 0, while a single-record print
        // reads 200 rows from the request offset; parentId must parse as an invariant integer or
        // the call throws.
        var snapshot=await Database.ReadLegacyChildrenAsync(c,tx,info,source,source.ParentLink,long.Parse(parentId,CultureInfo.InvariantCulture),request.RecordId==null?5000:200,request.RecordId==null?0:request.Offset,token,conditions,license,module,key,userId:null,context:lease.Context.Values.ToDictionary(p=>p.Key,p=>p.Value),draft,search,searchOptions:request.SearchOptions,parentValue:SourceNavigationFormIdentity.ParentValue(lease.Context));
        if(license!=null)source=SourceChildListCells.Resolve(source,license,snapshot.SummaryPermissions);
        // A license is only required when a template is requested; then a missing license raises
        // 403 before the template is chosen.
        var template=request.TemplateId==null?null:NavigationPrintTemplates.Select(NavigationPrintTemplates.Resolve(SourceChildListCells.PrintTemplates(source),source.ParentLink.ChildTable,license??throw new ApiException(403,"license_required","Nie można potwierdzić licencji."),snapshot.SummaryPermissions),request.TemplateId);
        // A whole list that still has more rows past the 5000 read is refused rather than printed
        // partially.
        if(request.RecordId==null&&snapshot.Data.HasMore)throw new ApiException(422,"child_print_limit","Lista przekracza limit 5000 rekordów wydruku. Zaznacz rekord.");
        var data=SourceChildListCells.Present(source,snapshot.Data,snapshot.DisplayValues,DateTime.Now,token);
        var names=data.Columns.ToList();
        // Columns keep the physical column order and include only visible ones that also appear
        // among the presented column names.
        var columns=snapshot.PhysicalColumns.Where(column=>column.Visible&&names.Contains(column.Name)).ToArray();
        if(columns.Length==0)throw new ApiException(422,"child_print_columns","Brak widocznych kolumn do wydruku.");
        // The lookup for "id" is case-sensitive; without that column only whole-list printing is
        // allowed.
        var idIndex=names.IndexOf("id");
        if(idIndex<0&&request.RecordId!=null)throw new ApiException(422,"child_print_selection","To zestawienie udostępnia wydruk całej listy.");
        // Each row keeps its original index for the hooks. For RecordId 42, an id cell of "42"
        // matches, but "42.5" fails the integer parse and the row is dropped.
        var rows=data.Rows.Select((values,index)=>(Values:values,Index:index)).Where(row=>request.RecordId==null||idIndex<row.Values.Count&&
            long.TryParse(Convert.ToString(row.Values[idIndex],CultureInfo.InvariantCulture),NumberStyles.Integer,CultureInfo.InvariantCulture,out var id)&&id==request.RecordId.Value).ToArray();
        if(rows.Length==0)throw new ApiException(404,"child_print_empty",request.RecordId==null?"Brak rekordów do wydruku w bieżącej tabeli. Sprawdź filtry i odśwież listę.":"Zaznaczona pozycja nie jest już dostępna do wydruku. Odśwież tabelę i zaznacz ją ponownie.");
        var fields=columns.Select(column=>new NavigationField{Name=column.Name,Type=column.Type,NotNull=false,IsPrimaryKey=column.IsPrimaryKey}).ToArray();
        var captions=new Dictionary<(int Row,string Column),string>();
        foreach(var cell in data.CellText)captions[(cell.Row,cell.Column.ToLowerInvariant())] = cell.Text;
        IReadOnlyDictionary<int,long>? printIds=null;
        if(draft!=null)
        {
            // A draft must carry row keys and native ids, each as many as its rows; duplicate
            // logical keys would make ToDictionary throw.
            if(draft.RowKeys==null||draft.NativeIds==null||draft.NativeIds.Count!=draft.Rows.Count||draft.RowKeys.Count!=draft.Rows.Count)
                throw SourceFormDraft.Failure("Brak mapy pozycji wydruku.");
            printIds=draft.RowKeys.Select((logical,index)=>(Logical:logical,Native:draft.NativeIds[index])).ToDictionary(pair=>pair.Logical,pair=>pair.Native);
        }
        // Rows are numbered from "1" in print order, and null cell values print as empty text.
        var selected=new SelectedListPrintRequest(columns.Select(col=>col.Caption).ToArray(),rows.Select((row,n)=>new SelectedListPrintRow((n+1).ToString(CultureInfo.InvariantCulture),columns.Select(column=>Convert.ToString(row.Values[names.IndexOf(column.Name)],CultureInfo.InvariantCulture)??"").ToArray())).ToArray());
        // The database is only consulted for quantity precision when some field qualifies as a
        // quantity total; otherwise two decimals are used.
        var quantityPrecision=fields.Any(field=>SourceListPrintTotals.Eligible(field)&&SourceListPrintTotals.Quantity(field))?
            SourceListPrintTotals.QuantityPrecision(new PascalDatabaseHost(c,tx,info,lease.Context,false,token)):2;
        var listSource=SelectedListPrint.RenderSource(source.Caption,selected,new HashSet<int>(),fields,quantityPrecision);
        var hooks=RunChildPrintHooks(lease,source,template,request.RecordId,data,rows.Select(row=>row.Index).ToArray(),columns.Select(column=>column.Name).ToArray(),idIndex,c,tx,info,license,token);
        // Hook suppression is checked before a hook rendering, so a suppressed print never
        // publishes.
        if(hooks.Suppressed)
            return new{suppressed=true};
        if(hooks.Rendered!=null)
            return hooks.Rendered.Publish(jobs);
        // A template file named "#SYSTEM#" in any letter case falls through to the system list
        // print below.
        if(template!=null&&!string.IsNullOrEmpty(template.File)&&!template.File.Equals("#SYSTEM#",StringComparison.OrdinalIgnoreCase))
        {
            // The ordinals index into the visible columns held by the selected rows. Template
            // placeholders are numbered from 1 in visible-column order,
            // so the first visible column becomes key "1".
            var ordinals=columns.Select((column,index)=>index).ToArray();
            // An ordinal outside a row's values yields an empty string instead of throwing.
            var sourceContext=selected.Rows.Select(row=>ordinals.Select((ordinal,index)=>new{ordinal,index}).ToDictionary(pair=>(pair.index+1).ToString(CultureInfo.InvariantCulture),pair=>pair.ordinal>=0&&pair.ordinal<row.Values.Count?Convert.ToString(row.Values[pair.ordinal],CultureInfo.InvariantCulture)??"":string.Empty)).ToArray();
            var childContext=FormSessions.Clone(lease.Context);
            // The template host and its database host both work on the cloned context.
            var childHost=new SourcePrintHost(Settings,lease.Plan.Form,new PascalDatabaseHost(c,tx,info,childContext,false,token),childContext,SourcePrint);
            var viewState=new LegacyFormLayoutCatalog(Settings).Get(module,key);
            var parentPermission=await Database.GetNavigationPermissionContextAsync(c,tx,info,token,LegacyFormLayoutService.RequiredConditions(viewState),lease.Plan.Form.Table);
            var parentLayout=LegacyFormLayoutService.ResolveContext(viewState,license,parentPermission with{FieldValues=childContext.Values});
            // Only parent form fields with a computation method other than None are passed, mapped
            // to themselves with case-insensitive names.
            childHost.ListTemplatePreview(template.File,template.Caption,sourceContext,listSource.Html,lease.Plan.Form.Fields.Where(field=>LegacyComputations.Method(parentLayout?.Computations,field.Name)!=ComputationMethod.None).ToDictionary(field=>field.Name,field=>field.Name,StringComparer.OrdinalIgnoreCase));
            childHost.PreparePreview();
            return childHost.Publish(jobs)with{Mode="source-child-template"};
        }
        var styled=StyleSystemPrint(lease.Plan.Form,listSource,c,tx,info,token);
        var rendered2=styled.Rendered;
        // The layout record ties the printed column names to the user, module, key and source
        // identity under "showtable".
        var list=PrintListLayout.ForList(info,scope.UserId,columns.Select(column=>column.Name),"showtable",module,key,source.SourceIdentity);
        var job2=jobs.Add(rendered2.Title,rendered2.Html,rendered2.Landscape,null,null,false,null,list);
        // A hook issue is appended after the styling warnings.
        var base2=hooks.Issue==null?styled.Warnings:styled.Warnings.Append(hooks.Issue).ToArray();
        return new{id=job2.Id,title=rendered2.Title,printUrl=job2.Html,mode="source-child-list",warnings=base2};
    }
}
