/*
 * Lists and deletes records of a declared navigation list. NativeAsync maps the client's sort,
 * dir, find, m_*, rpp and page parameters onto declared fields, reads one page, runs the harness
 * view check and shapes an anonymous response. DeleteNativeAsync runs DeleteCoreAsync through
 * googleCalendar.ExecuteInDelegatedScopeAsync; that local function fills outer locals (list,
 * definition, scope, grant, markers, pending, ownerColumn, writableFields), which the method reads
 * afterwards to apply the plugin delete. If the delegated run throws, uncommitted deletion markers
 * are cleared before the exception is rethrown.
 */
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Integrations;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    /// <summary>
    /// Errors become Fail results instead of propagating: ApiException, KeyNotFoundException and
    /// ArgumentException pass their message through, and any other exception gets an "Eintrag nicht
    /// verfügbar: " prefix.
    /// </summary>
    public async Task<NativeListResult> NativeAsync(NavigationApiRequest request, string menu, string item, CancellationToken cancellation = default)
    {
        try
        {
            var load = await LoadNativeAsync(request, menu, item, cancellation);
            if (!load.Ok) return NativeListResult.Fail(load.Error ?? "Eintrag nicht gefunden.");
            var list = load.Navigation!;
            // Used whenever the sort parameter names no declared field.
            var defaultSort = ListSortRules.Default(list.Fields);
            // fld/map only for declared fields; raw names from a client never reach SQL.
            NavigationField? Find(string name) => list.Fields.FirstOrDefault(f => f.PhysicalColumn is not null
                && (string.Equals(f.PhysicalColumn, name, StringComparison.OrdinalIgnoreCase) || f.List && string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)));
            // An absent sort parameter is looked up as an empty name.
            var declared = Find(Params.GetValueOrDefault("sort") ?? "");
            // Only "desc", in any case, sorts descending; any other dir value, or none, sorts
            // ascending.
            var sort = declared is null
                ? defaultSort
                : (declared, string.Equals(Params.GetValueOrDefault("dir"), "desc", StringComparison.OrdinalIgnoreCase) ? OrderingDirection.Descending : OrderingDirection.Ascending);
            var filters = new List<ListSearchFilter>();
            // A blank or whitespace-only term adds no filter. Because && binds tighter than ||, a
            // field with External "member_of_group" is searched whether or not it is listed or a
            // string. Every other listed, non-multivalue string field gets a filter with the same
            // term.
            if (Params.GetValueOrDefault("find") is string find && find.Trim() is { Length: > 0 } f)
                filters.AddRange(list.Fields.Where(x => x.List && x.PhysicalCategory == PhysicalTypeCategory.String
                    && x.ColumnKind != FieldColumnKind.Multivalue || x.External is "member_of_group").Select(x => new ListSearchFilter(x, f)));
            // Column filters come as "m_<name>", so "m_status" is resolved through Find as
            // "status".
            foreach (var kv in Params.Where(kv => kv.Key.StartsWith("m_", StringComparison.Ordinal)))
            {
                var field = Find(kv.Key[2..]);
                var value = kv.Value?.Trim();
                // Only plain single-value columns are filterable. Empty values and keys, ids,
                // foreign keys, access-controlled, calendar and dictionary fields, and fields used
                // by a "dict" action, are skipped without error.
                if (field?.PhysicalColumn is not null && !string.IsNullOrWhiteSpace(value)
                    && field.ColumnKind == FieldColumnKind.Single && !field.Multivalue && field.External != "member_of_group"
                    && field.Name != "id" && field.Name != "dateid" && field.Pk is not true && field.ForeignKey is null
                    && field.AccessControl is null && field.CalendarPermission is null && field.Dictionary is null
                    && list.Actions.All(a => a.Type != "dict" || !string.Equals(a.Field, field.Name, StringComparison.OrdinalIgnoreCase)))
                    filters.Add(new ListSearchFilter(field, value));
            }
            // rpp falls back to the list's RecordsPerPage, or 25 when that is null, and page falls
            // back to 1.
            var pagination = new PaginationRequest(Max(Params.GetValueOrDefault("rpp"), list.RecordsPerPage ?? 25), Max(Params.GetValueOrDefault("page"), 1));
            // A total count is requested only for POST calls or when the harness has a visibility
            // scope.
            var needsCount = request.Method == "POST" || load.Context!.Harness.VisibilityScope is not null;
            var page = await load.Context.Data.ReadListAsync(list, new ListReadPlan(pagination, sort, filters, needsCount), cancellation);
            // Rows are materialised once, so ApplyView and the response see the same sequence.
            IReadOnlyList<IReadOnlyDictionary<string, string?>> rows = page.Rows as IReadOnlyList<IReadOnlyDictionary<string, string?>> ?? page.Rows.ToArray();
            // A non-null result from ApplyView withholds the whole list.
            if (load.Context.Harness.ApplyView(rows) is { } withheld) return NativeListResult.Fail(withheld.Error ?? "Liste nicht verfügbar.");
            var visible = page.TotalCount ?? rows.Count;
            // Without a total, this page's row count is used. With TotalCount 53 and rpp 25, 53/25
            // = 2.12 rounds up to 3 pages.
            var totalPages = (int)Math.Ceiling((page.TotalCount ?? rows.Count) / (double)pagination.RecordsPerPage);
            return NativeListResult.Success(new
            {
                list = new { menu = load.Menu!.Name, item = load.Item!.Name, title = list.Title, capabilities = list.Capabilities, actions = list.Actions, fields = list.Fields.Select(f => new { name=f.Name, title=f.Title, type=f.Type, list=f.List, pk=f.Pk is true, columnKind=f.ColumnKind.ToString(), subtable=f.Subtable }) },
                data = new { sort = sort.Field.Name, dir = sort.Direction == OrderingDirection.Descending ? "desc" : "asc", find = Params.GetValueOrDefault("find")?.Trim() ?? "", page = pagination.PageNumber, rpp = pagination.RecordsPerPage, records = visible, rows },
                totpage = totalPages
            });
        }
        catch (Exception ex) when (ex is ApiException or KeyNotFoundException or ArgumentException) { return NativeListResult.Fail(ex.Message); }
        catch (Exception ex) { return NativeListResult.Fail("Eintrag nicht verfügbar: " + ex.Message); }
    }

    public async Task<NavigationDeleteResult> DeleteNativeAsync(string module, string menu, string item, NavigationDeleteRequest request, CancellationToken ct)
    {
        var cp = request.Body;
        // Each entry of "ids" must parse as a long, or the call fails before any database work.
        if (ApiValues.StringArrayValue(cp, "ids").Any(x => !long.TryParse(x, out _))) return NavigationDeleteResult.Fail(DeleteNativeSharedDataUnavailable);
        // These locals are assigned inside DeleteCoreAsync and read after the delegated call
        // returns.
        NavigationItem? list = null; string? definition = null; PendingDelete? pending = null; string? ownerColumn = null; IReadOnlySet<string>? writableFields = null;
        FormSessionScope? scope = null;
        GoogleCalendarDeleteGrant? grant = null;
        var markers = new List<string>();
        // Keeps fields that are present, not read-only and whose column exists on the delete
        // table. It depends on definition, which is set earlier in DeleteCoreAsync.
        void CaptureWritableFields(NavigationItem resolved, IReadOnlySet<string> columns) =>
            writableFields = resolved.Fields.Where(field => field.NativePresent && !field.ReadOnly && field.PhysicalColumn is not null && columns.Contains(definition + "." + field.PhysicalColumn)).Select(field => field.PhysicalColumn!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        void CaptureOwnerColumn(string column) => ownerColumn = column;
        async Task ClearUncommittedDeletionsAsync()
        {
            // Nothing to clear without a grant or markers. After cancellation the cleanup is
            // skipped.
            if (grant is null || markers.Count == 0 || ct.IsCancellationRequested) return;
            // Listed failures are swallowed so the caller's catch can rethrow the original
            // exception.
            try
            {
                await googleCalendar.ClearUncommittedDeletionsAsync(scope!, grant, markers, ct);
            }
            catch (Exception ex) when (ex is ApiException or IOException or UnauthorizedAccessException or OperationCanceledException)
            {
            }
        }
        async Task<NavigationDeleteResult> DeleteCoreAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, FormSessionScope current, CancellationToken cancellation)
        {
            var cp = request.Body;
            var caller = new FormCallerContext(CallerAccessToken: ResolveCallerToken(request.CallerAccessToken));

            var loaded = await info.LoadDeclaredListAsync(module, menu, item); list = loaded;
            // A loop action with LoopType "delete" wins. Otherwise exactly one "del" action must
            // exist, because Single throws on none or several.
            var resolved = list.Actions.FirstOrDefault(action => action.Type == "loop" && action.LoopType == "delete") ?? list.Actions.Single(action => action.Type == "del");
            var deleteDefinition = resolved.LoopType == "delete" ? DeleteDefinition(resolved, list) : new DeleteMacroDefinition([], [], "ID");
            definition = deleteDefinition.Table;
            var data = new RalroRen.Web.Forms.FormDataGateway(info, c, tx);
            var activeScope = await info.LoadActiveScopeForModuleAsync(module);
            scope = await RequireActiveScopeAsync(current);
            // The module's active scope must still match the delegated scope, or the delete is
            // refused.
            if (activeScope != scope.ActiveGroupId) throw new AccessDeniedException("The active delegation scope changed while resolving the request.");
            // Reads the existing columns of the delete table and t_groupuseritem from the current
            // schema, with the access filter off.
            var colsList = await data.ReadListAsync(new(ProtectedCapabilities: ListCapabilities.None, DisableAccessFilter: true), 
                "SELECT TABLE_NAME, COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME IN (@t1, @t2)",
                [DatabaseSqlParameter.Nvarchar("t1", definition), DatabaseSqlParameter.Nvarchar("t2", "t_groupuseritem")], cancellation);
            HashSet<string> columns = [.. colsList.Select(r => r["TABLE_NAME"] + "." + r["COLUMN_NAME"])];
            // Keeps only brace pairs with no braces inside and rejoins them as a JSON array: raw
            // x{"a":1}y gives [{"a":1}]. A missing or non-string value, or a null body, gives [].
            var attachmentRowsJson = "["
                                    + string.Join(",", cp?.GetValueOrDefault("attachment_rows", "[]") is string raw
                                        ? Regex.Matches(raw, @"\{[^{}]*\}")
                                            .Select(match => (match.Value ?? "").Trim())
                                            .Where(value => value.Length > 0)
                                        : Array.Empty<string>())
                                    + "]";
            var optionalUploadFields = new List<string>();
            // Each mapped column must exist on the delete table or be declared with typ "ignored"
            // in its raw XML. Otherwise the request fails with a 409. Both accepted kinds get an
            // upload-rejecting check.
            foreach (var field in list.Fields)
            {
                if (field.PhysicalColumn is null) continue;
                if (columns.Contains(definition + "." + field.PhysicalColumn))
                    optionalUploadFields.Add(field.PhysicalColumn);
                else if (Regex.IsMatch(ModuleDefinitionParser.CollapseBlankLines(field.RawXml).Replace("\r\n", "\n"),
                    @"(?ms)^\s*<pole>\s*(?:(?!^\s*</pole>\s*$).)*?^\s*<typ>\s*<nazwa>\s*ignored\s*</nazwa>\s*</typ>\s*</pole>\s*$"))
                    optionalUploadFields.Add(field.PhysicalColumn);
                else throw new FormRuntimeException("FORM_PHYSICAL_COLUMN_MISSING", 
                    $"Field '{field.RawXml}' maps to missing column '{field.PhysicalColumn}'.", 409);
            }
            var procedure = await info.RenderMacroContentAsync(resolved.DeleteProcedureMacro!);
            var validation = await info.RenderMacroContentAsync(resolved.ValidationMacro!);
            // One script line per such field raises an error if any file was uploaded for it.
            var optionalUploadValidation = string.Concat(optionalUploadFields.Select(field =>
                $"if (ctx.uploadCount('{ApiValues.EscapeJsString(field)}') <> 0) raise 'File upload is not supported for this list.';"));
            var licenseScript = await data.LoadStandaloneScriptAsync("License_ProductLicenseService", cancellation);
            var status = await SharedLicenseStatus(data, licenseScript, cancellation);
            var baseState = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
            {
                [""] = new(StringComparer.OrdinalIgnoreCase) { ["raid"] = status.Raid, ["module"] = module, ["item"] = item, ["ida"] = SharedModuleId(), ["h_desktop_process"] = "true" }
            };
            // At this point grant is only set if an earlier step assigned it. The same markers
            // list is shared so that later cleanup can see it.
            var plugin = await PluginContracts.ResolveAsync(resolved.PluginScript, module, item, resolved.EventName, grant, markers, cancellation);
            // A delete grant is created only for MySQL when the plugin has a plan.
            if (plugin.Plan is not null && info.Provider == DatabaseProvider.MySql)
                grant = await googleCalendar.CreateSourceRecordDeleteGrantAsync(scope, plugin.Plan, cancellation);
            // The script runs the procedure, then validation, then the upload checks, joined by
            // newlines. id binds to the first value of the body's "id".
            var result = await data.ExecuteProcedureAsync(procedure + "\n" + validation + "\n" + optionalUploadValidation,
                p => BindSecureMacros(p, cp, baseState, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                { ["raid"] = status.Raid, ["module"] = module, ["item"] = item, ["ida"] = SharedModuleId(), ["h_desktop_process"] = "true", ["id"] = ApiValues.FirstStringValue(cp, "id"), ["attachment_rows"] = attachmentRowsJson }),
                plugin.Routines, caller, cancellation);
            if (plugin.Plan is not null && result.PluginEvents.Count > 0)
            {
                // Any plugin write outside the plan aborts. The outer catch then clears
                // uncommitted deletions.
                if (result.PluginEvents.Any(evt => !plugin.Plan.AllowsNativeWrite(evt.EventName, evt.Table, evt.Column))) throw new AccessDeniedException("Plugin wrote a column not declared for this delete.");
                if (info.Provider == DatabaseProvider.MySql)
                {
                    if (plugin.Plan.ForbiddenExternalDeleteClearsOwner()?.Column is { } column) CaptureOwnerColumn(column);
                    CaptureWritableFields(list, columns);
                    // The snapshot id prefers the plugin's protected "id" macro instance over the
                    // request's first id.
                    pending = googleCalendar.SnapshotForDelete(scope, plugin.Plan, plugin.Protected?.MacroInstances is { } instances && instances.ContainsKey("id") ? instances["id"] : ApiValues.FirstStringValue(cp, "id"), result.PluginEvents);
                }

                else grant = null;
            }
            return NavigationDeleteResult.Success(BuildDeleteApply(module, menu, item, deleteDefinition, list, result, cp));
        }
        NavigationDeleteResult result;
        try
        {
            result = await googleCalendar.ExecuteInDelegatedScopeAsync(DeleteCoreAsync, request.CallerAccessToken, ct: ct);
        }
        catch
        {
            await ClearUncommittedDeletionsAsync();
            throw;
        }
        // pending is set only on the MySQL path with plugin events. The action and plugin are
        // resolved again, now with the grant and markers, before the delete is applied on the
        // result's connection and transaction.
        if (pending is not null && list is not null)
        {
            var resolved = list.Actions.FirstOrDefault(action => action.Type == "loop" && action.LoopType == "delete") ?? list.Actions.Single(action => action.Type == "del");
            var info = await googleCalendar.LoadConnectionInfoAsync(request.Account, ct);
            var plugin = await PluginContracts.ResolveAsync(resolved.PluginScript, module, item, resolved.EventName, grant, markers, ct);
            if (plugin.Plan is not null)
                await googleCalendar.ApplyPluginDeleteAsync(result.ScopeId, plugin.Plan, pending, result.AffectedRows,
                    info, result.Connection!, result.Transaction, request.CallerAccessToken, ownerColumn, writableFields, ct);
        }
        return result;

    }
}
