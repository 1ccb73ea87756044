using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;
using MySqlConnector;
namespace RalroRen.Web.Database;
public sealed partial class DatabaseSession : IAsyncDisposable {
	internal Task<SourceGanttPage> ReadSourceGanttAsync(Func<SourceGanttOrigin> current, SourceGanttRead request, CancellationToken ct) => ReadAsync(async (c, tx, info, token) => {
		// Paging and search are validated before any database work, and event pages are capped at
		// 200 here against 100 for resources.
		GanttPage(request.Offset, request.Limit, request.Search, 200);
		if (request.Resource is { Length: > 0 }) GanttResourceId(request.Resource);
		var access = await AuthorizeSourceGanttAsync(c, tx, info, current, request.Scope, request.Fingerprint, token);
		var source = access.Origin.Definition;
		var bound = source.BindEvents(request.From, request.To, access.State.LoginIdentity);
		bound = access.RestrictRows(bound);
		// This is an overlap test. An event is kept when it starts before the window end and ends
		// at or after the window start, so events spanning the whole window are included.
		var table = GanttTableReference(bound.Sql, source.Table); string where = $"{Identifier(table)}.{Identifier(source.StartField)}<@ganttWindowTo AND {Identifier(table)}.{Identifier(source.EndField)}>=@ganttWindowFrom";
		var parameters = bound.Parameters.Concat([("@ganttWindowFrom", request.From), ("@ganttWindowTo", request.To)]).ToList();
		string? resource = GanttResultExpression(access, source.RelationField, bound.Sql);
		if (request.Resource is { Length: > 0 }) {
			// Filtering by resource needs an SQL expression for the relation field. When none can
			// be resolved, the call fails instead of filtering on the wrong column.
			if (resource is null) throw SourceGanttDefinition.Bad($"Filtr zasobu wymaga jednoznacznej projekcji pola {source.RelationField}.");
			where += $" AND ({resource})=@ganttSelectedResource"; parameters.Add(("@ganttSelectedResource", GanttResourceId(request.Resource)));
		}
		if (request.Search.Length > 0) {
			where += $" AND ({GanttTitleExpression(access, bound.Sql, parameters)}) COLLATE utf8mb4_unicode_ci LIKE @ganttTitleSearch ESCAPE '='";
			parameters.Add(("@ganttTitleSearch", GanttSearch(request.Search)));
		}
		string pageSql = SourceReadTableQuery.AddWhere(bound.Sql, where);
		if (!SourceReadTableQuery.TopLevel(pageSql).Any(part => part.Text == "ORDER")) {
			var order = SourceReadTableQuery.TopLevel(pageSql).FirstOrDefault(part => part.Text == "LIMIT");
			int insert = order.Text is null ? pageSql.Length : order.Position;
			// When the source SQL has no top-level ORDER BY, one is spliced in before any
			// top-level LIMIT, or at the end, so that offset paging stays stable: start time
			// first, then `id` as a tie-break, then the resource expression when it is known.
			pageSql = pageSql[..insert] + $" ORDER BY {Identifier(table)}.{Identifier(source.StartField)}," + $"{Identifier(table)}.`id`" + (resource is null ? "" : $",({resource})") + " " + pageSql[insert..];
		}
		bound = GanttPageSql(new SourceSqlBoundCommand(pageSql, parameters), request.Offset, request.Limit, "g5_gantt_events");
		// Only template fields and the fixed event columns may be read. A name qualified with the
		// source table is also allowed in its bare form, for example "rez.title" with table "rez"
		// adds "title".
		var allowed = SourceCalendarTemplate.Fields(source.EventTemplate).Concat(["id", source.StartField, source.EndField, source.RelationField, "event_color"]).SelectMany(name => name.StartsWith($"{source.Table}.", StringComparison.OrdinalIgnoreCase) ? new[] { name, name[(source.Table.Length + 1)..] } : [name]).ToHashSet(StringComparer.OrdinalIgnoreCase);
		// One row beyond the page is fetched so that a count above Limit signals a further page
		// without a separate COUNT query.
		var rows = await GanttRows(c, tx, bound, request.Limit + 1, allowed, token);
		var events = new List<SourceGanttEvent>();
		foreach (var row in rows.Take(request.Limit)) {
			string id = GanttId(GanttCell(row, "id", source.Table));
			string raw = GanttCell(row, source.RelationField, source.Table);
			string owner = raw.Length == 0 ? "" : GanttResourceId(raw);
			var from = SourceCalendarQuery.DateValue(GanttCell(row, source.StartField, source.Table), SourceCalendarDateStorage.DateTime);
			var to = SourceCalendarQuery.DateValue(GanttCell(row, source.EndField, source.Table), SourceCalendarDateStorage.DateTime);
			// An event whose start or end cannot be read as a date aborts the whole page rather
			// than being skipped.
			if (from is null || to is null) throw SourceGanttDefinition.Bad($"Zdarzenie {id} ma pusty termin.");
			string text = SourceCalendarTemplate.Render(source.EventTemplate, row, source.Table).Trim();
			// Rows are checked against the requested resource again after normalising both sides
			// with GanttResourceId, so only events whose owner matches exactly are returned, even
			// though the SQL already filtered on it.
			if (request.Resource is not { Length: > 0 } || GanttResourceId(request.Resource) == owner)
				events.Add(new(id, owner, text, from.Value.ToString("yyyy-MM-ddTHH:mm:ss.ffffff", CultureInfo.InvariantCulture), to.Value.ToString("yyyy-MM-ddTHH:mm:ss.ffffff", CultureInfo.InvariantCulture), row.GetValueOrDefault("event_color")));
		}
		// Runs after all reads so that a definition revision that changed during the query makes
		// the call fail instead of returning data built from a stale definition.
		GanttUnchanged(current, access);
		// The next offset advances by the number of events actually returned, for example offset
		// 40, limit 20 and 21 rows fetched gives 60 and more = true.
		return new(access.Origin.Revision, events, request.Offset + Math.Min(rows.Count, request.Limit), rows.Count > request.Limit);
	}, ct, false);
	internal Task<SourceGanttResources> ReadSourceGanttResourcesAsync(Func<SourceGanttOrigin> current, SourceGanttResourceRead request, CancellationToken ct) => ReadAsync(async (c, tx, info, token) => {
		GanttPage(request.Offset, request.Limit, request.Search, 100);
		var access = await AuthorizeSourceGanttAsync(c, tx, info, current, request.Scope, request.Fingerprint, token);
		var source = access.Origin.Definition;
		var resourceSql = source.ResourceQuery.Bind("0", access.State);
		if (request.Search.Length > 0) {
			var limit = SourceReadTableQuery.TopLevel(resourceSql.Sql).FirstOrDefault(part => part.Text == "LIMIT");
			// This probe runs the resource query with any top-level LIMIT stripped and LIMIT 0
			// appended, only to learn its output column names, so that search concatenates only
			// columns that really exist.
			var probe = CreateCommand(c, tx, (limit.Text is null ? resourceSql.Sql : resourceSql.Sql[..limit.Position]) + " LIMIT 0");
			try {
				foreach (var param in resourceSql.Parameters) BusinessDb.AddWithValue(probe.Parameters, param.Name, (object?)param.Value ?? DBNull.Value);
				var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				await using (var lease = await MySqlReadLease.OpenAsync(probe, token, "MariaDB/MySQL")) for (int column = 0; column < lease.Reader.FieldCount; column++) columns.Add(lease.Reader.GetName(column));
				string[] searchable = source.ResourceTitles.Select(source.ResourceOutput).Prepend(source.ResourceId).Where(columns.Contains).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
				if (searchable.Length == 0) throw SourceGanttDefinition.Bad("Źródło zasobów nie zwróciło pól do wyszukiwania.");
				string concat = string.Join(',', searchable.Select(field => $"CAST({QuoteIdentifier(field)} AS CHAR CHARACTER SET utf8mb4)"));
				string condition = $"CONCAT_WS(' ',{concat}) COLLATE utf8mb4_unicode_ci LIKE @ganttResourceSearch ESCAPE '='";
				var parts = SourceReadTableQuery.TopLevel(resourceSql.Sql); string wrapped;
				// A query with a top-level LIMIT or UNION cannot take a HAVING clause directly, so
				// it is wrapped as a derived table and filtered with WHERE.
				if (parts.Any(part => part.Text is "LIMIT" or "UNION")) wrapped = $"SELECT * FROM ({resourceSql.Sql}) AS g5_gantt_resources WHERE {condition} ORDER BY {QuoteIdentifier(source.ResourceId)}";
				else {
					var having = parts.FirstOrDefault(part => part.Text == "HAVING");
					var order = parts.FirstOrDefault(part => part.Text == "ORDER");
					int insert = order.Text is null ? resourceSql.Sql.Length : order.Position;
					// Without HAVING, the condition goes in just before ORDER BY or at the end.
					// With HAVING, the text after the 6-character keyword is parenthesised and
					// ANDed with the search condition, so the original HAVING keeps its grouping.
					wrapped = having.Text is null ? resourceSql.Sql[..insert] + $" HAVING {condition} " + resourceSql.Sql[insert..]
						: resourceSql.Sql[..(having.Position + 6)] + $" ({resourceSql.Sql[(having.Position + 6)..insert]}) AND ({condition}) " + resourceSql.Sql[insert..];
				}
				resourceSql = new(wrapped, resourceSql.Parameters.Concat([("@ganttResourceSearch", GanttSearch(request.Search))]).ToArray());
			} finally { await probe.DisposeAsync(); }
		}
		var allowed = source.ResourceTitles.Append(source.ResourceId).SelectMany(name => new[] { name, source.ResourceOutput(name), $"{source.ResourceTable}.{name}" }).ToHashSet(StringComparer.OrdinalIgnoreCase);
		var rows = await GanttRows(c, tx, GanttPageSql(resourceSql, request.Offset, request.Limit, "g5_gantt_resource_page"), request.Limit + 1, allowed, token);
		var resources = rows.Take(request.Limit).Select(row => new SourceCalendarChoice(GanttResourceId(GanttCell(row, source.ResourceId, source.ResourceTable)), source.ResourceTitle(row))).ToArray();
		GanttUnchanged(current, access);
		return new(access.Origin.Revision, resources, request.Offset + Math.Min(rows.Count, request.Limit), rows.Count > request.Limit);
	}, ct, false);
	private static bool GanttCanCreate(AuthorizedGantt access) => access.Role == (int)ApplicationUserRole.Administrator && !access.License.ReadOnly && access.Origin.Definition.Form.Inline && access.Origin.Item.Actions.Contains("add", StringComparer.Ordinal);
	private static string GanttCreateOrigin(AuthorizedGantt access) => $"{access.Origin.Item.Module}/{access.Origin.Item.Menu}/{access.Origin.Item.Name}/{access.Origin.Revision}";
	private async Task<Dictionary<string, UtilityColumn>?> RequireGanttCreateAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info, AuthorizedGantt access, CancellationToken ct) {
		if (!GanttCanCreate(access)) throw new ApiException(403, "gantt_create_forbidden", "Ten harmonogram nie udostępnia dodawania przez formularz rezerwacji.");
		var source = access.Origin.Definition;
		if (!await CheckPascalPermissionAsync(c, tx, info, 1, source.Table, "0", ct)) throw new ApiException(403, "gantt_create_forbidden", $"Brak prawa dodawania do tabeli {source.Table}.");
		var child = source.ChildForm;
		if (child is null) return null;
		await RequireTableAllowedAsync(child.Table, ct, true);
		// The child table must differ from the reservation table and need a parent field distinct
		// from the resource field. Insert permission on it is checked separately.
		bool rejected = child.Table == source.Table || child.ParentField is null || child.ParentField == source.RelationField || !await CheckPascalPermissionAsync(c, tx, info, 1, child.Table, "0", ct);
		if (rejected) throw new ApiException(403, "gantt_create_child", "Brak dozwolonej tabeli lub relacji pozycji rezerwacji.");
		var schema = await ReadUtilityColumnsAsync(c, tx, info.Database, child.Table, ct);
		// The child schema must hold both the document link and the resource column, because each
		// item row carries both.
		if (!schema.ContainsKey(child.ParentField!) || !schema.ContainsKey(source.RelationField)) throw SourceGanttDefinition.Bad($"Pozycja wymaga kolumn powiązania dokumentu i zasobu w tabeli {child.Table}.");
		return schema;
	}
	private static bool GanttExcluded(SourceGanttFormField field) => field.Attributes.GetValueOrDefault("exclude") == "true";
	private static bool GanttVisible(SourceGanttFormField field) => field.Attributes.GetValueOrDefault("visible") != "false";
	private static string GanttValue(SourceGanttFormField field) => field.Attributes.GetValueOrDefault("value", "");
	private static SourceGanttCreateField[] GanttCreateFields(AuthorizedGantt access, Dictionary<string, UtilityColumn>? childSchema) {
		var source = access.Origin.Definition;
		var reserved = new HashSet<string>(["id", source.StartField, source.EndField, source.RelationField, "add_id_users", "add_time", "modyf_id_users", "modyf_time", "id_oddzial"], StringComparer.OrdinalIgnoreCase);
		// With no child form, the reservation row itself must store the resource.
		if (source.ChildForm is null && !access.Schema.ContainsKey(source.RelationField)) throw SourceGanttDefinition.Bad($"Tabela rezerwacji nie zawiera pola zasobu {source.RelationField}.");
		var fields = new List<SourceGanttCreateField>();
		foreach (var field in source.Form.Fields) {
			// Reserved columns, conditional "if…" attributes and option lists have no adapter in
			// this form, so the definition is rejected instead of silently dropping such a field.
			if (reserved.Contains(field.Name) || field.Attributes.Keys.Any(key => key.StartsWith("if", StringComparison.Ordinal)) || field.Options.Count > 0) throw SourceGanttDefinition.Bad($"Formularz dodawania wymaga adaptera dla pola {field.Name}.");
			if (!GanttExcluded(field) && !access.Schema.ContainsKey(field.Name)) throw SourceGanttDefinition.Bad($"Brakuje fizycznej kolumny rezerwacji {field.Name}.");
			if (!GanttVisible(field)) continue;
			// An excluded field takes its type from the child field whose value is CopyGanttInput
			// followed by the field name, because that is where its input is stored.
			var input = GanttExcluded(field) ? source.ChildForm?.Fields.FirstOrDefault(child => GanttValue(child) == CopyGanttInput + field.Name) : null;
			string? type = input is null ? access.Schema.GetValueOrDefault(field.Name)?.Type : childSchema?.GetValueOrDefault(input.Name)?.Type;
			fields.Add(new(field.Name, field.Attributes.GetValueOrDefault("caption", field.Name), GanttNumber(type), type is "text" or "mediumtext" or "longtext" or "blob" or "mediumblob" or "longblob"));
		}
		if (source.ChildForm is { } child) foreach (var field in child.Fields) {
				string input = GanttValue(field);
				// Each child field must be a real, non-reserved, unconditional column without
				// options. A copy reference must name a field that is visible in the form.
				if (!reserved.Contains(field.Name) && field.Name != child.ParentField && childSchema!.ContainsKey(field.Name) && !field.Attributes.Keys.Any(key => key.StartsWith("if", StringComparison.Ordinal)) && field.Options.Count == 0 && (!input.StartsWith(CopyGanttInput, StringComparison.Ordinal) || fields.Any(entry => entry.Name == input[CopyGanttInput.Length..]))) continue;
				throw SourceGanttDefinition.Bad($"Niepoprawne pole pozycji rezerwacji {field.Name}.");
			}
		return [.. fields];
	}
	internal Task<SourceGanttCreateOptions> PrepareGanttCreateAsync(Func<SourceGanttOrigin> current, string scope, string? fingerprint, CancellationToken ct) => ReadAsync<SourceGanttCreateOptions>(async (c, tx, info, token) => {
		var access = await AuthorizeSourceGanttAsync(c, tx, info, current, scope, fingerprint, token);
		var childSchema = await RequireGanttCreateAsync(c, tx, info, access, token);
		var fields = GanttCreateFields(access, childSchema);
		GanttUnchanged(current, access);
		// A create operation token is issued only after every check passes. It is bound to the
		// scope and to module/menu/name/revision.
		return new(_ganttCreateOperations.Issue(scope, GanttCreateOrigin(access)), fields);
	}, ct, false);
}
