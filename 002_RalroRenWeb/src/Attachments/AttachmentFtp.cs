using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using FluentFTP;
using FluentFTP.Exceptions;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;

namespace RalroRen.Web.Attachments;

/// <summary>
/// The text of a shop file on the attachment FTP server with the revision (SHA-256 of its bytes)
/// that a later write must bring back.
/// </summary>
public sealed record ShopFileSnapshot(string Path, string Revision, string Text);

/// <summary>
/// Attachment storage on an FTP server (attachment settings mode "2"): every call opens its own
/// connection with the stored settings, checks paths through AttachmentPaths and never overwrites
/// a stored attachment.
/// </summary>
public sealed class AttachmentFtp(ErrorJournal? errors = null)
{
    private const long ShopFileMaximumBytes = 20L * 1024 * 1024;
    private const long CompatibilityMaximumBytes = 20L * 1024 * 1024;

    private static async Task<AsyncFtpClient> ConnectAsync(AttachmentSettings settings, CancellationToken ct)
    {
        var client = new AsyncFtpClient(settings.Host, settings.Username, settings.Password ?? "", settings.Port);
        client.Config.ConnectTimeout = 15_000;
        client.Config.ReadTimeout = 30_000;
        client.Config.DataConnectionReadTimeout = 30_000;
        client.Config.RetryAttempts = 0;
        client.Config.DataConnectionType = FtpDataConnectionType.AutoPassive;
        client.Config.EncryptionMode = settings.Tls ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None;
        // Verify off accepts a server certificate that does not validate (a self-signed one).
        client.Config.ValidateAnyCertificate = settings.Tls && !settings.Verify;
        try
        {
            await client.Connect(ct);
            return client;
        }
        catch (Exception error) when (error is FtpException or IOException or SocketException or TimeoutException)
        {
            client.Dispose();
            throw Unavailable(error);
        }
    }

    private static ApiException Unavailable(Exception error) => error is FtpAuthenticationException
        ? new ApiException(422, "attachment_ftp_login", "Serwer FTP odrzucił login lub hasło. Sprawdź ustawienia załączników.", error) { IsUserNotice = true }
        : new ApiException(503, "attachment_ftp_unavailable", "Nie udało się połączyć z serwerem FTP załączników. Sprawdź nazwę serwera, port i połączenie sieciowe.", error) { IsUserNotice = true };

    private static string Remote(AttachmentSettings settings, string relative) =>
        AttachmentPaths.RemoteFile(AttachmentPaths.RemoteRoot(settings.RemoteDirectory), relative);

    /// <summary>
    /// Uploads a new file under its full remote path, creating its folder; an existing file is
    /// refused, and a short upload is removed again.
    /// </summary>
    public async Task UploadAsync(AttachmentSettings settings, string remote, byte[] bytes, CancellationToken ct)
    {
        using var client = await ConnectAsync(settings, ct);
        try
        {
            var status = await client.UploadBytes(bytes, remote, FtpRemoteExists.Skip, true, null, ct);
            if (status == FtpStatus.Skipped)
                throw new ApiException(409, "attachment_exists", "Plik o tej nazwie już istnieje na serwerze FTP załączników.");
            if (status != FtpStatus.Success || await client.GetFileSize(remote, -1, ct) != bytes.LongLength)
            {
                await client.DeleteFile(remote, ct);
                throw new IOException("Incomplete attachment upload.");
            }
        }
        catch (Exception error) when (error is FtpException or IOException or SocketException)
        {
            throw new ApiException(422, "attachment_ftp_write",
                "Nie udało się zapisać załącznika na serwerze FTP. Sprawdź prawo zapisu w katalogu FTP i wolne miejsce.", error);
        }
    }

    /// <summary>
    /// Reads a stored file by its path under the remote folder, then by the fallback path (the
    /// record's folder with "-0"). A negative expected size takes the file's own size; either must
    /// stay within the maximum.
    /// </summary>
    public async Task<byte[]> DownloadMediaAsync(AttachmentSettings settings, string relative, string? fallback,
        long expected, long maximum, CancellationToken ct)
    {
        using var client = await ConnectAsync(settings, ct);
        foreach (var candidate in fallback is null || fallback == relative ? new[] { relative } : new[] { relative, fallback })
        {
            var remote = Remote(settings, candidate);
            try
            {
                if (!await client.FileExists(remote, ct)) continue;
                var size = await client.GetFileSize(remote, -1, ct);
                var length = expected >= 0 ? expected : size;
                if (length < 0 || length > maximum || size >= 0 && size != length)
                    throw new ApiException(422, "attachment_size", "Rozmiar pliku na serwerze FTP nie zgadza się z metadanymi załącznika.");
                var bytes = await client.DownloadBytes(remote, ct);
                if (bytes is null || bytes.LongLength != length)
                    throw new ApiException(422, "attachment_size", "Plik na serwerze FTP nie został odczytany w całości.");
                return bytes;
            }
            catch (Exception error) when (error is FtpException or IOException or SocketException)
            {
                throw new ApiException(503, "attachment_ftp_read", "Nie udało się odczytać załącznika z serwera FTP.", error);
            }
        }
        throw new ApiException(404, "attachment_file_missing", "Nie znaleziono pliku załącznika na serwerze FTP.");
    }

    /// <summary>
    /// Removes a file that this program uploaded; a file that is already gone counts as removed.
    /// </summary>
    public async Task DeleteUploadedAsync(AttachmentSettings settings, string remote, CancellationToken ct)
    {
        using var client = await ConnectAsync(settings, ct);
        if (await client.FileExists(remote, ct))
            await client.DeleteFile(remote, ct);
    }

    /// <summary>
    /// The files of a record's folder and of its "-0" twin, for rebuilding attachment rows from the
    /// files still on the server, with the same rules as the local listing: the limit counts every
    /// entry seen, and unrecoverable names and files over 20 MiB are skipped.
    /// </summary>
    internal async Task<IReadOnlyList<ExistingAttachmentFile>> ListExistingAttachmentsAsync(
        AttachmentSettings settings, string directory, int limit, CancellationToken ct)
    {
        using var client = await ConnectAsync(settings, ct);
        var files = new List<ExistingAttachmentFile>();
        var visited = 0;
        foreach (var folder in new[] { directory, directory + "-0" })
        {
            var remote = Remote(settings, folder);
            if (!await client.DirectoryExists(remote, ct)) continue;
            foreach (var item in await client.GetListing(remote, ct))
            {
                if (++visited > limit)
                    throw new ApiException(422, "attachment_rebuild_limit", "Rekord ma zbyt wiele plików do sprawdzenia.");
                if (item.Type == FtpObjectType.File && ExistingAttachmentFile.RecoverableName(item.Name)
                    && item.Size is >= 0 and <= CompatibilityMaximumBytes)
                    files.Add(new(item.Name, item.Size, item.FullName));
            }
        }
        return files;
    }

    /// <summary>
    /// True when the server takes the login and the remote attachment folder exists.
    /// </summary>
    public async Task<bool> TestAsync(AttachmentSettings settings, CancellationToken ct)
    {
        try
        {
            using var client = await ConnectAsync(settings, ct);
            return await client.DirectoryExists(AttachmentPaths.RemoteRoot(settings.RemoteDirectory), ct);
        }
        catch (ApiException error) when (error.InnerException is not null)
        {
            errors?.RecordException(error.InnerException, "attachments", "ftp-test", error.Code);
            return false;
        }
    }

    /// <summary>
    /// Copies the files of the previous local attachment folder to the FTP folder, file by file as
    /// AttachmentCompatibilityFile decides. Null when there is no previous folder to copy from.
    /// </summary>
    internal async Task<IReadOnlyList<AttachmentCompatibilityResult>?> CopyCompatibilityAsync(
        AttachmentSettings settings, IReadOnlyList<(string Id, AttachmentCompatibilityFile? File)> files, bool copy, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(settings.PreviousLocalDirectory)) return null;
        // The current root is the FTP folder, marked by an empty name; the previous one is local.
        const string current = "";
        using var client = await ConnectAsync(settings, ct);
        var results = new List<AttachmentCompatibilityResult>(files.Count);
        foreach (var (id, file) in files)
        {
            ct.ThrowIfCancellationRequested();
            if (file is null)
            {
                results.Add(new(id, null, "invalid"));
                continue;
            }
            try
            {
                var state = await file.CopyAsync(current, settings.PreviousLocalDirectory,
                    async (root, name) =>
                    {
                        if (root.Length > 0)
                        {
                            try { return await AttachmentLocal.Download(root, name, name, -1, CompatibilityMaximumBytes, ct); }
                            catch (FileNotFoundException) { return null; }
                            catch (DirectoryNotFoundException) { return null; }
                        }
                        var remote = Remote(settings, name);
                        return await client.FileExists(remote, ct) ? await client.DownloadBytes(remote, ct) : null;
                    },
                    async (name, content) =>
                        await client.UploadBytes(content, Remote(settings, name), FtpRemoteExists.Skip, true, null, ct) == FtpStatus.Success,
                    copy);
                results.Add(new(id, file.Relative, state));
            }
            catch (Exception error) when (error is FtpException or IOException or SocketException or UnauthorizedAccessException or ApiException)
            {
                results.Add(new(id, file.Relative, "error"));
                errors?.RecordException(error, "attachments", "compatibility-copy", "attachment_compatibility_file");
            }
        }
        return results;
    }

    /// <summary>
    /// Opens a shop file (text and revision null) or writes it: the write goes through only when
    /// the revision still matches the file on the server, so a change made meanwhile is not lost.
    /// </summary>
    public async Task<ShopFileSnapshot> EditShopFileAsync(AttachmentSettings settings, string path, string? revision, string? text, CancellationToken ct)
    {
        var remote = Remote(settings, path);
        using var client = await ConnectAsync(settings, ct);
        try
        {
            var bytes = await client.FileExists(remote, ct) ? await ReadShopFile(client, remote, ct) : [];
            var current = Convert.ToHexStringLower(SHA256.HashData(bytes));
            if (text is null)
                return new(path, current, Encoding.UTF8.GetString(bytes));
            if (revision != current)
                throw new ApiException(409, "shop_file_changed", "Plik sklepu zmienił się na serwerze. Otwórz go ponownie przed zapisem.");
            var next = Encoding.UTF8.GetBytes(text);
            if (next.LongLength > ShopFileMaximumBytes)
                throw new ApiException(413, "shop_file_size", "Plik sklepu przekracza limit 20 MB.");
            if (await client.UploadBytes(next, remote, FtpRemoteExists.Overwrite, true, null, ct) != FtpStatus.Success)
                throw new IOException("Shop file upload failed.");
            return new(path, Convert.ToHexStringLower(SHA256.HashData(next)), text);
        }
        catch (Exception error) when (error is FtpException or IOException or SocketException)
        {
            throw new ApiException(503, "shop_file_ftp", "Nie udało się odczytać ani zapisać pliku sklepu na serwerze FTP.", error);
        }
    }

    private static async Task<byte[]> ReadShopFile(AsyncFtpClient client, string remote, CancellationToken ct)
    {
        if (await client.GetFileSize(remote, -1, ct) > ShopFileMaximumBytes)
            throw new ApiException(413, "shop_file_size", "Plik sklepu przekracza limit 20 MB.");
        return await client.DownloadBytes(remote, ct);
    }
}
