/*
 * Provides IMAP mailbox access for a workspace: listing folders, paging message summaries, reading
 * a message body, toggling the Seen flag and downloading one attachment. Each public method passes
 * a callback to Run, which gets connection settings through the database session, connects and
 * authenticates a fresh ImapClient, runs the callback and disconnects. Library errors become
 * ApiException codes. Message reads go through Open, which checks a folder's UidValidity, and then
 * Message, which enforces the 25,000,000-byte limit; attachment indexes are positions in
 * MimeMessage.Attachments, shared by BodyAsync and AttachmentAsync.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;
using MimeKit;

namespace RalroRen.Web.Tools;

public sealed record ImapBodyView(string Subject, string From, string To, string Date, string Text, string Html, IReadOnlyList<ImapAttachmentView> Attachments);
/// <summary>
/// Seen chooses the action: true adds the Seen flag, false removes it.
/// </summary>
public sealed record ImapFlagRequest(string Scope, string Folder, uint Uid, uint UidValidity, bool Seen);

public sealed class ImapWorkspace(DatabaseSession database, IConfiguration configuration)
{
    /// <summary>
    /// Every call opens its own connection; nothing is kept between requests. The linked deadline
    /// cancels all steps after 30 seconds in total, while the client's 20000 ms Timeout applies to
    /// each single network operation.
    /// </summary>
    private Task<T> Run<T>(string scope, long mailbox, bool write, Func<ImapClient, CancellationToken, Task<T>> operation, CancellationToken ct) =>
        database.WithWorkspaceImapAsync<T>(configuration, scope, mailbox, write, async (settings, token) =>
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromSeconds(30));
            using var client = new ImapClient { Timeout = 20000 };
            try
            {
                // Ssl 1 means TLS from the start and 2 means STARTTLS; any other value connects
                // without encryption.
                var security = settings.Ssl switch { 1 => MailKit.Security.SecureSocketOptions.SslOnConnect, 2 => MailKit.Security.SecureSocketOptions.StartTls, _ => MailKit.Security.SecureSocketOptions.None };
                await client.ConnectAsync(settings.Host, settings.Port, security, deadline.Token);
                await client.AuthenticateAsync(settings.Login, settings.Password, deadline.Token);
                var result = await operation(client, deadline.Token);
                await client.DisconnectAsync(true, deadline.Token);
                return result;
            }
            catch (MailKit.Security.AuthenticationException)
            {
                throw new ApiException(422, "imap_authentication", "Serwer IMAP odrzucił logowanie. Sprawdź login i hasło skrzynki.");
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                throw new ApiException(504, "imap_timeout", "Serwer IMAP nie odpowiedział w ciągu 30 sekund.");
            }
            catch (Exception error) when (error is IOException or System.Net.Sockets.SocketException or ImapCommandException or ImapProtocolException or System.Security.Authentication.AuthenticationException or NotSupportedException)
            {
                throw new ApiException(502, "imap_connection", "Nie udało się wykonać operacji IMAP. Sprawdź serwer, port, szyfrowanie i dostępność skrzynki.");
            }
        }, ct);

    public Task<IReadOnlyList<ImapFolderView>> FoldersAsync(string scope, long mailbox, CancellationToken ct) =>
        Run(scope, mailbox, false, async (client, token) =>
        {
            // Inbox is added explicitly and may also come back from a namespace listing;
            // DistinctBy on FullName below removes that duplicate.
            var folders = new List<IMailFolder> { client.Inbox };
            foreach (var ns in client.PersonalNamespaces) folders.AddRange(await client.GetFoldersAsync(ns, false, token));
            // Folders flagged NoSelect cannot be opened, so they are dropped. Inbox sorts first,
            // the rest by full name, capped at 1000; the full name serves as both identifier and
            // label.
            return (IReadOnlyList<ImapFolderView>)folders.Where(folder => (folder.Attributes & FolderAttributes.NoSelect) == 0)
                .DistinctBy(folder => folder.FullName)
                .OrderBy(folder => folder.FullName == client.Inbox.FullName ? 0 : 1)
                .ThenBy(folder => folder.FullName)
                .Take(1000)
                .Select(folder => new ImapFolderView(folder.FullName, folder.FullName))
                .ToArray();
        }, ct);

    private static async Task<IMailFolder> Open(ImapClient client, string name, uint? validity, bool write, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 1000 || name.Contains('\0')) throw new ApiException(400, "imap_folder", "Wybierz poprawny folder.");
        var folder = await client.GetFolderAsync(name, ct);
        // UidValidity is only known once the folder is open, so the check must follow OpenAsync.
        await folder.OpenAsync(write ? FolderAccess.ReadWrite : FolderAccess.ReadOnly, ct);
        // A null validity skips the check (used for listing); a 0 or a value differing from the
        // server's is rejected with 409 so stale UIDs never hit the wrong message.
        if (validity is not null && (validity == 0 || folder.UidValidity != validity)) throw new ApiException(409, "imap_folder_changed", "Folder zmienił identyfikatory wiadomości. Odśwież jego listę.");
        return folder;
    }

    public Task<ImapPage> MessagesAsync(string scope, long mailbox, string name, int offset, CancellationToken ct)
    {
        if (offset is < 0 or > 1000000) throw new ApiException(400, "imap_page", "Niepoprawna strona poczty.");
        return Run(scope, mailbox, false, async (client, token) =>
        {
            var folder = await Open(client, name, null, false, token);
            // Offset counts back from the newest message, in pages of up to 50. Example: Count
            // 120, offset 0 gives end 119 and start 70, so 50 rows; offset 100 gives end 19 and
            // start 0, so 20 rows. Offset at or beyond Count makes end negative and returns no
            // rows.
            var end = folder.Count - offset - 1;
            var start = Math.Max(0, end - 49);
            var rows = end < 0 ? new List<IMessageSummary>() : await folder.FetchAsync(start, end, MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.Flags | MessageSummaryItems.Size, token);
            // Rows are returned newest first; the final start > 0 tells the caller that older
            // messages remain.
            return new ImapPage(folder.UidValidity, folder.Count, rows.OrderByDescending(row => row.Index).Select(row =>
            {
                var id = row.UniqueId;
                return new ImapMessageView(id.Id, row.Envelope?.Subject ?? "(bez tematu)", row.Envelope?.From.ToString() ?? "", row.Envelope?.Date?.ToString("yyyy-MM-dd HH:mm") ?? "", (row.Flags & MessageFlags.Seen) != MessageFlags.None, row.Size ?? 0);
            }).ToArray(), start > 0);
        }, ct);
    }

    /// <summary>
    /// Second guard while the message downloads, for when the size reported beforehand was low.
    /// </summary>
    private sealed class DownloadBudget : ITransferProgress
    {
        public void Report(long transferred) { if (transferred > 25_000_000L) throw new ApiException(422, "imap_message_size", "Podgląd obsługuje wiadomości do 25 MB."); }
        /// <summary>
        /// Using the larger of the two values stops the download at the first report whose
        /// announced total exceeds the limit.
        /// </summary>
        public void Report(long transferred, long total) => Report(Math.Max(transferred, total));
    }

    private static async Task<MimeMessage> Message(IMailFolder folder, uint uid, CancellationToken ct)
    {
        if (uid == 0) throw new ApiException(400, "imap_uid", "Wybierz wiadomość.");
        var found = await folder.FetchAsync(new[] { new UniqueId(uid) }, MessageSummaryItems.Size, ct);
        if (found.Count != 1) throw new ApiException(404, "imap_message_missing", "Wiadomość już nie istnieje.");
        // The pattern is true for a missing Size as well as one over 25,000,000, so unknown sizes
        // are refused.
        if (found[0].Size is not <= 25_000_000u) throw new ApiException(422, "imap_message_size", "Podgląd obsługuje wiadomości do 25 MB.");
        return await folder.GetMessageAsync(new UniqueId(uid), ct, new DownloadBudget());
    }

    public Task<ImapBodyView> BodyAsync(string scope, long mailbox, string name, uint uid, uint validity, CancellationToken ct) =>
        Run(scope, mailbox, false, async (client, token) =>
        {
            var folder = await Open(client, name, validity, false, token);
            var message = await Message(folder, uid, token);
            // HtmlBody may be null and is passed on as is. Attachment indexes are positions in
            // message.Attachments, the same list AttachmentAsync indexes into.
            return new ImapBodyView(message.Subject ?? "(bez tematu)", message.From.ToString(), message.To.ToString(), message.Date.ToString("yyyy-MM-dd HH:mm"), message.TextBody ?? "", message.HtmlBody, message.Attachments.Select((attachment, index) => new ImapAttachmentView(index, AttachmentName(attachment, index), attachment.ContentType.MimeType)).ToArray());
        }, ct);

    public Task<bool> FlagAsync(long mailbox, ImapFlagRequest request, CancellationToken ct) =>
        Run(request.Scope, mailbox, true, async (client, token) =>
        {
            var folder = await Open(client, request.Folder, request.UidValidity, true, token);
            // Confirms the UID exists and is within the size limit before changing flags; this
            // downloads the whole message.
            await Message(folder, request.Uid, token);
            // The true argument asks the server not to send back the updated flags.
            if (request.Seen) await folder.AddFlagsAsync(new UniqueId(request.Uid), MessageFlags.Seen, true, token);
            else await folder.RemoveFlagsAsync(new UniqueId(request.Uid), MessageFlags.Seen, true, token);
            return true;
        }, ct);

    public Task<(byte[] Content, string FileName)> AttachmentAsync(string scope, long mailbox, string name, uint uid, uint validity, int index, CancellationToken ct) =>
        Run(scope, mailbox, false, async (client, token) =>
        {
            var folder = await Open(client, name, validity, false, token);
            var message = await Message(folder, uid, token);
            // The index is checked only after the message download; an index past the last
            // attachment gives 404.
            if (index is < 0 or > 1000) throw new ApiException(400, "imap_attachment", "Niepoprawny załącznik.");
            var part = message.Attachments.ElementAtOrDefault(index) ?? throw new ApiException(404, "imap_attachment", "Załącznik nie istnieje.");
            using var stream = new MemoryStream();
            switch (part)
            {
                // MimePart content is decoded from its transfer encoding, while an attached
                // message is written as a whole raw message, matching the .eml default name. The
                // whole result is held in memory.
                case MimePart item when item.Content is not null:
                    await item.Content.DecodeToAsync(stream, token);
                    break;
                case MessagePart item when item.Message is not null:
                    await item.Message.WriteToAsync(stream, token);
                    break;
                default:
                    throw new ApiException(422, "imap_attachment", "Nieobsługiwany załącznik.");
            }
            return (stream.ToArray(), AttachmentName(part, index));
        }, ct);

    private static string AttachmentName(MimeEntity part, int index)
    {
        // Name order: disposition filename, then content type name, then a numbered default
        // starting at 1, e.g. index 0 of a MessagePart gives "zalacznik-1.eml".
        var value = part.ContentDisposition?.FileName ?? part.ContentType.Name ?? "zalacznik-" + (index + 1) + (part is MessagePart ? ".eml" : ".bin");
        // Backslashes become slashes so GetFileName strips folder parts on any platform; control
        // characters, quotes and colons are dropped and the length capped at 200. Example:
        // "..\\docs\\a:b.pdf" ends as "ab.pdf".
        var name = new string(Path.GetFileName(value.Replace('\\', '/')).Where(ch => !char.IsControl(ch) && ch is not ('"' or ':')).Take(200).ToArray());
        // A name that is empty after filtering falls back to a fixed name.
        return string.IsNullOrEmpty(name) ? "zalacznik.bin" : name;
    }
}
