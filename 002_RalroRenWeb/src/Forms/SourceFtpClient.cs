/*
 * Turns raw SendToFTP script arguments into a validated Call, picks where the file's bytes come
 * from, and uploads them once over FTP. Arguments checks and normalizes the values, and any
 * rejection is raised as a 422 error whose code starts with "source_ftp_". Input returns a
 * deferred stream factory backed by exported text, per-operation input or a local file. Send opens
 * that stream, connects, enters the directory and uploads with overwrite, reporting each outcome
 * as a "true" or "false" reply instead of throwing. Shared is built with the constructor defaults:
 * no loopback restriction and a default FluentFTP client.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
using FluentFtp = FluentFTP;

namespace RalroRen.Web.Forms;

// Validates SendToFTP arguments and opens the file that is sent over FTP.
internal sealed class SourceFtpClient
{
    /// <summary>
    /// When set, Send refuses any host that is not a literal loopback IP address.
    /// </summary>
    private bool LoopbackOnly;
    /// <summary>
    /// Optional source of the FTP client for a call; when null, Send builds an AsyncFtpClient from
    /// the call's host, user, password and port.
    /// </summary>
    private Func<Call, FluentFtp.AsyncFtpClient>? ClientFactory;

    public SourceFtpClient(bool loopbackOnly = false,
        Func<Call, FluentFtp.AsyncFtpClient>? clientFactory = null)
    {
        LoopbackOnly = loopbackOnly;
        ClientFactory = clientFactory;
    }
    internal static Call Arguments(IReadOnlyList<object?> args)
    {
        static string Text(object? value) =>
            PascalDatabaseHost.Text(value);
        // At least five arguments are required, and anything after the sixth is ignored.
        if (args.Count < 5) throw Failure("arguments",
            "SendToFTP wymaga pliku, katalogu zdalnego, serwera, loginu i hasła; opcjonalnie portu.");
        var file = Text(args[0]);
        var directory = Text(args[1]).Replace('\\', '/');
        var host = Text(args[2]);
        var user = Text(args[3]);
        var password = Text(args[4]);
        // A missing or unparsable port falls back to 21, but a parsed out-of-range value is kept
        // so the server check can reject it: "abc" gives 21, while "0" gives 0 and fails.
        var port = args.Count > 5 && int.TryParse(Text(args[5]),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed : 21;
        if (string.IsNullOrWhiteSpace(file) || file.Length > 32767 ||
            file.Any(char.IsControl))
            throw Failure("file", "SendToFTP: wybierz poprawny plik źródłowy.");
        // Backslashes are already converted, so "a\..\b" becomes "a/../b" and is rejected here. An
        // empty directory passes.
        if (directory.Length > 2048 || directory.Any(char.IsControl) ||
            directory.Split('/').Any(part => part is "." or ".."))
            throw Failure("directory",
                "SendToFTP: nieprawidłowy katalog zdalny.");
        if (host.Length is 0 or > 253 ||
            host.Any(char.IsControl) || Uri.CheckHostName(host) == UriHostNameType.Unknown ||
            host.Contains("://", StringComparison.Ordinal) ||
            port is < 1 or > 65535)
            throw Failure("server", "SendToFTP: podaj nazwę serwera i port od 1 do 65535.");
        if (user.Length > 256 || password.Length > 4096 ||
            user.Any(char.IsControl) || password.Any(char.IsControl))
            throw Failure("credentials",
                "SendToFTP: nieprawidłowy login lub hasło serwera.");
        // Empty segments are dropped and the result is made absolute: "dir//sub/" becomes
        // "/dir/sub", and "" becomes "/".
        directory =
            "/" + string.Join('/', directory.Split('/', StringSplitOptions.RemoveEmptyEntries));
        return new(file, directory, host, user, password, port);
    }
    /// <summary>
    /// Exported and source-input bytes are read now, so a missing file fails at this call. A local
    /// file is checked and opened only when the factory runs. Each factory call returns a new
    /// read-only stream.
    /// </summary>
    internal static Func<Stream> Input(
        PascalExecutionContext context, string path,
        Func<string, byte[]?>? readInput,
        CancellationToken ct)
    {
        if (SourceTextExports.Known(context, path))
        { var bytes = SourceTextExports.Read(context, path) ?? throw Failure(
            "file", "SendToFTP: plik źródłowy został usunięty."); return () => new MemoryStream(bytes, false); }
        // Paths under "source-input/" (any case, either slash) are served only through readInput.
        // A null delegate or a null result raises file_scope.
        if (path.Replace('\\', '/').StartsWith("source-input/",
            StringComparison.OrdinalIgnoreCase))
        { var bytes = readInput?.Invoke(path)
            ?? throw Failure("file_scope",
                "SendToFTP: plik wejściowy nie należy do bieżącej operacji."); return () => new MemoryStream(bytes, false); }
        // A local file is opened lazily for sequential, asynchronous reading. If it is missing,
        // the factory throws a 422 error, which Send does not catch.
        return () => SourceLocalDirectories.FileExists(path, ct)
            ? new FileStream(Path.GetFullPath(path), FileMode.Open,
                FileAccess.Read, FileShare.Read, 64 * 1024,
                FileOptions.SequentialScan | FileOptions.Asynchronous)
            : throw Failure("file", "SendToFTP: plik źródłowy nie istnieje lub jest niedostępny.");
    }

    internal static ApiException Failure(string code, string message) =>
        new(422, "source_ftp_" + code,
            message);

    internal static SourceFtpClient Shared { get; } = new();

    /// <summary>
    /// Uploads the file under its own name into the remote directory. The reply is "true" when the
    /// server confirmed the write, otherwise "false" with the reason as its warning; the upload is
    /// never repeated, since a repeat could duplicate a partial file.
    /// </summary>
    internal async Task<SourceHttpClient.Reply> Send(Call call, Func<Stream> input, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // In loopback-only mode the host must be a literal loopback IP address.
        if (LoopbackOnly && (!System.Net.IPAddress.TryParse(call.Host, out var ip) || !System.Net.IPAddress.IsLoopback(ip)))
            throw Failure("test_scope", "SendToFTP: test wymaga serwera loopback.");
        // One 40-second budget, linked to the caller's token, covers connect, directory change,
        // upload and disconnect.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(40));
        // Only the last path segment is used as the remote name: "C:\docs\a.txt" gives "a.txt". A
        // trailing slash gives an empty name, which returns a failed reply.
        var name = Path.GetFileName(call.File.Replace('\\', '/'));
        // The phase is updated before each step so the catch below can name the step that failed.
        // Failures before the connect phase are reported as a file problem.
        var phase = "plik";
        static SourceHttpClient.Reply Failed(string reason) => new("false", "SendToFTP: " + reason);
        try
        {
            using var source = input();
            if (!source.CanRead || name.Length == 0) return Failed("plik źródłowy jest niedostępny.");
            // The client is created only after the source stream is known to be readable.
            using var client = ClientFactory?.Invoke(call) ?? new FluentFtp.AsyncFtpClient(call.Host, call.User, call.Password, call.Port);
            client.Config.ConnectTimeout = 10000; client.Config.ReadTimeout = 15000;
            client.Config.DataConnectionConnectTimeout = 10000; client.Config.DataConnectionReadTimeout = 15000;
            // Retries are disabled so a partial upload is never repeated.
            client.Config.DataConnectionWriteTimeout = 15000; client.Config.RetryAttempts = 0;
            client.Config.DataConnectionType = FluentFtp.FtpDataConnectionType.PASV;
            client.Config.UploadDataType = FluentFtp.FtpDataType.Binary;
            phase = "połączenie"; await client.Connect(deadline.Token);
            phase = "katalog"; await client.SetWorkingDirectory(call.Directory, deadline.Token);
            phase = "zapis";
            var status = await client.UploadStream(source, name, FluentFtp.FtpRemoteExists.Overwrite, false, null, deadline.Token);
            if (status != FluentFtp.FtpStatus.Success) return Failed("serwer nie potwierdził zapisu pliku. Wysyłania nie ponowiono.");
            // Disconnect errors are ignored because the server has already confirmed the write.
            try { await client.Disconnect(deadline.Token); }
            catch (Exception ex) when (ex is FluentFtp.Exceptions.FtpException or IOException or OperationCanceledException) { }
            // If the caller cancelled after the upload, cancellation propagates instead of a
            // "true" reply.
            ct.ThrowIfCancellationRequested();
            return new("true");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter separates the expiry of the 40-second budget from caller cancellation,
            // which propagates unchanged.
            return Failed("przekroczono limit 40 sekund. Wynik zapisu może być nieznany; wysyłania nie ponowiono.");
        }
        catch (FluentFtp.Exceptions.FtpAuthenticationException) { return Failed("serwer odrzucił login lub hasło FTP."); }
        catch (Exception ex) when (ex is FluentFtp.Exceptions.FtpException or IOException or System.Net.Sockets.SocketException or UnauthorizedAccessException)
        {
            // The "połączenie" phase has no case of its own and falls to the connection message.
            return Failed(phase switch
            {
                "plik" => "nie można odczytać pliku źródłowego.",
                "katalog" => "nie można wejść do wskazanego katalogu FTP. Katalog nie został utworzony automatycznie.",
                "zapis" => "nie udało się zapisać pliku na serwerze; wysyłania nie ponowiono.",
                _ => "nie można nawiązać połączenia FTP. Sprawdź serwer i port."
            });
        }
    }

    internal sealed record Call(string File, string Directory, string Host,
        string User, string Password, int Port)
    {
        /// <summary>
        /// The SHA-256 of the record's JSON, password included, as uppercase hex. Equal calls give
        /// the same 64-character value.
        /// </summary>
        internal string Fingerprint =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                JsonSerializer.Serialize(this))));
        /// <summary>
        /// Replaces the record's generated ToString so printing a call shows no field values.
        /// </summary>
        public override string ToString() =>
            "SourceFtpCall { credentials and paths hidden }";
    }
}
