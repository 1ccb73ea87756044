/*
 * Serves the resource planner: it reads a day's page of resources and their events, checks write
 * rights, issues operation tokens and guards planner forms. Each public entry point authorizes the
 * request's scope and fingerprint through AuthorizeResourcePlanner. It finishes by comparing
 * current().Revision with the revision it authorized against, and throws ChangedResourcePlanner
 * when they differ. Tokens issued through IssueResourceOperation are redeemed from the same
 * per-session store by FormIntent when a new event's form is prepared or opened. Event versions
 * are SHA-256 hex strings computed in SQL by ResourceVersionSql, which clients can send back as
 * the version they expect.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
	/// <summary>The one-use operation tokens of the resource planner, per session.</summary>
	private readonly SourceResourcePlannerOperations _resourcePlannerOperations = new();
	/// <summary>The row key under which a planner event's physical version is read.</summary>
	private const string ResourceVersionColumn = "ResourcePlannerVersion";

	/// <summary>
	/// Builds one planner page for a day. Resources are paged first by
	/// ResourceOffset/ResourceLimit, then only those resources' events are paged by Offset/Limit.
	/// The page carries the next offsets, has-more flags for both lists, and a token fingerprinting
	/// the resource list.
	/// </summary>
	internal Task<SourceResourcePlannerPage> ReadResourcePlannerAsync(
		Func<SourceResourcePlannerOrigin> current,SourceResourcePlannerRead request,CancellationToken ct)=>ReadAsync(async(c,tx,info,token)=>{
			// Limits must be 1..200, offsets 0..100000 and the year 1901..9998, the same year
			// range ResourceDay enforces.
			if(request.Limit<1||request.Limit>200||request.ResourceLimit<1||request.ResourceLimit>200||
				request.Offset<0||request.Offset>100000||request.ResourceOffset<0||request.ResourceOffset>100000||
				request.Day.Year<1901||request.Day.Year>9998||string.IsNullOrEmpty(request.Fingerprint)||
				string.IsNullOrEmpty(request.Scope))
				throw SourceResourcePlannerDefinition.Bad("Niepoprawny dzień, kontekst lub zakres strony planera.");
			var access=await AuthorizeResourcePlanner(c,tx,info,current,request.Scope,request.Fingerprint,token);
			using var diagnostic=XmlDiagnosticContext.Bind(access.Origin.Item.XmlSource);
			var source=access.Origin.Definition;
			var day=request.Day.ToDateTime(TimeOnly.MinValue);
			// The day is read as UTC, running from midnight to the next midnight, so end minus
			// start is always 86400 seconds.
			var start=new DateTimeOffset(DateTime.SpecifyKind(day,DateTimeKind.Utc)).ToUnixTimeSeconds();
			var end=new DateTimeOffset(DateTime.SpecifyKind(day.AddDays(1),DateTimeKind.Utc)).ToUnixTimeSeconds();
			// An empty planner definition yields an empty page carrying its message, and no query
			// runs.
			if(ResourcePlannerEmpty(source) is{}empty)
				return new SourceResourcePlannerPage(access.Origin.Revision,request.Day,Array.Empty<SourceCalendarChoice>(),Array.Empty<SourceResourcePlannerEvent>(),0,false,0,false,"",empty);
			var resourceQuery=source.Resources.Query;
			var boundResources=new SourceSqlBoundCommand(resourceQuery.Source.Sql,resourceQuery.Bind(start,end));
			// Projection is checked twice: first with no fields, then, once the real result
			// columns are known, with the fields actually read.
			await RequireResourceProjection(c,tx,info,resourceQuery,[],token);
			var columns=await ResourceResultColumns(c,tx,boundResources,token);
			// The first result column is taken as the resource ID. Label fields are kept only if
			// the query really returns them, compared case-insensitively.
			var identity=columns[0];
			var needed=new[]{identity}.Concat(source.ResourceLabelFields.Where(field=>columns.Contains(field,StringComparer.OrdinalIgnoreCase)))
				.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
			await RequireResourceProjection(c,tx,info,resourceQuery,needed,token);
			// The flag after the token is true only when the resource SQL has no top-level ORDER
			// clause of its own.
			var resourceRows=await ResourcePageRows(c,tx,boundResources,needed,request.ResourceOffset,request.ResourceLimit,null,[],token,
				!SourceReadTableQuery.TopLevel(boundResources.Sql).Any(part=>part.Item1=="ORDER"),null);
			// Rows beyond ResourceLimit are dropped here. Their presence is what sets the resource
			// has-more flag in the returned page.
			var resources=resourceRows.Take(request.ResourceLimit).Select(row=>new SourceCalendarChoice(ResourceIdentity(row[identity]),source.ResourceTitle(row))).ToArray();
			if(resources.Select(row=>row.Id).Distinct().Count()!=resources.Length)throw SourceResourcePlannerDefinition.Bad("Zapytanie zasobów zwróciło ten sam ID więcej niż raz.");
			// A later event page (Offset>0) must present the same resource token. Otherwise its
			// event offset would count over a different set of resources, and the call fails with
			// 409.
			var resourceToken=ResourcePlannerToken(resources);
			if(request.Offset>0&&request.ResourceToken!=resourceToken)throw new ApiException(409,"resource_planner_page_changed","Lista zasobów zmieniła się. Wczytaj jej stronę ponownie.");
			var events=new List<SourceResourcePlannerEvent>();var more=false;
			// With no resources on this page, no event query runs, so events stays empty and more
			// stays false.
			if(resources.Length>0){
				var query=source.Events;
				await RequireResourceProjection(c,tx,info,query,[source.IdField,source.StartField,source.EndField,source.ParentField,source.DescriptionField],token);
				var bound=ResourcePlannerRows(access,new SourceSqlBoundCommand(query.Source.Sql,query.Bind(start,end)));
				var eventColumns=await ResourceResultColumns(c,tx,bound,token);
				var projected=new[]{source.IdField,source.StartField,source.EndField,source.ParentField}
					.Concat(source.DescriptionField.Length==0?[]:new[]{source.DescriptionField})
					.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
				foreach(var field in projected)
					if(!eventColumns.Contains(field,StringComparer.OrdinalIgnoreCase))
						throw SourceResourcePlannerDefinition.Bad("Wynik zapytania zdarzeń nie zawiera pola "+field+".");
				// Each resource ID becomes its own parameter (@rpResource0, @rpResource1, …), so
				// IDs never enter the SQL text.
				var eventParameters=resources.Select((row,index)=>($"@rpResource{index}",(object)row.Id)).ToArray();
				// Keeps events overlapping the day: starting before the next midnight and ending
				// at or after midnight, so an event ending exactly at the day's start is included.
				var where="rp_data."+ResourceOutput(source.ParentField)+" IN ("+string.Join(',',eventParameters.Select(p=>p.Item1))+
					") AND rp_data."+ResourceOutput(source.StartField)+"<@rpDayEnd AND rp_data."+ResourceOutput(source.EndField)+">=@rpDayStart";
				// A correlated subquery recomputes the version from the physical table row whose
				// id equals the event's output id, not from the possibly joined query output.
				var physicalVersion="(SELECT "+ResourceVersionSql(access,"rp_version")+" FROM "+Qualified(info.Database,source.Table)+
					" rp_version WHERE rp_version."+Identifier(source.IdField)+"=rp_data."+ResourceOutput(source.IdField)+")";
				var projectedEvents=await ResourcePageRows(c,tx,bound,projected,request.Offset,request.Limit,where,eventParameters.Concat(new (string,object)[]{("@rpDayEnd",end),("@rpDayStart",start)}).ToArray(),token,true,
					physicalVersion);
				// more is set when more than Limit rows came back; only the first Limit become
				// events.
				more=projectedEvents.Count>request.Limit;
				var seen=new HashSet<string>(StringComparer.Ordinal);
				foreach(var row in projectedEvents.Take(request.Limit)){
					var eventId=ResourceIdentity(row[source.IdField]);
					var parent=ResourceIdentity(row[source.ParentField]);
					if(!seen.Add(eventId))throw SourceResourcePlannerDefinition.Bad("Zapytanie zdarzeń zwróciło ten sam ID więcej niż raz: "+eventId+".");
					// A missing value is passed as an empty string. The check below rejects any
					// unparsed or reversed interval, while end equal to start is allowed.
					var eventStart=SourceCalendarQuery.DateValue(row[source.StartField]??"",SourceCalendarDateStorage.Unix);
					var eventEnd=SourceCalendarQuery.DateValue(row[source.EndField]??"",SourceCalendarDateStorage.Unix);
					if(eventStart is null||eventEnd is null||eventEnd<eventStart)throw SourceResourcePlannerDefinition.Bad("Zdarzenie "+eventId+" zawiera niepoprawny przedział czasu Unix.");
					var description=source.DescriptionField.Length==0?"":row[source.DescriptionField]??"";
					// The version must be 64 characters long, the hex length of the SHA2(...,256)
					// built by ResourceVersionSql.
					var version=row[ResourceVersionColumn];if(version is not{Length:64})throw SourceResourcePlannerDefinition.Bad("Nie można odczytać fizycznej wersji zdarzenia "+eventId+".");
					// The description fills both of the first two text slots, and times are
					// formatted without an offset in the invariant culture.
					events.Add(new SourceResourcePlannerEvent(eventId,description,description,
						eventStart.Value.ToString("yyyy-MM-dd'T'HH:mm:ss",CultureInfo.InvariantCulture),
						eventEnd.Value.ToString("yyyy-MM-dd'T'HH:mm:ss",CultureInfo.InvariantCulture),"",parent,version));
				}
			}
			// This check runs after all reads, so a definition change during the queries is
			// reported instead of returning rows built from the old definition.
			if(current().Revision!=access.Origin.Revision)throw ChangedResourcePlanner();
			// The next offsets advance by the events and resources actually returned, not by the
			// limits requested.
			return new SourceResourcePlannerPage(
				access.Origin.Revision,request.Day,resources,events,request.Offset+events.Count,more,
				request.ResourceOffset+resources.Length,resourceRows.Count>request.ResourceLimit,resourceToken,null);
		},ct);

	/// <summary>
	/// Confirms that the caller could write now: authorized scope, write rights, a non-empty
	/// planner and an unchanged revision. It returns true or throws.
	/// </summary>
	internal async Task<bool>AuthorizeResourcePlannerActionAsync(
		Func<SourceResourcePlannerOrigin> current,string scope,string fingerprint,CancellationToken ct)=>
		await ReadAsync(async(c,tx,info,token)=>{
			var access=await AuthorizeResourcePlanner(c,tx,info,current,scope,fingerprint,token);
			RequireResourceWrite(access);
			if(current().Revision!=access.Origin.Revision)throw ChangedResourcePlanner();
			return true;
		},ct);

	/// <summary>
	/// Vets SQL text from a planner callback and returns it unchanged once the checks pass. Only a
	/// source SELECT is accepted. Every table must pass RequireTableAllowedAsync, and each table
	/// except dk_users also needs read access; dk_users is passed there with the flag false.
	/// </summary>
	internal async Task<string>ResourcePlannerCallbackReadAsync(
		DbConnection c,DbTransaction tx,ConnectionInfo info,string sql,CancellationToken ct){
		var query=SourceResourcePlannerQuery.Read(sql,false)??
			throw SourceResourcePlannerDefinition.Bad("Callback planera wymaga źródłowego SELECT.");
		foreach(var table in query.Source.Tables){
			var directory=table.Equals("dk_users",StringComparison.OrdinalIgnoreCase);
			await RequireTableAllowedAsync(table,ct,!directory);
			if(!directory)RequireTableReadAccess(table);
		}
		// Projection is checked first with no fields, then with every column the query returns,
		// probed without parameters.
		await RequireResourceProjection(c,tx,info,query,[],ct);
		var columns=await ResourceResultColumns(c,tx,new(query.Source.Sql,[]),ct);
		await RequireResourceProjection(c,tx,info,query,columns,ct);
		return query.Source.Sql;
	}

	/// <summary>
	/// Checks that a planner form may open and returns its target. RecordId "0" means a new event:
	/// it needs write rights and a redeemed token whose selection matches this day, module, table
	/// and variant, with a resource valid for the day. Any other ID must name a planner event on
	/// that day. If expectedVersion is given, it must equal the current version ignoring case, or
	/// the call fails with 409.
	/// </summary>
	internal Task<SourceResourcePlannerFormTarget>PrepareResourcePlannerFormAsync(
		Func<SourceResourcePlannerOrigin> current,SourceResourcePlannerFormBinding binding,string? expectedVersion,CancellationToken ct)=>ReadAsync(async(c,tx,info,token)=>{
			var access=await AuthorizeResourcePlanner(c,tx,info,current,binding.Scope,binding.Fingerprint,token);
			RequireResourceIdentityProjection(access);
			var source=access.Origin.Definition;var day=ResourceDay(binding.Day);
			SourceResourcePlannerFormIntent? intent=null;
			if(binding.RecordId=="0"){
				RequireResourceWrite(access);
				intent=_resourcePlannerOperations.FormIntent(binding.OperationToken??"",binding.Scope,ResourceOperationOrigin(access));
				if(DateOnly.FromDateTime(intent.Selection.Start)!=binding.Day||intent.Module!=source.Module||intent.Table!=source.Table||
					intent.Variant!=source.Variant)throw SourceResourcePlannerDefinition.Bad("Formularz nie odpowiada zatwierdzonemu wyborowi planera.");
				await RequireResourceChoice(c,tx,info,access,intent.Selection.Resource,day.From,day.To,token);
			}else{
				// The return value is unused; only ResourceIdentity's handling of the ID matters
				// here.
				ResourceIdentity(binding.RecordId);
				// Tokens belong only to new events, so an edit carrying one is rejected.
				if(binding.OperationToken is not null)throw SourceResourcePlannerDefinition.Bad("Istniejące zdarzenie nie wymaga tokena nowego formularza.");
				await RequireResourceEvent(c,tx,info,access,binding.RecordId,day.From,day.To,token);
				var snapshot=await ResourceSnapshotAsync(c,tx,info,access,binding.RecordId,token,false);
				if(expectedVersion is not null&&!snapshot.Version.Equals(expectedVersion,StringComparison.OrdinalIgnoreCase))
					throw new ApiException(409,"resource_planner_version","Zdarzenie zmieniło się przed otwarciem formularza. Odśwież planer.");
			}
			if(current().Revision!=access.Origin.Revision)throw ChangedResourcePlanner();
			// The read-only flag mirrors RequireResourceWrite: any non-zero role or a read-only
			// license.
			return new SourceResourcePlannerFormTarget(access.Origin,binding.RecordId,access.Role!=0||access.License.ReadOnly,intent);
		},ct);

	/// <summary>
	/// Re-checks a form binding against a concrete table and record inside the caller's
	/// transaction. With write set, the application user check, write rights and the Pascal
	/// permission (1 for a new record, 2 for an existing one) must all pass. The token is redeemed
	/// only when opening a new, non-repeated form; other new-record calls just require
	/// binding.RecordId to be "0".
	/// </summary>
	internal async Task RequireResourcePlannerFormAsync(
		DbConnection c,DbTransaction tx,ConnectionInfo info,Func<SourceResourcePlannerOrigin> current,
		SourceResourcePlannerFormBinding binding,string table,string id,CancellationToken ct,
		bool write,bool opening=false){
		// This runs before authorization and only when an application session exists; any non-zero
		// result is refused with 403.
		if(write&&_applicationSession is{}session&&await RequireCurrentApplicationUserAsync(c,tx,info.Database,session.User.Id,ct,true)!=0)
			throw new ApiException(403,"resource_planner_readonly","Bieżące konto nie ma prawa zapisu planera.");
		var access=await AuthorizeResourcePlanner(c,tx,info,current,binding.Scope,binding.Fingerprint,ct);
		RequireResourceIdentityProjection(access);
		var source=access.Origin.Definition;var day=ResourceDay(binding.Day);
		// A binding for an existing record pins both table and ID; a new-record binding pins only
		// the table here.
		if(table!=source.Table||(binding.RecordId!="0"&&id!=binding.RecordId))
			throw new ApiException(403,"resource_planner_form_scope","Formularz nie odpowiada rekordowi źródłowego planera.");
		if(write){
			RequireResourceWrite(access);
			if(binding.ReadOnly||!await CheckPascalPermissionAsync(c,tx,info,id=="0"?1:2,source.Table,id,ct))
				throw new ApiException(403,"resource_planner_readonly","Brak prawa zapisu formularza z planera.");
		}
		if(id=="0"){
			if(binding.RecordId!="0")throw SourceResourcePlannerDefinition.Bad("Nieprawidłowy kontekst nowego zdarzenia.");
			if(opening&&!binding.Repeat){
				var intent=_resourcePlannerOperations.FormIntent(binding.OperationToken??"",binding.Scope,ResourceOperationOrigin(access));
				if(DateOnly.FromDateTime(intent.Selection.Start)!=binding.Day)throw SourceResourcePlannerDefinition.Bad("Wybór pochodzi z innego dnia planera.");
				await RequireResourceChoice(c,tx,info,access,intent.Selection.Resource,day.From,day.To,ct);
			}
		}else{
			ResourceIdentity(id);
			await RequireResourceEvent(c,tx,info,access,id,day.From,day.To,ct);
		}
		if(current().Revision!=access.Origin.Revision)throw ChangedResourcePlanner();
	}

	/// <summary>
	/// The key joins module, menu, name and revision, and goes to both Issue and FormIntent, tying
	/// a token to one definition at one revision.
	/// </summary>
	private static string ResourceOperationOrigin(DatabaseSession.AuthorizedResourcePlanner access)=>
		access.Origin.Definition.Module+"/"+access.Origin.Definition.Menu+"/"+access.Origin.Definition.Name+"/"+access.Origin.Revision;

	private string IssueResourceOperation(DatabaseSession.AuthorizedResourcePlanner access,string scope)=>
		_resourcePlannerOperations.Issue(scope,ResourceOperationOrigin(access));

	/// <summary>
	/// Issues an operation token for the scope after checking write rights, an explicit physical id
	/// projection and the revision.
	/// </summary>
	internal Task<string>ResourcePlannerWriteTokenAsync(
		Func<SourceResourcePlannerOrigin> current,string scope,string fingerprint,CancellationToken ct)=>ReadAsync(async(c,tx,info,token)=>{
			var access=await AuthorizeResourcePlanner(c,tx,info,current,scope,fingerprint,token);
			RequireResourceWrite(access);RequireResourceIdentityProjection(access);
			if(current().Revision!=access.Origin.Revision)throw ChangedResourcePlanner();
			return IssueResourceOperation(access,scope);
		},ct);

	/// <summary>
	/// Only role 0 with a writable license may write. An empty planner also blocks writing, with
	/// its message as the error.
	/// </summary>
	private static void RequireResourceWrite(DatabaseSession.AuthorizedResourcePlanner access){
		if(access.Role!=0||access.License.ReadOnly)
			throw new ApiException(403,"resource_planner_readonly","Brak prawa zapisu w planerze zasobów.");
		if(ResourcePlannerEmpty(access.Origin.Definition) is{}empty)throw SourceResourcePlannerDefinition.Bad(empty);
	}

	/// <summary>
	/// Ensures the events query exposes the source table's physical id. It takes the top-level
	/// projection between SELECT and FROM (Substring(6) assumes the text starts with the six
	/// letters SELECT), drops DISTINCT or ALL, and scans each item. A bare * counts only when one
	/// table is read; reference.* always counts. A simple column whose output is id must be
	/// reference.id, or bare id with one table, else it throws. Unparsed expressions are skipped,
	/// so a computed id leaves found false.
	/// </summary>
	private static void RequireResourceIdentityProjection(DatabaseSession.AuthorizedResourcePlanner access){
		var events=access.Origin.Definition.Events.Source;
		var reference=ResourceReference(events.Sql,access.Origin.Definition.Table);
		var from=SourceReadTableQuery.TopLevel(events.Sql).First(part=>part.Item1=="FROM");
		var projection=events.Sql.Substring(6,from.Item2-6).Trim();
		foreach(var modifier in new[]{"DISTINCT ","ALL "})
			if(projection.StartsWith(modifier,StringComparison.OrdinalIgnoreCase))projection=projection.Substring(modifier.Length).TrimStart();
		var found=false;
		foreach(var part in SourceReadTableQuery.SplitProjection(projection)){
			var item=part.Replace("`","").Trim();
			if(item=="*"&&events.Tables.Count==1||item.Equals(reference+".*",StringComparison.OrdinalIgnoreCase)){found=true;continue;}
			// Matches an optionally qualified identifier with an optional alias, with or without
			// AS. For example, "e.id AS event_id" gives field e.id and output event_id. The 100 ms
			// timeout bounds matching time.
			var match=Regex.Match(item,@"\A(?<field>(?:[A-Za-z_][A-Za-z0-9_]*\.)?[A-Za-z_][A-Za-z0-9_]*)(?:\s+(?:AS\s+)?(?<output>[A-Za-z_][A-Za-z0-9_]*))?\z",
				RegexOptions.IgnoreCase|RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(100));
			if(!match.Success)continue;
			var field=match.Groups["field"].Value;
			var output=match.Groups["output"].Success?match.Groups["output"].Value:field.Split('.').Last();
			if(!output.Equals("id",StringComparison.OrdinalIgnoreCase))continue;
			if(field.Equals(reference+".id",StringComparison.OrdinalIgnoreCase)||field.Equals("id",StringComparison.OrdinalIgnoreCase)&&events.Tables.Count==1)found=true;
			else throw SourceResourcePlannerDefinition.Bad("Wynik id zapytania zdarzeń musi wskazywać fizyczny klucz tabeli "+access.Origin.Definition.Table+", a nie ID złączenia.");
		}
		if(!found)throw SourceResourcePlannerDefinition.Bad("Zapis planera wymaga jawnego fizycznego id tabeli zdarzeń lub jej projekcji alias.*; obliczonego ID nie można zapisywać.");
	}

	/// <summary>
	/// Builds SQL that hashes id, start, end, parent, the optional description and, when the schema
	/// has it, modyf_time. Each column becomes N for NULL, X when longer than 64000 bytes, and
	/// otherwise V plus the SHA-256 of its bytes. The parts are joined with | and hashed again,
	/// giving 64 hex characters. The N marker keeps NULL columns in place, since CONCAT_WS would
	/// skip them. The content of an over-long value does not affect the hash.
	/// </summary>
	private static string ResourceVersionSql(DatabaseSession.AuthorizedResourcePlanner access,string alias){
		var source=access.Origin.Definition;
		var fields=new[]{source.IdField,source.StartField,source.EndField,source.ParentField}
			.Concat(source.DescriptionField.Length==0?Array.Empty<string>():new[]{source.DescriptionField})
			.Concat(access.Schema.ContainsKey("modyf_time")?new[]{"modyf_time"}:Array.Empty<string>())
			.Distinct(StringComparer.OrdinalIgnoreCase);
		return "SHA2(CONCAT_WS('|',"+string.Join(',',fields.Select(field=>{
			var column=Identifier(alias)+"."+Identifier(field);
			return "IF("+column+" IS NULL,'N',IF(OCTET_LENGTH("+column+")>64000,'X',CONCAT('V',SHA2(CAST("+column+" AS BINARY),256))))";
		}))+"),256)";
	}

	/// <summary>
	/// Returns the day's midnight and next-midnight bounds in UTC Unix seconds, 86400 apart,
	/// rejecting years outside 1901..9998 as ReadResourcePlannerAsync does.
	/// </summary>
	private static (long From,long To)ResourceDay(DateOnly day){
		if(day.Year<1901||day.Year>9998)throw SourceResourcePlannerDefinition.Bad("Niepoprawny dzień planera.");
		var start=DateTime.SpecifyKind(day.ToDateTime(TimeOnly.MinValue),DateTimeKind.Utc);
		return(new DateTimeOffset(start).ToUnixTimeSeconds(),new DateTimeOffset(start.AddDays(1)).ToUnixTimeSeconds());
	}
}
