using System.Buffers.Binary;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FluentFTP;
using FubarDev.FtpServer;
using FubarDev.FtpServer.AccountManagement;
using FubarDev.FtpServer.FileSystem;
using FubarDev.FtpServer.FileSystem.DotNet;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using RalroRen.Web.Database;
using RalroRen.Web.Tools;

namespace RalroRen.Desktop.Ftp;

public sealed partial class LocalFtpServer : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Layout of the settings file. InitializeAsync accepts only Version 1, and ProtectedPassword
    /// holds Base64 of the LocalSecretProtection output rather than the plain password.
    /// </summary>
    private sealed record SavedSettings(
        int Version,
        string Directory,
        string Username,
        string ProtectedPassword,
        int Port,
        bool AutoStart)
    {
        /// <summary>
        /// Replaces the record's generated ToString so that printing the settings shows neither the
        /// username nor the protected password.
        /// </summary>
        public override string ToString() => "FtpSettings { sekret ukryty }";
    }

    /// <summary>
    /// Accepts exactly one username and password, and keeps the password only as its SHA-256 hash.
    /// </summary>
    private sealed class SingleAccount(string username, string password) : IMembershipProvider
    {
        private readonly byte[] _hash = SHA256.HashData(Encoding.UTF8.GetBytes(password));

        public Task<MemberValidationResult> ValidateUserAsync(string candidate, string secret)
        {
            // The username is compared ordinally and case-sensitively; the secret is capped at 128
            // characters before it is hashed and compared in constant time.
            var ok = candidate == username && secret.Length <= 128 &&
                     CryptographicOperations.FixedTimeEquals(_hash, SHA256.HashData(Encoding.UTF8.GetBytes(secret)));
            var principal = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, username)], "FTP"));
            return Task.FromResult(ok
                ? new MemberValidationResult(MemberValidationStatus.AuthenticatedUser, principal)
                : new MemberValidationResult(MemberValidationStatus.InvalidLogin));
        }
    }

    private string _defaultDirectory;
    private readonly string _settingsPath;
    /// <summary>
    /// Serializes all public methods and DisposeAsync; the Core methods run only while it is held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set together with _host only after a successful start and cleared together in StopCoreAsync,
    /// so a non-null _host means the server is running.
    /// </summary>
    private ServiceProvider? _services;
    private IFtpServerHost? _host;
    private SavedSettings? _saved;
    /// <summary>
    /// Status text returned through State; most operations overwrite it.
    /// </summary>
    private string _message = "Wybierz katalog i utwórz konto FTP.";
    private bool _disposed;

    public LocalFtpServer(string settingsPath, string defaultDirectory)
    {
        _defaultDirectory = defaultDirectory;
        _settingsPath = Path.GetFullPath(settingsPath);
    }

    /// <summary>
    /// Before anything is saved, reports defaults: port 2121, the default directory and a preset
    /// username.
    /// </summary>
    public FtpInstallationState State => new(
        _saved is not null,
        _host is not null,
        "127.0.0.1",
        _saved?.Port ?? 2121,
        _saved?.Directory ?? _defaultDirectory,
        _saved?.Username ?? "meteoryt",
        _saved is not null,
        _saved?.AutoStart ?? true,
        _message);

    /// <summary>
    /// Loads the saved settings and starts the server if AutoStart is set. Apart from cancellation
    /// it never throws; any failure only changes _message.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (!File.Exists(_settingsPath)) return;
            // Files larger than 32768 bytes are rejected before being read.
            if (new FileInfo(_settingsPath).Length > 32768) throw new InvalidDataException("Nieprawidłowy plik konfiguracji FTP.");
            var saved = JsonSerializer.Deserialize<SavedSettings>(await File.ReadAllTextAsync(_settingsPath, ct), Json)
                ?? throw new InvalidDataException("Nieprawidłowy plik konfiguracji FTP.");
            if (saved.Version != 1) throw new InvalidDataException("Nieobsługiwana wersja konfiguracji FTP.");
            var password = ReadPassword(saved);
            Validate(new FtpInstallationRequest(saved.Directory, saved.Username, password, saved.Port, saved.AutoStart));
            // The settings are kept even if the auto-start below fails, so StartAsync can retry
            // later.
            _saved = saved;
            if (saved.AutoStart) await StartCoreAsync(saved, password, ct);
            else _message = "FTP jest skonfigurowane i zatrzymane.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _message = "Nie udało się uruchomić FTP. Otwórz instalację FTP i sprawdź katalog, port oraz zapisane konto.";
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Validates, encrypts and applies new settings and returns the resulting State. On failure it
    /// throws ApiException 422 after trying to bring back the previous server.
    /// </summary>
    public async Task<FtpInstallationState> InstallAsync(FtpInstallationRequest request, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // An empty password means the saved one is kept, so port or directory can change
            // without retyping it.
            var password = string.IsNullOrEmpty(request.Password) && _saved is not null
                ? ReadPassword(_saved)
                : request.Password ?? "";
            // The value Validate returns is the directory that is created and saved.
            var directory = Validate(request with { Password = password });
            // The UTF-8 copy of the password is wiped in the finally below, even if protection
            // throws.
            var bytes = Encoding.UTF8.GetBytes(password);
            string protectedPassword;
            try { protectedPassword = Convert.ToBase64String(LocalSecretProtection.Protect(bytes)); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
            var candidate = new SavedSettings(1, directory, request.Username.Trim(), protectedPassword, request.Port, request.AutoStart);
            var previous = _saved;
            var wasRunning = _host is not null;
            // The old server is stopped first because the new one may use the same port.
            await StopCoreAsync();
            try
            {
                Directory.CreateDirectory(directory);
                await StartCoreAsync(candidate, password, ct);
                // Settings are written only after StartCoreAsync has shown that the new
                // configuration works.
                Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
                // Writing to a uniquely named temp file and then moving it over the target keeps
                // an interrupted write from leaving a truncated settings file; the finally removes
                // the temp file if the move did not happen.
                var temp = _settingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(candidate, Json), ct);
                    File.Move(temp, _settingsPath, true);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
                _saved = candidate;
                _message = "FTP uruchomione. Sprawdź zapis i odczyt przyciskiem „Testuj przesyłanie”.";
            }
            catch (Exception ex)
            {
                await StopCoreAsync();
                // Only a server that was running before is restarted. If that restart fails, only
                // _message changes, and the original failure is still reported.
                if (wasRunning && previous is not null)
                    try { await StartCoreAsync(previous, ReadPassword(previous), CancellationToken.None); }
                    catch { _message = "Poprzednia konfiguracja jest zachowana, ale FTP wymaga ponownego uruchomienia."; }
                // Cancellation propagates as is; any other error becomes a generic 422 without
                // path or exception details.
                if (ex is OperationCanceledException) throw;
                throw new ApiException(422, "ftp_installation_failed",
                    "Nie udało się uruchomić FTP. Sprawdź dostęp do katalogu i czy port jest wolny. Poprzednia konfiguracja została zachowana.");
            }
            return State;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Stops the server but keeps _saved, so StartAsync can start it again with the same settings.
    /// </summary>
    public async Task<FtpInstallationState> StopAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await StopCoreAsync();
            _message = "FTP zatrzymane. Katalog, pliki i konfiguracja konta zostały zachowane.";
            return State;
        }
        finally { _gate.Release(); }
    }

    public async Task<FtpInstallationState> StartAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Returns 409 when nothing is installed yet; a server that is already running is left
            // alone and only reported.
            if (_saved is null) throw new ApiException(409, "ftp_not_installed", "Najpierw wybierz katalog i skonfiguruj konto FTP.");
            if (_host is null)
            {
                var password = ReadPassword(_saved);
                // The saved settings are checked again, because the directory or access to it may
                // have changed since install.
                Validate(new FtpInstallationRequest(_saved.Directory, _saved.Username, password, _saved.Port, _saved.AutoStart));
                try { await StartCoreAsync(_saved, password, ct); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    throw new ApiException(422, "ftp_start_failed", "Nie udało się uruchomić FTP. Sprawdź dostęp do katalogu i czy port jest wolny.");
                }
            }
            return State;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Logs in as the saved account, uploads 4096 random bytes under a unique name, downloads and
    /// compares them, then deletes the file and confirms it is gone. Any failed step becomes
    /// ApiException 422.
    /// </summary>
    public async Task<FtpTransferTest> TestAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (_host is null || _saved is null) throw new ApiException(409, "ftp_not_running", "Najpierw uruchom lokalny serwer FTP.");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 30-second limit covers the whole sequence, on top of NewClient's 5-second
            // per-operation timeouts.
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            using var client = NewClient(_saved, ReadPassword(_saved));
            var name = "/meteoryt-test-" + Guid.NewGuid().ToString("N") + ".bin";
            var bytes = RandomNumberGenerator.GetBytes(4096);
            // True from just before the upload until the deletion is confirmed, that is, while a
            // test file may exist; the finally uses it to decide on cleanup.
            var attempted = false;
            try
            {
                await client.Connect(timeout.Token);
                if (!await client.DirectoryExists("/", timeout.Token)) throw new IOException();
                if (await client.FileExists(name, timeout.Token)) throw new IOException();
                attempted = true;
                using var upload = new MemoryStream(bytes, false);
                if (await client.UploadStream(upload, name, FtpRemoteExists.Skip, false, token: timeout.Token) != FtpStatus.Success) throw new IOException();
                using var downloaded = new MemoryStream();
                if (!await client.DownloadStream(downloaded, name, token: timeout.Token) || !bytes.AsSpan().SequenceEqual(downloaded.ToArray())) throw new IOException();
                await client.DeleteFile(name, timeout.Token);
                if (await client.FileExists(name, timeout.Token)) throw new IOException();
                attempted = false;
                return new FtpTransferTest(true, true, true, true, true, "Test zakończony: logowanie, zapis, odczyt, zgodność pliku i usunięcie pliku testowego — OK.");
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Because of the filter above, a cancellation from the 30-second timeout also
                // becomes this 422; only cancellation of the caller's token propagates.
                throw new ApiException(422, "ftp_transfer_test_failed", "Test FTP nie powiódł się. Sprawdź konto oraz prawo odczytu i zapisu do katalogu.");
            }
            finally
            {
                if (attempted)
                {
                    // Cleanup uses a new connection and its own 5-second token because the test
                    // client or its token may already be broken or cancelled. If cleanup fails,
                    // the leftover file name goes into _message so it can be removed by hand.
                    using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    using var cleaner = NewClient(_saved, ReadPassword(_saved));
                    try
                    {
                        await cleaner.Connect(cleanup.Token);
                        if (await cleaner.FileExists(name, cleanup.Token)) await cleaner.DeleteFile(name, cleanup.Token);
                    }
                    catch { _message = "Test FTP nie powiódł się; sprawdź, czy w katalogu pozostał plik " + name.TrimStart('/') + "."; }
                }
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Client for the local server with 5-second timeouts, no retries, passive mode, and no
    /// username or password in its logs.
    /// </summary>
    private static AsyncFtpClient NewClient(SavedSettings settings, string password)
    {
        var client = new AsyncFtpClient("127.0.0.1", settings.Username, password, settings.Port);
        client.Config.ConnectTimeout = 5000;
        client.Config.ReadTimeout = 5000;
        client.Config.DataConnectionConnectTimeout = 5000;
        client.Config.DataConnectionReadTimeout = 5000;
        client.Config.DataConnectionWriteTimeout = 5000;
        client.Config.RetryAttempts = 0;
        client.Config.DataConnectionType = FtpDataConnectionType.PASV;
        client.Config.LogToConsole = false;
        client.Config.LogPassword = false;
        client.Config.LogUserName = false;
        return client;
    }

    /// <summary>
    /// Case-insensitive containment check. Appending the separator stops sibling folders from
    /// matching: root C:\ftp matches C:\ftp and C:\ftp\a but not C:\ftp2.
    /// </summary>
    private static bool IsWithin(string path, string root) =>
        path.Equals(root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Decrypts the stored password and wipes the decrypted bytes once the string has been built.
    /// </summary>
    private static string ReadPassword(SavedSettings settings)
    {
        var bytes = LocalSecretProtection.Unprotect(Convert.FromBase64String(settings.ProtectedPassword));
        try { return Encoding.UTF8.GetString(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Builds a private dependency-injection container for each start, so disposing it frees
    /// everything that run used.
    /// </summary>
    private async Task StartCoreAsync(SavedSettings settings, string password, CancellationToken ct)
    {
        var collection = new ServiceCollection();
        collection.AddLogging();
        collection.AddFtpServer(builder => builder.UseDotNetFileSystem());
        collection.AddSingleton<IMembershipProvider>(new SingleAccount(settings.Username, password));
        // Replaces the plain .NET file system factory with ConfinedFtpFileSystem.Factory, built
        // from the configured directory.
        collection.Replace(ServiceDescriptor.Singleton<IFileSystemClassFactory>(new ConfinedFtpFileSystem.Factory(settings.Directory)));
        collection.Configure<FtpServerOptions>(options =>
        {
            options.ServerAddress = "127.0.0.1";
            options.Port = settings.Port;
            options.MaxActiveConnections = 8;
            options.ConnectionInactivityCheckInterval = TimeSpan.FromSeconds(30);
        });
        collection.Configure<SimplePasvOptions>(options => options.PublicAddress = IPAddress.Loopback);
        var provider = collection.BuildServiceProvider();
        var host = provider.GetRequiredService<IFtpServerHost>();
        try
        {
            await host.StartAsync(ct);
            // Logging in with the real credentials checks the listener and the account before the
            // host is kept; if this fails, the catch stops the host and disposes the container.
            using var probe = NewClient(settings, password);
            await probe.Connect(ct);
            _services = provider;
            _host = host;
            _message = "Lokalny serwer FTP działa pod 127.0.0.1:" + settings.Port + ".";
        }
        catch
        {
            using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // Errors while stopping are ignored so that the provider is still disposed and the
            // original exception is rethrown.
            try { await host.StopAsync(cleanup.Token); } catch { }
            await provider.DisposeAsync();
            throw;
        }
    }

    private async Task StopCoreAsync()
    {
        // The fields are cleared before stopping, so State reports the server as stopped even if
        // StopAsync throws or times out.
        var host = _host;
        var provider = _services;
        _host = null;
        _services = null;
        try
        {
            if (host is not null)
            {
                using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                // Waits at most 8 seconds for the host to stop; the provider is disposed
                // afterwards in the finally either way.
                await host.StopAsync(cleanup.Token);
            }
        }
        finally { if (provider is not null) await provider.DisposeAsync(); }
    }

    /// <summary>
    /// Waits on the gate so that disposal waits for any running operation; afterwards InstallAsync
    /// and StartAsync throw ObjectDisposedException.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync();
        try
        {
            _disposed = true;
            await StopCoreAsync();
        }
        finally { _gate.Release(); }
    }
}
