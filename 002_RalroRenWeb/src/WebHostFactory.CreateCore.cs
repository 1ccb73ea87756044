/*
 * Builds the local web host in one pass. It starts a daily exception log, settles configuration
 * paths and the port, and registers the program's services as singletons. After building the
 * application it links several services to each other, installs an ordered chain of request
 * middleware and maps every HTTP endpoint. A HostContext object holds the state that middleware
 * and some endpoints share: it gets the port and session mode before the build, and the built app,
 * a random token, the error journal, the log capture, the source cache and the utility runtime
 * after it. A LAN remote session (LanRemoteSession) leaves out the developer log capture, the
 * login selection, LAN sharing and several local-only routes, and offers a connect route instead.
 * Any exception during setup disposes the daily exception log and is rethrown, so the caller gets
 * either a configured, unstarted app or the failure.
 */
using RalroRen.Web.Columns;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Tools;
using RalroRen.Web.Modules;
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using System.Security.Cryptography;
using RalroRen.Web.Programs;
using RalroRen.Web.Schema;
using RalroRen.Web.Attachments;
using RalroRen.Web.Creator;
using RalroRen.Web.Devices;
using RalroRen.Web.Licensing;
using RalroRen.Web.Integrations;
using RalroRen.Web.Interface;
using RalroRen.Web.Mail;
using RalroRen.Web.Rag;
using RalroRen.Web.Sharing;
using RalroRen.Web.Support;
using System.Net.Mail;
using System.ComponentModel.DataAnnotations;

namespace RalroRen.Web;

public static partial class WebHostFactory
{
    /// <summary>
    /// configureServices runs after every registration below and just before Build, so a caller's
    /// registration of an already registered service type is the one a single resolution returns; a
    /// null delegate is skipped.
    /// </summary>
    private static WebApplication CreateCore(string[] args, string contentRoot, Action<IServiceCollection>? configureServices)
    {
        // A null content root falls back to the process's current directory.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = contentRoot ?? Directory.GetCurrentDirectory(),
            // The pages (wwwroot) ship beside the program, whatever the content root.
            WebRootPath = Path.Combine(AppContext.BaseDirectory, "wwwroot")
        });
        // The daily exception log starts before anything else, so failures in the rest of setup
        // are captured. Its directory comes from a separate ErrorJournal built on the raw
        // configuration, not from the journal singleton registered later. If setup fails, the
        // catch at the end disposes the log; if it succeeds, the same instance is handed to the
        // container.
        var dailyExceptions = DailyExceptionLog.Start(new ErrorJournal(builder.Configuration).DirectoryPath);
        // ??= assigns only when the key is absent (the indexer yields null), so a configured value
        // is kept even when it is empty.
        builder.Configuration["RagSettingsPath"] ??= ProductIdentity.LocalPath("rag-settings.dat");
        // The startup scope stays bound for the whole method and is disposed on every exit,
        // including the rethrow from the catch at the end.
        using var startupScope = dailyExceptions.Bind("web_startup");
        try
        {

        // Module source paths are configured from the values as they stand, before the loop below
        // rewrites relative entries to absolute ones.
        ModuleSourcePaths.Configure(builder.Configuration, builder.Environment.ContentRootPath);
        // Each listed key holding a relative path is rewritten in the configuration itself to an
        // absolute path under the content root; rooted or blank values stay untouched. Example:
        // content root C:\app and value ..\shared\modules give C:\shared\modules, since
        // GetFullPath also folds the .. segment. Later reads from builder.Configuration, including
        // factories that run after Build, see the rewritten value.
        foreach (var key in new[] { "MergedModulesPath", "LegacyModulesPath", "LegacyScriptFallbackPath",
                                    "MariaDbToolsDirectory", "ModulesManifestPath", "LegacyProgramIniPath",
                                    "LegacyProgramDataPath", "LegacyRestrictionsPath",
                                    "InterfaceLanguageOverridesPath" })
        {
            var configured = builder.Configuration[key];
            if (!string.IsNullOrWhiteSpace(configured) && !Path.IsPathRooted(configured))
                builder.Configuration[key] = Path.GetFullPath(Path.Combine(builder.Environment.ContentRootPath, configured));
        }

        // A missing EncryptedModulesRequired reads as false, so the package check runs only when
        // the setting is true.
        if (builder.Configuration.GetValue<bool>("EncryptedModulesRequired"))
        {
            // The manifest falls back to modules\manifest.json under the content root only when
            // ModulesManifestPath is absent; a configured one was already made absolute by the
            // loop above.
            var manifest = builder.Configuration["ModulesManifestPath"]
                ?? Path.Combine(builder.Environment.ContentRootPath, "modules", "manifest.json");
            // Unset module folders are passed as empty strings rather than null, and the check is
            // tied to UtilityTools.Version.
            ModuleFiles.RequireEncryptedPackage(manifest, new[]
                {
                    builder.Configuration["MergedModulesPath"] ?? "",
                    builder.Configuration["LegacyModulesPath"] ?? "",
                    builder.Configuration["LegacyScriptFallbackPath"] ?? ""
                },
                UtilityTools.Version);
        }

        // Without a port setting the host uses 38765.
        var port = builder.Configuration.GetValue<int>("port", 38765);
        var remoteSession = builder.Configuration.GetValue<bool>("LanRemoteSession");
        // The range check is waived only for port 0 in a LAN remote session. Examples: 38765
        // passes; 80 throws; 0 throws locally but passes when LanRemoteSession is true; 70000
        // throws in either mode.
        if (port is < 1024 or > 65535 && (!remoteSession || port is not 0))
            throw new ArgumentException("Port musi być w zakresie 1024–65535.");
        // The host state that the endpoints share: Kestrel listens on loopback only.
        var host = new HostContext { port = port, remoteSession = remoteSession };
        // The Kestrel callback is bound to host, whose port and remoteSession are already set; it
        // runs when the server is configured, not at this point.
        builder.WebHost.ConfigureKestrel(host.ConfigureKestrel);
        // DatabaseSession is one shared instance for all requests; many endpoints and the links
        // made after Build reach the open connection through it.
        builder.Services.AddSingleton<DatabaseSession>();
        // These services are registered only in a local session. In a LAN remote session,
        // GetService for DeveloperLogCapture returns null, and the SqlLiveTrace and
        // FiscalDiagnosticLog factories and the timing middleware accept that null.
        if (!remoteSession)
        {
            builder.Services.AddSingleton<ApplicationLoginSelection>();
            builder.Services.AddSingleton<DeveloperLogCapture>();
            // Both the hosted service and the logger provider resolve the singleton, so one
            // capture instance runs in the background and also receives log entries.
            builder.Services.AddHostedService(services => services.GetRequiredService<DeveloperLogCapture>());
            builder.Services.AddSingleton<ILoggerProvider>(services => services.GetRequiredService<DeveloperLogCapture>());
        }
        builder.Services.AddSingleton<DeveloperLogDelivery>();
        // The factory uses GetService, so in a remote session the trace is built with a null
        // capture instead of failing.
        builder.Services.AddSingleton(services => new SqlLiveTrace(services.GetRequiredService<IConfiguration>(),
            services.GetService<DeveloperLogCapture>()));
        builder.Services.AddSingleton<ErrorSqlCapture>();
        builder.Services.AddSingleton<SqlWorkbench>();
        builder.Services.AddSingleton<ServiceSqliteRecovery>();
        builder.Services.AddSingleton<AttachmentFtp>();
        builder.Services.AddSingleton<RagSettingsStore>();
        builder.Services.AddSingleton<RagModelClient>();
        builder.Services.AddSingleton<ManagedAssistantClient>();
        builder.Services.AddSingleton<RagTextExtractor>();
        builder.Services.AddSingleton<RagService>();
        builder.Services.AddSingleton<WorkspaceAssistant>();
        builder.Services.AddSingleton<LocalMcpService>();
        builder.Services.AddSingleton<AssistantRecordRead>();
        McpSdkEndpoint.AddServices(builder.Services);
        builder.Services.AddSingleton<SourceGalvenoClient>();
        builder.Services.AddSingleton<ThumbnailCache>();
        builder.Services.AddSingleton<ErrorJournal>();
        // The factory hands out the log started at the top, so the container and the startup code
        // share one instance.
        builder.Services.AddSingleton(services => dailyExceptions);
        builder.Services.AddSingleton<ErrorSubmissionService>();
        builder.Services.AddSingleton<LegacyRuntimeMode>();
        builder.Services.AddSingleton<OperationTimings>();
        // The hosted service is the OperationTimings singleton itself, so the background work and
        // the endpoints that read timings see the same data.
        builder.Services.AddHostedService(services => services.GetRequiredService<OperationTimings>());
        // This second ILoggerProvider registration adds to the developer capture rather than
        // replacing it; the logging system writes to every registered provider.
        builder.Services.AddSingleton<ILoggerProvider, ErrorJournalLoggerProvider>();
        builder.Services.AddSingleton<RememberedCredentials>();
        builder.Services.AddSingleton<ConnectionCredentials>();
        builder.Services.AddSingleton<DatabaseProfiles>();
        builder.Services.AddSingleton<LegacyDatabaseProfiles>();
        builder.Services.AddSingleton<DatabaseBackups>();
        builder.Services.AddSingleton<DatabaseBackupHistory>();
        // DatabaseLifecycleShutdown is registered only as a hosted service, so the host creates it
        // when it starts rather than on first use.
        builder.Services.AddHostedService<DatabaseLifecycleShutdown>();
        // The multipart limit is 20 GiB: 20L × 1024 × 1024 × 1024 = 21,474,836,480 bytes. The long
        // literal matters, because the same product in int arithmetic overflows.
        builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(options => options.MultipartBodyLengthLimit = 20L * 1024 * 1024 * 1024);
        builder.Services.AddSingleton<ModuleCatalog>();
        builder.Services.AddSingleton<PluginInstallations>();
        builder.Services.AddSingleton<FormCatalog>();
        builder.Services.AddSingleton<NavigationCatalog>();
        builder.Services.AddSingleton<NavigationService>();
        builder.Services.AddSingleton<NavigationListActionService>();
        builder.Services.AddSingleton<LegacyFormLayoutCatalog>();
        builder.Services.AddSingleton<LegacyFormLayoutService>();
        builder.Services.AddSingleton<LegacyChildTableService>();
        builder.Services.AddSingleton<NbpCurrencyHistory>();
        builder.Services.AddSingleton<LegacyFieldOptionsService>();
        builder.Services.AddSingleton<FormSessions>();
        builder.Services.AddSingleton<InvoiceDraftRows>();
        builder.Services.AddSingleton<InvoiceChildService>();
        builder.Services.AddSingleton<InvoiceBuyerService>();
        builder.Services.AddSingleton<FormService>();
        builder.Services.AddSingleton<SourceGroupsService>();
        builder.Services.AddSingleton<SourceCategoriesService>();
        builder.Services.AddSingleton<PascalSyntaxPersistence>();
        builder.Services.AddHostedService<PascalSyntaxWorker>();
        // PascalRuntime takes the module folders in the fixed order merged, legacy, fallback, with
        // blank ones dropped; the Cast only narrows string? to string after that filter. The
        // configuration is read when the singleton is first resolved, by which time it holds the
        // absolute paths set above. Resolving the runtime also resolves SourceArtifactCache, so
        // the cache is built first.
        builder.Services.AddSingleton(services => new PascalRuntime(new()
        {
            ModuleRoots = new[] { builder.Configuration["MergedModulesPath"], builder.Configuration["LegacyModulesPath"], builder.Configuration["LegacyScriptFallbackPath"] }
                .Where(path => !string.IsNullOrWhiteSpace(path)).Cast<string>().ToArray(),
            SourceCache = services.GetRequiredService<SourceArtifactCache>(),
            SyntaxPersistence = services.GetRequiredService<PascalSyntaxPersistence>()
        }));
        builder.Services.AddSingleton<XmlSchemaPlanner>();
        builder.Services.AddSingleton<ModuleSchemaSynchronization>();
        builder.Services.AddSingleton<SchemaCoordinator>();
        builder.Services.AddSingleton<InvoicePrintService>();
        builder.Services.AddSingleton<LegacyInvoiceTemplateService>();
        builder.Services.AddSingleton<InvoiceDocuments>();
        builder.Services.AddSingleton<PrintJobStore>();
        // The registered ZPL printer is the static shared instance, so code that uses
        // SourceZplPrinter.Shared directly and code that resolves it from the container get the
        // same object.
        builder.Services.AddSingleton(_ => SourceZplPrinter.Shared);
        builder.Services.AddSingleton<SourceBrowserStore>();
        // Both registry clients take the builder's configuration; after Build the container's
        // instances are also published as the static Shared ones.
        builder.Services.AddSingleton(_ => new SourceRegistryClient(builder.Configuration));
        builder.Services.AddSingleton<SourceCepikClient>(_ => new SourceCepikClient(builder.Configuration));
        builder.Services.AddSingleton<WorkspaceSettings>();
        // The utility runtime is created outside the container, so the same object can be injected
        // and also handed to host after Build.
        var utilityRuntime = new UtilityRuntime();
        builder.Services.AddSingleton(utilityRuntime);
        builder.Services.AddSingleton<UtilityTools>();
        builder.Services.AddSingleton<ImapWorkspace>();
        builder.Services.AddSingleton<LocalMailboxStore>();
        builder.Services.AddSingleton<GoogleCalendarConnection>();
        builder.Services.AddSingleton<GoogleContactsConnection>();
        builder.Services.AddSingleton<GoogleContactsSync>();
        builder.Services.AddSingleton<LocalMailboxClient>();
        builder.Services.AddSingleton<LocalMailboxDiscovery>();
        builder.Services.AddSingleton<MailPreviewStore>();
        builder.Services.AddSingleton<OutboundCommunications>();
        builder.Services.AddSingleton<SourceMailDelivery>();
        builder.Services.AddSingleton<SourceTaskReminderDelivery>();
        // Reminder delivery and automatic SMS sending follow the same pattern: each hosted service
        // is the singleton that the endpoints resolve.
        builder.Services.AddHostedService(services => services.GetRequiredService<SourceTaskReminderDelivery>());
        builder.Services.AddSingleton<SourceSmsDelivery>();
        builder.Services.AddSingleton<SourceSmsAutomatic>();
        builder.Services.AddHostedService(services => services.GetRequiredService<SourceSmsAutomatic>());
        builder.Services.AddSingleton<CampaignCommunications>();
        builder.Services.AddSingleton<CreatorUploads>();
        builder.Services.AddSingleton<CreatorService>();
        builder.Services.AddSingleton<AdministrationTools>();
        builder.Services.AddSingleton<MenuPanelPreferences>();
        builder.Services.AddSingleton<ModuleAccessCatalog>();
        builder.Services.AddSingleton<InvoiceTemplateSettings>();
        builder.Services.AddSingleton<SourceTemplateEditor>();
        builder.Services.AddSingleton<LocalPreferences>();
        // The reference-data client gets its own HttpClient, created once together with the
        // singleton.
        builder.Services.AddSingleton(_ => new ReferenceDataClient(new HttpClient(), builder.Configuration));
        builder.Services.AddSingleton<ReferenceDataStore>();
        builder.Services.AddSingleton<ReferenceDataImport>();
        builder.Services.AddSingleton<ReferenceCurrencyImport>();
        // The factory resolves the import on each call rather than when the delegate is made.
        builder.Services.AddSingleton<Func<ReferenceCurrencyImport>>(services => () => services.GetRequiredService<ReferenceCurrencyImport>());
        builder.Services.AddSingleton<SettingsCurrencyActions>();
        builder.Services.AddSingleton<SettingsXmlActions>();
        builder.Services.AddSingleton<LocalDesktopPreferences>();
        // The buffer-windows delegate reads LocalPreferences.Current on each call, so the cache
        // sees a changed setting without being rebuilt. Values are protected and unprotected
        // through LocalSecretProtection, passed in as delegates.
        builder.Services.AddSingleton(services =>
        {
            var localPreferences = services.GetRequiredService<LocalPreferences>();
            // Only a missing SourceCachePath takes the default beside the local settings; an empty
            // one is passed on as it is.
            var cachePath = builder.Configuration["SourceCachePath"];
            if (cachePath is null)
            {
                var applicationSettings = builder.Configuration["LocalSettingsPath"];
                // Example: a LocalSettingsPath of data\settings.json with working directory C:\app
                // gives C:\app\data\source-cache, because GetFullPath resolves against the current
                // directory. An empty LocalSettingsPath falls back to ProductIdentity.LocalPath.
                cachePath = applicationSettings is { Length: > 0 }
                    ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(applicationSettings))!, "source-cache")
                    : ProductIdentity.LocalPath("source-cache");
            }
            // The key joins the version with the assembly's module id, so a rebuilt assembly of one
            // version still gets its own entries.
            return new SourceArtifactCache(cachePath, () => localPreferences.Current.BufferWindows, UtilityTools.Version + ":" + typeof(SourceArtifactCache).Assembly.ManifestModule.ModuleVersionId, LocalSecretProtection.Protect, LocalSecretProtection.Unprotect);
        });
        builder.Services.AddSingleton<LanguageCatalog>();
        builder.Services.AddSingleton<InterfacePreferencesStore>();
        builder.Services.AddSingleton<DeviceSettings>();
        // The BioSys host client is built from the device settings singleton; after Build it is
        // also registered with DatabaseSession.
        builder.Services.AddSingleton<BioSysHostClient>(services => new BioSysHostClient(services.GetRequiredService<DeviceSettings>()));
        builder.Services.AddSingleton<IFiscalDriverFactory, FiscalDriverFactory>();
        // The fiscal log also feeds the developer's live log capture when one runs.
        builder.Services.AddSingleton(services => new FiscalDiagnosticLog(services.GetRequiredService<IConfiguration>())
        {
            LiveCapture = services.GetService<DeveloperLogCapture>()
        });
        builder.Services.AddSingleton<FiscalService>();
        builder.Services.AddSingleton<HelpService>();
        builder.Services.AddSingleton<SupportLaunchService>();
        // Support reply counts are kept in support-replies.json under the user data folder for
        // support.
        builder.Services.AddSingleton<SupportReplyCounter>(services => new SupportReplyCounter(ProductIdentity.UserData("support", "support-replies.json")));
        builder.Services.AddSingleton<LicenseService>();
        builder.Services.AddSingleton<DeveloperAccess>();
        builder.Services.AddSingleton<ApplicationTestService>();
        builder.Services.AddSingleton<LegacyLicenseImport>();
        builder.Services.AddSingleton<ModuleReadiness>();
        builder.Services.AddSingleton<ModuleStartupRuntime>();
        builder.Services.AddSingleton<FirstRunDatabase>();
        // Program selection and column settings register their services through their own
        // extension methods.
        builder.Services.AddProgramSelection();
        builder.Services.AddColumnSettings();
        // LAN sharing, its network interfaces and its session factory exist only in a local
        // session; the sharing hosted service is the singleton that the sharing routes resolve.
        if (!remoteSession)
        {
            builder.Services.AddSingleton<ILanNetworkInterfaces, LanNetworkInterfaces>();
            builder.Services.AddSingleton<LanSessionFactory>();
            builder.Services.AddSingleton<LanSharingService>();
            builder.Services.AddHostedService(services => services.GetRequiredService<LanSharingService>());
        }

        configureServices?.Invoke(builder.Services);
        // After Build no more services can be registered. Everything below resolves from
        // app.Services, and each singleton is created on its first resolution.
        var app = builder.Build();
        // This is null in a remote session; host, the timing middleware and the request trace
        // treat it as optional.
        var developerLogs = app.Services.GetService<DeveloperLogCapture>();
        // Resolving the daily log here makes the container produce its singleton from the instance
        // started above, before any request arrives.
        app.Services.GetRequiredService<DailyExceptionLog>();
        var preferences = app.Services.GetRequiredService<LocalPreferences>();
        // Preferences are loaded once, synchronously, before the first request. An ApiException
        // from that load is swallowed and startup continues with whatever Current then holds. Any
        // other exception reaches the catch at the end and stops startup.
        try { _ = preferences.GetAsync(CancellationToken.None).GetAwaiter().GetResult(); }
        catch (ApiException) { }
        var sourceCache = app.Services.GetRequiredService<SourceArtifactCache>();
        // Each distinct module folder gets the source cache for its XML includes. Blank entries
        // are skipped, and names that differ only in letter case count once, so C:\Mods and
        // c:\mods are configured a single time.
        foreach (var directory in new[]
                 {
                     builder.Configuration["MergedModulesPath"],
                     builder.Configuration["LegacyModulesPath"],
                     builder.Configuration["LegacyScriptFallbackPath"]
                 }.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase)) ModuleXmlIncludes.ConfigureCache(directory!, sourceCache);
        // The source cache follows the window-buffer setting: a change of it empties the cache.
        // The developer log capture is switched per request by its own endpoints.
        var bufferWindows = preferences.Current.BufferWindows;
        // The handler captures bufferWindows and updates it on every change event, so the cache is
        // cleared only when the value actually flips. Example: starting with true, an event with
        // true does nothing; one with false clears the cache and stores false; a following false
        // event does nothing.
        preferences.Changed += preference =>
        {
            if (preference.BufferWindows != bufferWindows) sourceCache.Clear();
            bufferWindows = preference.BufferWindows;
        };
        // A remote session switches developer access off at startup.
        if (remoteSession) app.Services.GetRequiredService<DeveloperAccess>().Deactivate();
        // DatabaseBackups is resolved here, so its singleton exists from startup rather than from
        // the first backup request.
        app.Services.GetRequiredService<DatabaseBackups>();
        // 32 random bytes from the cryptographic generator give a 64-character upper-case
        // hexadecimal token, new on each start.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var errorJournal = app.Services.GetRequiredService<ErrorJournal>();
        (host.app, host.token, host.errorJournal, host.developerLogs, host.sourceCache, host.utilityRuntime) = (app, token, errorJournal, developerLogs, sourceCache, utilityRuntime);
        // The error journal takes the session's UI context snapshot as a method delegate, so each
        // recorded error reads the context current at that moment.
        errorJournal.SetUiContextProvider(app.Services.GetRequiredService<DatabaseSession>().UiErrorContextSnapshot);
        // DatabaseSession is linked after Build to the Pascal runtime, to the form catalogue for
        // planner cron entries and to the BioSys client; each resolution also creates the resolved
        // singleton if it does not yet exist.
        app.Services.GetRequiredService<DatabaseSession>().RegisterSourceThreadRuntime(app.Services.GetRequiredService<PascalRuntime>());
        app.Services.GetRequiredService<DatabaseSession>().RegisterSourcePlannerCronCatalog(app.Services.GetRequiredService<FormCatalog>());
        app.Services.GetRequiredService<DatabaseSession>().RegisterBioSysHost(app.Services.GetRequiredService<BioSysHostClient>());
        // The list scripts' hosts fall back to the shared clients: these are the configured ones.
        SourceCepikClient.Shared = app.Services.GetRequiredService<SourceCepikClient>();
        SourceRegistryClient.Shared = app.Services.GetRequiredService<SourceRegistryClient>();
        // Every invalidation of the session clears the source cache. An exception from the clear
        // is recorded in the journal and not rethrown into the code that raised the event.
        app.Services.GetRequiredService<DatabaseSession>().SessionInvalidated += () => { try { app.Services.GetRequiredService<SourceArtifactCache>().Clear(); } catch (Exception exception) { errorJournal.RecordException(exception, "web", "Opróżnienie cache'u po logicznym wylogowaniu"); } };
        // Middleware runs in the order added: request recording, timing, page no-cache headers,
        // security headers, the licence gate, the MCP branch, then default and static files.
        // Mapped endpoints run after all of them.
        app.Use(host.RecordRequest);
        // Each request is timed, and a running developer log capture receives it as well.
        var timings = app.Services.GetRequiredService<OperationTimings>();
        app.Use(async (context, next) =>
        {
            // Each request is traced under its method and path, for example "GET /api/status"; the
            // trace gets a per-request developer log only when a capture exists.
            using var trace = new OperationTrace(timings, context.Request.Method + " " + context.Request.Path, developerLogs?.ForRequest(context.Request.Path));
            // The finally runs even when a later step throws, so the status code is recorded as it
            // stands at that moment; HttpOperation reads the context after the rest of the
            // pipeline has run.
            try { await next(context); }
            finally { trace.SetOperation(HttpOperation(context)); trace.Status = context.Response.StatusCode; }
        });
        app.Use((context, next) =>
        {
            var path = context.Request.Path.Value ?? "";
            // Only GET requests for index.html, asset, script or style paths get the no-cache
            // headers; anything else passes on untouched. Examples: GET /assets/app.css and GET
            // /app/js/main.js match; POST /index.html and GET /api/status do not. A request for /
            // is checked before UseDefaultFiles rewrites it, so it does not match here.
            if (!HttpMethods.IsGet(context.Request.Method) || !(path.Equals("/index.html", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("/assets/", StringComparison.OrdinalIgnoreCase) || path.StartsWith("/js/", StringComparison.OrdinalIgnoreCase)
                || path.Contains("/js/", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".js", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".css", StringComparison.OrdinalIgnoreCase)))
                return next(context);
            context.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
            context.Response.Headers.Pragma = "no-cache";
            context.Response.Headers.Expires = "0";
            return next(context);
        });
        // Every response gets the nosniff, referrer and frame headers, set before the rest of the
        // pipeline runs and so before the response starts.
        app.Use((context, next) =>
        {
            context.Response.Headers.XContentTypeOptions = "nosniff";
            context.Response.Headers["Referrer-Policy"] = "no-referrer-when-downgrade";
            context.Response.Headers["X-Frame-Options"] = "SAMEORIGIN";
            // StartsWithSegments matches whole segments and ignores case by default: /api/status
            // and /API/status count as API, /apiary does not.
            var isApi = context.Request.Path.StartsWithSegments("/api");
            // Non-API responses get Cache-Control no-store, except the four local mail routes for
            // images, attachments, messages and documents, which keep whatever their handlers set.
            if (!isApi
                && !context.Request.Path.StartsWithSegments("/mail/local/image", StringComparison.OrdinalIgnoreCase)
                && !context.Request.Path.StartsWithSegments("/mail/local/attachment", StringComparison.OrdinalIgnoreCase)
                && !context.Request.Path.StartsWithSegments("/mail/local/message", StringComparison.OrdinalIgnoreCase)
                && !context.Request.Path.StartsWithSegments("/mail/local/document", StringComparison.OrdinalIgnoreCase))
                context.Response.Headers.CacheControl = "no-store";
            return next(context);
        });
        // API requests outside the licence-exempt routes need a usable licence, in read-only mode
        // only the routes it allows; an ApiException becomes the JSON error reply of Error.
        app.Use(async (context, next) =>
        {
            try
            {
                var path = context.Request.Path;
                var licenses = context.RequestServices.GetRequiredService<LicenseService>();
                // The licence is checked only for /api routes that LicenseExempt does not list;
                // static files, /health and /mcp never reach the check, since they lie outside
                // /api.
                if (path.StartsWithSegments("/api") && !LicenseExempt(path))
                {
                    var status = await licenses.StatusAsync(context.RequestAborted);
                    // An unusable licence ends the request with 403 license_expired and the
                    // status's description. A read-only licence lets through only what
                    // ReadOnlyLicenseRequests allows.
                    if (!status.CanUse) throw new ApiException(StatusCodes.Status403Forbidden, "license_expired", status.Description);
                    if (status.ReadOnly && !ReadOnlyLicenseRequests.Allows(context)) throw LicenseService.ReadOnlyFailure(status);
                }
                await next(context);
            }
            catch (ApiException error) when (!context.Response.HasStarted)
            {
                // This catch also receives ApiExceptions thrown by endpoints further down, such as
                // the developer-only checks in the module routes. It is skipped once the response
                // has started, because the status can no longer change then. When MarkUserMessage
                // returns false, the error is recorded with the session's captured exception
                // owner; either way Error writes the JSON reply.
                if (!MarkUserMessage(context, error))
                    RecordHttpException(context, error, error.Code, error.StatusCode, context.RequestServices.GetRequiredService<DatabaseSession>().CaptureExceptionOwner());
                await Error(context, error.StatusCode, error.Code, error.Message);
            }
        });
        // MCP requests pass the local token check before the SDK reads them.
        app.UseWhen(context => context.Request.Path.StartsWithSegments(McpSdkEndpoint.Route),
            branch => branch.Use((context, next) => context.RequestServices.GetRequiredService<McpSdkEndpoint>().InvokeAsync(context, next)));

        // UseDefaultFiles must come before UseStaticFiles: it only rewrites a folder request such
        // as / to /index.html, which UseStaticFiles then serves.
        app.UseDefaultFiles();
        app.UseStaticFiles();
        // The feature groups map their own routes through extension methods; /api/forms/field-html
        // reuses the local mailbox's HTML cleaner for editor fields.
        app.MapWorkspaceEndpoints();
        app.MapLocalMailbox();
        app.MapPost("/api/forms/field-html", LocalMailboxEndpoints.CleanEditorHtml);
        GoogleCalendarEndpoints.Map(app);
        GoogleContactsEndpoints.Map(app);
        app.MapWorkspaceSettings();
        app.MapCreator();
        app.MapProgramSelection();
        // WithOrder(int.MaxValue) gives this route the lowest precedence among matching routes;
        // the reply names the desktop kind, LAN in a remote session.
        app.MapGet("/api/desktop", () => Results.Ok(new { desktop = remoteSession ? "LAN" : "Meteoryt-Bis" })).WithOrder(int.MaxValue);
        // Locally, the sharing routes drive LanSharingService: status, switching on or off,
        // refreshing, a new PIN and the login setup.
        if (!remoteSession)
        {
            app.MapGet("/api/sharing", async (LanSharingService sharing, CancellationToken cancellationToken) => Results.Ok(await sharing.StatusAsync(cancellationToken)));
            app.MapPut("/api/sharing", async (LanSharingRequest request, LanSharingService sharing, CancellationToken cancellationToken) => Results.Ok(await sharing.SetEnabledAsync(request.Enabled, cancellationToken)));
            app.MapPost("/api/sharing/refresh", async (LanSharingService sharing, CancellationToken cancellationToken) => Results.Ok(await sharing.RefreshAsync(cancellationToken)));
            app.MapPost("/api/sharing/pin", async (LanSharingService sharing, CancellationToken cancellationToken) => Results.Ok(await sharing.RefreshPinAsync(cancellationToken)));
            app.MapPut("/api/sharing/login", async (LanSharingLoginRequest request, LanSharingService sharing, CancellationToken cancellationToken) => Results.Ok(await sharing.ConfigureLoginAsync(request, cancellationToken)));
        }
        else
        {
            // In a remote session, sharing is reported as unavailable and disabled, and only the
            // connect route is offered; its LanConnectionAuthority, DatabaseSession and
            // ProgramSelection come from the container.
            app.MapGet("/api/sharing", () => Results.Ok(new { available = false, enabled = false }));
            app.MapPost("/api/sharing/connect", async (LanConnectionAuthority authority, DatabaseSession session, ProgramSelection programs, CancellationToken cancellationToken) =>
            {
                await authority.ConnectAsync(session, programs, cancellationToken);
                return Results.Ok(new { connected = true });
            });
        }
        // host.BuildStatus answers bootstrap requests from the state stored in host above.
        app.MapGet("/api/bootstrap", host.BuildStatus);
        // after defaults to 0, and wait counts only when it is exactly true, so a missing wait
        // means false.
        app.MapGet("/api/source-threads", async (DatabaseSession database, string scope, long? after, bool? wait, CancellationToken ct) =>
            await database.SourceThreadsStatusAsync(scope, after ?? 0, wait is true, ct));
        // Only InvalidInput becomes a plain 400 here. Other exceptions pass up, and an
        // ApiException among them is turned into the JSON error reply by the licence middleware.
        app.MapPost("/api/source-threads/{id}/cancel", async (DatabaseSession database, string id, SourceThreadCancelRequest request, CancellationToken ct) =>
        {
            try
            {
                await database.CancelSourceThreadAsync(id, request.Scope, ct);
                return Results.Ok(new { cancelled = true });
            }
            catch (InvalidInput error) { return Results.BadRequest(new { error = error.Message }); }
        });
        // A failed status read still answers 200, with connected false, the error message and the
        // licence's product as activeModule.
        app.MapGet("/api/status", async (DatabaseSession database, LicenseService license, CancellationToken ct) =>
        {
            try
            {
                // The cron's toasts go out with the status; developer-only ones in developer mode only.
                var status = await database.GetStatusAsync(ct);
                // Example: a developer-only toast is dropped unless developer mode is on, while
                // other toasts always pass; the with-expression leaves the rest of the status as
                // it was.
                return Results.Ok(status with { CronToasts = status.CronToasts.Where(toast => license.DeveloperEnabled || !toast.Message.DeveloperOnly).ToArray() });
            }
            catch (ApiException error)
            {
                return Results.Ok(new
                {
                    connected = false,
                    error = error.Message,
                    activeModule = (await license.StatusAsync(ct)).Product
                });
            }
        });
        app.MapPost("/api/connect", async (DbConnectionRequest request, DatabaseSession database, DatabaseProfiles profiles, ConnectionCredentials credentials, PrintJobStore printJobs, NavigationCatalog navigationCatalog, FirstRunDatabase firstRun, CancellationToken ct) =>
        {
            // The navigation is prepared while the connection opens; print jobs of the previous
            // database are cleared first.
            _ = navigationCatalog.PrepareAsync();
            printJobs.Clear();
            try
            {
                // The steps run in order: resolve the credentials, connect, remember the
                // credentials, mark the profile opened, and initialise an empty database if asked.
                // Credentials are remembered only after the server has accepted them, and any
                // failure stops the sequence, so a rejected password is not remembered.
                var details = await credentials.ResolveAsync(request, ct);
                var connection = await database.ConnectAsync(details, ct);
                await credentials.RememberAcceptedAsync(details, connection, request.RememberPassword, ct);
                await profiles.MarkOpenedAsync(connection, ct, details.Database);
                if (request.InitializeEmptyDatabase) await firstRun.InitializeAsync(ct, request.ProgressId);
                return Results.Ok(connection);
            }
            catch (AuthenticationFailedException)
            {
                // A failed authentication disconnects with CancellationToken.None, so the cleanup
                // runs even if the request was aborted, and answers 401 without a body.
                await database.DisconnectAsync(CancellationToken.None);
                return Results.Unauthorized();
            }
            catch (InvalidInput error)
            {
                // Input and API errors answer 400 with the message and do not disconnect the
                // session.
                return Results.BadRequest(new { error = error.Message });
            }
            catch (ApiException error)
            {
                return Results.BadRequest(new { error = error.Message });
            }
        });

        // The profile list is returned together with DatabaseProfiles.Limit.
        app.MapGet("/api/profiles", async (DatabaseProfiles profiles, CancellationToken ct) =>
            Results.Ok(new
            {
                limit = DatabaseProfiles.Limit,
                profiles = await profiles.GetAsync(ct)
            }));

        // The profile endpoints run the profile scripts with the modules folder of this host.
        var databaseRoutes = new DatabaseEndpoints(builder);
        app.MapPost("/api/profiles/name-preview", databaseRoutes.PreviewProfileName);
        app.MapPost("/api/profiles/protocol-preview", databaseRoutes.PreviewProtocolChange);
        // Importing and generating authorisations are mapped only in a local session.
        if (!remoteSession)
        {
            app.MapPost("/api/profiles/authorization/import", databaseRoutes.ImportAuthorization);
            app.MapPost("/api/profiles/authorization/generate", databaseRoutes.GenerateAuthorization);
        }
        // prepare-connect saves the profile with its password cleared, while /api/profiles/save
        // keeps it.
        app.MapPost("/api/profiles/prepare-connect", databaseRoutes.SaveProfileClearingPassword);
        // When there is no last-opened profile, the route answers 404 with a message rather than
        // an empty 200.
        app.MapGet("/api/profiles/last-opened", async (DatabaseProfiles profiles, CancellationToken ct) =>
        {
            var profile = await profiles.GetLastOpenedAsync(ct);
            return profile is null
                ? Results.NotFound(new { error = "Brak ostatnio uruchamianej bazy danych." })
                : Results.Ok(new { profile });
        });
        app.MapGet("/api/profiles/legacy", async (LegacyDatabaseProfiles profiles, CancellationToken ct) => Results.Ok(await profiles.GetDiscoveryAsync(ct)));
        app.MapPost("/api/profiles/restore", databaseRoutes.RestoreProfiles);
        app.MapPost("/api/profiles/hide", databaseRoutes.HideProfiles);
        app.MapPut("/api/profiles/color", async (ColorDatabaseProfilesRequest request, DatabaseProfiles profiles, CancellationToken ct) =>
            Results.Ok(new { updated = await profiles.SetRowColorAsync(request.ProfileIds, request.Color, ct) }));
        app.MapPost("/api/profiles/repair", databaseRoutes.RepairProfiles);
        // The {id:int} constraints keep non-numeric ids from matching these routes, so such a
        // request finds no endpoint.
        app.MapPost("/api/profiles/{id:int}/duplicate", databaseRoutes.DuplicateProfile);
        app.MapGet("/api/profiles/host-suggestions", databaseRoutes.GetHostSuggestions);
        // Unlike /api/connect, this route clears print jobs only once the profile actually
        // connects or fails, and every failure disconnects the session before answering 400.
        app.MapPost("/api/profiles/{id:int}/connect", async (int id, LegacyProfileConnectRequest request, DatabaseProfiles profiles, DatabaseSession database, PrintJobStore printJobs, NavigationCatalog navigationCatalog, PascalRuntime runtime, FirstRunDatabase firstRun, CancellationToken ct) =>
        {
            _ = navigationCatalog.PrepareAsync();
            try
            {
                // ConnectSelectedAsync is given the Pascal runtime along with the profile id and
                // the request.
                var (connection, target) = await profiles.ConnectSelectedAsync(id, request, runtime, ct);
                // A target means the profile leads elsewhere instead of connecting; the print
                // jobs stay as they are.
                if (target is not null) return Results.Ok(new { target });
                printJobs.Clear();
                // An empty database this host created gets the program's starter structure and
                // its first Administrator.
                if (request.InitializeEmptyDatabase) await firstRun.InitializeAsync(ct, request.ProgressId);
                return Results.Ok(connection);
            }
            catch (AuthenticationFailedException error)
            {
                // An authentication failure adds authenticationCode and attemptsRemaining to the
                // 400 reply; the disconnect uses CancellationToken.None, so it is not cut short by
                // an aborted request.
                printJobs.Clear();
                await database.DisconnectAsync(CancellationToken.None);
                return Results.BadRequest(new { error = error.Message, authenticationCode = error.Code, attemptsRemaining = error.AttemptsRemaining });
            }
            catch (ApiException error)
            {
                printJobs.Clear();
                await database.DisconnectAsync(CancellationToken.None);
                return Results.BadRequest(new { error = error.Message });
            }
        });

        // Listing a profile's databases answers with the same error shapes as connecting, but
        // leaves the session and the print jobs untouched.
        app.MapPost("/api/profiles/{id:int}/databases", async (int id, LegacyProfileConnectRequest request, DatabaseProfiles profiles, CancellationToken ct) =>
        {
            try
            {
                return Results.Ok(new { databases = await profiles.BrowseAsync(id, request, ct) });
            }
            catch (AuthenticationFailedException error)
            {
                return Results.BadRequest(new { error = error.Message, authenticationCode = error.Code, attemptsRemaining = error.AttemptsRemaining });
            }
            catch (ApiException error)
            {
                return Results.BadRequest(new { error = error.Message });
            }
        });

        app.MapPost("/api/profiles/save", databaseRoutes.SaveProfileKeepingPassword);
        app.MapPost("/api/profiles", databaseRoutes.CreateProfile);
        app.MapPut("/api/profiles/{id:int}", databaseRoutes.UpdateProfile);
        app.MapDelete("/api/profiles/{id:int}", databaseRoutes.DeleteProfile);
        // Browsing resolves credentials at server level through ResolveServerAsync, then lists
        // that server's databases.
        app.MapPost("/api/databases/browse", async (DbConnectionRequest request, DatabaseSession database, ConnectionCredentials credentials, CancellationToken ct) =>
        {
            try
            {
                // A saved password comes from the remembered credentials when the request asks for it.
                return Results.Ok(new { databases = await database.ListServerDatabasesAsync(await credentials.ResolveServerAsync(request, ct), ct) });
            }
            catch (AuthenticationFailedException error)
            {
                return Results.BadRequest(new { error = error.Message, authenticationCode = error.Code, attemptsRemaining = error.AttemptsRemaining });
            }
            catch (InvalidInput error)
            {
                return Results.BadRequest(new { error = error.Message });
            }
            catch (ApiException error)
            {
                return Results.BadRequest(new { error = error.Message });
            }
        });
        // Testing resolves the full credentials like /api/connect, but answers the test result and
        // neither remembers the credentials nor marks a profile.
        app.MapPost("/api/databases/test", async (DbConnectionRequest request, DatabaseSession database, ConnectionCredentials credentials, CancellationToken ct) =>
        {
            try
            {
                return Results.Ok(await database.TestConnectionAsync(await credentials.ResolveAsync(request, ct), ct));
            }
            catch (AuthenticationFailedException error)
            {
                return Results.BadRequest(new { error = error.Message, authenticationCode = error.Code, attemptsRemaining = error.AttemptsRemaining });
            }
            catch (InvalidInput error)
            {
                return Results.BadRequest(new { error = error.Message });
            }
            catch (ApiException error)
            {
                return Results.BadRequest(new { error = error.Message });
            }
        });

        app.MapPost("/api/databases/create", async (LocalDatabaseCreateRequest request, DatabaseSession database, ConnectionCredentials credentials, LicenseService licenses, CancellationToken ct) =>
        {
            try
            {
                var license = await licenses.StatusAsync(ct);
                // The licence is checked inside the handler; an unusable one becomes InvalidInput,
                // so the reply is a 400 with the prompt rather than a 403.
                if (!license.CanUse)
                    throw new InvalidInput("Najpierw zakończ zgodę MIT i aktywację licencji lub wersji próbnej.");
                // The connection's database is the name of the new database; the create call opens
                // the server without it.
                var resolved = await credentials.ResolveAsync(request.Connection, ct);
                // The with-expression copies the request with the resolved connection in place of
                // the submitted one.
                var result = await database.CreateLocalDatabaseAsync(request with { Connection = resolved }, ct);
                return Results.Ok(new { created = result.Created, databaseName = result.Database });
            }
            catch (LocalDatabaseStartupPending error)
            {
                // A local server that is still starting answers 400 flagged startupPending, and an
                // existing database answers 409 flagged exists; both cases differ from the plain
                // 400s below.
                return Results.BadRequest(new { error = error.Message, startupPending = true });
            }
            catch (DatabaseAlreadyExists error)
            {
                return Results.Conflict(new { error = error.Message, exists = true });
            }
            catch (AuthenticationFailedException error)
            {
                return Results.BadRequest(new { error = error.Message, authenticationCode = error.Code, attemptsRemaining = error.AttemptsRemaining });
            }
            catch (InvalidInput error)
            {
                return Results.BadRequest(new { error = error.Message });
            }
            catch (ApiException error)
            {
                return Results.BadRequest(new { error = error.Message });
            }
        });

        // Disconnecting goes in the order fiscal device, print jobs, database; unlike the failure
        // paths of the connect routes, it passes the request's token to DisconnectAsync.
        app.MapPost("/api/disconnect", async (DatabaseSession database, PrintJobStore printJobs, FiscalService fiscal, ErrorJournal errors, CancellationToken ct) =>
        {
            // A fiscal device that fails to disconnect is journaled and the session still ends.
            await DisconnectFiscal(fiscal, errors, ct);
            printJobs.Clear();
            await database.DisconnectAsync(ct);
            return Results.Ok(new { disconnected = true });
        });
        app.MapGet("/api/database/preparation/{id}", (string id, DatabaseSession database, LicenseService licenses) =>
        {
            // Example: outside developer mode, a found preparation is returned with Detail set to
            // null; an unknown id answers 404.
            var preparation = database.GetPreparationProgress(id);
            // The detail of a step is for the developer only.
            return preparation is not null
                ? Results.Ok(new { preparation = licenses.DeveloperEnabled ? preparation : preparation with { Detail = null } })
                : Results.NotFound(new { error = "Nie znaleziono przygotowania nowej bazy danych." });
        });
        app.MapGet("/api/login/options", async (DatabaseSession database, CancellationToken ct) => Results.Ok(await database.GetLoginOptionsAsync(ct)));
        app.MapGet("/api/login/status", async (DatabaseSession database, CancellationToken ct) => Results.Ok(await database.GetApplicationLoginStatusAsync(ct)));
        app.MapGet("/api/database/lifecycle", async (DatabaseSession database, CancellationToken ct) => Results.Ok(await database.GetLifecycleStatusAsync(ct)));
        // Print jobs are cleared before the attempt, so they are gone even when the login fails.
        app.MapPost("/api/login", async (ApplicationLoginRequest request, DatabaseSession database, PrintJobStore printJobs, HttpContext context, CancellationToken ct) =>
        {
            try
            {
                printJobs.Clear();
                var result = await database.LoginApplicationAsync(request, ct);
                // The desktop hands in its usage statistics (none under --self-test); a sign-in is counted there.
                if (result.Authenticated)
                    context.RequestServices.GetService<DesktopUsageStatistics>()?.RecordLogin(database, result,
                        context.RequestServices.GetRequiredService<LicenseService>(), context.RequestServices.GetRequiredService<ProgramSelection>().Current);
                return Results.Ok(result);
            }
            catch (AuthenticationFailedException error)
            {
                // Login failures also carry passwordStatus, which the connection routes do not
                // send.
                return Results.BadRequest(new { error = error.Message, authenticationCode = error.Code, attemptsRemaining = error.AttemptsRemaining, passwordStatus = error.PasswordStatus });
            }
            catch (InvalidInput error) { return Results.BadRequest(new { error = error.Message }); }
            catch (ApiException error) { return Results.BadRequest(new { error = error.Message }); }
        });
        // A renewal answers authenticated true, with the result of RenewExpiredPasswordAsync as
        // savedTransferFile.
        app.MapPost("/api/login/password", async (ApplicationPasswordRenewal request, DatabaseSession database, CancellationToken ct) =>
        {
            try { return Results.Ok(new { authenticated = true, savedTransferFile = await database.RenewExpiredPasswordAsync(request, ct) }); }
            catch (AuthenticationFailedException error)
            {
                return Results.BadRequest(new { error = error.Message, authenticationCode = error.Code, attemptsRemaining = error.AttemptsRemaining, passwordStatus = error.PasswordStatus });
            }
            catch (InvalidInput error) { return Results.BadRequest(new { error = error.Message }); }
            catch (ApiException error) { return Results.BadRequest(new { error = error.Message }); }
        });
        // The password reset, which takes developer access, is mapped only in a local session.
        if (!remoteSession)
        {
            app.MapPost("/api/login/password/reset", async (ApplicationPasswordReset request, DatabaseSession database, DeveloperAccess developerAccess, HttpContext context, CancellationToken ct) =>
            {
                try
                {
                    // Reset results are never cached.
                    context.Response.Headers.CacheControl = "no-store";
                    return Results.Ok(await database.ResetApplicationPasswordAsync(request, developerAccess, ct));
                }
                catch (AuthenticationFailedException error) { return Results.BadRequest(new { error = error.Message }); }
                catch (InvalidInput error) { return Results.BadRequest(new { error = error.Message }); }
                catch (ApiException error) { return Results.BadRequest(new { error = error.Message }); }
            });
        }
        // Logout takes the same steps as disconnect and differs only in the key of its reply.
        app.MapPost("/api/logout", async (DatabaseSession database, PrintJobStore printJobs, FiscalService fiscal, ErrorJournal errors, CancellationToken ct) =>
        {
            // A fiscal device that fails to disconnect is journaled and the session still ends.
            await DisconnectFiscal(fiscal, errors, ct);
            printJobs.Clear();
            await database.DisconnectAsync(ct);
            return Results.Ok(new { loggedOut = true });
        });
        // The backup options depend on whether developer access is currently enabled, as does the
        // MCP status below.
        app.MapGet("/api/backup/options", async (DatabaseBackups backups, DeveloperAccess developerAccess, CancellationToken ct) => Results.Ok(await backups.GetOptionsAsync(ct, developerAccess.Current.Enabled)));
        app.MapGet("/api/backup/progress/{id}", async (string id, DatabaseBackups backups, CancellationToken ct) =>
        {
            return Results.Ok(new { progress = await backups.ProgressAsync(id, ct) });
        });

        app.MapGet("/api/mcp/status", async (LocalMcpService mcp, DeveloperAccess developerAccess, CancellationToken ct) =>
        {
            return Results.Ok(await mcp.Status(ct, developerAccess.Current.Enabled));
        });
        app.MapGet("/api/mcp/documentation", GetMcpDocumentation);
        app.MapPost("/api/mcp/settings", ConfigureMcp);
        app.MapMcp("/mcp");
        app.MapGet("/api/profiles/backup-status", GetProfileBackupStatuses);
        // Literal segments such as status and options outrank the {jobId} parameter in route
        // matching, so GET /api/backup/status reaches GetCurrentBackupStatus, not GetBackupJob
        // with jobId status.
        app.MapGet("/api/backup/status", GetCurrentBackupStatus);
        app.MapPost("/api/backup", CreateBackupJob);
        app.MapGet("/api/backup/{jobId}", GetBackupJob);
        app.MapGet("/api/backup/{jobId}/download", DownloadBackupJob);
        app.MapDelete("/api/backup/{jobId}", DeleteBackupJob);

        app.MapPost("/api/restore/upload", ImportBackupJob);
        app.MapPost("/api/restore", RestoreCurrentDatabase);

        app.MapNavigationEndpoints();
        app.MapFormEndpoints();
        app.MapPost("/api/schema/{module}/plan", PlanSchema);
        app.MapPost("/api/schema/{module}/apply", ApplySchema);
        app.MapPost("/api/print/invoices/{id}", PrepareInvoicePrint);
        app.MapPost("/api/forms/{module}/{key}/records/{id}/print", PrepareSourcePrint);
        app.MapPost("/api/forms/{module}/{key}/list/print", PrepareSelectedListPrint);
        app.MapGet("/api/tools/uptime", GetUptime);
        app.MapGet("/api/tools/logs", GetLogs);
        app.MapGet("/api/tools/statistics", GetStatistics);
        app.MapPost("/api/tools/cache/clear", ClearCaches);
        app.MapPost("/api/tools/interest", CalculateInterest);
        app.MapPost("/api/tools/cashier", CalculateCashier);
        app.MapGet("/api/tools/data/{kind}", PreviewUtility);
        app.MapGet("/api/tools/templates/invoice", GetInvoiceTemplate);
        app.MapPut("/api/tools/templates/invoice", SaveInvoiceTemplate);
        app.MapPost("/api/tools/templates/invoice/preview", PreviewInvoiceTemplate);
        SourceTemplateEditor.Map(app);
        app.MapPost("/api/tools/barcode/print", PrintBarcode);
        app.MapPost("/api/tools/barcode/labels", PrepareBarcodeLabel);
        app.MapPost("/api/settings/reference-data/import", ImportReferenceCurrencies);
        app.MapGet("/api/settings/local", GetLocalPreferences);
        app.MapGet("/api/settings/local/layout-splits", GetLayoutSplits);
        app.MapPut("/api/settings/local/layout-splits", SetLayoutSplit);
        app.MapGet("/api/settings/local/cache", GetSourceCacheStatus);
        app.MapGet("/api/settings/local/platform", GetDesktopAvailability);
        app.MapPost("/api/settings/local/cache/clear", ClearSourceCache);
        app.MapGet("/api/interface/languages", GetLanguages);
        app.MapGet("/api/interface/languages/{code}", GetLanguageBundle);
        app.MapGet("/api/interface/preferences", GetInterfacePreferences);
        app.MapPut("/api/interface/preferences", SavePersonalInterface);
        app.MapPut("/api/interface/global-colors", SaveGlobalInterface);
        app.MapGet("/api/settings/devices", GetDeviceSettings);
        app.MapGet("/api/devices/biosys/import", GetBioSysImportOptions);
        app.MapPost("/api/devices/biosys/import", ImportBioSysManually);
        SourceBioSysPlugin.Map(app);
        app.MapPut("/api/settings/devices", SaveDeviceSettings);
        app.MapGet("/api/devices/fiscal/jobs", GetPendingFiscalJobs);
        app.MapPost("/api/devices/fiscal/connection", TestFiscalConnection);
        // Listing serial ports and discovering fiscal devices are mapped only in a local session.
        if (!remoteSession)
        {
            app.MapGet("/api/settings/devices/com-ports", GetSerialPorts);
            app.MapPost("/api/devices/fiscal/discover", DiscoverFiscalDevices);
        }
        app.MapPost("/api/devices/fiscal/test-receipt", PrintFiscalTest);
        app.MapPost("/api/devices/fiscal/jobs/{id:guid}/acknowledge", AcknowledgeFiscalJob);
        // This route uses the DisconnectFiscal overload without a journal, unlike the disconnect
        // and logout routes, which record its failure.
        app.MapPost("/api/devices/fiscal/disconnect", (FiscalService fiscal, CancellationToken ct) => DisconnectFiscal(fiscal, ct));

        app.MapPut("/api/settings/local", SaveLocalPreference);
        app.MapPut("/api/settings/local/row-height", SetLocalRowHeight);
        app.MapPost("/api/settings/confirmations/reset", ResetLocalConfirmations);
        // currencies is a literal segment and wins over {kind}, so
        // /api/settings/data/currencies/context always reaches the currency handlers and never the
        // XML ones.
        app.MapGet("/api/settings/data/currencies/context", GetCurrencyMenu);
        app.MapPost("/api/settings/data/currencies/context", ExecuteCurrencyAction);
        app.MapGet("/api/settings/data/{kind}/context", GetXmlMenu);
        app.MapPost("/api/settings/data/{kind}/context", ExecuteXmlAction);
        app.MapGet("/api/settings/data/{kind}", PreviewSettings);
        app.MapPost("/api/settings/data/{kind}", PreviewFilteredSettings);
        app.MapGet("/api/settings/data/{kind}/panels", GetSettingsCategories);
        app.MapGet("/api/settings/source-editors", GetSourceSetupEditors);
        app.MapGet("/api/settings/data/{kind}/records/{id}/editor", GetSettingsEditor);
        app.MapPost("/api/settings/source-editors/ceidg", PrepareSourceOption);
        app.MapGet("/api/addons/data/{kind}", PreviewAddons);
        app.MapGet("/api/addons/sync/inspect", InspectAddonSync);
        app.MapPost("/api/addons/sync/presta-orders", ImportPrestaOrderPage);
        app.MapPost("/api/addons/drafts/{kind}/preview", PreviewAddonDraft);
        app.MapGet("/api/addons/delivery/context", GetOutboundContext);

        CampaignEndpoints.MapCampaigns(app);

        app.MapPost("/api/addons/delivery/prepare", PrepareOutbound);
        app.MapPost("/api/addons/delivery/send", SendOutbound);
        app.MapGet("/api/addons/delivery/source-mail", GetMailQueue);
        app.MapPost("/api/addons/delivery/source-mail", SendMailQueue);
        app.MapGet("/api/addons/delivery/source-sms", GetSmsQueue);
        app.MapPost("/api/addons/delivery/source-sms", SendSmsQueue);
        app.MapPost("/api/addons/delivery/source-sms/automatic", SetSmsAutomatic);
        app.MapPost("/api/addons/eml/import", ImportAddonEml);
        app.MapGet("/api/help", GetHelpCatalog);
        app.MapGet("/api/help/about", GetHelpAbout);
        app.MapGet("/api/help/resources/{id}", GetHelpResource);
        app.MapPost("/api/help/logs/send", SendDeveloperLogs);
        app.MapPost("/api/help/reports", CreateHelpReport);
        app.MapGet("/api/help/reports/{id}", GetHelpReport);
        app.MapGet("/api/help/reports/{id}/download", DownloadHelpReport);

        // /health lies outside /api, so the licence gate never checks it, and it gets the no-store
        // header of the other non-API paths.
        app.MapGet("/health", GetHealth);
        app.MapColumnSettings();
        app.MapAttachments();
        app.MapRag();
        // The assistant routes share the /api/assistant prefix. Model listings, preferences,
        // provider settings and tests are mapped only locally, while chat and the form, proposal,
        // open, positions and contract actions exist in both modes.
        var assistant = app.MapGroup("/api/assistant");
        assistant.MapGet("/status", GetAssistantStatus);
        if (!remoteSession)
        {
            assistant.MapGet("/models", GetAssistantLocalModels);
            assistant.MapPost("/preferences", SaveAssistantPreference);
            assistant.MapGet("/settings", GetAssistantSettings);
            assistant.MapPost("/settings", SaveAssistantSettings);
            assistant.MapGet("/settings/ollama/models", GetRemoteOllamaModels);
            assistant.MapGet("/settings/av4/models", GetAv4Models);
            assistant.MapPost("/test", TestAssistantProvider);
        }
        assistant.MapPost("/chat", AskAssistant);
        assistant.MapPost("/form-reply", ReplyAssistantForm);
        assistant.MapPost("/form-choices", GetAssistantFormChoices);
        assistant.MapPost("/source-proposal", ApplyAssistantSourceProposal);
        assistant.MapPost("/open", OpenAssistantTarget);
        assistant.MapPost("/positions", StageAssistantPositions);
        assistant.MapPost("/contract", OpenAssistantContract);

        app.MapErrorJournalEndpoints();
        // The developer log routes are mapped only in a local session, the only mode that
        // registers the log capture.
        if (!remoteSession) app.MapDeveloperLogs();
        app.MapAdministrationEndpoints();
        app.MapServiceTools();
        app.MapApplicationTestEndpoints();
        app.MapMenuPanelEndpoints();

        app.MapGet("/api/settings/module-access", GetModuleAccess);
        app.MapPut("/api/settings/module-access", SaveModuleAccess);
        app.MapGet("/api/settings/menu-access", GetMenuAccess);
        app.MapPut("/api/settings/menu-access", SaveMenuAccess);
        app.MapGet("/api/settings/showtable-heights", GetShowTableHeights);
        app.MapPut("/api/settings/showtable-heights", SaveShowTableHeight);
        // The per-module readiness route below performs its own developer-mode check.
        app.MapGet("/api/modules/readiness", GetModuleReadiness);
        app.MapGet("/api/modules/catalog", async (FormCatalog catalog, ProgramSelection programs, LicenseService license, ErrorJournal journal, PluginInstallations installations, DatabaseSession database, CancellationToken ct) =>
        {
            // The catalogue needs developer mode; the check is repeated after the awaits, so a mode
            // switched off meanwhile returns nothing.
            if (!license.DeveloperEnabled)
                throw new ApiException(StatusCodes.Status403Forbidden, "modules_developer_only", "Katalog wtyczek jest dostępny tylko w trybie developera.");
            // The program comes from the current selection when one is set, otherwise from the
            // licence's product.
            var status = await license.StatusAsync(ct);
            var productId = programs.SelectedId ?? status.Product;
            var modules = catalog.Modules();
            var plugins = PluginManifestCatalog.Read(catalog.ScriptRoot, productId, ct,
                installations.Sources(catalog.ScriptRoot, productId), journal);
            var databaseStatus = await database.GetStatusAsync(ct);
            if (!license.DeveloperEnabled)
                throw new ApiException(StatusCodes.Status403Forbidden, "modules_developer_only", "Katalog wtyczek jest dostępny tylko w trybie developera.");
            // Plugins can be installed only for a usable, writable program, by an administrator
            // (role 0 or none) of an open connection; otherwise the scope is null.
            var scope = productId > 0 && status.CanUse && !status.ReadOnly &&
                databaseStatus.ApplicationSession?.User.Role is null or 0 &&
                databaseStatus.Connection is { } connection
                ? new { Program = productId, State = DatabaseSession.AdministrationConnectionId(connection), Thread = databaseStatus.SourceThreadScope }
                : null;
            // Example: program 3, a usable and writable licence, an open connection and a user
            // with role 0 or no application session give a scope; role 2, a read-only licence or
            // no connection leave scope null.
            return Results.Json(new { modules, plugins, scope });
        });
        // Installation is delegated entirely to PluginInstallations, with every service it needs;
        // its result is sent as JSON.
        app.MapPost("/api/modules/plugins/install", async (PluginInstallRequest request, FormCatalog catalog, DatabaseSession database, LicenseService license, ProgramSelection programs, PascalRuntime runtime, PluginInstallations installations, CancellationToken ct) =>
            Results.Json(await installations.InstallAsync(request, catalog, database, license, programs, runtime, ct)));
        app.MapGet("/api/modules/readiness/{module}", (string module, ModuleReadiness modules, LicenseService license) =>
        {
            if (!license.DeveloperEnabled)
                throw new ApiException(StatusCodes.Status403Forbidden, "modules_developer_only", "Sprawdzanie spójności modułów jest dostępne tylko w trybie developera.");
            return Results.Json(modules.Check(module));
        });
        app.MapGet("/api/license", async (LicenseService licenses, CancellationToken ct) => Results.Ok(await licenses.StatusAsync(ct)));
        app.MapPost("/api/license/register", async (RegistrationRequest request, LicenseService licenses, DatabaseSession database, FormCatalog forms, NavigationCatalog navigation, CancellationToken ct) =>
        {
            // A serial that keeps the program is registered in place. One for another program
            // switches it, so it runs with the database disconnected and the catalogues of the
            // previous program are dropped before anything reads them.
            if (!await licenses.RegistrationMayChangeProgramAsync(request, ct))
                return Results.Ok(await licenses.RegisterAsync(request, ct));
            // The switch runs inside WhileDisconnectedAsync; the form and navigation catalogues
            // are invalidated in the same delegate, right after registering and before the status
            // is returned.
            var status = await database.WhileDisconnectedAsync(async token =>
            {
                var current = await licenses.RegisterAsync(request, token, true);
                forms.Invalidate();
                navigation.Invalidate();
                return current;
            }, ct, true);
            return Results.Ok(status);
        });
        app.MapPost("/api/license/developer", async (HttpContext context, DeveloperAccess access, LicenseService licenses, CancellationToken ct) =>
        {
            // The login body is capped at 1024 bytes, by its declared length and by the server's
            // body limit where that can still be lowered.
            if (context.Request.ContentLength is > 1024)
                throw new ApiException(StatusCodes.Status413PayloadTooLarge, "request_size", "Żądanie przekracza dozwolony limit rozmiaru.");
            // The feature becomes read-only once the body has started being read, and then only
            // the declared-length check applies. Example: Content-Length 2000 answers 413 at once;
            // a body with no declared length fails when it passes 1024 bytes wherever the server
            // enforces the lowered limit.
            if (context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } size)
                size.MaxRequestBodySize = 1024;
            // A body of JSON null deserialises to null and answers 400 developer_request.
            var request = await context.Request.ReadFromJsonAsync<DeveloperLoginRequest>(ct)
                ?? throw new ApiException(StatusCodes.Status400BadRequest, "developer_request", "Brakuje danych logowania serwisowego.");
            // The reply is the licence status, read after activation.
            access.Activate(request);
            return Results.Ok(await licenses.StatusAsync(ct));
        });
        // Developer access is switched off through host.
        app.MapDelete("/api/license/developer", host.DeactivateDeveloperAccess);
        // Without developer access the errors route answers 404 rather than 403.
        app.MapGet("/api/developer/errors", (LicenseService licenses, LegacyRuntimeMode mode) =>
            !licenses.DeveloperEnabled ? Results.NotFound(new { error = "Brak dostępu deweloperskiego." }) : Results.Ok(new { legacyMode = mode.DebugMode }));
        // The timing routes carry no developer check of their own.
        app.MapGet("/api/developer/timings", (OperationTimings timings) => Results.Ok(timings.Status()));
        app.MapPost("/api/developer/timings/client", (ClientOpenTiming timing, OperationTimings timings) => Results.Ok(new { recorded = timings.RecordClientOpen(timing) }));
        // The log line shows the loopback address with the configured port; the app is returned
        // built but not started.
        app.Logger.LogInformation("Prototyp: http://127.0.0.1:{Port}", port);
        return app;
        }
        catch
        {
            // Only a failed setup disposes the daily log here; the bare throw keeps the caught
            // exception and its stack trace.
            dailyExceptions.Dispose();
            throw;
        }
    }
}
