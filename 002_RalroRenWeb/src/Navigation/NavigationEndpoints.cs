/*
 * Registers the application's HTTP API for navigation lists, column and script plugins, Gantt and
 * calendar views, exports, imports, statistics, raw tables and printing through one extension
 * method on WebApplication. Each handler binds route values, query values, a JSON body or form
 * data, and services from dependency injection, then makes one service call and returns the result
 * as JSON, a stream, a file, HTML or 204. Most list routes address a list by the module/menu/item
 * triple, which is passed unchanged to NavigationService, NavigationListActionService, FormService
 * or DatabaseSession. Plugin routes first await the license status and then pass the Pascal
 * runtime and the script root to the database layer along with the request. A few handlers check
 * something themselves before delegating: plugin availability, developer mode, form uploads and
 * the photo upload token length.
 */
using System.Text.Json;
using RalroRen.Web;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Mail;
using RalroRen.Web.Modules;
using RalroRen.Web.Printing;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

/// <summary>
/// Static class so that MapNavigationEndpoints can be used as an extension method on
/// WebApplication.
/// </summary>
public static class NavigationEndpoints
{
    /// <summary>
    /// Each MapGet, MapPost and MapPut call below adds one route, and the resource planner routes
    /// are added first. Routes that share a template, such as gantt/create or trash, are told apart
    /// by HTTP method. Minimal API routing picks the most specific template and does not depend on
    /// the order in which routes are added.
    /// </summary>
    public static void MapNavigationEndpoints(this WebApplication app)
    {
        // The resource planner routes are defined and registered by ResourcePlannerEndpoints, not
        // in this method.
        ResourcePlannerEndpoints.Map(app);
        // Returns a flat JSON object of booleans that tells the client which plugins it can offer.
        // Every missing piece found here is written to the error journal with the source tag
        // "plugins/availability", so one request can add several journal entries.
        app.MapGet("/api/plugins/availability", (
            FormCatalog forms,
            IConfiguration configuration,
            ErrorJournal journal) =>
        {
            // May be null when the setting is absent. The value is passed on as it is to both the
            // manifest lookup and the contact export read below.
            string? typeId = configuration["SelectedProgramId"];
            // Resolves the plugin id of the contact data export for the selected program. That id
            // is then used to look for the plugin file under MergedRoot.
            string pluginId = SourceExportCatalog.PluginManifest(
                forms.MergedRoot,
                typeId,
                "eksport_dane_kontaktowe");
            // Converts a "missing item" result into availability. Null means nothing is missing
            // and gives true. Any other value is recorded in the journal and gives false.
            bool Available(string? missing)
            {
                if (missing is null)
                    return true;
                journal.RecordMissingPlugin(missing, "plugins/availability");
                return false;
            }
            // Returns true when MissingSource finds nothing missing for the column plugin under
            // ScriptRoot. Despite the name, true therefore means the plugin is available.
            bool Missing(ColumnPlugin plugin) =>
                Available(SourcePluginColumns.MissingSource(forms.ScriptRoot, plugin));
            // Returns true when the plugin's script file exists, so true means available here as
            // well. When the file is missing, the journal entry is logged under the "plugins/"
            // folder path.
            bool ScriptMissing(string plugin)
            {
                // Maps the short plugin key, such as "gs" or "records", to the script path
                // relative to the plugins folder.
                string item = SourceGsImport.RelativeScript(plugin);
                // These roots are only tested for being configured. The file itself is located
                // through ResolveScript, not by probing each root in turn.
                string[] roots =
                {
                    forms.MergedRoot,
                    forms.ScriptRoot,
                    forms.FallbackScriptRoot
                };
                // The && short-circuits. When all three roots are null or blank,
                // ModuleFiles.Exists is not called and the plugin counts as missing, which is also
                // journaled.
                bool available = roots.Any(root => !string.IsNullOrWhiteSpace(root))
                    && ModuleFiles.Exists(forms.ResolveScript("plugins", item));
                if (available)
                    return true;
                // The journal gets the same "plugins/" relative path that ResolveScript was asked
                // for, so the entry names the file that was looked up.
                journal.RecordMissingPlugin("plugins/" + item, "plugins/availability");
                return false;
            }
            // The eksport flag needs both the plugin file and a contact export definition with a
            // ContactForm. When the file is missing, && skips SourceContactExport.Read. A null
            // result from Read, or a null ContactForm, also yields false. The other flags are
            // independent and are all evaluated, so each missing one is journaled.
            return Results.Json(new
            {
                eksport = Available(SourceExportCatalog.MissingPluginFile(
                    forms.MergedRoot,
                    pluginId))
                    && SourceContactExport.Read(
                        forms.MergedRoot,
                        typeId)?.ContactForm is not null,
                duplicates = Missing(ColumnPlugin.Duplicates),
                telefony = Missing(ColumnPlugin.Phone),
                zamiennik = Missing(ColumnPlugin.Replace),
                magazyn = Missing(ColumnPlugin.Warehouse),
                test = Missing(ColumnPlugin.Test),
                import = ScriptMissing("gs"),
                odczyty = ScriptMissing("records")
            });
        });

        // Options for the warehouse index plugin. The license status is fetched on each request
        // and passed along with the runtime and ScriptRoot, so a change in license state shows up
        // on the next call.
        app.MapGet("/api/plugins/warehouse-index/options", async (
            DatabaseSession database,
            LicenseService licenses,
            PascalRuntime runtime,
            FormCatalog forms,
            CancellationToken ct) =>
        {
            var options = await database.WarehousePluginOptionsAsync(
                await licenses.StatusAsync(ct),
                runtime,
                forms.ScriptRoot,
                ct);
            return Results.Json(options);
        });
        // The preview and apply routes take the same WarehousePluginRequest body. The client can
        // send the same request to preview and then to apply.
        app.MapPost("/api/plugins/warehouse-index/preview", async (
            WarehousePluginRequest request,
            DatabaseSession database,
            LicenseService licenses,
            PascalRuntime runtime,
            FormCatalog forms,
            CancellationToken ct) =>
        {
            var review = await database.PreviewWarehousePluginAsync(
                await licenses.StatusAsync(ct),
                runtime,
                forms.ScriptRoot,
                request,
                ct);
            return Results.Json(review);
        });
        // Unlike preview, apply also receives IConfiguration. Its result is an int, which is
        // returned as { updated }.
        app.MapPost("/api/plugins/warehouse-index/apply", async (
            WarehousePluginRequest request,
            DatabaseSession database,
            LicenseService licenses,
            PascalRuntime runtime,
            FormCatalog forms,
            IConfiguration configuration,
            CancellationToken ct) =>
        {
            int updated = await database.ApplyWarehousePluginAsync(
                configuration,
                await licenses.StatusAsync(ct),
                runtime,
                forms.ScriptRoot,
                request,
                ct);
            return Results.Json(new { updated });
        });
        // Loads the Test column plugin on demand. The optional selected query value is passed
        // through to the loader as its last argument.
        app.MapGet("/api/plugins/column-test", (
            string? selected,
            LicenseService licenses,
            PascalRuntime runtime,
            FormCatalog forms,
            CancellationToken ct) =>
        {
            // Without developer mode the request fails with a 403 and a fixed error code, before
            // any plugin code is loaded.
            if (!licenses.DeveloperEnabled)
                throw new ApiException(403, "plugin_test_forbidden", "Test kontrolki jest dostępny w trybie deweloperskim.");
            // Runs the loader with an empty string and an empty dictionary as inputs. The loader's
            // First value becomes the fields array of the response and its Message becomes the
            // warning.
            var result = SourcePluginColumns.Load(
                runtime,
                forms.ScriptRoot,
                ColumnPlugin.Test,
                "",
                new Dictionary<string, string>(),
                ct,
                selected);
            return Results.Json(new { fields = result.First, warning = result.Message });
        });
        // The {plugin} segment is mapped by ParsePlugin, which accepts only "phone" and "replace".
        // Arguments are evaluated left to right, so GetCurrent runs and the license status is
        // awaited before an unknown plugin name is rejected with 404.
        app.MapGet("/api/navigation/{module}/{menu}/{item}/plugin-text/{plugin}/options", async (
            string module,
            string menu,
            string item,
            string plugin,
            NavigationCatalog catalog,
            DatabaseSession database,
            LicenseService licenses,
            PascalRuntime runtime,
            FormCatalog forms,
            CancellationToken ct) =>
        {
            var options = await database.PluginTextOptionsAsync(
                catalog.GetCurrent(module, menu, item),
                await licenses.StatusAsync(ct),
                runtime,
                forms.ScriptRoot,
                ParsePlugin(plugin),
                ct);
            return Results.Json(options);
        });
        // Preview and apply for a text plugin take the same PluginTextRequest body and resolve the
        // list entry and the plugin the same way as the options route.
        app.MapPost("/api/navigation/{module}/{menu}/{item}/plugin-text/{plugin}/preview", async (
            string module,
            string menu,
            string item,
            string plugin,
            PluginTextRequest request,
            NavigationCatalog catalog,
            DatabaseSession database,
            LicenseService licenses,
            PascalRuntime runtime,
            FormCatalog forms,
            CancellationToken ct) =>
        {
            var review = await database.PreviewPluginTextAsync(
                catalog.GetCurrent(module, menu, item),
                await licenses.StatusAsync(ct),
                runtime,
                forms.ScriptRoot,
                ParsePlugin(plugin),
                request,
                ct);
            return Results.Json(review);
        });
        // Apply is the only plugin-text route that receives IConfiguration. It returns the number
        // of updated rows as { updated }.
        app.MapPost("/api/navigation/{module}/{menu}/{item}/plugin-text/{plugin}/apply", async (
            string module,
            string menu,
            string item,
            string plugin,
            PluginTextRequest request,
            NavigationCatalog catalog,
            DatabaseSession database,
            LicenseService licenses,
            PascalRuntime runtime,
            FormCatalog forms,
            IConfiguration configuration,
            CancellationToken ct) =>
        {
            int updated = await database.ApplyPluginTextAsync(
                configuration,
                catalog.GetCurrent(module, menu, item),
                await licenses.StatusAsync(ct),
                runtime,
                forms.ScriptRoot,
                ParsePlugin(plugin),
                request,
                ct);
            return Results.Json(new { updated });
        });
        // Reuses the plugin-text options call with ColumnPlugin.Duplicates fixed. The duplicates
        // plugin is therefore reachable only through these dedicated routes and never through
        // ParsePlugin.
        app.MapGet("/api/navigation/{module}/{menu}/{item}/duplicates/options", async (
            string module,
            string menu,
            string item,
            NavigationCatalog catalog,
            DatabaseSession database,
            LicenseService licenses,
            PascalRuntime runtime,
            FormCatalog forms,
            CancellationToken ct) =>
        {
            var options = await database.PluginTextOptionsAsync(
                catalog.GetCurrent(module, menu, item),
                await licenses.StatusAsync(ct),
                runtime,
                forms.ScriptRoot,
                ColumnPlugin.Duplicates,
                ct);
            return Results.Json(options);
        });

        // Duplicate preview takes its own request type and goes to PreviewDuplicatesAsync instead
        // of the plugin-text preview.
        app.MapPost("/api/navigation/{module}/{menu}/{item}/duplicates/preview", async (
            string module,
            string menu,
            string item,
            DuplicatePreviewRequest request,
            NavigationCatalog catalog,
            DatabaseSession database,
            LicenseService licenses,
            PascalRuntime runtime,
            FormCatalog forms,
            CancellationToken ct) =>
        {
            var result = await database.PreviewDuplicatesAsync(
                catalog.GetCurrent(module, menu, item),
                await licenses.StatusAsync(ct),
                runtime,
                forms.ScriptRoot,
                request,
                ct);
            return Results.Json(result);
        });

        // Clearing a list counter needs the Pascal runtime, while refreshing the task counter on
        // the next route needs no list route values and no runtime.
        app.MapPost("/api/navigation/{module}/{menu}/{item}/counter/clear", async (
            string module,
            string menu,
            string item,
            NavigationCounterRequest request,
            NavigationListActionService actions,
            PascalRuntime runtime,
            CancellationToken ct) =>
        {
            var result = await actions.ClearCounterAsync(module, menu, item, request, runtime, ct);
            return Results.Json(result);
        });

        app.MapPost("/api/navigation/counters/tasks", async (
            NavigationCounterRequest request,
            NavigationListActionService actions,
            CancellationToken ct) =>
        {
            var result = await actions.RefreshTaskCounterAsync(request, ct);
            return Results.Json(result);
        });

        // Dashboard data for one list entry comes from NavigationService.
        app.MapGet("/api/navigation/{module}/{menu}/{item}/dashboard", async (
            string module,
            string menu,
            string item,
            NavigationService navigation,
            CancellationToken ct) =>
        {
            var dashboard = await navigation.DashboardAsync(module, menu, item, ct);
            return Results.Json(dashboard);
        });

        app.MapGet("/api/navigation/global-shortcuts", async (
            NavigationService navigation,
            CancellationToken ct) =>
        {
            var shortcuts = await navigation.GlobalShortcutsAsync(ct);
            return Results.Json(shortcuts);
        });

        // The client posts a shortcut request here and gets back the authorization result from
        // NavigationService.
        app.MapPost("/api/navigation/global-shortcuts/authorize", async (
            GlobalShortcutRequest request,
            NavigationService navigation,
            CancellationToken ct) =>
        {
            var result = await navigation.AuthorizeGlobalShortcutAsync(request, ct);
            return Results.Json(result);
        });

        // scope is a non-nullable string parameter, so minimal APIs treat it as a required query
        // value. A request without it is rejected with 400 before the handler runs. The same holds
        // for fingerprint and calendar below.
        app.MapGet("/api/navigation/{module}/{menu}/{item}/gantt/options", async (
            string module,
            string menu,
            string item,
            string scope,
            NavigationService navigation,
            CancellationToken ct) =>
        {
            var options = await navigation.GanttOptionsAsync(module, menu, item, scope, ct);
            return Results.Json(options);
        });

        app.MapPost("/api/navigation/{module}/{menu}/{item}/gantt/read", async (
            string module,
            string menu,
            string item,
            SourceGanttRead request,
            NavigationService navigation,
            CancellationToken ct) =>
        {
            var page = await navigation.GanttReadAsync(module, menu, item, request, ct);
            return Results.Json(page);
        });

        app.MapPost("/api/navigation/{module}/{menu}/{item}/gantt/resources", async (
            string module,
            string menu,
            string item,
            SourceGanttResourceRead request,
            NavigationService navigation,
            CancellationToken ct) =>
        {
            var resources = await navigation.GanttResourcesAsync(module, menu, item, request, ct);
            return Results.Json(resources);
        });

        // Opening and moving a Gantt item go through FormService, not NavigationService, and both
        // take a SourceGanttFormRequest body.
        app.MapPost("/api/navigation/{module}/{menu}/{item}/gantt/open", async (
            string module,
            string menu,
            string item,
            SourceGanttFormRequest request,
            FormService forms,
            CancellationToken ct) =>
        {
            var record = await forms.OpenSourceGanttAsync(module, menu, item, request, ct);
            return Results.Json(record);
        });

        app.MapPost("/api/navigation/{module}/{menu}/{item}/gantt/move", async (
            string module,
            string menu,
            string item,
            SourceGanttFormRequest request,
            FormService forms,
            CancellationToken ct) =>
        {
            var result = await forms.MoveSourceGanttAsync(module, menu, item, request, ct);
            return Results.Json(result);
        });

        // The GET on gantt/create prepares creation from the scope and fingerprint query values.
        // The POST on the same path performs the creation from a JSON body.
        app.MapGet("/api/navigation/{module}/{menu}/{item}/gantt/create", async (
            string module,
            string menu,
            string item,
            string scope,
            string fingerprint,
            NavigationService navigation,
            CancellationToken ct) =>
        {
            var options = await navigation.PrepareGanttCreateAsync(
                module,
                menu,
                item,
                scope,
                fingerprint,
                ct);
            return Results.Json(options);
        });

        app.MapPost("/api/navigation/{module}/{menu}/{item}/gantt/create", async (
            string module,
            string menu,
            string item,
            SourceGanttCreateRequest request,
            NavigationService navigation,
            IConfiguration configuration,
            CancellationToken ct) =>
        {
            // Creation also receives IConfiguration, which the read-only Gantt calls do not get.
            var created = await navigation.CreateGanttAsync(
                configuration, module, menu, item, request, ct);
            return Results.Json(created);
        });

        // Every calendar route requires the calendar query value. It is passed after the
        // cancellation token as the last argument of the service call.
        app.MapGet("/api/navigation/{module}/{menu}/{item}/calendar/options", async (
            string module,
            string menu,
            string item,
            string scope,
            string calendar,
            NavigationService navigation,
            CancellationToken ct) =>
        {
            var options = await navigation.CalendarOptionsAsync(
                module,
                menu,
                item,
                scope,
                ct,
                calendar);
            return Results.Json(options);
        });

        // The complex SourceCalendarRead parameter is bound from the JSON body, while the plain
        // string calendar is bound from the query string.
        app.MapPost("/api/navigation/{module}/{menu}/{item}/calendar/read", async (
            string module,
            string menu,
            string item,
            SourceCalendarRead request,
            string calendar,
            NavigationService navigation,
            CancellationToken ct) =>
        {
            var page = await navigation.SourceCalendarAsync(
                module,
                menu,
                item,
                request,
                ct,
                calendar);
            return Results.Json(page);
        });

        // The resources and users routes take the same choices request body but call different
        // service methods.
        app.MapPost("/api/navigation/{module}/{menu}/{item}/calendar/resources", async (
            string module,
            string menu,
            string item,
            SourceCalendarChoicesRequest request,
            string calendar,
            NavigationService navigation,
            CancellationToken ct) =>
        {
            var result = await navigation.CalendarChoicesAsync(
                module,
                menu,
                item,
                request,
                ct,
                calendar);
            return Results.Json(result);
        });

        app.MapPost("/api/navigation/{module}/{menu}/{item}/calendar/users", async (
            string module,
            string menu,
            string item,
            SourceCalendarChoicesRequest request,
            string calendar,
            NavigationService navigation,
            CancellationToken ct) =>
        {
            var result = await navigation.CalendarUsersAsync(
                module,
                menu,
                item,
                request,
                ct,
                calendar);
            return Results.Json(result);
        });

        // Open and move for calendar items go through FormService, like the Gantt equivalents, and
        // carry the calendar query value as well.
        app.MapPost("/api/navigation/{module}/{menu}/{item}/calendar/open", async (
            string module,
            string menu,
            string item,
            SourceCalendarFormRequest request,
            string calendar,
            FormService forms,
            CancellationToken ct) =>
        {
            var record = await forms.OpenSourceCalendarAsync(
                module,
                menu,
                item,
                request,
                ct,
                calendar);
            return Results.Json(record);
        });

        app.MapPost("/api/navigation/{module}/{menu}/{item}/calendar/move", async (
            string module,
            string menu,
            string item,
            SourceCalendarFormRequest request,
            string calendar,
            FormService forms,
            CancellationToken ct) =>
        {
            var result = await forms.MoveSourceCalendarAsync(
                module,
                menu,
                item,
                request,
                ct,
                calendar);
            return Results.Json(result);
        });

        // Lists the available exports, using the current snapshot of module captions for
        // labelling.
        app.MapGet("/api/exports", async (FormService forms, ModuleCatalog modules, CancellationToken ct) =>
            Results.Json(await forms.SourceExportsAsync(modules.CaptionSnapshot(), ct)));

        // The export routes below all take the same SourceExportRequest body and differ only in
        // which FormService method they call.
        app.MapPost("/api/exports/columns", async (
            SourceExportRequest request,
            FormService forms,
            CancellationToken ct) =>
            Results.Json(await forms.SourceExportColumnsAsync(request, ct)));

        app.MapPost("/api/exports/start", async (
            SourceExportRequest request,
            FormService forms,
            CancellationToken ct) =>
            Results.Json(await forms.StartSourceExporterAsync(request, ct)));

        app.MapPost("/api/exports/contact-owners", async (
            SourceExportRequest request,
            FormService forms,
            CancellationToken ct) =>
            Results.Json(await forms.ContactExportOwnersAsync(request, ct)));

        app.MapPost("/api/exports/contact-options", async (
            SourceExportRequest request,
            FormService forms,
            CancellationToken ct) =>
            Results.Json(await forms.ContactExportOptionsAsync(request, ct)));

        app.MapPost("/api/exports/sms-options", async (
            SourceExportRequest request,
            FormService forms,
            CancellationToken ct) =>
            Results.Json(await forms.SmsExportOptionsAsync(request, ct)));

        // The raw count is wrapped as { rows } so the response is always a JSON object.
        app.MapPost("/api/exports/contact-count", async (
            SourceExportRequest request,
            FormService forms,
            CancellationToken ct) =>
            Results.Json(new { rows = await forms.CountContactExportAsync(request, ct) }));

        // The prepared export file is owned by this handler and disposed by the using declaration
        // when the handler returns.
        app.MapPost("/api/exports/file", async (
            SourceExportRequest request,
            FormService forms,
            CancellationToken ct) =>
        {
            using NavigationCsvFile file = await forms.PrepareSourceExportAsync(request, ct);
            // Picks the download name. Id "plugin:eksport_sms" always gives "eksport-sms.zip".
            // Otherwise a request without ContactFilters gets the bare name "eksport" with no
            // extension. Any request with ContactFilters gets a name built from ContactFileName by
            // SourceContactExport.FileName.
            string fileName = request.Id == "plugin:eksport_sms"
                ? "eksport-sms.zip"
                : request.ContactFilters is null
                    ? "eksport"
                    : SourceContactExport.FileName(request.ContactFileName);
            // The content type is always generic binary, whatever file name was chosen.
            return Results.Stream(file.OpenRead(), "application/octet-stream", fileName);
        });

        // Import wizard options are built with the same caption snapshot as the export list.
        app.MapGet("/api/imports/options", async (FormService forms, ModuleCatalog modules, CancellationToken ct) =>
        {
            object options = await forms.ImportWizardOptionsAsync(modules.CaptionSnapshot(), ct);
            return Results.Json(options);
        });

        app.MapPost("/api/imports/schemes", async (
            ImportSchemeMutation request,
            FormService forms,
            CancellationToken ct) =>
        {
            object result = await forms.ImportSchemeAsync(request, ct);
            return Results.Json(result);
        });

        // Prepares a dedicated import from the posted request and returns whatever object
        // FormService produces.
        app.MapPost("/api/imports/dedicated/prepare", async (
            DedicatedImportRequest request,
            FormService forms,
            CancellationToken ct) =>
        {
            object result = await forms.PrepareDedicatedImportAsync(request, ct);
            return Results.Json(result);
        });

        app.MapGet("/api/imports", async (FormService forms, CancellationToken ct) =>
            Results.Json(await forms.ImportCatalogAsync(ct)));

        // sheet is an optional query value that defaults to 0 when it is absent.
        app.MapPost("/api/navigation/{module}/{menu}/{item}/import/workbook", async (
            string module,
            string menu,
            string item,
            int? sheet,
            HttpRequest request,
            FormService forms,
            CancellationToken ct) =>
        {
            // Rejects requests that are not form posts before the body is read.
            if (!request.HasFormContentType)
                throw new ApiException(400, "import_workbook", "Wybierz plik Excel.");
            var files = await request.ReadFormAsync(ct);
            // IFormCollection.Count counts only non-file fields, so the form must contain exactly
            // one file and no text fields at all. For example, one file plus any text field is
            // rejected with the same 400 error.
            if (files.Files.Count != 1 || files.Count != 0)
                throw new ApiException(400, "import_workbook", "Wybierz jeden skoroszyt.");
            var workbook = await forms.ImportWorkbookAsync(
                module, menu, item, files.Files[0], sheet ?? 0, ct);
            return Results.Json(workbook);
        });

        // Stages files chosen in an import window. The single-use input token identifies that
        // window.
        app.MapPost("/api/navigation/{module}/{menu}/{item}/context-files", async (
            string module,
            string menu,
            string item,
            HttpRequest request,
            NavigationListActionService actions,
            CancellationToken ct) =>
        {
            if (!request.HasFormContentType)
                throw new ApiException(400, "source_file_input", "Wybierz pliki w oknie importu.");
            var form = await request.ReadFormAsync(ct);
            // The form must have exactly one text field, and it must be inputToken with a single
            // value. This check does not limit the number of files, so an upload with zero files
            // passes it.
            if (form.Count != 1 || form["inputToken"].Count != 1)
                throw new ApiException(
                    400,
                    "source_file_input",
                    "Brak jednorazowego okna wyboru plików.");
            // The files are copied into an array before staging, so the service gets a fixed list.
            var files = form.Files.ToArray();
            object result = await actions.StageContextFilesAsync(
                module,
                menu,
                item,
                form["inputToken"].ToString(),
                files,
                ct);
            return Results.Json(result);
        });

        app.MapGet("/api/statistics", async (
            NavigationService navigation,
            CancellationToken ct) =>
        {
            var catalogue = await navigation.StatisticsCatalogueAsync(ct);
            return Results.Json(catalogue);
        });

        app.MapGet("/api/statistics/{module}/{menu}", async (
            string module,
            string menu,
            NavigationService navigation,
            CancellationToken ct) =>
        {
            var statistics = await navigation.StatisticsAsync(module, menu, ct);
            return Results.Json(statistics);
        });

        // q is a non-nullable string and therefore a required query value. kind comes from the
        // route and selects which choices to return.
        app.MapGet("/api/statistics/{module}/{menu}/choices/{kind}", async (
            string module,
            string menu,
            string kind,
            string q,
            NavigationService navigation,
            CancellationToken ct) =>
        {
            var choices = await navigation.StatisticsChoicesAsync(
                module, menu, kind, q, ct);
            return Results.Json(choices);
        });

        // Generates statistics for a module/menu pair from the posted request.
        app.MapPost("/api/statistics/{module}/{menu}", async (
            string module,
            string menu,
            StatisticsRequest request,
            NavigationService navigation,
            CancellationToken ct) =>
        {
            var result = await navigation.GenerateStatisticsAsync(module, menu, request, ct);
            return Results.Json(result);
        });

        // Returns the array directly, and minimal APIs serialize it as JSON. The caption is null
        // for any table name that has no entry in the caption snapshot.
        app.MapGet("/api/tables", async (DatabaseSession database, ModuleCatalog catalog, CancellationToken ct) =>
        {
            var tables = await database.GetTablesAsync(ct);
            var captions = catalog.CaptionSnapshot();
            return tables.Select(t => new
            {
                name = t.Name,
                kind = t.Kind,
                caption = captions.GetValueOrDefault(t.Name)
            }).ToArray();
        });

        // The table name comes straight from the route. The last two arguments of PreviewAsync are
        // fixed as null and false.
        app.MapGet("/api/tables/{table}/rows", async (
            string table,
            int? limit,
            int? offset,
            DatabaseSession database,
            CancellationToken ct) =>
        {
            // With no paging values, the first 50 rows are returned, starting from offset 0, in
            // table order.
            var preview = await database.PreviewAsync(table, limit ?? 50, offset ?? 0, null, false);
            return Results.Json(preview);
        });

        // Returns the module list directly, without Results.Json, and relies on the framework's
        // default JSON serialization.
        app.MapGet("/api/modules", (FormCatalog catalog) => catalog.Modules());

        app.MapGet("/api/navigation", async (NavigationService navigation, CancellationToken ct) =>
        {
            var menus = await navigation.MenusAsync(ct);
            return Results.Json(menus);
        });

        // Diagnostics come synchronously from the navigation catalog.
        app.MapGet("/api/navigation/diagnostics", (NavigationCatalog catalog) =>
            Results.Json(catalog.Diagnostics()));

        app.MapGet("/api/navigation/{module}/{menu}/{item}/panels", async (
            string module,
            string menu,
            string item,
            NavigationService navigation,
            CancellationToken ct) =>
        {
            var panels = await navigation.PanelsAsync(module, menu, item, ct);
            return Results.Json(panels);
        });

        // field is required, while q and selected are optional and may be null when passed on.
        app.MapGet("/api/navigation/{module}/{menu}/{item}/search-relations", async (
            string module,
            string menu,
            string item,
            string field,
            string? q,
            string? selected,
            NavigationService navigation,
            CancellationToken ct) =>
        {
            var relations = await navigation.SearchRelationsAsync(
                module, menu, item, field, q, selected, ct);
            return Results.Json(relations);
        });

        // Without paging or sort values, the first 50 rows from offset 0 are returned in ascending
        // order, with a null sort column.
        app.MapGet("/api/navigation/{module}/{menu}/{item}/rows", async (
            string module,
            string menu,
            string item,
            int? limit,
            int? offset,
            string? sortColumn,
            bool? descending,
            NavigationService navigation,
            CancellationToken ct) =>
        {
            var preview = await navigation.PreviewAsync(
                module,
                menu,
                item,
                limit ?? 50,
                offset ?? 0,
                sortColumn,
                descending ?? false,
                ct);
            return Results.Json(preview);
        });

        // The count is a long and is returned as { rows }.
        app.MapPost("/api/navigation/{module}/{menu}/{item}/selection-count", async (
            string module,
            string menu,
            string item,
            NavigationSelectionCountRequest request,
            NavigationListActionService actions,
            CancellationToken ct) =>
        {
            long rows = await actions.CountSelectionAsync(
                module, menu, item, request, ct);
            return Results.Json(new { rows });
        });

        // Builds a CSV or XML export of a list and streams it back.
        app.MapPost("/api/navigation/{module}/{menu}/{item}/csv", async (
            string module,
            string menu,
            string item,
            NavigationCsvRequest request,
            NavigationListActionService actions,
            HttpContext context,
            CancellationToken ct) =>
        {
            using NavigationCsvFile file = await actions.PrepareCsvAsync(
                module, menu, item, request, ct);
            // The row count header must be set before the response body starts, which is why it is
            // set before the stream result is returned. InvariantCulture keeps the number free of
            // culture-specific separators.
            context.Response.Headers["X-CSV-Row-Count"] = file.Rows
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Only "xml" gets the XML content type, and every other format gets the CSV one. The
            // file name always ends with the Format value, so "csv" gives "eksport.csv" and "xml"
            // gives "eksport.xml".
            return Results.Stream(
                file.OpenRead(),
                request.Format == "xml" ? "application/xml; charset=utf-8" : "text/csv; charset=utf-8",
                "eksport." + request.Format);
        });

        app.MapPost("/api/navigation/{module}/{menu}/{item}/print", async (
            string module,
            string menu,
            string item,
            NavigationPrintRequest request,
            NavigationListActionService actions,
            CancellationToken ct) =>
        {
            var result = await actions.PrintAsync(module, menu, item, request, ct);
            return Results.Json(result);
        });

        // Warms the list on the server and returns 204 with no body.
        app.MapPost("/api/navigation/{module}/{menu}/{item}/prepare", async (
            string module,
            string menu,
            string item,
            NavigationListActionService navigation,
            CancellationToken ct) =>
        {
            await navigation.WarmAsync(
                module,
                menu,
                item,
                ct);
            return Results.NoContent();
        });

        // Closing a thread list window is handled by DatabaseSession directly and also returns
        // 204.
        app.MapPost("/api/navigation/{module}/{menu}/{item}/thread-window/close", async (
            string module,
            string menu,
            string item,
            SourceThreadListWindowRequest request,
            DatabaseSession database,
            CancellationToken ct) =>
        {
            await database.CloseSourceListWindowAsync(module, menu, item, request, ct);
            return Results.NoContent();
        });

        app.MapPost("/api/navigation/{module}/{menu}/{item}/action", async (
            string module,
            string menu,
            string item,
            NavigationListActionRequest request,
            NavigationListActionService navigation,
            CancellationToken ct) =>
        {
            var result = await navigation.ActionAsync(module, menu, item, request, ct);
            return Results.Json(result);
        });

        app.MapPost("/api/navigation/{module}/{menu}/{item}/delete", async (
            string module,
            string menu,
            string item,
            NavigationDeleteRequest request,
            NavigationListActionService navigation,
            CancellationToken ct) =>
        {
            var result = await navigation.DeleteAsync(module, menu, item, request, ct);
            return Results.Json(result);
        });

        // The GET on trash reports whether a record trash exists for the list. The POST on the
        // same path empties it.
        app.MapGet("/api/navigation/{module}/{menu}/{item}/trash", async (
            string module,
            string menu,
            string item,
            NavigationListActionService navigation,
            CancellationToken ct) =>
        {
            bool available = await navigation.HasRecordTrashAsync(
                module, menu, item, ct);
            return Results.Json(new { available });
        });

        app.MapPost("/api/navigation/{module}/{menu}/{item}/trash", async (
            string module,
            string menu,
            string item,
            NavigationTrashRequest request,
            NavigationListActionService navigation,
            CancellationToken ct) =>
        {
            var result = await navigation.EmptyRecordTrashAsync(module, menu, item, request, ct);
            return Results.Json(result);
        });

        app.MapPost("/api/navigation/{module}/{menu}/{item}/inline", async (
            string module,
            string menu,
            string item,
            NavigationInlineRequest request,
            NavigationListActionService navigation,
            CancellationToken ct) =>
        {
            var result = await navigation.InlineAsync(module, menu, item, request, ct);
            return Results.Json(result);
        });

        // Labels and envelopes receive the form catalog and the same PrintJobStore that the
        // print-preview route reads jobs from.
        app.MapPost("/api/navigation/{module}/{menu}/{item}/labels", async (
            string module,
            string menu,
            string item,
            NavigationLabelsRequest request,
            NavigationListActionService navigation,
            FormCatalog forms,
            PrintJobStore jobs,
            CancellationToken ct) =>
        {
            var result = await navigation.LabelsAsync(
                module, menu, item, request, forms, jobs, ct);
            return Results.Json(result);
        });

        app.MapPost("/api/navigation/{module}/{menu}/{item}/envelopes", async (
            string module,
            string menu,
            string item,
            NavigationEnvelopesRequest request,
            NavigationListActionService navigation,
            FormCatalog forms,
            PrintJobStore jobs,
            CancellationToken ct) =>
        {
            var result = await navigation.EnvelopesAsync(
                module, menu, item, request, forms, jobs, ct);
            return Results.Json(result);
        });

        // The archive is returned from an in-memory byte array, with the file name chosen by the
        // service.
        app.MapPost("/api/navigation/{module}/{menu}/{item}/attachments/zip", async (
            string module,
            string menu,
            string item,
            NavigationAttachmentArchiveRequest request,
            NavigationListActionService navigation,
            AttachmentFtp ftp,
            CancellationToken ct) =>
        {
            var file = await navigation.DownloadAttachmentsAsync(
                module, menu, item, request, ftp, ct);
            return Results.File(file.Bytes, "application/zip", file.FileName);
        });

        // Uses the same archive request as the zip download but returns a mail draft result
        // instead of a file.
        app.MapPost("/api/navigation/{module}/{menu}/{item}/attachments/mail-draft", async (
            string module,
            string menu,
            string item,
            NavigationAttachmentArchiveRequest request,
            NavigationListActionService navigation,
            AttachmentFtp ftp,
            CancellationToken ct) =>
        {
            var result = await navigation.PrepareAttachmentMailAsync(
                module, menu, item, request, ftp, ct);
            return Results.Json(result);
        });

        // Saves the address layout with PUT and returns the service result as JSON.
        app.MapPut("/api/navigation/{module}/{menu}/{item}/address-layout", async (
            string module,
            string menu,
            string item,
            AddressLayoutSaveRequest request,
            NavigationListActionService navigation,
            CancellationToken ct) =>
            Results.Json(await navigation.SaveAddressLayoutAsync(
                module, menu, item, request, ct)));

        // Note the argument order: the cancellation token comes right after the value, before
        // format, width and height.
        app.MapPost("/api/print/address-barcode", async (
            AddressBarcodeRequest request,
            DatabaseSession database,
            CancellationToken ct) =>
            Results.Json(await database.AddressBarcodePreviewAsync(
                request.Value,
                ct,
                request.Format,
                request.Width,
                request.Height)));

        // Lives outside /api. The id identifies a job in PrintJobStore, and duplicate defaults to
        // false.
        app.MapGet("/print-preview/{id}", (
            string id,
            bool? duplicate,
            PrintJobStore jobs,
            HttpContext context) =>
        {
            // no-store keeps the browser from reusing an earlier rendering of the job.
            context.Response.Headers.CacheControl = "no-store";
            return Results.Content(
                jobs.Get(id).RenderHtml(duplicate ?? false),
                "text/html; charset=utf-8");
        });

        // Runs a preview action for a list and returns the service result.
        app.MapPost("/api/navigation/{module}/{menu}/{item}/preview-action", async (
            string module,
            string menu,
            string item,
            SourceListPreviewRequest request,
            NavigationListActionService navigation,
            CancellationToken ct) =>
        {
            var result = await navigation.PreviewActionAsync(
                module,
                menu,
                item,
                request,
                ct);
            return Results.Json(result);
        });

        // The scanner reply is the JSON body and goes to ScannerAsync with the list route values.
        app.MapPost("/api/navigation/{module}/{menu}/{item}/scanner", async (
            string module,
            string menu,
            string item,
            SourceScannerReply reply,
            NavigationListActionService navigation,
            CancellationToken ct) =>
        {
            var result = await navigation.ScannerAsync(
                module,
                menu,
                item,
                reply,
                ct);
            return Results.Json(result);
        });

        // Context requests return a typed NavigationContextResult, serialized as JSON.
        app.MapPost("/api/navigation/{module}/{menu}/{item}/context", async (
            string module,
            string menu,
            string item,
            NavigationContextRequest request,
            NavigationListActionService navigation,
            CancellationToken ct) =>
        {
            NavigationContextResult result = await navigation.ContextAsync(
                module,
                menu,
                item,
                request,
                ct);
            return Results.Json(result);
        });

        // The photo collector review and method routes take separate request types but have the
        // same shape, returning whatever object the service builds.
        app.MapPost(
            "/api/navigation/{module}/{menu}/{item}/photo-collector/review",
            async (
                string module,
                string menu,
                string item,
                SourcePhotoListReviewRequest request,
                NavigationListActionService navigation,
                CancellationToken ct) =>
            {
                object result = await navigation.ReviewPhotoListAsync(
                    module,
                    menu,
                    item,
                    request,
                    ct);
                return Results.Json(result);
            });

        app.MapPost(
            "/api/navigation/{module}/{menu}/{item}/photo-collector/method",
            async (
                string module,
                string menu,
                string item,
                SourcePhotoListMethodRequest request,
                NavigationListActionService navigation,
                CancellationToken ct) =>
            {
                object result = await navigation.RunPhotoListMethodAsync(
                    module,
                    menu,
                    item,
                    request,
                    ct);
                return Results.Json(result);
            });

        app.MapPost(
            "/api/navigation/{module}/{menu}/{item}/photo-collector/upload",
            async (
                string module,
                string menu,
                string item,
                HttpContext context,
                NavigationListActionService navigation,
                AttachmentFtp storage,
                CancellationToken ct) =>
            {
                // The callback returns the photo list only when Token and ThreadWindow are both
                // exactly 48 characters long, and null otherwise. A null Token makes ?.Length
                // null, which is not equal to 48, so it also yields null.
                var (request, uploads) = await AttachmentEndpoints.ReadCollectorUpload(
                    context,
                    (SourcePhotoListUpload request) =>
                        request.Token?.Length == 48
                        && request.ThreadWindow?.Length == 48
                            ? request.Photos
                            : null,
                    ct);
                // The parsed request and its uploads are saved together, with the attachment
                // storage passed in.
                object result = await navigation.SavePhotoListAsync(
                    module,
                    menu,
                    item,
                    request,
                    uploads,
                    storage,
                    ct);
                return Results.Json(result);
            });

        // The GET on native returns options. The POST on the same path runs the native request
        // with SourceGroupsService.
        app.MapGet("/api/navigation/{module}/{menu}/{item}/native", async (
            string module,
            string menu,
            string item,
            NavigationListActionService navigation,
            CancellationToken ct) =>
        {
            var options = await navigation.NativeOptionsAsync(module, menu, item, ct);
            return Results.Json(options);
        });

        // allFields defaults to false when it is absent and is passed after the cancellation
        // token.
        app.MapGet("/api/navigation/{module}/{menu}/{item}/import", async (
            string module,
            string menu,
            string item,
            bool? allFields,
            FormService forms,
            CancellationToken ct) =>
        {
            var definition = await forms.ListImportAsync(module, menu, item, ct, allFields ?? false);
            return Results.Json(definition);
        });

        // Imports one row into the list from the posted request.
        app.MapPost("/api/navigation/{module}/{menu}/{item}/import", async (
            string module,
            string menu,
            string item,
            ListImportRowRequest request,
            FormService forms,
            CancellationToken ct) =>
        {
            var result = await forms.ListImportRowAsync(module, menu, item, request, ct);
            return Results.Json(result);
        });

        app.MapPost("/api/navigation/{module}/{menu}/{item}/native", async (
            string module,
            string menu,
            string item,
            NativeListRequest request,
            NavigationListActionService navigation,
            SourceGroupsService groups,
            CancellationToken ct) =>
        {
            var result = await navigation.NativeAsync(module, menu, item, request, groups, ct);
            return Results.Json(result);
        });

        // Static local function, so it captures nothing from the enclosing method. Matching is
        // exact and case-sensitive: "Phone" or "duplicates" fall through to the 404 ApiException.
        static ColumnPlugin ParsePlugin(string plugin) => plugin switch
        {
            "phone" => ColumnPlugin.Phone,
            "replace" => ColumnPlugin.Replace,
            _ => throw new ApiException(404, "plugin_text_missing", "Nie znaleziono wtyczki zmiany tekstu.")
        };
    }

}
