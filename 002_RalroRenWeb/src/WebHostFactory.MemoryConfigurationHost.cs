/*
 * Builds the whole web host: it registers mostly singleton services and several hosted services,
 * layers extra configuration from an in-memory dictionary and a snapshot of the per-user
 * appconfig.json, picks the listening address and TLS certificate, installs one request middleware
 * and maps the diagnostics, LAN sharing and /data endpoints. Because DatabaseSession,
 * PrintJobStore and the profile services are singletons, every request works against the same
 * connection state. The connect endpoints share one order: clear print jobs, resolve credentials,
 * connect, remember the accepted details, and disconnect again if any step throws. The shared flag
 * computed here decides both the HTTPS binding and the middleware's redirect of external data
 * requests.
 */
using System.Net;
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Devices;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Forms.Reports;
using RalroRen.Web.Inputs;
using RalroRen.Web.Licensing;
using RalroRen.Web.Lifecycle;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Platform;
using RalroRen.Web.Printing;
using RalroRen.Web.Programs;
using RalroRen.Web.Registry;
using RalroRen.Web.Result;
using RalroRen.Web.Rag;
using RalroRen.Web.Sharing;
using RalroRen.Web.Tools;
using RalroRen.Web.Updates;
using Microsoft.AspNetCore.Http.Features;

namespace RalroRen.Web;

public static partial class WebHostFactory
{
    /// <summary>
    /// Returns the built application without running it, so the caller starts it. A null
    /// memoryConfiguration skips the in-memory source; a non-null one overrides earlier sources key
    /// by key.
    /// </summary>
    public static WebApplication Create(string[]? args = null, Dictionary<string, string?>? memoryConfiguration = null)
    {
        // The args become command-line configuration, and static files are served from the wwwroot
        // folder under the content root.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, WebRootPath = "wwwroot" });
        // This runs before the in-memory values and appconfig.json are added further down.
        NativeWindow.ConfigureEmbeddedCertificateAuthority(builder.Configuration);
        // This provider is added as a ready instance and is separate from the DeveloperLogCapture
        // singleton registered next.
        builder.Logging.AddProvider(new DeveloperLogProvider());
        builder.Services.AddSingleton<DeveloperLogCapture>();
        // The capture is registered both as itself and as a logger provider through one factory,
        // so logging and direct consumers share a single instance.
        builder.Services.AddSingleton<ILoggerProvider, DeveloperLogCapture>(
            services => services.GetRequiredService<DeveloperLogCapture>());
        // GetService would give null if DeveloperLogCapture were missing, but it is registered
        // just above, so the trace receives the shared capture instance.
        builder.Services.AddSingleton(services => new SqlLiveTrace(services.GetRequiredService<IConfiguration>(),
            services.GetService<DeveloperLogCapture>()));
        builder.Services.AddSingleton<OperationTimings>();
        // The timings service is run as a hosted service by resolving the singleton, so the
        // running service and injected consumers are the same object.
        builder.Services.AddHostedService(services => services.GetRequiredService<OperationTimings>());
        // In-memory values are added after the default sources, so they override anything the
        // builder has already loaded.
        if (memoryConfiguration is not null)
            builder.Configuration.AddInMemoryCollection(memoryConfiguration);
        // These limits apply to form reads such as the ReadFormAsync call in the middleware below.
        builder.Services.Configure<FormOptions>(options =>
        {
            // Multipart uploads may be up to 1 GiB, which is 1024 × 1024 × 1024 = 1,073,741,824
            // bytes. Each single form value is capped at 4096 characters.
            options.MultipartBodyLengthLimit = 1024L * 1024L * 1024L;
            options.ValueLengthLimit = 4096;
        });
        builder.Services.AddSingleton<WebAssetVersion>();
        builder.Services.AddSingleton<DesktopProgramCatalog>();
        builder.Services.AddSingleton<ProgramSelection>();
        builder.Services.AddSingleton<NavigationCatalog>();
        // One DatabaseSession serves every request, so a connect or disconnect through any
        // endpoint changes the connection that all clients see.
        builder.Services.AddSingleton<DatabaseSession>();
        builder.Services.AddSingleton<RalroRen.Web.Tenants.BranchContext>();
        builder.Services.AddSingleton<DatabaseProfiles>();
        // This default registration is superseded for single-service resolution when
        // appconfig.json is read, since a later registration of the same type wins.
        builder.Services.AddSingleton<LegacyDatabaseProfiles>();
        builder.Services.AddSingleton<ConnectionCredentials>();
        builder.Services.AddSingleton<PrintJobStore>();
        builder.Services.AddSingleton<FiscalService>();
        builder.Services.AddSingleton<UpdateService>();
        builder.Services.AddSingleton<SupportService>();
        // Constructed immediately with the user profile folder, so the instance exists before the
        // container is built.
        builder.Services.AddSingleton(new OpenSettlementService(Environment.GetFolderPath(
            Environment.SpecialFolder.UserProfile)));
        builder.Services.AddSingleton<LicenseService>();
        builder.Services.AddSingleton(new DeveloperAccess(Environment.GetFolderPath(
            Environment.SpecialFolder.UserProfile)));
        builder.Services.AddSingleton<DesktopUsageStatistics>();
        builder.Services.AddSingleton<AccessGate>();
        builder.Services.AddSingleton<SourceProgramLoader>();
        // Per-user file under ~/.config/RalroRen/runtime that the instance coordinator is built
        // from.
        var branchRuntimePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".config", "RalroRen", "runtime", "branch-instances.json");
        // The coordinator and the hosted service registration below resolve the same singleton,
        // built from the per-user branch runtime file.
        builder.Services.AddSingleton(_ => new ProgramInstanceCoordinator(branchRuntimePath));
        builder.Services.AddHostedService(services => services.GetRequiredService<ProgramInstanceCoordinator>());
        builder.Services.AddSingleton<ProgramLifecycleService>();
        // All error endpoints and Error-style handlers resolve this single journal, so entries
        // from every request land in one place.
        builder.Services.AddSingleton<Web.Diagnostics.ErrorJournal>();
        // The object initializer attaches the same live capture that SqlLiveTrace receives, so
        // fiscal and SQL traces feed one developer log.
        builder.Services.AddSingleton(services => new FiscalDiagnosticLog(
            services.GetRequiredService<IConfiguration>()) {
            LiveCapture = services.GetService<DeveloperLogCapture>()
        });
        builder.Services.AddSingleton<Scales>();
        builder.Services.AddSingleton<Web.Devices.WebInputPlugins>();
        builder.Services.AddSingleton<ServerDocuments>();
        builder.Services.AddSingleton<ProgramLayoutMetrics>();
        builder.Services.AddSingleton<BrowserPrintService>();
        builder.Services.AddSingleton<DesktopPrinters>();
        builder.Services.AddSingleton<ReportsService>();
        builder.Services.AddSingleton<SelectedOperatorPrintProfile>();
        // Clients registered through factory lambdas are created on first resolution, not at
        // registration.
        builder.Services.AddSingleton(_ => new SourceRegistryClient());
        builder.Services.AddSingleton<SourceRegistryValidation>();
        builder.Services.AddSingleton<SourceRegistryPayer>();
        builder.Services.AddSingleton<SourceInvoiceAutomatic>();
        builder.Services.AddSingleton(_ => new SourceCepikClient());
        builder.Services.AddSingleton<SourceCepikValidation>();
        builder.Services.AddSingleton<SourceSmsNotification>();
        builder.Services.AddSingleton<SourceFiscalReceipt>();
        builder.Services.AddSingleton<SourceFiscalSalesPoint>();
        builder.Services.AddSingleton<SourceFiscalTerminalStatus>();
        builder.Services.AddSingleton<SourceFiscalRegistry>();
        builder.Services.AddSingleton<SourceFiscalPayment>();
        builder.Services.AddSingleton<SourceFiscalGrossPayment>();
        builder.Services.AddSingleton<SourceFiscalCashRecord>();
        builder.Services.AddSingleton<SourceTaskReminderDelivery>();
        builder.Services.AddSingleton<SourceTaskReminderFocus>();
        builder.Services.AddSingleton<SourceTaskReminderWatcher>();
        builder.Services.AddSingleton<SourceTaskStatus>();
        // Registering the hosted service through the singleton means the background delivery and
        // the middleware's Acknowledge call below work on one object.
        builder.Services.AddHostedService(services => services.GetRequiredService<SourceTaskReminderDelivery>());
        builder.Services.AddSingleton<SourceSmsAutomatic>();
        builder.Services.AddHostedService(provider => provider.GetRequiredService<SourceSmsAutomatic>());
        builder.Services.AddSingleton(_ => new ReferenceDataClient());
        builder.Services.AddSingleton<ReferenceCurrencyImport>();
        // The factory delegate resolves the import on each call rather than when the delegate is
        // created.
        builder.Services.AddSingleton(provider => new Func<ReferenceCurrencyImport>(() =>
            provider.GetRequiredService<ReferenceCurrencyImport>()));
        builder.Services.AddSingleton(_ => new BioSysHostClient());
        builder.Services.AddSingleton(_ => new SupportReplyCounter());
        builder.Services.AddSingleton<BrowserSettings>();
        builder.Services.AddSingleton<RemoteHostConfiguration>();
        builder.Services.AddSingleton<LanSharingService>();
        builder.Services.AddSingleton<LanConnectionAuthority>();
        builder.Services.AddSingleton<LanHostPersistence>();
        // LAN sharing runs in the background and is also injected into the sharing endpoints as
        // the same instance.
        builder.Services.AddHostedService(services => services.GetRequiredService<LanSharingService>());
        builder.Services.AddSingleton<Database.LocalMysqlRegistry>();
        builder.Services.AddSingleton<LocalMcpService>();
        builder.Services.AddSingleton<LocalMcpServerLifetime>();

        // The same per-user runtime path as branchRuntimePath, built again for the startup branch
        // lookup.
        var startupBranchRuntimePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".config", "RalroRen", "runtime", "branch-instances.json");
        // A temporary BranchContext is built here only to read its Path before the container
        // exists; it is not the singleton registered above.
        var startupBranch = new RalroRen.Web.Tenants.BranchContext(startupBranchRuntimePath)
            .Path;
        // Branch-specific connection and migration settings are registered only when a branch path
        // was resolved at startup. A blank or whitespace path skips them.
        if (!string.IsNullOrWhiteSpace(startupBranch))
        {
            // Branch-specific connection source built from the startup branch path.
            builder.Services.AddSingleton(new RalroRen.Web.Sharing.ConnectionService
                .LocalMysqlConnectionSource(startupBranch));
            // The branch path is passed both as the legacy program info and as the branch path,
            // together with the runtime file it came from.
            builder.Services.AddSingleton(new SettingsMigration(
                dataRoot: null,
                defaultCode: null,
                legacyProgramInfo: startupBranch,
                runtimePath: startupBranchRuntimePath,
                branchPath: startupBranch));
        }

        // Per-user application configuration file under ~/.config/RalroRen.
        var startupAppConfig = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config",
            "RalroRen", "appconfig.json");
        // When appconfig.json can be read, its contents are snapshotted into configuration. Its
        // registrations come after the branch ones, so for single-instance resolution they
        // override them.
        var startupAppConfigJson = JsonObjectMerge.TryRead(startupAppConfig);
        if (startupAppConfigJson is not null)
        {
            // The file is marked required, but the provider serves bytes that were already read,
            // so it does not depend on the file still existing.
            builder.Configuration.AddJsonFile(new OptionalBytesFileProvider(
                    Encoding.UTF8.GetBytes(startupAppConfigJson.ToJsonString())), "appconfig.json",
                optional: false, reloadOnChange: true);
            // The connection source is built from the parsed JSON, not from the file path.
            builder.Services.AddSingleton(new ConnectionService.LocalMysqlConnectionSource(
                startupAppConfigJson));
            // defaultCode comes from the lastOpenedProfile key; a missing key gives null, while a
            // value that is not a string makes GetValue throw during startup.
            builder.Services.AddSingleton(new SettingsMigration(
                dataRoot: null,
                defaultCode: startupAppConfigJson["lastOpenedProfile"]?.GetValue<string>(),
                legacyProgramInfo: null));
            // Legacy profiles get the parsed JSON plus the folder holding appconfig.json; the
            // null-forgiving operator relies on the combined path always having a directory part.
            builder.Services.AddSingleton(new LegacyDatabaseProfiles(
                startupAppConfigJson,
                Path.GetDirectoryName(startupAppConfig)!));
        }
        builder.Services.AddSingleton<Hosting.ServerCertificateTrust>();
        // Shared mode switches on when a "Server" or "Firebird" configuration section exists, or
        // when RALROREN_SHARED_MODE is exactly "1"; any other value leaves it off.
        var shared = builder.Configuration.GetSection("Server").Exists() ||
                     builder.Configuration.GetSection("Firebird").Exists() ||
                     Environment.GetEnvironmentVariable("RALROREN_SHARED_MODE") == "1";
        // HTTPS setup must be enabled before the per-mode certificate selectors below can take
        // effect.
        builder.WebHost.UseKestrelHttpsConfiguration();
        // The two branches differ in the bound address and in the certificate source the selector
        // returns.
        if (shared)
        {
            // Shared mode listens on every interface on port 8910 over HTTPS so other
            // machines on the network can reach it.
            builder.WebHost.UseUrls("https://*:8910");
            // The selector is called for each TLS handshake, so the certificate can change at
            // runtime without a restart.
            builder.WebHost.ConfigureKestrel(options => options.ConfigureHttpsDefaults(https => https
                .ServerCertificateSelector = (_, _) =>
                Hosting.SharedServerCertificate.Current(builder.Configuration))); 
        }
        else
        {
            builder.WebHost.UseUrls("https://127.0.0.1:0");
            builder.WebHost.ConfigureKestrel(options => options.ConfigureHttpsDefaults(https => https
                .ServerCertificateSelector = (_, _) =>
                Hosting.EmbeddedLocalAuthority.Certificate(builder.Configuration))); 
        }
        // No services can be registered after this point; everything below configures the request
        // pipeline and routes.
        var app = builder.Build();
        // The delivery service is resolved once here, because the middleware below runs for every
        // request.
        var delivery = app.Services.GetRequiredService<SourceTaskReminderDelivery>();
        // Runs for every request before routing reaches an endpoint, so each check below sees the
        // raw request.
        app.Use(async (context, next) =>
        {
            var request = context.Request;
            var host = request.Host.Host;
            // A shared host reached by name rather than by an IP literal or "localhost" counts as
            // an external client; such clients may not open the "local" connection through the
            // data endpoints.
            var externalSharedHost = shared && !IPAddress.TryParse(host, out var address)
                                                  && !string.Equals(host, "localhost",
                                                      StringComparison.OrdinalIgnoreCase);
            // Reminder acknowledgements are read from the form before the endpoint runs, so
            // delivery learns of them even if the endpoint itself fails or ignores the form.
            if (request.Method == HttpMethods.Post && HasReminderAcknowledgement(request.Path.Value!))
                Sources.Remember(delivery.Acknowledge(await request.ReadFormAsync()));
            // The redirect runs before the endpoint, so a redirected request is not handled.
            if (externalSharedHost && request.Path.Value is "/data/transaction" or "/data/object" and not null
                && RequestedConnection(request) == "local")
            {
                // Response.Redirect sends a 302 to the site root, and returning without calling
                // next ends the pipeline. The path test matches only the two exact strings, so
                // "/data/transaction/" with a trailing slash is not redirected.
                context.Response.Redirect("/");
                return;
            }
            // Any GET ending in .html in any letter case, for example "/Index.HTML", gets no-store
            // so the browser fetches the page fresh each time.
            if (request.Method == HttpMethods.Get &&
                     request.Path.Value?.EndsWith(".html", StringComparison.OrdinalIgnoreCase) == true)
                context.Response.Headers.CacheControl = "no-store";
            // Headers set above are applied before the next component can start the response.
            await next();
        });
        // DiagnosticTrace is bound from the JSON body. Services come from app.Services, the root
        // provider, because both logs are singletons.
        app.MapPost("/api/diagnostics/trace", (DiagnosticTrace trace, IHttpContextAccessor http) =>
        {
            var values = http.HttpContext?.Request.Headers;
            // When no HttpContext is available the header value is null, and the Equals test below
            // is then false.
            var service = values?["X-Rezerwacje-Service"].ToString();
            // A "Fiscal" service header, or any category containing "fiscal" ignoring case, sends
            // the trace to the fiscal log. Everything else goes to the SQL live trace.
            if (string.Equals(service, "Fiscal", StringComparison.OrdinalIgnoreCase) ||
                trace.Category.Contains("fiscal", StringComparison.OrdinalIgnoreCase))
                app.Services.GetRequiredService<FiscalDiagnosticLog>().Write(trace);
            else
                app.Services.GetRequiredService<SqlLiveTrace>().Write(trace);
            // The reply is the same whichever log took the trace.
            return Results.Ok(new { ok = true });
        });
        // The root certificate is offered as a PEM download under a fixed file name, so other
        // machines can install it and trust the shared host.
        app.MapGet("/trust/root-ca.pem", () => Results.File(
            app.Services.GetRequiredService<Hosting.ServerCertificateTrust>().RootPem,
            "application/x-pem-file", "selsalin-local-root-ca.pem"));
        // Fixed reply reporting browser mode.
        app.MapGet("/api/diagnostics/browser", () => Results.Json(new { mode = "browser" }));
        app.MapGet("/api/sharing/status", async (LanSharingService sharing, CancellationToken ct) =>
            Results.Json(await sharing.StatusAsync(ct)));
        // Body field Enabled turns LAN sharing on or off, and the reply is the service's resulting
        // status.
        app.MapPut("/api/sharing/lan/enabled", async (LanSharingRequest request,
            LanSharingService sharing, CancellationToken ct) => Results.Json(
            await sharing.SetEnabledAsync(request.Enabled, ct)));
        app.MapPost("/api/sharing/lan/refresh", async (LanSharingService sharing, CancellationToken ct) =>
            Results.Json(await sharing.RefreshAsync(ct)));
        app.MapPost("/api/sharing/lan/pin", async (LanSharingService sharing, CancellationToken ct) =>
            Results.Json(await sharing.RefreshPinAsync(ct)));
        app.MapPut("/api/sharing/local-login", async (LanSharingLoginRequest request,
            LanSharingService sharing, CancellationToken ct) => Results.Json(
            await sharing.ConfigureLoginAsync(request, ct)));
        // Always returns the same fixed status, with sharing off, no peers and zero counts,
        // without asking LanSharingService.
        app.MapGet("/api/sharing/lan/connection", () => Results.Json(
            new LanSharingStatus(false, false, null, [], 0, 0, null)));
        // The authority connects the shared DatabaseSession using the current program selection,
        // and the reply is built from the session status afterwards.
        app.MapPost("/api/sharing/lan/connect", async (LanConnectionAuthority authority,
            DatabaseSession database, ProgramSelection selection, CancellationToken ct) =>
        {
            await authority.ConnectAsync(database, selection, ct);
            // After a successful connect the status is expected to carry a connection, and the
            // null-forgiving operator relies on that.
            var connection = (await database.GetStatusAsync(ct)).Connection!;
            // sharedTablesUnchanged is always false and the last two fields are always null in
            // this reply.
            return Results.Json(new
            {
                connected = true,
                connection.Host,
                connection.Port,
                connection.Database,
                connection.Username,
                connection.ServerVersion,
                connection.ConnectedAt,
                sharedTablesUnchanged = false,
                firebirdFilesWritten = (object?)null,
                documentsImported = (object?)null
            });
        });
        // scope is a required query value; a missing one fails binding with a 400. after defaults
        // to 0 and wait to false.
        app.MapGet("/data/diagnostics/source-threads", (DatabaseSession database, string scope, long? after,
            bool? wait, CancellationToken ct) =>
            database.SourceThreadsStatusAsync(scope, after ?? 0, wait ?? false, ct));
        app.MapPost("/data/diagnostics/source-threads/{id}/cancel", async (DatabaseSession database, string id,
            SourceThreadCancelRequest request, CancellationToken ct) =>
        {
            // The scope comes from the request body while the thread id comes from the route.
            await database.CancelSourceThreadAsync(id, request.Scope, ct);
            // Success is 204 with an empty body.
            return Results.NoContent();
        });
        // Reads a status snapshot plus the licence's developer flag, and every connection field is
        // null when no connection exists.
        app.MapGet("/data/status", async (DatabaseSession database, LicenseService license,
            CancellationToken ct) =>
        {
            var status = await database.GetStatusSnapshotAsync(ct);
            var connection = status.Connection;
            var developerMode = license.DeveloperEnabled;
            // Cron toasts marked DeveloperOnly are dropped unless developer mode is on, and
            // readOnly falls back to false when there is no connection.
            return Results.Json(new
            {
                status.Connected,
                developerMode,
                status.CatalogRevision,
                status.LifecycleListRefresh,
                status.LicenseSessionNotice,
                cronToasts = status.CronToasts.Where(toast => developerMode || !toast.Message.DeveloperOnly),
                recovery = status.Recovery,
                connection?.Host,
                connection?.Port,
                connection?.Database,
                connection?.Username,
                connection?.ServerVersion,
                connection?.ConnectedAt,
                connection?.Protocol,
                readOnly = connection?.ReadOnly ?? false,
                applicationAuthenticated = status.ApplicationSession is not null,
                user = status.ApplicationSession?.User,
                branch = status.ApplicationSession?.Branch,
                branchLimitedNavigation = status.ApplicationSession?.BranchLimitedNavigation ?? false,
                applicationLoggedInAt = status.ApplicationSession?.LoggedInAt,
                sourceThreadScope = status.SourceThreadScope
            });
        });
        // Opens a database from connection details and records it as the last-opened profile.
        app.MapPost("/data/connection", async (DbConnectionRequest request, DatabaseSession database,
            DatabaseProfiles profiles, ConnectionCredentials credentials, PrintJobStore jobs,
            NavigationCatalog navigation, CancellationToken ct) =>
        {
            // Navigation preparation is started without awaiting so it overlaps with connecting.
            // Print jobs are cleared before switching databases.
            _ = navigation.PrepareAsync();
            // Clearing jobs before connecting means no print job from the previous database
            // survives, even if the new connection fails.
            jobs.Clear();
            try
            {
                // Credentials are resolved first, so saved passwords can be merged into the
                // request before the connect.
                var details = await credentials.ResolveAsync(request, ct);
                var connection = await database.ConnectAsync(details, ct);
                // Details are remembered only after the connection succeeded, with
                // RememberPassword deciding whether the password is kept.
                await credentials.RememberAcceptedAsync(details, connection, request.RememberPassword, ct);
                await profiles.MarkOpenedAsync(connection, ct, details.Database);
                return Results.Json(connection);
            }
            catch
            {
                // CancellationToken.None lets the cleanup run even when the request token caused
                // the failure. A failure in remembering or profile marking also drops the new
                // connection, and rethrowing passes the original exception on to error handling.
                await database.DisconnectAsync(CancellationToken.None);
                throw;
            }
        });
        app.MapGet("/data/profiles", async (DatabaseProfiles profiles, CancellationToken ct) =>
            Results.Json(await profiles.GetAsync(ct)));
        app.MapGet("/data/profiles/last", async (DatabaseProfiles profiles, CancellationToken ct) =>
        {
            // No last-opened profile gives 204 instead of a null JSON body.
            var profile = await profiles.GetLastOpenedAsync(ct);
            return profile is null ? Results.NoContent() : Results.Json(profile);
        });
        app.MapGet("/data/legacy-profiles", async (LegacyDatabaseProfiles profiles, CancellationToken ct) =>
            Results.Json(await profiles.GetDiscoveryAsync(ct)));
        app.MapPut("/data/profiles/color", async (ColorDatabaseProfilesRequest request,
            DatabaseProfiles profiles, CancellationToken ct) =>
            Results.Json(await profiles.SetRowColorAsync(request.ProfileIds, request.Color, ct)));
        // Connects through a legacy profile id; the route constraint makes non-integer ids miss
        // this endpoint.
        app.MapPost("/data/legacy-profiles/{id:int}", async (int id, LegacyProfileConnectRequest request,
            DatabaseProfiles profiles, DatabaseSession database, PrintJobStore jobs,
            NavigationCatalog navigation, RalroRen.Web.Pascal.PascalRuntime runtime,
            CancellationToken ct) =>
        {
            _ = navigation.PrepareAsync();
            try
            {
                // The profile service receives the Pascal runtime, which it may use while
                // connecting.
                var (connection, target) = await profiles.ConnectSelectedAsync(id, request, runtime, ct);
                // A non-null target means the profile redirects elsewhere instead of connecting.
                // In that case print jobs are left untouched.
                if (target is not null)
                    return Results.Json(new { target });
                jobs.Clear();
                return Results.Json(connection);
            }
            catch
            {
                // On failure, jobs are cleared and the session is closed before the exception is
                // rethrown, as in /data/connection.
                jobs.Clear();
                await database.DisconnectAsync(CancellationToken.None);
                throw;
            }
        });
        // Lists the databases a legacy profile's server offers, without connecting the session.
        app.MapPost("/data/legacy-profiles/{id:int}/databases", async (int id, LegacyProfileConnectRequest request,
            DatabaseProfiles profiles, CancellationToken ct) =>
        {
            var databases = await profiles.BrowseAsync(id, request, ct);
            return Results.Json(databases);
        });
        app.MapPost("/data/connection/databases", async (DbConnectionRequest request, DatabaseSession database,
            ConnectionCredentials credentials, CancellationToken ct) =>
        {
            // ResolveServerAsync resolves only server-level details, so listing works before a
            // database name is chosen.
            var databases = await database.ListServerDatabasesAsync(await credentials.ResolveServerAsync(request, ct), ct);
            return Results.Json(databases);
        });
        app.MapPost("/data/connection/test", async (DbConnectionRequest request, DatabaseSession database,
            ConnectionCredentials credentials, CancellationToken ct) =>
        {
            // Tests the resolved details through the session and returns the result without
            // recording the connection as opened.
            var result = await database.TestConnectionAsync(await credentials.ResolveAsync(request, ct), ct);
            return Results.Json(result);
        });
        // Creates a local MySQL database by one of three routes: a developer transfer package, a
        // protected backup restore, or a fresh database that may then import data from the current
        // one.
        app.MapPost("/data/connection/local-create", async (LocalDatabaseCreateRequest request,
            DatabaseSession database, ConnectionCredentials credentials, LicenseService license,
            CancellationToken ct) =>
        {
            // A shared host always forces no initial synchronization and no copying of catalogue
            // descriptions, whatever the client asked for.
            if (WebHostFactory.Shared)
            {
                request.InitialSynchronization = LocalDatabaseCreateMode.NoSynchronization;
                request.CopyCatalogueOfferDescriptions = false;
            }

            // Both the connection details and the secrets are resolved before the runtime check,
            // because the protected backup path saves both.
            var details = await credentials.ResolveAsync(request, ct);
            var secrets = await credentials.GetSecretAsync(request, ct);
            // Local MySQL must be available on the target host before any create or restore
            // starts.
            Web.Platform.LocalMysqlRuntime.EnsureAvailable(details.Host);
            // Export and restore need request-scoped services outside the current request, so a
            // fresh scope supplies a standalone context. The scope is never disposed here.
            var context = new Microsoft.AspNetCore.Http.DefaultHttpContext {
                RequestServices = database.Services.CreateScope().ServiceProvider };
            // A transfer package is used only for developers, and it takes priority over a
            // protected backup.
            if (license.DeveloperEnabled && request.TransferGuid is not null)
            {
                var connection = await database.TransferPackageToLocalMysqlAsync(
                    context, request.TransferGuid.Value, details, ct);
                await credentials.RememberAcceptedAsync(details, connection, request.RememberPassword, ct);
                return Results.Json(connection);
            }
            if (request.ProtectedBackupPassword is not null)
            {
                var connection = await database.RestoreProtectedBackupToLocalMysqlAsync(context,
                    request.ProtectedBackupPassword, details, ct);
                // Saving relies on RowGuid being set when RememberPassword is true; Value on a
                // null Guid? throws InvalidOperationException.
                if (request.RememberPassword)
                    await credentials.SaveSelectedAsync(request.RowGuid!.Value, StoredConnectionRole.Main,
                        details, secrets, connection.Database, ct);
                return Results.Json(connection);
            }
            // Creates the database first, then connects the shared session to its main connection.
            var created = await database.CreateLocalMysqlDatabaseAsync(details, ct);
            var local = await database.ConnectAsync(created.MainConnection, ct);
            await credentials.RememberAcceptedAsync(details, local,
                request.RememberPassword, ct);
            // Labels the new database as V2 after credentials were stored.
            await DatabaseLabels.MarkV2Async(details, ct);
            // The catalogue copy needs a non-shared host, developer licence and the request flag,
            // and it runs against the freshly connected session.
            if (!WebHostFactory.Shared && license.DeveloperEnabled &&
                request.CopyCatalogueOfferDescriptions)
                await database.ImportCatalogueOfferDescriptionsAsync(ct);
            if (!WebHostFactory.Shared &&
                request.InitialSynchronization == LocalDatabaseCreateMode.ImportFromCurrent)
            {
                // Import runs in its own scope, separate from the export context.
                var importContext = new DefaultHttpContext {
                    RequestServices = database.Services.CreateScope().ServiceProvider };
                // The transfer stream is disposed when this block ends, after the import completes
                // or throws.
                await using var transfer = new PackageStream();
                // If the export scope has no sync-package service, the connection service exports
                // instead, and the import scope's instance is used for loading.
                var exported = context.RequestServices.GetService<SourceSyncPackages>();
                if (exported is not null)
                {
                    await exported.ExportAllAsync(context, transfer, ct);
                    // The package is copied from its source side to its target side before it is
                    // loaded back.
                    await transfer.Source().CopyToAsync(transfer.Target(), ct);
                }
                else
                    await context.RequestServices.GetRequiredService<ConnectionService>()
                        .ExportPackageAsync(context, transfer, ct: ct);
                // Loading and importing use the import scope, not the export scope, even when the
                // export scope supplied the service.
                exported ??= importContext.RequestServices.GetRequiredService<SourceSyncPackages>();
                // The package is loaded first, then imported with the cutover made during the
                // import.
                await exported.LoadAsync(importContext, transfer.Source(), ct);
                await exported.ImportAsync(importContext, SyncCutover.DuringImport, ct);
            }
            return Results.Json(local);
        });
        // Unknown ids give 204. Non-developers get the progress record copied with Detail set to
        // null, so detailed steps stay hidden from them.
        app.MapGet("/data/prepare/{id}", (string id, DatabaseSession database, LicenseService license) =>
        {
            var progress = database.GetPreparationProgress(id);
            return progress is null
                ? Results.NoContent()
                : Results.Json(license.DeveloperEnabled ? progress : progress with { Detail = null });
        });
        // Login options come from the connected database.
        app.MapGet("/data/app-login/options", async (DatabaseSession database, CancellationToken ct) =>
            Results.Json(await database.GetLoginOptionsAsync(ct)));
        app.MapGet("/data/app-login/status", async (DatabaseSession database, CancellationToken ct) =>
            Results.Json(await database.GetApplicationLoginStatusAsync(ct)));
        app.MapGet("/data/lifecycle/status", async (DatabaseSession database, CancellationToken ct) =>
            Results.Json(await database.GetLifecycleStatusAsync(ct)));
        // Application login on the connected database. Print jobs are cleared first so a new user
        // never sees the previous user's jobs.
        app.MapPost("/data/app-login", async (ApplicationLoginRequest request, DatabaseSession database,
            PrintJobStore jobs, HttpContext context, CancellationToken ct) =>
        {
            jobs.Clear();
            var result = await database.LoginApplicationAsync(request, ct);
            // Usage statistics are recorded only for a successful login and only when the service
            // is registered, since GetService may return null.
            if (result.Authenticated)
                context.RequestServices.GetService<DesktopUsageStatistics>()?.RecordLogin(database, result,
                    context.RequestServices.GetRequiredService<LicenseService>(),
                    context.RequestServices.GetRequiredService<ProgramSelection>().Current);
            return Results.Json(result);
        });
        app.MapPost("/data/app-login/password", async (ApplicationPasswordRenewal request,
            DatabaseSession database, CancellationToken ct) =>
        {
            // The reply always says authenticated, with the session's result as savedTransferFile.
            var saved = await database.RenewExpiredPasswordAsync(request, ct);
            return Results.Json(new { authenticated = true, savedTransferFile = saved });
        });
        app.MapPost("/data/app-login/reset-password", async (ApplicationPasswordReset request,
            DatabaseSession database, DeveloperAccess developer, HttpContext context,
            CancellationToken ct) =>
        {
            // Reset results must never be cached.
            context.Response.Headers.CacheControl = "no-store";
            // The developer access object is passed into the reset, which may change what the
            // reset allows.
            var result = await database.ResetApplicationPasswordAsync(request, developer, ct);
            return Results.Json(result);
        });
        app.MapPost("/data/disconnect", async (DatabaseSession database, PrintJobStore jobs,
            Web.Devices.FiscalService fiscal, Web.Diagnostics.ErrorJournal errors, CancellationToken ct) =>
        {
            jobs.Clear();
            // The fiscal device is released before the database, so fiscal shutdown still has a
            // live session.
            await WebHostFactory.DisconnectFiscal(fiscal, errors, ct);
            await database.DisconnectAsync(ct);
            // settings false is the fixed reply after the session closes.
            return Results.Json(new { settings = false });
        });
        // Same steps and order as /data/disconnect; only the reply body differs.
        app.MapPost("/data/lock", async (DatabaseSession database, PrintJobStore jobs,
            Web.Devices.FiscalService fiscal, Web.Diagnostics.ErrorJournal errors, CancellationToken ct) =>
        {
            jobs.Clear();
            await WebHostFactory.DisconnectFiscal(fiscal, errors, ct);
            await database.DisconnectAsync(ct);
            return Results.Json(new { databaseSettings = false, bootstrap = false });
        });
        // The developer flag is passed so the options can include developer-only backup choices.
        app.MapGet("/data/database-backups", async (DatabaseBackups backups, DeveloperAccess access,
            CancellationToken ct) =>
            Results.Json(await backups.GetOptionsAsync(ct, access.Current.Enabled)));
        app.MapGet("/data/database-backups/{id}", async (string id, DatabaseBackups backups,
            CancellationToken ct) => Results.Json(await backups.ProgressAsync(id, ct)));
        // MCP status also receives the developer flag from DeveloperAccess.
        app.MapGet("/data/mcp/status", async (LocalMcpService mcp, DeveloperAccess access,
            CancellationToken ct) => Results.Json(await mcp.Status(ct, access.Current.Enabled)));
        // The app is returned with all middleware and routes in place; the caller must run it to
        // start listening.
        return app;
    }
}
