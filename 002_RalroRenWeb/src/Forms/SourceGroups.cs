/*
 * Resolves a form's group mode and turns it into the category key under which groups are stored in
 * dk_groups, then loads that group tree and a record's links from dk_groups_pr. It also builds an
 * SQL predicate that filters a list by those groups. ReadAsync is the central step: it checks
 * table permissions, resolves the category through CategoryAsync and RequireCategoryTableAsync,
 * reads at most 1000 groups, builds their paths with Paths and hashes the result into a version
 * string. ReadPanelAsync and FilterAsync both go through ReadAsync, so the panel's options and the
 * ids the filter accepts come from the same list. Errors are raised as ApiException with a status
 * code.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Pascal;
using RalroRen.Web.Navigation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
namespace RalroRen.Web.Forms;

public static class SourceGroups {
    public const string PanelId = "source-groups/group";
    /// <summary>
    /// Accepts only canonical positive decimals: NumberStyles.None rejects signs and whitespace,
    /// and the round-trip comparison rejects leading zeros, so "007" parses to 7 but fails because
    /// "7" differs from "007"; "0" fails on value&gt;0.
    /// </summary>
    public static bool ValidId(string id)=>long.TryParse(id,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var value)&&value>0&&value.ToString(System.Globalization.CultureInfo.InvariantCulture)==id;
    /// <summary>
    /// The first attribute present among the listed spellings wins. The trimmed value becomes
    /// "true" when it equals the table name or "true" in any case, and "false" for "false" in any
    /// case. Any other value, such as a dk_ table name, is returned trimmed.
    /// </summary>
    internal static string ReadMode(XElement? source,string table){var raw=(string?)source?.Attribute("groupssupport")??(string?)source?.Attribute("groupsupport")??(string?)source?.Attribute("groupsuport")??(string?)source?.Attribute("agroupssupport")??"";var value=raw.Trim();return value==table||value.Equals("true",StringComparison.OrdinalIgnoreCase)?"true":value.Equals("false",StringComparison.OrdinalIgnoreCase)?"false":value;}
    /// <summary>
    /// Unlike ReadMode, the value is not normalised; groupssupport takes precedence over
    /// groupsupport, and "true" is used when neither attribute is present.
    /// </summary>
    public static string ObjectMode(LegacyFormLayout layout,string identity,string table){var action=ObjectAction(layout,identity,table);return action.Attributes.GetValueOrDefault("groupssupport",action.Attributes.GetValueOrDefault("groupsupport","true"));}
    public static string ObjectShowAddons(LegacyFormLayout layout,string identity,string table)=>SourceCategoryPresentation.Normalize(ObjectAction(layout,identity,table).Attributes.GetValueOrDefault("showaddons"));
    /// <summary>
    /// Requires exactly one visible, supported groups action for the identity; zero or several
    /// matches raise 422, and so does a category attribute naming a table other than the list's
    /// own.
    /// </summary>
    static LegacyFormLayoutAction ObjectAction(LegacyFormLayout layout,string identity,string table){
        var actions=layout.Actions.Where(a=>a.SourceIdentity==identity&&a.Kind=="groups").ToArray();
        if(actions.Length!=1||actions[0].Hidden||!actions[0].Supported)throw new ApiException(422,"groups_unavailable","Obiekt grup nie jest dostępny w źródłowym formularzu.");
        if(actions[0].Attributes.TryGetValue("category",out var category)&&category!=table)throw new ApiException(422,"groups_category_adapter","Obiekt grup używa innego źródła rekordów; potrzebny jest adapter relacji.");
        return actions[0];
    }
    public static bool SupportedMode(string mode,string? table=null)=>mode is "true" or "@groups@" || mode.StartsWith("dk_",StringComparison.Ordinal) && FormCatalog.ValidIdentifier(mode);
    /// <summary>
    /// An unsupported mode still yields the field, but marked unsupported with a reason; options
    /// stay empty until ReadPanelAsync fills them.
    /// </summary>
    public static NavigationPanelField Panel(string mode)=>new(PanelId,"Grupy","select",SupportedMode(mode),SupportedMode(mode)?null:"Źródło grup wskazujące inną tabelę wymaga adaptera relacji.",[]){Relation="@",DataType="int"};
    internal static async Task<NavigationPanelField> ReadPanelAsync(System.Data.Common.DbConnection c,System.Data.Common.DbTransaction tx,ConnectionInfo info,DatabaseSession database,string mode,string table,NavigationPanelField panel,CancellationToken ct){
        // The "0" option stands for records without any group and matches the "0" that FilterAsync
        // accepts. Each group option carries its parent id and full path.
        try{var state=await ReadAsync(c,tx,info,database,mode,table,null,null,ct);
            return panel with{Options=[new("0","Nieprzypisane"),..state.Groups.Select(g=>new NavigationPanelOption(g.Id,g.Path){ParentId=g.ParentId,Name=g.Name})]};}
        catch(ApiException exception){return panel with{Supported=false,UnsupportedReason=exception.Message};}
    }
    /// <summary>
    /// With no value for the groups panel, the plan has an empty predicate and no parameters, so
    /// nothing is filtered. When the item has no supported groups panel, an empty mode is passed
    /// on, which SupportedMode rejects with 422.
    /// </summary>
    internal static async Task<NavigationPredicatePlan> FilterAsync(System.Data.Common.DbConnection c,System.Data.Common.DbTransaction tx,ConnectionInfo info,DatabaseSession database,NavigationItem item,IReadOnlyDictionary<string,NavigationPanelValue>? values,CancellationToken ct,Action<SourceGroupState,IReadOnlyList<string>>? selection=null,bool selectionOnly=false){
        if(values==null||!values.TryGetValue(PanelId,out var value))return new("",[],[]);
        return await FilterAsync(c,tx,info,database,item.Panels.Any(p=>p.Id==PanelId&&p.Supported)?item.GroupsSupport:"",item.Table,value,ct,selection,selectionOnly);
    }
    internal static async Task<NavigationPredicatePlan> FilterAsync(System.Data.Common.DbConnection c,System.Data.Common.DbTransaction tx,ConnectionInfo info,DatabaseSession database,string mode,string table,NavigationPanelValue? value,CancellationToken ct,Action<SourceGroupState,IReadOnlyList<string>>? selection=null,bool selectionOnly=false){
        if(!SupportedMode(mode,table))throw new ApiException(422,"groups_unavailable","Źródłowa lista nie udostępnia filtra grup.");
        // The selection must be a plain list with no own flag and no range, hold at most 1000
        // unique ids, and contain each id as "0" or a valid id. "0" may only appear alone, so
        // ["0","5"] and ["5","5"] are both rejected.
        if(value==null||value.Own||value.From!=null||value.To!=null||value.Selected==null||value.Selected.Count>1000||value.Selected.Distinct(StringComparer.Ordinal).Count()!=value.Selected.Count||value.Selected.Any(id=>id!="0"&&!ValidId(id))||value.Selected.Contains("0")&&value.Selected.Count!=1)throw new ApiException(400,"groups_filter_invalid","Wybierz kategorie albo wyłącznie rekordy nieprzypisane.");
        // An empty selection filters nothing and returns before any database read.
        if(value.Selected.Count==0)return new("",[],[]);
        var state=await ReadAsync(c,tx,info,database,mode,table,null,null,ct);
        var blankOnly=value.Selected[0]=="0";
        // Every selected id must belong to the category's current group list, which rejects ids
        // from other modules or hidden groups.
        if(!blankOnly&&value.Selected.Any(id=>!state.Groups.Any(g=>g.Id==id)))throw new ApiException(422,"groups_filter_invalid","Grupa nie należy do źródłowej listy.");
        selection?.Invoke(state,value.Selected);
        // Lets callers run the validation and receive the selection through the callback without
        // building a predicate.
        if(selectionOnly)return new("",[],[]);
        var host=new PascalDatabaseHost(c,tx,info,new(new Dictionary<string,string>(),"0",table,"List"),false,ct);
        // When dk_groups has an id_rec column, groups with a nonzero id_rec are ignored, the same
        // rule ReadAsync applies.
        var hideMarked=host.InvokeMember("FieldExists","id_rec","dk_groups") is bool has&&has?" AND COALESCE(_g.id_rec,0)=0":"";
        // Correlates link rows with the listed table's id and counts links whose tabela is the
        // table, the category, empty or NULL. Selected ids become numbered parameters, so
        // ["5","9"] produces "_g.id IN (@groupsId0,@groupsId1)".
        var predicate="EXISTS (SELECT 1 FROM dk_groups_pr _gp JOIN dk_groups _g ON _g.id=_gp.idg WHERE _gp.idr="+DatabaseSession.Identifier(table)+".id AND _g.tabela=@groupsCategory"+hideMarked+" AND (_gp.tabela=@groupsTable OR _gp.tabela=@groupsCategory OR _gp.tabela='' OR _gp.tabela IS NULL)"+(blankOnly?"":" AND _g.id IN ("+string.Join(',',value.Selected.Select((_,index)=>"@groupsId"+index))+")")+")";
        List<NavigationParameter> parameters=[new("@groupsCategory",state.Category),new("@groupsTable",table)];
        // For "0" the whole EXISTS is negated, matching records that have no link to any group of
        // the category.
        if(blankOnly)predicate="NOT "+predicate;
        else parameters.AddRange(value.Selected.Select((id,index)=>new NavigationParameter("@groupsId"+index,id)));
        return new(predicate,parameters,[]);
    }
    internal static async Task<string> CategoryAsync(System.Data.Common.DbConnection c,System.Data.Common.DbTransaction tx,ConnectionInfo info,string mode,string table,CancellationToken ct){
        if(mode=="false")throw new ApiException(422,"groups_disabled","Źródłowy XML wyłącza grupy.");
        if(!SupportedMode(mode,table))throw new ApiException(422,"groups_mode_adapter","Współdzielone źródło grup wskazujące inną tabelę wymaga adaptera relacji.");
        var host=new PascalDatabaseHost(c,tx,info,new(new Dictionary<string,string>(),"0",table,"List"),false,ct);
        // Shared groups apply when the mode is "@groups@" or the WspolneGrupy option is "1".
        // Otherwise "true" maps to the table name, so mode "true" on table "towary" gives
        // "towary", and a dk_ mode is used as given.
        return mode is "@groups@" || host.GetOptions("WspolneGrupy","0")=="1"?"@groups@" : mode is "true"?table:mode;
    }
    internal static async Task<SourceGroupState> ReadAsync(System.Data.Common.DbConnection c,System.Data.Common.DbTransaction tx,ConnectionInfo info,DatabaseSession database,string mode,string table,string? id,Dictionary<string,string?>? record,CancellationToken ct){
        // Both group tables must be allowed before anything is read from them.
        await database.RequireTableAllowedAsync("dk_groups",ct,true);await database.RequireTableAllowedAsync("dk_groups_pr",ct,true);
        var category=await CategoryAsync(c,tx,info,mode,table,ct);await RequireCategoryTableAsync(c,tx,info,database,category,table,ct);
        var host=new PascalDatabaseHost(c,tx,info,new(new Dictionary<string,string>(),"0",table,"List"),false,ct);
        // Link rows with an empty tabela count when listing (no id), when the category is the
        // table itself, or when the kat_old variable is "1".
        var includeBlank=id==null||category==table||Convert.ToString(host.InvokeMember("GetVariable","kat_old","0"),System.Globalization.CultureInfo.InvariantCulture)=="1";
        var raw=new List<(string Id,string Father,string Name)>();
        var hideMarked=host.InvokeMember("FieldExists","id_rec","dk_groups") is bool exists&&exists?" AND COALESCE(id_rec,0)=0":"";
        // LIMIT 1001 lets the loop detect overflow: the 1001st row raises groups_limit before it
        // is added. A NULL parent becomes "0" (root) and a NULL name becomes empty.
        await using(var cmd=DatabaseSession.Command(c,tx,"SELECT id,idr,nazwa FROM dk_groups WHERE tabela=@category"+hideMarked+" ORDER BY id LIMIT 1001")){
            BusinessDb.AddWithValue(cmd.Parameters,"@category",category);await using var reader=await cmd.ExecuteReaderAsync(ct);
            while(await reader.ReadAsync(ct)){if(raw.Count==1000)throw new ApiException(422,"groups_limit","Grupy przekraczają limit 1000 pozycji; potrzebny jest stronicowany wybór.");raw.Add((Convert.ToString(reader.GetValue(0),System.Globalization.CultureInfo.InvariantCulture)!,reader.IsDBNull(1)?"0":Convert.ToString(reader.GetValue(1),System.Globalization.CultureInfo.InvariantCulture)!,reader.IsDBNull(2)?"":SqlTextValue.Read(reader,2)));}
        }
        var groups=Paths(raw);List<(string Id,string GroupId,string? Table,string? Path)> links=[];
        // Loads one record's links with the same id_rec hiding as the groups; rows with an empty
        // tabela count only when includeBlank is set. A 1001st row raises groups_links_limit.
        if(id!=null){var scope=hideMarked.Length==0?"":" AND COALESCE(g.id_rec,0)=0";await using var cmd=DatabaseSession.Command(c,tx,"SELECT p.id,p.idg,p.tabela,p.sciezka FROM dk_groups_pr p JOIN dk_groups g ON g.id=p.idg WHERE p.idr=@id AND g.tabela=@category"+scope+" AND (p.tabela=@table OR p.tabela=@category OR (p.tabela='' AND @blank=1) OR p.tabela IS NULL) ORDER BY p.id LIMIT 1001");BusinessDb.AddWithValue(cmd.Parameters,"@id",id);BusinessDb.AddWithValue(cmd.Parameters,"@category",category);BusinessDb.AddWithValue(cmd.Parameters,"@table",table);BusinessDb.AddWithValue(cmd.Parameters,"@blank",includeBlank);await using var reader=await cmd.ExecuteReaderAsync(ct);while(await reader.ReadAsync(ct)){if(links.Count==1000)throw new ApiException(422,"groups_links_limit","Rekord ma zbyt wiele powiązań grup.");links.Add((Convert.ToString(reader.GetValue(0),System.Globalization.CultureInfo.InvariantCulture)!,Convert.ToString(reader.GetValue(1),System.Globalization.CultureInfo.InvariantCulture)!,reader.IsDBNull(2)?null:SqlTextValue.Read(reader,2),reader.IsDBNull(3)?null:SqlTextValue.Read(reader,3)));}}
        // The version is a SHA-256 hex string over the category, includeBlank, the groups and the
        // links, so a change in any of them gives a different string.
        var normalized=JsonSerializer.Serialize(new{category,includeBlank,groups,links});
        var version=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
        // Linked group ids are deduplicated; the record's stored version is taken only when a
        // record is passed.
        return new(category,groups,[.. links.Select(x=>x.GroupId).Distinct()],version,record==null?null:FormService.StoredVersion(record),false){IncludeBlankLinks=includeBlank};
    }
    internal static async Task RequireCategoryTableAsync(System.Data.Common.DbConnection c,System.Data.Common.DbTransaction tx,ConnectionInfo info,DatabaseSession database,string category,string table,CancellationToken ct){
        // The shared key and the list's own table need no check. Any other category must be
        // allowed and must exist as a base table in the connection's database, so views do not
        // count.
        if(category=="@groups@"||category==table)return;
        await database.RequireTableAllowedAsync(category,ct,true);await using var command=DatabaseSession.Command(c,tx,"SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA=@db AND TABLE_NAME=@category AND TABLE_TYPE='BASE TABLE'");
        BusinessDb.AddWithValue(command.Parameters,"@db",info.Database);BusinessDb.AddWithValue(command.Parameters,"@category",category);
        var exists=await command.ExecuteScalarAsync(ct);
        if(Convert.ToInt64(exists)!=1)throw new ApiException(422,"groups_category_missing","Brakuje źródłowej tabeli kategorii: "+category);
    }
    /// <summary>
    /// Builds each group's full path by walking its parents; rows (1,0,"A") and (2,1,"B") give "A"
    /// and "A &gt;&gt; B". Bad or duplicate ids raise 422. The result is sorted by path with
    /// culture rules, then by id, which keeps equal paths in a fixed order.
    /// </summary>
    public static IReadOnlyList<SourceGroup> Paths(IReadOnlyList<(string Id,string ParentId,string Name)> rows){
        if(rows.Any(r=>!ValidId(r.Id))||rows.GroupBy(r=>r.Id).Any(g=>g.Count()>1))throw new ApiException(422,"groups_tree_invalid","Niepoprawne identyfikatory grup.");
        var by=rows.ToDictionary(r=>r.Id);var result=new List<SourceGroup>();
        foreach(var row in rows){
            var names=new List<string>();var seen=new HashSet<string>();var current=row;
            while(true){
                // A repeated id means a cycle; for example, 3→4→3 fails when 3 is seen again. A
                // chain longer than 64 levels also fails.
                if(!seen.Add(current.Id)||seen.Count>64)throw new ApiException(422,"groups_tree_cycle","Drzewo grup zawiera cykl lub przekracza 64 poziomy.");
                names.Add(current.Name);
                // A parent of "0" or empty marks a root and ends the walk.
                if(current.ParentId is "0" or "")break;
                if(!by.TryGetValue(current.ParentId,out current))throw new ApiException(422,"groups_tree_parent","Grupa wskazuje nieistniejącego rodzica w swoim module.");
            }
            // Names are collected from leaf to root, so they are reversed before joining.
            names.Reverse();result.Add(new(row.Id,row.ParentId,row.Name,string.Join(" >> ",names)));
        }
        return [.. result.OrderBy(g=>g.Path,StringComparer.CurrentCulture).ThenBy(g=>g.Id,StringComparer.Ordinal)];
    }
    /// <summary>
    /// Checks the storage engine of the list table, dk_groups and dk_groups_pr in that order; the
    /// first one BusinessDb.IsTransactionalTable rejects raises 422.
    /// </summary>
    internal static async Task RequireTransactionalAsync(System.Data.Common.DbConnection c,System.Data.Common.DbTransaction tx,ConnectionInfo info,string table,CancellationToken ct){foreach(var name in new[]{table,"dk_groups","dk_groups_pr"}){
        await using var cmd=DatabaseSession.Command(c,tx,"SELECT ENGINE FROM information_schema.TABLES WHERE TABLE_SCHEMA=@db AND TABLE_NAME=@table");BusinessDb.AddWithValue(cmd.Parameters,"@db",info.Database);BusinessDb.AddWithValue(cmd.Parameters,"@table",name);
        if(!BusinessDb.IsTransactionalTable(Convert.ToString(await cmd.ExecuteScalarAsync(ct))))throw new ApiException(422,"groups_transaction_required","Zmiana grup wymaga tabel InnoDB; niczego nie zapisano.");
    }}
}
