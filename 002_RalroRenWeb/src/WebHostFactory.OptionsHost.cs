/*
 * Builds the application's web host: it works out the listening port and address from
 * configuration, registers the container's singletons, then assembles a fixed middleware chain and
 * maps health, branding, onboarding, plugin manifest, activation, database, diagnostics and
 * client-timing endpoints. Singletons are created when first resolved, so registration order
 * matters only where Replace swaps an earlier entry. An API-only flag in configuration narrows
 * both the listening address and the middleware chain. Routes that expose development data check
 * the license's developer mode inside the handler and answer 403 or 404 when it is off.
 */
using System.Buffers;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalroRen.Web.Application.Contracts.V1;
using RalroRen.Web.Application.V1;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Jobs;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Diagnostics.Maintenance;
using RalroRen.Web.Documents;
using RalroRen.Web.Email;
using RalroRen.Web.Export;
using RalroRen.Web.Files;
using RalroRen.Web.Forms;
using RalroRen.Web.Google;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Production.Labeling;
using RalroRen.Web.Programs;
using RalroRen.Web.QProducer;
using RalroRen.Web.Rag;
using RalroRen.Web.Rights;
using RalroRen.Web.Reports;
using RalroRen.Web.Schema;
using RalroRen.Web.Scripting;
using RalroRen.Web.Sql;
using RalroRen.Web.Tools;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
namespace RalroRen.Web;
public static partial class WebHostFactory
{
    /// <summary>
    /// Takes hosting options, a factory for the timing store and an exception log, and returns the
    /// configured application without running it, so the caller starts it. The timing factory is
    /// not called here; it runs when OperationTimings is first resolved, and the container keeps
    /// that one instance.
    /// </summary>
    public static WebApplication Create(
        WebApplicationOptions options,
        Func<OperationTimings> operationTimingsFactory,
        DailyExceptionLog dailyExceptions)
    {
        var builder = WebApplication.CreateBuilder(options);
        // The exception log supplied by the caller becomes a singleton, so every service that asks
        // for it gets that very object instead of a new one.
        builder.Host.ConfigureServices(services => services.AddSingleton(_ => dailyExceptions));
        // An optional package.json beside the executable is added after the default sources, so
        // any key it defines overrides the same key from earlier sources. A missing file is
        // ignored, and edits are not seen until restart.
        builder.Configuration.AddJsonFile(
            Path.Combine(UtilityTools.AppDirectory, "package.json"),
            optional: true,
            reloadOnChange: false);
        // An empty or missing Port falls back to a port derived from a data directory: the folder
        // of the file named by LocalSettingsPath, or the product's local path when that key is
        // empty. For example, LocalSettingsPath "conf/app.json" is resolved against the current
        // directory, and the full path of its "conf" folder goes to RuntimePort.
        var port = builder.Configuration["Port"];
        if (port is null || port.Length == 0)
        {
            var applicationSettings = builder.Configuration["LocalSettingsPath"];
            var dataDirectory = applicationSettings is { Length: > 0 }
                ? Path.GetDirectoryName(Path.GetFullPath(applicationSettings))!
                : ProductIdentity.LocalPath();
            port = ProductPaths.RuntimePort(dataDirectory).ToString();
        }
        // Only the text "true", in any letter case, turns on API-only mode; any other value, or no
        // value, leaves it off.
        var apiOnlyApplication = string.Equals(builder.Configuration["AttendanceApiOnly"], "true", StringComparison.OrdinalIgnoreCase);
        var address = apiOnlyApplication ? "http://127.0.0.1:" + port : builder.Configuration["ListenAddress"] ?? "http://127.0.0.1:" + port;
        builder.WebHost.UseUrls(address.Split(';', StringSplitOptions.RemoveEmptyEntries));
        // PostConfigure runs after every Configure callback, so this request buffer limit of 10 ×
        // 1024 × 1024 = 10,485,760 bytes wins over any value set elsewhere.
        builder.Services.PostConfigure<KestrelServerOptions>(options => options.Limits.MaxRequestBufferSize = 10 * 1024 * 1024);
        // A null naming policy keeps property names in JSON bodies exactly as declared, instead of
        // the default camelCase conversion.
        builder.Services.Configure<JsonOptions>(options => options.SerializerOptions.PropertyNamingPolicy = null);
        builder.Services.AddSingleton<PascalSyntaxPersistence>();
        // Module roots come from three configuration keys in a fixed order, and unset or blank
        // entries are removed. With only LegacyModulesPath set, for example, the runtime gets a
        // one-element array. The source cache and syntax persistence are the container's
        // singletons.
        builder.Services.AddSingleton(services => new PascalRuntime(new()
        {
            ModuleRoots = new[] { builder.Configuration["MergedModulesPath"], builder.Configuration["LegacyModulesPath"], builder.Configuration["LegacyScriptFallbackPath"] }
                .Where(path => !string.IsNullOrWhiteSpace(path)).Cast<string>().ToArray(),
            SourceCache = services.GetRequiredService<SourceArtifactCache>(),
            SyntaxPersistence = services.GetRequiredService<PascalSyntaxPersistence>()
        }));
        // Only a missing SourceCachePath key triggers the fallback to a "source-cache" folder,
        // placed beside the local settings file or under the product's local path. The
        // buffer-window setting is passed as a delegate, so later preference changes are read when
        // it is invoked. The cache key joins the application version with the assembly's module
        // version id, and the local secret protection functions go in as the cache's protect and
        // unprotect callbacks.
        builder.Services.AddSingleton(services =>
        {
            var localPreferences = services.GetRequiredService<LocalPreferences>();
            var cachePath = builder.Configuration["SourceCachePath"];
            if (cachePath is null)
            {
                var applicationSettings = builder.Configuration["LocalSettingsPath"];
                cachePath = applicationSettings is { Length: > 0 }
                    ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(applicationSettings))!, "source-cache")
                    : ProductIdentity.LocalPath("source-cache");
            }
            return new SourceArtifactCache(cachePath, () => localPreferences.Current.BufferWindows, UtilityTools.Version + ":" + typeof(SourceArtifactCache).Assembly.ManifestModule.ModuleVersionId, LocalSecretProtection.Protect, LocalSecretProtection.Unprotect);
        });
        // The container hands out the integrity object already held by RuntimeProductIdentity
        // rather than constructing one, so every consumer shares it.
        builder.Services.AddSingleton(_ =>
        {
            var engine = typeof(JavaScriptEngine);
            _ = engine.Name + engine.Namespace + RuntimeProductIdentity.Integrity.CurrentExecutableName;
            return RuntimeProductIdentity.Integrity;
        });
        builder.Services.AddSingleton<RuntimeFileSecurity>();
        builder.Services.AddSingleton<FormCatalog>();
        builder.Services.AddSingleton<SourceValidator>();
        builder.Services.AddSingleton<SourceWriter>();
        builder.Services.AddSingleton<ModuleSourceMigration>();
        builder.Services.AddSingleton<ApplicationSourceMigration>();
        builder.Services.AddSingleton<ModuleReferencePatterns>();
        builder.Services.AddSingleton<ModuleSourceStructure>();
        builder.Services.AddSingleton<ModuleSourceEdits>();
        builder.Services.AddSingleton<ModuleReadiness>();
        builder.Services.AddSingleton<LicenseService>();
        builder.Services.AddSingleton<DbConnectionParameters>();
        builder.Services.AddSingleton<DatabaseDescriptorCodec>();
        builder.Services.AddSingleton<DatabaseSchemaQuery>();
        builder.Services.AddSingleton<DevelopmentLicenseService>();
        builder.Services.AddSingleton<DeveloperAccess>();
        builder.Services.AddSingleton<LicenseOptions>();
        builder.Services.AddSingleton<DeveloperLicenseStore>();
        builder.Services.AddSingleton<ErrorJournal>();
        builder.Services.AddSingleton<PluginInstallations>();
        builder.Services.AddSingleton<ApplicationPluginMaintenance>();
        builder.Services.AddSingleton<BufferPool>();
        builder.Services.AddSingleton<CertificateMaterialResolver>();
        builder.Services.AddSingleton<DatabaseOperationControl>();
        builder.Services.AddSingleton<DatabaseTransactionScope>();
        builder.Services.AddSingleton<RecordHydrationService>();
        builder.Services.AddSingleton<SqlSourceRelationQuery>();
        // DatabaseSession is built by hand from the configuration and seventeen services.
        // Resolving it therefore resolves each of them, including ApplicationController and
        // LocalPreferences, and each must stay registered here or resolution fails. Its
        // DeveloperLicenseStore is the replacement registered further down.
        builder.Services.AddSingleton(services => new DatabaseSession(
            builder.Configuration,
            services.GetRequiredService<DbConnectionParameters>(),
            services.GetRequiredService<DatabaseDescriptorCodec>(),
            services.GetRequiredService<DatabaseSchemaQuery>(),
            services.GetRequiredService<DevelopmentLicenseService>(),
            services.GetRequiredService<DeveloperAccess>(),
            services.GetRequiredService<LicenseOptions>(),
            services.GetRequiredService<DeveloperLicenseStore>(),
            services.GetRequiredService<LocalPreferences>(),
            services.GetRequiredService<ProgramSelection>(),
            services.GetRequiredService<DatabaseOperationControl>(),
            services.GetRequiredService<ApplicationPluginMaintenance>(),
            services.GetRequiredService<CertificateMaterialResolver>(),
            services.GetRequiredService<DatabaseTransactionScope>(),
            services.GetRequiredService<ApplicationController>(),
            services.GetRequiredService<RecordHydrationService>(),
            services.GetRequiredService<SqlSourceRelationQuery>(),
            services.GetRequiredService<FormCatalog>()));
        builder.Services.AddSingleton<ApplicationForms>();
        builder.Services.AddSingleton<ApplicationFormResults>();
        builder.Services.AddSingleton<ApplicationFileControls>();
        builder.Services.AddSingleton<ApplicationControllerCatalog>();
        builder.Services.AddSingleton<ApplicationController>();
        builder.Services.AddSingleton<CustomActionCancellationRegistry>();
        builder.Services.AddSingleton<ApplicationScriptEngine>();
        builder.Services.AddSingleton<ApplicationScriptBindings>();
        builder.Services.AddSingleton<ApplicationScriptValues>();
        // The calendar gateway also receives the host environment, which is taken from the builder
        // rather than from the container.
        builder.Services.AddSingleton(serviceProvider => new GoogleCalendarGateway(
            serviceProvider.GetRequiredService<DatabaseSession>(),
            serviceProvider.GetRequiredService<ProcessIsolation>(),
            builder.Environment));
        builder.Services.AddSingleton(serviceProvider => new PlatformHostDiagnostics(
            serviceProvider.GetRequiredService<Microsoft.Extensions.Hosting.IHostApplicationLifetime>()));
        builder.Services.AddSingleton<ModulePresence>();
        builder.Services.AddSingleton<ModuleSchemaSynchronization>();
        builder.Services.AddSingleton<MigrationCoordinator>();
        builder.Services.AddSingleton<MigrationBackups>();
        builder.Services.AddSingleton<DatabaseBackups>();
        builder.Services.AddSingleton(services => new RuntimeLockTracker(
            services.GetRequiredService<BufferPool>(),
            services.GetRequiredService<DatabaseSession>(),
            services.GetRequiredService<DatabaseOperationControl>(),
            services.GetRequiredService<ApplicationScriptEngine>(),
            services.GetRequiredService<ApplicationForms>(),
            services.GetRequiredService<ApplicationFormResults>(),
            services.GetRequiredService<ApplicationFileControls>(),
            services.GetRequiredService<LocalReportOutput>()));
        builder.Services.AddSingleton<ManifestObservability>();
        builder.Services.AddSingleton<ValidationOutput>();
        builder.Services.AddSingleton<ProgramSelection>();
        builder.Services.AddSingleton<ProgramProcesses>();
        builder.Services.AddSingleton<TemplateLoader>();
        builder.Services.AddSingleton<TemplateCatalog>();
        builder.Services.AddSingleton<ExternalParameterizedReports>();
        // Each timeout and failure threshold for GoldFloatReader is passed twice. The first copy
        // is the value read at construction, from preferences or from the removable-drive
        // configuration. The second is a delegate that rereads the current preferences. CndrsaPort
        // goes through OptionalServicePort, so a missing, non-numeric or out-of-range value
        // arrives as null, and the path check accepts both files and directories.
        builder.Services.AddSingleton(serviceProvider =>
        {
            var preferences = serviceProvider.GetRequiredService<LocalPreferences>();
            var options = preferences.Current;
            var removableDrives = RemovableDriveSettings.Configured(builder.Configuration);
            return new GoldFloatReader(
                builder.Configuration["GoldFloatServicePort"],
                builder.Configuration["GoldFloatAppPort"],
                options.LogicalOperationTimeoutMilliseconds,
                () => preferences.Current.LogicalOperationTimeoutMilliseconds,
                options.SocketReadTimeoutMilliseconds,
                () => preferences.Current.SocketReadTimeoutMilliseconds,
                removableDrives.DriveInfoTimeoutMilliseconds,
                () => preferences.Current.RemovableDriveInfoTimeoutMilliseconds,
                removableDrives.ConsecutiveFailuresBeforeShortTimeout,
                () => preferences.Current.RemovableDriveConsecutiveFailuresBeforeShortTimeout,
                removableDrives.DriveInfoFailureCacheMilliseconds,
                () => preferences.Current.RemovableDriveInfoFailureCacheMilliseconds,
                serviceProvider.GetRequiredService<GoldFloatSettingsStore>(),
                OptionalServicePort(builder.Configuration, "CndrsaPort"),
                pathExists: path => File.Exists(path) || Directory.Exists(path),
                nameService: serviceProvider.GetRequiredService<ReportNameService>());
        });
        builder.Services.AddSingleton<ProgramDevelopmentBuild>();
        // Redirects answer with 308, so the method and body are kept. The HTTPS port comes first
        // from the environment variable and then from AttendanceHttpsPort. Each candidate must
        // parse and lie between 1 and 65535 or it is skipped, and if neither qualifies the port
        // stays unset.
        builder.Services.Configure<HttpsRedirectionOptions>(options =>
        {
            options.RedirectStatusCode = StatusCodes.Status308PermanentRedirect;
            if (int.TryParse(UtilityTools.EnvironmentValue("MeteorytDesktopHttpsPort", null), out var port) && port is > 0 and < 65536)
                options.HttpsPort = port;
            else if (builder.Configuration["AttendanceHttpsPort"] is var attendanceHttpsPort &&
                int.TryParse(attendanceHttpsPort, out port) && port is > 0 and < 65536)
                options.HttpsPort = port;
        });
        // Browsers are told to use HTTPS for this host and its subdomains for 365 days, without
        // opting into the preload list.
        builder.Services.AddHsts(options => { options.MaxAge = TimeSpan.FromDays(365); options.IncludeSubDomains = true; options.Preload = false; });
        builder.Services.AddProblemDetails();
        // Tracing records incoming requests except those whose path matches the health-segment
        // pattern, keeping those requests out of traces. Spans report the application's version as
        // the service version.
        builder.Services.AddOpenTelemetry()
            .ConfigureResource(resource => resource.AddService("MeteorytDesktop", serviceVersion: UtilityTools.Version))
            .WithTracing(tracing => tracing.AddAspNetCoreInstrumentation(options => options.Filter = context => !RegexPatterns.HealthSegment().IsMatch(context.Request.Path)));
        // Five named fixed-window policies each allow 60 requests per minute with no queue. The
        // 61st request inside a window is therefore refused at once with 429 instead of waiting. A
        // policy takes effect only on endpoints that name it.
        builder.Services.AddRateLimiter(options =>
        {
            options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            foreach (var policy in new[] { "auth", "autocomplete", "writes", "heavy", "file" })
                options.AddFixedWindowLimiter(policy, limiter => { limiter.PermitLimit = 60; limiter.Window = TimeSpan.FromMinutes(1); limiter.QueueLimit = 0; });
        });
        // Replace removes the earlier DeveloperLicenseStore registration and adds a factory that
        // passes DeveloperLicensePath from configuration, so every consumer gets this instance.
        // Replace on a type that is not yet registered simply adds it.
        builder.Services.Replace(ServiceDescriptor.Singleton<DeveloperLicenseStore>(serviceProvider =>
            new DeveloperLicenseStore(builder.Configuration["DeveloperLicensePath"])));
        builder.Services.Replace(ServiceDescriptor.Singleton<OperationTimings>(_ => operationTimingsFactory()));
        builder.Services.AddSingleton<ProcessIsolation>();
        builder.Services.AddSingleton<LocalPreferences>();
        builder.Services.AddSingleton<RemoteFileCache>();
        builder.Services.AddSingleton<DataChangeNotifier>();
        // The coordinator interface resolves to the same DataChangeNotifier singleton, so both
        // types reach one object and share its state.
        builder.Services.AddSingleton<IDataChangeCoordinator>(services => services.GetRequiredService<DataChangeNotifier>());
        builder.Services.AddSingleton<PreferenceImportExport>();
        builder.Services.AddSingleton<FontCatalog>();
        builder.Services.AddSingleton(serviceProvider => new ErrorReporting(builder.Configuration["ErrorReportingEndpoint"], builder.Configuration["ErrorReportingToken"], serviceProvider.GetRequiredService<IHttpClientFactory>(), serviceProvider.GetRequiredService<ErrorJournal>()));
        builder.Services.AddSingleton<WindowsCertificateStore>();
        builder.Services.AddSingleton<WindowsCertificateCatalog>();
        builder.Services.AddSingleton<CertificateProtectionTools>();
        builder.Services.AddSingleton<WindowsRemovableDrives>();
        builder.Services.AddSingleton<LocalReportOutput>();
        builder.Services.AddSingleton<EmailSender>();
        builder.Services.AddSingleton<XmlFormSigner>();
        builder.Services.AddSingleton<XmlFormLayoutValidator>();
        builder.Services.AddSingleton<RecordDocumentRendering>();
        builder.Services.AddSingleton<ProductionLabelService>();
        builder.Services.AddSingleton<QProducerSilentPrinter>();
        builder.Services.AddSingleton<LegacyProgramHost>();
        builder.Services.AddSingleton<RagIndexer>();
        builder.Services.AddSingleton<RagPlainText>();
        builder.Services.AddSingleton<RagKeywordRetriever>();
        builder.Services.AddSingleton<RagSqlCandidates>();
        builder.Services.AddSingleton<RagModuleToolResults>();
        builder.Services.AddSingleton<RagModuleCatalog>();
        builder.Services.AddSingleton<RagModuleTools>();
        builder.Services.AddSingleton<RagEmbedding>();
        builder.Services.AddSingleton<RagToolSecurity>();
        builder.Services.AddSingleton<RagSourceCatalog>();
        builder.Services.AddSingleton<RagSourceExport>();
        builder.Services.AddSingleton<RagReadOnlyDataTools>();
        builder.Services.AddSingleton<RagModuleWriteTools>();
        builder.Services.AddSingleton<RagOpenAi>();
        builder.Services.AddSingleton<RagGemini>();
        builder.Services.AddSingleton<ModuleAssistantExchangeReader>();
        builder.Services.AddSingleton<ModuleAssistantSourceAccess>();
        builder.Services.AddSingleton<ModuleAssistant>();
        builder.Services.AddSingleton<FelinStaffing>();
        builder.Services.AddSingleton<ModuleAssistantFileMaintenance>();
        // These two named clients recycle pooled connections after two minutes, so DNS changes are
        // picked up, and open at most eight connections per server. The export spool client
        // further down allows 64 connections and sets no connection lifetime.
        builder.Services.AddHttpClient(nameof(RagIndexer)).ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(2), MaxConnectionsPerServer = 8 });
        builder.Services.AddHttpClient("MeteorytDesktop-ModuleAssistant").ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(2), MaxConnectionsPerServer = 8 });
        builder.Services.AddHttpClient(nameof(ErrorReporting));
        builder.Services.AddHttpClient(nameof(QProducerSilentPrinter));
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddSingleton<ExportSpoolStore>();
        builder.Services.AddSingleton<ExportSpoolSource>();
        builder.Services.AddSingleton<RpdlSqliteLibrary>();
        builder.Services.AddSingleton<RpdlTransferExportWriter>();
        builder.Services.AddSingleton<RpdlTransferExportCatalog>();
        builder.Services.AddSingleton<PasswordRekeying>();
        builder.Services.AddSingleton<DirectAssignmentJobs>();
        // SourceGateway gets its own SqlSourceRelationQuery built from the connection parameters,
        // not the registered singleton, and that one object fills two constructor parameters. This
        // factory reads the optimistic-lock preference once, when the gateway is created, and does
        // not reread it.
        builder.Services.AddSingleton(serviceProvider =>
        {
            var preferences = serviceProvider.GetRequiredService<LocalPreferences>();
            var relationships = new SqlSourceRelationQuery(serviceProvider.GetRequiredService<DbConnectionParameters>());
            return new SourceGateway(serviceProvider.GetRequiredService<DatabaseSession>(), relationships, serviceProvider.GetRequiredService<SqlConnectionPool>(), relationships, preferences.Current.OptimisticLocks, serviceProvider.GetRequiredService<BufferPool>());
        });
        builder.Services.AddSingleton<ProgramEventService>();
        builder.Services.AddSingleton<ReportNameService>();
        // The MCP server's HTTP transport adds an authorization filter. An authenticated user
        // passes through unchanged, and anyone else gets a 403 JSON result carrying a message.
        // Tools come from DesktopMcpTools, and the endpoint itself is mapped at api/ai/mcp below.
        builder.Services.AddMcpServer()
            .WithHttpTransport(options =>
            {
                options.AdditionalAuthorizationFilters.Add(context =>
                {
                    if (context.HttpContext.User.Identity is { IsAuthenticated: true })
                        return Task.CompletedTask;
                    context.Result = Results.Json(
                        new { message = "Zarządzanie serwerem AI wymaga aktywnej sesji MeteorytDesktop." },
                        statusCode: StatusCodes.Status403Forbidden);
                    return Task.CompletedTask;
                });
            })
            .WithTools<DesktopMcpTools>();
        builder.Services.AddHttpClient(nameof(ExportSpoolStore)).ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler { MaxConnectionsPerServer = 64 });
        // From here the order of Use calls is the order requests pass through the middleware, so
        // moving one changes what later stages can rely on. The content-length guard runs first,
        // ahead of forwarded-header processing.
        var app = builder.Build();
        app.UseMiddleware<RequestContentLengthGuard>();
        app.UseForwardedHeaders();
        // HTTPS redirection is added at this early point only when the environment variable holds
        // a port from 1 to 65535.
        if (int.TryParse(UtilityTools.EnvironmentValue("MeteorytDesktopHttpsPort", null), out var httpsPort) && httpsPort is > 0 and < 65536)
            app.UseHttpsRedirection();
        app.UseHsts();
        // Every response gets security headers before the rest of the pipeline runs. The looser
        // policy applies only when three conditions all hold: the path contains "/files/", the
        // intent query value is "edit" in any case, and the confirm cookie exists. For example,
        // "/api/files/7?intent=EDIT" with the cookie allows inline scripts and styles plus
        // same-origin images, fonts, media and connections. Without the cookie, the same request
        // gets the locked-down sandbox, where every resource type is 'none'.
        app.Use(async (context, next) =>
        {
            var fileIntent = context.Request.Path.ToString().Contains("/files/", StringComparison.Ordinal) &&
                string.Equals(context.Request.Query["intent"], "edit", StringComparison.OrdinalIgnoreCase) &&
                context.Request.Cookies.ContainsKey("meteoryt_confirm");
            context.Response.Headers["Content-Security-Policy"] =
                (fileIntent
                    ? "sandbox allow-same-origin allow-scripts allow-forms allow-downloads; "
                    : "sandbox allow-same-origin; ") +
                "default-src 'none'; base-uri 'none'; form-action 'none'; frame-ancestors 'self'; " +
                (fileIntent
                    ? "script-src 'unsafe-inline' https://static.cloudflareinsights.com; style-src 'unsafe-inline'; " +
                        "img-src 'self' data:; media-src 'self' data:; font-src 'self' data:; connect-src 'self'"
                    : "script-src 'none'; style-src 'none'; img-src 'none'; media-src 'none'; font-src 'none'; connect-src 'none'");
            // Responses are never stored by caches and vary by cookie, and referrers are sent only
            // to the same origin. Content sniffing is off and framing is limited to the same
            // origin. Of the three listed features, only the camera is allowed, and only for this
            // origin.
            context.Response.Headers.Append("Cache-Control", "no-store, private");
            context.Response.Headers.Append("Vary", "Cookie");
            context.Response.Headers.Append("Referrer-Policy", "same-origin");
            context.Response.Headers.Append("X-Content-Type-Options", "nosniff");
            context.Response.Headers.Append("X-Frame-Options", "SAMEORIGIN");
            context.Response.Headers.Append("Permissions-Policy", "camera=(self), microphone=(), geolocation=()");
            await next();
        });
        app.UseHttpsRedirection();
        app.UseHsts();
        app.UseFileFormatRuntimeGuard();
        app.UseMiddleware<ApplicationSessionService>();
        app.UseMiddleware<AttendanceAccessFilter>();
        // API-only mode replaces the six catalog, report, license, schema, module-presence and
        // migration filters with a single API-only filter. The middleware before and after this
        // branch runs in both modes.
        if (apiOnlyApplication)
        {
            app.UseMiddleware<ApiOnlyRequestFilter>();
        }
        else
        {
            app.UseMiddleware<FormCatalogRequestFilter>();
            app.UseMiddleware<LocalReportRequestFilter>();
            app.UseMiddleware<LicenseRequirementFilter>();
            app.UseMiddleware<ModuleSchemaSynchronization>();
            app.UseMiddleware<ModulePresenceRequestFilter>();
            app.UseMiddleware<MigrationRequestFilter>();
        }
        // Rate limiting sits after the session and access filters and before JWT session
        // authentication and the three guards, so refused requests never reach those later stages.
        app.UseRateLimiter();
        app.UseMiddleware<JwtApplicationSessionAuthentication>();
        app.UseMiddleware<MatchingSequenceMarkerGuard>();
        app.UseMiddleware<SqlDesignerOriginGuard>();
        app.UseMiddleware<PlatformHostGuard>();
        // The MCP endpoint and the agent and attendance endpoint groups are mapped before the
        // inline routes below.
        app.MapMcp("api/ai/mcp");
        AgentApiEndpoints.Map(app);
        AttendanceApiEndpoints.Map(app);
        // Readiness checks three conditions in order and answers 503 with a problem message at the
        // first one that fails. The first is a license with producer entitlement, which is skipped
        // in developer mode. The second is that no migration work is pending, and the third is a
        // reachable database. For example, with developer mode off and no account, the answer is
        // 503 without touching migrations or the database. Only when all three pass does it return
        // 200 with status "ready".
        app.MapGet("/health/ready", async (HttpContext _, DatabaseSession database, LicenseService license, MigrationCoordinator migrations, CancellationToken ct) =>
            !license.DeveloperEnabled && (license.Account is null || license.Entitlements?.ProducerAvailable != true) ? Results.Problem("Do produkcji wymagana jest aktywna licencja.", statusCode: 503)
            : await migrations.HasPendingWorkAsync(ct) ? Results.Problem("Trwa zatwierdzona migracja MySQL.", statusCode: 503)
            : await database.IsReadyAsync(ct) ? Results.Ok(new { status = "ready" }) : Results.Problem("Baza danych nie jest dostepna.", statusCode: 503));
        // Reports database reachability only, with no license or migration check, as 200
        // "reachable" or 503.
        app.MapGet("/health/database", async (DatabaseSession database, CancellationToken ct) =>
            await database.IsReadyAsync(ct) ? Results.Ok(new { status = "reachable" }) : Results.Problem("Baza danych nie reaguje.", statusCode: 503));
        // When the external API origin variable is set, the request is first forwarded upstream.
        // That answer is returned if its status is below 500 or exactly 503; a 502, for example,
        // falls back to local handling. Locally the program is the selected one, or the default
        // product when the session user's role is 0. A missing or non-positive id gives 404 and no
        // stored logo gives 204. Otherwise the logo is sent uncached, with its stored MIME type or
        // one from MimeOrOctetStream.
        app.MapGet("/organization/branding", async (HttpContext context, ProgramSelection programs, DatabaseSession database, CancellationToken ct) =>
        {
            if (UtilityTools.EnvironmentValue("MeteorytDesktopExternalApiOrigin", null) is not null)
            {
                var upstream = await ExternalApiBridge.ForwardAsync(context);
                if (upstream.StatusCode is < 500 or 503)
                    return upstream;
            }
            var selected = programs.SelectedId ?? ((await database.GetStatusAsync(ct)).ApplicationSession?.User.Role == 0 ? programs.DefaultProductId : (int?)null);
            if (selected is null || selected <= 0)
                return Results.NotFound();
            if (await database.CompanyLogoAsync(selected.Value, ct) is not { MimeType: var mime, Content: var picture })
                return Results.NoContent();
            context.Response.Headers.CacheControl = "no-store, private";
            return Results.File(picture, mime is { Length: > 0 } value ? value : UtilityTools.MimeOrOctetStream(picture));
        });
        // The onboarding, access-matrix and entity-version routes bind the body or route values
        // and return whatever ApplicationValueService produces. Because of the guid and int route
        // constraints, a malformed id does not match the route, so the service never runs.
        app.MapPost("/api/v1/application/onboarding/company", (CompanyOnboardingRequest request, ApplicationValueService service, CancellationToken ct) => service.ConfigureCompanyAsync(request, ct));
        app.MapPost("/api/v1/application/onboarding/administrator", (SystemAdministratorOnboardingRequest request, ApplicationValueService service, CancellationToken ct) => service.ConfigureSystemAdministratorAsync(request, ct));
        app.MapGet("/api/v1/application/access-matrix", (string? module, ApplicationValueService service, CancellationToken ct) => service.ModulePermissionsAsync(module, ct));
        app.MapPut("/api/v1/application/access-matrix", (AccessMatrixUpdateRequest request, ApplicationValueService service, CancellationToken ct) => service.UpdateRolePermissionsAsync(request.Module, request.RoleId, request.Permissions, ct));
        // Restoring defaults uses only the Module field of the update body; the role and
        // permission fields are not passed on.
        app.MapPost("/api/v1/application/access-matrix/default", (AccessMatrixUpdateRequest request, ApplicationValueService service, CancellationToken ct) => service.RestoreDefaultPermissionsAsync(request.Module, ct));
        app.MapGet("/api/v1/application/entities/{entityId:guid}/versions/{revision:int}", (Guid entityId, int revision, ApplicationValueService service, CancellationToken ct) => service.EntityVersionAsync(entityId, revision, ct));
        app.MapPost("/api/v1/application/entities/{entityId:guid}/versions/{revision:int}/restore-draft", (Guid entityId, int revision, ApplicationValueService service, CancellationToken ct) => service.RestoreEntityVersionDraftAsync(entityId, revision, ct));
        // Attachment file names go through Uri.UnescapeDataString, so any percent-escapes still in
        // the segment, such as "%20", are decoded before the service receives the name.
        app.MapGet("/api/v1/application/entities/{entityId:guid}/versions/{revision:int}/attachments/{formGuid:guid}/{formDefinitionGuid:guid}/{fileName}", (Guid entityId, int revision, Guid formGuid, Guid formDefinitionGuid, string fileName, ApplicationValueService service, CancellationToken ct) => service.EntityVersionAttachmentAsync(entityId, revision, formGuid, formDefinitionGuid, Uri.UnescapeDataString(fileName), ct));
        app.MapGet("/api/v1/application/entities/{entityId:guid}/deleted/{deletedGuid:guid}/attachments/{formGuid:guid}/{formDefinitionGuid:guid}/{fileName}", (Guid entityId, Guid deletedGuid, Guid formGuid, Guid formDefinitionGuid, string fileName, ApplicationValueService service, CancellationToken ct) => service.DeletedEntityAttachmentAsync(entityId, deletedGuid, formGuid, formDefinitionGuid, Uri.UnescapeDataString(fileName), ct));
        app.MapPost("/api/v1/application/entities/{entityId:guid}/versions/{revision:int}/restore", (Guid entityId, int revision, ApplicationValueService service, CancellationToken ct) => service.RestoreEntityVersionAsync(entityId, revision, ct));
        app.MapGet("/api/v1/environment/status", (ProgramSelection programs, PlatformHostDiagnostics diagnostics, CancellationToken ct) => diagnostics.StatusAsync(programs, ct));
        // Diagnostic capture limits its body to 1024 bytes in two ways. A declared Content-Length
        // above that is refused with 413 before anything is read. For bodies without a length, the
        // server's per-request limit is lowered to 1024 when it can still be changed. A literal
        // JSON null body gives 400, and the result uses the shared AppJson options.
        app.MapPost("/api/v1/environment/diagnostics", async (HttpContext context, ProgramSelection programs, PlatformHostDiagnostics diagnostics, CancellationToken ct) =>
        {
            if (context.Request.ContentLength is > 1024)
                throw new ApiException(StatusCodes.Status413PayloadTooLarge, "request_size", "Żądanie przekracza dozwolony limit rozmiaru.");
            if (context.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } size)
                size.MaxRequestBodySize = 1024;
            var request = await context.Request.ReadFromJsonAsync<DiagnosticCaptureRequest>(ct)
                ?? throw new ApiException(StatusCodes.Status400BadRequest, "diagnostics_request", "Brakuje żądania diagnostycznego.");
            return Results.Json(diagnostics.Diagnostic(request, programs.CatalogReadPath, programs.SelectedId), AppJson.Options);
        });
        // Developer mode is checked before the asynchronous reads and again after them, so the
        // endpoint answers 403 if developer mode is off at either check.
        app.MapGet("/manifest/modules", async (FormCatalog catalog, ProgramSelection programs, LicenseService license, ErrorJournal journal, PluginInstallations installations, DatabaseSession database, CancellationToken ct) =>
        {
            if (!license.DeveloperEnabled)
                throw new ApiException(StatusCodes.Status403Forbidden, "modules_developer_only", "Katalog wtyczek jest dostępny tylko w trybie developera.");
            var status = await license.StatusAsync(ct);
            // The product id prefers the current selection and falls back to the product in the
            // license status.
            var productId = programs.SelectedId ?? status.Product;
            var modules = catalog.Modules();
            var plugins = PluginManifestCatalog.Read(
                catalog.ScriptRoot, productId, ct,
                installations.Sources(catalog.ScriptRoot, productId), journal);
            var databaseStatus = await database.GetStatusAsync(ct);
            if (!license.DeveloperEnabled)
                throw new ApiException(StatusCodes.Status403Forbidden, "modules_developer_only", "Katalog wtyczek jest dostępny tylko w trybie developera.");
            // The administration scope is returned only when all of these hold: the product id is
            // positive, the license status allows use and is not read-only, there is no session or
            // the session user's role is 0, and a connection exists. In every other case scope is
            // null.
            var scope = productId > 0 && status.CanUse && !status.ReadOnly &&
                databaseStatus.ApplicationSession?.User.Role is null or 0 &&
                databaseStatus.Connection is { } connection
                ? new { Program = productId, State = DatabaseSession.AdministrationConnectionId(connection), Thread = databaseStatus.SourceThreadScope }
                : null;
            return Results.Json(new { modules, plugins, scope }, AppJson.Options);
        });
        app.MapPost("/manifest/modules/install", async (PluginInstallRequest request, FormCatalog catalog, DatabaseSession database, LicenseService license, ProgramSelection programs, PascalRuntime runtime, PluginInstallations installations, CancellationToken ct) =>
            Results.Json(await installations.InstallAsync(request, catalog, database, license, programs, runtime, ct)));
        // Module readiness checks are developer-only and otherwise end with 403.
        app.MapGet("/manifest/modules/readiness/{module}", (string module, ModuleReadiness modules, LicenseService license) =>
        {
            if (!license.DeveloperEnabled)
                throw new ApiException(StatusCodes.Status403Forbidden, "modules_developer_only", "Sprawdzanie spójności modułów jest dostępne tylko w trybie developera.");
            return Results.Json(modules.Check(module));
        });
        // Activation status is fetched with the second argument set to true, unlike the other
        // StatusAsync calls here.
        app.MapGet("/activation", async (LicenseService license, CancellationToken ct) => Results.Json(await license.StatusAsync(ct, true)));
        // A registration that cannot change the program is done directly, with the third argument
        // false. Otherwise registration runs inside WhileDisconnectedAsync, where the form,
        // navigation and schema source caches are cleared and plugins are initialized for the new
        // product. Navigation is then prepared in the background without awaiting it, and the
        // registration status is returned.
        app.MapPost("/activation/register", async (RegistrationRequest request, LicenseService license, DatabaseSession database, FormCatalog forms, NavigationCatalog navigation, ModuleSchemaSynchronization schema, HttpContext context, CancellationToken ct) =>
        {
            if (!await license.RegistrationMayChangeProgramAsync(request, ct))
                return Results.Json(await license.RegisterAsync(request, ct, false));
            var status = await database.WhileDisconnectedAsync(async operationToken =>
            {
                var current = await license.RegisterAsync(request, operationToken, true);
                forms.Invalidate();
                navigation.Invalidate();
                schema.InvalidateSourceIndex();
                ProgramEndpoints.InitializePlugins(context.RequestServices, current.Product, operationToken);
                return current;
            }, ct, true);
            _ = navigation.PrepareAsync();
            return Results.Json(status);
        });
        // Developer login applies the same 1024-byte body limits as diagnostic capture. A null
        // body gives 400; otherwise developer access is activated from the request and the license
        // status is returned.
        app.MapPost("/developer/login", async (HttpContext context, DeveloperAccess access, LicenseService license, CancellationToken ct) =>
        {
            if (context.Request.ContentLength is > 1024)
                throw new ApiException(StatusCodes.Status413PayloadTooLarge, "request_size", "Żądanie przekracza dozwolony limit rozmiaru.");
            if (context.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } size)
                size.MaxRequestBodySize = 1024;
            var request = await context.Request.ReadFromJsonAsync<DeveloperLoginRequest>(ct)
                ?? throw new ApiException(StatusCodes.Status400BadRequest, "developer_request", "Brakuje danych logowania serwisowego.");
            access.Activate(request);
            return Results.Json(await license.StatusAsync(ct));
        });
        // Local test database creation is developer-only. The supplied connection is resolved to
        // full credentials and its Database is set to null before creation, with the rest of the
        // request left unchanged.
        app.MapPost("/database/local/create", async (LicenseService license, DatabaseSession database, LocalDatabaseCreateRequest request, ConnectionCredentials credentials, CancellationToken ct) =>
        {
            if (!license.DeveloperEnabled)
                throw new ApiException(StatusCodes.Status403Forbidden, "test_database_developer_only", "Tworzenie bazy testowej jest dostępne tylko w trybie developera.");
            var resolved = await credentials.ResolveAsync(request.Connection, ct) with { Database = null };
            var prepared = request with { Connection = resolved };
            var created = await database.CreateLocalDatabaseAsync(prepared, ct);
            return Results.Json(created, AppJson.Options);
        });
        // Without enabled developer access, the backup request is copied with ExcludeRagTables
        // forced to true, whatever the caller sent. With developer access the request passes
        // unchanged, and the export job is returned as JSON.
        app.MapPost("/database/backup", async (HttpContext context, DatabaseBackups backups, DeveloperAccess access, DatabaseBackupRequest request, CancellationToken ct) =>
        {
            var prepared = access.Current.Enabled ? request : request with { ExcludeRagTables = true };
            var job = await backups.ExportAsync(prepared, ct);
            return Results.Json(job, AppJson.Options);
        });
        // Aggregate diagnostics answer in developer mode or legacy debug mode and return 404
        // otherwise. The runtime lock diagnostics and forced recovery below require developer mode
        // alone.
        app.MapGet("/diagnostics/aggregate", async (HttpContext context, DatabaseSession database, LicenseService license, LocalPreferences preferences, ProgramSelection programs, RemoteFileCache files, ErrorJournal journal, PlatformHostDiagnostics diagnostics, LegacyRuntimeMode mode, CancellationToken ct) =>
        {
            if (!license.DeveloperEnabled && !mode.DebugMode)
                return Results.NotFound();
            return Results.Json(await DevelopmentDiagnostics.CaptureAsync(context, database, license, preferences, programs, files, journal, diagnostics), AppJson.Options);
        });
        app.MapGet("/diagnostics/runtime", async (HttpContext context, DatabaseSession database, LicenseService license, LocalPreferences preferences, ProgramSelection programs, RemoteFileCache files, ErrorJournal journal, PlatformHostDiagnostics diagnostics, CancellationToken ct) =>
        {
            if (!license.DeveloperEnabled)
                return Results.NotFound();
            return Results.Json(await RuntimeLockDiagnostics.CaptureAsync(context, database, license, preferences, programs, files, journal, diagnostics, ct), AppJson.Options);
        });
        app.MapPost("/diagnostics/clear", async (LicenseService license, RuntimeDiagnostics runtime, ProcessIsolation isolation, CancellationToken ct) =>
        {
            if (!license.DeveloperEnabled)
                return Results.NotFound();
            return Results.Json(await runtime.ForceRecoverAsync(isolation, ct), AppJson.Options);
        });
        // The error list follows the same rule: developer mode or debug mode, otherwise 404.
        app.MapGet("/errors", (LicenseService license, LegacyRuntimeMode mode) => license.DeveloperEnabled || mode.DebugMode
            ? Results.Json(license.Errors()) : Results.NotFound());
        // Timing status is returned without any license or mode check.
        app.MapGet("/debug/backend/timings", (OperationTimings timings) => Results.Json(timings.Status()));
        // A client timing report is validated before it is recorded. All twelve millisecond values
        // must be finite and between 0 and 300000, which is five minutes. The operation must be
        // one of seven fixed names. Module, form key and source must be at most 240 characters
        // each, with no control characters. Any failure raises 400.
        app.MapPost("/debug/backend/timings", (ClientOpenTiming request, OperationTimings timings) =>
        {
            var values = new[] { request.TotalMs, request.FetchMs, request.DictionariesMs, request.RenderMs, request.ShowMs, request.StartupMs, request.QueueMs, request.PageEventMs, request.ValidationMs, request.PreparationMs, request.CloseMs, request.ShowEventMs };
            if (values.Any(value => !double.IsFinite(value) || value is < 0 or > 300000) ||
                request.Operation is not ("form.open-client" or "form.page-client" or "form.save-client" or "list.load-client" or "form.child-client" or "list.refresh-after-save" or "ui.long-task"))
                throw new ApiException(StatusCodes.Status400BadRequest, "timing_invalid", "Niepoprawny pomiar czasu.");
            if (new[] { request.Module, request.FormKey, request.Source }.Any(value => value is not null && (value.Length > 240 || value.Any(char.IsControl))))
                throw new ApiException(StatusCodes.Status400BadRequest, "timing_invalid", "Niepoprawna tożsamość pomiaru formularza.");
            // The stages kept depend on the operation. Child forms get queue, fetch and render,
            // and page events get page-event and render. Saves get validation, preparation, api
            // (from FetchMs) and close-event, and list refresh gets fetch and render. The
            // remaining operations get six stages, where show-event has count 0 when ShowEventMs
            // is 0 or less. Each stage carries the measured value in both of its value slots.
            var stages = request.Operation == "form.child-client"
                ? new[] { new TimingStage("queue", 1, request.QueueMs, request.QueueMs), new TimingStage("fetch", 1, request.FetchMs, request.FetchMs), new TimingStage("render", 1, request.RenderMs, request.RenderMs) }
                : request.Operation == "form.page-client"
                    ? new[] { new TimingStage("page-event", 1, request.PageEventMs, request.PageEventMs), new TimingStage("render", 1, request.RenderMs, request.RenderMs) }
                : request.Operation == "form.save-client"
                    ? new[] { new TimingStage("validation", 1, request.ValidationMs, request.ValidationMs), new TimingStage("preparation", 1, request.PreparationMs, request.PreparationMs), new TimingStage("api", 1, request.FetchMs, request.FetchMs), new TimingStage("close-event", 1, request.CloseMs, request.CloseMs) }
                : request.Operation == "list.refresh-after-save"
                    ? new[] { new TimingStage("fetch", 1, request.FetchMs, request.FetchMs), new TimingStage("render", 1, request.RenderMs, request.RenderMs) }
                : new[] { new TimingStage("fetch", 1, request.FetchMs, request.FetchMs), new TimingStage("dictionaries", 1, request.DictionariesMs, request.DictionariesMs), new TimingStage("render", 1, request.RenderMs, request.RenderMs), new TimingStage("show", 1, request.ShowMs, request.ShowMs), new TimingStage("show-event", request.ShowEventMs > 0 ? 1 : 0, request.ShowEventMs, request.ShowEventMs), new TimingStage("startup", 1, request.StartupMs, request.StartupMs) };
            // The entry is stamped with the current UTC time and recorded with status 200 when the
            // client reported success, or 422 otherwise. The endpoint answers 202 without a body.
            timings.Record(new(DateTimeOffset.UtcNow, request.Operation, request.Succeeded ? StatusCodes.Status200OK : 422, request.TotalMs, stages)
            { Module = request.Module, FormKey = request.FormKey, Source = request.Source });
            return Results.Accepted();
        });
        return app;
    }
    /// <summary>
    /// Reads a port from a configuration key, accepting only an integer from 1 to 65535. For
    /// example, "8081" gives 8081, while a missing key, "", "abc", "0" or "70000" all give null.
    /// </summary>
    private static int? OptionalServicePort(IConfiguration configuration, string key)
        => configuration[key] is { Length: > 0 } value && int.TryParse(value, out var port) && port is > 0 and < 65536 ? port : null;
}
