using RalroRen.Web.Database;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private Task<object> CreateSourceListPrintAsync(
        string module,
        string key,
        string? parentId,
        FormSessionScope scope,
        FormSessions.Lease lease,
        LegacyFormShowTable source,
        PrintJobStore jobs,
        NavigationField[] fields,
        SelectedListPrintRequest print,
        LegacyChildPhysicalColumn[] columns,
        CancellationToken cancellationToken)
    {
        return _database.QueryAsync(
            async (c, tx, info, token) =>
            {
                await _database.RequireFormScopeAsync(
                    c,
                    tx,
                    info,
                    module,
                    key,
                    parentId,
                    scope,
                    token);
                await RequireResourcePlannerContextAsync(
                    lease.Context,
                    lease.Plan.Form,
                    c,
                    tx,
                    info,
                    token,
                    false);
                await _database.RequireApplicationPrintAsync(
                    c,
                    tx,
                    info,
                    token);
                var liveFields = fields.Any(field =>
                    SourceListPrintTotals.Eligible(field) &&
                    SourceListPrintTotals.Quantity(field))
                    ? SourceListPrintTotals.QuantityPrecision(new PascalDatabaseHost(
                        c,
                        tx,
                        info,
                        lease.Context,
                        false,
                        token))
                    : 2;
                var rendered = SelectedListPrint.RenderSource(
                    source.Caption,
                    print,
                    new HashSet<int>(),
                    fields,
                    liveFields);
                var style = StyleSystemPrint(lease.Plan.Form, rendered, c, tx, info, token);
                rendered = style.Rendered;
                var layout = PrintListLayout.ForList(
                    info,
                    scope.UserId,
                    columns.Select(column => column.Name),
                    ["showtable", module, key, source.SourceIdentity]);
                var job = jobs.Add(
                    rendered.Title,
                    rendered.Html,
                    rendered.Landscape,
                    listLayout: layout);
                var result = new
                {
                    jobId = job.Id,
                    title = rendered.Title,
                    localHtml = rendered.Html,
                    localMode = "source-child-list",
                    compatibilityWarnings = style.Warnings,
                };
                return (object)result;
            },
            cancellationToken);
    }
}
