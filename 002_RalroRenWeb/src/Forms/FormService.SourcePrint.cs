/*
 * Prepares a print of one form record, either by sending it through the form event pipeline or by
 * running the form's Pascal runtime inside a single database query. A session lease, when a
 * session id is supplied or obtained, provides the plan, layout and host values; otherwise the
 * catalog form and layout are used. The layout may be replaced by overrides, or have its templates
 * filtered by license permissions, before a template is selected. Hook-driven or custom-file
 * prints on a writable license go through EventAsync; all others run the start script,
 * before-print scripts, SQL prescript and print hooks in one connection and transaction.
 */
using System.Data;
using System.Data.Common;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Printing;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Returns the EventAsync result, a PrintSaveResult when the request asks to save the report,
    /// or whatever the report format service prepares.
    /// </summary>
    private async Task<object> SourcePrint(string module, string key, string id, SourcePrintRequest request, PrintJobStore jobs, CancellationToken ct)
    {
        using var measured = OperationTrace.Measure("form.prepare-print");
        var license = await RequireLicense(ct);
        ValidateId(id);
        var scope = FormSessionScope.From(await _database.GetStatusAsync(ct), module, key, id);
        var sourceSession = request.SessionId;
        // A read-only license with no session still needs one, so the record is loaded without
        // form actions or keep-alive just to get its session id; a missing id ends in a 422.
        if (license?.ReadOnly == true && sourceSession == null)
        {
            var record = await LoadCoreAsync(module, key, id, null, null, ct, executeFormActions: false, keepAlive: false);
            sourceSession = record.SessionId ?? throw new ApiException(422, "print_form_session", "Otwórz formularz przed wydrukiem.");
        }
        FormSessions.Lease? lease = sourceSession == null ? null
            : await _sessions!.AcquireAsync(sourceSession, scope, ct);
        try
        {
            // When the leased context holds the LegacyCreatorRecordPolicy host value, the form and
            // base layout come from the leased plan rather than the catalog.
            var retry = lease?.Context.HostValues.ContainsKey(LegacyCreatorRecordPolicy) == true;
            var form = retry ? lease!.Plan.Form : _catalog.Get(module, key);
            RequireProgramAccess(form, license);
            var baseLayout = retry ? lease!.Plan.Layout : new LegacyFormLayoutCatalog(_catalog).Get(module, key);
            // Overrides are applied on top of baseLayout only when an override source is
            // configured.
            var layout = _layoutOverrides is null
                ? baseLayout
                : await new LegacyFormLayoutService(new LegacyFormLayoutCatalog(_catalog), _database, _layoutOverrides).GetAsync(module, key, ct, baseLayout);
            var effects = lease?.Context.HostValues;
            RequireRecordPrintButton(layout, effects);
            // License-based template resolution runs only without overrides; the conditions of all
            // templates are deduplicated, so two templates that share one condition query it once
            // against the layout table.
            if (_layoutOverrides is null && license is not null && layout.PrintTemplates.Count > 0)
            {
                layout = layout with
                {
                    PrintTemplates = LegacyFormPrintTemplates.Resolve(
                        layout,
                        license,
                        await _database.GetNavigationPermissionContextAsync(
                            ct,
                            layout.PrintTemplates.SelectMany(template => template.Conditions).Distinct().ToArray(),
                            layout.Table))
                };
            }
            // The selected template may be null, which the next checks allow for.
            var selected = LegacyFormPrintTemplates.Select(layout, request.TemplateId);
            var plan = lease?.Plan ?? Prepare(form).Plan;
            // True when the plan has print hooks or the selected File is anything other than null,
            // empty, "#SYSTEM#" or "#standard#"; with no selected template, File is null and only
            // hooks can make this true.
            var sourcePrint = plan.HasPrintHooks
                || selected?.File is not (null or "" or "#SYSTEM#" or "#standard#");
            if (license?.ReadOnly != true && sourcePrint)
            {
                // The leased id is kept and the lease disposed before the session id is handed to
                // EventAsync; the finally block calls Dispose again.
                sourceSession = lease?.Id;
                lease?.Dispose();
                if (sourceSession == null)
                {
                    // Without any session, the source record is loaded to open one, and its
                    // diagnostics are joined into the 422 message if that fails.
                    var source = await LoadCoreAsync(module, key, id, null, null, ct, executeFormActions: false, keepAlive: false);
                    sourceSession = source.SessionId
                        ?? throw new ApiException(422, "print_form_session",
                            "Otwórz źródłowy formularz przed wydrukiem: "
                            + string.Join(" ", source.Diagnostics));
                }
                // The event gets an empty value map, the selected template id and the request's
                // version token.
                var e = await EventAsync(module, key, id, new FormEventRequest(
                    sourceSession, new Dictionary<string, string>(),
                    LegacyPrintTemplateId: selected?.Id, VersionToken: request.Version), ct);
                return e;
            }
            return await _database.QueryAsync<object>(async (c, tx, info, _) =>
            {
                var format = new LegacyReportFormatService(_database, _host!);
                var prepared = _pascal.Prepare(form);
                await prepared.BindHostAsync(c, info, ct);
                return await _pascal.ExecuteAsync<object>(prepared, EditingLifecyclePolicy.None, (rt, token) =>
                {
                    var lifecycle = new FormEventRuntime(rt, _sql, _host, null, null, jobs, null, null, _pascal, this);
                    if (_host != null)
                        FormSqlPrelude.Install(_host.CreateFunctionScope());
                    // The runtime receives copies of the prepared record and store, then
                    // SaveConfirmed is set before the start script runs.
                    rt.LoadRecord(FormPascalService.CopyRecord(prepared.Record));
                    rt.LoadStore(FormPascalService.CopyRecord(prepared.Store));
                    rt.SaveConfirmed = true;
                    lifecycle.Host = new FormHostMemory(_database.Membership.RecordsPath(), c, tx!);
                    rt.Script(prepared.Runtime.Form.StartScript, token);
                    lifecycle.AddInlineRowErrors(form, rt);
                    // A print may save a changed source record, so a form that does not allow new
                    // records is refused then. Collected edit errors are reported with the message.
                    if (rt.RecordChanged && !form.NewRecordAllowed) throw new ApiException(422, "print_source_save_blocked", string.Join(" ", rt.EditErrors.Append("Źródło nie może być zapisane przez wydruk.")));
                    // The new-record check is made before the edit check; only when both pass is
                    // the changed record saved, with no merge guard.
                    if (rt.RecordChanged && !form.EditAllowed) throw new ApiException(422, "print_source_readonly", "Źródło nie umożliwia zapisu.");
                    if (rt.RecordChanged) SaveEditedRecord(form, rt, c, tx, null, null, null, new SaveMergeGuard(SaveMergeGuardKind.None));
                    // Removes the validate scripts of the receipt editor fields from the form's
                    // library, which changes that form object for later use.
                    foreach (var name in LegacyReceiptEditorRuntime.FieldNames) form.Library.ScriptFieldValidate.Remove(name);
                    var localLoad = new LegacyFormLocalLoadService(_catalog, GetActionAsync, GetDomainAsync);
                    // The begin and end event scripts run as one script, joined by a newline, only
                    // when the library names a pair and the layout defines both events.
                    if (form.Library.ScriptFormPrintBefore is { } pair
                        && layout.FormEvents.TryGetValue(pair.Begin, out var begin) && layout.FormEvents.TryGetValue(pair.End, out var end))
                        rt.Script($"{begin}\n{end}", token);
                    // beforePrint runs before __hm_print_hook, and both run before the SQL
                    // prescript below.
                    lifecycle.ExecuteFormScript("beforePrint", rt, token);
                    lifecycle.ExecuteFormScript("__hm_print_hook", rt, token);
                    // When the layout defines vFrmPrintOpen, that name is passed as an excluded
                    // host table.
                    return localLoad.Script(form, null, _sql, null, prepared.MasterSource, layout.SqlPrescript, jobs,
                        rt, ct, attachFormHost: false, supplement: formRt =>
                    {
                        // Case-insensitive set of the form's own tables plus the tables of report
                        // data sources that are bound to a form.
                        var excludedHostTables = localLoad.FormTableNames(form)
                            .Concat(layout.ReportDataSources.Values.Where(source => source.Form != null)
                                .Select(source => source.Table))
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
                        // Keeps record-set references that are not excluded and that name a
                        // non-view table in the connection schema; for example, "Orders" and
                        // "ORDERS" both referencing one table bind it once. The schema is read
                        // again for each name.
                        var extraDataSources = rt.RecordSetReferences
                            .Where(name => !excludedHostTables.Contains(name) && c.GetSchema("Tables").Columns.Contains("TABLE_NAME")
                                && c.GetSchema("Tables").AsEnumerable().Any(row =>
                                    !string.Equals(Convert.ToString(row["TABLE_TYPE"]), "VIEW", StringComparison.OrdinalIgnoreCase)
                                    && string.Equals(Convert.ToString(row["TABLE_NAME"]), name, StringComparison.OrdinalIgnoreCase)))
                            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                        if (extraDataSources.Length > 0) _sql.BindTables(formRt, c, tx, extraDataSources);
                        // A prescript that mentions SQLTransaction runs with a null transaction,
                        // so the open one is committed and disposed first and a ReadCommitted
                        // transaction is begun again on the same connection in the finally block.
                        var sourceCommit = layout.SqlPrescript.Contains("SQLTransaction",
                            StringComparison.OrdinalIgnoreCase);
                        if (sourceCommit)
                        {
                            tx.Commit(); tx.Dispose();
                        }
                        try
                        {
                            return _sql.ExecuteWithResult<object>(formRt, c, sourceCommit ? null : tx, info.Driver, layout.SqlPrescript, null, context =>
                            {
                                // Native inventory and native invoice templates are left out of
                                // the hooks; the selected id is passed as a one-item list, or an
                                // empty one when nothing is selected.
                                var printResult = lifecycle.RunPrintHooks(
                                    form,
                                    rt,
                                    layout,
                                    layout.PrintTemplates
                                        .Where(template => !template.IsNativeInventory && !template.IsNativeInvoice)
                                        .Select(template => new FormPrintTemplate(template.Id, template.Title, template.File, template.Text)),
                                    selected == null ? [] : [selected.Id],
                                    token);
                                // Any hook change to the record, store or rules, or any deploy
                                // request, ends in a 409. Otherwise a save request saves the
                                // record and adds MainLoginID only when it exists and the auth
                                // check passes; if not, the format service prepares output for the
                                // template the hooks loaded.
                                return (printResult.RecordChanged || printResult.StoreChanged || printResult.RulesChanged || printResult.DeployRequested)
                                    ? throw new ApiException(409, "print_hook_mutated", " Hook wydruku nie jest modalnym wyjątkiem.")
                                    : request.SaveReportRequested == true
                                        ? new PrintSaveResult(SaveEditedRecord(form, rt, c, tx, GetActionAsync, GetDomainAsync),
                                            rt.Contains("MainLoginID") && rt.Auth(unchecked((long)FormPascalService.HostHash("\u0B89\u0B87\u0B96\u0B93\u0B83\u0B8F\u0B8D\u0B8B\u0B8A"))) ? rt.Nz("MainLoginID") : null)
                                        : format.Prepare(request, form, layout, rt, c, tx, info, _sql, jobs, printResult.LoadedPrintTemplateId);
                            }, token);
                        }
                        finally
                        {
                            if (sourceCommit) tx = c.BeginTransaction(IsolationLevel.ReadCommitted);
                        }
                    }, excludedHostTables: layout.FormEvents.ContainsKey("vFrmPrintOpen") ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "vFrmPrintOpen" } : null);
                });
            }, ct);
        }
        finally { lease?.Dispose(); }
    }
}
