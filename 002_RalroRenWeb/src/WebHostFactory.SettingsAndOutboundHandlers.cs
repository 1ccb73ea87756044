/*
 * Minimal-API endpoint handlers for local preferences, settings and addon previews, outbound mail
 * and SMS queues, help reports, developer logs, health, the workspace assistant and access
 * settings. Most handlers take route values, query values or a bound body plus injected services,
 * make one service call and return the result as JSON, either through Results.Json or by returning
 * the service Task so the framework serializes it. The handlers keep no shared state. Two
 * endpoints reject any query string or request body before acting, one is gated by the developer
 * license flag, and the paged previews default to 50 rows from offset 0.
 */
using System.IO.Compression;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.StaticFiles;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Navigation;
using RalroRen.Web.Rag;
using RalroRen.Web.Tools;

namespace RalroRen.Web;

public static partial class WebHostFactory
{
/// <summary>
/// The save path depends on the value. When it changes the database directory, the save is passed
/// as a delegate to ConfigureLocalFoldersAsync, and that call's awaited result is returned.
/// Otherwise the preference is saved directly. Both branches must yield the same type for the
/// conditional expression to compile.
/// </summary>
public static async Task<IResult> SaveLocalPreference(LocalPreferenceValue value, LocalPreferences preferences, DatabaseSession database, CancellationToken ct)
{
    // The lambda captures ct, so a save run later by ConfigureLocalFoldersAsync still observes the
    // request's cancellation.
    var result = preferences.ChangesDatabaseDirectory(value)
        ? await database.ConfigureLocalFoldersAsync(() => preferences.SaveAsync(value, ct), ct)
        : await preferences.SaveAsync(value, ct);
    return Results.Json(result);
}

public static async Task<IResult> SetLocalRowHeight(LocalRowHeightUpdate value, LocalPreferences preferences, CancellationToken ct)
{
    var result = await preferences.SetRowHeightAsync(value.RowHeight, ct);
    return Results.Json(result);
}

public static async Task<IResult> ResetLocalConfirmations(LocalPreferences preferences, CancellationToken ct)
{
    var result = await preferences.ResetConfirmationsAsync(ct);
    return Results.Json(result);
}

public static async Task<IResult> GetCurrencyMenu(SettingsCurrencyActions actions, CancellationToken ct)
{
    var menu = await actions.MenuAsync(ct);
    return Results.Json(menu);
}

/// <summary>
/// The scope comes from the route and the navigation context from the body. Both are forwarded
/// unchanged, so validation of scope happens in SettingsCurrencyActions.
/// </summary>
public static async Task<IResult> ExecuteCurrencyAction(string scope, NavigationContextRequest request, SettingsCurrencyActions actions, CancellationToken ct)
{
    var result = await actions.ExecuteAsync(scope, request, ct);
    return Results.Json(result);
}

public static async Task<IResult> GetXmlMenu(string kind, SettingsXmlActions actions, CancellationToken ct)
{
    var menu = await actions.MenuAsync(kind, ct);
    return Results.Json(menu);
}

public static async Task<IResult> ExecuteXmlAction(string kind, string scope, NavigationContextRequest request, SettingsXmlActions actions, CancellationToken ct)
{
    var result = await actions.ExecuteAsync(kind, scope, request, ct);
    return Results.Json(result);
}

/// <summary>
/// With no limit or offset in the query, the first page is 50 rows from offset 0. Explicit values,
/// including zero or negative ones, pass through unchanged.
/// </summary>
public static async Task<IResult> PreviewSettings(
    string kind,
    int? limit,
    int? offset,
    DatabaseSession database,
    FormCatalog forms,
    CancellationToken ct)
{
    // The groups argument is null here, while PreviewFilteredSettings passes filter.Groups through
    // the same call. Note that ct comes before forms in this method's argument order.
    var result = await database.PreviewSettingsAsync(kind, limit ?? 50, offset ?? 0, ct, forms, null);
    return Results.Json(result);
}

public static async Task<IResult> PreviewFilteredSettings(
    string kind,
    int? limit,
    int? offset,
    SettingsCategoryFilter filter,
    DatabaseSession database,
    FormCatalog forms,
    CancellationToken ct)
{
    // Only the category groups from the bound filter are forwarded. Paging defaults match
    // PreviewSettings.
    var result = await database.PreviewSettingsAsync(kind, limit ?? 50, offset ?? 0, ct, forms, filter.Groups);
    return Results.Json(result);
}

public static async Task<IResult> GetSettingsCategories(string kind, DatabaseSession database, FormCatalog forms, CancellationToken ct)
{
    var result = await database.SettingsCategoriesAsync(kind, forms, ct);
    return Results.Json(result);
}

public static async Task<IResult> GetSourceSetupEditors(FormService forms, CancellationToken ct)
{
    var menu = await forms.SourceSetupEditorsAsync(ct);
    return Results.Json(menu);
}

public static async Task<IResult> GetSettingsEditor(
    string kind,
    string id,
    FormService forms,
    CancellationToken ct)
{
    var result = await forms.SettingsEditorAsync(kind, id, ct);
    return Results.Json(result);
}

/// <summary>
/// The endpoint must be called with no input of any kind, and it fails with 400 before any setup
/// work starts.
/// </summary>
public static async Task<IResult> PrepareSourceOption(
    HttpRequest request,
    FirstRunDatabase setup,
    CancellationToken ct)
{
    // The request is rejected if any one of these holds: a query string (even "?" alone gives
    // HasValue), a positive Content-Length, a Transfer-Encoding header (a chunked body with no
    // length), or the body-detection feature reporting CanHaveBody. A missing feature counts as no
    // body. A bodiless request with Content-Length 0 passes.
    if (request.QueryString.HasValue ||
        (request.ContentLength ?? 0) > 0 ||
        request.Headers.ContainsKey("Transfer-Encoding") ||
        (request.HttpContext.Features
            .Get<Microsoft.AspNetCore.Http.Features.IHttpRequestBodyDetectionFeature>()
            ?.CanHaveBody ?? false))
    {
        throw new ApiException(
            400,
            "setup_body_forbidden",
            "Przygotowanie źródłowej opcji nie przyjmuje danych.");
    }

    // PrepareInvoiceSetupAsync is reached only after every body and query check above has passed.
    var result = await setup.PrepareInvoiceSetupAsync(ct);
    return Results.Json(result);
}

public static async Task<IResult> PreviewAddons(
    string kind,
    int? limit,
    int? offset,
    DatabaseSession database,
    CancellationToken ct)
{
    // Uses the same 50/0 paging defaults as the settings previews.
    var result = await database.PreviewAddonsAsync(kind, limit ?? 50, offset ?? 0, ct);
    return Results.Json(result);
}

public static async Task<IResult> InspectAddonSync(DatabaseSession database, CancellationToken ct)
{
    var result = await database.InspectAddonSyncAsync(ct);
    return Results.Json(result);
}

internal static async Task<IResult> ImportPrestaOrderPage(
    PrestaOrderPageRequest request,
    DatabaseSession database,
    FormCatalog catalog,
    CancellationToken ct)
{
    var result = await database.ImportPrestaOrderPageAsync(request, catalog, ct);
    return Results.Json(result);
}

/// <summary>
/// Synchronous: AddonDrafts.Preview is a static call with no database or cancellation token
/// involved.
/// </summary>
public static IResult PreviewAddonDraft(string kind, AddonDraftRequest request)
{
    var result = AddonDrafts.Preview(kind, request);
    return Results.Json(result);
}
/// <summary>
/// Returning the typed Task directly lets minimal APIs serialize the awaited value as JSON without
/// an IResult wrapper. The following queue handlers rely on the same behavior.
/// </summary>
public static Task<OutboundContext> GetOutboundContext(OutboundCommunications send, CancellationToken ct) =>
    send.ContextAsync(ct);

public static Task<OutboundPrepared> PrepareOutbound(OutboundPrepare request, OutboundCommunications send, CancellationToken ct) =>
    send.PrepareAsync(request, ct);

public static Task<OutboundReceipt> SendOutbound(OutboundSend request, OutboundCommunications send, CancellationToken ct) =>
    send.SendAsync(request, ct);

internal static Task<SourceMailQueueView> GetMailQueue(SourceMailDelivery queue, CancellationToken ct) =>
    queue.ViewAsync(ct);

internal static Task<SourceMailQueueResult> SendMailQueue(SourceMailQueueSend request, SourceMailDelivery queue, CancellationToken ct) =>
    queue.SendAsync(request, ct);

/// <summary>
/// Reading the SMS queue view uses SourceSmsAutomatic, while sending uses SourceSmsDelivery.
/// </summary>
internal static Task<SourceSmsQueueView> GetSmsQueue(SourceSmsAutomatic queue, CancellationToken ct) =>
    queue.ViewAsync(ct);

internal static Task<SourceSmsQueueResult> SendSmsQueue(SourceSmsQueueSend request, SourceSmsDelivery queue, CancellationToken ct) =>
    queue.SendAsync(request, ct);

/// <summary>
/// Changing the automatic SMS setting returns a queue view, the same type GetSmsQueue returns.
/// </summary>
internal static Task<SourceSmsQueueView> SetSmsAutomatic(SourceSmsAutomaticRequest request, SourceSmsAutomatic queue, CancellationToken ct) =>
    queue.SetAsync(request, ct);

public static IResult ImportAddonEml(AddonEmlRequest request)
{
    var result = AddonDrafts.ImportEml(request);
    return Results.Json(result);
}

public static IResult GetHelpCatalog(HelpService help) => Results.Json(help.Catalog());

public static IResult GetHelpAbout(HelpService help) => Results.Json(help.About());

public static IResult GetHelpResource(string id, HelpService help) => Results.Json(help.Resource(id));
/// <summary>
/// Builds one chronological bundle of recent HTTP request logs and fiscal diagnostic entries, then
/// hands it to DeveloperLogDelivery and returns its result as JSON.
/// </summary>
internal static async Task<IResult> SendDeveloperLogs(
    UtilityRuntime runtime,
    FiscalDiagnosticLog fiscalLogs,
    DeveloperLogDelivery sender,
    CancellationToken ct)
{
    // One captured instant is passed to both log sources, so both select entries relative to the
    // same time.
    var now = DateTimeOffset.UtcNow;
    var fiscal = fiscalLogs.SupportEntries(now, 240000, 500, DateTimeOffset.MinValue);
    // HTTP entries fill whatever is left of a 600-entry budget after the fiscal entries. For
    // example, 120 fiscal entries leave room for the last 480 HTTP entries, for 600 in total. A
    // fiscal count of 600 or more makes TakeLast return no HTTP entries. Each HTTP entry is
    // labeled "http", with "METHOD route" text and "HTTP status" detail. OrderBy is stable, so on
    // equal timestamps HTTP entries stay ahead of fiscal ones.
    var entries = runtime.SupportLogs(now)
        .TakeLast(600 - fiscal.Length)
        .Select(entry => new DeveloperLogEntry(
            entry.Sequence,
            entry.Timestamp,
            "http",
            entry.Method + " " + entry.Route,
            $"HTTP {entry.Status}"))
        .Concat(fiscal)
        .OrderBy(entry => entry.At)
        .ToArray();
    var result = await sender.SendAsync(entries, ct);
    return Results.Json(result);
}
public static IResult CreateHelpReport(HttpContext context, HelpService help)
{
    // The report endpoint accepts neither query parameters nor a body. A non-empty query, a
    // positive Content-Length, or CanHaveBody being true produces a 400 before any report is
    // created.
    if (context.Request.Query.Count != 0 ||
        (context.Request.ContentLength ?? 0) > 0 ||
        (context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpRequestBodyDetectionFeature>()?.CanHaveBody ?? false))
    {
        throw new ApiException(400, "help_report_parameters_invalid", "Przygotowanie raportu nie przyjmuje parametrów ani treści.");
    }
    return Results.Json(help.CreateReport());
}

public static IResult GetHelpReport(string id, HelpService help) => Results.Json(help.Report(id));

/// <summary>
/// The text served here is the same report PreviewText that GetHelpReport returns inside JSON.
/// </summary>
public static IResult DownloadHelpReport(string id, HelpService help)
{
    var report = help.Report(id);
    // The preview text is encoded as UTF-8 bytes and served as text/plain with the report's
    // FileName as the download name. Passing that name makes Results.File send it as an
    // attachment.
    return Results.File(Encoding.UTF8.GetBytes(report.PreviewText), "text/plain; charset=utf-8", report.FileName);
}
/// <summary>
/// Returns an anonymous object that minimal APIs serialize to JSON. It carries the brand name, a
/// fixed "ok" status, the tool version and the current process id.
/// </summary>
public static object GetHealth() => new { name = ProductIdentity.Brand.Name, status = "ok", version = UtilityTools.Version, pid = Environment.ProcessId };
public static async Task<IResult> GetAssistantStatus(WorkspaceAssistant service, CancellationToken ct)
{
    var result = await service.Status(ct);
    return Results.Json(result);
}

public static async Task<IResult> GetAssistantLocalModels(WorkspaceAssistant service, CancellationToken ct)
{
    var result = await service.LocalModels(ct);
    return Results.Json(result);
}

public static async Task<IResult> SaveAssistantPreference(
    AssistantPreferenceRequest request,
    WorkspaceAssistant service,
    CancellationToken ct)
{
    var result = await service.SavePreference(request, ct);
    return Results.Json(result);
}

public static async Task<IResult> GetAssistantSettings(WorkspaceAssistant service, CancellationToken ct)
{
    var result = await service.GetSettings(ct);
    return Results.Json(result);
}

public static async Task<IResult> SaveAssistantSettings(
    AssistantSettingsRequest request,
    WorkspaceAssistant service,
    CancellationToken ct)
{
    var result = await service.SaveSettings(request, ct);
    return Results.Json(result);
}

public static async Task<IResult> GetRemoteOllamaModels(WorkspaceAssistant service, CancellationToken ct)
{
    var result = await service.RemoteOllamaModels(ct);
    return Results.Json(result);
}

public static async Task<IResult> GetAv4Models(WorkspaceAssistant service, CancellationToken ct)
{
    var result = await service.Av4Models(ct);
    return Results.Json(result);
}

public static async Task<IResult> TestAssistantProvider(
    AssistantProviderTest request,
    WorkspaceAssistant service,
    CancellationToken ct)
{
    var result = await service.TestProvider(request, ct);
    return Results.Json(result);
}

public static async Task<IResult> AskAssistant(
    AssistantQuestion request,
    WorkspaceAssistant service,
    CancellationToken ct)
{
    var response = await service.Ask(request, ct);
    return Results.Json(response);
}

public static async Task<IResult> ReplyAssistantForm(
    AssistantFormReply request,
    WorkspaceAssistant service,
    CancellationToken ct)
{
    var result = await service.ReplyForm(request, ct);
    return Results.Json(result);
}

public static async Task<IResult> GetAssistantFormChoices(
    AssistantFormSelection request,
    WorkspaceAssistant service,
    CancellationToken ct)
{
    var result = await service.FormChoices(request, ct);
    return Results.Json(result);
}

public static async Task<IResult> ApplyAssistantSourceProposal(
    AssistantSourceProposal request,
    WorkspaceAssistant service,
    CancellationToken ct)
{
    var result = await service.ApplySourceProposal(request, ct);
    return Results.Json(result);
}

public static async Task<IResult> OpenAssistantTarget(
    AssistantOpenRequest request,
    WorkspaceAssistant service,
    CancellationToken ct)
{
    var result = await service.Open(request, ct);
    return Results.Json(result);
}

/// <summary>
/// Unlike the other assistant handlers, this one also injects InvoiceChildService and passes it
/// through to StagePositions.
/// </summary>
public static async Task<IResult> StageAssistantPositions(
    AssistantPositionsRequest request,
    WorkspaceAssistant service,
    InvoiceChildService invoice,
    CancellationToken ct)
{
    var result = await service.StagePositions(request, invoice, ct);
    return Results.Json(result);
}

public static async Task<IResult> OpenAssistantContract(
    AssistantContractOpenRequest request,
    WorkspaceAssistant service,
    CancellationToken ct)
{
    var result = await service.OpenContract(request, ct);
    return Results.Json(result);
}

/// <summary>
/// The userId comes from the route, and the state for that user is returned as serialized JSON.
/// </summary>
public static Task<ModuleAccessState> GetModuleAccess(string userId, DatabaseSession db, CancellationToken ct) =>
    db.ModuleAccessSettingsAsync(userId, ct);

/// <summary>
/// The application configuration is handed to the database save, and the saved ModuleAccessState is
/// returned as JSON. SaveMenuAccess follows the same pattern.
/// </summary>
public static Task<ModuleAccessState> SaveModuleAccess(
    ModuleAccessRequest request,
    DatabaseSession db,
    Microsoft.Extensions.Configuration.IConfiguration cfg,
    CancellationToken ct) => db.SaveModuleAccessAsync(cfg, request, ct);

public static Task<MenuAccessState> GetMenuAccess(string userId, DatabaseSession db, CancellationToken ct) =>
    db.MenuAccessSettingsAsync(userId, ct);

public static Task<MenuAccessState> SaveMenuAccess(MenuAccessRequest request, DatabaseSession db,
    Microsoft.Extensions.Configuration.IConfiguration cfg, CancellationToken ct) =>
    db.SaveMenuAccessAsync(cfg, request, ct);

public static Task<ShowTableHeightSettings> GetShowTableHeights(DatabaseSession db, CancellationToken ct) =>
    db.ShowTableHeightsAsync(ct);

/// <summary>
/// The save returns 204 with no body, so a client that needs the stored heights must read them
/// again through GetShowTableHeights.
/// </summary>
public static async Task<IResult> SaveShowTableHeight(
    ShowTableHeightRequest request,
    DatabaseSession db,
    Microsoft.Extensions.Configuration.IConfiguration cfg,
    CancellationToken ct)
{
    await db.SaveShowTableHeightAsync(cfg, request, ct);
    return Results.NoContent();
}

public static IResult GetModuleReadiness(ModuleReadiness modules, LicenseService license)
{
    // When the license does not enable developer mode, the request ends with 403 and modules.All()
    // is never evaluated.
    if (!license.DeveloperEnabled)
        throw new ApiException(403, "modules_developer_only",
            "Sprawdzanie spójności modułów jest dostępne tylko w trybie developera.");
    return Results.Json(modules.All());
}
}
