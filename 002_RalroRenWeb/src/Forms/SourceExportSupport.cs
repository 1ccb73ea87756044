/*
 * Validates eight positional arguments for an Erida FTP import and runs a single
 * request-and-response exchange. The exchange deletes any old SALES2.TXT, uploads request0.txt
 * holding the date range, waits three seconds, then downloads SALES2.TXT into memory under a size
 * cap. Arguments turns raw values into a Call record, and Receive drives the connection with that
 * record under a 40-second deadline linked to the caller's token. Bad arguments throw a 422
 * ApiException. Failures during the exchange instead return a "false" Reply whose Polish reason
 * depends on the step reached.
 */
using System.Data;
using RalroRen.Web.Database;
using System.Buffers;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Net.Mail;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using ExcelDataReader;
using MimeKit;
using MailKit;
namespace RalroRen.Web.Forms;
public sealed record SourceExportTable(string Name, string Columns, bool MultiSelect);
/// <summary>
/// When loopbackOnly is set, Receive accepts only loopback IP literals. When clientFactory is
/// given, it supplies the FTP client instead of one built from the call's host, credentials and
/// port.
/// </summary>
internal sealed class SourceEridaImportClient(bool loopbackOnly = false,
    Func<SourceEridaImportClient.Call, FluentFTP.AsyncFtpClient>? clientFactory = null)
{
    internal sealed record Call(string Host, int Port, string User, string Password,
        string Directory, string File, string From, string To)
    {
        /// <summary>
        /// Hashes the JSON of the eight public positional properties, so identical calls give
        /// identical fingerprints. Fingerprint and Request are internal and are left out of the
        /// serialization.
        /// </summary>
        internal string Fingerprint => "erida-import:" + Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this))));
        /// <summary>
        /// Builds the upload body from four CRLF-terminated lines: From and To with dashes and
        /// colons removed, an empty line, then INFO. The text is encoded through EncodeLegacy as
        /// "ansi".
        /// </summary>
        internal byte[] Request => SourceStringListExports.EncodeLegacy(
            From.Replace("-", "").Replace(":", "") + "\r\n" +
            To.Replace("-", "").Replace(":", "") + "\r\n\r\nINFO\r\n", "ansi", null);
        /// <summary>
        /// Replaces the record's generated ToString so that no field value, the password included,
        /// appears in the text.
        /// </summary>
        public override string ToString() => "SourceEridaImportCall { credentials, paths and dates hidden }";
    }
    internal static Call Arguments(IReadOnlyList<object?> args)
    {
        string S(int p) => PascalDatabaseHost.Text(args[p]);
        // Checked before S is used, so a short list throws this 422 and never an index error.
        if (args.Count != 8)
            throw Failure("arguments", "ImportFromErida wymaga serwera, portu, loginu, hasła, katalogu, pliku i dwóch dat.");
        string host = S(0);
        // An unparsable port falls back to 21. A parsable "0" is kept here and then rejected by
        // the range check below.
        int port = int.TryParse(S(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int p0) ? p0 : 21;
        string user = S(2), password = S(3), directory = S(4), file = S(5), from = S(6), to = S(7);
        if (host.Length is 0 or > 253 || host.Any(char.IsControl) || Uri.CheckHostName(host) == UriHostNameType.Unknown ||
            port is < 1 or > 65535)
            throw Failure("server", "Import Erida: podaj poprawny serwer i port od 1 do 65535.");
        if (user.Length > 256 || password.Length > 4096 || user.Any(char.IsControl) || password.Any(char.IsControl))
            throw Failure("credentials", "Import Erida: niepoprawny login lub hasło FTP.");
        if (directory.Length > 2048 || directory.Any(char.IsControl))
            throw Failure("directory", "Import Erida: niepoprawny katalog FTP.");
        // Backslashes are normalised first, so "Source-Input\x.txt" is rejected just like
        // "source-input/x.txt".
        if (string.IsNullOrWhiteSpace(file) || file.Length > 32767 || file.Any(char.IsControl) ||
            file.Replace('\\', '/').StartsWith("source-input/", StringComparison.OrdinalIgnoreCase))
            throw Failure("file", "Import Erida: wybierz poprawną nazwę pliku docelowego.");
        if (from.Length > 128 || to.Length > 128 || from.Any(char.IsControl) || to.Any(char.IsControl))
            throw Failure("dates", "Import Erida: niepoprawny zakres dat żądania.");
        return new(host, port, user, password, directory, file, from, to);
    }
    /// <summary>
    /// Failure throws on argument errors, while Failed builds a non-throwing "false" reply for
    /// errors during the exchange.
    /// </summary>
    internal static ApiException Failure(string code, string message) => new(422, "source_erida_import_" + code, message, null);
    internal static SourceHttpClient.Reply Failed(string reason) => new("false", "Import Erida: " + reason);
    internal async Task<SourceHttpClient.Reply> Receive(Call call, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Only an IP literal can pass this check, because a host name such as "localhost" fails
        // TryParse.
        if (loopbackOnly && !(IPAddress.TryParse(call.Host, out var a) && IPAddress.IsLoopback(a)))
            throw Failure("test_scope", "Test Eridy wymaga serwera loopback.");
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(40));
        // Tracks the current step so that the catch below can choose a matching message.
        string phase = "połączenie";
        try
        {
            using var client = clientFactory?.Invoke(call) ?? new FluentFTP.AsyncFtpClient(call.Host, call.User, call.Password, call.Port);
            client.Config.ConnectTimeout = 10_000;
            client.Config.ReadTimeout = 15_000;
            client.Config.DataConnectionConnectTimeout = 10_000;
            client.Config.DataConnectionReadTimeout = 15_000;
            client.Config.DataConnectionWriteTimeout = 15_000;
            // With retries off, request0.txt is written at most once per Receive.
            client.Config.RetryAttempts = 0;
            client.Config.DataConnectionType = FluentFTP.FtpDataConnectionType.AutoPassive;
            client.Config.UploadDataType = FluentFTP.FtpDataType.Binary;
            await client.Connect(deadline.Token);
            phase = "katalog";
            if (call.Directory.Length > 0) await client.SetWorkingDirectory(call.Directory, deadline.Token);
            // Any old response is removed first, so the later read cannot return it. A command
            // error, for example when the file is absent, is ignored.
            try { await client.DeleteFile("SALES2.TXT", deadline.Token); } catch (FluentFTP.Exceptions.FtpCommandException) { }
            phase = "żądanie";
            await using (var target = await client.OpenWrite("request0.txt", FluentFTP.FtpDataType.Binary, false, deadline.Token))
            {
                await target.WriteAsync(call.Request, deadline.Token);
                await target.FlushAsync(deadline.Token);
            }
            // Reads the server's transfer-completion reply, which arrives only after the write
            // stream above has been disposed.
            var sent = await client.GetReply(deadline.Token);
            if (sent.Type != FluentFTP.FtpResponseType.PositiveCompletion)
                return Failed("serwer nie potwierdził zapisu request0.txt. Żądania nie ponowiono.");
            phase = "oczekiwanie";
            // A fixed pause that counts toward the 40-second deadline.
            await Task.Delay(TimeSpan.FromSeconds(3), deadline.Token);
            phase = "odbiór";
            byte[] received;
            using (var memory = new MemoryStream())
            {
                await using (var source = await client.OpenRead("SALES2.TXT", FluentFTP.FtpDataType.Binary, 0, false, deadline.Token))
                {
                    byte[] buffer = new byte[65_536]; int count;
                    while ((count = await source.ReadAsync(buffer, deadline.Token)) > 0)
                    {
                        // The check runs before each write, so the buffer never exceeds the cap.
                        // For example, with 7,990,000 bytes held, a 65,536-byte read returns the
                        // failure.
                        if (memory.Length + count > 7_999_984)
                            return Failed("plik SALES2.TXT przekracza limit 8 MB. Nie przekazano częściowego pliku do Pascala.");
                        await memory.WriteAsync(buffer.AsMemory(0, count), deadline.Token);
                    }
                }
                var completed = await client.GetReply(deadline.Token);
                if (completed.Type != FluentFTP.FtpResponseType.PositiveCompletion)
                    return Failed("serwer nie potwierdził pełnego odbioru SALES2.TXT. Nie przekazano częściowego pliku do Pascala.");
                // The bytes are copied out only after the server confirms the transfer.
                received = memory.ToArray();
            }
            // Disconnect errors are ignored because the file is already complete in memory.
            try { await client.Disconnect(deadline.Token); }
            catch (Exception ex) when (ex is FluentFTP.Exceptions.FtpException or IOException or OperationCanceledException) { }
            // A cancellation by the caller during disconnect still throws instead of returning
            // success.
            ct.ThrowIfCancellationRequested();
            return new SourceHttpClient.Reply("true", null) { ReceivedBytes = received };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter means this branch is reached only when the 40-second deadline fired. A
            // cancellation by the caller propagates instead.
            return Failed("przekroczono limit 40 sekund. Żądania nie ponowiono.");
        }
        catch (FluentFTP.Exceptions.FtpAuthenticationException)
        {
            // A rejected login gets its own message whatever phase was reached.
            return Failed("serwer odrzucił login lub hasło FTP.");
        }
        catch (Exception ex) when (ex is FluentFTP.Exceptions.FtpException or IOException or SocketException or
              UnauthorizedAccessException)
        {
            // "połączenie" and "oczekiwanie" fall to the default connection message.
            string reason = phase switch
            {
                "katalog" => "nie można wejść do wskazanego katalogu FTP; katalogu nie utworzono automatycznie.",
                "żądanie" => "nie udało się potwierdzić zapisu request0.txt; żądania nie ponowiono.",
                "odbiór" => "nie odebrano pełnego pliku SALES2.TXT po żądaniu. Nie użyto starego ani częściowego pliku.",
                _ => "nie można ukończyć połączenia FTP. Sprawdź serwer i port."
            };
            return Failed(reason);
        }
    }
    /// <summary>
    /// Default instance with no loopback restriction that builds its own FluentFTP clients.
    /// </summary>
    internal static SourceEridaImportClient Shared { get; } = new();
}
