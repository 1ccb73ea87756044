/*
 * Serves two read requests on a form session, a page of a record's change history and a field's
 * checklist, plus small row helpers and a hook loop. Both readers first check form scope and
 * source view context on the given connection and transaction. They then resolve the layout
 * against navigation permissions with field values filled in, and refuse with an ApiException
 * unless the requested report action or field is available. Only after those checks is data read.
 * RunChildHooks sends one named hook to each script in the lease's plan, and the runs go into the
 * caller's hooks list.
 */
using System.Data.Common;
using System.Globalization;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    // A row's id as invariant text.
    private static string RowIdentity(Dictionary<string, object?> row)
        => Convert.ToString(row.GetValueOrDefault("id"), CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// True when no row carries the id. Ids are compared as invariant text, so a numeric id 5
    /// matches "5". An empty list gives true.
    /// </summary>
    private static bool IsUnreferencedId(List<Dictionary<string, object?>> rows, string id)
        => !rows.Any(row => RowIdentity(row) == id);

    /// <summary>
    /// True when no row of the group has its id in related, so an empty group also gives true.
    /// </summary>
    private static bool HasNoRelatedRows(Dictionary<string, object?>[] group, HashSet<string> related)
        => group.All(row => !related.Contains(RowIdentity(row)));

    /// <summary>
    /// Only the pair's key is looked up in the row; its decimal value plays no part.
    /// </summary>
    private static bool HasColumn(Dictionary<string, object?> first, KeyValuePair<string, decimal> pair)
        => first.ContainsKey(pair.Key);

    /// <summary>
    /// Steps run in this order: program license, form scope, source view context, parent
    /// preparation, child-row check, report table access, record read, layout action check, history
    /// read.
    /// </summary>
    private async Task<RecordChangePage> ReadChangeReportPageAsync(
        FormSessions.Lease lease,
        FormSessions.Lease? parentLease,
        LicenseStatus license,
        string module,
        string key,
        string id,
        FormSessionScope scope,
        ChangeReportRequest request,
        DbConnection c,
        DbTransaction? tx,
        ConnectionInfo info,
        CancellationToken token)
    {
        var reference = lease.Plan.Form;
        // The license gate comes before any database work, so an unlicensed form never touches the
        // connection.
        if (!ProgramAllows(reference.Module, reference.Table, license)) throw new ApiException(403, "program_form", "Program nie udostępnia tego formularza.", null);
        await navigationAccess.RequireFormScopeAsync(c, tx, info, module, key, id, scope, token);
        await RequireSourceViewContextAsync(lease.Context, reference, c, tx, info, token, false);
        var parentContext = await PrepareRelatedParentAsync(lease.Parent, parentLease, reference, id, c, tx, info, license, token, false, false);
        var related = lease.Parent;
        // A parent that isn't an edit target means the record must be a child row of the parent's
        // shown table with the same source identity. Single throws if no table, or more than one,
        // matches.
        if (related is not null && related.EditTarget is null)
        {
            var table = new LegacyFormLayoutCatalog(layoutDefinitions).Get(related.Scope.Module, related.Scope.FormKey).ShowTables
                .Single(value => value.SourceIdentity == related.SourceIdentity);
            await RequireChildRowAsync(table, related.Scope.RecordId, id, parentContext.Values.ToDictionary(pair => pair.Key, pair => pair.Value), c, tx, info, token, related.RelationId);
        }
        await navigationAccess.RequireTableAllowedAsync("dk_reports", token, true);
        // A record missing here gives 404 rather than an empty history.
        var record = await ReadRecord(c, tx, info.Database, reference.Table, id, false, token, PhysicalKeyName(lease.Context))
            ?? throw new ApiException(404, "record_missing", "Rekord już nie istnieje.", null);
        var permissions = await navigationAccess.GetNavigationPermissionContextAsync(c, tx, info, token, LegacyFormLayoutService.RequiredConditions(lease.Plan.Layout), reference.Table, null);
        // Null field values become empty strings, so layout conditions are evaluated against the
        // stored record.
        var layout = LegacyFormLayoutService.ResolveContext(lease.Plan.Layout, license, permissions with
        {
            FieldValues = record.ToDictionary(value => value.Key, value => value.Value ?? "")
        });
        // Only a visible, supported "reports" action whose source identity equals the request's
        // lets the history be read.
        if (!layout.Actions.Any(value => value.SourceIdentity == request.SourceIdentity && value.Kind == "reports" && value.Supported && !value.Hidden))
            throw new ApiException(403, "record_report_unavailable", "Ten formularz nie udostępnia wskazanego raportu zmian.", null);
        // long.Parse throws on a non-numeric source id. Offset goes through unchanged for paging.
        var sourceId = long.Parse(SourceNavigationFormIdentity.SourceId(id, lease.Context), CultureInfo.InvariantCulture);
        return await RecordChangeHistory.ReadAsync(c, tx, info.Database, reference.Table, sourceId, request.Offset, token);
    }

    private static void ApplyRequestValues(FormChecklistRequest request, PascalExecutionContext context)
    {
        // Request values overwrite existing context values, and null becomes "".
        foreach (var (name, value) in request.Values) context.Values[name] = value ?? "";
    }

    private async Task<FormChecklist> ReadFieldChecklistAsync(
        FormChecklistRequest request,
        FormSessions.Lease lease,
        PascalExecutionContext context,
        string module,
        string key,
        string id,
        FormSessionScope scope,
        LegacyFormLayout layout,
        LicenseStatus license,
        DbConnection c,
        DbTransaction? tx,
        ConnectionInfo info,
        CancellationToken token)
    {
        await navigationAccess.RequireFormScopeAsync(c, tx, info, module, key, id, scope, token);
        await RequireSourceViewContextAsync(context, lease.Plan.Form, c, tx, info, token, false);
        // Id "0" marks a new record, so nothing is read. For other ids the stored version must
        // equal the lease's, or 409 is returned.
        var record = id == "0" ? null : await ReadRecord(c, tx, info.Database, lease.Plan.Form.Table, id, false, token, PhysicalKeyName(lease.Context));
        if (id != "0" && (record is null || Version(record) != lease.Version))
            throw new ApiException(409, "record_changed", "Rekord zmienił się. Otwórz formularz ponownie.", null);
        // Field values come from the context, which includes values the request applied, not from
        // the stored record.
        var permissions = await navigationAccess.GetNavigationPermissionContextAsync(c, tx, info, token, LegacyFormLayoutService.RequiredConditions(layout), lease.Plan.Form.Table, null) with
        {
            FieldValues = context.Values
        };
        var resolved = new LegacyFormLayoutService(new LegacyFormLayoutCatalog(layoutDefinitions), navigationAccess, layoutOptions).Resolve(layout, license, permissions);
        var field = resolved.Fields.SingleOrDefault(value => value.Name == request.Field);
        // Any one condition blocks the checklist. For example, host value "field:Name:Enabled" =
        // "0", or "field:$form:Enabled" = "false", gives 422.
        var unavailable = field is null || field.Hidden || !FormRequiredFields.Visible(request.Field, resolved, context)
            || context.HostValues.GetValueOrDefault($"field:{request.Field}:Visible") is "false" or "0"
            || context.HostValues.GetValueOrDefault("field:$form:Enabled") is "false" or "0"
            || context.HostValues.GetValueOrDefault($"field:{request.Field}:Enabled") is "false" or "0"
            || context.HostValues.GetValueOrDefault($"field:{request.Field}:EditorEnabled") is "false" or "0"
            || context.HostValues.ContainsKey("policy:blocked:" + request.Field)
            || context.HostValues.GetValueOrDefault($"field:{request.Field}:ReadOnly") is "true" or "1";
        if (unavailable) throw new ApiException(422, "checklist_unavailable", "Lista zaznaczeń jest niedostępna.", null);
        return await ReadChecklist(lease.Plan, request.Field, context, c, tx, info, token);
    }

    /// <summary>
    /// Scripts are visited in plan order, each getting the same name, parent context, hooks list
    /// and args.
    /// </summary>
    private static void RunChildHooks(FormSessions.Lease lease, PascalExecutionContext parentContext, List<HookRun> hooks, string name, params object[] args)
    {
        foreach (var script in lease.Plan.Scripts) ChildHook(script.Script, name, parentContext, hooks, args);
    }
}
