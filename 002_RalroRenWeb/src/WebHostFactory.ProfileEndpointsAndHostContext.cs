/*
 * Defines HTTP handlers for database profiles and the shared state of a running web host. Each
 * profile handler reads MergedModulesPath from configuration and runs a DatabaseProfileScripts
 * step through the PascalRuntime. Most handlers then persist through DatabaseProfiles and return
 * JSON that carries the script's notice. HostContext holds host-wide fields that are set outside
 * this file, and its methods configure Kestrel, log requests, reset caches and sessions, and build
 * the status payload. OperationScope and SourceThreadSignal keep a request's HttpContext for later
 * callbacks. A background service runs the Pascal syntax persistence loop for the lifetime of the
 * host.
 */
using System.Globalization;
using System.Net;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using RalroRen.Web.Tools;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace RalroRen.Web;

public static partial class WebHostFactory
{
    private sealed partial class DatabaseEndpoints(WebApplicationBuilder builder)
    {
        /// <summary>
        /// Checks the input before any script runs: a null value, a name over 120 characters or a
        /// database string over 1000 characters causes a 400 ApiException.
        /// </summary>
        internal IResult PreviewProfileName(ProfileNamePreviewRequest request, PascalRuntime runtime, CancellationToken ct)
        {
            if (request.Name is null || request.Name.Length > 120 ||
                request.Database is null || request.Database.Length > 1000)
            {
                throw new ApiException(400, "profile_name_preview", "Niepoprawna nazwa profilu lub bazy danych.", null);
            }

            // Unlike the other handlers here, a missing MergedModulesPath throws
            // InvalidOperationException instead of passing null to the script layer.
            return Results.Json(DatabaseProfileDrafts.Rename(
                runtime,
                builder.Configuration["MergedModulesPath"] ?? throw new InvalidOperationException("Brak katalogu modułów profilu."),
                request,
                ct));
        }

        internal IResult PreviewProtocolChange(ProfileProtocolPreviewRequest request, PascalRuntime runtime, CancellationToken ct) =>
            Results.Json(DatabaseProfileScripts.ChangeProtocol(runtime, builder.Configuration["MergedModulesPath"], request, ct));

        /// <summary>
        /// Cache-Control no-store tells browsers and proxies not to keep a response that carries
        /// imported authorization data.
        /// </summary>
        internal IResult ImportAuthorization(ProfileAuthorizationInput request, PascalRuntime runtime, HttpContext http, CancellationToken ct)
        {
            http.Response.Headers.CacheControl = "no-store";
            return Results.Json(DatabaseProfileScripts.ImportAuthorization(runtime, builder.Configuration["MergedModulesPath"], request, ct));
        }

        /// <summary>
        /// Wraps the generated value in an object with a single authorization property and also
        /// marks the response no-store.
        /// </summary>
        internal IResult GenerateAuthorization(DatabaseProfileSaveRequest request, PascalRuntime runtime, HttpContext http, CancellationToken ct)
        {
            http.Response.Headers.CacheControl = "no-store";
            return Results.Json(new
            {
                authorization = DatabaseProfileScripts.GenerateAuthorization(runtime, builder.Configuration["MergedModulesPath"], request, ct)
            });
        }

        /// <summary>
        /// Runs BeforeSave against the current profile list and then saves with Password cleared
        /// and both RememberPassword and VerifyPassword set to false.
        /// </summary>
        internal async Task<IResult> SaveProfileClearingPassword(DatabaseProfileSaveRequest request, DatabaseProfiles profiles, PascalRuntime runtime, CancellationToken ct)
        {
            var modulesPath = builder.Configuration["MergedModulesPath"];
            var existing = await profiles.GetAsync(ct);
            var prepared = DatabaseProfileScripts.BeforeSave(runtime, modulesPath, request, existing, ct);
            // The with expression builds a modified copy, so prepared stays unchanged and its
            // SourceNotice can still be attached to the saved result below.
            var saved = await profiles.SaveWithPasswordAsync(
                prepared with { Password = null, RememberPassword = false, VerifyPassword = false }, ct);
            return Results.Json(saved with { Notice = prepared.SourceNotice });
        }

        /// <summary>
        /// The restore script action runs before RestoreAsync, so an exception from the script
        /// stops the restore.
        /// </summary>
        internal async Task<IResult> RestoreProfiles(DatabaseProfiles profiles, PascalRuntime runtime, CancellationToken ct)
        {
            var notice = DatabaseProfileScripts.ListAction(runtime, builder.Configuration["MergedModulesPath"], "restore", 0, ct);
            var restored = await profiles.RestoreAsync(ct);
            return Results.Json(new { restored, notice });
        }

        internal async Task<IResult> HideProfiles(HideDatabaseProfilesRequest request, DatabaseProfiles profiles, PascalRuntime runtime, CancellationToken ct)
        {
            // Passes a callback that runs the delete list action for one profile id; the lambda
            // captures runtime and ct for whenever HideAsync calls it.
            var result = await profiles.HideAsync(
                request.ProfileIds,
                id => DatabaseProfileScripts.ListAction(runtime, builder.Configuration["MergedModulesPath"], "delete", id, ct),
                ct);
            return Results.Json(result);
        }

        /// <summary>
        /// Runs the repair script and then RedumpAsync; repaired is reported as true only after
        /// both return without throwing.
        /// </summary>
        internal async Task<IResult> RepairProfiles(DatabaseProfiles profiles, PascalRuntime runtime, CancellationToken ct)
        {
            var notice = DatabaseProfileScripts.ListAction(runtime, builder.Configuration["MergedModulesPath"], "repair", 0, ct);
            await profiles.RedumpAsync(ct);
            return Results.Json(new { repaired = true, notice });
        }

        internal async Task<IResult> DuplicateProfile(int id, DatabaseProfiles profiles, PascalRuntime runtime, CancellationToken ct)
        {
            var duplicate = await profiles.DuplicateFromSourceAsync(id, runtime, builder.Configuration["MergedModulesPath"], ct);
            return Results.Json(duplicate);
        }

        internal async Task<IResult> GetHostSuggestions(DatabaseProfiles profiles, PascalRuntime runtime, CancellationToken ct)
        {
            IReadOnlyList<string> hosts = await profiles.HostSuggestionsAsync(runtime, builder.Configuration["MergedModulesPath"], ct);
            return Results.Json(hosts);
        }

        /// <summary>
        /// Follows the same path as SaveProfileClearingPassword but keeps the password fields; the
        /// request parameter is replaced by the result of BeforeSave.
        /// </summary>
        internal async Task<IResult> SaveProfileKeepingPassword(DatabaseProfileSaveRequest request, DatabaseProfiles profiles, PascalRuntime runtime, CancellationToken ct)
        {
            var modulesPath = builder.Configuration["MergedModulesPath"];
            var existing = await profiles.GetAsync(ct);
            request = DatabaseProfileScripts.BeforeSave(runtime, modulesPath, request, existing, ct);
            var saved = await profiles.SaveWithPasswordAsync(request, ct);
            return Results.Json(saved with { Notice = request.SourceNotice });
        }

        internal async Task<IResult> CreateProfile(DatabaseProfileRequest request, DatabaseProfiles profiles, PascalRuntime runtime, CancellationToken ct)
        {
            var modulesPath = builder.Configuration["MergedModulesPath"];
            // Wraps the plain request for BeforeSave; the second argument is null here and is the
            // route id in UpdateProfile.
            var saveRequest = new DatabaseProfileSaveRequest(request, null, null, true, false);
            var existing = await profiles.GetAsync(ct);
            var prepared = DatabaseProfileScripts.BeforeSave(runtime, modulesPath, saveRequest, existing, ct);
            var added = await profiles.AddAsync(prepared.Profile, ct);
            var created = added with { Notice = prepared.SourceNotice };
            // Returns 201 with a Location built from the new id, for example id 7 gives
            // "/api/profiles/7".
            return Results.Created("/api/profiles/" + created.Id.ToString(), created);
        }

        internal async Task<IResult> UpdateProfile(int id, DatabaseProfileRequest request, DatabaseProfiles profiles, PascalRuntime runtime, CancellationToken ct)
        {
            var modulesPath = builder.Configuration["MergedModulesPath"];
            var saveRequest = new DatabaseProfileSaveRequest(request, id, null, true, false);
            var existing = await profiles.GetAsync(ct);
            var prepared = DatabaseProfileScripts.BeforeSave(runtime, modulesPath, saveRequest, existing, ct);
            var updated = await profiles.UpdateAsync(id, prepared.Profile, ct);
            return Results.Json(updated with { Notice = prepared.SourceNotice });
        }

        /// <summary>
        /// The delete script runs before DeleteAsync. The reply is 204 when the script returns no
        /// notice, and 200 with the notice otherwise.
        /// </summary>
        internal async Task<IResult> DeleteProfile(int id, DatabaseProfiles profiles, PascalRuntime runtime, CancellationToken ct)
        {
            var notice = DatabaseProfileScripts.ListAction(runtime, builder.Configuration["MergedModulesPath"], "delete", id, ct);
            await profiles.DeleteAsync(id, ct);
            return notice is null ? Results.NoContent() : Results.Json(new { notice });
        }
    }

    /// <summary>
    /// Holds mutable host-wide state whose fields are assigned from outside; its methods read that
    /// state when called.
    /// </summary>
    private sealed class HostContext
    {
        public int port;
        public SourceArtifactCache sourceCache;
        public WebApplication app;
        public DeveloperLogCapture developerLogs;
        public ErrorJournal errorJournal;
        public UtilityRuntime utilityRuntime;
        public bool remoteSession;
        public string token;
        public DatabaseEndpoints DatabaseRoutes;

        internal void ConfigureKestrel(KestrelServerOptions server)
        {
            // Binds only to the loopback address, so the server is not reachable from other
            // machines.
            server.Listen(IPAddress.Loopback, port);
            // Caps request bodies at 256 * 1024 = 262,144 bytes.
            server.Limits.MaxRequestBodySize = 256 * 1024;
        }

        /// <summary>
        /// Enters each request in the runtime log with the status it ended with; one that throws
        /// is entered as 500.
        /// </summary>
        internal async Task RecordRequest(HttpContext context, RequestDelegate next)
        {
            // Starts at 500 so that, if next throws, the finally block records 500. The exception
            // still propagates after it is recorded.
            var status = StatusCodes.Status500InternalServerError;
            // The finally block records every request, using an empty string when Path has no
            // value.
            try { await next(context); status = context.Response.StatusCode; }
            finally { utilityRuntime.Record(context.Request.Method, context.Request.Path.Value ?? "", status); }
        }

        /// <summary>
        /// Switches the source artifact cache on or off from the BufferWindows preference.
        /// </summary>
        internal void ApplyLocalPreferences(LocalPreferenceValue value) =>
            sourceCache.SetEnabled(value.BufferWindows);

        /// <summary>
        /// Invalidates both the form catalog and the navigation catalog so that their next use
        /// rebuilds from current data.
        /// </summary>
        internal void InvalidateCatalogs()
        {
            app.Services.GetRequiredService<FormCatalog>().Invalidate();
            app.Services.GetRequiredService<NavigationCatalog>().Invalidate();
        }

        /// <summary>
        /// Resets per-user state across five services: form sessions, pending continuations,
        /// workspace cart invoices, invoice draft rows and print jobs.
        /// </summary>
        internal void ClearSessionState()
        {
            app.Services.GetRequiredService<FormSessions>().ClearAll();
            app.Services.GetRequiredService<FormService>().CancelAllContinuations();
            app.Services.GetRequiredService<FormService>().ClearWorkspaceCartInvoices();
            app.Services.GetRequiredService<InvoiceDraftRows>().ClearAll();
            app.Services.GetRequiredService<PrintJobStore>().Clear();
        }

        /// <summary>
        /// Builds an anonymous status object. The databaseDefaults values are fixed literals and do
        /// not come from configuration.
        /// </summary>
        internal object BuildStatus(ModuleCatalog catalog, LicenseService license) =>
            new
            {
                ok = true,
                product = ProductIdentity.Brand.DisplayName,
                version = UtilityTools.Version,
                displayVersion = UtilityTools.DisplayVersion,
                token,
                remote = remoteSession,
                desktopDatabase = !remoteSession &&
                                  app.Services.GetRequiredService<EndpointDataSource>().Endpoints
                                      .OfType<RouteEndpoint>()
                                      .Any(endpoint => endpoint.RoutePattern.RawText == "/api/desktop/database"),
                developer = license.DeveloperEnabled,
                databaseDefaults = new { host = "localhost", port = 3377, sslMode = "Preferred" },
                module = catalog.Module,
                runtimeMode = app.Services.GetRequiredService<LegacyRuntimeMode>(),
                operationTimings = app.Services.GetRequiredService<OperationTimings>().Enabled,
                operationThresholdMs = app.Services.GetRequiredService<OperationTimings>().ThresholdMs
            };

        internal async Task<IResult> DeactivateDeveloperAccess(DeveloperAccess access, LicenseService license, CancellationToken ct)
        {
            // developerLogs may be null, so the null-conditional call skips forgetting revoked
            // logs in that case; the license status is then read fresh.
            access.Deactivate();
            developerLogs?.ForgetRevoked();
            var status = await license.StatusAsync(ct, false);
            return Results.Json(status);
        }
    }

    private sealed class OperationScope
    {
        public HttpContext context;
        public Func<string> OperationNameProvider;

        /// <summary>
        /// Derives the name from the stored context through HttpOperation.
        /// </summary>
        internal string ResolveOperationName() => HttpOperation(context);
    }

    private sealed class SourceThreadSignal
    {
        public HttpContext context;
        public DatabaseSession signalSession;
        public Func<Task> SignalContinuation;

        internal Task WriteSourceThreadHeader()
        {
            // Writes the session's current version as an invariant-culture number in a response
            // header. The work is synchronous, so the method returns an already completed task.
            var version = signalSession.SourceThreadSignalVersion;
            context.Response.Headers["X-Meteoryt-Source-Threads"] = version.ToString(CultureInfo.InvariantCulture);
            return Task.CompletedTask;
        }
    }
}

internal sealed class PascalSyntaxWorker : BackgroundService
{
    private readonly PascalSyntaxPersistence persistence;

    public PascalSyntaxWorker(PascalSyntaxPersistence worker) => persistence = worker;

    /// <summary>
    /// The worker's execution is exactly persistence.RunAsync, so it ends when that task completes
    /// or the host's stopping token cancels it.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => persistence.RunAsync(stoppingToken);
}
