using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using MySqlConnector;
using RalroRen.Web.Database;

namespace RalroRen.Desktop;

/// <summary>
/// The program's private MariaDB server: one mariadbd process of a prepared runtime, listening on
/// 127.0.0.1 only, with its data under DataRoot\data and its settings in my.ini beside the data.
/// The root account of the private server has no password and is reachable from loopback only.
/// </summary>
internal sealed class EmbeddedDatabase : IAsyncDisposable
{
    private const string Host = "127.0.0.1";
    private readonly MariaDbPrepared? _runtime;
    private readonly string _dataLocation;
    private readonly int _port;
    /// <summary>
    /// Guards _process, _ready, _changing, _recoveryPipe and _version, which are read and written
    /// from different tasks.
    /// </summary>
    private readonly object _gate = new();
    private Process? _process;
    private bool _ready;
    private bool _changing;
    private string? _recoveryPipe;
    private string _version;

    internal EmbeddedDatabase(MariaDbPrepared? runtime, string dataRoot, int port)
    {
        _runtime = runtime;
        // Made absolute because the server runs with the runtime directory as its working
        // directory, where a relative data path would resolve differently.
        _dataLocation = Path.Combine(Path.GetFullPath(dataRoot), "data");
        _port = port;
        _version = runtime?.Version ?? "";
    }

    /// <summary>True when a runtime with its server program is present.</summary>
    internal bool Available => _runtime is not null && File.Exists(ServerPath(_runtime));

    /// <summary>
    /// Null when no process was started or it has exited. HasExited can throw
    /// InvalidOperationException, which also reads as null.
    /// </summary>
    internal int? ProcessId
    {
        get
        {
            lock (_gate)
                try { return _process is { HasExited: false } process ? process.Id : null; }
                catch (InvalidOperationException) { return null; }
        }
    }

    /// <summary>
    /// Throws InvalidOperationException while the service is being started, stopped or recovered.
    /// </summary>
    internal EmbeddedDatabaseStatus Status
    {
        get
        {
            lock (_gate)
            {
                if (_changing) throw new InvalidOperationException("Trwa zmiana stanu prywatnej bazy.");
                return new EmbeddedDatabaseStatus(Available, _ready, Host, _port, _version, _dataLocation)
                {
                    RecoveryPipe = _recoveryPipe
                };
            }
        }
    }

    /// <summary>
    /// Keeps the default port when the default data folder was last run on it, so connections saved
    /// for that server still work; otherwise the session port is used.
    /// </summary>
    internal static int PreserveDefaultPort(string defaultDataRoot, int defaultPort, int sessionPort) =>
        SavedPort(Path.Combine(defaultDataRoot, "data")) == defaultPort ? defaultPort : sessionPort;

    internal Task StartAsync(CancellationToken ct, Action<string, int?>? progress = null) =>
        StartCoreAsync(false, ct, progress);

    /// <summary>The server answers a query, or ApiException 503.</summary>
    internal async Task VerifyServerAsync(CancellationToken ct)
    {
        string version;
        try { version = await QueryVersionAsync(ct); }
        catch (Exception error) when (error is MySqlException or InvalidOperationException or IOException)
        {
            // A failed check marks the server not ready, so Status reports it until a later check
            // succeeds.
            lock (_gate) _ready = false;
            throw Unavailable();
        }
        lock (_gate)
        {
            _version = version;
            _ready = true;
        }
    }

    /// <summary>The root connection to one g5_ database of the private server.</summary>
    internal DbConnectionRequest Connection(string database)
    {
        // \A and \z anchor the whole string, so no trailing newline slips through. The name is
        // "g5_" plus 1 to 60 letters, digits or underscores, at most 63 characters.
        if (!Regex.IsMatch(database, @"\Ag5_[A-Za-z0-9_]{1,60}\z"))
            throw new ApiException(400, "embedded_database_name", "Nieprawidłowa nazwa bazy prywatnego serwera.");
        return new DbConnectionRequest(Host, _port, database, "root", "", "None");
    }

    /// <summary>
    /// Starts (running) or stops the server. Before anything changes, a session connected to this
    /// server is closed and the caller's changing step runs. Recovery starts InnoDB in forced
    /// recovery without networking, reachable only through a local named pipe.
    /// </summary>
    internal async Task<EmbeddedDatabaseStatus> ChangeServiceAsync(
        DatabaseSession database,
        bool running,
        Func<CancellationToken, Task> changing,
        CancellationToken ct,
        bool recover = false)
    {
        var status = await database.GetStatusAsync(ct);
        // The session is closed only when it points at this server's host and port; a session on
        // another server is left alone.
        if (status.Connection is { } connection && connection.Host == Host && connection.Port == _port)
            await database.DisconnectAsync(ct);
        // The caller's step runs while the server is still up, and only then is the server stopped
        // and, if requested, started again.
        await changing(ct);
        await StopAsync();
        if (running) await StartCoreAsync(recover, ct, null);
        return Status;
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    private async Task StartCoreAsync(bool recover, CancellationToken ct, Action<string, int?>? progress)
    {
        if (_runtime is null || !Available)
            throw new ApiException(503, "embedded_unavailable", "Prywatny serwer MariaDB nie jest zainstalowany.");
        // A running, answering server makes a plain start a no-op. A recovery start always
        // continues.
        if (ProcessId is not null && _ready && !recover) return;
        lock (_gate) _changing = true;
        try
        {
            // A data folder without the "mysql" system schema is initialized once by
            // mariadb-install-db before the first start.
            if (!Directory.Exists(Path.Combine(_dataLocation, "mysql")))
            {
                progress?.Invoke("Przygotowywanie plików prywatnej bazy…", null);
                Directory.CreateDirectory(_dataLocation);
                await RunToEndAsync(Tool(_runtime, "mariadb-install-db"), ["--datadir=" + _dataLocation], ct);
            }
            // The process id makes the pipe name differ between two running copies of the program.
            var pipe = recover ? "ralroren-recovery-" + Environment.ProcessId.ToString(CultureInfo.InvariantCulture) : null;
            // Written before every start, so the server reads the current port.
            WriteSettings();
            var start = new ProcessStartInfo(ServerPath(_runtime))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = _runtime.Directory
            };
            start.ArgumentList.Add("--defaults-file=" + SettingsPath(_dataLocation));
            if (pipe is not null)
            {
                // Recovery mode opens no TCP port; ConnectionString switches to the pipe once
                // _recoveryPipe is set.
                start.ArgumentList.Add("--innodb-force-recovery=1");
                start.ArgumentList.Add("--skip-networking");
                start.ArgumentList.Add("--enable-named-pipe");
                start.ArgumentList.Add("--socket=" + pipe);
            }
            var process = Process.Start(start)
                ?? throw new ApiException(503, "embedded_start_failed", "Windows nie uruchomił prywatnego serwera MariaDB.");
            // The switch of processes is over; while the server comes up, its status reads as not
            // ready.
            lock (_gate)
            {
                // _changing is cleared here, before the wait, so Status can be read during
                // start-up and shows the server as not ready.
                _process = process;
                _recoveryPipe = pipe;
                _ready = false;
                _changing = false;
            }
            progress?.Invoke("Uruchamianie MariaDB…", null);
            // The server is ready once it answers a query; it gets 60 seconds, and a process that
            // ends before then failed to start.
            var deadline = Stopwatch.StartNew();
            // The deadline is checked only after a failed attempt, and each attempt may take up to
            // the 5-second connect timeout, so the wait can run a little past 60 seconds.
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                if (process.HasExited)
                    throw new ApiException(503, "embedded_start_failed",
                        "Prywatny serwer MariaDB zakończył pracę podczas uruchamiania. Sprawdź dziennik w folderze danych.");
                try
                {
                    var version = await QueryVersionAsync(ct);
                    lock (_gate)
                    {
                        _version = version;
                        _ready = true;
                    }
                    return;
                }
                catch (MySqlException) when (deadline.Elapsed < TimeSpan.FromSeconds(60))
                {
                    await Task.Delay(500, ct);
                }
                catch (MySqlException)
                {
                    throw Unavailable();
                }
            }
        }
        catch
        {
            // Any failure, cancellation included, stops the new process, so a half-started server
            // does not stay behind.
            await StopProcessAsync();
            throw;
        }
        finally
        {
            lock (_gate) _changing = false;
        }
    }

    private async Task StopAsync()
    {
        // While the server stops, Status throws instead of reporting a half-changed state.
        lock (_gate) _changing = true;
        try { await StopProcessAsync(); }
        finally { lock (_gate) _changing = false; }
    }

    /// <summary>
    /// Asks the server to shut down cleanly and waits 30 seconds before the process is killed.
    /// </summary>
    private async Task StopProcessAsync()
    {
        Process? process;
        lock (_gate)
        {
            // _process is taken and cleared under the lock, so a second stop finds null and
            // returns at once.
            process = _process;
            _process = null;
            _ready = false;
        }
        if (process is null) return;
        try
        {
            if (process.HasExited) return;
            try
            {
                // Goes through the current connection string, so in recovery the shutdown is sent
                // over the pipe. Connect and command share 10 seconds, and a failure only leads on
                // to the wait below.
                await using var connection = new MySqlConnection(ConnectionString());
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await connection.OpenAsync(timeout.Token);
                await using var command = new MySqlCommand("SHUTDOWN", connection);
                await command.ExecuteNonQueryAsync(timeout.Token);
            }
            catch (Exception error) when (error is MySqlException or OperationCanceledException or InvalidOperationException) { }
            using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // After 30 seconds the process and its child processes are killed.
            try { await process.WaitForExitAsync(wait.Token); }
            catch (OperationCanceledException) { process.Kill(true); }
        }
        finally
        {
            // The pipe is cleared only after the process is gone, so the shutdown above still used
            // it.
            lock (_gate) _recoveryPipe = null;
            process.Dispose();
        }
    }

    private async Task<string> QueryVersionAsync(CancellationToken ct)
    {
        await using var connection = new MySqlConnection(ConnectionString());
        await connection.OpenAsync(ct);
        await using var command = new MySqlCommand("SELECT VERSION()", connection);
        // A null result becomes an empty version.
        var version = Convert.ToString(await command.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture) ?? "";
        // "11.4.5-MariaDB" shows as 11.4.5.
        var dash = version.IndexOf('-');
        // A version without a dash, or one starting with a dash, is kept whole.
        return dash > 0 ? version[..dash] : version;
    }

    private string ConnectionString()
    {
        var builder = new MySqlConnectionStringBuilder
        {
            UserID = "root",
            Password = "",
            SslMode = MySqlSslMode.None,
            ConnectionTimeout = 5,
            Pooling = false
        };
        lock (_gate)
        {
            if (_recoveryPipe is { } pipe)
            {
                builder.ConnectionProtocol = MySqlConnectionProtocol.NamedPipe;
                builder.PipeName = pipe;
            }
            else
            {
                builder.Server = Host;
                builder.Port = (uint)_port;
            }
        }
        return builder.ConnectionString;
    }

    /// <summary>my.ini is written on every start, so it always records the port last used.</summary>
    private void WriteSettings() => File.WriteAllText(SettingsPath(_dataLocation), string.Join(Environment.NewLine,
        "[mysqld]",
        "datadir=" + _dataLocation.Replace('\\', '/'),
        "port=" + _port.ToString(CultureInfo.InvariantCulture),
        "bind-address=" + Host,
        "character-set-server=utf8mb4",
        "collation-server=utf8mb4_polish_ci",
        "") );

    private static int? SavedPort(string dataLocation)
    {
        try
        {
            var settings = SettingsPath(dataLocation);
            if (!File.Exists(settings)) return null;
            foreach (var line in File.ReadLines(settings))
            {
                // The split takes at most two parts, so only the first '=' separates name from
                // value. NumberStyles.None rejects signs, so a value such as "-1" is not read as a
                // port. The first valid port line wins.
                var parts = line.Split('=', 2, StringSplitOptions.TrimEntries);
                if (parts.Length == 2 && parts[0] == "port" &&
                    int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var port))
                    return port;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        return null;
    }

    private static string SettingsPath(string dataLocation) => Path.Combine(dataLocation, "my.ini");

    private static string ServerPath(MariaDbPrepared runtime) => Tool(runtime, "mariadbd");

    private static string Tool(MariaDbPrepared runtime, string name) =>
        Path.Combine(runtime.Directory, "bin", OperatingSystem.IsWindows() ? name + ".exe" : name);

    private static async Task RunToEndAsync(string program, string[] arguments, CancellationToken ct)
    {
        var start = new ProcessStartInfo(program) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)
            ?? throw new ApiException(503, "embedded_install_failed", "Windows nie uruchomił przygotowania prywatnej bazy.");
        await process.WaitForExitAsync(ct);
        if (process.ExitCode != 0)
            throw new ApiException(503, "embedded_install_failed", "Nie udało się przygotować plików prywatnej bazy MariaDB.");
    }

    private static ApiException Unavailable() =>
        new(503, "embedded_not_ready", "Prywatny serwer MariaDB nie odpowiada. Uruchom go ponownie.");
}
