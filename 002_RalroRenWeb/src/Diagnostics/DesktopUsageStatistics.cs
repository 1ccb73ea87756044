/*
 * Records optional usage events (one launch and database logins) as protected files in a local
 * queue directory and posts them to a server from a background loop. RecordLaunch and RecordLogin
 * collect license and database details under short timeouts on thread-pool tasks. EnqueueAsync
 * then writes one protected JSON file per event under the _persist semaphore and signals _wake.
 * DeliverAsync, started once by the first RecordLaunch, waits on _wake or a backoff delay and
 * calls FlushAsync. FlushAsync sends pending files oldest first and deletes each one only after
 * the server acknowledges its event id. Failures are swallowed so callers never wait on this code,
 * and Dispose cancels the shared token that stops the background work.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Programs;
using RalroRen.Web.Tools;

namespace RalroRen.Web.Diagnostics;

/// <summary>
/// Zapisuje opcjonalne zdarzenia użycia (uruchomienie i logowanie do bazy) i dostarcza je w tle;
/// brak sieci ani odpowiedź serwera nie mogą opóźnić logowania ani działania programu.
/// </summary>
public sealed class DesktopUsageStatistics : IDisposable
{
    /// <summary>
    /// Caps both the pending event files kept on disk and the distinct login contexts remembered in
    /// _seen; PendingFiles reads up to twice this many.
    /// </summary>
    private const int QueueLimit = 256;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly Uri ProductionEndpoint = new("https://downloads.example/api/desktop/usage.php");
    private static readonly TimeSpan Retention = TimeSpan.FromDays(30);
    private readonly string _directory;
    private readonly Uri _endpoint;
    private readonly string _scope;
    private readonly TimeSpan _retry;
    /// <summary>
    /// Identifies this process: every event carries it as LaunchId, and the launch event also uses
    /// it as its own event id and file name.
    /// </summary>
    private readonly string _launchId = Guid.NewGuid().ToString("N");
    private readonly DateTimeOffset _started = DateTimeOffset.UtcNow;
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _persist = new(1, 1);
    /// <summary>
    /// Maximum count 1, so several enqueues before the loop wakes collapse into a single wake-up.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly HashSet<LoginContext> _seen = [];
    /// <summary>
    /// Redirects and cookies are off, and requests time out after 4 seconds; FlushAsync reuses this
    /// Timeout for its linked cancellation.
    /// </summary>
    private readonly HttpClient _client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false
    })
    { Timeout = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// Filled on first use inside EnqueueAsync under _persist, then reused.
    /// </summary>
    private string? _installationId;
    /// <summary>
    /// Set from 0 to 1 by the first RecordLaunch via Interlocked.Exchange, so only one delivery
    /// loop is started.
    /// </summary>
    private int _startedWorker;

    public DesktopUsageStatistics(bool machineInstall)
        : this(ProductIdentity.LocalPath("usage-queue"), ProductionEndpoint, machineInstall, TimeSpan.FromMinutes(2)) { }

    /// <summary>
    /// Lets the queue directory, endpoint and base retry interval be substituted; the public
    /// constructor uses the "usage-queue" path and a 2-minute retry.
    /// </summary>
    internal DesktopUsageStatistics(string directory, Uri endpoint, bool machineInstall, TimeSpan retry)
    {
        _directory = directory;
        _endpoint = endpoint;
        _scope = machineInstall ? "machine" : "user";
        _retry = retry;
    }

    public void RecordLaunch(LicenseService license, LegacyProgram? program)
    {
        // Only the first call gets past this line; later calls return at once and record nothing.
        if (Interlocked.Exchange(ref _startedWorker, 1) != 0) return;
        _ = Task.Run(() => DeliverAsync(_stop.Token));
        // The launch time is _started, taken when the object was built, not when the license
        // lookup finishes.
        Background(async ct =>
        {
            var entitlement = await GetLicenseAsync(license, ct);
            await EnqueueAsync("launch", _started, program?.Id, entitlement, null, ct);
        });
    }

    internal void RecordLogin(
        DatabaseSession database,
        ApplicationLoginResult login,
        LicenseService license,
        LegacyProgram program)
    {
        Background(async ct =>
        {
            var entitlement = await GetLicenseAsync(license, ct);
            UsageDatabaseContext? context = null;
            // Caps the context read at 3 seconds; if it times out or throws while ct is not
            // cancelled, context stays null and the event is queued without engine, company or
            // Nip.
            using (var limit = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                limit.CancelAfter(TimeSpan.FromSeconds(3));
                try { context = await database.ReadUsageContextAsync(login, limit.Token); }
                catch (Exception) when (!ct.IsCancellationRequested) { }
            }
            await EnqueueAsync("database_login", login.LoggedInAt, program?.Id, entitlement, context, ct);
        });
    }

    /// <summary>
    /// Runs the work on the thread pool with the shared stop token and discards every exception, so
    /// neither caller ever sees a failure.
    /// </summary>
    private void Background(Func<CancellationToken, Task> work)
    {
        var ct = _stop.Token;
        _ = Task.Run(async () =>
        {
            try { await work(ct); }
            catch (Exception) { }
        });
    }

    /// <summary>
    /// Both license calls share one 3-second budget. Any failure while ct is not cancelled yields
    /// mode "unknown" with no fingerprint; cancellation of ct propagates to Background.
    /// </summary>
    private static async Task<UsageLicense> GetLicenseAsync(LicenseService license, CancellationToken ct)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(3));
            var status = await license.StatusAsync(timeout.Token);
            var fingerprint = Fingerprint(await license.ErrorSubmissionSerialAsync(timeout.Token));
            return new UsageLicense(status.Mode, fingerprint);
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return new UsageLicense("unknown", null); }
    }

    /// <summary>
    /// Keeps only ASCII letters and digits, uppercased, so "ab-12 cd" and "AB12CD" hash alike;
    /// input with none gives null. The fixed prefix is hashed before the serial, the result is 64
    /// lowercase hex characters, and the buffer is zeroed afterwards.
    /// </summary>
    internal static string? Fingerprint(string serial)
    {
        var canonical = string.Concat(serial.Where(char.IsAsciiLetterOrDigit)).ToUpperInvariant();
        if (canonical.Length == 0) return null;
        var bytes = System.Text.Encoding.UTF8.GetBytes("ralroren-usage-v1\0" + canonical);
        try { return Convert.ToHexStringLower(SHA256.HashData(bytes)); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    private async Task EnqueueAsync(string kind, DateTimeOffset when, int? program,
        UsageLicense license, UsageDatabaseContext? context, CancellationToken ct)
    {
        await _persist.WaitAsync(ct);
        try
        {
            var login = new LoginContext(program, license.Id, context?.Engine, context?.Nip, context?.Company);
            // Login events are dropped when the same context was already queued in this process or
            // once 256 distinct contexts are held; launch events skip this check.
            if (kind == "database_login" && (_seen.Count >= QueueLimit || _seen.Contains(login))) return;
            Directory.CreateDirectory(_directory);
            var installation = _installationId ??= await GetInstallationIdAsync(ct);
            var eventId = kind == "launch" ? _launchId : Guid.NewGuid().ToString("N");
            // The time is written in UTC with milliseconds and a literal Z, using the invariant
            // culture so the user's locale cannot change the format.
            var eventValue = new UsageEvent(1, eventId, _launchId, installation, kind,
                when.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                UtilityTools.Version, UtilityTools.DisplayVersion, program, _scope,
                Environment.OSVersion.Version.ToString(), RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(),
                license.Mode, license.Id, context?.Engine, context?.Company, context?.Nip);
            var json = JsonSerializer.SerializeToUtf8Bytes(eventValue, Json);
            try
            {
                // Operacja jest szybka i wykonywana pod semaforem: po 256. oczekujących
                // najstarszy wpis jest usuwany, a aktualne zdarzenie dostaje miejsce.
                foreach (var old in PendingFiles().Skip(QueueLimit - 1)) Delete(old.FullName);
                await WriteNewAsync(Path.Combine(_directory, eventId + ".event"),
                    LocalSecretProtection.Protect(json), ct);
                // Added only after the file is written, so a failed write lets a later identical
                // login try again.
                if (kind == "database_login") _seen.Add(login);
                // Releasing only at count 0 avoids SemaphoreFullException on a semaphore whose
                // maximum is 1.
                if (_wake.CurrentCount == 0) _wake.Release();
            }
            finally { CryptographicOperations.ZeroMemory(json); }
        }
        finally { _persist.Release(); }
    }

    /// <summary>
    /// If another writer creates the file between the check and the move, the IOException is
    /// ignored and that file is read. Content that is not an N-format GUID throws, failing this
    /// enqueue; _installationId stays unset, so the next event retries.
    /// </summary>
    private async Task<string> GetInstallationIdAsync(CancellationToken ct)
    {
        var file = Path.Combine(_directory, "installation-id");
        if (!File.Exists(file))
        {
            var random = Guid.NewGuid().ToString("N");
            try { await WriteNewAsync(file, System.Text.Encoding.ASCII.GetBytes(random), ct); }
            catch (IOException) when (File.Exists(file)) { }
        }
        var value = await File.ReadAllTextAsync(file, ct);
        if (!Guid.TryParseExact(value, "N", out var parsed)) throw new InvalidDataException();
        return parsed.ToString("N");
    }

    /// <summary>
    /// Only names that parse as N-format GUIDs count, which excludes temporary files and
    /// installation-id; results are newest first, at most 512.
    /// </summary>
    private FileInfo[] PendingFiles() =>
        new DirectoryInfo(_directory).EnumerateFiles("*.event")
            .Where(file => Guid.TryParseExact(Path.GetFileNameWithoutExtension(file.Name), "N", out _))
            .OrderByDescending(file => file.LastWriteTimeUtc).Take(QueueLimit * 2).ToArray();

    /// <summary>
    /// Each failed flush raises failures, up to 5, and delays the next try by retry ×
    /// 2^(failures−1): with the 2-minute default that is 2, 4, 8, 16, then 32 minutes. Wake-ups
    /// before next are ignored. A success resets next, so the loop waits one retry period or until
    /// the next enqueue.
    /// </summary>
    private async Task DeliverAsync(CancellationToken ct)
    {
        var next = DateTimeOffset.MinValue;
        var failures = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var now = DateTimeOffset.UtcNow;
                var wait = next > now ? next - now : _retry;
                await _wake.WaitAsync(wait, ct);
                if (DateTimeOffset.UtcNow < next) continue;
                var delivered = false;
                try { delivered = await FlushAsync(ct); }
                catch (Exception) when (!ct.IsCancellationRequested) { }
                failures = delivered ? 0 : Math.Min(failures + 1, 5);
                next = delivered ? DateTimeOffset.MinValue
                    : DateTimeOffset.UtcNow + _retry * (1 << (failures - 1));
            }
        }
        catch (Exception) when (ct.IsCancellationRequested) { }
    }

    /// <summary>
    /// Files older than 30 days, empty or over 8 KiB are deleted unsent, unreadable protected data
    /// is deleted, and files that vanished are skipped. The first server failure returns false and
    /// leaves the rest for later; true means all were handled or the directory is absent.
    /// </summary>
    private async Task<bool> FlushAsync(CancellationToken ct)
    {
        if (!Directory.Exists(_directory)) return true;
        foreach (var file in PendingFiles().Reverse())
        {
            if (file.LastWriteTimeUtc < DateTime.UtcNow - Retention || file.Length <= 0
                || file.Length > 8 * 1024) { Delete(file.FullName); continue; }
            byte[] data;
            try { data = LocalSecretProtection.Unprotect(await File.ReadAllBytesAsync(file.FullName, ct)); }
            catch (CryptographicException) { Delete(file.FullName); continue; }
            catch (FileNotFoundException) { continue; }
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(_client.Timeout);
                using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
                { Content = new ByteArrayContent(data) };
                request.Content.Headers.ContentType = new("application/json");
                using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                // One byte more than expected is read, so the body must be exactly "OK:" plus the
                // event id; a trailing newline makes count differ and the flush fails.
                var expected = "OK:" + Path.GetFileNameWithoutExtension(file.Name);
                if (response.StatusCode is System.Net.HttpStatusCode.OK or System.Net.HttpStatusCode.Created)
                {
                    await using var body = await response.Content.ReadAsStreamAsync(timeout.Token);
                    var ack = new byte[expected.Length + 1];
                    var count = await body.ReadAtLeastAsync(ack, ack.Length, throwOnEndOfStream: false, timeout.Token);
                    if (System.Text.Encoding.ASCII.GetString(ack, 0, count) != expected) return false;
                    Delete(file.FullName);
                }
                else if (response.StatusCode is System.Net.HttpStatusCode.Conflict or System.Net.HttpStatusCode.UnprocessableEntity)
                    Delete(file.FullName);
                else return false;
            }
            finally { CryptographicOperations.ZeroMemory(data); }
        }
        return true;
    }

    /// <summary>
    /// Writes a uniquely named temporary file and then moves it into place, so readers never see a
    /// partial file. The move throws if the target exists, and finally removes any leftover
    /// temporary file.
    /// </summary>
    private static async Task WriteNewAsync(string file, byte[] contents, CancellationToken ct)
    {
        var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, contents, ct);
            File.Move(temporary, file);
        }
        finally { Delete(temporary); }
    }

    /// <summary>
    /// I/O and access errors are ignored; a locked event file stays and is picked up by a later
    /// flush.
    /// </summary>
    private static void Delete(string file)
    {
        try { File.Delete(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Cancelling _stop ends the delivery loop and pending Background work at their next
    /// cancellation check; the client is disposed without waiting for them.
    /// </summary>
    public void Dispose()
    {
        _stop.Cancel();
        _client.Dispose();
    }

    private sealed record UsageLicense(string Mode, string? Id);
    // Ten sam kontekst logowania jest kolejkowany najwyżej raz w jednym procesie.
    private sealed record LoginContext(int? Program, string? License, string? Engine,
        string? Nip, string? Company);
    /// <summary>
    /// Serialized with web defaults, so property names are camelCase; Schema is always 1 here.
    /// </summary>
    private sealed record UsageEvent(int Schema, string EventId, string LaunchId, string InstallationId,
        string Kind, string OccurredAt, string Version, string DisplayVersion, int? ProgramId,
        string InstallScope, string WindowsVersion, string Architecture,
        string LicenseMode, string? LicenseKeyId, string? DatabaseEngine, string? Company, string? Nip);
}
