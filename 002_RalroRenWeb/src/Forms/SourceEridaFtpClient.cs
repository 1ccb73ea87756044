/*
 * Uploads a seekable source stream to an FTP server as item2.txt and turns the outcome into a true
 * or false reply. Arguments checks six caller values and packs them into a Call. Send then
 * connects, optionally changes directory, writes the stream, checks the server's completion reply,
 * reads the file back and disconnects. All of this runs under a 40-second limit linked to the
 * caller's token, and errors become messages chosen by the step reached.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FluentFTP;
using FluentFTP.Exceptions;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

internal sealed class SourceEridaFtpClient
{
    internal static SourceEridaFtpClient Shared { get; } = new();
    private readonly bool loopbackOnly;
    private readonly Func<Call, AsyncFtpClient>? factory;
    public SourceEridaFtpClient(bool loopbackOnly = false, Func<Call, AsyncFtpClient>? clientFactory = null)
    {
        this.loopbackOnly = loopbackOnly;
        factory = clientFactory;
    }

    internal static Call Arguments(IReadOnlyList<object?> args)
    {
        string S(int n) => PascalDatabaseHost.Text(args[n]);
        if (args.Count != 6) throw Failure("arguments", "ExportToErida wymaga serwera, portu, loginu, hasła, katalogu i pliku.");
        string host = S(0);
        // A missing or non-numeric port falls back to 21; "70000" parses and is then rejected by
        // the range check below.
        int port = int.TryParse(S(1), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int parsed) ? parsed : 21;
        string user = S(2); string password = S(3); string directory = S(4); string file = S(5);
        if (host.Length is 0 or > 253 || host.Any(char.IsControl) || Uri.CheckHostName(host) == UriHostNameType.Unknown || port is < 1 or > 65535) throw Failure("server", "Export Erida: podaj poprawny serwer i port od 1 do 65535.");
        if (user.Length > 256 || password.Length > 4096 || user.Any(char.IsControl) || password.Any(char.IsControl)) throw Failure("credentials", "Export Erida: niepoprawny login lub hasło FTP.");
        if (directory.Length > 2048 || directory.Any(char.IsControl)) throw Failure("directory", "Export Erida: niepoprawny katalog FTP.");
        if (string.IsNullOrWhiteSpace(file) || file.Length > 32767 || file.Any(char.IsControl)) throw Failure("file", "Export Erida: wybierz poprawny plik źródłowy.");
        return new(host, port, user, password, directory, file);
    }

    internal static SourceHttpClient.Reply Failed(string reason) => new("false", "Eksport Erida: " + reason);
    internal static ApiException Failure(string code, string message) => new(422, "source_erida_" + code, message);

    internal async Task<SourceHttpClient.Reply> Send(Call call, Func<Stream> input, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Only a literal loopback address passes here, so "localhost" is refused because
        // IPAddress.TryParse fails on it.
        if (loopbackOnly && (!IPAddress.TryParse(call.Host, out var ip) || !IPAddress.IsLoopback(ip))) throw Failure("test_scope", "Test Eridy wymaga serwera loopback.");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Catch filters tell the two cancellations apart: if ct is not cancelled, the 40-second
        // deadline fired.
        deadline.CancelAfter(TimeSpan.FromSeconds(40));
        // Records the step reached so the catch at the end can pick a message; "połączenie" falls
        // to its default branch.
        string phase = "plik";
        try
        {
            using Stream source = input();
            // Length is read only after CanSeek is confirmed, through short-circuit evaluation;
            // the 256 MB cap is 268435456 bytes.
            if (!source.CanRead || !source.CanSeek || source.Length > 256L * 1024 * 1024) return Failed("plik jest niedostępny lub przekracza limit 256 MB.");
            using AsyncFtpClient client = factory?.Invoke(call) ?? new(call.Host, call.User, call.Password, call.Port);
            client.Config.ConnectTimeout = 10000; client.Config.ReadTimeout = 15000; client.Config.DataConnectionConnectTimeout = 10000;
            client.Config.DataConnectionReadTimeout = 15000; client.Config.DataConnectionWriteTimeout = 15000;
            // With no retries and the "not retried" messages, a failed transfer is reported and
            // never sent twice.
            client.Config.RetryAttempts = 0; client.Config.DataConnectionType = FtpDataConnectionType.PASV; client.Config.UploadDataType = FtpDataType.Binary;
            phase = "połączenie"; await client.Connect(deadline.Token);
            // An empty directory keeps the login directory, and a missing directory raises an
            // error rather than being created.
            phase = "katalog"; if (call.Directory.Length > 0) await client.SetWorkingDirectory(call.Directory, deadline.Token);
            phase = "zapis";
            await using (Stream target = await client.OpenWrite("item2.txt", FtpDataType.Binary, false, deadline.Token))
            {
                // The write stream must be disposed before GetReply, because the server sends its
                // transfer result after the data connection closes.
                await source.CopyToAsync(target, 64 * 1024, deadline.Token); await target.FlushAsync(deadline.Token);
            }
            if ((await client.GetReply(deadline.Token)).Type != FtpResponseType.PositiveCompletion) return Failed("serwer nie potwierdził zapisu item2.txt. Wysyłania nie ponowiono.");
            try
            {
                // Reads the uploaded file back and discards the bytes, stopping once more than 256
                // MB has been counted. Errors here, and deadline expiry, are swallowed because the
                // write was already confirmed.
                await using (Stream echo = await client.OpenRead("item2.txt", FtpDataType.Binary, 0, false, deadline.Token))
                {
                    byte[] buffer = new byte[64 * 1024]; long total = 0;
                    for (int read; total <= 256L * 1024 * 1024 && (read = await echo.ReadAsync(buffer, deadline.Token)) > 0; total += read) { }
                }
                await client.GetReply(deadline.Token);
            }
            catch (Exception ex) when (ex is FtpException or IOException or SocketException) { }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            // Lets a caller cancellation that happened during the swallowed read-back surface
            // instead of reporting success.
            ct.ThrowIfCancellationRequested();
            // Disconnect failures are ignored for the same reason: the upload has already been
            // acknowledged.
            try { await client.Disconnect(deadline.Token); }
            catch (Exception ex) when (ex is FtpException or IOException or OperationCanceledException) { }
            ct.ThrowIfCancellationRequested();
            return new("true");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The transfer may have completed before the deadline fired, so the result is
            // described as possibly unknown.
            return Failed("przekroczono limit 40 sekund. Wynik zapisu może być nieznany; wysyłania nie ponowiono.");
        }
        catch (FtpAuthenticationException) { return Failed("serwer odrzucił login lub hasło FTP."); }
        catch (ApiException ex) when (ex.Code.StartsWith("source_ftp_", StringComparison.Ordinal)) { return Failed("plik źródłowy jest niedostępny w bieżącej operacji."); }
        catch (Exception ex) when (ex is FtpException or IOException or SocketException or UnauthorizedAccessException)
        {
            // Maps the recorded step to a message; an error during "zapis" means the upload's
            // outcome was not confirmed.
            string msg = phase switch
            {
                "plik" => "nie można odczytać pliku źródłowego.",
                "katalog" => "nie można wejść do wskazanego katalogu FTP. Katalog nie został utworzony automatycznie.",
                "zapis" => "nie udało się potwierdzić zapisu item2.txt; wysyłania nie ponowiono.",
                _ => "nie można nawiązać połączenia FTP. Sprawdź serwer i port."
            };
            return Failed(msg);
        }
    }

    internal sealed record Call(string Host, int Port, string User, string Password, string Directory, string File)
    {
        internal string Fingerprint
        {
            // Hashes the JSON form of the record's fields with SHA-256 and adds an "erida:"
            // prefix. Equal calls give equal fingerprints, and the password stays inside the hash
            // and is not shown.
            get { string payload = JsonSerializer.Serialize(this, (JsonSerializerOptions?)null); return "erida:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload))); }
        }
        // The automatic record ToString prints every FTP field. Keep credentials
        // and directory values out of it.
        public override string ToString() => "SourceEridaFtpCall { credentials and paths hidden }";
    }
}
