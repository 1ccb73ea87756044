/*
 * Handles three list operations: staging uploaded files as the answer to a pending list-script
 * file prompt, pre-warming a list's scripts, and printing a snapshot of the source list.
 * StageContextFilesAsync takes a one-shot entry from _pending and checks it against the current
 * scope, definition and size limits. It reads the uploads into memory, then reruns the same button
 * inside a database script operation that stages copies through _listFiles and issues a new input
 * token carrying the answer. WarmAsync is guarded by _warming so only one warm-up runs at a time.
 * PrintAsync pages through the list 200 rows at a time, collects permitted column values and cell
 * snapshots, renders the system print inside a database query and publishes it to printJobs.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using RalroRen.Web.Programs;
using RalroRen.Web.Columns;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    /// <summary>
    /// Returns a fresh input token plus the staged answer. Any failure disposes the pending flow
    /// and releases its file session, so the user must reopen the option.
    /// </summary>
    public async Task<object> StageContextFilesAsync(
        string module,
        string menu,
        string item,
        string inputToken,
        IReadOnlyList<Microsoft.AspNetCore.Http.IFormFile> upload,
        CancellationToken ct)
    {
        // TryRemove runs before any validation, so a token is usable once: a retry with the same
        // token gets 409 even if the first attempt failed.
        if (!_pending.TryRemove(inputToken, out var pending))
            throw new ApiException(409, "list_input_expired", "Wybór plików wygasł. Otwórz opcję ponownie.");
        try
        {
        var definition = catalog.GetCurrent(module, menu, item);
        var status = await database.GetStatusAsync(ct);
        var scope = FormSessionScope.From(status, module, menu + "/" + item, "List");
        // Requires all of these: the prompt has not expired, the same user/branch scope, the same
        // definition source, a file prompt with no answer staged yet, and 1 upload for "file" or
        // up to 32 for "files". Previously staged plus new files must not exceed 32, and declared
        // sizes at most 64 MB in total. Example: 30 already staged plus 3 uploads gives 33, so the
        // request is rejected.
        if (pending.Expires < DateTimeOffset.UtcNow || pending.Scope != scope || !NavigationCatalog.SameSource(pending.Definition, definition) ||
            pending.InputKind is not ("file" or "files") || pending.StagedAnswer is not null || upload.Count < 1 ||
            upload.Count > (pending.InputKind == "file" ? 1 : 32) ||
            pending.Files.Count + upload.Count > 32 || upload.Sum(f => f.Length) > 64L * 1024 * 1024)
            throw new ApiException(409, "source_file_scope", "Wybierz ponownie od 1 do 32 plików, do 8 MB każdy i 64 MB łącznie.");
        var data = new List<(string Name, byte[] Content)>();
        long total = 0;
        foreach (var file in upload)
        {
            var length = file.Length;
            // This checks the declared length only; the read loop below enforces the same limits
            // on the bytes actually read.
            if (length < 1 || length > 8L * 1024 * 1024)
                throw new ApiException(413, "source_file_size", "Plik może mieć od 1 bajtu do 8 MB.");
            using var memory = new MemoryStream();
            await using var input = file.OpenReadStream();
            var buffer = new byte[64 * 1024];
            int read;
            // Copies in 64 KB chunks; total accumulates across every file of this request, so
            // eight 8 MB files reach exactly 64 MB and pass, while one more byte fails.
            while ((read = await input.ReadAsync(buffer, ct)) > 0)
            {
                total += read;
                // The check comes before the write, so the buffer for one file never grows past 8
                // MB.
                if (memory.Length + read > 8L * 1024 * 1024 || total > 64L * 1024 * 1024)
                    throw new ApiException(413, "source_file_size", "Przekroczono limit plików.");
                await memory.WriteAsync(buffer.AsMemory(0, read), ct);
            }
            data.Add((file.FileName, memory.ToArray()));
        }
        // The button is looked up again by its recorded key in the current definition; if it no
        // longer exists the staging is refused.
        var action = SourceCellActions.Find(definition, pending.Request.Key) ??
            throw new ApiException(409, "list_action_missing", "Definicja przycisku zmieniła się.");
        // Re-run only exact same enabled button with same rows/panels. OnFile
        // reads these staged copies and no repainting/follow-up search happens.
        var (stagedFiles, answer) = await database.ListScriptOperationAsync(configuration, definition, action,
            pending.Request.SelectedIds, pending.Request.Panels, scope, async (connection, transaction, info, operationScope, cancellation) =>
            {
                // The licence and program access are re-read inside the operation instead of being
                // reused from when the prompt was opened.
                var license = await licenses.StatusAsync(cancellation, false);
                SourceFormProgramAccess.Require(configuration, programs, license, module, definition.Table);
                var script = PrepareScript(definition, action.Handler, license);
                // The prepared script's source hashes must equal those recorded for the prompt,
                // both in count and per key; any edited source aborts before files are staged.
                if (script.SourceHashes.Count != pending.Sources.Count ||
                    script.SourceHashes.Any(p => pending.Sources.GetValueOrDefault(p.Key) != p.Value))
                    throw new ApiException(409, "list_source_changed", "Skrypt zmienił się. Otwórz opcję ponownie.");
                // Each upload is staged into the pending file session under the current scope. A
                // "file" prompt answers with its single value, and a "files" prompt with a JSON
                // array of all values.
                var values = data.Select(file => _listFiles.Stage(pending.FileSession, scope, file.Name, file.Content)).ToArray();
                return (values, pending.InputKind == "file" ? values[0] : System.Text.Json.JsonSerializer.Serialize(values));
            }, ct);
        // The new pending state keeps the answer and the union of old and new staged values,
        // deduplicated ordinally. Because StagedAnswer is now set, staging again from this state
        // fails the check above.
        var token = IssueInput(pending with
        {
            StagedAnswer = answer,
            Files = pending.Files.Concat(stagedFiles).ToHashSet(StringComparer.Ordinal)
        });
        return new { inputToken = token, answer };
        }
        catch
        {
            // Runs only on failure; on success the flow and file session stay with the newly
            // issued token.
            pending.Flow?.Dispose();
            _listFiles.Release(pending.FileSession);
            throw;
        }
    }
    /// <summary>
    /// Returns at once when the cache is disabled or another warm-up holds _warming.
    /// CompareExchange sets it from 0 to 1 atomically, and the finally block resets it only for the
    /// call that won.
    /// </summary>
    public async Task WarmAsync(string module,string menu,string item,CancellationToken ct)
    {
        if (cache?.Enabled==false || Interlocked.CompareExchange(ref _warming,1,0)!=0) return;
        // Cancellation requested through ct, and the listed API, IO, access, XML and Pascal
        // exceptions are swallowed so warming never fails a caller; other exceptions propagate.
        try
        {
            // The licence is fetched asynchronously before Task.Run, so the delegate itself stays
            // synchronous.
            var observedLicense=await licenses.StatusAsync(ct,false);
            await Task.Run(()=>
            {
                ct.ThrowIfCancellationRequested();
                var d=catalog.Get(module,menu,item);
                // Only supported table lists with no lifecycle diagnostics and exactly one list
                // script are warmed.
                if(!d.Supported||d.NavigateOnly||d.Table is null||d.ListLifecycleDiagnostics.Count!=0||d.ListScripts.Count!=1) return;
                programs?.RequireBookmark(d.Bookmark,observedLicense);
                SourceFormProgramAccess.Require(configuration,programs,observedLicense,module,[d.Table]);
                if(programs?.AllowsModule(module,observedLicense)==false) return;
                // Both handlers are prepared and the results are not kept here; cancellation is
                // checked again between the two calls.
                PrepareScript(d,"foninitialize",observedLicense); ct.ThrowIfCancellationRequested();
                PrepareScript(d,"fonrefresh",observedLicense);
            },ct);
        }
        catch(OperationCanceledException) when(ct.IsCancellationRequested){}
        catch(Exception exception) when(exception is ApiException or IOException or UnauthorizedAccessException or System.Xml.XmlException or PascalRuntimeException)
        {
        }
        finally { Volatile.Write(ref _warming,0); }
    }

    // Prints the current source grid snapshot (visible physical columns) through
    // the normal document/report path.
    public async Task<NavigationPrintResult> PrintAsync(string module,string menu,string item,NavigationPrintRequest? request,CancellationToken ct=default)
    {
        // A Pascal failure is reported as a failure of a synthetic "$print" action. Its caption is
        // the requested template's caption, or "Drukuj listę" when none matches.
        try
        {
            return await PrintCoreAsync(module,menu,item,request,ct);
        }
        catch(PascalRuntimeException exception)
        {
            var list=catalog.GetCurrent(module,menu,item);
            var template=list.PrintTemplates.FirstOrDefault(p=>p.Id==request?.TemplateId)?.Caption??"Drukuj listę";
            throw ListPascalFailure(list,new NavigationContextAction("$print",template,null,true,true,null,[]),exception);
        }
    }

    private async Task<NavigationPrintResult> PrintCoreAsync(string module,string menu,string item,NavigationPrintRequest? request,CancellationToken ct)
    {
        using var timing=OperationTrace.Measure("navigation.source-list-print");
        // Requires a request. SelectedIds, when present, holds 1 to 5000 entries and ExcludedIds
        // at most 100000, never both at once. Every id must be valid and unique, and columns 1 to
        // 100 valid identifiers, unique ignoring case. Null Columns compares null with null in the
        // last test and passes.
        if(request is null || request.SelectedIds is { Count:>5000} or { Count:0 } || request.ExcludedIds is {Count:>100000} ||
                       request.SelectedIds is not null && request.ExcludedIds is not null ||
                       new[] {request.SelectedIds,request.ExcludedIds}.OfType<IReadOnlyList<string>>().Any(ids=>ids.Any(id=>!SourceGroups.ValidId(id)) ||
                       ids.Distinct().Count()!=ids.Count) || request.Columns is {Count:>100 or 0} ||
                       request.Columns?.Any(name=>!FormCatalog.ValidIdentifier(name)) == true ||
                       request.Columns?.Count!=request.Columns?.Distinct(StringComparer.OrdinalIgnoreCase).Count())
            throw new ApiException(400,"list_print_selection","Wybierz poprawne rekordy i kolumny wydruku (maksymalnie 5000 rekordów).");
        request=SourceListPrintRows.Freeze(request);
        var list=catalog.GetCurrent(module,menu,item);
        // The XML diagnostic binding lasts until the method returns, covering every page read and
        // the rendering.
        using var xmlContext=XmlDiagnosticContext.Bind(list.XmlSource);OperationTrace.Form(module,menu+"/"+item);
        if(!list.Supported||list.NavigateOnly||list.Table is null||!list.Actions.Contains("print")) throw new ApiException(403,"list_print_disabled","Źródłowa lista nie udostępnia drukowania.");
        if(formCatalog is null || printJobs is null) throw new ApiException(422,"list_print_host","Brak hosta wydruku listy.");
        var status=await database.GetStatusAsync(ct);
        var scope=FormSessionScope.From(status,module,menu+"/"+item,"List");
        // The template and the columns the user may print are resolved from the licence and the
        // navigation permissions; a column whose conditions reject the user, or shown as a
        // password or md5, is denied and never copied into the printed values.
        var license=await licenses.StatusAsync(ct,false);
        SourceFormProgramAccess.Require(configuration,programs,license,module,list.Table);
        var permissions=await database.GetNavigationPermissionContextAsync(ct,
            list.PrintTemplates.SelectMany(p=>p.Conditions).Concat(list.Fields.SelectMany(f=>f.Conditions)).Distinct().ToArray(),list.Table);
        var template=NavigationPrintTemplates.Select(NavigationPrintTemplates.Resolve(list,license,permissions),request.TemplateId);
        // Only the system template, or one with an empty file, can be printed by this path.
        if(!template.File.Equals("#SYSTEM#",StringComparison.OrdinalIgnoreCase)&&template.File.Length!=0)
            throw new ApiException(422,"list_print_template","Ten szablon wydruku listy wymaga osobnego adaptera. Wybierz wydruk systemowy.");
        // Columns rejected by their conditions, or displayed as password or md5, are collected by
        // print column name ignoring case and filtered out everywhere below.
        var denied=list.Fields.Where(f=>NavigationConditions.Rejection(f.Conditions,license,permissions with{CurrentTable=list.Table})!=null
            ||f.DisplayFormat is "password" or "md5").Select(PrintColumnName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A native request identifies rows by source-row keys instead of plain ids; matchKey below
        // follows that choice.
        bool nativeRequest=request?.SourceRows is not null || request?.ExcludedSourceRows is not null;
        // A null wanted set means print every row of the list except the excluded ones.
        var wanted=request?.SourceRows?.Select(row=>row.Key).ToHashSet(StringComparer.Ordinal) ??
            request?.SelectedIds?.ToHashSet(StringComparer.Ordinal);
        var excluded=request?.ExcludedSourceRows?.Select(row=>row.Key).ToHashSet(StringComparer.Ordinal) ??
            request?.ExcludedIds?.ToHashSet(StringComparer.Ordinal) ?? [];
        var found=new HashSet<string>(StringComparer.Ordinal);var values=new List<IReadOnlyDictionary<string,string>>();
        var snapshotRows=new List<SelectedListPrintRow>();var actualRows=new List<SourceListRow>();var cells=new Dictionary<string,SourceListCellSnapshot>(StringComparer.Ordinal);bool? nativeRows=null;
        string? scannedOwnerColumn=null;long cellCharacters=0,keyCharacters=0;NavigationField[]? fields=null;Dictionary<string,NavigationField>? layoutFields=null;long bytes=0;
        // Reads 200 rows per page; the offset limit stops the scan after 500 pages, that is 100000
        // rows.
        for(int offset=0;;offset+=200)
        {
            if(offset==100000) throw new ApiException(422,"list_print_scan_limit","Lista przekracza zakres wydruku. Zawęź filtry lub zaznaczenie.");
            // Each page reruns the list read with the request's sort and panels; any report
            // diagnostic aborts the print rather than producing a partial one.
            var page=await ActionCoreAsync(module,menu,item,new NavigationListActionRequest("read",200,offset,request?.SortColumn,request?.Descending==true,request?.Panels),list,ct);
            if(page.Cancelled || page.Data is null || page.Reports.Any(report=>report.Diagnostics.Count!=0)) throw new ApiException(422,"list_print_read","Nie udało się odczytać pełnych danych lub zdarzeń listy. Nie utworzono częściowego wydruku.");
            var data=page.Data;
            var pageOwnerColumn=data.RecordIdColumn ?? "id";
            // The record id column must stay the same on every page; otherwise keys from different
            // pages would not be comparable.
            if(scannedOwnerColumn is not null && !scannedOwnerColumn.Equals(pageOwnerColumn,StringComparison.OrdinalIgnoreCase))
                throw new ApiException(409,"list_print_identity_changed","Klucz główny listy zmienił się podczas przygotowania wydruku.");
            scannedOwnerColumn=pageOwnerColumn;
            var nativePage=data.SourceRows is not null;
            // All pages must agree on native rows. A non-native page is rejected if the request
            // used native keys or the data declares a record id column.
            if(nativeRows.HasValue && nativeRows!=nativePage || !nativePage && (nativeRequest || data.RecordIdColumn is not null))
                throw new ApiException(409,"list_print_identity_changed","Klucz źródłowych wierszy zmienił się podczas przygotowania wydruku.");
            nativeRows=nativePage;
            // Printable fields are visible, not cell buttons, not denied, not binary, and present
            // in the page's data columns.
            var pageFields=page.Item.Fields.Where(f=>f.Visible && f.CellButton is null && !denied.Contains(PrintColumnName(f)) && !data.BinaryColumns.Contains(PrintColumnName(f)) && data.Columns.Contains(PrintColumnName(f),StringComparer.OrdinalIgnoreCase)).ToArray();
            var selectedFields=pageFields;
            if(request?.Columns is {} requestedColumns)
            {
                var byName=new Dictionary<string,NavigationField>(StringComparer.OrdinalIgnoreCase);
                foreach(var candidate in pageFields) byName.TryAdd(PrintColumnName(candidate),candidate);
                // The saved column layout is loaded at most once, only when some requested column
                // is missing from the page fields. Its columns become plain text fields.
                if(layoutFields is null && columns is not null && requestedColumns.Any(name=>!byName.ContainsKey(name)))
                {
                    var layout=await columns.GetAsync(list.Table!,list.LegacyKey,ct,new ColumnNavigationOrigin(module,menu,item));
                    layoutFields=layout.Columns.Where(column=>column.Visible && !denied.Contains(column.Name) && !column.Name.Contains("password",StringComparison.OrdinalIgnoreCase)
                        && !data.BinaryColumns.Contains(column.Name) && data.Columns.Contains(column.Name,StringComparer.OrdinalIgnoreCase))
                        .ToDictionary(column=>column.Name,column=>new NavigationField(column.Name,column.Caption??column.Name,"text",true,false,column.Name),StringComparer.OrdinalIgnoreCase);
                }
                // Keeps the requested column order; a name found in neither the page fields nor
                // the layout is a 400 error.
                selectedFields=requestedColumns.Select(name=>byName.TryGetValue(name,out var better)?better
                    : layoutFields?.TryGetValue(name,out var saved)==true ? saved
                    : throw new ApiException(400,"list_print_column","Kolumna nie należy do źródłowej listy.")).ToArray();
            }
            // The first page fixes the printed fields, and every later page must produce the same
            // set.
            if(fields is null) fields=selectedFields;
            else if(!NavigationCsv.SameFields(fields,selectedFields)) throw new ApiException(409,"list_print_source_changed","Kolumny listy zmieniły się podczas przygotowania wydruku.");
            int owner=data.Columns.ToList().FindIndex(column=>string.Equals(column,pageOwnerColumn,StringComparison.OrdinalIgnoreCase));
            if(owner<0) throw new ApiException(422,"list_print_identity","Lista nie ma jednoznacznego identyfikatora rekordów.");
            var keys=new List<string>();
            for(int read=0;read<data.Rows.Count;read++)
            {
                // The id is the owner column's value as an invariant string, with null becoming an
                // empty string.
                string id=Convert.ToString(data.Rows[read][owner],CultureInfo.InvariantCulture)??"";
                var native=nativePage?data.SourceRows![read]:new SourceListRow(id,id);
                var snapshotKey=nativePage?SourceListRow.ReadKey(data,read,id):id;
                // Example: with native keys the match uses the source-row key; with plain ids a
                // row whose owner value is 42 matches the selected id "42".
                var matchKey=nativeRequest?snapshotKey:id;
                if(wanted is not null && !wanted.Contains(matchKey)) continue;
                if(excluded.Contains(matchKey)) continue;
                // A key seen twice means rows shifted between pages while paging, so the scan
                // stops with 409. The key is the snapshot key when printing everything.
                if(!SourceGroups.ValidId(id) || !found.Add(wanted is null ? snapshotKey : matchKey))
                    throw new ApiException(409,"list_print_rows_changed","Zbiór rekordów zmienił się podczas przygotowania wydruku.");
                // Checked before the row is added, so at most 5000 rows are collected.
                if(values.Count>=5000) throw new ApiException(422,"list_print_size","Wydruk przekracza limit 5000 rekordów. Zawęź filtry.");
                actualRows.Add(native);keys.Add(snapshotKey);keyCharacters+=snapshotKey.Length;
                if(keyCharacters>8_000_000) throw new ApiException(422,"list_print_size","Klucze wydruku przekraczają limit pamięci.");
                var one=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
                for(int column=0;column<data.Columns.Count;column++)
                {
                    var name=data.Columns[column];
                    if(denied.Contains(name) || data.BinaryColumns.Contains(name) || name.Contains("password",StringComparison.OrdinalIgnoreCase)) continue;
                    var text=Convert.ToString(data.Rows[read][column],CultureInfo.InvariantCulture)??"";
                    // Each value is stored under its column name and under "field" plus its index;
                    // bytes counts characters, not encoded bytes.
                    one[name]=text; one["field"+column]=text;bytes+=text.Length;
                }
                // For native rows, field0 holds the native id instead of the first column's value.
                if(nativePage) one["field0"]=native.NativeId;
                if(bytes>8_000_000) throw new ApiException(422,"list_print_size","Dane przekraczają limit 8 MB. Zaznacz mniej rekordów.");
                // The snapshot row holds values in printed-field order, with a missing column
                // becoming an empty string.
                values.Add(one);snapshotRows.Add(new(snapshotKey,fields!.Select(field=>one.GetValueOrDefault(PrintColumnName(field))??"").ToArray()));
            }
            if(keys.Count>0)
            {
                // Cells are captured per page, trimmed to this page's kept keys, and every kept
                // key maps to that same page snapshot.
                var pageCells=SourceListCellSnapshot.Capture(data,SourceListCellPages.Columns(page.Item,data),ct,
                    nativeRows:nativePage).Keep(keys);
                cellCharacters+=pageCells.Characters;if(cellCharacters>8_000_000) throw new ApiException(422,"list_print_size","Komórki wydruku przekraczają limit pamięci.");
                foreach(var key in keys) cells.Add(key,pageCells);
            }
            // Stops at the end of the data, or early once every wanted row has been found.
            if(!data.HasMore || wanted is not null && found.SetEquals(wanted)) break;
        }
        if(wanted is not null && !found.SetEquals(wanted)) throw new ApiException(409,"list_print_selection_changed","Nie wszystkie zaznaczone rekordy należą do bieżącej listy i filtrów.");
        if(values.Count==0) throw new ApiException(422,"list_print_empty","Brak rekordów do wydruku dla bieżącego zaznaczenia i filtrów.");
        SourcePrintHost? print=null;PascalExecutionContext? context=null;
        // Rendering runs inside a database query after the application print permission check;
        // print and context are assigned inside it for use afterwards.
        await database.QueryAsync(async (connection,transaction,info,cancellation)=>
        {
            await database.RequireApplicationPrintAsync(connection,transaction!,info,cancellation);
            context=new PascalExecutionContext(new(),"0",list.Table,"List"){LoginIdentity=new(scope.UserId,scope.BranchId),Cancellation=cancellation};
            var host=new PascalDatabaseHost(connection,transaction,info,context,false,cancellation);
            var descriptor=new XmlForm("list-print",module,list.Table,"List",list.Caption,[],[],[],[]);
            print=new SourcePrintHost(formCatalog,descriptor,host,context,configuration);
            // The system print is the standard list layout of the printed columns, with totals
            // for the eligible columns; HTML columns are kept as markup.
            int quantityPrecision=fields!.Any(field=>SourceListPrintTotals.Eligible(field)&&SourceListPrintTotals.Quantity(field))?SourceListPrintTotals.QuantityPrecision(host):2;
            var rendered=SelectedListPrint.RenderSource(list.Caption,new(fields.Select(f=>f.Caption).ToArray(),snapshotRows),
                fields.Select((field,index)=>(field,index)).Where(value=>value.field.HtmlCode).Select(value=>value.index).ToHashSet(),fields,quantityPrecision);
            // The preview title is the template caption, or the list caption when the template
            // caption is empty.
            print.Invoke("PrintPreview",[rendered.Html,template.Caption.Length==0?list.Caption:template.Caption]);
            print.PreparePreview();
            return true;
        },ct);
        // Publishing happens after the query completes, using the host prepared inside it.
        var document=print!.Publish(printJobs);
        return new NavigationPrintResult(document!,false,values.Count,context!.Messages.ToArray());
    }
    /// <summary>
    /// The print name prefers the data column, then the physical column, then the field name.
    /// </summary>
    private static string PrintColumnName(NavigationField field)=>field.DataColumn ?? field.PhysicalColumn ?? field.Name;
}
