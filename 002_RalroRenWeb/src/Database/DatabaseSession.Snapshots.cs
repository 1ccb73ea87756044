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
	/// Builds the attachment editor snapshot for a grant. The target carries the grant itself, so
	/// the helpers below see the editor's identity and not only the owner record.
	/// </summary>
	internal Task<NativeAttachmentEditorSnapshot> ReadNativeAttachmentEditorAsync(
		FormCatalog catalog,SourceAttachmentEditorGrant grant,CancellationToken ct)
	{
		AttachmentTarget target=new(grant.Owner.Module,grant.Owner.FormKey,grant.Owner.RecordId,null){
			NativeEditor=grant
		};
		return QueryAsync<NativeAttachmentEditorSnapshot>(async(c,tx,info,token)=>{
			Dictionary<string,UtilityColumn>? schema=null;
			AttachmentScope scope=await AttachmentContext(c,tx,info,null,token,value=>schema=value,target);
			XmlForm owner=AttachmentForm(catalog,target);
			LegacyMediaObject? media=await MediaObjectAccess(c,tx,info,catalog,target,"attachment",false,token);
			await AttachmentOwner(c,tx,info,owner,target.RecordId,false,token);
			string? saved=grant.Write.SavedId;
			// An id that was already saved by this grant takes precedence over the editor's own
			// attachment id. The snapshot's last flag reports which of the two was used.
			string id=saved??grant.Editor.AttachmentId;
			AttachmentMetadataSnapshot? existing=null;
			// "0" means a new attachment with no metadata row to load. In that case the caller
			// must hold both the attachment-table grant and the update grant on the owner row.
			if(id!="0")
				existing=await AttachmentMetadataSnapshotRow(c,tx,info,scope,owner,media,target,id,schema,false,token);
			else
			{
				bool editorGrant=await CheckPascalPermissionAsync(c,tx,info,
					RalroRen.Web.Pascal.PascalRuntime.AttachmentStatement,
					GalvenoAttachmentTable,"0",token);
				// The owner-row check is evaluated only when the attachment grant already passed,
				// so a caller without it costs one permission query instead of two.
				bool ownerGrant=editorGrant&&await CheckPascalPermissionAsync(c,tx,info,
					RalroRen.Web.Pascal.PascalRuntime.UpdateStatement,
					owner.Table,target.RecordId,token);
				if(!editorGrant||!ownerGrant)
					throw new ApiException(403,"attachment_editor_forbidden","Nie masz prawa dodania załącznika do tego rekordu.",null);
			}
			List<string> categories=[];
			// Category suggestions come from live attachments of the same related table only. Both
			// the number of categories and each text are capped at 200.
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
			// The grant is validated only after every query has run, so a grant that failed
			// validation still never yields a snapshot.
			grant.Validate();
			return new(scope,id,existing,categories,AttachmentMaximumBytes,saved is not null);
		},ct);
	}
	/// <summary>
	/// The result maps column name to type name. The lookup ignores case, so callers may use any
	/// casing of a column name.
	/// </summary>
	internal async Task<Dictionary<string,string>> NativeListColumnsAsync(
		DbConnection c,DbTransaction tx,ConnectionInfo info,string table,CancellationToken ct)=>
		(await ReadUtilityColumnsAsync(c,tx,info.Database,table,ct)).ToDictionary(p=>p.Key,p=>p.Value.Type,StringComparer.OrdinalIgnoreCase);
	internal Task<NativeListOptions> NativeListOptionsAsync(Microsoft.Extensions.Configuration.IConfiguration configuration,NavigationItem list,CancellationToken ct)=>
		QueryAsync(async(c,tx,info,token)=>{
			AdministrationAccess administration=await AdministrationAccessAsync(c,tx,info,configuration,token);
			// Developer access needs at least one non-read-only permission and a developer
			// licence. The schema and clear options stay false unless compatibility reads are
			// allowed for this connection.
			bool devAccess=administration.Permissions.Any(p=>!p.Readonly),schema=false,clear=false;
			if(AdministrationCompatibilityReadAllowed(configuration,info)){
				schema=await AdministrationTablesAllowedAsync(c,tx,info,token,"regenerate","edit");
				clear=await AdministrationTablesAllowedAsync(c,tx,info,token,"clear");
			}
			return new NativeListOptions(administration.DeveloperLicense&&devAccess,schema,clear);
		},ct);
	/// <summary>
	/// Inserts one notification message for a list row, linking it back through the table, variant
	/// and row id.
	/// </summary>
	internal async Task NativeListNotifyAsync(DbConnection c,DbTransaction tx,ConnectionInfo info,
		NavigationItem list,string id,long recipientId,string text,FormSessionScope scope,CancellationToken ct){
		// Only the message table may be created here; the users table must already exist, because
		// only its columns are checked.
		Dictionary<string,UtilityColumn> schema=await WorkspaceSchema(c,tx,info,"dk_messages",
			["id","typ","id_n","id_o","st_n","st_o","tytul","tresc","dt_n","pwtabela","pwidname","pwid"],ct,CreateOnly:true);
		await WorkspaceSchema(c,tx,info,"dk_users",["id","status","visdel"],ct,CreateOnly:false);
		// FOR UPDATE locks the recipient row for the rest of the transaction, so the recipient
		// cannot be disabled or deleted between this check and the insert. Only status 0 to 9 that
		// is not marked deleted counts as available.
		await using DbCommand recipient=Command(c,tx,"SELECT id FROM dk_users WHERE id=@id AND status>=0 "+
			"AND status<10 AND COALESCE(visdel,0)=0 FOR UPDATE");
		BusinessDb.AddWithValue(recipient.Parameters,"@id",recipientId);
		if(await recipient.ExecuteScalarAsync(ct) is null)
			throw new ApiException(404,"workspace_recipient","Odbiorca jest niedostępny.",null);
		Dictionary<string,object?> values=new(){
			["id_n"]=scope.UserId,["id_o"]=recipientId,["typ"]=0,["st_n"]=0,["st_o"]=0,["tytul"]="",
			["tresc"]=text.Trim(),["dt_n"]=DateTime.Now,["dt_p"]=DateTime.Now,["dt_o"]=DateTime.Now,
			["priorytet"]=5,["notify"]=1,["pwtabela"]=list.Table,["pwidname"]=list.Variant,["pwid"]=id};
		WorkspaceAudit(values,schema,scope.UserId);
		// Values whose column is missing from the message table are dropped rather than failing
		// the insert. For example, dt_p, dt_o, priorytet or notify are silently left out on an
		// older schema.
		await WorkspaceInsert(c,tx,info,"dk_messages",values.Where(p=>schema.ContainsKey(p.Key))
			.ToDictionary(p=>p.Key,p=>p.Value),ct);
	}
	internal async Task<RowPreview> PreviewNavigationAsync(
		NavigationItem definition,LicenseStatus license,int limit,int offset,string? sortColumn,bool descending,CancellationToken ct)=>
		(await PreviewNavigationCoreAsync(definition,license,limit,offset,sortColumn,descending,null,null,null,null,ct,null)).Item1;
	internal async Task<long> CountNavigationSelectionAsync(NavigationItem definition,LicenseStatus license,
		IReadOnlyDictionary<string,NavigationPanelValue> panels,CancellationToken ct)=>
		(await PreviewNavigationCoreAsync(definition,license,1,0,null,false,panels,null,null,null,ct,null,countOnly:true)).Item3!.Value;
	internal async Task<(RowPreview Rows,bool ExpectedChangeAccepted)> PreviewNavigationActionAsync(
		NavigationItem definition,LicenseStatus license,int limit,int offset,string? sortColumn,bool descending,
		IReadOnlyDictionary<string,NavigationPanelValue> panels,Func<DbConnection,DbTransaction,ConnectionInfo,ApplicationLoginResult,CancellationToken,Task<bool>>? beforeRead,
		Func<ConnectionInfo,ApplicationLoginResult,CancellationToken,Task>? afterRead,Func<RowPreview,CancellationToken,Task<RowPreview>>? present,CancellationToken ct,
		Action<NavigationItem>? resolve=null,bool includeCounterRows=false)
	{
		// The counter total and assistant result are discarded; only rows and the "expected change
		// accepted" flag reach the caller.
		var result=await PreviewNavigationCoreAsync(definition,license,limit,offset,sortColumn,descending,panels,beforeRead,afterRead,present,ct,resolve,includeCounterRows);
		return(result.Item1,result.Item2);
	}
	/// <summary>
	/// Shared engine for list preview, counting and assistant item reads. It runs in one read
	/// transaction so that schema checks, permission checks and row reads all see the same state.
	/// </summary>
	Task<(RowPreview,bool,long?,AssistantItemsResult?)> PreviewNavigationCoreAsync(
		NavigationItem sourceDefinition,LicenseStatus license,int limit,int offset,string? sortColumn,bool descending,
		IReadOnlyDictionary<string,NavigationPanelValue>? panels,Func<DbConnection,DbTransaction,ConnectionInfo,ApplicationLoginResult,CancellationToken,Task<bool>>? beforeRead,
		Func<ConnectionInfo,ApplicationLoginResult,CancellationToken,Task>? afterRead,Func<RowPreview,CancellationToken,Task<RowPreview>>? present,CancellationToken ct,
		Action<NavigationItem>? resolve,bool includeCounterRows=false,Func<DbConnection,DbTransaction,ConnectionInfo,CancellationToken,Task<NavigationItem>>? loadDefinition=null,
		bool visibleColumnsOnly=false,bool countOnly=false,AssistantRecordRead.Selection? assistant=null,AssistantItemsReader? assistantItems=null)
	{
		// Page size must be 1 to 200 and the offset non-negative. These are checked before any
		// connection is opened.
		if(limit is<1 or>200||offset<0)
			throw new ApiException(400,"navigation_page_invalid","Niepoprawny zakres wierszy.",null);
		if(sortColumn is not null&&!FormCatalog.ValidIdentifier(sortColumn))
			throw new ApiException(400,"navigation_sort_invalid","Wybierz poprawną kolumnę sortowania.",null);
		// Inside the callback, ct is the token supplied by ReadAsync and shadows the method's own
		// token.
		return ReadAsync<(RowPreview,bool,long?,AssistantItemsResult?)>(async(c,tx,info,ct)=>{
			NavigationItem definition=loadDefinition is null
				?sourceDefinition
				:await loadDefinition(c,tx,info,ct);
			if(resolve is not null)
				resolve(definition);
			AssistantRecordRead.BindDefinition(assistant,definition);
			var table=definition.Table;
			var columns=definition.Columns;
			List<TableInfo> tables=await DatabaseSchemaService.TablesAsync(c,tx,info.Database,ct);
			ApplicationLoginResult? login=null;
			if(beforeRead is not null)
			{
				login=await ApplicationLoginAsync(c,tx,info,DatabaseSchemaService.NavigationMaximumRows,ct);
				// When beforeRead reports that the expected change was already applied, an empty
				// page is returned with the flag set, and no list query runs.
				if(await beforeRead(c,tx,info,login,ct))
				{
					RowPreview staleRows=new([],[],[],[],0,0,limit,"");
					return(staleRows,true,null,null);
				}
			}
			// Column access is checked first on the definition as given. It is re-checked on the
			// resolved definition only if that first check failed, so a resolved definition can
			// lift the restriction.
			IReadOnlyList<string> failedAccess=FailedNavigationColumnAccess(sourceDefinition,columns);
			IReadOnlyList<string> columnAccessFailure=failedAccess.Count==0
				?[]
				:FailedNavigationColumnAccess(definition,columns);
			// A per-column refusal is reported only for a column that really exists in the base
			// table. Refusals for computed or missing names fall through to the checks below.
			var table2=columnAccessFailure.FirstOrDefault(failed=>tables.Any(t=>t.Name==table&&t.Kind=="BASE TABLE"&&t.ColumnNames.Contains(failed)));
			if(table2 is not null)
				throw new ApiException(403,"form_forbidden_column","Brak uprawnienia do odczytu pola "+
					QuotedIdentifier(table2)+" w tabeli "+QuotedIdentifier(table)+".",null);
			bool missingColumn=columns.Any(c=>!tables.Any(t=>t.Name==table&&t.Kind=="BASE TABLE"&&t.ColumnNames.Contains(c)));
			// When the source was refused but the resolved definition was not, and some listed
			// column is not a real base-table column, the whole table is reported as forbidden
			// rather than naming a column.
			if(missingColumn&&failedAccess.Count>0&&columnAccessFailure.Count==0)
				throw new ApiException(403,"form_forbidden_table","Brak uprawnienia do odczytu tabeli "+
					QuotedIdentifier(table)+".",null);
			if(columns.Count==0)
				throw new ApiException(400,"navigation_columns_missing","Lista nie ma kolumn wymaganych do wyświetlenia.",null);
			if(sortColumn is not null&&!columns.Contains(sortColumn,StringComparer.OrdinalIgnoreCase))
				throw new ApiException(400,"navigation_sort_invalid","Wybranej kolumny nie ma w tej liście.",null);
			TableInfo? tableInfo=tables.FirstOrDefault(t=>t.Name==table);
			if(tableInfo is null)
				throw new ApiException(404,"navigation_table_missing","Tabela z listy nie istnieje w bazie firmowej.",null);
			// After the table is known to exist, any listed column it lacks is a definition
			// problem (422), not a client error.
			if(columns.Any(c=>!tableInfo.ColumnNames.Contains(c)))
				throw new ApiException(422,"navigation_missing_column","Lista „"+definition.Caption+"” nie znajduje bieżącego kwalifikatora.",null);
			if(sortColumn is not null&&!tableInfo.ColumnNames.Contains(sortColumn))
				throw new ApiException(400,"navigation_sort_invalid","Wybranej kolumny nie ma w tej liście.",null);
			NavigationPredicatePlan sqlPredicate=NavigationSqlFilter.Translate(definition,NavigationSqlFilter.ParameterPrefix,NavigationSqlFilter.ColumnAlias);
			NavigationPredicatePlan panelPredicate=panels is null
				?new(string.Empty,[],[])
				:NavigationPanelFilter.Translate(definition,panels,"@panel");
			NavigationPredicatePlan customPredicate=AssistantRecordRead.Register(assistant,
				CombineNavigationPredicates(sqlPredicate,panelPredicate));
			// Sorting by a column that the custom filter itself references is refused, because the
			// filtered candidate set would otherwise be re-ordered by a value the filter
			// constrains.
			if(sortColumn is not null&&customPredicate.Sql.Length>0&&
				customPredicate.Columns.Contains(sortColumn,StringComparer.Ordinal))
				throw new ApiException(400,"navigation_sort_invalid","Tej kolumny nie można sortować przy tym filtrze.",null);
			// Filter columns are passed in so that the access plan can alias them as well.
			// IdentifierForAccess must then be used for every column reference in ORDER BY and
			// SELECT.
			VisibleAccessPlan accessPlan=await BuildVisibleAccessPlanAsync(definition,columns,c,tx,
				info,ct,customPredicate.Columns);
			Dictionary<string,string> accessAliases=accessPlan.Aliases.ToDictionary(p=>p.Key,p=>p.Value,
				StringComparer.OrdinalIgnoreCase);
			string IdentifierForAccess(string name)=>accessAliases.TryGetValue(name,out string? alias)
				?QuotedIdentifier(alias)
				:QuotedIdentifier(name);
			Dictionary<string,UtilityColumn>? weekSchema=null;
			if(NavigationWeekView.ChangesAll(definition))
				weekSchema=await ReadUtilityColumnsAsync(c,tx,info.Database,definition.Table,ct);
			NavigationCounterView.ValidateSchema(definition);
			// Menu counter checkpoints are joined only when the counter table is ensured and its
			// schema requires a checkpoint for this table and these columns.
			Dictionary<string,UtilityColumn>? checkpointSchema=SourceMenuCounter.TryEnsure(tables,definition.Table)
				?await ReadUtilityColumnsAsync(c,tx,info.Database,SourceMenuCounter.TableName,ct)
				:null;
			string? menuCounterSql=checkpointSchema is not null
				&&SourceMenuCounter.CheckpointRequired(tables,definition.Table,definition.Columns,checkpointSchema)
				?SourceMenuCounter.CounterSql(definition.Table,checkpointSchema)
				:null;
			// Builds the definition's own ordering terms. Parameter numbers continue from
			// firstParameter across terms, so every @navigationOrderN in the filter text gets
			// exactly one ranking term.
			string NavigationOrderExpression(string predicate,int firstParameter)
			{
				StringBuilder builder=new();
				for(int i=0,parameter=firstParameter;i<definition.Order.Length;i++)
				{
					NavigationOrderTerm term=definition.Order[i];
					string column=columns.Single(name=>string.Equals(name,
						NavigationSqlFilter.AliasedName(term.Expression),StringComparison.OrdinalIgnoreCase));
					string expression=NavigationSqlFilter.IsSourceAlias(term.Expression)
						?IdentifierForAccess(column)
						:ResolveExpression(NavigationSqlFilter.AliasedExpression(term.Expression,
							"@navigationOrder"+parameter,mainOnly:true),tableInfo);
					// A descending term sorts COALESCE(expr,1) downward. A nullable ascending term
					// sorts COALESCE(expr,0) upward. Any other term only places NULL values after
					// non-NULL ones.
					builder.Append(term.Descending?"COALESCE("+expression+",1) DESC,":
						term.Nullable?"COALESCE("+expression+",0) ASC,":"("+expression+" IS NULL) ASC,");
					if(NavigationSqlFilter.IsSourceAlias(term.Expression))
						continue;
					// For each order parameter used by the filter, rows whose value starts with
					// the bound text rank first, and longer matches rank higher. For example,
					// matching "AB" (2) sorts before "A" (1), and a non-match scores 0.
					for(;predicate.Contains("@navigationOrder"+parameter,StringComparison.Ordinal);parameter++)
						builder.Append("(CASE WHEN POSITION(? IN CONVERT(@navigationOrder"+parameter+
							" USING utf8mb4))=1 THEN CHAR_LENGTH(@navigationOrder"+parameter+
							") ELSE 0 END) DESC,");
				}
				return builder.ToString();
			}
			StringBuilder order=new();
			if(sortColumn is not null)
				order.Append(IdentifierForAccess(sortColumn)+(descending?" DESC, ":" ASC, "));
			// The text scanned for parameter names covers every place the filter parameters can
			// appear: source filter, panel filter and both runtime extensions.
			order.Append(NavigationOrderExpression(sqlPredicate.Sql+" "+panelPredicate.Sql+" "+
				definition.RuntimeTraits.Extension+" "+definition.RuntimeTraits.ExtendedSql,1));
			foreach(NavigationIndexDefinition index in definition.Indexes)
				foreach(string name in index.Ascending.Where(c=>columns.Contains(c,StringComparer.OrdinalIgnoreCase)))
					order.Append(IdentifierForAccess(name)+" ASC, ");
			foreach(NavigationIndexDefinition index in definition.Indexes)
				foreach(string name in index.Descending.Where(c=>columns.Contains(c,StringComparer.OrdinalIgnoreCase)))
					order.Append(IdentifierForAccess(name)+" DESC, ");
			// The first list column and then id are appended as final tie-breakers. Without them,
			// LIMIT/OFFSET pages could overlap or skip rows that tie on every earlier key.
			order.Append(IdentifierForAccess(columns[0])+" ASC, ");
			order.Append(IdentifierForAccess("id")+" ASC");
			string selectedColumns=assistant is not null
				?"CONCAT_WS(CHAR(31),"+string.Join(",",assistant.Columns.Select(c=>
					IdentifierForAccess(c)+" <=> RE2_REPLACE("+IdentifierForAccess(c)+"," +
					ParameterLiteral(AssistantRecordRead.SearchPattern,MySqlDbType.VarChar)+"," +
					ParameterLiteral(AssistantRecordRead.Replacement,MySqlDbType.Text)+")"))+")"
				:string.Join(", ",columns.Select(IdentifierForAccess));
			string customList=NavigationSqlFilter.FilterSql(customPredicate.Sql);
			string whereParts=string.Join(" AND ",new[]{
				NavigationSqlFilter.SourceFilterSql(sqlPredicate.Sql),panelPredicate.Sql,definition.RuntimeTraits.Extension,"("+
				NavigationSqlPolicy.ApplicableAlternatives(definition.RuntimeTraits.ExtendedSql)+")"}.Where(value=>value.Length>0));
			// The candidate cap applies only when a custom filter exists and the call is not
			// counting. Counting must see every matching row.
			string customLimit=customList.Length==0||countOnly?"":" LIMIT "+
				DatabaseSchemaService.NavigationMaximumCandidates;
			string filteredRowsSql=customLimit.Length==0
				?""
				:"WITH navigation_filtered AS ("+customList+customLimit+") ";
			string filteredSource=customLimit.Length==0
				?NavigationSqlFilter.RowSourceSql(sqlPredicate.Sql,panelPredicate.Sql)
				:"navigation_filtered";
			// An assistant read always starts at offset 0; its own paging is applied later through
			// assistantItems.
			int rowOffset=assistant is null?(int)Math.Min(int.MaxValue,Math.Max(0,offset)):0;
			// The assistant row limit shrinks by candidates already observed but never drops below
			// 1. For example, with a cap of 1000 and 995 observed the limit is 5, and with 5000
			// observed it is 1.
			int rowLimit=assistant is null?limit:Math.Min(assistantItems?.Limit??
				DatabaseSchemaService.NavigationMaximumCandidates,
				DatabaseSchemaService.NavigationMaximumCandidates-
				(int)Math.Min(DatabaseSchemaService.NavigationMaximumCandidates-1,assistant.ObservedCandidates));
			// In count-only mode the row query is a one-row probe; the real count comes from
			// LimitAsync.
			string rowsSql=countOnly?"SELECT 0 FROM "+filteredSource+" AS n LIMIT 1":
				filteredRowsSql+menuCounterSql+"SELECT "+NavigationWeekView.PreviewSelectColumns(definition,columns,IdentifierForAccess,weekSchema)+
				(definition.RuntimeTraits.WeekViewPrimary?",n.`navigation_week_id` AS `navigation_week_identifier`,n.`navigation_week_anchor` AS `navigation_week_anchor`":"")+""+
				(definition.RuntimeTraits.Directory
					?", "+NavigationDirectoryView.CountColumns(definition.Table,tables)
					:"")+
				(definition.RuntimeTraits.Counter
					?", "+NavigationCounterView.PreviewSelectColumns(definition.Table,info,IdentifierForAccess)
					:(checkpointSchema is null?"":", "+SourceMenuCounter.SelectColumn()))+" FROM "+
				filteredSource+" AS n "+
				(checkpointSchema is null||customLimit.Length>0?"":"LEFT JOIN ("+SourceMenuCounter.VisibleAggregateSql(definition.Table)+") AS "+
					SourceMenuCounter.CheckpointAlias+" ON BINARY "+
					SourceMenuCounter.CheckpointAlias+".`menu_counter_xml`=BINARY n.`id` ")+
				NavigationWeekView.PreviewJoinSql(definition,columns,IdentifierForAccess,weekSchema)+
				(definition.RuntimeTraits.Directory
					?NavigationDirectoryView.CountJoinSql(definition.Table,tables,"n.`id`")
					:"")+
				(definition.RuntimeTraits.Counter
					?NavigationCounterView.PreviewJoinSql(definition.Table,tables,"n.`id`",info.Database)
					:"")+
				NavigationWeekView.PreviewWhereClause(whereParts,definition.RuntimeTraits.WeekViewScope)+
				" ORDER BY "+order+" LIMIT "+rowLimit+" OFFSET "+rowOffset;
			await using var command=Command(c,tx,rowsSql);
			BusinessDb.AddWithValue(command.Parameters,"@navigationMultipleDelimiter",
				NavigationSqlRuntime.MultipleDelimiterString);
			BusinessDb.AddWithValue(command.Parameters,"@navigationSearchArgument",
				NavigationSqlScalarText.SearchArgument);
			BusinessDb.AddWithValue(command.Parameters,"@navigationMessageCount",
				RegisteredNavigationMessageCount);
			BusinessDb.AddWithValue(command.Parameters,"@navigationTransitionCount",
				RegisteredNavigationTransitionCount);
			BusinessDb.AddWithValue(command.Parameters,"@navigationTransitionMessage",
				RegisteredNavigationTransitionMessage);
			NavigationSqlFilter.BindParameters(command,sqlPredicate);
			NavigationPanelFilter.BindParameters(command,panelPredicate);
			foreach(NavigationParameter parameter in customPredicate.Parameters)
				BusinessDb.AddWithValue(command.Parameters,parameter.Name,parameter.Value);
			if(assistant is not null)
				AssistantRecordRead.BindSelection(command,assistant);
			if(weekSchema is not null)
				NavigationWeekView.BindPreviewParameters(command,definition,
					login!.Login,login.Password,weekSchema,c,tx,info.Database,info.Port,ct);
			if(definition.RuntimeTraits.Counter)
				NavigationCounterView.BindPreviewParameters(command,login!.Login,login.Password);
			if(menuCounterSql is not null)
				BusinessDb.AddWithValue(command.Parameters,SourceMenuCounter.UserParameter,login!.Login);
			// A separate total is computed only for capped custom filters without an assistant.
			// Otherwise total stays null, except in count-only mode.
			string? countSql=customLimit.Length==0||assistant is not null?null:
				"SELECT COUNT(*) FROM "+filteredSource+" AS n"+
				(definition.RuntimeTraits.Directory
					?NavigationDirectoryView.CountJoinSql(definition.Table,tables,"n.`id`")
					:"")+
				(definition.RuntimeTraits.Counter
					?NavigationCounterView.PreviewJoinSql(definition.Table,tables,"n.`id`",info.Database)
					:"")+
				NavigationWeekView.PreviewWhereClause(whereParts,definition.RuntimeTraits.WeekViewScope);
			RowPreview rows;
			long? total=null;
			if(countSql is not null)
			{
				await using DbCommand totalCommand=Command(c,tx,countSql);
				NavigationSqlFilter.BindParameters(totalCommand,sqlPredicate);
				NavigationPanelFilter.BindParameters(totalCommand,panelPredicate);
				foreach(NavigationParameter parameter in customPredicate.Parameters)
					BusinessDb.AddWithValue(totalCommand.Parameters,parameter.Name,parameter.Value);
				total=Convert.ToInt64(await totalCommand.ExecuteScalarAsync(ct),CultureInfo.InvariantCulture);
			}
			// Confirms that the capped filter did not truncate the result. Counting at most cap+1
			// rows is enough to tell "over the cap" without scanning every match. In count-only
			// mode the count is unbounded and becomes the total.
			async Task LimitAsync()
			{
				if(customLimit.Length==0&&!countOnly)return;
				await using DbCommand totals=Command(c,tx,customLimit.Length==0
					?"SELECT COUNT(*) FROM "+filteredSource+" AS n"
					:"SELECT COUNT(*) FROM (SELECT 1 FROM (SELECT 1 FROM "+filteredSource+" AS n LIMIT "+
						(DatabaseSchemaService.NavigationMaximumCandidates+1)+") AS navigation_candidate) AS navigation_overflow");
				NavigationSqlFilter.BindParameters(totals,sqlPredicate);
				NavigationPanelFilter.BindParameters(totals,panelPredicate);
				foreach(NavigationParameter parameter in customPredicate.Parameters)
					BusinessDb.AddWithValue(totals.Parameters,parameter.Name,parameter.Value);
				if(assistant is not null)AssistantRecordRead.BindSelection(totals,assistant);
				long observed=Convert.ToInt64(await totals.ExecuteScalarAsync(ct),CultureInfo.InvariantCulture);
				if(countOnly)total=observed;
				// Reads as (assistant && ObserveCandidates) || countOnly. Either case returns
				// before the overflow check.
				if(assistant is not null&&assistant.ObserveCandidates(observed)||countOnly)return;
				if(observed>DatabaseSchemaService.NavigationMaximumCandidates)
					throw new ApiException(422,"navigation_predicate_limit",
						"Za dużo rekordów spełnia to wyrażenie filtra. Ograniczyłem przetwarzanie "+
						"w MariaDB, ale wyrażenie nie zwraca stron dla takiego wyboru. Dodaj warunek wskazujący źródło, używający indeksu albo zwracający pozycje wyboru.",null);
			}
			if(assistant is not null&&assistantItems is not null)
			{
				// The overflow check runs before items are read, so a filter over the cap fails
				// without returning a partial selection.
				await LimitAsync();
				await using DbCommand itemsCommand=Command(c,tx,$"WITH navigation_filtered AS ({customList}{customLimit}) SELECT "+
					selectedColumns+" FROM navigation_filtered AS n ORDER BY "+order+
					" LIMIT "+assistantItems.Limit+" OFFSET "+assistantItems.Offset);
				NavigationSqlFilter.BindParameters(itemsCommand,sqlPredicate);
				NavigationPanelFilter.BindParameters(itemsCommand,panelPredicate);
				foreach(NavigationParameter parameter in customPredicate.Parameters)
					BusinessDb.AddWithValue(itemsCommand.Parameters,parameter.Name,parameter.Value);
				AssistantRecordRead.BindSelection(itemsCommand,assistant);
				List<string> items=[];
				long totalMatches=0;
				await using(DbDataReader reader=await itemsCommand.ExecuteReaderAsync(ct))
				{
					while(await reader.ReadAsync(ct))
						items.Add(AssistantRecordRead.EscapeSelection(LoginText(reader.GetValue(0))));
					// The full match count is taken only for early pages. Deeper pages report 0
					// matches.
					if(assistantItems.Offset<AssistantRecordRead.SelectionRowLimit)
					{
						// The items reader is closed first because a MySqlConnector connection
						// allows only one open reader at a time.
						await reader.DisposeAsync();
						await using DbCommand count=Command(c,tx,"SELECT COUNT(*) FROM "+
							filteredSource+" AS navigation_item");
						NavigationSqlFilter.BindParameters(count,sqlPredicate);
						NavigationPanelFilter.BindParameters(count,panelPredicate);
						foreach(NavigationParameter parameter in customPredicate.Parameters)
							BusinessDb.AddWithValue(count.Parameters,parameter.Name,parameter.Value);
						AssistantRecordRead.BindSelection(count,assistant);
						totalMatches=Convert.ToInt64(await count.ExecuteScalarAsync(ct),CultureInfo.InvariantCulture);
					}
				}
				// Assistant results return an empty row page with the visible headers; only the
				// joined items and the match count carry data.
				var selectionResult=new AssistantItemsResult(String.Join(Convert.ToString(AssistantRecordRead.Separator,CultureInfo.InvariantCulture),items),totalMatches);
				if(afterRead is not null)await afterRead(info,login!,ct);
				return(new RowPreview(columns.Select(definition.VisibleColumns.Get).ToArray(),Array.Empty<IReadOnlyList<string?>>(),
					Array.Empty<IReadOnlyDictionary<string,RowValueType>>(),Array.Empty<IReadOnlyList<IReadOnlyDictionary<string,RowValueType>>?>(),0,0,limit,""),
					false,null,selectionResult);
			}
			IReadOnlyDictionary<string,NavigationFormRuntime>? formRuntimes=null;
			var fetched=(MySqlReadLease)await OpenNavigationRowsAsync(command,definition,info,license,login?.Role,
				tableInfo,tables,columns,ct);
			using(fetched)
			{
				// Question ordinals are collected only when the lease allows duplicate column
				// names; otherwise the array stays empty.
				var questionOrdinals=fetched.AllowsDuplicateColumns
					?Enumerable.Range(0,fetched.FieldCount)
					.Where(i=>fetched.GetDataTypeName(i).Equals("QUESTION",StringComparison.OrdinalIgnoreCase))
					.ToArray():[];
				NavigationFormLoader formLoader=new(this,c,tx,info.Database);
				formRuntimes=NavigationDependentFormColumns.Detect(definition,columns,q=>NavigationDependentFormColumns.Metadata(q,formLoader));
				if(afterRead is not null)
					await afterRead(info,login!,ct);
				var inspected=await ReadRowsAsync(command,columns,definition.UnsafeColumns,AttachmentMaximumBytes,ct,keepReaderOpen:true,
					collectionColumns:NavigationDependentFormColumns.CollectionColumns(questionOrdinals,definition,columns),
					columnLookup:NavigationDependentFormColumns.HasNames(definition.Columns)?definition.ColumnLookup:null,labelComplete:true,ordinalLabels:true,countOnly:countOnly);
				// Keeps the first ordinal per QUESTION column name. Navigation columns of the
				// table that are not in the list are marked -1, meaning they are loaded per row by
				// a separate query.
				var questionOrdinal=new Dictionary<string,int>();
				for(int i=0;i<fetched.FieldCount;i++)
					if(fetched.GetDataTypeName(i).Equals("QUESTION",StringComparison.OrdinalIgnoreCase)
						&&!questionOrdinal.ContainsKey(fetched.GetName(i)))
						questionOrdinal[fetched.GetName(i)]=i;
				foreach(string item in tableInfo.ColumnNames)
					if(!columns.Contains(item,StringComparer.OrdinalIgnoreCase)&&
						NavigationQuestions.IsNavigationColumn(item))
						questionOrdinal.TryAdd(item,-1);
				for(int i=0;i<questionOrdinals.Length;i++)
					questionOrdinal.TryAdd(NavigationDependentFormColumns.QuestionName(i),-1);
				// Per-row question lookups are cached by the row's first cell, with at most 256
				// entries. An empty first cell is never cached, so those rows always query again.
				var cache=new Dictionary<string,IReadOnlyDictionary<string,string?>>(StringComparer.OrdinalIgnoreCase);
				int cacheCount=0;
				rows=new(columns.Select(definition.VisibleColumns.Get).ToArray(),inspected.Rows,inspected.Goto,inspected.Input,offset,inspected.Total??0,limit,null,inspected.Descriptions)
				{QuestionCountIncludesDuplicates=fetched.AllowsDuplicateColumns};
				for(int rowIndex=0;ct.IsCancellationRequested is false&&rowIndex<rows.Rows.Count;rowIndex++)
				{
					IReadOnlyList<string?> row=rows.Rows[rowIndex];
					var questions=new Dictionary<string,IList<string?>>(StringComparer.OrdinalIgnoreCase);
					for(int i=0;i<questionOrdinals.Length;i++)
						if(inspected.Collections?[rowIndex]?.TryGetValue(i,out var parts)==true)
							questions[NavigationDependentFormColumns.QuestionName(questionOrdinals[i])]=parts.ToList();
						else if(!fetched.IsDBNull(questionOrdinals[i])&&
							NavigationQuestions.DecodeRow(fetched.GetValue(questionOrdinals[i]))is{} one)
							questions[NavigationDependentFormColumns.QuestionName(questionOrdinals[i])]=one.Values.ToList();
					foreach(string item in questionOrdinal.Where(p=>p.Value<0).Select(p=>p.Key).ToArray())
					{
						string? value=row.FirstOrDefault();
						if(string.IsNullOrEmpty(value)||cache.TryGetValue(value,out var cached)==false)
						{
							await using DbCommand questionCommand=Command(c,tx,BuildQuestionByRecordQuery(table,tableInfo));
							// Every cell up to the shorter of row length and field count is bound
							// as a positional question parameter; a null cell is bound as DBNull.
							for(int i=0;i<Math.Min(row.Count,fetched.FieldCount);i++)
								BusinessDb.AddWithValue(questionCommand.Parameters,"@"+NavigationDependentFormColumns.QuestionName(i),row[i]??(object)DBNull.Value);
							await using DbDataReader single=await questionCommand.ExecuteReaderAsync(ct);
							var loaded=new Dictionary<string,string?>(StringComparer.OrdinalIgnoreCase);
							while(await single.ReadAsync(ct))
								loaded.TryAdd(LoginText(single.GetValue(0)),LoginText(single.GetValue(1)));
							cached=loaded;
							if(cacheCount<256&&!string.IsNullOrEmpty(value))
							{
								cache[value]=cached;
								cacheCount++;
							}
						}
						questions[item]=cached.TryGetValue(item,out string? parsed)?[parsed]:[];
					}
					// Dependent form initialization is planned once, from the first row only,
					// grouped by the column sets that own each question column.
					if(rowIndex==0)
					{
						Attach(new HashSet<string>(columns));
						Attach(new HashSet<string>(questionOrdinals.Select(NavigationDependentFormColumns.QuestionName)));
						Attach(new HashSet<string>(questionOrdinal.Where(p=>p.Value<0).Select(p=>p.Key).Concat(["id"]),
							StringComparer.OrdinalIgnoreCase));
						void Attach(HashSet<string> ownedColumns)
						{
							var runtimes=formRuntimes!.Where(p=>ownedColumns.Contains(p.Value.QuestionColumn))
								.Select(p=>(p.Value.QuestionColumn,p.Value.Form,
									p.Value.IdentifierColumns.Select(item=>(item,column:columns.FirstOrDefault(d=>d.Equals(item,StringComparison.OrdinalIgnoreCase))!)).Where(p=>p.column is not null).ToArray(),
									p.Value.AppendEditColumns.Select(item=>(item,column:columns.FirstOrDefault(d=>d.Equals(item,StringComparison.OrdinalIgnoreCase))!)).Where(p=>p.column is not null).ToArray(),p.Value.NewRecordAfterSaveField))
								.ToArray();
							using var scope=XmlDiagnosticContext.Bind(runtimes.Select(p=>p.Form.SourceMetadata));
							new NavigationActionInitializationPlanner(this,c,tx,info.Database,
								definition.Source,columns,row,ct).Plan(questions,[],runtimes);
						}
					}
					RowValueType[] metadata=columns.Select((displayed,ordinal)=>definition.ColumnValueTypes.Get(ordinal)).ToArray();
					rows.Input[rowIndex]=metadata;
					// The row identifier follows the list columns, one position later when
					// question columns are present.
					string? identifier=LoginText(fetched.GetValue(columns.Count+(questionOrdinals.Length==0?0:1)));
					if(NavigationPersistedList.Parse(identifier) is
						{Table:string persistedTable,Layout:string persistedLayout,Id:{Length:>0} persistedId})
					{
						(IReadOnlyList<string?> displayRow,
							IReadOnlyDictionary<string,RowValueType> displayMetadata,
							FormAcceptanceMetadata displayAcceptance,
							IReadOnlyList<IReadOnlyList<string?>>? collections,
							IReadOnlyList<IReadOnlyList<FormAcceptanceMetadata?>?>? precision)=
							await PersistedLayoutReader.ReadAsync(c,tx,info.Database,persistedTable,
								persistedLayout,persistedId,AttachmentMaximumBytes,ct,columns,
								questionOrdinals,definition.EncryptionKey,definition.Cipher,AttachmentDescriptor);
						List<string?> revised=displayRow.ToList();
						List<RowValueType> revisedMetadata=[..displayMetadata.Values];
						List<FormAcceptanceMetadata> revisedAcceptance=[..displayAcceptance.Values];
						List<IReadOnlyList<string?>> revisedCollections=collections?.ToList()??[];
						List<IReadOnlyList<FormAcceptanceMetadata?>?> revisedPrecision=precision?.ToList()??[];
						// For a persisted layout, the first display value moves to position 1 and
						// position 0 takes the persisted id. Metadata, acceptance and, with
						// questions, the collections are shifted the same way to stay aligned.
						revised.Insert(1,revised[0]);
						revised[0]=persistedId;
						revisedMetadata.Insert(1,displayMetadata[definition.Columns[0]]);
						revisedAcceptance.Insert(1,displayAcceptance[definition.Columns[0]]);
						if(questionOrdinals.Length>0)
						{
							revisedCollections.Insert(1,revisedCollections[0]);
							revisedCollections[0]=[];
							revisedPrecision.Insert(1,revisedPrecision[0]);
							revisedPrecision[0]=[];
						}
						int identifierInsert=columns.Count+(questionOrdinals.Length==0?0:1);
						revised.Insert(identifierInsert,identifier);
						revisedMetadata.Insert(identifierInsert,new RowValueType(VariableTypes.Text,null,Canonical:false));
						revisedAcceptance.Insert(identifierInsert,default);
						if(questionOrdinals.Length>0)
						{
							revisedCollections.Insert(identifierInsert,[]);
							revisedPrecision.Insert(identifierInsert,[]);
						}
						rows=rows.Replace(rowIndex,revised,revisedMetadata,collections:revisedCollections,precision:revisedPrecision);
						rows.Acceptance[rowIndex]=revisedAcceptance;
					}
					else
					{
						List<string?> revised=row.ToList();
						List<RowValueType> revisedMetadata=metadata.ToList();
						List<string?> revisedLookup=inspected.Goto[rowIndex].ToList();
						List<string?> revisedDescriptions=inspected.Descriptions[rowIndex].ToList();
						List<FormAcceptanceMetadata?> revisedAcceptance=rows.Acceptance[rowIndex].ToList();
						(revisedMetadata[0],revised[0],revisedLookup[0],revisedDescriptions[0])=
							await NavigationListRows.Identify(this,license,z=>
								ResolveCallRuntimeTraitsAsync(z,license,ct),sourceDefinition,c,tx,
								info.Database,info.Port,fetched.Length,definition.Source,columns,definition.EncryptionKey,ct,
								row[0]??"",revisedMetadata[0],revised[0],revisedLookup[0],revisedDescriptions[0],
								definition.RuntimeTraits.WeekViewPrimary);
						// A week-primary view adds 2 display slots, an accepted week view adds 3,
						// and anything else adds 1. Values above 1 insert extra Goto, Description
						// and Input entries and prepend a null cell.
						int weekCount=definition.RuntimeTraits.WeekViewPrimary?2:
							NavigationWeekView.AreAccepted(definition,columns,weekSchema)?3:1;
						DependentFormAcceptanceRules[] foreignRules=[
							..definition.ColumnConstraints.Select((constraint,ordinal)=>(constraint,ordinal))
								.Where(p=>NavigationDependentFormColumns.ReferencedFormName(p.constraint)is not null)
								.Select(p=>new DependentFormAcceptanceRules([p.ordinal],FormColumnAcceptance.Restrictions(p.constraint,definition.ColumnValueTypes.Get(p.ordinal)))),
							..definition.IndexColumns.Where(p=>p.Value.Ordinals.Length>1)
								.Select(p=>new DependentFormAcceptanceRules(NavigationDependentFormColumns.OrderMembers(
									p.Value.Ordinals,p.Value.Columns,columns),
									FormColumnAcceptance.Restrictions(new(p.Value.Caption,VariableTypes.Numeric,true,
										definition.ColumnValueTypes.Get(p.Value.Ordinals[0]).Parameters,
										IndexName:p.Value.Name,IndexDuplicateEntry:p.Value.DuplicateEntry),
										revisedMetadata[p.Value.Ordinals[0]])))];
						// Dependent rules from foreign-form constraints and multi-column indexes
						// attach to the first cell's acceptance.
						if(foreignRules.Length>0)
							revisedAcceptance[0]=(revisedAcceptance[0]??inspected.Acceptance[rowIndex][0]).WithDependentRules(foreignRules);
						if(questionOrdinals.Length>0)
						{
							int identifierOrdinal=columns.Count+questionOrdinals.Length;
							if(weekCount>1)
								revisedAcceptance.Insert(1,new());
							revisedAcceptance.Add(inspected.Acceptance[rowIndex][identifierOrdinal]);
						}
						rows=rows.Replace(rowIndex,revised,revisedMetadata,revisedLookup,revisedDescriptions);
						rows.Acceptance[rowIndex]=revisedAcceptance;
						if(weekCount>1)
						{
							rows.Goto.Insert(1,[]);
							Array.Resize(ref rows.Descriptions,rows.Descriptions.Length+1);
							rows.Descriptions[^1]=new string?[weekCount];
							Array.Resize(ref rows.Input,rows.Input.Length+1);
							rows.Input[^1]=new RowValueType[weekCount];
							if(rows.Rows is IList<IReadOnlyList<string?>> nativeRows)
								nativeRows[rowIndex]=nativeRows[rowIndex].Prepend(null).ToArray();
						}
					}
				}
			}
			if(afterRead is not null)
				await afterRead(info,login!,ct);
			if(present is not null)
				rows=await present(rows,ct);
			// The overflow check runs after rows are built, so a filter over the cap still fails
			// even though a page was read.
			await LimitAsync();
			return(rows,false,total,null);
		},ct,true);
	}
	async Task<MySqlReadLease> OpenNavigationRowsAsync(DbCommand command,NavigationItem definition,
		ConnectionInfo info,LicenseStatus license,int? role,TableInfo tableInfo,IReadOnlyList<TableInfo> tables,
		IEnumerable<string> columns,CancellationToken ct)
	{
		try
		{
			// MariaDB 1054 (unknown column) and 1356 (invalid view) are turned into list errors
			// with an optional repair hint.
			return await MySqlReadLease.OpenAsync(command,ct,"MariaDB/MySQL");
		}
		catch(MySqlException error)when(error.Number==1054)
		{
			using IDisposable scope=XmlDiagnosticContext.Bind(definition.XmlSource);
			string column=Regex.Match(error.Message,@"\AUnknown column '(?<name>[A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)?)'")
				.Groups["name"].Value;
			string[] parts=column.Split('.');
			string owner=definition.Table;
			// A repair is offered only for a "table.column" name on the list's own table whose
			// column is not already listed, and only for a base table.
			string? repairColumn=parts.Length==2&&parts[0]==owner&&!columns.Contains(parts[1],StringComparer.OrdinalIgnoreCase)?
				parts[1]:null;
			ListSchemaRepair? repair=repairColumn is not null&&tableInfo.Kind=="BASE TABLE"&&
				CanReviewListSchemaRepair(info,license,role)?
				new(AdministrationConnectionId(info),owner,repairColumn,null):null;
			throw new ApiException(422,"navigation_missing_column","Lista „"+definition.Caption+"” odwołuje się do brakującego pola"+
				(column.Length==0?".":" „"+column+"”."),error){SchemaRepair=repair};
		}
		catch(MySqlException error)when(error.Number==1356)
		{
			// The view name is taken from the error text only when it is prefixed by this
			// database, and it is accepted only if it matches a known view.
			string prefix="View '"+info.Database+".";
			int ownerEnd=error.Message.StartsWith(prefix,StringComparison.Ordinal)
				?error.Message.IndexOf('\'',prefix.Length):-1;
			string? candidate=ownerEnd>prefix.Length?error.Message[prefix.Length..ownerEnd]:null;
			string? view=tables.FirstOrDefault(entry=>entry.Name==candidate&&
				entry.Kind=="VIEW")?.Name;
			throw NavigationInvalidView(error,definition,info,license,role,view);
		}
	}
	/// <summary>
	/// A repair hint requires role 0, a writable developer licence, schema synchronization enabled
	/// (the default is on) and administration write access.
	/// </summary>
	bool CanReviewListSchemaRepair(ConnectionInfo info,LicenseStatus license,int? role)=>
		role==0&&license.Developer&&!license.ReadOnly&&_schemaConfiguration is {} configuration&&
		configuration.GetValue("SchemaSynchronizationEnabled",true)&&AdministrationWriteAllowed(configuration,info);
	ApiException NavigationInvalidView(MySqlException error,NavigationItem definition,ConnectionInfo info,LicenseStatus license,
		int? role,string? view)
	{
		using IDisposable scope=XmlDiagnosticContext.Bind(definition.XmlSource);
		ListSchemaRepair? repair=FormCatalog.ValidIdentifier(view)&&CanReviewListSchemaRepair(info,license,role)?
			new(AdministrationConnectionId(info),null,null,view):null;
		return new(422,"navigation_invalid_view","Lista „"+definition.Caption+"” korzysta z niedostępnego widoku SQL"+
			(view is null?".":" „"+view+"”."),error){SchemaRepair=repair};
	}
	static NavigationPredicatePlan CombineNavigationPredicates(NavigationPredicatePlan source,NavigationPredicatePlan panels)
	{
		if(panels.Sql.Length==0)
			return source;
		// Each panel parameter is renamed by dropping its first five characters and prefixing
		// "@panel", for example "@panel1" becomes "@panell1". The SQL text is rewritten to the
		// same names.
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
	static void BindCounterOwner(DbCommand command,NavigationItem item,string user)
	{
		BusinessDb.AddWithValue(command.Parameters,"@user",user);
		BusinessDb.AddWithValue(command.Parameters,"@key",SourceMenuCounter.Key(item));
		BusinessDb.AddWithValue(command.Parameters,"@table",item.Table);
	}
	async Task<string?> ReadNavigationCounterCheckpointAsync(DbConnection connection,DbTransaction transaction,
		ConnectionInfo info,NavigationItem item,string user,CancellationToken ct)
	{
		// Returns null when the menu key is invalid, the counter table is blocked or lacks
		// required columns.
		if(!SourceMenuCounter.ValidKey(SourceMenuCounter.Key(item))||
			_moduleAccess.BlockedTables.Contains("dk_liczniki_mod"))
			return null;
		var schema=await ReadUtilityColumnsAsync(connection,transaction,info.Database,"dk_liczniki_mod",ct);
		if(!SourceMenuCounter.RequiredColumns.All(schema.ContainsKey))
			return null;
		string table=Qualified(info.Database,"dk_liczniki_mod");
		await using DbCommand command=CreateCommand(connection,transaction,
			$"SELECT check_time,licznik FROM {table} WHERE "+CounterOwnerFilter+" "+
			"LIMIT 2");
		BindCounterOwner(command,item,user);
		await using DbDataReader reader=await command.ExecuteReaderAsync(ct);
		// Null is returned for a missing row, a null check time, or a count that is not a positive
		// integer. A second matching row also yields null, because the checkpoint is ambiguous.
		if(!await reader.ReadAsync(ct)||reader.IsDBNull(0)||!int.TryParse(
			LoginText(reader.GetValue(1)),out int count)||
			count<=0)
			return null;
		string? timestamp=CounterCheckpoint(reader.GetValue(0));
		return await reader.ReadAsync(ct)?null:timestamp;
	}
	/// <summary>
	/// Normalizes a check time to "yyyy-MM-dd HH:mm:ss". Invalid MySQL dates and any text in
	/// another format give null.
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
		// Keys that repeat within a group are dropped by HAVING COUNT(*)=1. Grouping by both
		// binary and plain values keeps case-variant keys apart. At most 512 groups are read.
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
			// A key that appears again under another table is removed and remembered, so later
			// rows cannot re-add it.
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

	internal Task<NavigationCounterResult?> ClearNavigationCounterAsync(
		Microsoft.Extensions.Configuration.IConfiguration configuration,
		NavigationItem item,NavigationCounterRequest request,LicenseStatus license,PascalRuntime runtime,
		string script,CancellationToken ct)=>
		MutateAsync<NavigationCounterResult?>(configuration,async(connection,transaction,info,token)=>{
			// Returns null when the counter table is blocked, lacks columns or has no row for this
			// owner.
			bool unavailable=_moduleAccess.BlockedTables.Contains(SourceMenuCounter.TableName);
			if(unavailable)return null;
			Dictionary<string,UtilityColumn> schema=await ReadUtilityColumnsAsync(
				connection,transaction,info.Database,SourceMenuCounter.TableName,token);
			if(!SourceMenuCounter.RequiredColumns.All(schema.ContainsKey))return null;
			string table=Qualified(info.Database,SourceMenuCounter.TableName);
			await using DbCommand command=CreateCommand(connection,transaction,
				$"SELECT check_time FROM {table} WHERE "+CounterOwnerFilter+" "+
				"LIMIT 2 FOR UPDATE");
			BindCounterOwner(command,item,request.User);
			await using(DbDataReader reader=await command.ExecuteReaderAsync(token))
			{
				if(!await reader.ReadAsync(token))return null;
				if(await reader.ReadAsync(token))throw new ApiException(409,
					"display_counter_ambiguous","Wykryto kilka liczników dla tego menu. Wyczyszczenie wymaga oczyszczenia duplikatów z MariaDB.",null);
			}
			List<object?> values=[],comparators=[];
			foreach(string column in SourceMenuCounter.CheckpointColumns)
			{
				// Checkpoint entries take precedence over request values and comparators with the
				// same key, because they come first in the concatenation.
				values.Add(request.Checkpoint.Concat(request.Values).FirstOrDefault(p=>p.Key==column).Value);
				comparators.Add(request.Checkpoint.Concat(request.Comparators).FirstOrDefault(p=>p.Key==column).Value);
			}
			string updateTable=Qualified(info.Database,item.Table);
			(string predicate,List<NavigationParameter> parameters)=NavigationSqlFilter.Resolve(
				item.DokWhere,NavigationSqlFilter.ParameterPrefix);
			using DbCommand existing=CreateCommand(connection,transaction,
				"SELECT 1 FROM "+updateTable+" AS n WHERE n.id=CONVERT(@navigationListIdentifier USING "+
				"utf8mb4) AND ("+NavigationSqlFilter.FilterSql(predicate)+") LIMIT 1");
			BusinessDb.AddWithValue(existing.Parameters,"@navigationListIdentifier",request.Identifier);
			NavigationSqlFilter.BindParameters(existing,new(predicate,parameters,[]));
			// A record outside the list's filter yields "0" without running rules, and reports
			// that no application login was used.
			if(await existing.ExecuteScalarAsync(token)is null)
				return new NavigationCounterResult("0",ApplicationLoginWasUsed: false);
			string counter=$"SELECT c.`{SourceMenuCounter.CounterName}` "+
				$"FROM {updateTable} AS c WHERE BINARY c.id=CONVERT(@navigationListIdentifier USING utf8mb4) AND "+
				$"BINARY c.`{SourceMenuCounter.CounterName}`=CONVERT({NavigationCounterView.SqlParameter} USING "+
				"utf8mb4) AND ("+NavigationCounterView.UpdatePredicateSql(item.Table)+")";
			string update=$"UPDATE {updateTable} AS c SET c.`{SourceMenuCounter.CounterName}`={NavigationCounterView.SqlParameter} "+
				$"WHERE BINARY c.id=CONVERT(@navigationListIdentifier USING utf8mb4) AND "+
				$"BINARY c.`{SourceMenuCounter.CounterName}`=CONVERT({NavigationCounterView.SqlParameter} USING "+
				"utf8mb4) AND ("+NavigationCounterView.UpdatePredicateSql(item.Table)+")";
			using DbCommand rule=CreateCommand(connection,transaction,
				string.Join(";",item.DokRules.Select(p=>p.Expression+";"+NavigationCounterView.Condition)));
			await NavigationCounterView.RunAsync(configuration,this,connection,transaction,info,rule,
				script,license,runtime,"XML.Logika("+QuotedLiteral(item.DokFormName??item.Caption)+")",request.Login,token);
			if(NavigationCounterView.ClearSql(item.Table) is {} sourceClear)
			{
				using DbCommand clear=CreateCommand(connection,transaction,sourceClear);
				await NavigationCounterView.RunAsync(configuration,this,connection,transaction,info,clear,
					script,license,runtime,"XML.Eval("+QuotedLiteral("CounterClearCode")+")",request.Login,token);
			}
			await using DbCommand currentCommand=CreateCommand(connection,transaction,counter);
			BusinessDb.AddWithValue(currentCommand.Parameters,"@navigationListIdentifier",request.Identifier);
			NavigationCounterView.BindComparisonParameters(currentCommand,request.Login,request.User,
				request.GuardCode,request.OriginalGuardCode);
			for(int index=0;index<values.Count;index++)
				NavigationCounterView.BindValue(currentCommand,index,values[index],
					string.Compare(comparators[index]?.ToString(),">",StringComparison.Ordinal)>0);
			await using DbDataReader current=await currentCommand.ExecuteReaderAsync(token);
			if(!await current.ReadAsync(token))
				return new NavigationCounterResult("0",ApplicationLoginWasUsed: true);
			if(await current.ReadAsync(token))throw new ApiException(500,
				"display_counter_ambiguous","Bieżący stan licznika nie pozostał jednoznaczny.",null);
			string identity=SourceMenuCounter.CheckpointIdentity(updateTable,item.Table,request.Identifier,
				request.User,ReadValues());
			string currentIdentity=SourceMenuCounter.CheckpointIdentity(updateTable,item.Table,
				LoginText(current.GetValue(0)),LoginText(current.GetValue(1)),ReadValues());
			List<object?> ReadValues()
			{
				List<object?> result=[];
				for(int index=0;index<SourceMenuCounter.CheckpointColumns.Length;index++)
					result.Add(current.GetValue(index+2));
				return result;
			}
			// If the stored payload no longer matches the request's checkpoint, nothing is updated
			// and null is returned.
			if(!SourceMenuCounter.PayloadsEqual(SourceMenuCounter.PayloadFields(identity),
					SourceMenuCounter.PayloadFields(currentIdentity)))return null;
			// The reader must be closed before the UPDATE runs on the same connection.
			await current.DisposeAsync();
			await using DbCommand updateCommand=CreateCommand(connection,transaction,update);
			BusinessDb.AddWithValue(updateCommand.Parameters,NavigationCounterView.SqlParameter,
				SourceMenuCounter.ResetValue);
			BusinessDb.AddWithValue(updateCommand.Parameters,"@navigationListIdentifier",request.Identifier);
			int updated=await updateCommand.ExecuteNonQueryAsync(token);
			// More than one updated row raises an error; exactly one returns the reset value, and
			// none returns "0".
			if(updated>1)throw new ApiException(500,"display_counter_ambiguous",
				"Bieżący stan licznika nie pozostał jednoznaczny.",null);
			return new(updated==1?SourceMenuCounter.ResetValue:"0",
				ApplicationLoginWasUsed:true);
		},logOperation:true,ct);
}
