/*
 * Reads the data behind the native attachment editor, native list notifications, navigation list
 * previews and counts, and per-user menu counters. Attachment and notification reads check schema
 * and permissions first, then query the tables. Navigation previews check the page and sort
 * arguments, then hand off to a connection-level overload inside ReadAsync.
 * OpenNavigationRowsAsync turns MySQL errors 1054 (unknown column) and 1356 (invalid view) into
 * 422 ApiExceptions, which may carry a schema repair offer. Menu counters come from
 * dk_liczniki_mod: readers return nothing when required columns are missing, and they drop keys
 * that match more than one row.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Rag;
using Microsoft.Extensions.Configuration;
using MySqlConnector;

namespace RalroRen.Web.Database;
public sealed partial class DatabaseSession
{
	/// <summary>
	/// Inside QueryAsync it resolves the attachment scope, owner form, media access and owner
	/// record before reading anything else. The grant is validated only after every read has
	/// finished, so a failing Validate call discards the snapshot. The last snapshot argument
	/// records whether the grant has already saved an attachment.
	/// </summary>
	internal Task<NativeAttachmentEditorSnapshot> ReadNativeAttachmentEditorAsync(
		FormCatalog catalog,SourceAttachmentEditorGrant grant,CancellationToken ct)
	{
		AttachmentTarget target=new(grant.Owner.Module,grant.Owner.FormKey,grant.Owner.RecordId,null){
			NativeEditor=grant
		};
		return QueryAsync<NativeAttachmentEditorSnapshot>(async(c,tx,info,token)=>{
			Dictionary<string,UtilityColumn>? schema=null;
			// The callback captures the column schema found while resolving the scope. It is only
			// used when an existing metadata row is read.
			AttachmentScope scope=await AttachmentContext(c,tx,info,null,token,value=>schema=value,target);
			XmlForm owner=AttachmentForm(catalog,target);
			LegacyMediaObject? media=await MediaObjectAccess(c,tx,info,catalog,target,"attachment",false,token);
			await AttachmentOwner(c,tx,info,owner,target.RecordId,false,token);
			// A saved id takes precedence over the editor's id. For example, SavedId "17" with
			// editor id "0" reads row 17 instead of treating the attachment as new.
			string? saved=grant.Write.SavedId;
			string id=saved??grant.Editor.AttachmentId;
			AttachmentMetadataSnapshot? existing=null;
			// Id "0" stands for an attachment that does not exist yet, so there is no metadata row
			// to load and permissions are checked instead.
			if(id!="0")
				existing=await AttachmentMetadataSnapshotRow(c,tx,info,scope,owner,media,target,id,schema,false,token);
			else
			{
				bool editorGrant=await CheckPascalPermissionAsync(c,tx,info,
					1,
					GalvenoAttachmentTable,"0",token);
				// The && operator skips the owner-record check when the first check fails. Either
				// check returning false ends the call with a 403.
				bool ownerGrant=editorGrant&&await CheckPascalPermissionAsync(c,tx,info,
					2,
					owner.Table,target.RecordId,token);
				if(!editorGrant||!ownerGrant)
					throw new ApiException(403,"attachment_editor_forbidden","Nie masz prawa dodania załącznika do tego rekordu.",null);
			}
			List<string> categories=[];
			// Collects up to 200 distinct category values, each cut to 200 characters, from rows
			// of the editor's table that are not deleted.
			await using(DbCommand query=Command(c,tx,"SELECT DISTINCT "+
				BusinessDb.TextPrefix(c,GalvenoAttachmentTable,"kategoria",200)+" FROM "+
				Qualified(info.Database,GalvenoAttachmentTable)+" WHERE rel_type=@table "+
				"AND deleted_time IS NULL LIMIT 200"))
			{
				BusinessDb.AddWithValue(query.Parameters,"@table",grant.Editor.Table);
				await using DbDataReader reader=await query.ExecuteReaderAsync(token);
				while(await reader.ReadAsync(token))
					categories.Add(AttachmentTextValue(reader,0,200));
			}
			grant.Validate();
			return new(scope,id,existing,categories,AttachmentMaximumBytes,saved is not null);
		},ct);
	}
	/// <summary>
	/// Maps each column name to its type, with keys compared case-insensitively.
	/// </summary>
	internal async Task<Dictionary<string,string>> NativeListColumnsAsync(
		DbConnection c,DbTransaction tx,ConnectionInfo info,string table,CancellationToken ct)=>
		(await ReadUtilityColumnsAsync(c,tx,info.Database,table,ct)).ToDictionary(p=>p.Key,p=>p.Value.Type,StringComparer.OrdinalIgnoreCase);
	internal Task<NativeListOptions> NativeListOptionsAsync(Microsoft.Extensions.Configuration.IConfiguration configuration,NavigationItem list,CancellationToken ct)=>
		GetNativeListOptionsAsync(configuration,list,ct);
	internal async Task NativeListNotifyAsync(DbConnection c,DbTransaction tx,ConnectionInfo info,
		NavigationItem list,string id,long recipientId,string text,FormSessionScope scope,CancellationToken ct){
		// The first call confirms that the message table exposes these columns for writing. The
		// second confirms the user table columns needed by the recipient query.
		Dictionary<string,UtilityColumn> schema=await WorkspaceSchema(c,tx,info,"dk_messages",
			["id","typ","id_n","id_o","st_n","st_o","tytul","tresc","dt_n","pwtabela","pwidname","pwid"],ct,write:true);
		await WorkspaceSchema(c,tx,info,"dk_users",["id","status","visdel"],ct,write:false);
		// FOR UPDATE locks the recipient row for the rest of the transaction. Only rows with
		// status from 0 to 9 and visdel 0 or null qualify, and any other case gives a 404.
		await using DbCommand recipient=Command(c,tx,"SELECT id FROM dk_users WHERE id=@id AND status>=0 "+
			"AND status<10 AND COALESCE(visdel,0)=0 FOR UPDATE");
		BusinessDb.AddWithValue(recipient.Parameters,"@id",recipientId);
		if(await recipient.ExecuteScalarAsync(ct) is null)
			throw new ApiException(404,"workspace_recipient","Odbiorca jest niedostępny.",null);
		// This map also holds keys outside the schema check above, such as dt_p, priorytet and
		// notify. The filter at the insert drops any key the table lacks, so those keys are
		// written only when the columns exist. The text is trimmed and the timestamps use local
		// time.
		Dictionary<string,object?> values=new(){
			["id_n"]=scope.UserId,["id_o"]=recipientId,["typ"]=0,["st_n"]=0,["st_o"]=0,["tytul"]="",
			["tresc"]=text.Trim(),["dt_n"]=DateTime.Now,["dt_p"]=DateTime.Now,["dt_o"]=DateTime.Now,
			["priorytet"]=5,["notify"]=1,["pwtabela"]=list.Table,["pwidname"]=list.Variant,["pwid"]=id};
		WorkspaceAudit(values,schema,scope.UserId);
		await WorkspaceInsert(c,tx,info,"dk_messages",values.Where(p=>schema.ContainsKey(p.Key))
			.ToDictionary(p=>p.Key,p=>p.Value),ct);
	}
	/// <summary>
	/// Returns only the rows element of the core result.
	/// </summary>
	internal async Task<RowPreview> PreviewNavigationAsync(
		NavigationItem definition,LicenseStatus license,int limit,int offset,string? sortColumn,bool descending,CancellationToken ct)=>
		(await PreviewNavigationCoreAsync(definition,license,limit,offset,sortColumn,descending,null,null,null,null,ct,null)).Item1;
	/// <summary>
	/// Uses a one-row page with countOnly set and returns the count element of the core result.
	/// </summary>
	internal async Task<long> CountNavigationSelectionAsync(NavigationItem definition,LicenseStatus license,
		IReadOnlyDictionary<string,NavigationPanelValue> panels,CancellationToken ct)=>
		(await PreviewNavigationCoreAsync(definition,license,1,0,null,false,panels,null,null,null,ct,null,countOnly:true)).Item3!.Value;
	internal async Task<(RowPreview Rows,bool ExpectedChangeAccepted)> PreviewNavigationActionAsync(
		NavigationItem definition,LicenseStatus license,int limit,int offset,string? sortColumn,bool descending,
		IReadOnlyDictionary<string,NavigationPanelValue> panels,Func<DbConnection,DbTransaction,ConnectionInfo,ApplicationLoginResult,CancellationToken,Task<bool>>? beforeRead,
		Func<ConnectionInfo,ApplicationLoginResult,CancellationToken,Task>? afterRead,Func<RowPreview,CancellationToken,Task<RowPreview>>? present,CancellationToken ct,
		Action<NavigationItem>? resolve=null,bool includeCounterRows=false)
	{
		// Passes everything through and drops the count and assistant items from the result.
		var result=await PreviewNavigationCoreAsync(definition,license,limit,offset,sortColumn,descending,panels,beforeRead,afterRead,present,ct,resolve,includeCounterRows);
		return(result.Item1,result.Item2);
	}
	Task<(RowPreview,bool,long?,AssistantItemsResult?)> PreviewNavigationCoreAsync(
		NavigationItem? sourceDefinition,LicenseStatus license,int limit,int offset,string? sortColumn,bool descending,
		IReadOnlyDictionary<string,NavigationPanelValue>? panels,Func<DbConnection,DbTransaction?,ConnectionInfo,ApplicationLoginResult,CancellationToken,Task<bool>>? beforeRead,
		Func<ConnectionInfo,ApplicationLoginResult,CancellationToken,Task>? afterRead,Func<RowPreview,CancellationToken,Task<RowPreview>>? present,CancellationToken ct,
		Action<NavigationItem>? resolve,bool includeCounterRows=false,Func<DbConnection,DbTransaction?,ConnectionInfo,CancellationToken,Task<NavigationItem>>? loadDefinition=null,
		bool visibleColumnsOnly=false,bool countOnly=false,AssistantRecordRead.Selection? assistantSelection=null,AssistantItemsReader? assistantRead=null)
	{
		// These checks run before any database work. The limit must be between 1 and 200 and the
		// offset must not be negative, so a limit of 0 or 201 is rejected with a 400.
		if(limit is<1 or>200||offset<0)
			throw new ApiException(400,"navigation_page_invalid","Niepoprawny zakres wierszy.",null);
		if(sortColumn is not null&&!FormCatalog.ValidIdentifier(sortColumn))
			throw new ApiException(400,"navigation_sort_invalid","Wybierz poprawną kolumnę sortowania.",null);
		// The read itself runs on the transaction's connection (DatabaseSession.Navigation).
		return ReadAsync<(RowPreview,bool,long?,AssistantItemsResult?)>(async(c,tx,info,token)=>{
			// Wraps assistantRead to fit the inner delegate's signature, forwarding the
			// transaction as non-null.
			var(preview,skipped,count,items)=await PreviewNavigationCoreAsync(c,tx,info,sourceDefinition!,license,limit,offset,
				resolve,sortColumn,descending,beforeRead,afterRead,present,token,countOnly,assistantSelection,
				assistantRead is null?null:(connection,transaction,session,itemsLicense,id,itemsToken)=>
					assistantRead(connection,transaction!,session,itemsLicense,id,itemsToken),
				panels,includeCounterRows,visibleColumnsOnly,loadDefinition);
			return(preview!,skipped,count,items);
		},ct,true);
	}
	async Task<MySqlReadLease> OpenNavigationRowsAsync(DbCommand command,NavigationItem definition,
		ConnectionInfo info,LicenseStatus license,int? role,TableInfo tableInfo,IReadOnlyList<TableInfo> tables,
		IEnumerable<string> columns,CancellationToken ct)
	{
		try
		{
			return await MySqlReadLease.OpenAsync(command,ct,"MariaDB/MySQL");
		}
		catch(MySqlException error)when(error.Number==1054)
		{
			using IDisposable scope=XmlDiagnosticContext.Bind(definition.XmlSource);
			// Pulls the name from a message that begins "Unknown column 'name'" or "Unknown column
			// 'table.name'". When the pattern does not match, Value is an empty string.
			string column=Regex.Match(error.Message,@"\AUnknown column '(?<name>[A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)?)'")
				.Groups["name"].Value;
			string[] parts=column.Split('.');
			string owner=definition.Table;
			// A repair column is chosen only when the name is qualified by the list's own table
			// and is not among the requested columns. For example, "orders.note" on table orders,
			// with note not requested, gives "note". An unqualified "note" splits into one part
			// and gives null.
			string? repairColumn=parts.Length==2&&parts[0]==owner&&!columns.Contains(parts[1],StringComparer.OrdinalIgnoreCase)?
				parts[1]:null;
			// A repair is offered only for a base table, never a view, and only when
			// CanReviewListSchemaRepair allows it.
			ListSchemaRepair? repair=repairColumn is not null&&tableInfo.Kind=="BASE TABLE"&&
				CanReviewListSchemaRepair(info,license,role)?
				new(AdministrationConnectionId(info),owner,repairColumn,null):null;
			throw new ApiException(422,"navigation_missing_column","Lista „"+definition.Caption+"” odwołuje się do brakującego pola"+
				(column.Length==0?".":" „"+column+"”."),error){SchemaRepair=repair};
		}
		catch(MySqlException error)when(error.Number==1356)
		{
			// Reads the view name from a message beginning "View 'db.name'". ownerEnd must be
			// greater than the prefix length, so an empty name is rejected.
			string prefix="View '"+info.Database+".";
			int ownerEnd=error.Message.StartsWith(prefix,StringComparison.Ordinal)
				?error.Message.IndexOf('\'',prefix.Length):-1;
			string? candidate=ownerEnd>prefix.Length?error.Message[prefix.Length..ownerEnd]:null;
			// The parsed name is kept only if it matches a VIEW entry in the known table list.
			// Otherwise the error names no view.
			string? view=tables.FirstOrDefault(entry=>entry.Name==candidate&&
				entry.Kind=="VIEW")?.Name;
			throw NavigationInvalidView(error,definition,info,license,role,view);
		}
	}
	/// <summary>
	/// Requires role 0, a developer license that is not read-only, a schema configuration,
	/// SchemaSynchronizationEnabled (true when unset), and administration write access to this
	/// connection.
	/// </summary>
	bool CanReviewListSchemaRepair(ConnectionInfo info,LicenseStatus license,int? role)=>
		role==0&&license.Developer&&!license.ReadOnly&&_schemaConfiguration is {} configuration&&
		configuration.GetValue("SchemaSynchronizationEnabled",true)&&AdministrationWriteAllowed(configuration,info);
	ApiException NavigationInvalidView(MySqlException error,NavigationItem definition,ConnectionInfo info,LicenseStatus license,
		int? role,string? view)
	{
		using IDisposable scope=XmlDiagnosticContext.Bind(definition.XmlSource);
		// A view repair is offered only when the view name passes ValidIdentifier and the caller
		// may review repairs.
		ListSchemaRepair? repair=FormCatalog.ValidIdentifier(view)&&CanReviewListSchemaRepair(info,license,role)?
			new(AdministrationConnectionId(info),null,null,view):null;
		return new(422,"navigation_invalid_view","Lista „"+definition.Caption+"” korzysta z niedostępnego widoku SQL"+
			(view is null?".":" „"+view+"”."),error){SchemaRepair=repair};
	}
	/// <summary>
	/// An empty panel predicate returns the source plan unchanged. Otherwise panel parameters are
	/// renamed, the two predicates are joined with AND, parameters are concatenated, and columns
	/// are merged without case-insensitive duplicates.
	/// </summary>
	static NavigationPredicatePlan CombineNavigationPredicates(NavigationPredicatePlan source,NavigationPredicatePlan panels)
	{
		if(panels.Sql.Length==0)
			return source;
		// Each panel parameter drops its first five characters and gains the prefix "@panel". For
		// example, "@abcdfoo" becomes "@panelfoo". Rewrite leaves names that are not in the map
		// unchanged.
		var names=panels.Parameters.ToDictionary(p=>p.Name,p=>"@panel"+p.Name[5..],StringComparer.Ordinal);
		string panelSql=NavigationSqlText.Rewrite(panels.Sql,name=>names.GetValueOrDefault(name,name));
		return new(source.Sql.Length==0?panelSql:"("+source.Sql+") AND ("+panelSql+")",
			source.Parameters.Concat(panels.Parameters.Select(p=>p with{Name=names[p.Name]})).ToArray(),
			source.Columns.Concat(panels.Columns).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
	}
	/// <summary>Plain menu counters only: no type and no parent record.</summary>
	const string CounterType="IFNULL(typ,0)=0 AND IFNULL(idr,0)=0";
	/// <summary>The caller's counter row for one menu key and table, bound by BindCounterOwner.</summary>
	const string CounterOwnerFilter="add_id_users=@user AND BINARY xmlid=BINARY @key AND BINARY tabela=BINARY @table AND "+CounterType;
	/// <summary>
	/// Binds the three parameters that CounterOwnerFilter refers to, so every command using that
	/// filter must call it.
	/// </summary>
	static void BindCounterOwner(DbCommand command,NavigationItem item,string user)
	{
		BusinessDb.AddWithValue(command.Parameters,"@user",user);
		BusinessDb.AddWithValue(command.Parameters,"@key",SourceMenuCounter.Key(item));
		BusinessDb.AddWithValue(command.Parameters,"@table",item.Table);
	}
	async Task<string?> ReadNavigationCounterCheckpointAsync(DbConnection connection,DbTransaction transaction,
		ConnectionInfo info,NavigationItem item,string user,CancellationToken ct)
	{
		// Returns no checkpoint when the item's counter key is invalid or the counter table is
		// blocked for this module access.
		if(!SourceMenuCounter.ValidKey(SourceMenuCounter.Key(item))||
			_moduleAccess.BlockedTables.Contains("dk_liczniki_mod"))
			return null;
		var schema=await ReadUtilityColumnsAsync(connection,transaction,info.Database,"dk_liczniki_mod",ct);
		if(!SourceMenuCounter.RequiredColumns.All(schema.ContainsKey))
			return null;
		string table=Qualified(info.Database,"dk_liczniki_mod");
		// LIMIT 2 is enough to tell one matching row from several.
		await using DbCommand command=CreateCommand(connection,transaction,
			$"SELECT check_time,licznik FROM {table} WHERE "+CounterOwnerFilter+" "+
			"LIMIT 2");
		BindCounterOwner(command,item,user);
		await using DbDataReader reader=await command.ExecuteReaderAsync(ct);
		// No row, a null check_time, or a counter that does not parse or is not positive all give
		// null.
		if(!await reader.ReadAsync(ct)||reader.IsDBNull(0)||!int.TryParse(
			LoginText(reader.GetValue(1)),out int count)||
			count<=0)
			return null;
		string? timestamp=CounterCheckpoint(reader.GetValue(0));
		// A second matching row makes the checkpoint ambiguous, so null is returned.
		return await reader.ReadAsync(ct)?null:timestamp;
	}
	/// <summary>
	/// Normalizes a value to "yyyy-MM-dd HH:mm:ss" text. An invalid MySqlDateTime gives null, and
	/// other values are kept only if their text already parses exactly in that format.
	/// </summary>
	static string? CounterCheckpoint(object value)
	{
		if(value is DateTime date)
			return date.ToString("yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture);
		if(value is MySqlDateTime sqlDate)
			return sqlDate.IsValidDateTime?CounterCheckpoint(sqlDate.GetDateTime()):null;
		string text=LoginText(value);
		return DateTime.TryParseExact(text,"yyyy-MM-dd HH:mm:ss",
			CultureInfo.InvariantCulture,DateTimeStyles.None,out _)?text:null;
	}
	async Task<IReadOnlyDictionary<string,SourceMenuCount>> ReadNavigationCountersAsync(DbConnection connection,
		DbTransaction? transaction,string database,string user,CancellationToken ct)
	{
		Dictionary<string,SourceMenuCount> counters=new(StringComparer.Ordinal);
		var schema=await ReadUtilityColumnsAsync(connection,transaction,database,
			"dk_liczniki_mod",ct);
		if(!SourceMenuCounter.RequiredColumns.All(schema.ContainsKey))
			return counters;
		string table=Qualified(database,"dk_liczniki_mod");
		// Grouping uses both binary and plain forms of the key columns, and HAVING COUNT(*)=1
		// keeps only pairs backed by a single row with a positive counter. At most 512 pairs are
		// read.
		string sql=$"SELECT xmlid,tabela,MAX(licznik) "+
			$"FROM {table} WHERE add_id_users=@user AND "+CounterType+" "+
			"GROUP BY BINARY xmlid,BINARY tabela,xmlid,tabela HAVING COUNT(*)=1 AND "+
			"MAX(licznik)>0 ORDER BY xmlid,tabela LIMIT 512";
		await using DbCommand command=CreateCommand(connection,transaction,sql);
		BusinessDb.AddWithValue(command.Parameters,"@user",user);
		await using DbDataReader reader=await command.ExecuteReaderAsync(ct);
		HashSet<string> ambiguous=new(StringComparer.Ordinal);
		while(await reader.ReadAsync(ct))
		{
			string key=LoginText(reader.GetValue(0));
			string menuTable=LoginText(reader.GetValue(1));
			// A key seen again, for example with another tabela, is removed and marked ambiguous
			// so later rows cannot add it back. Rows (A,t1,3), (A,t2,5), (A,t3,2) therefore leave
			// no entry for A. NumberStyles.None rejects signs and whitespace, so "-1" and " 3" are
			// skipped.
			if(SourceMenuCounter.ValidKey(key)&&!ambiguous.Contains(key)&&
				int.TryParse(LoginText(reader.GetValue(2)),NumberStyles.None,
					CultureInfo.InvariantCulture,out int count)&&count>0&&
				!counters.TryAdd(key,new(menuTable,count)))
			{
				counters.Remove(key);
				ambiguous.Add(key);
			}
		}
		return counters;
	}

	/// <summary>
	/// Clears a menu counter: the entry's script runs and the user's counter is reset in one write
	/// transaction (DatabaseSession.MenuCounters).
	/// </summary>
	internal Task<NavigationCounterResult> ClearNavigationCounterAsync(
		Microsoft.Extensions.Configuration.IConfiguration configuration,
		NavigationItem item,NavigationCounterRequest request,LicenseStatus license,PascalRuntime runtime,
		string script,CancellationToken ct)=>
		MutateAsync(configuration,(connection,transaction,info,token)=>
			UpdateMenuCounterAsync(connection,transaction!,info,item,request,license,runtime,script,token),true,ct);
}
