/*
 * Serves two session-bound form operations and the row reader behind the field picker.
 * FieldOptionsAsync checks the requested fields and their dependency values, takes the session
 * lease, overlays the values on a clone of the session context and passes the work to
 * LoadFieldOptionsAsync inside one database query. FieldPickerAsync checks a picker request,
 * resolves the picker from the form config and compares it with the session plan and the active
 * picker. It then runs FieldPicking.PickAsync in a read query or a ReadCommitted mutation, and
 * finally commits the cloned context and sets or clears the lease's active picker.
 * ReadFieldPickerRowsAsync returns picker rows from a local dictionary, a configured read query,
 * or a SELECT it builds with a compiled predicate, an id or search filter and paging.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    public async Task<IReadOnlyDictionary<string, LegacyFieldOptions>> FieldOptionsAsync(
        string module,string key,string id,SessionFieldOptionsRequest request,CancellationToken ct)
    {
        // Allowed input is 1 to 64 field names, each a valid identifier, a non-null values map,
        // and a limit from 1 to CallCenterStepLimit; anything else fails with 400 before the
        // licence or session is touched.
        if(request.Fields is null||request.Fields.Count is<1 or>64||
            request.Fields.Any(name=>!FormCatalog.ValidIdentifier(name))||request.Values is null||
            request.Limit is<1 or>CallCenterStepLimit)
            throw new ApiException(400,"field_options_fields","Niepoprawna lista pól formularza.");
        var license=await RequireLicense(ct);ValidateId(id,true);
        var scope=FormSessionScope.From(await _database.GetStatusAsync(ct),module,key,id);
        // The lease is disposed when the method ends, which is after the awaited query below has
        // finished.
        using var lease=await _sessions.AcquireAsync(request.SessionId,scope,ct);
        RequireProgramAccess(lease.Plan.Form,license);
        // Duplicates are dropped by ordinal comparison, so ["a","a","b"] becomes ["a","b"], and
        // the count check below compares against 2.
        var names=request.Fields.Distinct(StringComparer.Ordinal).ToArray();
        // An option is picked when any of its sources depends on any requested name. The check
        // below compares only counts: with names a and b, one matching option (1≠2) or three
        // matching options (3≠2) both give 404.
        var options=lease.Plan.Options.Where(option=>option.Sources.Any(source=>
            source.Dependencies.Any(name=>names.Contains(name,StringComparer.Ordinal)))).ToArray();
        if(options.Length!=names.Length)throw new ApiException(404,"field_options_missing",
            "Nie znaleziono pola w bieżącej sesji formularza.");
        // This is the union of every dependency of the picked options, compared by ordinal case,
        // so a value keyed "A" for a dependency "a" is rejected with 400.
        var dependencies=options.SelectMany(option=>option.Sources)
            .SelectMany(source=>source.Dependencies).ToHashSet(StringComparer.Ordinal);
        if(request.Values.Keys.Any(name=>!dependencies.Contains(name)))
            throw new ApiException(400,"field_options_context","Wartości nie należą do zależności opcji formularza.");
        ValidateRequest(lease.Plan.Form,request.Values);
        if(lease.Plan.NativeHost){ValidateNativePolicy(lease.Plan.Form,lease.Context,request.Values,null,false);
            ValidateNativeInput(lease.Plan.Form,request.Values);}
        // The request values go into a clone, so the lease's own context stays unchanged; a null
        // value is stored as "".
        var context=FormSessions.Clone(lease.Context);
        foreach(var pair in request.Values)context.Values[pair.Key]=pair.Value??"";
        // LoadFieldOptionsAsync (FormService.FieldOptionsLoad.cs) reads and resolves the options in one query.
        return await _database.QueryAsync((c,tx,info,token)=>LoadFieldOptionsAsync(c,tx,info,lease,context,license!,request,options,
            module,key,id,scope,token),ct);
    }

    private sealed partial class FieldPicking
    {
        // Owner configs read while resolving list loaders, and the form values before the pick.
        internal Dictionary<string,XDocument> listConfigs=null!;
        internal Dictionary<string,string> originalValues=null!;
        /// <summary>
        /// Selects the one table in the form config that belongs to this session's form; see the
        /// Single call in FieldPickerAsync.
        /// </summary>
        internal bool IsSourceTable(XElement table)=>IsFormTable(table,lease);
        /// <summary>
        /// Both Resolve calls in FieldPickerAsync share listConfigs, so the dictionary must exist
        /// before the first call.
        /// </summary>
        internal SourceFieldPicker.Definition Resolve(XElement table,LegacyFormLayout view)=>service.ReadPicker(request,listConfigs,table,view);
        /// <summary>
        /// Passed to FormLifecyclePlan.ApplyBulk to write the request values into the cloned
        /// context.
        /// </summary>
        internal void ApplyValues()=>ApplyPickerValues(request,context);
        // The pick commits only while this picker is still the session's active one; after it
        // commits, the staged buffers replace the originals.
        internal bool IsCurrent()=>ReferenceEquals(lease.ActivePicker,active);
        internal void Restore()=>CommitStagedBuffers(originalBuffers,stagedBuffers);
    }

    public async Task<FormFieldPickerResult> FieldPickerAsync(string module,string key,string id,
        FormFieldPickerRequest request,CancellationToken ct)
    {
        // Each field of this object is filled in order by the steps below, and PickAsync reads
        // them, so a new step that PickAsync relies on must run before the query.
        var picking=new FieldPicking{service=this,request=request,module=module,key=key,id=id};
        ValidateId(id,true);
        picking.license=await RequireLicense(ct);
        // Search must be present and at most 200 characters, Offset from 0 to 5000 and Tab from 0
        // to 31; a cancel that also carries a selection is refused.
        if(request.Search is null||request.Search.Length>200||request.Offset is<0 or>5000||
            request.Tab is<0 or>31||request.Cancelled&&request.SelectedId is not null)
            throw SourceFieldPicker.Unsupported();
        picking.scope=FormSessionScope.From(await _database.GetStatusAsync(ct),module,key,id);
        using var lease=await _sessions.AcquireAsync(request.SessionId,picking.scope,ct);
        picking.lease=lease;
        using var parentLease=await AcquireRelatedParentAsync(lease.Parent,ct);
        picking.parentLease=parentLease;
        _modalFlows.RequireIdle(lease.Id);
        RequireProgramAccess(lease.Plan.Form,picking.license);
        // Only supported plans running on the native host can open a picker.
        if(!lease.Plan.Supported||!lease.Plan.NativeHost)throw SourceFieldPicker.Unavailable();
        ValidateRequest(lease.Plan.Form,request.Values);
        FormLifecyclePlan.NormalizeSourceInput(lease.Plan.Form,request.Values);
        ValidateNativePolicy(lease.Plan.Form,lease.Context,request.Values,null,false);
        ValidateNativeInput(lease.Plan.Form,request.Values);
        SourceControlEnabled.RequireField(lease.Context,request.Field);
        var config=_catalog.ReadFormConfig(lease.Plan.Form);
        picking.layout=LegacyFormLayoutCatalog.Parse(config,module,lease.Plan.Form.Table,lease.Plan.Form.Variant);
        // Single throws unless exactly one table in the config matches the session's form table.
        var table=config.Descendants("tables").Elements("table").Single(picking.IsSourceTable);
        // A button-driven picker must come with an empty Field.
        if(request.Button is not null&&request.Field!="")throw SourceFieldPicker.Unavailable();
        picking.listConfigs=new Dictionary<string,XDocument>(StringComparer.Ordinal);
        picking.picker=picking.Resolve(table,picking.layout);
        picking.loader=picking.picker.Loader;
        // When the picker lists rows through a loader, the licence must also cover the loader's
        // module and table.
        if(picking.loader is not null)
            SourceFormProgramAccess.Require(_configuration,_programs,picking.license,picking.loader.Module,new[]{picking.loader.Table});
        // The picker is resolved again from the table and layout stored in the session plan. A
        // different fingerprint means the config has changed since the session opened.
        if(picking.picker.Fingerprint!=picking.Resolve(lease.Plan.SourceTable,lease.Plan.Layout).Fingerprint)
            throw new ApiException(409,"field_picker_changed","Źródłowy formularz zmienił się. Otwórz go ponownie.");
        if(request.SelectedId is not null&&request.Fingerprint!=picking.picker.Fingerprint)
            throw new ApiException(409,"field_picker_changed","Definicja wyboru zmieniła się. Otwórz Szukaj ponownie.");
        if(request.Tab>=picking.picker.Tabs.Count)throw SourceFieldPicker.Unavailable();
        // With id "cust" the hooks become "fcustbefore" and "fcust"; with no id attribute they
        // become "fdefaultbefore" and "fdefault".
        picking.hookBase=(string?)picking.picker.Object.Attribute("id")??"default";
        if(!FormCatalog.ValidIdentifier(picking.hookBase))
            throw new ApiException(422,"field_picker_hook","Niepoprawny identyfikator zdarzeń okna wyboru: "+picking.hookBase);
        picking.beforeHook="f"+picking.hookBase+"before";
        picking.afterHook="f"+picking.hookBase;
        // Hooks are only looked up when the picker has no loader; with a loader both flags stay
        // false and both script lists stay empty.
        picking.hasBefore=picking.loader is null&&lease.Plan.HasNativeFieldHook(picking.beforeHook);
        picking.hasAfter=picking.loader is null&&lease.Plan.HasNativeFieldHook(picking.afterHook);
        picking.beforeScripts=picking.hasBefore?lease.Plan.NativeFieldHook(picking.beforeHook,0,false)
            :Array.Empty<FormPreparedScript>();
        picking.afterScripts=picking.hasAfter?lease.Plan.NativeFieldHook(picking.afterHook,0,false)
            :Array.Empty<FormPreparedScript>();
        // A first open has no token, no selection and no cancel; only a first open gets a new
        // token below.
        picking.initial=request.PickerToken is null&&request.SelectedId is null&&!request.Cancelled;
        picking.active=lease.ActivePicker;
        var active=picking.active;
        // A request that carries a token must match the active picker on token, on the source
        // string (element name, hook base, field and button joined by ':'), on fingerprint, on
        // lease version and on the same plan instance.
        if(request.PickerToken is not null&&(active is null||active.Token!=request.PickerToken||
            active.Source!=picking.picker.Object.Name+":"+picking.hookBase+":"+request.Field+":"+request.Button||
            active.Fingerprint!=picking.picker.Fingerprint||active.Version!=lease.Version||
            !ReferenceEquals(active.Plan,lease.Plan)))
            throw PickerExpired();
        // Without a token, cancelling is never allowed. A direct selection is allowed only when
        // there is no loader and neither hook exists.
        if(request.PickerToken is null&&(request.Cancelled||request.SelectedId is not null&&
            (picking.loader is not null||picking.hasBefore||picking.hasAfter)))
            throw PickerExpired();
        // SmsIds are accepted only inside an active picker with a token, the current fingerprint
        // and its active tab, and only while nothing is being selected or cancelled.
        if(request.SmsIds is not null&&(active is null||request.PickerToken is null||
            request.Fingerprint!=picking.picker.Fingerprint||request.Tab!=active.ActiveTab||
            request.SelectedId is not null||request.Cancelled))
            throw PickerExpired();
        picking.pickerToken=request.PickerToken??(picking.initial?Guid.NewGuid().ToString("N"):null);
        picking.context=FormSessions.Clone(lease.Context);
        // Builds the pick context: the session context cloned, then the request values applied in
        // one bulk step.
        FormLifecyclePlan.ApplyBulk(picking.context,picking.ApplyValues);
        picking.result=null;
        picking.version=lease.Version;
        // A case-insensitive snapshot of the context values, taken before the pick changes them.
        picking.originalValues=new Dictionary<string,string>(picking.context.Values,StringComparer.OrdinalIgnoreCase);
        picking.runs=new List<HookRun>();
        picking.nextPicker=null;
        picking.originalBuffers=null;
        picking.stagedBuffers=null;
        // Browsing pages, and a first open without a before hook, run as a read query. A
        // selection, a cancel, or a first open that runs a before hook go through MutateAsync with
        // IsCurrent and Restore.
        if(request.SelectedId is null&&!request.Cancelled&&!(picking.initial&&picking.hasBefore))
            await _database.QueryAsync<bool>((c,tx,info,token)=>picking.PickAsync(c,tx!,info,token),ct);
        else
            await _database.MutateAsync<bool>(_configuration,(c,tx,info,token)=>picking.PickAsync(c,tx!,info,token),true,ct,IsolationLevel.ReadCommitted,
                picking.IsCurrent,null,picking.Restore,null);
        // Browsing pages leave the session context as it is; only an open, a selection or a cancel
        // commit it at the version captured before the pick.
        if(picking.initial||request.SelectedId is not null||request.Cancelled)
            lease.Commit(picking.context,null,picking.version);
        // A selection or a cancel closes the picker. Any other request keeps whatever PickAsync
        // stored in nextPicker, which starts as null.
        lease.ActivePicker=request.SelectedId is not null||request.Cancelled?null:picking.nextPicker;
        return picking.result;
    }

    internal static async Task<List<(string,string[])>> ReadFieldPickerRowsAsync(DatabaseSession database,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        DbConnection c,DbTransaction? tx,ConnectionInfo info,
        SourceFieldPicker.Query query,SourceFieldPicker.Column[] columns,PascalExecutionContext context,
        string? id,FormSessionScope scope,FormFieldPickerRequest request,CancellationToken token)
    {
        // Dictionary pickers skip the table and schema checks below and read their rows through
        // SourcePickerDictionaries.
        if(query.LocalDictionary)
        {
            if(request.SelectedId is {} dictionaryId)ValidateId(dictionaryId,false);
            return await SourcePickerDictionaries.ReadAsync(configuration,query,columns,request,token);
        }
        // Every table is checked. The flag is true for the read query's primary tables, or, with
        // no read query, for the main table matched without regard to case.
        foreach(var table in query.Tables)
            await database.RequireTableAllowedAsync(table,token,query.ReadQuery?.PrimaryTables.Contains(table)
                ??table.Equals(query.Table,StringComparison.OrdinalIgnoreCase));
        if(query.ReadQuery is not null)
            return await ReadPickerSourceQuery(c,tx,query,columns,context,id,scope,request,token);
        // Column lists are loaded for every table, so the id, the display columns and the join
        // fields can be checked before any SQL is built.
        var schema=new Dictionary<string,IReadOnlyList<Column>>();
        foreach(var table in query.Tables)schema[table]=await Columns(c,tx,info.Database,table,token);
        if(!HasColumn(schema,query.Table,query.Id)||columns.Any(column=>MissingColumn(schema,column))||
            query.JoinFields.Any(join=>MissingJoinField(schema,join)))
            throw SourceFieldPicker.Unsupported();
        // Diagnostics point at the where attribute when there is one, otherwise at the source
        // element itself.
        var whereSource=(XObject?)query.Source.Attribute("where")??query.Source;
        using(XmlDiagnosticContext.Bind(whereSource,scope.Module,null,request.Button??request.Field,null,query.Table))
        {
            var predicate=NavigationPredicate.Compile((string?)query.Source.Attribute("where")??"",query.Table,
                schema[query.Table].Select(col=>col.Name).ToArray(),
                SourceContextRelation.Values(SourceNavigationFormIdentity.SourceId(id,context),
                    context.Values.ToDictionary(p=>p.Key,p=>p.Value)),false);
            // An empty predicate becomes "1=1", so the " AND ..." clauses added below still form
            // valid SQL.
            var where=predicate.Sql.Length==0?"1=1":predicate.Sql;
            await using var command=BusinessDb.Command("",c,tx,30);
            foreach(var parameter in predicate.Parameters)BusinessDb.AddWithValue(
                command.Parameters,parameter.Name,parameter.Value??DBNull.Value);
            if(request.SelectedId is {} selectedId)
            {
                // The selected id is checked and then passed only as the @selected parameter.
                ValidateId(selectedId,false);
                where+=" AND "+SourceFieldPicker.Q(query.Table)+"."+SourceFieldPicker.Q(query.Id)+"=@selected";
                BusinessDb.AddWithValue(command.Parameters,"@selected",selectedId);
            }
            else if(request.Search.Trim().Length>0)
            {
                // When no column is searchable, "1=0" is added, so a non-empty search returns no
                // rows.
                var searchColumns=SourceFieldPicker.SearchColumns(columns,query.Table)
                    .Select(index=>columns[index]).ToArray();
                where+=searchColumns.Length==0?" AND 1=0":" AND ("+string.Join(" OR ",searchColumns.Select(col=>
                    "CAST("+SourceFieldPicker.Q(col.Table)+"."+SourceFieldPicker.Q(col.Name)+" AS CHAR) LIKE @search"))+")";
                // Backslash is escaped first so the escapes added for % and _ are not doubled.
                // Input " a_b% " becomes "%a\_b\%%".
                BusinessDb.AddWithValue(command.Parameters,"@search","%"+request.Search.Trim().Replace("\\","\\\\")
                    .Replace("%","\\%").Replace("_","\\_")+"%");
            }
            // Column 0 is the id and the display columns follow in order; rows come newest id
            // first.
            command.CommandText="SELECT "+SourceFieldPicker.Q(query.Table)+"."+SourceFieldPicker.Q(query.Id)+","
                +string.Join(',',columns.Select(col=>SourceFieldPicker.Q(col.Table)+"."+SourceFieldPicker.Q(col.Name)))
                +" FROM "+SourceFieldPicker.Q(info.Database)+"."+SourceFieldPicker.Q(query.Table)
                +" AS "+SourceFieldPicker.Q(query.Table)+query.Joins+" WHERE "+where
                +" ORDER BY "+SourceFieldPicker.Q(query.Table)+"."+SourceFieldPicker.Q(query.Id)
                +" DESC LIMIT @limit OFFSET @offset";
            // Browsing reads up to 51 rows starting at Offset; a selection reads up to 2 rows from
            // the start.
            BusinessDb.AddWithValue(command.Parameters,"@limit",request.SelectedId is null?51:2);
            BusinessDb.AddWithValue(command.Parameters,"@offset",request.SelectedId is null?request.Offset:0);
            var rows=new List<(string,string[])>();
            await using var reader=await command.ExecuteReaderAsync(token);
            // Each row becomes its id text plus one text per display column, with NULL read as "".
            while(await reader.ReadAsync(token))
                rows.Add((PickerValue(reader,0),Enumerable.Range(1,columns.Length)
                    .Select(index=>PickerValue(reader,index)).ToArray()));
            return rows;
        }
    }

    // A column of a table read into the picker schema, matched without regard to case.
    private static bool HasColumn(Dictionary<string,IReadOnlyList<Column>> schema,string table,string name)
        =>schema.TryGetValue(table,out var columns)&&columns.Any(column=>column.Name.Equals(name,StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True when the column's table has no column of that name in the loaded schema.
    /// </summary>
    private static bool MissingColumn(Dictionary<string,IReadOnlyList<Column>> schema,SourceFieldPicker.Column column)
        =>!HasColumn(schema,column.Table,column.Name);

    /// <summary>
    /// True when the joined table has no column of that name in the loaded schema.
    /// </summary>
    private static bool MissingJoinField(Dictionary<string,IReadOnlyList<Column>> schema,(string Table,string Field) join)
        =>!HasColumn(schema,join.Table,join.Field);

    // A picker cell as text; NULL reads as an empty string.
    private static string PickerValue(DbDataReader reader,int index)=>StoredValue(reader,index)??"";
}
