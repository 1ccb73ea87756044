/*
 * Handles the life of a module after publication: revising its field design, granting rights per
 * user, listing past definitions, and paging, reading, saving and archiving records in its data
 * table. Each public method runs inside database.CreatorReadAsync or CreatorWriteAsync. It then
 * loads the published definition through Definition, which also checks that the caller holds the
 * right the method needs. Two optimistic tokens guard writes: the definition version the client
 * opened, checked by Version, and each record's row_version, which the UPDATE statements compare
 * and then increment. Submitted values pass through ValidateValues and CreatorMapping.TryValue
 * before any statement runs, and each write ends with an audit entry inside its own transaction.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Modules;

namespace RalroRen.Web.Creator;

// The builder may add or edit fields incrementally, but saving a complete proposal never removes data implicitly.
// Existing fields must keep their immutable identity, type, inclusion state and physical binding until an auditable
// conversion routine is written. This preserves historical values and legacy exports of omitted report fields.
public sealed partial class CreatorService
{
    /// <summary>
    /// Saves a revised field design as the next definition version. Incompatible edits are rejected
    /// first, then missing columns are added, then existing rows are checked against the new rules,
    /// and finally the module row, the version history and the audit are written in one
    /// transaction.
    /// </summary>
    public Task<CreatorDefinition> Design(string module,CreatorDesign request,CancellationToken ct)=>
        database.CreatorWriteAsync(configuration,request.Scope,async(c,i,t)=>
        {
            // Version throws 409 unless the client's version equals the stored one. If two editors
            // both open version 4, the first save produces 5 and the second is refused.
            var old=await Definition(c,null,i,module,"design",t);Version(old,request.Version);
            var definition=old with
            {
                Name=request.Name.Trim(),Description=request.Description,Icon=request.Icon,
                MenuOrder=request.MenuOrder,Version=old.Version+1,Fields=request.Fields
            };
            // A field whose id vanishes from the new list is refused. For example, old fields a,b
            // and new fields a,c fail because b was dropped. Fields stay in the list and are
            // flagged instead.
            if(old.Fields.Any(f=>definition.Fields.All(n=>n.Id!=f.Id)))throw new ApiException(422,
                "creator_archive_field","Archiwizuj pole zamiast usuwać je z definicji. Dane zostaną zachowane.");
            // For every field present in both versions, this loop compares only Type, Included and
            // Column. Labels, options and order are not compared here.
            foreach(var f in definition.Fields)
            {var current=old.Fields.SingleOrDefault(v=>v.Id==f.Id);if(current!=null&&
                (f.Type!=current.Type||f.Included!=current.Included||f.Column!=current.Column))throw
                    new ApiException(422,"creator_type_change","Zmiana typu, mapowania lub tożsamości istniejącego "+
                    "pola jest zablokowana. Konwersje nie są jeszcze dostępne.");}
            // Runs on the merged definition before any ALTER TABLE, so if it throws, no column has
            // been added.
            CreatorMapping.Definition(definition,uploads.Limits);
            // Older published tables must remain physically compatible with every definition revision. Adding
            // columns is restart-safe (IF NOT EXISTS), then VerifyColumn confirms each exact name and type below.
            foreach(var f in definition.Fields.Where(f=>old.Fields.All(v=>v.Id!=f.Id)))
            {   await CreatorSchema.Exec(c,null,"ALTER TABLE "+CreatorSchema.Data(i,module)+" ADD COLUMN IF NOT EXISTS "+
                    CreatorSchema.Column(f.Id)+" "+CreatorSchema.SqlType(f)+" NULL",t);
                await CreatorSchema.VerifyColumn(c,i,module,f,t);}
            // The transaction starts only after the DDL, because MySQL commits ALTER TABLE
            // implicitly. Added columns therefore persist even if a later check fails, and IF NOT
            // EXISTS makes the next attempt repeatable.
            await using var tx=await c.BeginTransactionAsync(t);
            // The data checks below apply only to visible fields; archived or excluded fields keep
            // whatever values they hold.
            foreach(var f in definition.Fields.Where(f=>f.Included&&!f.Archived))
            {   var current=old.Fields.SingleOrDefault(v=>v.Id==f.Id);
                // A new field with a default value fills the existing records that have no value yet.
                if(current==null&&f.Default!=null)
                {CreatorMapping.TryValue(new(f.Default,"text",null,false),f,new("",0,0,0,0,0),out var encoded,out _);
                    await CreatorSchema.Exec(c,tx,"UPDATE "+CreatorSchema.Data(i,module)+" SET "+CreatorSchema.Column(f.Id)+
                        "=@v,row_version=row_version+1,modified_at=CURRENT_TIMESTAMP(6) WHERE "+
                        CreatorSchema.Column(f.Id)+" IS NULL",t,("@v",encoded));}
                // Making a field required fails if even one active row holds NULL, or holds only
                // whitespace in a text, multiline or choice field. Archived rows are excluded by
                // archived=0.
                if(f.Required)
                {var expression=CreatorSchema.Column(f.Id)+" IS NULL"+(f.Type is"text"or"multiline"or"choice"?
                        " OR TRIM("+CreatorSchema.Column(f.Id)+")=''":"");
                    var count=await CreatorSchema.Scalar(c,tx,"SELECT COUNT(*) FROM "+CreatorSchema.Data(i,module)+
                        " WHERE archived=0 AND ("+expression+")",t);
                    if(Convert.ToInt64(count)>0)throw new ApiException(422,"creator_required_existing","Pole „"+
                        f.Label+"” ma puste wartości w obecnych rekordach. Uzupełnij je lub podaj domyślną wartość nowego pola.");}
                // For choice fields that already existed, every distinct stored value, including
                // those in archived rows, must still be among Options. The scan reads at most 101
                // distinct values.
                if(f.Type=="choice"&&old.Fields.Any(v=>v.Id==f.Id))
                {   await using var cmd=CreatorSchema.Cmd(c,tx,"SELECT DISTINCT "+CreatorSchema.Column(f.Id)+
                        " FROM "+CreatorSchema.Data(i,module)+" WHERE "+CreatorSchema.Column(f.Id)+" IS NOT NULL LIMIT 101");
                    await using var reader=await cmd.ExecuteReaderAsync(t);
                    while(await reader.ReadAsync(t))
                        if(!f.Options.Contains(SqlTextValue.Read(reader,0)))
                            throw new ApiException(422,"creator_choice_existing","Lista musi zachować opcje używane przez istniejące rekordy, także zarchiwizowane.");
                }
            }
            // The WHERE clause also matches the old version, so the stored JSON is replaced only
            // when it still has the revision that was loaded.
            await CreatorSchema.Exec(c,tx,"UPDATE "+CreatorSchema.Table(i,"dk_ext_modules")+
                " SET definition=@d,version=@v WHERE id=@m AND version=@old",
                t,("@d",CreatorJson.Write(definition)),("@v",definition.Version),("@m",module),
                    ("@old",old.Version));
            // Every revision is appended to dk_ext_versions, which History reads back newest
            // first.
            await CreatorSchema.Exec(c,tx,"INSERT INTO "+CreatorSchema.Table(i,"dk_ext_versions")+
                " (module_id,version,definition,user_id) VALUES(@m,@v,@d,@u)",
                t,("@m",module),("@v",definition.Version),("@d",CreatorJson.Write(definition)),("@u",i.UserId));
            await CreatorSchema.Audit(c,tx,i,module,"design",t,null,definition.Version);
            await tx.CommitAsync(t);
            // The returned definition carries the incremented Version, which the client submits as
            // its token on the next edit.
            return definition;
        },ct);
    // The current row version is the edit token. Client-submitted created_at/status/history columns are ignored;
    // only the prepared value map is whitelisted through canonicalisation before being sent to the provider.
    public Task<string[]> History(string scope,string module,CancellationToken ct)=>database.CreatorReadAsync(scope,async(c,tx,i,t)=>
    {
        // The definition is loaded only to require the design right; its value is discarded.
        await Definition(c,tx,i,module,"design",t);
        // Returns at most the 100 newest revisions as raw JSON strings, without parsing them.
        await using var cmd=CreatorSchema.Cmd(c,tx,"SELECT definition FROM "+CreatorSchema.Table(i,
            "dk_ext_versions")+" WHERE module_id=@m ORDER BY version DESC LIMIT 100",("@m",module));
        var items=new List<string>();await using var reader=await cmd.ExecuteReaderAsync(t);
        while(await reader.ReadAsync(t))items.Add(SqlTextValue.Read(reader,0));
        return items.ToArray();},ct);
    public Task<bool> Grant(string module,CreatorGrant request,CancellationToken ct)=>database.CreatorWriteAsync(
        configuration,request.Scope,async(c,i,t)=>
        {
            // Rights can be granted only by a caller who holds the design right and whose
            // definition version is current.
            var d=await Definition(c,null,i,module,"design",t);Version(d,request.DefinitionVersion);
            // Each requested right must appear in Rights. UserId must be at most 64 characters and
            // parse to a long of at least 1, so "0", "-3" and "abc" are refused.
            if(request.Rights.Any(r=>!Rights.Contains(r))||request.UserId.Length>64||!long.TryParse(request.UserId,out var user)||user<1)
                throw new ApiException(422,"creator_permission","Nieprawidłowe uprawnienia.");
            await using var tx=await c.BeginTransactionAsync(t);
            // The upsert replaces the user's whole rights list rather than merging it. Duplicates
            // are dropped, so ["read","read"] is stored as ["read"]. The VALUES list is
            // positional: module, user, rights.
            await CreatorSchema.Exec(c,tx,"INSERT INTO "+CreatorSchema.Table(i,"dk_ext_permissions")+
                " VALUES(@m,@u,@r) ON DUPLICATE KEY UPDATE rights=@r",
                t,("@m",module),("@u",request.UserId),("@r",CreatorJson.Write(request.Rights.Distinct().ToArray())));
            await CreatorSchema.Audit(c,tx,i,module,"permissions",t,null,d.Version);
            await tx.CommitAsync(t);return true;
        },ct);

    /// <summary>
    /// Turns a cell into invariant text. NULL stays null, DateOnly becomes yyyy-MM-dd, and DateTime
    /// becomes yyyy-MM-dd HH:mm:ss. MySqlDateTime is built from its parts, decimals go through
    /// BusinessDb.DecimalText, and everything else uses invariant Convert.ToString.
    /// </summary>
    private static string? Text(DbDataReader r,int n)
    {
        if(r.IsDBNull(n))return null;var value=r.GetValue(n);
        return value is DateOnly date?date.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture):
            value is DateTime dateTime?dateTime.ToString("yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture):
            value is MySqlConnector.MySqlDateTime mysql?$"{mysql.Year:D4}-{mysql.Month:D2}-{mysql.Day:D2} {mysql.Hour:D2}:{mysql.Minute:D2}:{mysql.Second:D2}":
            value is decimal?BusinessDb.DecimalText(r,n):Convert.ToString(value,CultureInfo.InvariantCulture);
    }
    // Stable pagination is always by id for the default sort; no input is interpolated to a column position.
    public Task<CreatorRows> Rows(string scope,string module,int offset,int limit,string? sort,bool descending,
        string? search,string? filterField,string? filterOperator,string? filterValue,CancellationToken ct)=>
        database.CreatorReadAsync(scope,async(c,tx,i,t)=>
        {
            // Accepted ranges are offset 0 to 10,000,000, limit 1 to 200, and search text up to
            // 200 characters.
            if(offset<0||offset>10000000||limit<1||limit>200||search?.Length>200)
                throw new ApiException(400,"creator_page","Nieprawidłowe stronicowanie lub wyszukiwanie.");
            var d=await Definition(c,tx,i,module,"read",t);
            // Columns are returned in the fields' Order, and only visible fields are included.
            var fields=d.Fields.Where(f=>f.Included&&!f.Archived).OrderBy(f=>f.Order).ToArray();
            string sortSql;
            // The sort must be "id" or the id of a visible field. The SQL name always comes from
            // CreatorSchema.Column, never from the raw input.
            if(sort is null or "id")sortSql="id";
            else if(!fields.Any(f=>f.Id==sort))throw new ApiException(400,"creator_sort","Nieznane pole sortowania.");
            else sortSql=CreatorSchema.Column(sort);var order=sortSql;
            // Archived records are always hidden from lists; the filters below are ANDed onto this
            // condition.
            var where="archived=0";var args=new List<(string,object?)>();
            // Search matches if any visible field, cast to text, contains the term. All of the
            // ORed conditions share the single @q parameter.
            if(!string.IsNullOrEmpty(search)) {where+=" AND ("+string.Join(" OR ",fields.Select(f=>
                "CAST("+CreatorSchema.Column(f.Id)+" AS CHAR) LIKE @q ESCAPE '='"))+")";
                // '=' is the LIKE escape, and it is doubled first so the escapes added later are
                // not doubled again. "50%_a=b" becomes "%50=%=_a==b%".
                args.Add(("@q","%"+search.Replace("=","==").Replace("%","=%").Replace("_","=_")+"%"));}
            if(!string.IsNullOrEmpty(filterField))
            {
                var f=fields.SingleOrDefault(v=>v.Id==filterField)??throw new ApiException(400,"creator_filter","Nieznane pole filtra.");
                // The "empty" operator tests only for NULL and ignores filterValue.
                if(filterOperator=="empty")where+=" AND "+CreatorSchema.Column(f.Id)+" IS NULL";else
                {
                    var sql=new Dictionary<string,string>{["eq"]="=",["ne"]="<>",["lt"]="<",["gt"]=">",["contains"]="LIKE"};
                    // contains is allowed only on text, multiline and choice fields, and < or >
                    // are refused for boolean and choice fields.
                    if(!sql.TryGetValue(filterOperator??"",out var op)||(op=="LIKE"&&f.Type is not("text"or"multiline"or"choice"))||((op=="<"||op==">")&&f.Type is"boolean"or"choice"))
                        throw new ApiException(400,"creator_filter","Operator nie pasuje do typu pola.");
                    // The filter value is encoded like a stored value of the field, with Required
                    // forced to true, so it compares in the column's own format.
                    if(!CreatorMapping.TryValue(new(filterValue,"text",null,false),f with{Required=true},new("",0,0,0,0,0),out var encoded,out var message))
                        throw new ApiException(422,"creator_filter",message);
                    where+=" AND "+CreatorSchema.Column(f.Id)+" "+op+" @f"+(op=="LIKE"?" ESCAPE '='":"");
                    args.Add(("@f",op=="LIKE"?"%"+encoded!.Replace("=","==").Replace("%","=%").Replace("_","=_")+"%":encoded));
                }
            }
            // One extra row is requested so the code can tell whether another page exists without
            // running a COUNT.
            args.Add(("@l",limit+1));args.Add(("@o",offset));
            // A non-id sort adds id ASC as a tie-breaker, which keeps pages stable when several
            // rows share a value.
            await using var cmd=CreatorSchema.Cmd(c,tx,"SELECT id,row_version,"+string.Join(',',fields.Select(f=>CreatorSchema.Column(f.Id)))+
                " FROM "+CreatorSchema.Data(i,module)+" WHERE "+where+" ORDER BY "+order+(descending?" DESC":" ASC")+
                (order=="id"?"":",id ASC")+" LIMIT @l OFFSET @o",args.ToArray());
            var rows=new List<string[]>();var versions=new Dictionary<string,string>(StringComparer.Ordinal);var more=false;
            await using(var reader=await cmd.ExecuteReaderAsync(t))while(await reader.ReadAsync(t))
            {
                // With limit 50 and 51 rows returned, the 51st sets more and is dropped.
                if(rows.Count==limit){more=true;break;}var id=reader.GetInt64(0).ToString(CultureInfo.InvariantCulture);
                // versions maps each id to its row_version, the token Save and ArchiveRecord
                // expect. Reader columns are shifted by two because id and row_version come first.
                versions[id]=reader.GetInt64(1).ToString(CultureInfo.InvariantCulture);var cells=new string?[fields.Length+1];cells[0]=id;
                for(var n=0;n<fields.Length;n++){cells[n+1]=Text(reader,n+2);
                    // Date fields keep only their first ten characters, which cuts a value read as
                    // yyyy-MM-dd HH:mm:ss to yyyy-MM-dd.
                    if(fields[n].Type=="date"&&cells[n+1]?.Length>=10)cells[n+1]=cells[n+1]![..10];}
                rows.Add(cells);
            }
            // The captions are "id" followed by the field ids, in the same order as each row's
            // cells.
            var captions=new List<string>{"id"};captions.AddRange(fields.Select(f=>f.Id));
            return new CreatorRows(captions.ToArray(),rows.ToArray(),limit,offset,more,versions);
        },ct);
    public Task<CreatorRecord> Record(string scope,string module,string id,CancellationToken ct)=>
        database.CreatorReadAsync(scope,async(c,tx,i,t)=>
        {
            var d=await Definition(c,tx,i,module,"read",t);
            var fields=d.Fields.Where(f=>f.Included&&!f.Archived).ToArray();
            // Id "0" means a blank new-record form: row version "0" and each field's default, with
            // no query.
            if(id=="0")return new CreatorRecord("0","0",d.Version,fields.ToDictionary(f=>f.Id,f=>f.Default));
            RecordId(id);
            await using var cmd=CreatorSchema.Cmd(c,tx,"SELECT row_version,"+string.Join(',',fields.Select(f=>CreatorSchema.Column(f.Id)))+
                " FROM "+CreatorSchema.Data(i,module)+" WHERE id=@id AND archived=0",("@id",id));
            // A missing id and an archived record both give 404.
            await using var reader=await cmd.ExecuteReaderAsync(t);if(!await reader.ReadAsync(t))throw new ApiException(404,"creator_record_missing","Rekord nie istnieje lub został zarchiwizowany.");
            // Reader columns are shifted by one because row_version is selected first.
            var values=new Dictionary<string,string?>(StringComparer.Ordinal);for(var n=0;n<fields.Length;n++){var value=Text(reader,n+1);if(fields[n].Type=="date"&&value?.Length>=10)value=value[..10];values[fields[n].Id]=value;}
            return new CreatorRecord(id,reader.GetInt64(0).ToString(CultureInfo.InvariantCulture),d.Version,values);
        },ct);
    public Task<CreatorRecord> Save(string module,string id,CreatorSave request,CancellationToken ct)=>database.CreatorWriteAsync(configuration,request.Scope,async(c,i,t)=>
        {var d=await Definition(c,null,i,module,id=="0"?"add":"edit",t);Version(d,request.DefinitionVersion);
            // Validation happens before the transaction, so invalid input never opens one.
            var values=ValidateValues(d,request.Values,id=="0");await using var tx=await c.BeginTransactionAsync(t);
            if(id=="0")id=await Insert(c,tx,i,d,values,t);else
            {RecordId(id);RecordId(request.Version??"");var fields=d.Fields.Where(f=>f.Included&&!f.Archived).ToArray();
                var args=fields.Select((f,n)=>("@v"+n,(object?)values.GetValueOrDefault(f.Id))).ToList();args.Add(("@id",id));
                // The UPDATE writes every visible field and succeeds only while row_version still
                // equals the client's token. Fields absent from the request are validated from
                // null and written that way.
                args.Add(("@ver",request.Version));var affected=await CreatorSchema.Exec(c,tx,"UPDATE "+CreatorSchema.Data(i,module)+" SET "+string.Join(',',fields.Select((f,n)=>CreatorSchema.Column(f.Id)+"=@v"+n))+",row_version=row_version+1,modified_at=CURRENT_TIMESTAMP(6) WHERE id=@id AND row_version=@ver AND archived=0",t,args.ToArray());if(affected!=1)throw new ApiException(409,"creator_record_conflict","Rekord zmienił się w innym oknie lub został zarchiwizowany. Odśwież go przed zapisem.");}
            // The new row_version is read back inside the transaction. It is 1 for a fresh insert,
            // from the table default, or the old value plus 1 after an edit.
            var revision=Convert.ToInt64(await CreatorSchema.Scalar(c,tx,"SELECT row_version FROM "+CreatorSchema.Data(i,module)+" WHERE id=@id",t,("@id",id)));
            await CreatorSchema.Audit(c,tx,i,module,request.Version=="0"||request.Version==null?"add":"edit",t,id,revision);await tx.CommitAsync(t);
            // Returns the validated values as sent, without re-reading them from the table.
            return new CreatorRecord(id,revision.ToString(CultureInfo.InvariantCulture),d.Version,values);
        },ct);
    public Task<bool> ArchiveRecord(string module,string id,CreatorSave request,CancellationToken ct)=>
        database.CreatorWriteAsync(configuration,request.Scope,async(c,i,t)=>
        {var d=await Definition(c,null,i,module,"archive",t);Version(d,request.DefinitionVersion);RecordId(id);RecordId(request.Version??"");
            await using var tx=await c.BeginTransactionAsync(t);
            // A soft delete: the row stays, archived=1 hides it, and the version increment voids
            // outstanding edit tokens.
            var affected=await CreatorSchema.Exec(c,tx,"UPDATE "+CreatorSchema.Data(i,module)+" SET archived=1,row_version=row_version+1,modified_at=CURRENT_TIMESTAMP(6) WHERE id=@id AND row_version=@v AND archived=0",t,("@id",id),("@v",request.Version));
            if(affected!=1)throw new ApiException(409,"creator_record_conflict","Rekord zmienił się. Odśwież listę.");
            await CreatorSchema.Audit(c,tx,i,module,"archive_record",t,id,null);await tx.CommitAsync(t);return true;
        },ct);
    /// <summary>
    /// Builds the complete value map for every visible field. Unknown or archived keys are refused.
    /// A missing key takes the field default on new records and null otherwise, and the first
    /// encoding failure aborts with that field's label.
    /// </summary>
    private static Dictionary<string,string?> ValidateValues(CreatorDefinition d,Dictionary<string,string?> values,bool isNew)
    {
        var fields=d.Fields.Where(f=>f.Included&&!f.Archived).ToArray();
        if(values.Keys.Any(k=>!fields.Any(f=>f.Id==k)))throw new ApiException(422,"creator_values","Nieznane lub zarchiwizowane pole.");
        var safe=new Dictionary<string,string?>(StringComparer.Ordinal);
        foreach(var f in fields){var raw=values.TryGetValue(f.Id,out var v)?v:isNew?f.Default:null;
            if(!CreatorMapping.TryValue(new(raw,"text",null,false),f,new("",0,0,0,0,0),out var encoded,out var error))throw
                new ApiException(422,"creator_values",f.Label+": "+error);safe[f.Id]=encoded;}
        return safe;
    }
    /// <summary>
    /// Compares the definition version the client opened with the stored one, and throws 409 on any
    /// difference.
    /// </summary>
    private static void Version(CreatorDefinition d,int expected)=>
        _=d.Version==expected?true:throw new ApiException(409,"creator_schema_conflict","Definicja modułu zmieniła się. Otwórz formularz ponownie.");
    /// <summary>
    /// NumberStyles.None forbids signs, spaces and separators, so "12" passes while "+12", " 12"
    /// and "0" fail.
    /// </summary>
    private static void RecordId(string id)=>_=long.TryParse(id,NumberStyles.None,CultureInfo.InvariantCulture,out var n)&&n>0
        ?true:throw new ApiException(400,"creator_record_id","Nieprawidłowy identyfikator rekordu lub wersji.");
    /// <summary>
    /// When MergedModulesPath is unset, the path is resolved relative to the working directory.
    /// </summary>
    public bool SourceAvailable=>ModuleFiles.Exists(Path.Combine(configuration["MergedModulesPath"]??"","99_creator","menu.xml"));
}
