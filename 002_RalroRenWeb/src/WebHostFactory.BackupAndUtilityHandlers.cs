/*
 * HTTP handlers for backups, schema changes, printing, utilities, preferences, fiscal devices and
 * MCP. Each handler takes its request values and injected services, makes one or two service
 * calls, and wraps the result in Results.Json, Results.File or Results.NoContent. Developer-only
 * handlers check the license or developer access first and throw ApiException 403 when it is off.
 * The backup upload handler enforces size and form-shape rules before handing the stream to
 * DatabaseBackups. Saving device settings disconnects the fiscal device before the new values are
 * stored.
 */
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using MailKit.Net.Smtp;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Server;
using RalroRen.Web.Database;
using RalroRen.Web.Devices;
using RalroRen.Web.Modules;
using RalroRen.Web.Forms;
using RalroRen.Web.Interface;
using RalroRen.Web.Rag;
using RalroRen.Web.Navigation;
using RalroRen.Web.Printing;
using RalroRen.Web.Licensing;
using RalroRen.Web.Schema;
using RalroRen.Web.Tools;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;

namespace RalroRen.Web;

public static partial class WebHostFactory
{

    /// <summary>
    /// Returns the MCP and RAG documentation content. It needs an administrator and developer mode.
    /// </summary>
    static async Task<IResult> GetMcpDocumentation(RalroRen.Web.Database.DatabaseSession db, RalroRen.Web.Licensing.LicenseService license, System.Threading.CancellationToken ct) {
        // The administrator check runs first, so a non-administrator fails here before the
        // developer-mode check is reached.
        await db.RequireAdministratorAsync(ct);
        if (!license.DeveloperEnabled)
        {
            throw new ApiException(403, "mcp_documentation_developer_only", "Dokumentacja MCP i RAG jest dostępna tylko w trybie developera.");
        }

        return Results.Json(McpDocumentation.Content());
    }

    /// <summary>
    /// Passes the MCP settings request straight to LocalMcpService.Configure and returns its result
    /// as JSON.
    /// </summary>
    static async Task<IResult> ConfigureMcp(McpSettingsRequest request, LocalMcpService mcp, System.Threading.CancellationToken ct) {
        return Results.Json(await mcp.Configure(request, ct));
    }

    /// <summary>
    /// Loads the configured database profiles first, then asks the backup history for the status of
    /// each of those profiles.
    /// </summary>
    static async Task<IResult> GetProfileBackupStatuses(DatabaseProfiles profiles, DatabaseBackupHistory history, CancellationToken ct) => Results.Json(await history.ForProfilesAsync(await profiles.GetAsync(ct), ct));
    /// <summary>
    /// The status is for the active session's database, looked up against the shared backup
    /// history.
    /// </summary>
    static async Task<IResult> GetCurrentBackupStatus(DatabaseSession database, DatabaseBackupHistory history, CancellationToken ct) => Results.Json(await database.GetBackupStatusAsync(history, ct));
    /// <summary>
    /// Without developer access the backup leaves out the RAG tables, whatever the request asked.
    /// </summary>
    static async Task<IResult> CreateBackupJob(DatabaseBackupRequest request, DatabaseBackups backups, DeveloperAccess access, CancellationToken ct) => Results.Json(await backups.ExportAsync(access.Current.Enabled ? request : request with { ExcludeRagTables = true }, ct));
    /// <summary>
    /// Looks up a backup job by the id taken from the route.
    /// </summary>
    static async Task<IResult> GetBackupJob(string jobId, DatabaseBackups backups, CancellationToken ct) => Results.Json(await backups.GetJobAsync(jobId, ct));
    /// <summary>
    /// Streams a finished backup job's file back as a download, named after the job's FileName.
    /// </summary>
    static async Task<IResult> DownloadBackupJob(string jobId, DatabaseBackups backups, CancellationToken ct)
    {
        // The job record is read before the file is opened, because its FileName sets both the
        // download name and the content type.
        var job = await backups.GetJobAsync(jobId, ct);
        var stream = await backups.OpenJobFileAsync(jobId, ct);
        return Results.File(
            stream,
            job.FileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ? "application/xml" : "application/sql",
            job.FileName);
    }
    /// <summary>
    /// Deletes the job through DatabaseBackups and answers 204 with no body.
    /// </summary>
    static async Task<IResult> DeleteBackupJob(string jobId, DatabaseBackups backups, CancellationToken ct)
    {
        await backups.DeleteJobAsync(jobId, ct);
        return Results.NoContent();
    }

    /// <summary>
    /// Accepts a multipart upload of one SQL, XML or .mig file plus a connectionId and starts an
    /// import job. Size, form shape and field checks all run before the file stream is opened.
    /// </summary>
    static async Task<IResult> ImportBackupJob(HttpContext context, DatabaseBackups backups, CancellationToken ct)
    {
        // Fast rejection when the client declares a large body. The limit is 1 GiB + 64 KiB =
        // 1073807360 bytes, which leaves room for the form's boundaries and text fields around a
        // file of at most 1 GiB. A request with no Content-Length (null) passes this check and is
        // limited only by the body-size feature below.
        if (context.Request.ContentLength is > 1024L * 1024 * 1024 + 64L * 1024)
        {
            throw new ApiException(
                StatusCodes.Status413PayloadTooLarge,
                "backup_size_limit",
                "Plik migracji przekracza limit przesyłania 1 GiB.");
        }

        var bodyLimit = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
        // The server's default body limit is raised to the same 1073807360 bytes. This is skipped
        // when the feature is missing or already read-only, which happens once body reading has
        // begun, so the existing limit then applies.
        if (bodyLimit is not null && !bodyLimit.IsReadOnly)
        {
            bodyLimit.MaxRequestBodySize = 1024L * 1024 * 1024 + 64L * 1024;
        }

        // Non-form bodies are rejected before any reading is attempted.
        if (!context.Request.HasFormContentType)
        {
            throw new ApiException(StatusCodes.Status400BadRequest, "invalid_backup_request",
                "Prześlij plik SQL/XML/.mig w polu file oraz identyfikator connectionId.");
        }

        IFormCollection form;
        try
        {
            form = await context.Request.ReadFormAsync(ct);
        }
        catch (InvalidDataException)
        {
            throw new ApiException(StatusCodes.Status400BadRequest, "backup_upload_invalid",
                "Nie można odczytać przesłanego formularza kopii. Może być niekompletny, uszkodzony albo przekraczać limit przesyłania. Wybierz plik ponownie i sprawdź limit w oknie odtwarzania.");
        }
        var upload = form.Files.GetFile("file");
        var connectionId = form["connectionId"].ToString();
        // Requires exactly one file, and it must be under the field name "file". A zero-length
        // file, a file over 1 GiB (1073741824 bytes), a second file, or a missing or empty
        // connectionId all get the same 400.
        if (upload is null || form.Files.Count != 1 || upload.Length <= 0
            || upload.Length > 1024L * 1024 * 1024
            || string.IsNullOrEmpty(connectionId))
        {
            throw new ApiException(
                StatusCodes.Status400BadRequest,
                "invalid_backup_request",
                "Wybierz jeden plik SQL/XML/.mig i identyfikator bieżącego połączenia.");
        }

        // The upload stream is disposed when the handler returns, so ImportJobAsync must have read
        // or copied everything it needs before its task completes.
        await using var upstream = upload.OpenReadStream();
        // archivePassword is optional. An absent form field reaches the importer as an empty
        // string.
        var job = await backups.ImportJobAsync(upstream, upload.FileName, connectionId, ct, form["archivePassword"].ToString());
        return Results.Json(job);
    }

    /// <summary>
    /// Restores the current database from the posted request and returns DatabaseBackups' result as
    /// JSON.
    /// </summary>
    static async Task<IResult> RestoreCurrentDatabase(CurrentDatabaseRestoreRequest request, DatabaseBackups backups, CancellationToken ct) => Results.Json(await backups.RestoreCurrentAsync(request, ct));

    /// <summary>
    /// Returns the planned schema changes for a module. The plan is built only when the license
    /// reports developer mode.
    /// </summary>
    static async Task<IResult> PlanSchema(string module, SchemaCoordinator schema, LicenseService license, CancellationToken ct)
    {
        if (!license.DeveloperEnabled)
        {
            throw new ApiException(403, "schema_developer_only", "Struktura bazy jest dostępna tylko w trybie developera.");
        }

        return Results.Json(await schema.PlanAsync(module, ct));
    }
    /// <summary>
    /// Applies schema changes for a module. It uses the same developer gate and error code as
    /// PlanSchema, so both are refused the same way.
    /// </summary>
    static async Task<IResult> ApplySchema(string module, ApplySchemaRequest request, SchemaCoordinator schema, LicenseService license, CancellationToken ct)
    {
        if (!license.DeveloperEnabled)
        {
            throw new ApiException(403, "schema_developer_only", "Struktura bazy jest dostępna tylko w trybie developera.");
        }

        return Results.Json(await schema.ApplyAsync(module, request, ct));
    }
    /// <summary>
    /// Follows the same path as PrepareSourcePrint, but with a fixed module and key and a
    /// SourcePrintRequest whose three values are all null.
    /// </summary>
    static async Task<IResult> PrepareInvoicePrint(string id, FormService forms, PrintJobStore jobs, InvoiceDocuments invoices, CancellationToken ct) => Results.Json(await forms.PreparePrintAsync("04_faktury", "dk_faktury:idsprzedazowa", id, new SourcePrintRequest(null, null, null), jobs, invoices, ct));
    static async Task<IResult> PrepareSourcePrint(string module, string key, string id, SourcePrintRequest request, FormService forms, PrintJobStore jobs, InvoiceDocuments invoices, CancellationToken ct) => Results.Json(await forms.PreparePrintAsync(module, key, id, request, jobs, invoices, ct));
    static async Task<IResult> PrepareSelectedListPrint(string module, string key, SelectedListPrintRequest request, FormService forms, PrintJobStore jobs, CancellationToken ct) => Results.Json(await forms.PrepareSelectedListPrintAsync(module, key, request, jobs, ct));
    static IResult GetUptime(UtilityRuntime runtime) => Results.Json(runtime.Uptime());
    /// <summary>
    /// When no limit is given, 100 log entries are requested.
    /// </summary>
    static IResult GetLogs(int? limit, UtilityRuntime runtime) => Results.Json(runtime.Logs(limit ?? 100));
    static async Task<IResult> GetStatistics(UtilityTools tools, CancellationToken ct) => Results.Json(await tools.StatisticsAsync(ct));
    static async Task<IResult> ClearCaches(AdministrationCacheRequest request, AdministrationTools administration, CancellationToken ct) => Results.Json(await administration.ClearCachesAsync(request, ct));
    /// <summary>
    /// Interest and cashier calculations are static UtilityTools functions that need no injected
    /// service.
    /// </summary>
    static IResult CalculateInterest(InterestRequest request) => Results.Json(UtilityTools.Interest(request));
    static IResult CalculateCashier(CashierRequest request) => Results.Json(UtilityTools.Cashier(request));
    /// <summary>
    /// Without query values, the preview asks for 50 rows starting at offset 0.
    /// </summary>
    static async Task<IResult> PreviewUtility(string kind, int? limit, int? offset, DatabaseSession database, CancellationToken ct) => Results.Json(await database.PreviewUtilityAsync(kind, limit ?? 50, offset ?? 0, ct));
    static async Task<IResult> GetInvoiceTemplate(InvoiceTemplateSettings settings, CancellationToken ct) => Results.Json(await settings.GetAsync(ct));
    static async Task<IResult> SaveInvoiceTemplate(InvoiceTemplateRequest request, InvoiceTemplateSettings settings, CancellationToken ct) => Results.Json(await settings.SaveAsync(request, ct));
    static async Task<IResult> PreviewInvoiceTemplate(InvoiceTemplateSettings settings, PrintJobStore jobs, CancellationToken ct) => Results.Json(await UtilityPrinting.TemplatePreview(settings, jobs, ct));
    static IResult PrintBarcode(BarcodePrintRequest request, PrintJobStore jobs) => Results.Json(UtilityPrinting.Barcode(request, jobs));
    /// <summary>
    /// Builds a barcode label print job for the direct-print path.
    /// </summary>
    static async Task<IResult> PrepareBarcodeLabel(BarcodeLabelRequest request, PrintJobStore jobs,
        DatabaseSession database, CancellationToken ct)
    {
        // Direct-print authorization is awaited first, so if that call throws, no label job is
        // created in the store.
        await database.AuthorizeDirectPrintAsync(ct);
        return Results.Json(BarcodeLabelPrinting.Prepare(request, jobs));
    }
    /// <summary>
    /// Only the request's Scope is passed to the importer. Other request fields are not read here.
    /// </summary>
    static async Task<IResult> ImportReferenceCurrencies(ReferenceCurrencyImportRequest request, ReferenceCurrencyImport importer, CancellationToken ct) => Results.Json(await importer.RunAsync(request.Scope, ct));
    static async Task<IResult> GetLocalPreferences(LocalPreferences preferences, CancellationToken ct) => Results.Json(await preferences.GetForUiAsync(ct));
    static async Task<IResult> GetLayoutSplits(LocalPreferences preferences, CancellationToken ct) => Results.Json(await preferences.GetLayoutSplitsAsync(ct));
    static async Task<IResult> SetLayoutSplit(LocalLayoutSplitUpdate request, LocalPreferences preferences, CancellationToken ct)
    {
        await preferences.SetLayoutSplitAsync(request, ct);
        return Results.NoContent();
    }
    static IResult GetSourceCacheStatus(SourceArtifactCache cache) => Results.Json(cache.Status());
    static IResult GetDesktopAvailability(LocalDesktopPreferences desktop) => Results.Json(new { available = desktop.Available });
    /// <summary>
    /// Empties the source artifact cache, then invalidates the form and navigation catalogs. The
    /// status is read after clearing, so the response shows the emptied cache.
    /// </summary>
    static IResult ClearSourceCache(SourceArtifactCache cache, FormCatalog forms, NavigationCatalog navigation)
    {
        cache.Clear();
        forms.Invalidate();
        navigation.Invalidate();
        return Results.Json(cache.Status());
    }

    /// <summary>
    /// Only an explicit refresh=true forces a reload. A missing refresh or refresh=false both pass
    /// false.
    /// </summary>
    static IResult GetLanguages(bool? refresh, LanguageCatalog languages) => Results.Json(languages.Choices(refresh == true));
    static IResult GetLanguageBundle(string code, bool? refresh, LanguageCatalog languages) => Results.Json(languages.Bundle(code, refresh == true));
    static async Task<IResult> GetInterfacePreferences(InterfacePreferencesStore preferences, CancellationToken ct) => Results.Json(await preferences.GetAsync(ct));
    static async Task<IResult> SavePersonalInterface(PersonalInterfaceRequest value, InterfacePreferencesStore preferences, CancellationToken ct) => Results.Json(await preferences.SaveAsync(value, ct));
    static async Task<IResult> SaveGlobalInterface(GlobalInterfaceRequest value, InterfacePreferencesStore preferences, CancellationToken ct)
    {
        return Results.Json(await preferences.SaveGlobalAsync(value, ct));
    }

    static async Task<IResult> GetDeviceSettings(DeviceSettings settings, CancellationToken ct) =>
        Results.Json(await settings.GetAsync(ct));

    static async Task<IResult> GetBioSysImportOptions(DatabaseSession database, CancellationToken ct) =>
        Results.Json(await database.GetBioSysManualImportOptionsAsync(ct));

    /// <summary>
    /// Runs the manual BioSys import on the current session and reports how many entries were
    /// added.
    /// </summary>
    static async Task<IResult> ImportBioSysManually(BioSysManualImportRequest request,
        DatabaseSession database, CancellationToken ct)
    {
        var added = await database.ImportBioSysManuallyAsync(request, ct);
        return Results.Json(new { count = added });
    }

    /// <summary>
    /// Saves device preferences. The value is validated first, then the fiscal device is
    /// disconnected, and only then are the new settings saved and returned.
    /// </summary>
    static async Task<IResult> SaveDeviceSettings(DevicePreferenceValue value, DeviceSettings settings,
        FiscalService fiscal, CancellationToken ct)
    {
        // Validation comes before the disconnect, so an invalid value leaves the current fiscal
        // connection untouched.
        value.Validate();
        // Disconnecting before saving means no connection opened under the old settings stays open
        // after the change.
        await fiscal.DisconnectAsync(ct);
        return Results.Json(await settings.SaveAsync(value, ct));
    }

    static async Task<IResult> GetPendingFiscalJobs(FiscalService fiscal, CancellationToken ct) =>
        Results.Json(await fiscal.PendingAsync(ct));

    static async Task<IResult> TestFiscalConnection(FiscalConnectionRequest value, FiscalService fiscal, CancellationToken ct) =>
        Results.Json(await fiscal.TestConnectionAsync(value, ct));

    static IResult GetSerialPorts() => Results.Json(SerialPortInventory.Read());

    /// <summary>
    /// Probes for fiscal devices using the current serial port list and the saved scale port.
    /// </summary>
    static async Task<IResult> DiscoverFiscalDevices(FiscalDiscoveryRequest request, DeviceSettings settings,
        FiscalService fiscal, CancellationToken ct)
    {
        // The stored settings are read only to get ScalePort, which is passed to discovery
        // together with the live port list.
        var values = await settings.GetAsync(ct);
        var result = await fiscal.DiscoverAsync(
            request, SerialPortInventory.Read(), values.ScalePort, ct);
        return Results.Json(result);
    }

    static async Task<IResult> PrintFiscalTest(FiscalTestRequest value, FiscalService fiscal, CancellationToken ct) =>
        Results.Json(await fiscal.PrintTestAsync(value, ct));

    /// <summary>
    /// Marks one pending fiscal job, identified by its Guid, as acknowledged. Answers 204.
    /// </summary>
    static async Task<IResult> AcknowledgeFiscalJob(Guid id, FiscalService fiscal, CancellationToken ct)
    {
        await fiscal.AcknowledgeAsync(id, ct);
        return Results.NoContent();
    }

    static async Task<IResult> DisconnectFiscal(FiscalService fiscal, CancellationToken ct)
    {
        await fiscal.DisconnectAsync(ct);
        return Results.NoContent();
    }

}
