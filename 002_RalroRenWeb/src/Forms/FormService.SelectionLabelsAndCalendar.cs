/*
 * Resolves rows picked in a source selection list to their owner records for labels, checks and
 * locks picked rows, and prepares forms opened from a source calendar. The selection methods bind
 * the projection's SQL, wrap it as a derived table and filter it by parameterised keys, so each
 * check runs against what the list shows now. The calendar methods keep a JSON binding in the
 * execution context's host values under CalendarPolicy. The Require methods do nothing when that
 * entry is absent, so BindSourceCalendar must run first for calendar checks to apply. Opening a
 * calendar form resolves the target, picks a form variant, seeds defaults for new events and hands
 * the binding to form loading.
 */
namespace RalroRen.Web.Forms;

using Database;
using Database.Providers;
using RalroRen.Web.Pascal;
using Navigation;
using System.Data.Common;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;

public sealed partial class FormService
{
    /// <summary>
    /// Maps each selected id to its owner id and returns them in request order. Each id is matched
    /// against the bound selection projection, narrowed by the current search text. The method
    /// throws 409 if the rows changed, or if one key yields more than one owner.
    /// </summary>
    private async Task<string[]> SelectionLabelOwners(DbConnection c, DbTransaction tx, ConnectionInfo info,
        SelectionDefinition target, NativeSourceSelection selection, FormSessions.Lease lease,
        FormSelectionLabelRequest request, CancellationToken ct)
    {
        // Joined owner keys are asked for only when the selection's identity is not already a
        // physical one.
        bool join = selection.WdbOwnerKeys && !PhysicalSelectionIdentity(target);
        var compiled = await SelectionProjection(c,tx,info,target,ct,false,selection.WdbRowKeys,join,false);
        // Every table the projection reads must pass a read-access check before any SQL runs.
        foreach(string table in compiled.Read.Tables)
            _database.RequireTableReadAccess(table);
        // Key columns are the selection identity first, then any joined keys. Their count decides
        // below whether an id is a plain number or a signed composite token.
        var keys = compiled.JoinedKeys.Prepend(SelectionIdentity)
            .Select(DatabaseSession.Identifier).ToArray();
        var bound = compiled.Read.Bind(lease.Scope.RecordId, lease.Context);
        await using var command = DatabaseSession.Command(c,tx,"");
        foreach(var parameter in bound.Parameters)BusinessDb.AddWithValue(
            command.Parameters,parameter.Name,parameter.Value);
        List<string> predicates = [];
        for(int r=0;r<request.SelectedIds.Count;r++){
            string selected=request.SelectedIds[r];
            // A single-key selection accepts a plain physical id. Any other id must pass the token
            // check for this target, tab and key count.
            long[] selectedKey = keys.Length==1 && Navigation.SourceListRow.ValidPhysical(selected)
                ? [long.Parse(selected,CultureInfo.InvariantCulture)]
                : JoinedSelectionKey.Verify(selected,request.Token,target.Fingerprint,target.Tab,keys.Length);
            string[] columns = new string[keys.Length];
            for(int i=0;i<keys.Length;i++){
                string name = $"@label_{r}_{i}";
                // The null-safe <=> operator with 0 bound as DBNull lets a key part that is 0
                // match a NULL column. ReadJoinedKey leaves NULL parts as 0, so both sides agree.
                columns[i]=keys[i]+" <=> "+name;
                BusinessDb.AddWithValue(command.Parameters,name,
                    selectedKey[i]==0?DBNull.Value:selectedKey[i]);
            }
            predicates.Add("("+string.Join(" AND ",columns)+")");
        }
        // An empty search adds no filter. If there is a search but no searchable columns, the
        // predicate is 1=0, which matches nothing.
        string search = request.Search.Trim();string predicate=SelectionSearchPredicate(compiled,search);
        BindSelectionSearch(command,compiled,search);
        // Column 0 is the owner and columns 1 onward are the keys, which is the layout
        // ReadJoinedKey relies on below.
        command.CommandText = "SELECT DISTINCT "+DatabaseSession.Identifier(SelectionOwnerIdentity)+","+
            string.Join(',',keys)+" FROM ("+bound.Sql+") AS g5_label_selection WHERE ("+
            string.Join(" OR ",predicates)+")"+(predicate.Length==0?"":" AND "+predicate)+" LIMIT 401";
        var found = new Dictionary<string,string>(StringComparer.Ordinal);
        await using var reader = await command.ExecuteReaderAsync(ct);
        while(await reader.ReadAsync(ct)){
            string owner=Database.SqlTextValue.Value(reader.GetValue(0),
                "wartość tekstowa SQL","database_text_encoding");
            // This reads the selection identity from column 1 and keys-1 joined parts from column
            // 2 onward. Owner column 0 is not part of the key.
            long[] key = ReadJoinedKey(reader,1,2,keys.Length-1);
            string normalized=keys.Length==1?key[0].ToString(CultureInfo.InvariantCulture)
                :JoinedSelectionKey.Sign(key,request.Token,target.Fingerprint,target.Tab);
            // A second row with the same normalized key means one selected entry maps to several
            // owners. An owner that is not a valid physical id is rejected the same way.
            if(!Navigation.SourceListRow.ValidPhysical(owner)||!found.TryAdd(normalized,owner))
                throw new Database.ApiException(409,"labels_selection_ambiguous",
                    "Klucz zaznaczonej pozycji wskazuje kilka produktów. Odśwież listę.");
        }
        // Duplicate ids in the request also land here. For example, ids [5,5] give one found
        // entry, and 1 is not 2, so a 409 is thrown.
        if(found.Count!=request.SelectedIds.Count||request.SelectedIds.Any(selected=>!found.ContainsKey(selected)))
            throw new Database.ApiException(409,"labels_selection_changed",
                "Wybrane pozycje nie należą już do bieżącej zakładki lub wyników wyszukiwania.");
        return request.SelectedIds.Select(selected=>found[selected]).ToArray();
    }
    /// <summary>
    /// Passes the SQL through unchanged only when its exact tokens are StockLabelReadPrefix
    /// followed by one final token in the selected set. The prefix is compared ignoring case, and
    /// any other shape throws 403.
    /// </summary>
    private static string StockLabelRead(string sql, IReadOnlySet<string> selected)
    {
        IReadOnlyList<string> tokens=PascalDatabaseHost.ExactTokens(sql,true);
        if(tokens.Count!=StockLabelReadPrefix.Count+1||!selected.Contains(tokens[^1])||
            !tokens.Take(tokens.Count-1).SequenceEqual(StockLabelReadPrefix,StringComparer.OrdinalIgnoreCase))
            throw new Database.ApiException(403,"labels_selection_read_scope",
                "Skrypt może odczytać wyłącznie wybrane produkty i ich kody kreskowe.");
        return sql;
    }
    /// <summary>
    /// Each search column is cast to text and ORed with the others. BindSelectionSearch adds the
    /// matching parameter under the same conditions, so the placeholder is never left unbound.
    /// </summary>
    private static string SelectionSearchPredicate(SelectionProjectionPlan compiled,string search)
        => search.Length==0?"":
        compiled.SearchColumns.Count==0?"1=0":"("+string.Join(" OR ",compiled.SearchColumns.Select(column=>
            "CAST("+DatabaseSession.Identifier(column)+" AS CHAR) LIKE @g5_selection_search ESCAPE '='"))+")";
    private static void BindSelectionSearch(DbCommand command,SelectionProjectionPlan compiled,string search)
    {
        // '=' is the LIKE escape character and is doubled first, so the later escapes are not
        // doubled again. For example, 50%_a=b becomes %50=%=_a==b%.
        if(search.Length>0&&compiled.SearchColumns.Count>0)BusinessDb.AddWithValue(command.Parameters,"@g5_selection_search",
            "%"+search.Replace("=","==")
            .Replace("%","=%")
            .Replace("_","=_")+"%");
    }
    private static object[] ReadDisplayRow(DbDataReader rows,IReadOnlyList<string> columns)
    {
        object[] values=new object[columns.Count];
        // A NULL becomes null and a DateTime becomes invariant text with seconds. Any other value
        // is converted through SqlTextValue, with the column name in its error context.
        for(int i=0;i<values.Length;i++)values[i]=rows.IsDBNull(i)?null:rows.GetValue(i) is DateTime date
            ?date.ToString("yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture):
            RalroRen.Web.Database.SqlTextValue.Value(rows.GetValue(i),
                "pole "+columns[i]+" w źródłowej liście wyboru","database_text_encoding");
        return values;
    }
    /// <summary>
    /// Builds an array of keys+1 values. Element 0 comes from the owner index and element n from
    /// firstKey+n-1.
    /// </summary>
    private static long[] ReadJoinedKey(DbDataReader rows,int owner,int firstKey,int keys)
    {
        var key=new long[keys+1];
        for(int i=0;i<key.Length;i++)
        {
            int index=i==0?owner:firstKey+i-1;
            // Element 0 is always read. Later elements are read only when not NULL, so a NULL
            // joined part stays 0.
            if(!rows.IsDBNull(index)||i==0)
            {
                // NumberStyles.None accepts digits only, with no sign or whitespace. A value that
                // does not parse, or is 0 or below, reports the selection as changed.
                if(!long.TryParse(RalroRen.Web.Database.SqlTextValue.Value(rows.GetValue(index),
                    "wartość tekstowa SQL","database_text_encoding"),NumberStyles.None,
                    CultureInfo.InvariantCulture,out key[i])||key[i]<=0)
                    throw JoinedSelectionKey.Changed();
            }
        }
        return key;
    }
    /// <summary>
    /// Checks that every ';'-separated id is still visible in the selection projection. It then
    /// locks the owning rows of the target table with FOR UPDATE inside the given transaction. When
    /// no context is given, a Select context for the session's user and branch is built, with
    /// record id "0".
    /// </summary>
    private async Task RequireProjectedSelectionRows(DbConnection c, DbTransaction tx, ConnectionInfo info,
        SelectionDefinition target, FormSessionScope scope, string selected, CancellationToken ct,
        PascalExecutionContext context = null)
    {
        // Reuse the bounded subquery as a key semi-join to check current visibility.
        var compiled=await SelectionProjection(c,tx,info,target,ct,false,false,false,context is not null);
        string recordId=context?.RecordId??"0";
        context??=new(new(),"0",target.Table,"Select"){LoginIdentity=new(scope.UserId,scope.BranchId)};
        var bound=compiled.Read.Bind(recordId,context);
        string[] ids=selected.Split(';');
        int requestedKeyCount=ids.Length;
        // Between 1 and 200 ids are accepted, and each one becomes a numbered parameter shared by
        // both queries.
        if(requestedKeyCount<1||requestedKeyCount>200)throw SelectionUnsupported();
        string parameters=string.Join(',',ids.Select((_,i)=>"@g5_selection_id"+i));
        HashSet<string> found=new();
        await using(var command=BusinessDb.Command("SELECT DISTINCT "+DatabaseSession.Identifier(SelectionIdentity)+
            " FROM ("+bound.Sql+") AS g5_selection_source WHERE "+
            DatabaseSession.Identifier(SelectionIdentity)+" IN ("+parameters+")",c,tx,30))
        {
            // Bound parameters are added to each command separately, because the two commands do
            // not share a parameter collection.
            foreach(var parameter in bound.Parameters)BusinessDb.AddWithValue(
                command.Parameters,parameter.Name,parameter.Value);
            for(int i=0;i<ids.Length;i++)BusinessDb.AddWithValue(
                command.Parameters,"@g5_selection_id"+i,ids[i]);
            await using var rows=await command.ExecuteReaderAsync(ct);
            while(await rows.ReadAsync(ct))found.Add(RalroRen.Web.Database.SqlTextValue.Value(
                rows.GetValue(0),"wartość tekstowa SQL","database_text_encoding"));
        }
        // The found set collapses repeated ids, so a repeated or vanished id both fail the count
        // check with 404.
        if(found.Count!=ids.Length||ids.Any(id=>!found.Contains(id)))throw new ApiException(404,
            "form_selection_row","Co najmniej jeden rekord nie należy już do źródłowej listy.");
        // Revalidate and lock the selected owner rows inside the transaction.
        await using var locked=BusinessDb.Command(
            "SELECT id FROM "+DatabaseSession.Identifier(info.Database)+"."+DatabaseSession.Identifier(target.Table)+
            " WHERE id IN (SELECT "+DatabaseSession.Identifier(SelectionOwnerIdentity)+
            " FROM ("+bound.Sql+") AS g5_selection_owners WHERE "+
            DatabaseSession.Identifier(SelectionIdentity)+" IN ("+parameters+")) FOR UPDATE",c,tx,30);
        foreach(var parameter in bound.Parameters)BusinessDb.AddWithValue(
            locked.Parameters,parameter.Name,parameter.Value);
        for(int i=0;i<ids.Length;i++)BusinessDb.AddWithValue(
            locked.Parameters,"@g5_selection_id"+i,ids[i]);
        // Consume the lock cursor completely.
        await using var reader=await locked.ExecuteReaderAsync(ct);
        while(await reader.ReadAsync(ct)){}
    }
    /// <summary>
    /// Falls back to a fresh NavigationCatalog built from configuration when no navigation catalog
    /// was injected.
    /// </summary>
    private RalroRen.Web.Database.SourceCalendarOrigin CurrentSourceCalendar(
        RalroRen.Web.Database.SourceCalendarFormBinding binding)
        =>Navigation.SourceCalendarNavigation.Current(_navigation??new NavigationCatalog(_configuration,null,null),
            binding.Module,binding.Menu,binding.Item,binding.Calendar);
    /// <summary>
    /// A null binding leaves host values untouched, which later turns the calendar checks into
    /// no-ops.
    /// </summary>
    private static void BindSourceCalendar(PascalExecutionContext context,
        RalroRen.Web.Database.SourceCalendarFormBinding binding)
    {if(binding is not null)context.HostValues[CalendarPolicy]=JsonSerializer.Serialize(binding);}
    private async Task RequireSourceCalendarContextAsync(PascalExecutionContext context,XmlForm form,
        DbConnection c,DbTransaction tx,Database.ConnectionInfo info,CancellationToken ct,bool write)
    {
        // Forms that were not opened from a calendar carry no CalendarPolicy entry and skip the
        // check.
        if(!context.HostValues.TryGetValue(CalendarPolicy,out string text))return;
        RalroRen.Web.Database.SourceCalendarFormBinding binding=
            JsonSerializer.Deserialize<RalroRen.Web.Database.SourceCalendarFormBinding>(text)??
            throw RalroRen.Web.Navigation.SourceCalendarDefinition.Bad(
                "Brakuje kontekstu źródłowego kalendarza.");
        // The current calendar is passed as a delegate, so the database side resolves it only when
        // it needs it.
        await _database.RequireSourceCalendarFormAsync(c,tx,info,()=>CurrentSourceCalendar(binding),
            binding,form.Table,context.RecordId,ct,false,write);
    }
    /// <summary>
    /// Throws 409 if the calendar's revision no longer equals the fingerprint stored at open time,
    /// or if its table differs from the form's table.
    /// </summary>
    private void RequireSourceCalendarRevision(PascalExecutionContext context,XmlForm form)
    {
        if(!context.HostValues.TryGetValue(CalendarPolicy,out string text))return;
        RalroRen.Web.Database.SourceCalendarFormBinding binding=
            JsonSerializer.Deserialize<RalroRen.Web.Database.SourceCalendarFormBinding>(text)??
            throw RalroRen.Web.Navigation.SourceCalendarDefinition.Bad(
                "Brakuje kontekstu źródłowego kalendarza.");
        var current=CurrentSourceCalendar(binding);
        if(current.Revision!=binding.Fingerprint||current.Calendar.Table!=form.Table)
            throw new RalroRen.Web.Database.ApiException(409,"calendar_source_changed",
                "Definicja kalendarza zmieniła się podczas operacji. Zmian nie zapisano.");
    }
    /// <summary>
    /// Builds the field values used to seed a new calendar event. Keys are matched ignoring case,
    /// and source defaults are applied last, so they can overwrite the dates, resource or owner.
    /// </summary>
    private static Dictionary<string,string> SourceCalendarDefaults(
        RalroRen.Web.Database.SourceCalendarTarget target,
        XmlForm form,DateTime start,DateTime end,string resource,
        bool includeSourceDefaults=true,string owner=null)
    {
        // Looks up the form field by name ignoring case. SingleOrDefault throws if more than one
        // field matches.
        string DateValue(string name,DateTime date,RalroRen.Web.Navigation.SourceCalendarDateStorage storage)
        {
            var field=form.Fields.SingleOrDefault(q=>q.Name.Equals(name,StringComparison.OrdinalIgnoreCase))??
                throw RalroRen.Web.Navigation.SourceCalendarDefinition.Bad(
                    "Formularz "+form.Key+" nie zawiera pola terminu "+name+".");
            // Integer fields with Unix storage and no Unix mask get epoch seconds, with the date
            // treated as UTC. Other fields get a date-only or date-and-time string depending on
            // whether the type is "date".
            if(storage is RalroRen.Web.Navigation.SourceCalendarDateStorage.Unix&&field.Type is "int" or "integer" or "bigint"&&!SourceTemporalFields.UnixMask(field))
                return new DateTimeOffset(DateTime.SpecifyKind(date,DateTimeKind.Utc)).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            return date.ToString(field.Type=="date"?"yyyy-MM-dd":"yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture);
        }
        var source=target.Origin.Calendar;
        var result=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase)
        {
            [target.StartField]=DateValue(target.StartField,start,target.StartStorage),
            [target.EndField]=DateValue(target.EndField,end,target.EndStorage),
            ["clickFrom"]="planner"
        };
        if(resource is not null)
        {
            // Only the part after the last dot of the resource field is used, so a table-qualified
            // name such as t.room maps to the form field room.
            string field=source.Resource?.Field.Split('.').Last()??
                throw RalroRen.Web.Navigation.SourceCalendarDefinition.Bad(
                    "To źródło nie udostępnia zasobów.");
            if(!form.Fields.Any(item=>item.Name.Equals(field,StringComparison.OrdinalIgnoreCase)))
                throw RalroRen.Web.Navigation.SourceCalendarDefinition.Bad(
                    "Formularz nie zawiera pola zasobu "+field+".");
            result[field]=RalroRen.Web.Pascal.PascalBinaryText.Encode(resource);
        }
        if(owner is not null)
        {
            // The owner field is stripped of any table qualifier the same way before its value is
            // encoded.
            string field=source.FilterOwnerField.Split('.').Last();
            if(!form.Fields.Any(item=>item.Name.Equals(field,StringComparison.OrdinalIgnoreCase)))
                throw RalroRen.Web.Navigation.SourceCalendarDefinition.Bad(
                    "Formularz nie zawiera pola opiekuna "+field+".");
            result[field]=RalroRen.Web.Pascal.PascalBinaryText.Encode(owner);
        }
        // Source defaults initialise creation dialogs.
        foreach(var pair in (includeSourceDefaults?source.Defaults:"")
            .Split(';',StringSplitOptions.TrimEntries|StringSplitOptions.RemoveEmptyEntries))
        {string[] p=pair.Split('=',2);if(p.Length!=2||!FormCatalog.ValidIdentifier(p[0].Trim()))
                throw RalroRen.Web.Navigation.SourceCalendarDefinition.Bad(
                    "Niepoprawna wartość default kalendarza: "+p[0]+".");
            // Each default is split at its first '=', so the value may itself contain '='. A later
            // entry overwrites an earlier one with the same name.
            result[p[0].Trim()]=p[1].Trim();}
        return result;
    }
    /// <summary>
    /// Runs the core opening through _openingDialogs with the job's own cancellation token and
    /// passes the job on to form loading.
    /// </summary>
    internal Task<FormRecord> OpenSourceCalendarAsync(string module,string menu,string item,
        SourceCalendarFormRequest request,CancellationToken ct,string calendar=null)
        => _openingDialogs.Begin(job=>OpenSourceCalendarCoreAsync(module,menu,item,request,
            job.Cancellation,calendar,job),_database.SourceContinuationCancellation,ct);
    private async Task<FormRecord> OpenSourceCalendarCoreAsync(string module,string menu,
        string item,SourceCalendarFormRequest request,CancellationToken ct,
        string calendar,SourceOpeningDialogs.Job job)
    {
        var provisional=new RalroRen.Web.Database.SourceCalendarFormBinding(module,menu,item,
            request.Scope,request.Fingerprint,request.Id,"0",null,null,false,null,calendar,null);
        // Moving an event requires both expected dates and an existing id. Giving only one
        // expected date is rejected.
        bool moving=request.ExpectedStart is not null||request.ExpectedEnd is not null;
        if(moving&&(request.Id is "0"||request.ExpectedStart is null||request.ExpectedEnd is null))
            throw RalroRen.Web.Navigation.SourceCalendarDefinition.Bad(
                "Przesunięcie wymaga poprzednich dat i istniejącej pozycji.");
        var target=await _database.PrepareSourceCalendarFormAsync(()=>CurrentSourceCalendar(provisional),
            request.Scope,request.Fingerprint,request.Id,moving,ct);
        var source=target.Origin.Calendar;
        var license=await RequireLicense(ct);
        // Only new events (id "0") use the source's non-empty variant. Existing events always open
        // the "default" variant.
        string variant=request.Id=="0"&&source.Variant.Length>0?source.Variant:"default";
        if(!FormCatalog.ValidIdentifier(variant))throw RalroRen.Web.Navigation.SourceCalendarDefinition.Bad(
            "Wariant formularza kalendarza wymaga obsługi źródłowego idname: "+variant+".");
        var form=_catalog.ResolveNavigationForm(module,source.Table,
            EffectiveFormKey(source.Table+":"+variant,license),candidate=>ProgramAllows(candidate.Module,candidate.Table,license))??
            throw RalroRen.Web.Navigation.SourceCalendarDefinition.Bad(
            "Nie znaleziono formularza tabeli kalendarza "+source.Table+":"+variant+".");
        // An existing event uses its saved record key; a new event is seeded with calendar defaults.
        Dictionary<string,string> seed = null;
        if(request.Id=="0")
        {
            var setupStart=RalroRen.Web.Database.DatabaseSession.CalendarFormDate(request.Start??"");
            var setupEnd=RalroRen.Web.Database.DatabaseSession.CalendarFormDate(request.End??"");
            // New events need an end after the start and a span of no more than 366 days.
            if(setupEnd<=setupStart||setupEnd-setupStart>TimeSpan.FromDays(366))
                throw RalroRen.Web.Navigation.SourceCalendarDefinition.Bad(
                    "Koniec musi być po początku, a okres nie może przekraczać 366 dni.");
            seed=SourceCalendarDefaults(target,form,setupStart,setupEnd,request.Resource,owner:request.Owner);
        }
        // An existing event opens read-only when the target does not allow editing. The owner is
        // kept only for new events.
        var bindingJson=provisional with
        {Calendar=source.Kind,RecordId=target.RecordId,ExpectedStart=request.ExpectedStart,
            ExpectedEnd=request.ExpectedEnd,ReadOnly=request.Id!="0"&&!target.CanEdit,
            Resource=request.Resource,Owner=request.Id=="0"?request.Owner:null};
        var loaded=await LoadCoreAsync(form.Module,form.Key,target.RecordId,null,seed,ct,
            null,null,false,false,null,null,bindingJson,null,null,null,null,null,job);
        return loaded;
    }
}
