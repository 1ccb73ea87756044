/*
 * Coordinates every operation on the fiscal printer: opening the cash drawer, connection tests,
 * test receipts, sales and the acknowledgement of uncertain outcomes. Each operation first waits
 * on an in-process semaphore and then holds an exclusive lock file in the jobs directory, so only
 * one printer command runs at a time across threads and processes. A driver may be kept connected
 * between calls when AutoDisconnect is off, and it is reused only for equal settings. Test
 * receipts are recorded as one JSON file per job, and any job left in "sending" or "attention"
 * blocks new test prints and new sales until it is acknowledged.
 */
using System.Net.Sockets;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using System.Text.Json;

namespace RalroRen.Web.Devices;

public sealed partial class FiscalService : IAsyncDisposable
{
    /// <summary>
    /// Creates a driver for the protocol named in the settings.
    /// </summary>
    private readonly IFiscalDriverFactory _factory;
    /// <summary>
    /// Admits one operation at a time inside this process. It is always acquired before the process
    /// lock and released after that lock is disposed.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Driver kept connected after a successful drawer opening or test receipt when AutoDisconnect
    /// is off. It is owned here until it is reused or disposed.
    /// </summary>
    private IFiscalDriver? _retained;
    /// <summary>
    /// Settings the retained driver was connected with. A later call reuses the driver only when
    /// its settings compare equal with ==.
    /// </summary>
    private DevicePreferenceValue? _retainedSettings;
    /// <summary>
    /// Full path of the job journal directory, which also holds the ".printer.lock" file.
    /// </summary>
    private readonly string _jobs;
    /// <summary>
    /// Drawer requests seen by this instance, keyed by request id. Completed is false while the
    /// command is in flight or after it failed, and a retry is refused in that state.
    /// </summary>
    private readonly Dictionary<Guid, (DevicePreferenceValue Settings, bool Completed)> _drawers = new();
    private readonly ErrorJournal _errors;
    private readonly FiscalDiagnosticLog? _diagnostics;

    public FiscalService(
        IFiscalDriverFactory factory,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        ErrorJournal errors,
        FiscalDiagnosticLog? diagnostics = null)
    {
        _factory = factory;
        _errors = errors;
        _diagnostics = diagnostics;
        // Uses the FiscalJobsPath setting when present, otherwise a default local "fiscal-jobs"
        // path, and normalizes it to a full path.
        _jobs = Path.GetFullPath(configuration["FiscalJobsPath"] ??
            ProductIdentity.LocalPath("fiscal-jobs"));
    }

    /// <summary>
    /// Wraps the drawer command in a diagnostic trace tied to the request id, returning a dummy
    /// value because the trace is generic.
    /// </summary>
    public Task OpenDrawerAsync(FiscalDrawerRequest request, CancellationToken ct) =>
        TraceAsync("drawer", request.Settings, async () =>
        {
            await OpenDrawerCoreAsync(request, ct);
            return true;
        }, request.Id);

    private async Task OpenDrawerCoreAsync(FiscalDrawerRequest request, CancellationToken ct)
    {
        // An empty id cannot serve as a replay key, so it is rejected before any device access.
        if (request.Id == Guid.Empty)
            throw new ApiException(400, "fiscal_drawer_id",
                "Brak identyfikatora otwarcia szuflady.");
        request.Settings.Validate(true);
        // The ELZAB check runs before the gate is taken, so a missing confirmation fails without
        // waiting for the printer.
        CheckElzabIdle(request.Settings, request.ConfirmElzabIdle);
        await _gate.WaitAsync(ct);
        IFiscalDriver? driver = null;
        try
        {
            using var _ = await ProcessLockAsync(ct);
            // A repeated id is a no-op only if the earlier send completed with equal settings. Any
            // other repeat may already have opened the drawer, so it is refused with 409.
            if (_drawers.TryGetValue(request.Id, out var outcome))
            {
                if (outcome.Settings == request.Settings && outcome.Completed)
                    FiscalDiagnosticLog.Record("replay", "completed");
                else
                    throw new ApiException(409, "fiscal_drawer_uncertain",
                        "Polecenie otwarcia szuflady zostało już wysłane lub zmieniły się ustawienia urządzenia. Sprawdź szufladę przed kolejną próbą.");
            }
            else
            {
                // Caps the table at 1024 entries by evicting one completed entry. For example, at
                // 1024 entries with none completed, the new request gets 429 because uncertain
                // entries are never dropped.
                if (_drawers.Count >= 1024)
                {
                    var settled = _drawers.FirstOrDefault(pair => pair.Value.Completed);
                    if (settled.Key != Guid.Empty)
                        _drawers.Remove(settled.Key);
                    else
                        throw new ApiException(429, "fiscal_drawer_limit",
                            "Wiele operacji szuflady ma niepotwierdzony wynik. Sprawdź urządzenie, a następnie uruchom program ponownie.");
                }
                // Takes ownership of the retained driver when settings match. With different
                // settings, the old connection is closed and a new driver is created on the next
                // line.
                if (_retainedSettings == request.Settings)
                {
                    driver = _retained;
                    _retained = null;
                    _retainedSettings = null;
                }
                else
                    await DisconnectRetainedAsync();
                driver ??= _factory.Create(request.Settings.Protocol);
                // A driver without drawer support falls through to the finally block, which
                // disposes it.
                if (driver is not IFiscalDrawerDriver drawer)
                    throw new ApiException(422, "fiscal_drawer_driver",
                        "Sterownik nie obsługuje otwierania szuflady.");
                // This is the last cancellation point. After the id is recorded, the send runs to
                // completion because the driver call takes no token.
                ct.ThrowIfCancellationRequested();
                // The entry is stored as not completed before sending, so a failure mid-send
                // leaves the id marked uncertain for later retries.
                _drawers.Add(request.Id, (request.Settings, false));
                await drawer.OpenDrawerAsync(request.Settings);
                _drawers[request.Id] = (request.Settings, true);
                if (!request.Settings.AutoDisconnect)
                {
                    // Hands the driver to the retained slot, and clearing the local variable keeps
                    // the finally block from disposing it.
                    _retained = driver;
                    _retainedSettings = request.Settings;
                    driver = null;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or SocketException)
        {
            // Connection errors leave the id unconfirmed, so the message asks the user to check
            // the drawer before retrying.
            throw new ApiException(422, "fiscal_drawer_connection",
                "Nie potwierdzono otwarcia szuflady. Sprawdź połączenie i stan urządzenia przed kolejną próbą.",
                exception);
        }
        finally
        {
            // The nested finally releases the gate even when disposing the driver throws.
            try
            {
                if (driver is not null)
                    await driver.DisposeAsync();
            }
            finally
            {
                _gate.Release();
            }
        }
    }

    public Task<FiscalConnectionInfo> TestConnectionAsync(
        FiscalConnectionRequest request,
        CancellationToken ct) => TraceAsync("test_connection", request?.Settings, () =>
        TestConnectionCoreAsync(request, ct));

    private async Task<FiscalConnectionInfo> TestConnectionCoreAsync(
        FiscalConnectionRequest request,
        CancellationToken ct)
    {
        // A null request or null settings gets a 400 instead of a null dereference.
        if (request?.Settings is null)
            throw new ApiException(400, "device_settings", "Podaj ustawienia drukarki.");
        var settings = request.Settings;
        CheckElzabIdle(settings, request.ConfirmElzabIdle);
        settings.Validate(true);
        await _gate.WaitAsync(ct);
        using var measure = OperationTrace.Measure("fiscal.connection");
        try
        {
            using var _ = await ProcessLockAsync(ct);
            // A connection test always uses a fresh driver, so any retained connection is closed
            // first and the test driver is disposed afterwards.
            await DisconnectRetainedAsync();
            IFiscalDriver driver = _factory.Create(settings.Protocol);
            try
            {
                var outcome = await driver.ConnectAsync(settings);
                FiscalDiagnosticLog.Connection(outcome);
                return outcome;
            }
            finally
            {
                if (driver is not null) await driver.DisposeAsync();
            }
        }
        catch (Exception exception) when (
            exception is IOException or SocketException or OperationCanceledException)
        {
            throw new ApiException(422, "fiscal_connection",
                "Drukarka nie odpowiedziała w wymaganym czasie. Sprawdź port, protokół i połączenie.",
                exception);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Runs discovery under a diagnostic trace with no device settings attached.
    /// </summary>
    internal Task<FiscalDiscoveryResult> DiscoverAsync(
        FiscalDiscoveryRequest request,
        IReadOnlyList<int> ports,
        int configuredScalePort,
        CancellationToken ct) =>
        TraceAsync("discovery", null, () =>
            DiscoverCoreAsync(request, ports, configuredScalePort, ct));

    public async Task<IReadOnlyList<FiscalJob>> PendingAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Returns only jobs whose outcome is still unresolved. The read happens under the gate
            // but without the process lock.
            return ReadJobs().Where(x => x.State is "sending" or "attention").ToArray();
        }
        finally { _gate.Release(); }
    }

    public Task<FiscalJob> PrintTestAsync(FiscalTestRequest request, CancellationToken ct) =>
        TraceAsync("test_receipt", request?.Settings, () =>
        PrintTestCoreAsync(request, ct), request?.JobId);

    private async Task<FiscalJob> PrintTestCoreAsync(
        FiscalTestRequest request,
        CancellationToken ct)
    {
        // The VAT rate must lie between 0 and 100 with at most two decimals. For example, 23.5
        // gives 2350 after scaling, which equals its truncation and passes, while 23.456 gives
        // 2345.6, which does not equal 2345 and is rejected.
        if (request?.Settings is null || request.JobId == Guid.Empty ||
            request.VatRate is < 0 or > 100 ||
            request.VatRate * 100m != decimal.Truncate(request.VatRate * 100m))
            throw new ApiException(400, "fiscal_test",
                "Podaj identyfikator operacji i poprawną stawkę VAT (maksymalnie 2 miejsca dziesiętne).");
        request.Settings.Validate(true);
        await _gate.WaitAsync(ct);
        // Records the fixed 0.01 PLN total and the chosen rate before the test print starts.
        FiscalDiagnosticLog.Record("test_amount",
            FormattableString.Invariant($"total=0.01 PLN; vat={request.VatRate}"));
        using var measure = OperationTrace.Measure("fiscal.test_receipt");
        FiscalJob? job = null;
        IFiscalDriver? driver = null;
        try
        {
            using var _ = await ProcessLockAsync(ct);
            var jobs = ReadJobs();
            var existing = jobs.FirstOrDefault(x => x.Id == request.JobId);
            // A completed job with the same id is returned as a replay. Any other existing state
            // means the earlier outcome is unknown, so printing again is refused.
            if (existing is not null)
            {
                if (existing.State is "completed")
                {
                    FiscalDiagnosticLog.Record("replay", "completed");
                    return existing;
                }

                throw Attention();
            }

            // Any unresolved job blocks a new test print until it is acknowledged.
            if (jobs.Any(x => x.State is "sending" or "attention")) throw Attention();
            // The ELZAB confirmation is checked only after the journal, so replaying a completed
            // job does not need it.
            CheckElzabIdle(request.Settings, request.ConfirmElzabIdle);
            if (_retainedSettings == request.Settings)
            {
                driver = _retained;
                _retained = null;
                _retainedSettings = null;
            }
            else
                await DisconnectRetainedAsync();
            driver ??= _factory.Create(request.Settings.Protocol);
            var connection = await driver.ConnectAsync(request.Settings);
            FiscalDiagnosticLog.Connection(connection);
            // Checks the rate against the rates reported on connect. Until the job is created,
            // failures propagate as they are and leave no journal entry.
            if (!connection.VatRates.Contains(request.VatRate))
                throw new ApiException(400, "fiscal_vat",
                    "Drukarka nie ma zaprogramowanej wybranej stawki VAT. Ustaw stawkę zgodną z drukarką.");
            ct.ThrowIfCancellationRequested();
            // The "sending" record is written before the print command. If the process dies
            // mid-print, the journal still shows an unresolved job.
            job = new FiscalJob(request.JobId, "sending", request.Settings.Protocol,
                request.Settings.Endpoint, DateTimeOffset.UtcNow, null);
            await SaveAsync(job);
            FiscalDiagnosticLog.Record("journal", "sending");
            var receipt = await driver.PrintTestAsync(
                request.Settings, request.VatRate);
            job = job with { State = "completed", ReceiptNumber = receipt };
            await SaveAsync(job);
            FiscalDiagnosticLog.Record("journal", "completed");
            if (!request.Settings.AutoDisconnect)
            {
                _retained = driver;
                _retainedSettings = request.Settings;
                driver = null;
            }

            return job;
        }
        catch (Exception exception) when (job is not null)
        {
            FiscalDiagnosticLog.Failure("uncertain", exception);
            _errors.RecordException(exception, "fiscal", "test_receipt",
                "fiscal_uncertain");
            try { await SaveAsync(job with { State = "attention" }); }
            catch (Exception saveException)
            {
                FiscalDiagnosticLog.Failure("journal_write", saveException);
                _errors.RecordException(saveException, "fiscal", "journal", "fiscal_journal");
            }
            throw Attention();
        }
        finally
        {
            try
            {
                // Dispose failures are logged, not thrown, so they cannot replace the result or
                // the original exception.
                if (driver is not null)
                    try { await driver.DisposeAsync(); }
                    catch (Exception exception)
                    {
                        FiscalDiagnosticLog.Failure("disconnect", exception);
                        _errors.RecordException(exception, "fiscal", "disconnect", "fiscal_disconnect");
                    }
            }
            finally
            {
                _gate.Release();
            }
        }
    }

    public Task AcknowledgeAsync(Guid id, CancellationToken ct) =>
        TraceAsync("acknowledge", null, async () =>
        {
            await AcknowledgeCoreAsync(id, ct);
            return true;
        }, id);

    private async Task AcknowledgeCoreAsync(Guid id, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            using var _ = await ProcessLockAsync(ct);
            // Only a job in "sending" or "attention" can be acknowledged. Acknowledging moves it
            // out of the pending set, which unblocks new prints and sales.
            var job = (ReadJobs().FirstOrDefault(x =>
                       x.Id == id && x.State is "sending" or "attention")) ?? throw new ApiException(404, "fiscal_job",
                          "Nie znaleziono operacji wymagającej sprawdzenia.");
            await SaveAsync(job with { State = "acknowledged" });
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Lets sale code run its own action inside the same diagnostic trace as the other fiscal
    /// operations.
    /// </summary>
    internal Task<string?> TraceSaleAsync(
        DevicePreferenceValue settings, Func<Task<string?>> action) =>
        TraceAsync("fiscal_sale", settings, action);

    internal static ApiException UnsupportedSaleProtocol(
        DevicePreferenceValue settings, string? context = null)
    {
        // Maps known protocol ids to display names and passes unknown ids through. For example,
        // "posnet" with endpoint "COM3" shows as "POSNET (COM3)", and an empty endpoint shows the
        // name alone.
        var protocol = settings.Protocol switch
        {
            "posnet" => "POSNET",
            "elzab" => "ELZAB",
            "thermal" => "Thermal",
            "novitus-xml" => "Novitus XML",
            _ => settings.Protocol,
        };
        var current = string.IsNullOrEmpty(settings.Endpoint)
            ? protocol
            : $"{protocol} ({settings.Endpoint})";
        var message = $"Ustawiono protokół {current}. Fiskalizacja dokumentów przez ten protokół jest niedostępna w tej wersji programu. Polecenie wydruku nie zostało wysłane.";
        // The optional context is appended after the standard message.
        return new ApiException(422, "source_fiscal_protocol",
            context is null ? message : $"{message} {context}");
    }

    internal async Task<string?> TransmitSaleAsync(
        DevicePreferenceValue settings,
        FiscalSale sale,
        string marker,
        bool recover,
        Func<Task> reserve,
        CancellationToken ct,
        bool confirmElzabIdle = false)
    {
        settings.Validate(true);
        // Recovery skips the ELZAB confirmation and the pending-job check, because it only reads
        // back a confirmation for an earlier sale.
        if (!recover)
            CheckElzabIdle(settings, confirmElzabIdle);
        FiscalDiagnosticLog.Record("sale",
            FormattableString.Invariant($"kind={(sale.Invoice ? "invoice" : "receipt")}; lines={sale.Lines.Count}; recover={recover}"));
        await _gate.WaitAsync(ct);
        try
        {
            using var _ = await ProcessLockAsync(ct);
            // Sales never reuse a retained driver. The retained connection is closed, and a new
            // driver is created and disposed for each call.
            await DisconnectRetainedAsync();
            if (!recover &&
                ReadJobs().Any(job => job.State is "sending" or "attention"))
                throw Attention();
            var driver = _factory.Create(settings.Protocol);
            try
            {
                if (driver is not IFiscalSaleDriver sales)
                    throw UnsupportedSaleProtocol(settings);
                // In recovery, the confirmation for the marker is read back. Otherwise the sale is
                // printed, with the reserve callback passed to the driver. A null outcome means no
                // confirmation was obtained.
                var outcome = recover
                    ? await sales.ReadSaleConfirmationAsync(settings, sale, marker)
                    : await sales.PrintSaleAsync(
                        settings, sale, marker, reserve);
                FiscalDiagnosticLog.Record("confirmation",
                    outcome is null ? "missing" : "received");
                return outcome;
            }
            finally
            {
                if (driver is not null)
                    await driver.DisposeAsync();
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Each job is written atomically to "&lt;id in N format&gt;.json". The write takes no
    /// cancellation token, so a state change is not abandoned partway.
    /// </summary>
    private Task SaveAsync(FiscalJob job) =>
        AtomicJson.WriteAsync(Path.Combine(_jobs, $"{job.Id:N}.json"), job, CancellationToken.None);

    private FiscalJob[] ReadJobs()
    {
        try
        {
            // A missing directory means no jobs have been recorded yet.
            if (!Directory.Exists(_jobs)) return [];
            var paths = Directory.GetFiles(_jobs, "*.json");
            // More than 10,000 files, or any file over 4096 bytes, is treated as a corrupt journal
            // rather than read.
            if (paths.Length > 10_000) throw new JsonException();
            return paths.Select(path =>
            {
                if (new FileInfo(path).Length > 4096) throw new JsonException();
                var job = JsonSerializer.Deserialize<FiscalJob>(
                    File.ReadAllText(path), DeviceSettings.JsonOptions) ?? throw new JsonException();
                // Each record must have a non-empty id that matches its file name, a fiscal
                // protocol, an endpoint and one of the four known states.
                if (job.Id == Guid.Empty || !DevicePreferenceValue.IsFiscalProtocol(job.Protocol) ||
                    job.Endpoint is null ||
                    Path.GetFileNameWithoutExtension(path) != job.Id.ToString("N") ||
                    job.State is not ("sending" or "attention" or "completed" or "acknowledged"))
                    throw new JsonException();
                // The endpoint is parsed only to validate it. A parse failure raises an
                // ApiException, which the handler below turns into an unreadable-journal error.
                FiscalEndpoint.Parse(job.Endpoint);
                return job;
            }).ToArray();
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or JsonException or ApiException)
        {
            // A single bad file makes the whole journal unreadable, which blocks printing until
            // the files are checked.
            throw new ApiException(422, "fiscal_journal_read",
                "Dziennik wydruków fiskalnych jest nieczytelny. Sprawdź pliki przed kolejnym wydrukiem.");
        }
    }

    private static ApiException Attention() => new(409, "fiscal_attention",
        "Wynik operacji fiskalnej wymaga sprawdzenia na drukarce. Nie ponawiaj wydruku. Sprawdź wydruk i stan otwartego paragonu, a następnie potwierdź sprawdzenie w Ustawienia → Urządzenia.");

    private static void CheckElzabIdle(DevicePreferenceValue value, bool confirmed)
    {
        // Only ELZAB needs the confirmation, because initializing its library may cancel an open
        // receipt.
        if (value.Protocol == "elzab" && !confirmed)
            throw new ApiException(400, "elzab_idle_confirmation",
                "Przed połączeniem potwierdź, że ELZAB nie ma otwartego paragonu. Inicjalizacja biblioteki może go anulować.");
    }

    /// <summary>
    /// The retained settings are read for tracing before the gate is taken.
    /// </summary>
    public Task DisconnectAsync(CancellationToken ct) =>
        TraceAsync("disconnect", _retainedSettings, async () =>
        {
            await DisconnectCoreAsync(ct);
            return true;
        });

    private async Task DisconnectCoreAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await DisconnectRetainedAsync();
        }
        finally { _gate.Release(); }
    }

    private async Task DisconnectRetainedAsync()
    {
        // Both fields are cleared before disposal, so a failing dispose cannot leave a stale
        // driver to be reused.
        var driver = _retained;
        _retained = null;
        _retainedSettings = null;
        if (driver is not null) await driver.DisposeAsync();
    }

    private Task<T> TraceAsync<T>(
        string operation,
        DevicePreferenceValue? settings,
        Func<Task<T>> action,
        Guid? job = null)
    {
        // Without a diagnostic log, the action runs directly with no tracing.
        return _diagnostics is null ? action() :
            _diagnostics.TrackAsync(operation, settings, action, job);
    }

    private async Task<FileStream> ProcessLockAsync(CancellationToken ct)
    {
        // The directory is created here because the lock file lives inside it.
        Directory.CreateDirectory(_jobs);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Holding this exclusive handle is the cross-process lock, and disposing the
                // stream releases it.
                return new FileStream(Path.Combine(_jobs, ".printer.lock"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (watch.Elapsed < TimeSpan.FromSeconds(5))
            {
                await Task.Delay(50, ct);
            }
            catch (IOException)
            {
                throw new ApiException(409, "fiscal_busy",
                    "Inny proces Asystenta używa drukarki. Zaczekaj na zakończenie jego operacji.");
            }
        }
    }

    /// <summary>
    /// Disposal goes through DisconnectAsync, so it waits for any running operation to release the
    /// gate before closing the retained driver.
    /// </summary>
    public async ValueTask DisposeAsync() => await DisconnectAsync(CancellationToken.None);
}
