/*
 * Reads and changes an account's IMAP mailbox and sends its mail over SMTP. Each public operation
 * loads the account from mailboxStore, checks the revision the caller saw, and runs its work as a
 * lambda through Imap. Imap keeps one pooled, gated connection per account and turns network
 * failures into ApiException values through ConnectionError. Operations that change a mailbox call
 * InvalidatePages afterwards, so cached list snapshots and their cursors stop working. Sending
 * also holds one global semaphore and writes a protected delivery claim before and after SMTP
 * transmission, so a repeated request cannot send the same message twice.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using RalroRen.Web.Database;
using MimeKit;
using MimeKit.Utils;
using System.Text.Json;

namespace RalroRen.Web.Mail;

/// <summary>
/// Holds the per-account connection pool, a cache of raw message bytes and the list snapshots.
/// Dispose closes the pooled clients, and any later Imap call then throws ObjectDisposedException.
/// </summary>
public sealed class LocalMailboxClient : IDisposable
{
    /// <summary>
    /// Pooled state for one account. Client is null whenever the next call must connect again.
    /// Revision is the account revision the client logged in with. Used is when the last operation
    /// released the gate, and Imap reads it for its idle check. Gate lets only one operation at a
    /// time use the client and its selected folder.
    /// </summary>
    sealed class Connection
    {
        public ImapClient? Client;
        public long Revision;
        public DateTimeOffset Used;
        public readonly SemaphoreSlim Gate = new(1, 1);
    }
    /// <summary>
    /// Editor state stored as JSON in a draft's extra MIME part by BuildMessage and read back by
    /// View. Text defaults to null, so JSON without that property still deserializes, and View then
    /// derives the text from Html.
    /// </summary>
    sealed record DraftEditor(string Html, string Quote, bool Plain, bool IncludeQuote, string? Text = null);

    // Each draft save gets a Message-ID derived from the draft and save identities. A retry
    // after an uncertain failure becomes an exact replay instead of appending a second copy.
    static string DraftMessageId(Guid draft, Guid save)
    {
        // Both Guids use the "N" format of 32 hex digits without hyphens. The same draft and save
        // pair always gives the same Message-ID, and SaveDraftAsync searches for that ID to detect
        // a replay.
        return $"draft-{draft:N}-{save:N}@meteoryt.local";
    }

    /// <summary>
    /// Progress callback given to GetStreamAsync in Message. Throwing from Report aborts the
    /// download as soon as the reported count passes 25,000,000 bytes.
    /// </summary>
    sealed class Budget : ITransferProgress
    {
        public void Report(long transferred)
        {
            if (transferred > 25_000_000)
                throw new ApiException(422, "mail_size", "Podgląd obsługuje wiadomości do 25 MB.");
        }
        /// <summary>
        /// Uses the larger of the two values, so a declared total over the limit aborts at once.
        /// For example, transferred 1,000 with total 30,000,000 calls Report(30,000,000), which
        /// throws.
        /// </summary>
        public void Report(long transferred, long total) => Report(Math.Max(transferred, total));
    }
    /// <summary>
    /// One frozen result set for MessagesAsync paging. Uids is null for an unfiltered folder, which
    /// is paged by folder index. Count is the total shown to the client, Ceiling is the folder's
    /// UIDNEXT when the snapshot was taken, and Expires is 30 minutes after creation.
    /// </summary>
    sealed record Snapshot(Guid Account, long Revision, string Folder, string Query, uint Validity,
        UniqueId[]? Uids, int Count, ulong Ceiling, DateTimeOffset Expires);
    /// <summary>
    /// Keyed by account id. Imap adds entries on first use, ReleaseAsync only clears an entry's
    /// client, and only Dispose removes entries.
    /// </summary>
    readonly ConcurrentDictionary<Guid, Connection> connections = new();
    /// <summary>
    /// Raw RFC 822 bytes keyed by account, revision, folder, UIDVALIDITY and UID, so a settings
    /// change or renumbered folder never matches old bytes.
    /// </summary>
    readonly MailMemory mimeCache = new();
    bool disposed;
    LocalMailboxStore mailboxStore;
    /// <summary>
    /// Factories are fixed by the constructors; the internal constructor lets a caller supply its
    /// own clients.
    /// </summary>
    readonly Func<ImapClient> imapFactory;
    readonly Func<SmtpClient> smtpFactory;
    /// <summary>
    /// Serializes SendCore across all accounts, so claim checks and claim writes for a request
    /// cannot interleave.
    /// </summary>
    readonly SemaphoreSlim sending = new(1, 1);
    /// <summary>
    /// Cursor id mapped to its snapshot. MessagesAsync adds and prunes entries under pageGate;
    /// InvalidatePages removes entries without it.
    /// </summary>
    readonly ConcurrentDictionary<Guid, Snapshot> pages = new();
    readonly object pageGate = new();

    /// <summary>
    /// Callers set the phase before each step, so ConnectionError can name the stage that failed.
    /// </summary>
    internal enum ConnectionPhase
    {
        Connect,
        Authenticate,
        Operation,
        Disconnect
    }

    /// <summary>
    /// Lists all folders, not only subscribed ones, in every personal namespace. It keeps the
    /// selectable folders that carry the requested attribute and removes duplicates by full name.
    /// Exactly one match is required: no match or two distinct matches both give a 422 rather than
    /// a guess.
    /// </summary>
    static async Task<IMailFolder> Special(ImapClient client, FolderAttributes attribute, CancellationToken ct)
    {
        // IMAP special folders are advertised by standards-compliant providers.
        var found = new List<IMailFolder>();
        foreach (var space in client.PersonalNamespaces)
            found.AddRange(await client.GetFoldersAsync(space, false, ct));
        var matches = found.Where(folder => (folder.Attributes & attribute) != 0 &&
                                            (folder.Attributes & FolderAttributes.NoSelect) == 0)
                           .DistinctBy(folder => folder.FullName)
                           .ToArray();
        if (matches.Length != 1)
            throw new ApiException(422, "mail_special_folder", "Serwer nie wskazuje jednoznacznie folderu " +
                (attribute == FolderAttributes.Drafts ? "szkiców." : attribute == FolderAttributes.Archive ? "archiwum." : "kosza.") +
                " Wybierz zwykłe przeniesienie do istniejącego folderu.");
        return matches[0];
    }

    /// <summary>
    /// Runs one bounded action on a selection of UIDs in one folder, in a single Imap call.
    /// </summary>
    public async Task<MailBatchResult> BatchAsync(Guid id, MailBatch request, CancellationToken ct)
    {
        // UID pipelines are not guaranteed atomic; bounded and per-message operations are the only honest UX.
        if (request.Uids is null || request.Uids.Length is < 1 or > 500 ||
            request.Uids.Any(uid => uid == 0) || request.Uids.Distinct().Count() != request.Uids.Length ||
            request.Action is not ("read" or "star" or "move" or "unread" or "unstar" or
                               "delete" or "trash" or "label" or "archive" or "unlabel"))
                                   throw new ApiException(400, "mail_selection", "Wybierz od 1 do 500 wiadomości i poprawną operację.");
        var account = await mailboxStore.GetAsync(id, ct);
        // Catches a client working from account settings that have since been edited; Imap repeats
        // this check under the gate.
        if (request.Revision != account.Revision) throw new ApiException(409, "mail_account_changed", "Ustawienia konta zmieniły się. Odśwież konto przed operacją.");
        if (request.Action == "move")
        {
            // Target is only a folder name for "move". For label actions it carries a label id,
            // and trash and archive ignore it.
            if (string.IsNullOrWhiteSpace(request.Target) || request.Target.Length > 1_000 || request.Target.Any(char.IsControl))
                throw new ApiException(400, "mail_folder", "Wybierz poprawny folder docelowy.");
        }
        MailLabel? label = null;
        if (request.Action is "label" or "unlabel")
        {
            var labels = await mailboxStore.LabelsAsync(id, ct);
            // Matches the label's Guid string to Target case-insensitively; an id not belonging to
            // this account gives a 422.
            label = labels.SingleOrDefault(value => value.Id.ToString().Equals(request.Target, StringComparison.OrdinalIgnoreCase))
                ?? throw new ApiException(422, "mail_label", "Wybierz etykietę tego konta.");
        }
        var result = await Imap(account, async (client, token) =>
        {
            // Opens read-write and rejects the request with a 409 if the folder's UIDVALIDITY no
            // longer equals the one the client listed with.
            var folder = await Open(client, request.Folder, request.Validity, true, token);
            if (folder.Access != FolderAccess.ReadWrite) throw new ApiException(403, "mail_readonly", "Folder nie pozwala na zmianę wiadomości.");
            var uids = request.Uids.Select(uid => new UniqueId(uid)).ToArray();
            // Confirms every UID still exists before anything changes. For example, 10 UIDs with
            // one expunged returns 9 summaries and gives a 409, with no flags set and nothing
            // moved.
            var summaries = await folder.FetchAsync(uids, MessageSummaryItems.UniqueId, token);
            if (summaries.Count != uids.Length)
                throw new ApiException(409, "mail_selection_changed", "Część wiadomości już nie istnieje. Odśwież listę i wybierz ponownie.");
            // Stays empty for actions that do not move messages.
            var targetName = "";
            // The capability test passes when the server advertises MOVE, UIDPLUS or both.
            if (request.Action is "move" or "trash" or "archive")
            {
                // Deliberately no copy+delete fallback: a pipeline failure could leave duplicates.
                if ((client.Capabilities & (ImapCapabilities.Move | ImapCapabilities.UidPlus)) == 0)
                    throw new ApiException(422, "mail_move_unsupported", "Serwer nie obsługuje bezpiecznego przeniesienia wskazanych wiadomości (MOVE lub UIDPLUS).");
                // Archive/trash must always resolve a provider-advertised standards folder. They must not
                // fall back to the Move/Explorer target, which a server can reassign or expose as custom.
                var target = request.Action == "trash" ? await Special(client, FolderAttributes.Trash, token)
                    : request.Action == "archive" ? await Special(client, FolderAttributes.Archive, token)
                    : await client.GetFolderAsync(request.Target!, token);
                // Moving a folder's messages into the same folder is refused.
                if (target.FullName == folder.FullName) throw new ApiException(422, "mail_same_folder", "Wybierz inny folder docelowy.");
                await folder.MoveToAsync(uids, target, token);
                targetName = target.FullName;
            }
            else if (request.Action == "delete")
            {
                // Permanent deletion is only allowed in a folder that carries the Trash attribute.
                if (!folder.Attributes.HasFlag(FolderAttributes.Trash))
                    throw new ApiException(422, "mail_delete_trash_only", "Trwałe usuwanie jest dostępne tylko w folderze Kosz.");
                // With UIDPLUS, ExpungeAsync can be limited to these UIDs, so other messages
                // already marked \Deleted stay.
                if (!client.Capabilities.HasFlag(ImapCapabilities.UidPlus))
                    throw new ApiException(422, "mail_delete_unsupported", "Bez UIDPLUS nie można bezpiecznie usunąć wyłącznie wybranych wiadomości.");
                // The silent STORE (true) asks the server not to echo the new flags.
                await folder.AddFlagsAsync(uids, MessageFlags.Deleted, true, token);
                await folder.ExpungeAsync(uids, token);
            }
            else if (label is not null)
            {
                // Labels are read again under the connection gate, because the label may have been
                // deleted since the first lookup.
                var current = await mailboxStore.LabelsAsync(id, token);
                if (!current.Any(value => value.Id == label.Id))
                    throw new ApiException(409, "mail_label_changed", "Etykieta została usunięta. Odśwież etykiety.");
                // The keyword may be written if the folder allows arbitrary user keywords, or if
                // it already accepts this one.
                if (!folder.PermanentFlags.HasFlag(MessageFlags.UserDefined) &&
                    !folder.AcceptedKeywords.Contains(label.Keyword))
                    throw new ApiException(422, "mail_keywords_unsupported", "Ten folder nie pozwala zapisywać własnych etykiet IMAP.");
                var flags = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { label.Keyword };
                if (request.Action == "label") await folder.AddFlagsAsync(uids, MessageFlags.None, flags, true, token);
                else await folder.RemoveFlagsAsync(uids, MessageFlags.None, flags, true, token);
            }
            else
            {
                // star and unstar use \Flagged; read and unread use \Seen.
                var flag = request.Action is "star" or "unstar" ? MessageFlags.Flagged : MessageFlags.Seen;
                // read and star add the flag; unread and unstar remove it.
                if (request.Action is "read" or "star") await folder.AddFlagsAsync(uids, flag, true, token);
                else await folder.RemoveFlagsAsync(uids, flag, true, token);
            }
            return new MailBatchResult(uids.Length, targetName);
        }, ct);
        // Runs only after the lambda succeeded; an exception skips it and propagates.
        InvalidatePages(id);
        return result;
    }

    /// <summary>
    /// Runs operation on the account's pooled client while holding its gate, reconnecting first
    /// when needed. The operation must not call Imap for the same account, because SemaphoreSlim is
    /// not reentrant and the inner wait would not return.
    /// </summary>
    async Task<T> Imap<T>(MailAccount account, Func<ImapClient, CancellationToken, Task<T>> operation, CancellationToken ct)
    {
        // One per mailbox: protects mutable SELECT/search state without letting one account block another.
        ObjectDisposedException.ThrowIf(disposed, this);
        var state = connections.GetOrAdd(account.Id, _ => new Connection());
        await state.Gate.WaitAsync(ct);
        // The linked source is cancelled by either the caller's token or the 40-second deadline
        // set below.
        var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // One 40-second budget covers the store lookup, any reconnect and the operation
            // itself.
            deadline.CancelAfter(TimeSpan.FromSeconds(40));
            var phase = ConnectionPhase.Operation;
            try
            {
                // Reading the account again under the gate catches a settings change made while
                // this call was waiting.
                var current = await mailboxStore.GetAsync(account.Id, deadline.Token);
                if (current.Revision != account.Revision)
                    throw new ApiException(409, "mail_account_changed", "Ustawienia konta zmieniły się. Odśwież pocztę.");
                // A client that dropped, lost its login, or logged in under an older revision is
                // discarded.
                if (state.Client is not { IsConnected: true, IsAuthenticated: true } || state.Revision != account.Revision)
                {
                    state.Client?.Dispose();
                    state.Client = null;
                }
                // A client idle for more than two minutes is checked with NOOP. A network failure
                // then discards it and a new connection is made below. If the caller cancelled,
                // the exception reaches the outer handlers instead.
                if (state.Client is not null && DateTimeOffset.UtcNow - state.Used > TimeSpan.FromMinutes(2))
                {
                    // Validate an idle, potentially stale IMAP connection before reusing it.
                    // Never replay non-idempotent operations automatically if the protocol cannot be proven current.
                    try { await state.Client.NoOpAsync(deadline.Token); }
                    catch (Exception error) when (NetworkFailure(error) && !ct.IsCancellationRequested)
                    {
                        state.Client.Dispose();
                        state.Client = null;
                    }
                }
                // Connect and authenticate set the phase first, so a failure reports "łączenie z
                // serwerem" or "logowanie".
                if (state.Client is null)
                {
                    var settings = account.Settings;
                    state.Client = imapFactory();
                    phase = ConnectionPhase.Connect;
                    await state.Client.ConnectAsync(settings.ImapHost, settings.ImapPort,
                        Security(settings.ImapSecurity), deadline.Token);
                    phase = ConnectionPhase.Authenticate;
                    await state.Client.AuthenticateAsync(settings.Login, settings.Password, deadline.Token);
                    // The revision is recorded only after login succeeds. A failed connect or
                    // login leaves Client set until the network-failure handler below clears it.
                    state.Revision = account.Revision;
                }
                phase = ConnectionPhase.Operation;
                return await operation(state.Client, deadline.Token);
            }
            catch (MailKit.FolderNotFoundException)
            {
                // MailKit's not-found exceptions become 404 responses and keep the pooled client.
                // An ApiException thrown by the operation also passes through unchanged.
                throw new ApiException(404, "mail_folder_missing", "Folder nie istnieje lub został przeniesiony na serwerze. Odśwież listę folderów.");
            }
            catch (MailKit.MessageNotFoundException)
            {
                throw new ApiException(404, "mail_message_missing", "Wiadomość już nie istnieje. Odśwież listę.");
            }
            catch (Exception error) when (NetworkFailure(error))
            {
                // Any NetworkFailure drops the connection so the next call reconnects. This
                // includes deadline expiry and CommandException, so a NO or BAD reply that the
                // operation did not catch itself is reported as a connection error.
                state.Client?.Dispose();
                state.Client = null;
                // The caller's own token is passed, so only a cancellation by the caller stays an
                // OperationCanceledException. Expiry of the 40-second deadline becomes a timeout
                // message.
                throw ConnectionError(error, "IMAP", ct, account.Settings, phase);
            }
            finally
            {
                // Updated on success and on failure, before the gate is released.
                state.Used = DateTimeOffset.UtcNow;
                state.Gate.Release();
            }
        }
        finally
        {
            // The linked source is disposed only after the gate has been released.
            deadline.Dispose();
        }
    }

    /// <summary>
    /// Waits for any running operation on the account, then closes its client. The pool entry
    /// stays, and a later Imap call simply reconnects.
    /// </summary>
    public async Task ReleaseAsync(Guid id, CancellationToken ct)
    {
        // Deletion must release the pooled MailKit client before disposing the database.
        if (!connections.TryGetValue(id, out var state))
            return;
        await state.Gate.WaitAsync(ct);
        try
        {
            state.Client?.Dispose();
            state.Client = null;
        }
        finally
        {
            state.Gate.Release();
        }
    }

    /// <summary>
    /// Returns the message at uid in an already opened folder. A new downloaded copy goes into
    /// mimeCache. The caller owns the returned MimeMessage and disposes it.
    /// </summary>
    async Task<MimeMessage> Message(MailAccount account, IMailFolder folder, uint uid, CancellationToken ct)
    {
        
        // IMAP UIDs start at 1, so 0 can never name a message.
        if (uid == 0) throw new ApiException(400, "mail_uid", "Wybierz wiadomość.");
        var summary = await folder.FetchAsync(new List<UniqueId> { new(uid) }, MessageSummaryItems.Size, ct);
        if (summary.Count != 1) throw new ApiException(404, "mail_message_missing", "Wiadomość już nie istnieje.");
        // The relational pattern does not match a null Size, so a message whose size the server
        // did not report is refused like one above 25,000,000 bytes.
        if (summary[0].Size is not <= 25_000_000) throw new ApiException(422, "mail_size", "Podgląd obsługuje wiadomości do 25 MB.");
        // For example, revision 3, INBOX, UIDVALIDITY 1700 and uid 42 give
        // "<accountN>:3:INBOX:1700:42".
        var key = $"{account.Id:N}:{account.Revision}:{folder.FullName}:{folder.UidValidity}:{uid}";
        var bytes = mimeCache.Get(key);
        // On a cache miss the download is limited twice: Budget checks the library's progress
        // reports, and the copy loop counts the bytes it actually writes.
        if (bytes is null)
        {
            using Stream source = await folder.GetStreamAsync(new UniqueId(uid), ct,
                new Budget());
            using MemoryStream target = new();
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                // Checked before writing. For example, 24,990,000 buffered plus a 65,536-byte read
                // exceeds the limit and throws.
                if (target.Length + read > 25_000_000)
                    throw new ApiException(422, "mail_size", "Podgląd obsługuje wiadomości do 25 MB.");
                await target.WriteAsync(buffer.AsMemory(0, read), ct);
            }
            bytes = target.ToArray();
            mimeCache.Add(key, bytes);
        }
        // The stream over the cached array is opened read-only.
        return await MimeMessage.LoadAsync(new MemoryStream(bytes, false), ct);
    }

    /// <summary>
    /// Total bytes currently held by the MIME cache.
    /// </summary>
    internal long CachedMimeBytes => mimeCache.Bytes;

    public void Dispose()
    {
        
        disposed = true;
        foreach (var item in connections.Values) item.Client?.Dispose();
        connections.Clear();
        mimeCache.Clear();
    }

    /// <summary>
    /// Turns a fetched message into the reader view. For a message in the Drafts folder that
    /// carries a draft id header, it also restores the saved editor state.
    /// </summary>
    static LocalMailBody View(MimeMessage message, bool isDraft)
    {
        
        var rawHtml = message.HtmlBody ?? "";
        // The 2,000,000 limit counts characters of the raw HTML, checked before any cleaning.
        if (rawHtml.Length > 2_000_000) throw new ApiException(422, "mail_html_size", "Treść HTML jest zbyt duża do podglądu (limit 2 MB).");
        // Cleaned HTML with image references resolved against the message's own parts; the rest of
        // View uses only this version.
        var safeHtml = MailHtml.ResolveImages(MailHtml.Clean(rawHtml, true), message);
        // Prefers the text part. Without one, text comes from the cleaned HTML, and a message with
        // neither gets an empty string.
        var text = message.TextBody ?? (rawHtml.Length > 0 ? MailHtml.Plain(safeHtml) : "");
        
        // A missing or malformed header gives null rather than an error.
        var draftId = Guid.TryParse(message.Headers["X-Meteoryt-Draft"], out var parsedDraft) ? parsedDraft : (Guid?)null;
        var saveId = Guid.TryParse(message.Headers["X-Meteoryt-Save"], out var parsedSave) ? parsedSave : (Guid?)null;
        DraftEditor? editor = null;
        // Editor JSON is only read for a message in the Drafts folder that has a parsable draft id
        // header.
        if (isDraft && draftId.HasValue)
        {
            // The first leaf part with the custom draft content type holds the editor JSON written
            // by BuildMessage.
            var part = message.BodyParts.OfType<MimePart>().FirstOrDefault(value => value.ContentType.MimeType == "application/vnd.meteoryt.draft+json");
            if (part?.Content is { } content)
            {
                using MemoryStream stream = new();
                content.DecodeTo(stream);
                // Decoded JSON over 2,000,000 bytes, or JSON that fails to parse, leaves editor
                // null, and the Draft* fields then fall back to defaults.
                if (stream.Length <= 2_000_000)
                {
                    try { editor = JsonSerializer.Deserialize<DraftEditor>(stream.ToArray()); }
                    catch (JsonException) { }
                }
            }
        }
        // For restored drafts, To and Cc come from the raw header copies saved by BuildMessage,
        // keeping text that did not parse as addresses. Bcc is shown only for drafts. Reply-To
        // falls back to From. Attachment indexes are positions in message.Attachments, the same
        // order AttachmentAsync and forwarding use.
        var body = new LocalMailBody(
            message.Subject ?? "(bez tematu)",
            message.From.ToString(),
            isDraft && draftId.HasValue ? message.Headers["X-Meteoryt-To"] ?? message.To.ToString() : message.To.ToString(),
            (message.ReplyTo.Count > 0 ? message.ReplyTo : message.From).ToString(),
            message.MessageId ?? "",
            message.Date.ToString("yyyy-MM-dd HH:mm"),
            text,
            rawHtml.Length > 0 ? safeHtml : null,
            message.Attachments.Select((part, index) => new Tools.ImapAttachmentView(index, SafeName(part.ContentDisposition?.FileName ?? part.ContentType.Name ?? "zalacznik.eml"),
                part.ContentType.MimeType)).ToArray())
        {
            // Collects From, then To, then Cc, and drops later repeats of an email address without
            // regard to case. At most 100 correspondents are kept. HasRemoteImages is true when
            // any img in the cleaned HTML has an absolute http or https src.
            Correspondents = message.From.Mailboxes.Select(address => new MailCorrespondent(address.Address, address.Name ?? "", "from"))
                .Concat(message.To.Mailboxes.Select(address => new MailCorrespondent(address.Address, address.Name ?? "", "to")))
                .Concat(message.Cc.Mailboxes.Select(address => new MailCorrespondent(address.Address, address.Name ?? "", "cc")))
                .DistinctBy(address => address.Email, StringComparer.OrdinalIgnoreCase)
                .Take(100).ToArray(),
            Cc = isDraft && draftId.HasValue ? message.Headers["X-Meteoryt-Cc"] ?? message.Cc.ToString() : message.Cc.ToString(),
            Bcc = isDraft ? message.Headers["X-Meteoryt-Bcc"] ?? message.Bcc.ToString() : "",
            QuoteHtml = MailHtml.ForEditor(safeHtml),
            ReplyAddresses = (message.ReplyTo.Count > 0 ? message.ReplyTo : message.From).Mailboxes.Select(address => address.ToString()).ToArray(),
            ToAddresses = message.To.Mailboxes.Select(address => address.ToString()).ToArray(),
            CcAddresses = message.Cc.Mailboxes.Select(address => address.ToString()).ToArray(),
            IsDraft = isDraft,
            DraftId = isDraft ? draftId : null,
            DraftSaveId = isDraft ? saveId : null,
            HasRemoteImages = new AngleSharp.Html.Parser.HtmlParser().ParseDocument(safeHtml)
                .QuerySelectorAll("img[src]").Any(image =>
                    Uri.TryCreate(image.GetAttribute("src"), UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"),
            DraftEditorHtml = editor is null ? "" : MailHtml.ForEditor(MailHtml.ResolveImages(MailHtml.Clean(editor.Html, false), message)),
            DraftQuoteHtml = editor is null ? "" : MailHtml.ForEditor(MailHtml.ResolveImages(MailHtml.Clean(editor.Quote, false), message)),
            InReplyTo = message.InReplyTo ?? "",
            DraftEditorText = editor?.Text ?? MailHtml.Plain(MailHtml.Clean(editor?.Html ?? "", false)),
            DraftQuoteText = editor is null ? "" : MailHtml.Plain(MailHtml.Clean(editor.Quote, false)),
            DraftPlainMode = editor?.Plain ?? false,
            DraftIncludeQuote = editor?.IncludeQuote ?? true
        };
        return body;
    }

    /// <summary>
    /// Builds a MIME message from a browser draft. savingDraft makes To optional, keeps the raw
    /// recipient text in headers, and adds the editor JSON part. Forwarded attachments are fetched
    /// through Imap, so this must not run inside another Imap call for the same account.
    /// </summary>
    async Task<MimeMessage> BuildMessage(MailAccount account, MailDraft draft, bool savingDraft, CancellationToken ct)
    {

        // Every text field must be present and within its limit, at most 20 uploaded attachments
        // are allowed, and the editor and quote HTML share a 12,000,000-character limit.
        if (draft is null || draft.RequestId == Guid.Empty || draft.Subject is null || draft.Text is null ||
            draft.Subject.Length > 1_000 || draft.Subject.Any(char.IsControl) || draft.Text.Length > 1_000_000 ||
            draft.Html is null || draft.Html.Length > 10_000_000 ||
            draft.InReplyTo is null || draft.InReplyTo.Length > 1_000 || draft.InReplyTo.Any(char.IsControl) ||
            draft.EditorText is null || draft.EditorText.Length > 1_000_000 ||
            draft.Attachments is null || draft.Attachments.Count > 20 ||
            draft.EditorHtml is null || draft.QuotedHtml is null ||
            draft.EditorHtml.Length + draft.QuotedHtml.Length > 12_000_000)
            throw new ApiException(422, "mail_draft", "Sprawdź temat, treść i załączniki wiadomości (maksymalnie 20).");
        var message = new MimeMessage
        {
            Subject = draft.Subject,
            Date = DateTimeOffset.Now
        };
        // Any failure after this point disposes the message before rethrowing; on success the
        // caller owns it.
        try {
        message.From.Add(new MailboxAddress(account.Settings.DisplayName, account.Settings.Email));
        // To is required only when sending, while Cc and Bcc are always optional.
        foreach (var (raw, destination, field, required) in new[] {
            (draft.To, message.To, "To", !savingDraft), (draft.Cc, message.Cc, "Cc", false), (draft.Bcc, message.Bcc, "Bcc", false) })
        {
            // When saving, the raw field text goes into an extra header before parsing, so text
            // that fails to parse survives a save and View can restore it.
            if (raw is null || raw.Length > 8_000 || raw.Any(char.IsControl))
                throw new ApiException(422, "mail_recipient", "Nieprawidłowy adres odbiorcy.");
            // A valid reply preserves visible character quotes, commas, comments and group syntax instead of
            // having them reparsed as several free-form recipients.
            if (savingDraft) message.Headers.Add("X-Meteoryt-" + field, raw);
            // An empty optional field is skipped. An empty To when sending is passed on, and
            // Addresses rejects it because it is required.
            if (raw.Length == 0 && !required) continue;
            // While saving, a parse failure is ignored and the field stays empty in the message.
            // While sending, the same failure rejects the request.
            try { destination.AddRange(LocalMailboxClient.Addresses(raw, required)); }
            catch (ApiException error) when (savingDraft && error.Code == "mail_recipient") { } // Preserve restored text.
        }
        // Each field is already limited to 100 mailboxes; this limits all three together. For
        // example, 60 To plus 50 Cc fails.
        if (message.To.Count + message.Cc.Count + message.Bcc.Count > 100)
            throw new ApiException(422, "mail_recipient", "Maksymalnie 100 odbiorców łącznie.");
        // A reply sets In-Reply-To and starts References with the same id.
        if (draft.InReplyTo.Length > 0)
        {
            message.InReplyTo = draft.InReplyTo;
            message.References.Add(draft.InReplyTo);
        }
        var body = new BodyBuilder();
        long total = 0;
        // With HTML present, EmbedImages adds its inline images to body and to total, and the text
        // part is derived from the HTML, so draft.Text is not used.
        if (draft.Html.Length > 0)
        {
            body.HtmlBody = MailHtml.EmbedImages(draft.Html, body, ref total);
            body.TextBody = MailHtml.Plain(body.HtmlBody);
        }
        else body.TextBody = draft.Text;
        foreach (var file in draft.Attachments)
        {
            // The 20,000,000 limit applies to the Base64 text before it is decoded.
            if (file is null || file.Content is null || file.Content.Length > 20_000_000 ||
                file.Name is null || file.Name.Length > 1_000) throw new ApiException(422, "mail_attachment", "Nieprawidłowy załącznik.");
            byte[] bytes;
            try { bytes = Convert.FromBase64String(file.Content); }
            catch (FormatException) { throw new ApiException(422, "mail_attachment", "Nieprawidłowy załącznik."); }
            // Decoded attachments share one running total with the embedded images. For example,
            // 10,000,000 bytes of images plus a 6,000,000-byte file exceeds 15,000,000 and fails.
            total += bytes.Length;
            if (total > 15_000_000) throw new ApiException(422, "mail_attachment_size", "Obrazy i załączniki mogą mieć łącznie do 15 MB.");
            body.Attachments.Add(SafeName(file.Name), bytes);
        }
        // Source selects attachments of an existing message to forward, by their index in that
        // message's Attachments.
        if (draft.Source is { } source)
        {
            // At most 20 distinct indexes in 0–1000 are allowed, and uploaded plus forwarded
            // attachments may not exceed 20.
            if (source.Attachments is null ||
                source.Attachments.Length > 20 ||
                source.Attachments.Any(index => index is < 0 or > 1_000) ||
                source.Attachments.Distinct().Count() != source.Attachments.Length ||
                body.Attachments.Count + source.Attachments.Length > 20)
                throw new ApiException(422, "mail_attachment", "Nieprawidłowy wybór przekazywanych załączników.");
            var files = await Imap(account, async (client, token) =>
            {
                // The source folder opens read-only and must still match the UIDVALIDITY the
                // client saw.
                var folder = await Open(client, source.Folder, source.Validity, false, token);
                using var original = await Message(account, folder, source.Uid, token);
                var parts = original.Attachments.ToArray();
                var result = new List<(byte[] content, string name, ContentType type)>();
                foreach (var index in source.Attachments)
                {
                    // An index past the source's current attachments means the message has changed
                    // since it was listed.
                    if (index >= parts.Length) throw new ApiException(404, "mail_attachment", "Przekazywany załącznik już nie istnieje.");
                    var part = parts[index];
                    using var bytes = new MemoryStream();
                    // A leaf part is decoded from its transfer encoding; an attached message is
                    // written out whole.
                    if (part is MimeKit.MimePart leaf && leaf.Content is not null) await leaf.Content.DecodeToAsync(bytes, token);
                    else if (part is MessagePart nested && nested.Message is not null) await nested.Message.WriteToAsync(bytes, token);
                    else throw new ApiException(422, "mail_attachment", "Nieobsługiwany załącznik.");
                    // The original content type is kept, and the file name goes through SafeName
                    // with the same fallback as the reader view.
                    result.Add((bytes.ToArray(), SafeName(part.ContentDisposition?.FileName ?? part.ContentType.Name ?? "zalacznik.eml"), part.ContentType));
                }
                return result;
            }, ct);
            foreach (var (content, name, type) in files)
            {
                // Forwarded bytes count toward the same 15,000,000-byte total.
                total += content.Length;
                if (total > 15_000_000) throw new ApiException(422, "mail_attachment_size", "Obrazy i załączniki mogą mieć łącznie do 15 MB.");
                body.Attachments.Add(name, content, type);
            }
        }
        // Editor and quote HTML also have their images embedded into body, so the saved draft
        // carries them as parts.
        if (savingDraft)
        {
            var editorHtml = MailHtml.EmbedImages(draft.EditorHtml, body, ref total);
            var quotedHtml = MailHtml.EmbedImages(draft.QuotedHtml, body, ref total);
            var editor = JsonSerializer.SerializeToUtf8Bytes(new DraftEditor(editorHtml, quotedHtml, draft.PlainMode, draft.IncludeQuote, draft.EditorText));
            // The same 2,000,000-byte limit that View applies when reading the JSON back.
            if (editor.Length > 2_000_000) throw new ApiException(422, "mail_draft_size", "Edytowalny szkic przekracza limit 2 MB tekstu HTML.");
            // multipart/mixed holds the normal body first, then the Base64 inline JSON part that
            // View finds by its content type.
            message.Body = new Multipart("mixed")
            {
                body.ToMessageBody(),
                new MimePart("application", "vnd.meteoryt.draft+json")
                {
                    Content = new MimeContent(new MemoryStream(editor), ContentEncoding.Default),
                    ContentTransferEncoding = ContentEncoding.Base64,
                    ContentDisposition = new ContentDisposition(ContentDisposition.Inline)
                }
            };
        }
        else message.Body = body.ToMessageBody();
        return message;
        } catch { message.Dispose(); throw; }
    }

    /// <summary>
    /// Client timeouts are in milliseconds, 30 seconds per protocol command.
    /// </summary>
    public LocalMailboxClient(LocalMailboxStore store)
    {
        mailboxStore = store;
        imapFactory = () => new ImapClient { Timeout = 30_000 };
        smtpFactory = () => new SmtpClient { Timeout = 30_000 };
    }

    /// <summary>
    /// Chains to the public constructor and then replaces both factories.
    /// </summary>
    internal LocalMailboxClient(LocalMailboxStore store, Func<ImapClient> imap, Func<SmtpClient> smtp) : this(store)
    {
        imapFactory = imap;
        smtpFactory = smtp;
    }

    /// <summary>
    /// 1 means TLS from the first byte; any other value, 0 for example, means STARTTLS, which
    /// MailKit requires the server to offer.
    /// </summary>
    static SecureSocketOptions Security(int value) => value == 1 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls;
    /// <summary>
    /// Failures treated as transport or login problems. MailKit's AuthenticationException is a
    /// rejected login, while the System.Security one comes from TLS. Cancellation is included, so a
    /// deadline expiry is reported through ConnectionError.
    /// </summary>
    static bool NetworkFailure(Exception error) => error is IOException or System.Net.Sockets.SocketException or
        AuthenticationException or System.Security.Authentication.AuthenticationException or SslHandshakeException or OperationCanceledException or TimeoutException or
        CommandException or ProtocolException or ServiceNotConnectedException or ServiceNotAuthenticatedException;

    /// <summary>
    /// Builds the user-facing error for a failed IMAP or SMTP step: the endpoint, the security
    /// mode, the phase and the most specific reason found.
    /// </summary>
    internal static Exception ConnectionError(Exception error, string protocol, CancellationToken ct, MailAccountInput settings, ConnectionPhase phase)
    {
        // Preserve user cancellation as cancellation instead of masking it as a network outage.
        if (error is OperationCanceledException && ct.IsCancellationRequested) return error;
        protocol = protocol == "SMTP" ? "SMTP" : "IMAP";
        
        // Host of the protocol that failed; a null setting becomes an empty string.
        var host = ((protocol == "SMTP" ? settings.SmtpHost : settings.ImapHost) ?? "").Trim();
        
        // For example, "::1" becomes "[::1]", and an empty or unparsable host is replaced by a
        // fixed placeholder text.
        host = System.Uri.CheckHostName(host) switch
        {
            UriHostNameType.IPv6 => "[" + host.Trim('[', ']') + "]",
            UriHostNameType.Unknown => "nieprawidłowa nazwa serwera",
            _ => host
        };
        var port = protocol == "SMTP" ? settings.SmtpPort : settings.ImapPort;
        // Matches Security(): 1 is labelled SSL/TLS and every other value STARTTLS.
        var secure = (protocol == "SMTP" ? settings.SmtpSecurity : settings.ImapSecurity) == 1 ? "SSL/TLS" : "STARTTLS";
        var stage = phase switch
        {
            ConnectionPhase.Connect => "łączenie z serwerem",
            ConnectionPhase.Authenticate => "logowanie",
            ConnectionPhase.Disconnect => "zamykanie połączenia",
            _ => "operacja " + protocol
        };
        // For example, "IMAP: host:993 (SSL/TLS). Etap: logowanie. ".
        var prefix = $"{protocol}: {host}:{port} ({secure}). Etap: {stage}. ";
        SocketException? socket = null;
        var tls = false;
        var depth = 0;
        // Walks at most eight levels of inner exceptions. A TLS handshake or System.Security
        // authentication failure at any level sets tls, and the first SocketException found is
        // kept.
        for (Exception? current = error; current is not null && depth++ < 8; current = current.InnerException)
        {
            if (current is SslHandshakeException or System.Security.Authentication.AuthenticationException) tls = true;
            socket ??= current as SocketException;
        }
        // Reasons are tried in order: timeout, DNS, refused port, TLS, re-authentication, rejected
        // command, protocol mismatch, then a generic outage. For example, a deadline cancellation
        // becomes the timeout message even if a TLS exception is nested inside.
        var reason = error is OperationCanceledException or TimeoutException || socket?.SocketErrorCode == SocketError.TimedOut
            ? "Przekroczono czas oczekiwania na odpowiedź."
            : socket?.SocketErrorCode is SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData
            ? "Nie udało się ustalić adresu serwera przez DNS."
            : socket?.SocketErrorCode == SocketError.ConnectionRefused
            ? "Serwer odrzucił połączenie na wskazanym porcie."
            : tls ? "Nie udało się uzgodnić TLS lub zaakceptować certyfikatu. Sprawdź nazwę serwera, port i certyfikat."
            : error is ServiceNotAuthenticatedException ? "Serwer wymaga ponownego uwierzytelnienia."
            : error is CommandException ? "Serwer odrzucił polecenie protokołu."
            : error is ProtocolException ? "Serwer zwrócił odpowiedź niezgodną z oczekiwanym protokołem. Sprawdź port i szyfrowanie."
            : "Połączenie sieciowe zostało przerwane lub serwer jest niedostępny.";
        // Socket codes are appended only when a SocketException was found in the chain.
        var extra = socket is null ? "" : $" Kod sieci: {socket.SocketErrorCode} ({socket.NativeErrorCode}).";
        // A rejected login becomes a 422 flagged as a validation error, with a code that depends
        // on the protocol. Every other failure is a 502, and both keep the original exception as
        // the inner exception.
        return error is AuthenticationException
            ? new ApiException(422, protocol == "SMTP" ? "mail_smtp_authentication" : "mail_authentication",
                prefix + "Serwer odrzucił login lub hasło. Wpisz poprawne hasło (jeśli dostawca tego wymaga — hasło aplikacji).", error) { IsValidation = true }
            : new ApiException(502, "mail_connection", prefix + reason + extra, error);
    }

    /// <summary>
    /// Selects a folder by full name. A non-null validity must be nonzero and equal the folder's
    /// UIDVALIDITY; null skips the check. For example, validity 0 always gives a 409.
    /// </summary>
    static async Task<IMailFolder> Open(ImapClient client, string name, uint? validity, bool write, CancellationToken ct)
    {
        
        if (string.IsNullOrWhiteSpace(name) || name.Length > 1_000 || name.Any(char.IsControl)) throw new ApiException(400, "mail_folder", "Wybierz poprawny folder poczty.");
        var folder = await client.GetFolderAsync(name, ct);
        await folder.OpenAsync(write ? FolderAccess.ReadWrite : FolderAccess.ReadOnly, ct);
        if (validity is not null && (validity == 0 || folder.UidValidity != validity))
            throw new ApiException(409, "mail_folder_changed", "Folder zmienił identyfikatory wiadomości. Odśwież listę.");
        return folder;
    }

    /// <summary>
    /// Lists selectable folders with display names and roles. Unread counts are included only where
    /// STATUS succeeded.
    /// </summary>
    public async Task<IReadOnlyList<LocalMailFolder>> FoldersAsync(Guid id, CancellationToken ct)
    {
        
        var account = await mailboxStore.GetAsync(id, ct);
        return await Imap(account, async (client, token) =>
        {
            // Inbox is added first so it is included even if it is not listed under a personal
            // namespace.
            List<IMailFolder> folders = [client.Inbox];
            // STATUS is optional in IMAP4rev1. If one server refuses it, keep folder paths visible instead of
            // turning the whole account into an opaque namespace backend failure.
            var counted = new HashSet<string>(StringComparer.Ordinal);
            // If one namespace refuses LIST with STATUS, that namespace is listed again without
            // counts; the others keep theirs.
            foreach (var space in client.PersonalNamespaces)
            {
                try
                {
                    var listed = await client.GetFoldersAsync(space, StatusItems.Unread, false, token);
                    folders.AddRange(listed);
                    foreach (var folder in listed) counted.Add(folder.FullName);
                }
                catch (ImapCommandException)
                {
                    folders.AddRange(await client.GetFoldersAsync(space, false, token));
                }
            }
            // Duplicates are dropped by full name with the first occurrence kept, and \Noselect
            // folders are removed.
            var visible = folders
                .DistinctBy(folder => folder.FullName)
                .Where(folder => (folder.Attributes & FolderAttributes.NoSelect) == 0);
            // Bound our response.
            var normalized = visible.ToArray();
            // Counted after removing duplicates and \Noselect folders.
            if (normalized.Length > 1_000)
                throw new ApiException(422, "mail_folders_limit", "Konto ma ponad 1000 folderów; ta wersja nie obsługuje takiej liczby.");
            // Inbox sorts first, then by full name. Display names check Sent, Drafts, Trash, Junk
            // and Archive in that order. Roles check Sent, Drafts, Trash, Archive and Junk, and
            // then a folder matching the configured Sent name. Unread is null for folders without
            // a STATUS result.
            return normalized.OrderBy(folder => folder.FullName == client.Inbox.FullName ? 0 : 1)
                .ThenBy(folder => folder.FullName)
                .Select(folder => new LocalMailFolder(folder.FullName,
                        folder.FullName == client.Inbox.FullName ? "Odebrane" :
                        (folder.Attributes & FolderAttributes.Sent) != 0 ? "Wysłane" :
                        (folder.Attributes & FolderAttributes.Drafts) != 0 ? "Szkice" :
                        (folder.Attributes & FolderAttributes.Trash) != 0 ? "Kosz" :
                        (folder.Attributes & FolderAttributes.Junk) != 0 ? "Spam" :
                        (folder.Attributes & FolderAttributes.Archive) != 0 ? "Archiwum" : folder.Name,
                        folder.FullName == client.Inbox.FullName ? "inbox" :
                        (folder.Attributes & FolderAttributes.Sent) != 0 ? "sent" :
                        (folder.Attributes & FolderAttributes.Drafts) != 0 ? "drafts" :
                        (folder.Attributes & FolderAttributes.Trash) != 0 ? "trash" :
                        (folder.Attributes & FolderAttributes.Archive) != 0 ? "archive" :
                        (folder.Attributes & FolderAttributes.Junk) != 0 ? "junk" :
                        folder.FullName == account.Settings.SentFolder ? "sent" : "folder")
                    { Unread = counted.Contains(folder.FullName) ? folder.Unread : null })
                .ToArray();
        }, ct);
    }

    /// <summary>
    /// Opens read-only, so viewing never changes flags on the server. validity is required, and 0
    /// is always rejected by Open.
    /// </summary>
    public async Task<LocalMailBody> BodyAsync(Guid id, string name, uint uid, uint validity, CancellationToken ct)
    {
        
        var account = await mailboxStore.GetAsync(id, ct);
        return await Imap(account, async (client, token) =>
        {
            var folder = await Open(client, name, validity, false, token);
            using var message = await Message(account, folder, uid, token);
            // The Drafts attribute of the folder decides whether View restores editor state.
            return View(message, (folder.Attributes & FolderAttributes.Drafts) != 0);
        }, ct);
    }

    /// <summary>
    /// Sets or clears \Seen on one message after confirming the UID still exists, so a missing
    /// message gives a 404 instead of a STORE that changes nothing.
    /// </summary>
    public async Task FlagAsync(Guid id, string name, uint uid, uint validity, bool seen, CancellationToken ct)
    {
        // Kept separate from body fetch so opening a message can remain tolerant of servers rejecting STORE.
        var account = await mailboxStore.GetAsync(id, ct);
        await Imap(account, async (client, token) =>
        {
            var folder = await Open(client, name, validity, true, token);
            if (uid == 0) throw new ApiException(400, "mail_uid", "Wybierz wiadomość.");
            var summary = await folder.FetchAsync(new List<UniqueId> { new(uid) }, MessageSummaryItems.UniqueId, token);
            if (summary.Count != 1) throw new ApiException(404, "mail_message_missing", "Wiadomość już nie istnieje.");
            if (seen) await folder.AddFlagsAsync(new UniqueId(uid), MessageFlags.Seen, true, token);
            else await folder.RemoveFlagsAsync(new UniqueId(uid), MessageFlags.Seen, true, token);
            return true;
        }, ct);
    }

    /// <summary>
    /// Returns the decoded bytes and a safe file name for one attachment, chosen by its index in
    /// message.Attachments.
    /// </summary>
    public async Task<(byte[] Content, string Name)> AttachmentAsync(Guid id, string name, uint uid, uint validity, int index, CancellationToken ct)
    {
        
        var account = await mailboxStore.GetAsync(id, ct);
        return await Imap(account, async (client, token) =>
        {
            var folder = await Open(client, name, validity, false, token);
            using var message = await Message(account, folder, uid, token);
            // The 25 MB message budget still bounds attachment enumeration.
            var attachments = message.Attachments.Take(1_001).ToArray();
            // At most 1,001 attachments are enumerated and index must be below 1,000. For example,
            // index 1000 is a 404 even when the message has more parts.
            if (index < 0 || index >= attachments.Length || index >= 1_000) throw new ApiException(404, "mail_attachment", "Załącznik nie istnieje.");
            var part = attachments[index];
            using var stream = new MemoryStream();
            if (part is MimeKit.MimePart leaf && leaf.Content is not null) await leaf.Content.DecodeToAsync(stream, token);
            else if (part is MessagePart nested && nested.Message is not null) await nested.Message.WriteToAsync(stream, token);
            else throw new ApiException(422, "mail_attachment", "Nieobsługiwany format załącznika.");
            return (stream.ToArray(), SafeName(part.ContentDisposition?.FileName ?? part.ContentType.Name ?? "zalacznik.eml"));
        }, ct);
    }

    static string SafeName(string value)
    {
        
        // Backslashes become slashes so the last path segment is kept on any platform. Control
        // characters, double quotes and colons are removed and the result is cut to 200
        // characters. For example, "..\\docs\\report.pdf" becomes "report.pdf".
        var name = new string(Path.GetFileName(value.Replace('\\', '/')).Where(ch => !char.IsControl(ch) && ch is not ('"' or ':')).Take(200).ToArray());
        // A name left empty after filtering gets the fallback.
        return name.Length > 0 ? name : "zalacznik.bin";
    }

    /// <summary>
    /// Tests the stored settings with new IMAP and SMTP connections outside the pool.
    /// </summary>
    public async Task TestAsync(Guid id, CancellationToken ct)
    {
        var account = await mailboxStore.GetAsync(id, ct);
        await TestSettingsAsync(account.Settings, ct);
    }

    /// <summary>
    /// The store returns the settings that the given input would produce on this account at this
    /// revision, and those are tested without being saved.
    /// </summary>
    public async Task TestDraftAsync(Guid id, long revision, MailAccountInput input, CancellationToken ct)
    {
        var effective = await mailboxStore.TestSettingsAsync(id, revision, input, ct);
        await TestSettingsAsync(effective, ct);
    }

    internal async Task TestByEmailAsync(string email, CancellationToken ct)
    {
        var account = await mailboxStore.GetByEmailAsync(email, ct);
        await TestSettingsAsync(account.Settings, ct);
    }

    /// <summary>
    /// Logs in over IMAP and then over SMTP with new clients, each step under its own 40-second
    /// limit. An IMAP failure throws before SMTP is tried.
    /// </summary>
    async Task TestSettingsAsync(MailAccountInput settings, CancellationToken ct)
    {

        using (var imapTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
        using (var imap = imapFactory())
        {
            imapTimeout.CancelAfter(TimeSpan.FromSeconds(40));
            var imapPhase = ConnectionPhase.Connect;
            try
            {
                await imap.ConnectAsync(settings.ImapHost, settings.ImapPort,
                    Security(settings.ImapSecurity), imapTimeout.Token);
                imapPhase = ConnectionPhase.Authenticate;
                await imap.AuthenticateAsync(settings.Login, settings.Password, imapTimeout.Token);
                // Disconnect is tracked as its own phase, so a failure during QUIT or LOGOUT is
                // named as such.
                imapPhase = ConnectionPhase.Disconnect;
                await imap.DisconnectAsync(true, imapTimeout.Token);
            }
            catch (Exception error) when (NetworkFailure(error)) { throw ConnectionError(error, "IMAP", ct, settings, imapPhase); }
        }
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(40));
        using var smtp = smtpFactory();
        var phase = ConnectionPhase.Connect;
        try
        {
            // ConnectSmtp reports each phase back through this callback before that step starts.
            await ConnectSmtp(smtp, settings, timeout.Token, next => phase = next);
            phase = ConnectionPhase.Disconnect;
            await smtp.DisconnectAsync(true, timeout.Token);
        }
        catch (Exception error) when (NetworkFailure(error))
        {
            throw ConnectionError(error, "SMTP", ct, settings, phase);
        }
    }

    /// <summary>
    /// Connects and logs in to SMTP. An empty SMTP login or password falls back to the IMAP login
    /// or password, each separately.
    /// </summary>
    static async Task ConnectSmtp(SmtpClient client, MailAccountInput settings, CancellationToken ct, Action<ConnectionPhase> phase)
    {
        
        phase(ConnectionPhase.Connect);
        await client.ConnectAsync(settings.SmtpHost, settings.SmtpPort,
            Security(settings.SmtpSecurity), ct);
        phase(ConnectionPhase.Authenticate);
        await client.AuthenticateAsync(
            string.IsNullOrEmpty(settings.SmtpLogin) ? settings.Login : settings.SmtpLogin,
            string.IsNullOrEmpty(settings.SmtpPassword) ? settings.Password : settings.SmtpPassword, ct);
    }

    /// <summary>
    /// Parses a recipient field after replacing semicolons with commas, so either separator works.
    /// Groups, addresses without '@', more than 100 mailboxes and, when required, an empty list are
    /// all rejected.
    /// </summary>
    internal static InternetAddressList Addresses(string? value, bool required)
    {
        if (value is null || value.Length > 8_000 || value.Any(char.IsControl) || !InternetAddressList.TryParse(value.Replace(';', ','), out var parsed) ||
            parsed.Mailboxes.Count() > 100 ||
            parsed.Any(address => address is not MailboxAddress) ||
            parsed.Mailboxes.Any(address => !address.Address.Contains('@')) ||
            required && parsed.Count == 0)
            throw new ApiException(422, "mail_recipient", "Podaj poprawne adresy odbiorców (maksymalnie 100).");
        return parsed;
    }

    public Task<MailDelivery> SendAsync(Guid id, MailDraft draft, CancellationToken ct) => SendCore(id, draft, ct, null);

    /// <summary>
    /// beforeTransmit runs after SMTP login and before the "sending" claim is written, while the
    /// global send gate is held.
    /// </summary>
    internal Task<MailDelivery> SendCampaignAsync(Guid id, MailDraft draft,
        Func<Task>? beforeTransmit, CancellationToken ct) => SendCore(id, draft, ct, beforeTransmit);

    /// <summary>
    /// Sends one draft at most once per RequestId. A journal file named after the RequestId records
    /// "sending" before transmission and "sent" after acceptance.
    /// </summary>
    async Task<MailDelivery> SendCore(Guid id, MailDraft draft, CancellationToken ct,
        Func<Task>? beforeTransmit)
    {

        var account = await mailboxStore.GetAsync(id, ct);
        if (draft.Revision != account.Revision)
            throw new ApiException(409, "mail_account_changed", "Konto zmieniło się. Otwórz nową wiadomość ponownie.");
        // Built before taking the send gate; forwarded attachments may need an Imap call for this
        // account.
        using var message = await BuildMessage(account, draft, false, ct);
        // A hash of the whole draft JSON, so reusing a RequestId for different content is detected
        // against the journal.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(draft)));
        var path = Path.Combine(mailboxStore.JournalPath, draft.RequestId.ToString("N") + ".dat");
        // Writes with CancellationToken.None, so a caller cancelling cannot leave a claim
        // half-written.
        async Task Status(string status, string warning = "")
        {
            
            // The claim remains wrapped after it is committed to unknown; path recovery relies on the same protection.
            await LocalMailboxStore.WriteProtected(path, JsonSerializer.SerializeToUtf8Bytes(
                new DeliveryClaim(id, hash, status, message.MessageId, warning)), CancellationToken.None);
        }
        await sending.WaitAsync(ct);
        try
        {
            // Checked again under the gate, because the settings may have changed while this call
            // waited.
            var current = await mailboxStore.GetAsync(id, ct);
            if (current.Revision != account.Revision) throw new ApiException(409, "mail_account_changed",
                "Konto zmieniło się przed wysyłką. Otwórz nową wiadomość ponownie.");
            DeliveryClaim? existing = null;
            // The stored claim must belong to this account and to the same draft hash before it is
            // trusted.
            if (File.Exists(path))
            {
                var claim = await File.ReadAllBytesAsync(path, ct);
                existing = JsonSerializer.Deserialize<DeliveryClaim>(Tools.LocalSecretProtection.Unprotect(claim))
                    ?? throw new ApiException(409, "mail_delivery_state", "Nie można odczytać potwierdzenia wysyłki. Sprawdź folder Wysłane przed ponowieniem.");
                if (existing.Account != id || existing.Hash != hash)
                    throw new ApiException(409, "mail_delivery_changed", "To żądanie dotyczyło innej wiadomości. Utwórz nową wiadomość.");
                // A completed send returns its stored result without sending again. A "sending"
                // claim means an earlier attempt may have reached the server, so the request is
                // refused with a 409.
                if (existing.Status == "sent") return new MailDelivery("sent", existing.MessageId, existing.Warning);
                // An uncertain transmit may have reached the MTA. Replaying a new Message-ID could duplicate
                // mail whose 250 response was missing/unknown, so require human reconciliation.
                if (existing.Status == "sending")
                    throw new ApiException(409, "mail_delivery_unknown", "Serwer mógł przyjąć wiadomość. Sprawdź folder Wysłane lub odbiorcę przed ponowną wysyłką.");
            }
            // Reuses the Message-ID from a readable earlier claim; otherwise a new one is
            // generated.
            message.MessageId = existing?.MessageId ?? MimeUtils.GenerateMessageId();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Sending gets 60 seconds, more than the 40 used for IMAP.
            timeout.CancelAfter(TimeSpan.FromSeconds(60));
            using var smtp = smtpFactory();
            // Separates failures before transmission, which can be retried normally, from failures
            // during it, whose result is unknown.
            var transmitting = false;
            var phase = ConnectionPhase.Connect;
            try
            {
                await ConnectSmtp(smtp, account.Settings, timeout.Token, next => phase = next);
                phase = ConnectionPhase.Operation;
                if (beforeTransmit is not null) await beforeTransmit();
                // The claim is on disk before any message bytes go out, so a crash during
                // transmission leaves "sending" and blocks an automatic resend.
                await Status("sending");
                transmitting = true;
                await smtp.SendAsync(message, timeout.Token);
                // Recorded at once after acceptance, before the Sent copy and draft cleanup, which
                // can still fail.
                await Status("sent");
            }
            catch (Exception error) when (NetworkFailure(error))
            {
                // Once transmission has begun, any network failure is reported as an unknown
                // outcome, never as a failed send.
                if (transmitting)
                    throw new ApiException(409, "mail_delivery_unknown",
                        "Brak pewnego potwierdzenia wysyłki. Serwer mógł przyjąć wiadomość; sprawdź Wysłane lub odbiorcę. Program nie wyśle jej automatycznie ponownie.");
                // Before transmission no "sending" claim exists, so the same request can be
                // retried.
                throw ConnectionError(error, "SMTP", ct, account.Settings, phase);
            }
            // SMTP has accepted the message. A Sent-copy failure must be visible, not a false send failure.
            var warning = "";
            // Only when a Sent folder is configured. The copy is appended with \Seen and with
            // CancellationToken.None, limited only by Imap's own deadline.
            if (account.Settings.SentFolder.Length > 0)
            {
                try
                {
                    await Imap(account, async (client, token) =>
                    {
                        var sent = await client.GetFolderAsync(account.Settings.SentFolder, token);
                        await sent.AppendAsync(message, MessageFlags.Seen, token);
                        return true;
                    }, CancellationToken.None);
                }
                catch (Exception error) when (error is ApiException || NetworkFailure(error))
                {
                    // Any failure to store the Sent copy becomes a warning, because the message
                    // was already accepted.
                    warning = "Wiadomość wysłana. Nie udało się zapisać kopii w folderze Wysłane; nie wysyłaj jej ponownie.";
                }
            }
            // Removes the draft only if its newest version still has the UID, UIDVALIDITY and
            // revision that the browser sent. A conflict or failure adds to the warning rather
            // than failing the send.
            if (draft.DraftId is { } discard)
            {
                // Remove the draft's current version, not a stale browser copy saved from another window.
                try { await RemoveDraftAsync(id, discard, ct, draft.DraftUid, draft.DraftValidity, draft.Revision); }
                catch (Exception error) when (error is ApiException || NetworkFailure(error))
                { warning += " Wiadomość wysłana; szkic pozostał na serwerze."; }
            }
            // Saved again with the warning, so a repeated request gets the same result and warning
            // back.
            await Status("sent", warning);
            // Disconnect errors are ignored; delivery is already recorded.
            try { await smtp.DisconnectAsync(true, timeout.Token); }
            catch (Exception error) when (NetworkFailure(error)) { }
            return new MailDelivery("sent", message.MessageId, warning);
        }
        finally { sending.Release(); }
    }

    /// <summary>
    /// Saves a new version of a draft into the server's Drafts folder, removes the previous
    /// versions, and returns the new UID.
    /// </summary>
    public async Task<MailDraftSaved> SaveDraftAsync(Guid id, MailDraftSave request, CancellationToken ct)
    {
        // Both the draft id and the save id must be non-empty Guids, and the message is required.
        if (request.DraftId == Guid.Empty || request.SaveId == Guid.Empty || request.Message is null)
            throw new ApiException(400, "mail_draft_identity", "Nieprawidłowy identyfikator szkicu.");

        var account = await mailboxStore.GetAsync(id, ct);
        if (account.Revision != request.Message.Revision)
            throw new ApiException(409, "mail_account_changed", "Ustawienia konta zmieniły się. Otwórz szkic ponownie.");

        // The hash covers the browser's draft data, not the generated MIME, so repeating the same
        // save gives the same hash.
        using var message = await BuildMessage(account, request.Message, true, ct);
        // Hash the browser's logical draft, not MimeKit's current embed-image container. Restored drafts
        // contain their distinctly-addressable inline images, so a true replay still compares identically.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256
            .HashData(JsonSerializer.SerializeToUtf8Bytes(request.Message)));
        // The deterministic Message-ID and the hash header let a repeated save be recognised on
        // the server.
        message.MessageId = DraftMessageId(request.DraftId, request.SaveId);
        message.Headers.Add("X-Meteoryt-Draft", request.DraftId.ToString("N"));
        message.Headers.Add("X-Meteoryt-Save", request.SaveId.ToString("N"));
        message.Headers.Add("X-Meteoryt-Hash", hash);

        var result = await Imap(account, async (client, token) =>
        {
            // Drafts must be a single folder advertised by the server, opened read-write.
            var drafts = await Special(client, FolderAttributes.Drafts, token);
            await drafts.OpenAsync(FolderAccess.ReadWrite, token);
            if (!client.Capabilities.HasFlag(ImapCapabilities.UidPlus))
                throw new ApiException(422, "mail_drafts_unsupported", "Automatyczny zapis szkiców wymaga UIDPLUS, aby usuwać wyłącznie poprzednią wersję tego szkicu.");
            // UIDVALIDITY is only compared when the client claims an existing version (ExpectedUid
            // nonzero).
            if (request.ExpectedUid != 0 && request.ExpectedValidity != drafts.UidValidity)
                throw new ApiException(409, "mail_folder_changed", "Folder szkiców zmienił identyfikatory. Otwórz szkic ponownie.");

            // Looks for an earlier append of this exact save that is not marked deleted.
            var replay = await drafts.SearchAsync(SearchQuery
                .HeaderContains("Message-ID", message.MessageId!).And(SearchQuery.NotDeleted), token);
            if (replay.Count > 0)
            {
                if (replay.Count != 1) throw new ApiException(409, "mail_draft_conflict", "Serwer ma kilka kopii tej wersji szkicu. Odśwież folder szkiców.");
                var stored = await drafts.GetHeadersAsync(replay[0], token);
                // A copy with the same save id but a different hash is refused. A matching copy is
                // returned as the result without appending again.
                if (stored["X-Meteoryt-Hash"] != hash)
                    throw new ApiException(409, "mail_draft_conflict", "Identyfikator zapisu był użyty dla innej treści.");
                return new MailDraftSaved(request.DraftId, request.SaveId, drafts.FullName,
                    replay[0].Id, drafts.UidValidity, message.Attachments.Count());
            }

            // Only the newest existing version may be replaced. For example, with versions 40 and
            // 41 on the server and ExpectedUid 40, the maximum 41 differs and the save is refused.
            // A new draft (ExpectedUid 0) is also refused if versions already exist.
            var current = await DraftVersions(drafts, account, request.DraftId, token);
            // New messages start at zero. Existing drafts must still be open at the exact UID/UIDVALIDITY
            // they were loaded at; do not hijack a newer version saved from another browser window.
            if (current.Count > 0 && (request.ExpectedUid == 0 || current.Max(a => a.Id) != request.ExpectedUid))
                throw new ApiException(409, "mail_draft_conflict", "Ten szkic zmienił się w innym oknie. Nie nadpisano jego treści.");
            // The client expected an existing version, but none is left.
            if (current.Count == 0 && request.ExpectedUid != 0)
                throw new ApiException(409, "mail_draft_conflict", "Poprzednia wersja szkicu już nie istnieje.");

            // Append is completed before the obsolete version is marked. Marker replay and UIDVALIDITY
            // keep an unknown APPENDUID outcome recoverable instead of trusting guessed UIDs (RFC 3501).
            var uid = await drafts.AppendAsync(message, MessageFlags.Seen | MessageFlags.Draft, token);
            // UIDPLUS normally returns the new UID. If none came back, the appended copy stays,
            // and repeating the save with the same SaveId finds it through the Message-ID search.
            if (uid is null) throw new ApiException(409, "mail_draft_unconfirmed", "Brak identyfikatora zapisanego szkicu. Ponów zapis tej samej wersji, aby sprawdzić wynik.");
            // Old versions are removed only after the new one is stored, with a UID EXPUNGE
            // limited to those UIDs.
            if (current.Count > 0)
            {
                await drafts.AddFlagsAsync(current, MessageFlags.Deleted, true, token);
                await drafts.ExpungeAsync(current, token);
            }
            return new MailDraftSaved(request.DraftId, request.SaveId, drafts.FullName,
                uid.Value.Id, drafts.UidValidity, message.Attachments.Count());
        }, ct);
        InvalidatePages(id);
        return result;
    }

    /// <summary>
    /// Finds the live versions of a draft by its id header. Each match must not be marked deleted
    /// and must be from the account's own address, compared without regard to case. More than 20
    /// matches, or any match failing these checks, gives a 409, so nothing else is ever deleted.
    /// </summary>
    static async Task<IList<UniqueId>> DraftVersions(IMailFolder folder, MailAccount account, Guid draft, CancellationToken ct)
    {
        var found = await folder.SearchAsync(SearchQuery
            .HeaderContains("X-Meteoryt-Draft", draft.ToString("N")).And(SearchQuery.NotDeleted), ct);
        if (found.Count > 20) throw new ApiException(409, "mail_draft_conflict", "Zbyt wiele wersji jednego szkicu. Sprawdź folder szkiców.");
        if (found.Count == 0) return found;
        var rows = await folder.FetchAsync(found,
            MessageSummaryItems.UniqueId | MessageSummaryItems.Flags | MessageSummaryItems.Envelope, ct);
        // A lower fetch count than search count means a message disappeared in between, which also
        // refuses the operation.
        if (rows.Count != found.Count || rows.Any(row =>
            (row.Flags ?? MessageFlags.None).HasFlag(MessageFlags.Deleted) ||
            row.Envelope?.From.Mailboxes.Any(from => from.Address.Equals(account.Settings.Email, StringComparison.OrdinalIgnoreCase)) != true))
            throw new ApiException(409, "mail_draft_conflict", "Wskazane wiadomości nie są wersjami tego szkicu. Nie usunięto ich.");
        return found;
    }

    /// <summary>
    /// Deletes every stored version of a draft, provided the newest still matches expectedUid and
    /// expectedValidity. Stored UIDs are never 0, so with the default zeros any existing version
    /// causes a conflict. With no versions left, it succeeds without changing anything.
    /// </summary>
    public async Task RemoveDraftAsync(Guid id, Guid draftId, CancellationToken ct, uint expectedUid = 0, uint expectedValidity = 0, long? revision = null)
    {
        if (draftId == Guid.Empty) throw new ApiException(400, "mail_draft_identity", "Nieprawidłowy identyfikator szkicu.");
        // revision is optional; when it is given and the account has since changed, nothing is
        // removed.
        var account = await mailboxStore.GetAsync(id, ct);
        // Delivery supplies the immutable account revision that was transmitted. Do not remove the new
        // draft if the account changed while SMTP/SENT-copy work was still running.
        if (revision is not null && account.Revision != revision.Value)
            throw new ApiException(409, "mail_account_changed", "Ustawienia konta zmieniły się. Nie usunięto szkicu.");
        await Imap(account, async (client, token) =>
        {
            if (!client.Capabilities.HasFlag(ImapCapabilities.UidPlus))
                throw new ApiException(422, "mail_drafts_unsupported", "Serwer nie obsługuje bezpiecznego usunięcia wybranego szkicu.");
            var drafts = await Special(client, FolderAttributes.Drafts, token);
            await drafts.OpenAsync(FolderAccess.ReadWrite, token);
            var current = await DraftVersions(drafts, account, draftId, token);
            if (current.Count > 0 &&
                (drafts.UidValidity != expectedValidity || current.Max(uid => uid.Id) != expectedUid))
                throw new ApiException(409, "mail_draft_conflict", "Szkic zmienił się w innym oknie. Nie usunięto jego nowej wersji.");
            if (current.Count > 0)
            {
                await drafts.AddFlagsAsync(current, MessageFlags.Deleted, true, token);
                await drafts.ExpungeAsync(current, token);
            }
            return true;
        }, ct);
        InvalidatePages(id);
    }

    /// <summary>
    /// Creates a folder under Parent or renames Folder to Name, and returns the resulting full
    /// name.
    /// </summary>
    public async Task<string> ChangeFolderAsync(Guid id, MailFolderChange request, CancellationToken ct)
    {
        // Name must be 1–80 characters with no leading or trailing spaces, must not be "." or
        // "..", and must have no control characters, slashes, backslashes, '*' or '%'.
        if (request.Parent is null || request.Folder is null || request.Parent.Length > 1_000 ||
            request.Folder.Length > 1_000 || request.Parent.Any(char.IsControl) || request.Folder.Any(char.IsControl) ||
            request.Action is not ("create" or "rename") || request.Name is null ||
            request.Name.Length is < 1 or > 80 || request.Name != request.Name.Trim() ||
            request.Name is "." or ".." || request.Name.Any(character => char.IsControl(character) || "/\\*%".Contains(character)))
            throw new ApiException(422, "mail_folder_name", "Nazwa folderu: 1–80 znaków, bez ukośników, * i %.");

        var account = await mailboxStore.GetAsync(id, ct);
        if (account.Revision != request.Revision)
            throw new ApiException(409, "mail_account_changed", "Odśwież konto przed zmianą folderów.");

        var result = await Imap(account, async (client, token) =>
        {
            try
            {
                // An empty Parent is refused when there is no personal namespace, or on create
                // when the count is not exactly one. For example, creating with Parent "" across
                // two namespaces gives a 422. This also makes PersonalNamespaces[0] below safe to
                // read.
                if (client.PersonalNamespaces.Count == 0 || (request.Action == "create" && client.PersonalNamespaces.Count != 1))
                    if (request.Parent.Length == 0) throw new ApiException(422, "mail_namespace", "Wybierz folder nadrzędny w tym koncie.");
                if (request.Action == "create")
                {
                    // Counts folders in all personal namespaces; a create is refused once 1,000
                    // exist.
                    var count = 0;
                    foreach (var space in client.PersonalNamespaces)
                        count += (await client.GetFoldersAsync(space, false, token)).Count;
                    if (count >= 1000)
                        throw new ApiException(422, "mail_folders_limit", "Konto osiągnęło limit 1000 folderów obsługiwanych w interfejsie.");
                }
                var parent = request.Parent.Length == 0
                    ? client.GetFolder(client.PersonalNamespaces[0])
                    : await client.GetFolderAsync(request.Parent, token);
                // The server's own separator, which can differ from the characters already
                // rejected.
                if (request.Name.Contains(parent.DirectorySeparator))
                    throw new ApiException(422, "mail_folder_name", "Nazwa zawiera separator folderów tego serwera.");
                if (request.Action == "create")
                {
                    // Created as a folder that can hold messages; a null result gives a 422.
                    var created = await parent.CreateAsync(request.Name, true, token);
                    return (created ?? throw new ApiException(422, "mail_folder_create", "Serwer nie potwierdził utworzenia folderu.")).FullName;
                }
                var folder = await client.GetFolderAsync(request.Folder, token);
                // Folders with any special-use attribute, Inbox, namespace roots and the
                // configured Sent folder cannot be renamed.
                var system = FolderAttributes.All | FolderAttributes.Archive | FolderAttributes.Drafts |
                             FolderAttributes.Flagged | FolderAttributes.Important | FolderAttributes.Junk |
                             FolderAttributes.Sent | FolderAttributes.Trash;
                if (object.ReferenceEquals(folder, client.Inbox) || folder.IsNamespace || (folder.Attributes & system) != 0 ||
                    folder.FullName == account.Settings.SentFolder)
                    throw new ApiException(422, "mail_system_folder", "Nie zmieniaj nazwy folderu systemowego lub skonfigurowanego folderu Wysłane.");
                // Keeps the folder under its current parent; Parent is used only when the folder
                // has none.
                await folder.RenameAsync(folder.ParentFolder ?? parent, request.Name, token);
                return folder.FullName;
            }
            catch (ImapCommandException)
            {
                // A rejected command is handled inside the operation, so it becomes a 422 and Imap
                // keeps the connection.
                throw new ApiException(422, "mail_folder_rejected", "Serwer odrzucił zmianę folderu „" + request.Name +
                    "”. Sprawdź, czy nazwa jest wolna i konto ma odpowiednie uprawnienia.");
            }
        }, ct);
        InvalidatePages(id);
        return result;
    }

    /// <summary>
    /// Total UIDs held by all cached snapshots.
    /// </summary>
    internal int CachedSearchUids => pages.Values.Sum(value => value.Uids?.Length ?? 0);

    /// <summary>
    /// Builds one IMAP search from the free-text query and the filters. Label and attachment
    /// filtering are applied by MessagesAsync instead.
    /// </summary>
    static SearchQuery Search(string query, MailSearch filter)
    {
        // Every value, including empty ones, must be non-null, at most 200 characters and free of
        // control characters.
        if (new[] { filter.From, filter.To, filter.Subject, filter.After, filter.Before, filter.Label, query }
            .Any(value => value is null || value.Length > 200 || value.Any(char.IsControl)))
            throw new ApiException(400, "mail_search", "Niepoprawne filtry poczty (maksymalnie 200 znaków).");
        // Starts from not-deleted, so every search skips messages marked \Deleted.
        var predicates = SearchQuery.NotDeleted;
        // Free text matches subject, from, to or body; each field filter below narrows the result
        // further.
        if (!string.IsNullOrWhiteSpace(query))
            predicates = predicates.And(SearchQuery.SubjectContains(query).Or(SearchQuery.FromContains(query)).Or(SearchQuery.ToContains(query)).Or(SearchQuery.BodyContains(query)));
        if (filter.From.Length > 0) predicates = predicates.And(SearchQuery.FromContains(filter.From));
        if (filter.To.Length > 0) predicates = predicates.And(SearchQuery.ToContains(filter.To));
        if (filter.Subject.Length > 0) predicates = predicates.And(SearchQuery.SubjectContains(filter.Subject));
        foreach (var (raw, after) in new[] { (filter.After, true), (filter.Before, false) })
        {
            if (raw.Length == 0) continue;
            // Dates must be yyyy-MM-dd in the invariant culture; a day that does not exist fails
            // to parse and gives a 400.
            if (!DateTime.TryParseExact(raw, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var date))
                throw new ApiException(400, "mail_search_date", "Podaj datę w formacie RRRR-MM-DD.");
            predicates = predicates.And(after ? SearchQuery.DeliveredAfter(date) : SearchQuery.DeliveredBefore(date));
        }
        if (filter.Unread) predicates = predicates.And(SearchQuery.NotSeen);
        if (filter.Starred) predicates = predicates.And(SearchQuery.Flagged);
        return predicates;
    }

    /// <summary>
    /// Returns one page of up to 50 messages, newest first. Without a cursor it creates a snapshot;
    /// with one it continues that snapshot.
    /// </summary>
    public async Task<LocalMailPage> MessagesAsync(Guid id, string name, string? query, string? cursor, CancellationToken ct, MailSearch? filters = null)
    {
        var filter = filters ?? new MailSearch("", "", "", "", "", false, false, false, "");
        var rawQuery = query ?? "";
        // Filters are validated before any database or server work.
        var search = Search(rawQuery, filter);
        // Query text plus the serialized filter identify the search; a cursor only works with the
        // same pair.
        var identity = rawQuery + "\n" + System.Text.Json.JsonSerializer.Serialize(filter);
        var account = await mailboxStore.GetAsync(id, ct);
        var labels = await mailboxStore.LabelsAsync(id, ct);
        // A label filter becomes a keyword search on that label's IMAP keyword; an unknown label
        // id gives a 422.
        if (filter.Label.Length > 0) search = search.And(SearchQuery.HasKeyword((labels.SingleOrDefault(value => value.Id.ToString().Equals(filter.Label, StringComparison.OrdinalIgnoreCase))
            ?? throw new ApiException(422, "mail_label", "Wybierz istniejącą etykietę tego konta.")).Keyword));
        return await Imap(account, async (client, token) =>
        {
            // Opened without a UIDVALIDITY check; a continued cursor compares the snapshot's value
            // instead.
            var folder = await Open(client, name, null, false, token);
            Snapshot snapshot;
            Guid cursorId;
            int index;
            ulong ceiling;
            if (string.IsNullOrEmpty(cursor))
            {
                UniqueId[]? candidates = null;
                // The attachment flag is not part of this test, so an attachment-only filter still
                // pages the whole folder by index.
                var noPredicate = rawQuery.Length == 0 && filter.From.Length == 0 && filter.To.Length == 0 &&
                    filter.Subject.Length == 0 && filter.After.Length == 0 && filter.Before.Length == 0 &&
                    !filter.Unread && !filter.Starred && filter.Label.Length == 0;
                // With any filter, matching UIDs are fetched once and sorted by descending UID.
                // Folders over 200,000 messages must first pass an ESEARCH count.
                if (!noPredicate)
                {
                    // A large server-side result set is still too large to keep in the page cache.
                    // Require optional ESEARCH and cache a result only after the server has bounded it.
                    if (folder.Count > 200_000)
                    {
                        if (!client.Capabilities.HasFlag(ImapCapabilities.ESearch))
                            throw new ApiException(422, "mail_search_capability", "Wyszukiwanie w folderze ponad 200 000 wiadomości wymaga ESEARCH na serwerze IMAP. Zwykłe przeglądanie folderu jest dostępne.");
                        var matches = await folder.SearchAsync(SearchOptions.Count, search, token);
                        if (matches.Count > 200_000) throw new ApiException(422, "mail_search_limit", "Wyszukiwanie zwróciło ponad 200 000 wyników. Zawęź nadawcę, daty lub temat.");
                    }
                    var allMatches = folder.Count == 0 ? [] : await folder.SearchAsync(search, token);
                    if (allMatches.Count > 200_000) throw new ApiException(422, "mail_search_limit", "Wyszukiwanie zwróciło ponad 200 000 wyników. Zawęź nadawcę, daty lub temat.");
                    candidates = allMatches.OrderByDescending(uid => uid.Id).ToArray();
                }
                // The attachment filter needs body structures, so it is limited to 20,000
                // candidates. Without other filters the folder's message count is used. The
                // ceiling is UIDNEXT, or 2^32 when the server gives none.
                if (filter.Attachments && (candidates?.Length ?? folder.Count) > 20_000)
                    throw new ApiException(422, "mail_attachment_search_limit", "Filtr załączników sprawdza strukturę MIME. Zawęź daty, nadawcę lub temat do najwyżej 20 000 wiadomości.");
                // Freeze one consistent snapshot: UID ceiling prevents new delivery from renumbering the cursor.
                ceiling = (folder.UidNext?.Id ?? (1UL << 32));
                // Cache only replayable IDs. An unrestricted folder is ranked by descending MailKit index.
                snapshot = new Snapshot(id, account.Revision, name, identity, folder.UidValidity,
                    candidates, candidates?.Length ?? folder.Count, ceiling, DateTimeOffset.UtcNow.AddMinutes(30));
                // Each first page gets a new cursor id, so two searches never share a snapshot.
                cursorId = Guid.NewGuid();
                lock (pageGate)
                {
                    // Expired snapshots are dropped first. Then the earliest-expiring ones go
                    // while there are 64 or more, or while the cached UIDs plus the new ones
                    // exceed 400,000. For example, two cached sets of 150,000 force one out before
                    // a third of 150,000 is added. The loop ends because a single set is at most
                    // 200,000.
                    foreach (var stale in pages.Where(pair => pair.Value.Expires < DateTimeOffset.UtcNow).ToArray())
                        pages.TryRemove(stale.Key, out _);
                    while (pages.Count >= 64 || pages.Values.Sum(value => value.Uids?.Length ?? 0) + (candidates?.Length ?? 0) > 400_000)
                        pages.TryRemove(pages.MinBy(pair => pair.Value.Expires).Key, out _);
                    pages[cursorId] = snapshot;
                }
                // An unfiltered folder starts at its last index (newest) and counts down; a
                // filtered set starts at position 0 of its descending UID array.
                index = candidates is null ? folder.Count - 1 : 0;
            }
            else
            {
                // A cursor has the form "<cursorIdN>:<index>:<ceiling>". It must name a live
                // snapshot of this account, revision, folder, query and UIDVALIDITY, with index
                // from -1 to Count and a ceiling no higher than the snapshot's.
                var parts = cursor.Split(':');
                if (parts.Length != 3 || !Guid.TryParseExact(parts[0], "N", out cursorId) ||
                    !int.TryParse(parts[1], out index) || !ulong.TryParse(parts[2], out ceiling) ||
                    !pages.TryGetValue(cursorId, out var value) || value.Account != id || value.Revision != account.Revision ||
                    value.Folder != name || value.Query != identity || value.Validity != folder.UidValidity || value.Expires < DateTimeOffset.UtcNow ||
                    index < -1 || index > value.Count || ceiling > value.Ceiling)
                    throw new ApiException(409, "mail_page_expired", "Lista poczty zmieniła się lub wygasła. Kliknij Odśwież.");
                snapshot = value;
            }
            // The cursor of the page being returned, sent back so the client can reload the same
            // page.
            var cursorText = $"{cursorId:N}:{index}:{ceiling}";
            var items = MessageSummaryItems.UniqueId | MessageSummaryItems.Size | MessageSummaryItems.Flags |
                        MessageSummaryItems.Envelope | MessageSummaryItems.BodyStructure;
            IList<IMessageSummary> rows;
            int offset;
            if (snapshot.Uids is not null)
            {
                // Filtered paging takes the next 50 UIDs of the snapshot and moves forward by
                // however many were taken.
                var chunk = snapshot.Uids.Skip(index).Take(50).ToArray();
                rows = chunk.Length == 0 ? [] : await folder.FetchAsync(chunk, items, token);
                offset = index + chunk.Length;
            }
            else
            {
                // Clamped in case the folder shrank. For example, Count 120 from index 119 fetches
                // 70–119 and continues at 69, then 20–69, then 0–19 with offset -1, which ends
                // paging.
                var end = Math.Min(index, folder.Count - 1);
                var first = Math.Max(0, end - 49);
                rows = end < 0 ? [] : await folder.FetchAsync(first, end, items, token);
                offset = first - 1;
            }
            // UIDs at or above the ceiling are hidden, so mail that arrived after the snapshot, or
            // rows already shown whose index moved after an expunge, do not repeat. Rows without
            // flags or marked \Deleted are also hidden.
            var visible = rows.Where(row => row.UniqueId.Id < ceiling &&
                row.Flags.HasValue && !row.Flags.Value.HasFlag(MessageFlags.Deleted))
                .OrderByDescending(row => row.UniqueId.Id).ToArray();
            // Lowered to the smallest UID shown, so the next page only shows older messages.
            if (visible.Length > 0) ceiling = visible.Min(row => (ulong)row.UniqueId.Id);
            // Unfiltered paging continues while offset is at least 0; filtered paging continues
            // while the position is inside the UID array.
            var more = snapshot.Uids is null ? offset >= 0 : offset < snapshot.Uids.Length;
            // The attachment filter is applied after fetching, so a page can be shorter than 50 or
            // empty while more pages remain. The count stays the snapshot's.
            return new LocalMailPage(folder.UidValidity, snapshot.Count, visible
                    .Select(row => (Row: row, Attachments: row.Attachments.Count()))
                    .Where(item => !filter.Attachments || item.Attachments > 0)
                    .Select(item =>
                    {
                        var row = item.Row;
                        // Labels are the account labels whose keyword the row carries.
                        return new LocalMailMessage(row.UniqueId.Id, row.Envelope?.Subject ?? "(bez tematu)",
                            row.Envelope?.From.ToString() ?? "", row.Envelope?.Date?.ToString("yyyy-MM-dd HH:mm") ?? "",
                            (row.Flags ?? MessageFlags.None).HasFlag(MessageFlags.Seen),
                            row.Size ?? 0, (row.Flags ?? MessageFlags.None).HasFlag(MessageFlags.Flagged),
                            item.Attachments > 0)
                        {
                            AttachmentCount = item.Attachments,
                            Labels = labels.Where(label => row.Keywords?.Contains(label.Keyword) == true).Select(label => label.Id).ToArray()
                        };
                    }).ToArray(), more ? $"{cursorId:N}:{offset}:{ceiling}" : null)
                { Cursor = cursorText };
        }, ct);
    }

    /// <summary>
    /// Drops every snapshot of the account, so its open cursors then get mail_page_expired.
    /// ConcurrentDictionary permits removal during this enumeration.
    /// </summary>
    void InvalidatePages(Guid id)
    {
        foreach (var pair in pages.Where(pair => pair.Value.Account == id))
            pages.TryRemove(pair.Key, out _);
    }
}
