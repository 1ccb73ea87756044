/*
 * Starts a separate, in-process copy of the web app for one LAN guest, isolated from the host's
 * own files. CreateAsync makes a GUID-named directory with a marker file under a state root. It
 * copies the host configuration, forces a random port and points every per-user path into that
 * directory. It then registers the shared license and connection authorities, copies connectable
 * database profiles, connects to the shared target and starts the app. LanClientSession owns the
 * running app and the directory until DisposeAsync stops both. A failure inside CreateAsync tears
 * down whatever was already built and rethrows.
 */
using System.IO;
using System.Collections.Generic;
using Microsoft.AspNetCore.Builder;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Programs;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace RalroRen.Web.Sharing;

public sealed class LanSessionFactory(IConfiguration configuration, IWebHostEnvironment environment, DatabaseProfiles profiles, LicenseService licenses, DatabaseSession database)
{
    public async Task<LanClientSession> CreateAsync(CancellationToken ct)
    {
        LanLicenseAuthority? authority = null;
        // Without a LanShareStatePath setting, the root is a brand-named folder under the temp
        // directory.
        var root = Path.GetFullPath(configuration["LanShareStatePath"]
            ?? Path.Combine(Path.GetTempPath(), ProductIdentity.Brand.Name, "lan-sessions"));
        Directory.CreateDirectory(root);
        // The "N" GUID format, 32 hex digits with no dashes, is exactly what RemoveOwnedDirectory
        // checks before it deletes anything.
        string? directory = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        // RemoveOwnedDirectory deletes only directories that contain this marker file.
        File.WriteAllText(Path.Combine(directory, ".g5-lan-session"), "Owned transient LAN session");
        WebApplication? app = null;
        try
        {
            var connection = await database.SharingConnectionAsync(ct);
            // Keys are copied case-insensitively, so each override below replaces a host entry
            // whatever its casing.
            var values = configuration.AsEnumerable().Where(p => p.Value is not null)
                .ToDictionary(p => p.Key, p => p.Value!, StringComparer.OrdinalIgnoreCase);
            // Port 0 lets the system pick a free port. The bound address is read from app.Urls
            // only after StartAsync, and Single throws unless exactly one URL exists.
            values["port"] = "0";
            values["LanRemoteSession"] = "true";
            values["DebugModeDirectory"] = directory;
            values["LegacyDocumentsPath"] = Path.Combine(directory, "no-legacy-credentials");
            values["PerformanceLogging"] = "false";
            values["SchemaSynchronizationEnabled"] = "false";
            values["Logging:LogLevel:Default"] = "None";
            // The backup history path is the one key here that still points at the host's location
            // rather than the session directory.
            values["DatabaseBackupHistoryPath"] = DatabaseBackupHistory.PathFor(configuration);
            // Each per-user store is redirected into the session directory, so the guest starts
            // with its own empty files. For example, LicenseStorePath becomes the directory's
            // license.dat and LocalMailboxPath its mail folder.
            foreach (var (setting, child) in new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["DatabaseProfilesPath"] = "config.baz",
                ["RememberedCredentialsPath"] = "credentials.dat",
                ["LocalSettingsPath"] = "preferences.json",
                ["WorkspaceSettingsPath"] = "workspace.json",
                ["ColumnSettingsPath"] = "columns.json",
                ["ToolsSettingsPath"] = "tools.json",
                ["MenuPanelSettingsPath"] = "menu.json",
                ["InterfacePreferencesPath"] = "interface.json",
                ["DeviceSettingsPath"] = "devices.json",
                ["LicenseStorePath"] = "license.dat",
                ["LocalMailboxPath"] = "mail",
                ["DatabaseBackupDirectory"] = "backup-jobs",
                ["AutomaticDatabaseBackupDirectory"] = "automatic-backups",
                ["ErrorDirectory"] = "errors",
                ["ErrorSubmissionDirectory"] = "error-reports"
            })
                values[setting] = Path.Combine(directory, child);

            authority = new LanLicenseAuthority(licenses);
            await authority.InitializeAsync(ct);
            // Settings are passed as "--key=value" arguments, so they override the configuration
            // that WebHostFactory builds.
            app = WebHostFactory.Create(values.Select(p => $"--{p.Key}={p.Value}").ToArray(),
                environment.ContentRootPath,
                services =>
                {
                    // The same authority instance is registered here and handed to
                    // LanClientSession, which exposes it as LicenseAuthority.
                    services.AddSingleton<ISharedLicenseAuthority>(authority);
                    services.AddSingleton(new LanConnectionAuthority(database));
                });
            // The guest's own admin mode does not outlive its session.
            app.Services.GetRequiredService<DeveloperAccess>().Deactivate();
            if (connection.ProgramId is { } program && app.Services.GetRequiredService<ProgramSelection>().Enabled)
                app.Services.GetRequiredService<ProgramSelection>().Select(program);
            var targets = app.Services.GetRequiredService<DatabaseProfiles>();
            // At most 100 profiles are copied, and only those with CanConnect. The fields listed
            // are the only ones passed to the guest's profile store.
            foreach (var profile in (await profiles.GetAsync(ct)).Where(p => p.CanConnect).Take(100))
                await targets.AddAsync(new DatabaseProfileRequest(profile.Caption, profile.Protocol,
                    profile.Host, profile.Port, profile.Database, profile.Username, profile.SslMode), ct);
            if (connection.Connection is { } target)
                await app.Services.GetRequiredService<DatabaseSession>().ConnectAsync(target, ct);
            await app.StartAsync(ct);
            return new LanClientSession(app, new Uri(app.Urls.Single()), directory, root, authority);
        }
        catch
        {
            // StopAsync runs only when the app was built. The finally makes sure DisposeAsync runs
            // even if stopping throws, and the bare throw keeps the original exception.
            if (app is not null)
            {
                try { await app.StopAsync(CancellationToken.None); }
                finally { await app.DisposeAsync(); }
            }
            LanClientSession.RemoveOwnedDirectory(directory, root);
            throw;
        }
    }
}

public sealed class LanClientSession : IAsyncDisposable
{
    public int ActiveRequests;
    /// <summary>
    /// volatile makes a revocation set on one thread visible to request threads without locking.
    /// </summary>
    public volatile bool Revoked;
    /// <summary>
    /// LastUsed is stored as UTC ticks in a long so it can be read and written atomically with
    /// Interlocked, which a DateTimeOffset field would not allow.
    /// </summary>
    private long _lastUsed;
    private readonly WebApplication app;
    private readonly string directory;
    private readonly string root;
    private readonly LanLicenseAuthority authority;

    public LanClientSession(WebApplication app, Uri address, string directory, string root, LanLicenseAuthority authority)
    {
        // 32 random bytes give a 64-character uppercase hex identifier.
        Id = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        Address = address;
        Shutdown = new CancellationTokenSource();
        CreatedAt = DateTimeOffset.UtcNow;
        _lastUsed = DateTimeOffset.UtcNow.UtcTicks;
        this.app = app;
        this.directory = directory;
        this.root = root;
        this.authority = authority;
    }

    public string Id { get; }

    public Uri Address { get; }

    public CancellationTokenSource Shutdown { get; }

    public DateTimeOffset CreatedAt { get; }

    public DateTimeOffset LastUsed
    {
        get => new(Interlocked.Read(in _lastUsed), TimeSpan.Zero);
        set => Interlocked.Exchange(ref _lastUsed, value.UtcTicks);
    }

    public LanLicenseAuthority LicenseAuthority => authority;

    public IServiceProvider Services => app.Services;

    public async ValueTask DisposeAsync()
    {
        // Shutdown is cancelled first so code watching the token winds down. Stopping is then
        // bounded at 15 seconds, and the finally still disposes the app, the token source and the
        // directory if stopping throws or times out.
        await Shutdown.CancelAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try { await app.StopAsync(timeout.Token); }
        finally
        {
            await app.DisposeAsync();
            Shutdown.Dispose();
            RemoveOwnedDirectory(directory, root);
        }
    }

    internal static void RemoveOwnedDirectory(string directory, string root)
    {
        var full = Path.GetFullPath(directory);
        // The root gets a trailing separator before the prefix test, so a sibling folder such as
        // "lan-sessions2" cannot pass for a child of "lan-sessions".
        if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase)
            || !Guid.TryParseExact(Path.GetFileName(full), "N", out _)
            || !File.Exists(Path.Combine(full, ".g5-lan-session"))) return;
        // `Directory.Delete` follows a junction, which would let a redirected share state
        // remove an arbitrary tree the moment somebody connects.
        for (var current = full; current is not null; current = Path.GetDirectoryName(current))
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return;
        // This second pass refuses deletion if any entry inside the tree is a reparse point. The
        // ancestor loop above checks only the path leading to the directory.
        if (Directory.EnumerateFileSystemEntries(full, "*", SearchOption.AllDirectories)
            .Any(p => (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)) return;
        Directory.Delete(full, true);
    }
}

/// <summary>
/// Unknown JSON members make deserialization fail instead of being silently ignored.
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record LanSharingLoginRequest(bool Enabled, string? Username = null, string? Password = null)
{
    /// <summary>
    /// The record's generated ToString would print Username and Password, so this fixed text
    /// replaces it.
    /// </summary>
    public override string ToString() => "LanSharingLoginRequest { dane logowania ukryte }";
}
