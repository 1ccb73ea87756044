/*
 * Resolves which record ids a navigation list may act on, finds the most recently modified child
 * row of a form snapshot, and reads the legacy creator design table dk_creator for the current
 * owner. The creator methods run inside QueryAsync or PreviewNavigationCoreAsync callbacks, which
 * supply the connection, transaction, ConnectionInfo and token. Every dk_creator query is narrowed
 * by the LegacyDesignOwner predicate bound to @owner. Limits are enforced by fetching one row more
 * than allowed and throwing when that extra row arrives.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Data.Common;
using System.Net.Mail;
using System.Threading.Channels;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Reflection.Emit;
using MimeKit;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Net.Imap;
using MailKit.Security;
using MailKit;
using Microsoft.Extensions.AI;
using AngleSharp;
using AngleSharp.Html.Parser;
using AngleSharp.Dom;
using FirebirdSql.Data.FirebirdClient;
using ZXing;
using ZXing.Common;
using RalroRen.Web.Database.Providers;
using System.Security.Cryptography;
using System.Text.Json;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;
using RalroRen.Web.Creator;
namespace RalroRen.Web.Database;
public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Works in two modes. With ids given, it checks that every id still passes the list's role,
    /// panel and group filters, throws 409 otherwise, and returns ids unchanged. With ids null, it
    /// returns filtered ids in id order, leaving out any in excluded, and reads at most maximum+1
    /// rows so a caller can tell the result was cut off.
    /// </summary>
    private async Task<IReadOnlyList<string>> SelectListRecordsAsync(DbConnection connection, DbTransaction transaction,ConnectionInfo info, NavigationItem list, IReadOnlyList<string>? ids,IReadOnlyDictionary<string, NavigationPanelValue>? panels,FormSessionScope scope, LicenseStatus license,NavigationPermissionContext permissions, string errorCode, CancellationToken token,IReadOnlyList<string>? excluded=null, int maximum=200)
    {
        await RequireTableAllowedAsync(list.Table, token, true);
        var schema=await ReadUtilityColumnsAsync(connection,transaction,info.Database,list.Table,token);
        RequireLegacyNavigationOwner(schema);
        var now=DateTime.Now;
        // The role predicate and the panel predicate's date both come from the same now, so both
        // filters are evaluated at a single moment.
        var roleBeginning=await SourceListPredicateAsync(connection,transaction,info,list,scope.UserId,now,schema.Keys.ToArray(),token,permissions);
        // The "source-groups/group" entry is removed for the panel predicate because the full
        // panels map goes to SourceGroups.FilterAsync below, so the group filter is applied only
        // once.
        var panelValues=panels?.Where(pair=>pair.Key!="source-groups/group").ToDictionary(pair=>pair.Key,pair=>pair.Value);
        var panelPredicate=await SourcePanelPredicateAsync(list,panelValues,schema.Keys.ToArray(),scope.UserId,license,permissions,now.Date,token);
        var combined=CombineNavigationPredicates(roleBeginning,panelPredicate);
        var basket=await SourceGroups.FilterAsync(connection,transaction,info,this,list,panels,token,null,false);
        // The group filter is ANDed onto the combined predicate with its parameters appended after
        // the existing ones, and the column list of the combined plan is kept.
        if(basket.Sql.Length!=0)combined=new NavigationPredicatePlan(combined.Sql.Length==0?basket.Sql:"("+combined.Sql+") AND ("+basket.Sql+")",combined.Parameters.Concat(basket.Parameters).ToArray(),combined.Columns);
        // If both are supplied, ids wins and excluded is ignored.
        var selected=ids??excluded??Array.Empty<string>();
        var clauses=new List<string>();
        // Placeholders are numbered by position, so ids ["7","9"] yields "id IN
        // (@selected0,@selected1)". An empty selection adds no clause, so an empty ids list passes
        // the check below only when no row matches the filters.
        if(selected.Count>0)clauses.Add((ids is null?"id NOT IN (":"id IN (")+string.Join(',',selected.Select((_,index)=>"@selected"+index))+")");
        if(combined.Sql.Length!=0)clauses.Add("("+combined.Sql+")");
        // When ids are being verified there is no ORDER BY or LIMIT, so every matching id is read.
        // Otherwise maximum 200 gives LIMIT 201.
        using var command=CreateCommand(connection,transaction,$"SELECT id FROM {Qualified(info.Database,list.Table)}"+(clauses.Count==0?"":$" WHERE {string.Join(" AND ",clauses)}")+(ids is null?$" ORDER BY id LIMIT {maximum+1}":""));
        foreach(var parameter in combined.Parameters)BusinessDb.AddWithValue(command.Parameters,parameter.Name,parameter.Value??DBNull.Value);
        for(var index=0;index<selected.Count;index++)BusinessDb.AddWithValue(command.Parameters,"@selected"+index,selected[index]);
        var found=new List<string>();
        await using var reader=await command.ExecuteReaderAsync(token);
        while(await reader.ReadAsync(token))found.Add(Convert.ToString(reader.GetValue(0),CultureInfo.InvariantCulture)??"");
        // Duplicate ids always fail here: for ids ["5","5"] the query finds one row, and a count
        // of 1 does not equal 2.
        if(ids is not null&&(found.Count!=ids.Count||!found.ToHashSet(StringComparer.Ordinal).SetEquals(ids)))throw new ApiException(409,errorCode,"Zaznaczone rekordy nie należą do bieżącej listy lub filtrów. Odśwież dane.");
        return ids??found;
    }
    
    /// <summary>
    /// Returns the snapshot unchanged when it has no rows. When the link has its own ReadQuery, the
    /// choice is taken from the snapshot data alone. Otherwise the candidate physical ids are
    /// checked against the child table's modyf_time column, and the newest one is looked up in the
    /// database.
    /// </summary>
    private async Task<LegacyChildSnapshot> ReadLastModifiedSelectionAsync(DbConnection connection,DbTransaction transaction,ConnectionInfo info,LegacyFormShowTable definition,LegacyParentLink link,LegacyChildSnapshot snapshot,CancellationToken ct)
    {
        if(snapshot.Data.Rows.Count==0)return snapshot;
        if(link.ReadQuery is not null)
        {
            var choice=SourceLastModifiedSelection.Projected(snapshot.Data);
            return snapshot with {LastModifiedId=choice.Id,LastModifiedDiagnostic=choice.Diagnostic};
        }
        var candidates=SourceLastModifiedSelection.Candidates(snapshot.Data);
        if(candidates.Ids.Count==0)return snapshot with {LastModifiedDiagnostic="Zestawienie nie zwraca jednoznacznych fizycznych identyfikatorów pozycji."};
        var columns=await ReadUtilityColumnsAsync(connection,transaction,info.Database,link.ChildTable,ct);
        // The type must begin with one of the listed date or numeric words followed by a word
        // boundary, so "int(11)" and "bigint unsigned" pass while "varchar(20)" gives the
        // diagnostic.
        if(!columns.TryGetValue("modyf_time",out var marker)||!Regex.IsMatch(marker.Type,@"^(date|datetime|timestamp|tinyint|smallint|mediumint|int|integer|bigint|decimal|numeric|float|double|real)\b",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant))return snapshot with {LastModifiedDiagnostic="Nie można ustalić ostatnio zmienionej pozycji: tabela "+link.ChildTable+" nie ma obsługiwanej kolumny modyf_time."};
        var values=SourceLastModifiedSelection.Parameters(candidates);
        // The placeholder names are the keys of values. Rows with the same modyf_time are ordered
        // by the higher id, so the result is deterministic.
        using var command=CreateCommand(connection,transaction,"SELECT id FROM "+Qualified(info.Database,link.ChildTable)+" WHERE id IN ("+string.Join(',',values.Keys)+") ORDER BY modyf_time DESC,id DESC LIMIT 1");
        foreach(var value in values)BusinessDb.AddWithValue(command.Parameters,value.Key,value.Value);
        var modificationValue=await command.ExecuteScalarAsync(ct);
        // Accept receives the scalar, which may be null when no candidate row exists, and decides
        // the final id.
        return snapshot with {LastModifiedId=SourceLastModifiedSelection.Accept(candidates,modificationValue)};
    }
    
    /// <summary>
    /// Builds SQL that expects the project alias p. A project counts only if own_table is an
    /// existing base table in the current schema, matched case-sensitively, and no other project
    /// row names the same table ignoring case. Projects that share a table name therefore hide each
    /// other.
    /// </summary>
    private static string LegacyPublishedTable(string projects)=>"EXISTS(SELECT 1 FROM INFORMATION_SCHEMA.TABLES t WHERE t.TABLE_SCHEMA=DATABASE() AND t.TABLE_TYPE='BASE TABLE' AND BINARY t.TABLE_NAME=BINARY p.own_table) AND NOT EXISTS(SELECT 1 FROM "+projects+" d WHERE LOWER(d.own_table)=LOWER(p.own_table) AND d.id<>p.id)";
    internal Task<IReadOnlyList<LegacyCreatorList>> LegacyCreatorListsAsync(string scope,CancellationToken ct)=>QueryAsync(async(connection,transaction,info,token)=>{
        var identity=await CreatorIdentityAsync(connection,transaction,info,scope,token);
        return await ReadLegacyCreatorListsAsync(connection,transaction,info,identity,token);
    },ct);
    /// <summary>
    /// Returns an empty list when no columns are found for dk_creator. Otherwise it lists the
    /// owner's published projects in id order.
    /// </summary>
    internal async Task<IReadOnlyList<LegacyCreatorList>> ReadLegacyCreatorListsAsync(DbConnection connection,DbTransaction transaction,ConnectionInfo info,CreatorIdentity identity,CancellationToken token)
    {
        CheckModuleName("99_creator");RequireTableReadAccess("dk_creator");
        // Up to 501 rows are read; reaching the 501st throws 422. Rows whose module or table name
        // fails validation are skipped silently instead of failing the call.
        var columns=await ReadUtilityColumnsAsync(connection,transaction,info.Database,"dk_creator",token);if(columns.Count==0)return [];RequireLegacyColumns(columns,LegacyDesignColumns,"dk_creator");var projectTable=Qualified(info.Database,"dk_creator");using var command=CreateCommand(connection,transaction,"SELECT p.id,p.own_module_name,p.own_table_capt,p.own_table FROM "+projectTable+" p WHERE "+LegacyDesignOwner+" AND "+LegacyPublishedTable(projectTable)+" ORDER BY p.id LIMIT 501");BusinessDb.AddWithValue(command.Parameters,"@owner",identity.UserId);var lists=new List<LegacyCreatorList>();await using var reader=await command.ExecuteReaderAsync(token);for(var total=0;await reader.ReadAsync(token);){if(++total>500)throw new ApiException(422,"creator_legacy_limit","Liczba klasycznych list przekracza 500.");var module=LoginText(reader.GetValue(1));if(LegacyCreatorXml.ValidModule(module)&&LegacyCreatorXml.ValidTable(LoginText(reader.GetValue(3))))lists.Add(new LegacyCreatorList(LoginText(reader.GetValue(0)),module,LegacyText(reader,2,250)));}return lists;
    }
    /// <summary>
    /// Previews the rows of one published creator list through the shared navigation preview. The
    /// definition callback collects captions for visible fields, keyed by physical column or name.
    /// The loader callback builds the navigation from the stored project.
    /// </summary>
    internal async Task<LegacyCreatorRows> LegacyCreatorRowsAsync(string scope,string id,LicenseStatus license,int limit,int offset,string sort,bool descending,CancellationToken ct)
    {
        // The "id" caption is seeded so the key column has a header even if no visible field
        // covers it.
        var selectedId=ParseLegacyCreatorId(id);var captions=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){["id"]="ID"};string? formKey=null;
        var result=await PreviewNavigationCoreAsync(null,license,limit,offset,sort,descending,null,null,null,null,ct,definition=>{foreach(var field in definition.Fields.Where(item=>item.Visible))captions[field.PhysicalColumn??field.Name]=field.Caption;},false,async(connection,transaction,info,token)=>{
            var identity=await RequireLegacyCreatorAccess(connection,transaction,info,scope,token);
            var columns=await ReadUtilityColumnsAsync(connection,transaction,info.Database,"dk_creator",token);RequireLegacyColumns(columns,LegacyDesignColumns,"dk_creator");var projectTable=Qualified(info.Database,"dk_creator");var fields=new List<LegacyCreatorField>();LegacyCreatorTable table;
            using(var command=CreateCommand(connection,transaction,$"SELECT p.own_module_name,p.own_table,p.own_table_capt,p.add_id_users FROM {projectTable} p "
                +$"WHERE p.id=@id AND {LegacyDesignOwner} AND "+LegacyPublishedTable(projectTable)))
            {
                BusinessDb.AddWithValue(command.Parameters,"@id",selectedId);BusinessDb.AddWithValue(command.Parameters,"@owner",identity.UserId);
                await using var reader=await command.ExecuteReaderAsync(token);
                if(!await reader.ReadAsync(token))throw new ApiException(404,"creator_legacy_missing","Lista projektu jest niedostępna w bieżącej sesji.");
                // Column 0 (own_module_name) is checked as a module name, and column 1 (own_table)
                // is checked as a table name and kept in the variable module, which names the
                // table and prefixes formKey.
                var module=LoginText(reader.GetValue(1));if(!LegacyCreatorXml.ValidModule(LoginText(reader.GetValue(0)))||!LegacyCreatorXml.ValidTable(module))throw new ApiException(422,"creator_legacy_xml","Projekt ma niepoprawną nazwę modułu lub tabeli.");
                table=new LegacyCreatorTable(selectedId.ToString(CultureInfo.InvariantCulture),module,LegacyText(reader,2,250),"",fields);
                // A form key is offered only to an administrator with a writable license who is
                // also the user stored in add_id_users.
                if(identity.Administrator&&!license.ReadOnly&&LoginText(reader.GetValue(3))==identity.UserId)formKey=module+":default";
            }
            // The table is passed keyed by its id so its field definitions are read into the
            // fields list before Navigation builds from it.
            await ReadLegacyCreatorFields(connection,transaction,info,new Dictionary<string,LegacyCreatorTable>{[table.Id]=table},token);
            return LegacyCreatorXml.Navigation(table);
        },true,false,null,null);
        return new(result.Item1,captions){FormKey=formKey};
    }
    /// <summary>
    /// Lists the owner's modules, one per exact module name. Grouping on BINARY own_module_name
    /// keeps names that differ only by case apart. Each entry carries the lowest project id, the
    /// highest caption and the number of tables. More than 500 groups throws 422.
    /// </summary>
    internal Task<IReadOnlyList<LegacyCreatorChoice>> LegacyCreatorChoicesAsync(string scope,CancellationToken ct)=>QueryAsync<IReadOnlyList<LegacyCreatorChoice>>(async(connection,transaction,info,token)=>{
        var identity=await RequireLegacyCreatorOwner(connection,transaction,info,scope,token);
        var columns=await ReadUtilityColumnsAsync(connection,transaction,info.Database,"dk_creator",token);if(columns.Count==0)return [];RequireLegacyColumns(columns,LegacyDesignColumns,"dk_creator");var projectTable=Qualified(info.Database,"dk_creator");using var command=CreateCommand(connection,transaction,"SELECT MIN(id),own_module_name,MAX(own_module_capt),COUNT(*) FROM "+projectTable+" WHERE "+LegacyDesignOwner+" GROUP BY BINARY own_module_name,own_module_name ORDER BY MIN(id) LIMIT 501");BusinessDb.AddWithValue(command.Parameters,"@owner",identity.UserId);var modules=new List<LegacyCreatorChoice>();await using var reader=await command.ExecuteReaderAsync(token);for(var total=0;await reader.ReadAsync(token);){if(++total>500)throw new ApiException(422,"creator_legacy_limit","Liczba klasycznych modułów przekracza 500.");var name=LoginText(reader.GetValue(1));if(LegacyCreatorXml.ValidModule(name))modules.Add(new LegacyCreatorChoice(LoginText(reader.GetValue(0)),name,LoginText(reader.GetValue(2)),Convert.ToInt32(reader.GetValue(3),CultureInfo.InvariantCulture)));}return modules;
    },ct);
    /// <summary>
    /// Exports the module that contains the selected project. The project is first read by id and
    /// owner to get its module name and caption. Then every project row of that module is read as a
    /// table header.
    /// </summary>
    internal Task<LegacyCreatorArchive> LegacyCreatorArchiveAsync(string scope,string id,PascalRuntime runtime,string script,CancellationToken ct)=>QueryAsync(async(connection,transaction,info,token)=>{
        var selectedId=ParseLegacyCreatorId(id);var identity=await RequireLegacyCreatorOwner(connection,transaction,info,scope,token);var projects=await ReadUtilityColumnsAsync(connection,transaction,info.Database,"dk_creator",token);RequireLegacyColumns(projects,LegacyDesignColumns,"dk_creator");var projectTable=Qualified(info.Database,"dk_creator");string module,caption;using(var selected=CreateCommand(connection,transaction,$"SELECT own_module_name,own_module_capt FROM {projectTable} WHERE id=@id AND {LegacyDesignOwner} LIMIT 1")){BusinessDb.AddWithValue(selected.Parameters,"@id",selectedId);BusinessDb.AddWithValue(selected.Parameters,"@owner",identity.UserId);await using var reader=await selected.ExecuteReaderAsync(token);if(!await reader.ReadAsync(token))throw new ApiException(404,"creator_legacy_missing","Projekt jest niedostępny w bieżącej sesji.");module=LoginText(reader.GetValue(0));caption=LegacyText(reader,1,250);}if(!LegacyCreatorXml.ValidModule(module))throw new ApiException(422,"creator_legacy_xml","Projekt ma niepoprawną techniczną nazwę własnego modułu.");
        // own_description is read only when the column exists, otherwise as NULL. Reading 8193
        // characters against an 8192 limit, and 33 rows against a 32-table limit, lets the code
        // detect overflow. A 33rd table throws 422 before it is added.
        var description=projects.ContainsKey("own_description")?"LEFT(own_description,8193)":"NULL";var headers=new Dictionary<string,LegacyCreatorTable>(StringComparer.Ordinal);using(var selected=CreateCommand(connection,transaction,$"SELECT id,own_table,own_table_capt,{description} FROM {projectTable} "+$"WHERE BINARY own_module_name=BINARY @module AND {LegacyDesignOwner} ORDER BY id LIMIT 33")){BusinessDb.AddWithValue(selected.Parameters,"@module",module);BusinessDb.AddWithValue(selected.Parameters,"@owner",identity.UserId);await using var reader=await selected.ExecuteReaderAsync(token);while(await reader.ReadAsync(token)){if(headers.Count==32)throw new ApiException(422,"creator_legacy_limit","Klasyczny moduł przekracza limit 32 tabel.");var identifier=LoginText(reader.GetValue(0));headers.Add(identifier,new(identifier,LegacyText(reader,1,64),LegacyText(reader,2,250),LegacyText(reader,3,8192),new()));}}
        // Field definitions are loaded into the headers before export. The XML is passed as a
        // delegate, so LegacyCreatorSaveAdapter.Export decides whether and when to build it.
        await ReadLegacyCreatorFields(connection,transaction,info,headers,token);return LegacyCreatorSaveAdapter.Export(runtime,script,selectedId.ToString(CultureInfo.InvariantCulture),module,identity.UserId,()=>LegacyCreatorXml.Build(module,caption,headers.Values.ToArray()),token);
    },ct);
}
