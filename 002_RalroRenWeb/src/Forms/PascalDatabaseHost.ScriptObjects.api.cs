/*
 * Queues outgoing e-mail and internal messages for Pascal scripts. SendMail validates its
 * arguments and picks a mailbox the user may use. It builds a MIME message whose attachments and
 * inline images come only from exports of the current operation or from files chosen in the form.
 * It then writes the dk_mails row, its raw MIME and the attachment rows in that order, because
 * each insert needs the id returned by the one before. SendMessage resolves one recipient or all
 * active users and inserts one dk_messages row per recipient. Both methods require write mode and
 * a numeric logged-in user.
 */
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using RalroRen.Web.Database;
using RalroRen.Web.Mail;
using RalroRen.Web.Pascal;
using MimeKit;
using MimeKit.Utils;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Globalization;
using System.Security.Cryptography;
using System.Data.Common;

namespace RalroRen.Web.Forms;

public sealed partial class PascalDatabaseHost
{
    public object? SendMail(IReadOnlyList<object?> args, bool plannerReminder = false)
    {
        // Takes five arguments without attachments, or six when a semicolon-separated attachment
        // list is given; Arg returns an empty string for a missing sixth argument.
        if (args.Count is < 5 or > 6)
            throw Failure("SendMail wymaga skrzynki, odbiorcy, tematu, treści, terminu i opcjonalnych załączników.");
        RequireWrite();
        // Rejects a setup authorization profile, or a UserId that is non-numeric or not positive.
        // NumberStyles.None also rejects signs and surrounding spaces.
        if (setupAuthorization is not null || !long.TryParse(UserId, NumberStyles.None, CultureInfo.InvariantCulture, out var user)
            || user <= 0)
            throw Failure("SendMail wymaga zalogowanego użytkownika i transakcji biznesowej.");
        string Arg(int index)
            => index < args.Count ? Text(args[index]).Trim() : "";
        (string Name, byte[] Bytes, string Type) SafeSourceMailFile(string path, ref long total, ref int parts)
        {
            // parts and total are shared by reference across attachments and embedded images, so
            // the 20-file and 5.5 MB limits apply to both together.
            if (++parts > 20)
                throw Failure("SendMail obsługuje do 20 załączników i obrazów.");
            var normalized = path.Replace('\\', '/');
            // Only the last path segment becomes the file name; for example,
            // "source-input\a\b.pdf" gives "b.pdf".
            var name = normalized.Split('/')[^1];
            if (name.Length is 0 or > 200 || name is "." or ".."
                || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw Failure("SendMail: nieprawidłowa nazwa załącznika.");
            byte[]? bytes = null;
            // Bytes come only from a known export of this operation or, for paths under
            // source-input/, from ReadInputFile; any other path leaves bytes null and fails with
            // 422.
            if (SourceTextExports.Known(context, path))
                bytes = SourceTextExports.Read(context, path);
            else if (normalized.StartsWith("source-input/", StringComparison.OrdinalIgnoreCase))
                bytes = ReadInputFile?.Invoke(path);
            if (bytes is null)
                throw new ApiException(422, "source_mail_attachment_scope",
                    "SendMail: załącznik musi pochodzić z bieżącej operacji albo z pliku wybranego w formularzu.");
            // The running total is increased before the check, so the file that crosses 5,500,000
            // bytes makes the whole call fail.
            total += bytes.Length;
            if (total > 5_500_000)
                throw Failure("SendMail: załączniki i obrazy przekraczają łącznie 5,5 MB.");
            return (name, bytes, MimeTypes.GetMimeType(name));
        }
        var mailbox = Arg(0);
        var recipients = Arg(1);
        var subject = Arg(2);
        var body = Arg(3);
        var delivery = Arg(4);
        var attachments = Arg(5);
        long selectedMailbox = 0;
        // An empty mailbox means 0 (any mailbox), while a non-empty one must be plain digits. The
        // body must be 1 to 250000 characters with no NUL, and the subject at most 250 characters
        // with no control characters.
        if (mailbox.Length > 0
            && !long.TryParse(mailbox, NumberStyles.None, CultureInfo.InvariantCulture, out selectedMailbox)
            || body.Length is 0 or > 250000 || body.Contains('\0')
            || subject.Length > 250 || subject.Any(char.IsControl)
            || attachments.Length > 32000 || attachments.Any(char.IsControl))
            throw Failure("SendMail: nieprawidłowa skrzynka, temat, treść lub lista załączników.");
        var recipientAddresses = ReadSourceMailRecipients(recipients);
        var mailboxColumns = Columns("dk_mailbox");
        if (!new[] { "id", "aktywne", "id_opiekun", "email", "podpis" }.All(mailboxColumns.ContainsKey))
            throw Failure("SendMail: brakuje pól konfiguracji skrzynki.");
        // The optional prywatne and domyslne columns add a filter or an ordering only when they
        // exist, so the query still runs without them.
        var privateFilter = mailboxColumns.ContainsKey("prywatne") ? " AND (COALESCE(prywatne,0)=0 OR id_opiekun=@user)" : "";
        var defaultOrder = mailboxColumns.ContainsKey("domyslne") ? "COALESCE(domyslne,0) DESC," : "";
        var reminderScope = plannerReminder ? " AND typ=1" : "";
        // Ordering puts the user's own mailboxes first, then default ones, then the lowest id.
        // @box=0 turns off the id filter, and planner reminders keep only typ=1 mailboxes.
        var mailboxCursor = QueryParameters(
            "SELECT id,email,podpis FROM dk_mailbox\nWHERE aktywne=1 AND (id_opiekun=@user OR COALESCE(id_opiekun,0)=0)" + privateFilter + reminderScope +
            " AND (@box=0 OR id=@box) ORDER BY (id_opiekun=@user) DESC," + defaultOrder + "id LIMIT 1",
            1, 0, ("@user", user), ("@box", selectedMailbox));
        // Finding no mailbox when none was requested is not an error: the script gets an info
        // message and an empty string, and nothing is queued.
        if (mailboxCursor.End && selectedMailbox == 0)
        {
            context.Messages.Add(new PascalMessage("info", "SendMail: skonfiguruj dostępną skrzynkę, aby zakolejkować wiadomość."));
            return "";
        }
        // An explicitly requested mailbox that is not found, or any mailbox that fails permission
        // check 6, ends with 403.
        if (mailboxCursor.End || !_permissionCheck(6, "dk_mailbox", mailboxCursor.Cell(0)))
            throw new ApiException(403, "source_mail_mailbox", "SendMail: wybrana skrzynka jest niedostępna dla bieżącego użytkownika.");
        var mailboxId = long.Parse(mailboxCursor.Cell(0), CultureInfo.InvariantCulture);
        if (!MailboxAddress.TryParse(mailboxCursor.Cell(1), out var sender) || !sender.Address.Contains('@'))
            throw Failure("SendMail: skrzynka nie zawiera poprawnego adresu nadawcy.");
        var senderName = mailboxCursor.Cell(2).Trim();
        if (senderName.Any(char.IsControl)) throw Failure("SendMail: podpis nadawcy zawiera niedozwolone znaki.");
        var now = Now;
        // ParseSourceDeliveryDate gets now plus two minutes as its second argument. Its result is
        // used as both the MIME Date header and data_w.
        var scheduledDate = ParseSourceDeliveryDate(delivery, now.AddMinutes(2));
        var messageId = MimeUtils.GenerateMessageId(
            plannerReminder ? PlannerReminderMailDomain : "mailer.example");
        using var message = new MimeKit.MimeMessage
        {
            Subject = subject,
            Date = new DateTimeOffset(scheduledDate),
            MessageId = messageId,
        };
        message.From.Add(new MailboxAddress(senderName, sender.Address));
        foreach (var recipient in recipientAddresses) message.To.Add(recipient);
        var builder = new BodyBuilder();
        var selectedFiles = new List<(string Name, string Type)>();
        var listedFileBytes = 0L;
        var listedFileCount = 0;
        // Attachments are read in list order, and empty entries between semicolons are skipped.
        foreach (var selected in attachments.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var file = SafeSourceMailFile(selected, ref listedFileBytes, ref listedFileCount);
            builder.Attachments.Add(file.Name, file.Bytes, ContentType.Parse(file.Type));
            selectedFiles.Add((file.Name, file.Type));
        }
        var document = new AngleSharp.Html.Parser.HtmlParser().ParseDocument(body);
        var embedded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var image in document.QuerySelectorAll("img[src]"))
        {
            var source = image.GetAttribute("src")!;
            // Images pointing anywhere else keep their src unchanged; only export and source-input
            // images are embedded.
            if (!SourceTextExports.Known(context, source)
                && !source.Replace('\\', '/').StartsWith("source-input/", StringComparison.OrdinalIgnoreCase)) continue;
            // The case-insensitive dictionary lets repeated src values share one linked resource,
            // so each counts once toward the limits.
            if (embedded.TryGetValue(source, out var contentId) is false)
            {
                var image0 = SafeSourceMailFile(source, ref listedFileBytes, ref listedFileCount);
                if (!image0.Type.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                    throw Failure("SendMail: osadzany plik nie jest obrazem.");
                var entity = builder.LinkedResources.Add(image0.Name, image0.Bytes, ContentType.Parse(image0.Type));
                entity.ContentId = contentId = MimeUtils.GenerateMessageId("mailer.example");
                embedded.Add(source, contentId);
            }
            image.SetAttribute("src", "cid:" + contentId);
        }
        // The HTML is cleaned after the src values are rewritten to cid: references, and the
        // plain-text part is made from the cleaned HTML.
        builder.HtmlBody = MailHtml.Clean(document.DocumentElement.OuterHtml, true);
        builder.TextBody = MailHtml.Plain(builder.HtmlBody);
        message.Body = builder.ToMessageBody();
        using var stream = new MemoryStream();
        message.WriteTo(stream, cancellationToken);
        // The 8 MB limit applies to the fully encoded message, which base64 makes larger than the
        // 5.5 MB of raw files.
        if (stream.Length > 8_000_000)
            throw Failure("SendMail: wiadomość MIME przekracza limit 8 MB.");
        var mime = stream.ToArray();
        // Write permission is checked on every table about to be written; dk_mailattachments is
        // checked only when files are attached.
        foreach (var table in selectedFiles.Count is 0
                     ? new[] { MailTable, "dk_maildata" }
                     : new[] { MailTable, "dk_maildata", "dk_mailattachments" })
            if (!_permissionCheck(1, table, "0"))
                throw new ApiException(403, "source_mail_forbidden", "SendMail: brak prawa zapisu kolejki poczty.");
        var mailColumns = Columns(MailTable);
        // The preview keeps 200 characters, or 199 when character 199 is a high surrogate, so no
        // surrogate pair is split; for example, an emoji at positions 199–200 is left out.
        var mailPreview = builder.TextBody.Length > 200
            ? builder.TextBody[..(char.IsHighSurrogate(builder.TextBody[199]) ? 199 : 200)]
            : builder.TextBody;
        // Only the first recipient's name goes into do_nazwa, and its address is used instead when
        // the name is empty.
        var recipientName = recipientAddresses[0].Name;
        var messageId0 = WriteParameters(
            "INSERT INTO dk_mails(add_id_users,add_time,modyf_id_users,modyf_time,idm,id_folder,typ,przeczytane,zalaczniki,priorytet,\n    wielkosc,msgid,temat,skrot,data_w,od_nazwa,od_email,do_nazwa,do_email)\n" +
            "VALUES(@user,@now,@user,@modified,@box,@folder,1,1,@files,3,@length,@msgid,@subject,@preview,@date,@name,@senderAddress,@recipientName,@recipients)",
            ("@user", user), ("@now", TableValue(mailColumns, "add_time", now)),
            ("@modified", TableValue(mailColumns, "modyf_time", now)), ("@box", mailboxId),
            ("@folder", SourceMailPendingFolder), ("@files", selectedFiles.Count), ("@length", mime.Length),
            ("@msgid", messageId), ("@subject", subject), ("@preview", mailPreview),
            ("@date", TableValue(mailColumns, "data_w", scheduledDate)), ("@name", senderName),
            ("@senderAddress", sender.Address),
            ("@recipientName", string.IsNullOrEmpty(recipientName) ? recipientAddresses[0].Address : recipientName),
            ("@recipients", string.Join(';', recipientAddresses.Select(recipient => recipient.Address))));
        if (messageId0 <= 0) throw Failure("SendMail: nie potwierdzono zapisu wiadomości.");
        var mimeColumns = Columns("dk_maildata");
        // rawbody stores UTF-8 text when its column type contains "text", and the raw MIME bytes
        // otherwise.
        var rawBody = (mimeColumns.GetValueOrDefault("rawbody", "").Contains("text", StringComparison.OrdinalIgnoreCase))
            ? (object)Encoding.UTF8.GetString(mime)
            : mime;
        var dataId = WriteParameters(
            "INSERT INTO dk_maildata(idmsg,rawbody) VALUES(@id,@mime)",
            ("@id", messageId0), ("@mime", rawBody)
            );
        if (dataId <= 0) throw Failure("SendMail: nie potwierdzono zapisu treści wiadomości.");
        // Attachment rows point to the dk_maildata id, with uid numbered from 1 in list order.
        for (var index = 0; index < selectedFiles.Count; index++)
        {
            var file = selectedFiles[index];
            WriteParameters(
                "INSERT INTO dk_mailattachments(idmsg,nazwa_pliku,format,uid) VALUES(@data,@name,@type,@uid)",
                ("@data", dataId), ("@name", file.Name), ("@type", file.Type), ("@uid", index + 1));
        }
        // LastQueuedSourceMailId and the returned string both hold the dk_mails id.
        RememberWrittenRecord(MailTable, messageId0);
        LastQueuedSourceMailId = messageId0;
        return messageId0.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>SendMessage(userId,text,pwtabela,pwidname,pwid[,grupa]): komunikator.</summary>
    public object? SendMessage(params object?[] arguments)
    {
        // The arguments are the recipient id and the text, then optionally the source table, the
        // id column name, the source id and the group.
        if (arguments.Length < 2) throw Failure("SendMessage wymaga odbiorcy i treści; opcjonalnie tabeli, wariantu, ID oraz grupy.");
        RequireWrite();
        if (setupAuthorization is not null) throw Failure("Profil konfiguracji nie udostępnia wysyłania wiadomości.");
        if (!long.TryParse(UserId, NumberStyles.None, CultureInfo.InvariantCulture, out var sender) || sender <= 0)
            throw Failure("SendMessage wymaga zalogowanego nadawcy.");
        string Arg(int index)
            => index < arguments.Length ? Text(arguments[index]) : "";
        // Failed is the soft failure path: it adds the error notice only once per context and
        // returns PascalNil instead of throwing.
        object Failed()
        {
            const string notice = "Nie wysłano wiadomości komunikatora. Wybierz aktywnego odbiorcę i podaj treść.";
            if (!context.Messages.Any(item => item.Kind == "error" && item.Text == notice))
                context.Messages.Add(new PascalMessage("error", notice));
            return PascalNil.Instance;
        }
        // NumberStyles.Integer allows a sign here, so -1 can select every active user.
        if (!long.TryParse(Arg(0), NumberStyles.Integer, CultureInfo.InvariantCulture, out var recipient))
            throw Failure("SendMessage: identyfikator odbiorcy musi być liczbą.");
        var text = Arg(1).Trim();
        var sourceTable = Arg(2).Trim();
        var sourceColumn = Arg(3).Trim();
        var sourceValue = Arg(4).Trim();
        var group = Arg(5).Trim();
        if (text.Length > 128000 || group.Length > 40)
            throw Failure("SendMessage: przekroczono limit treści lub grupy wiadomości.");
        // Table and column names must be valid identifiers of at most 30 and 50 characters,
        // because the table name is later put into SQL through Identifier.
        if (sourceTable.Length > 30 || sourceColumn.Length > 50
            || sourceTable.Length > 0 && !FormCatalog.ValidIdentifier(sourceTable)
            || sourceColumn.Length > 0 && !FormCatalog.ValidIdentifier(sourceColumn))
            throw Failure("SendMessage: niepoprawna tabela lub wariant powiązania.");
        long sourceId = 0;
        // A source id must not be negative, and a column or a non-zero id given without a table is
        // rejected.
        if (sourceValue.Length > 0
            && (!long.TryParse(sourceValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out sourceId) || sourceId < 0)
            || sourceTable.Length == 0 && (sourceColumn.Length > 0 || sourceId != 0))
            throw Failure("SendMessage: niepoprawny identyfikator powiązania.");
        // Zero, any negative other than -1, or empty text returns Failed instead of throwing.
        if (recipient <= 0 && recipient != -1 || text.Length == 0) return Failed();
        Check("SELECT id FROM dk_users WHERE id=@recipient AND status>=0 AND status<10 AND COALESCE(visdel,0)=0 LIMIT 1 FOR UPDATE", false);
        if (sourceTable.Length > 0) Check($"SELECT id FROM {Identifier(sourceTable)} WHERE 1=0", false);
        Check("SELECT id FROM dk_messages WHERE 1=0", false);
        var recipients = new List<long>();
        if (recipient == -1)
        {
            // LIMIT 1001 reads one row past the cap, so more than 1000 active users can be
            // detected and the whole send refused before anything is inserted.
            Check("SELECT id FROM dk_users WHERE status>=0 AND status<10 AND COALESCE(visdel,0)=0 ORDER BY id LIMIT 1001 FOR UPDATE", false);
            using var command = Command("SELECT id FROM dk_users WHERE status>=0 AND status<10 AND COALESCE(visdel,0)=0 ORDER BY id LIMIT 1001 FOR UPDATE");
            using var reader = command.ExecuteReaderAsync(cancellationToken).GetAwaiter().GetResult();
            while (reader.ReadAsync(cancellationToken).GetAwaiter().GetResult()) recipients.Add(reader.GetInt64(0));
            if (recipients.Count > 1000)
                throw Failure("SendMessage: wysyłka do wszystkich przekracza limit 1000 odbiorców; niczego nie wysłano.");
        }
        else if (ParameterScalar("SELECT id FROM dk_users WHERE id=@recipient AND status>=0 AND status<10 AND COALESCE(visdel,0)=0 LIMIT 1 FOR UPDATE", "", ("@recipient", recipient)).Length > 0) recipients.Add(recipient);
        // A single recipient is added only when the lookup finds an active, not-deleted user;
        // otherwise no row is written.
        if (recipients.Count == 0) return Failed();
        var columns = Columns("dk_messages");
        var required = new[] { "id", "typ", "priorytet", "id_n", "id_o", "st_n", "st_o", "dt_n", "dt_p", "dt_o", "tresc", "pwtabela", "pwidname", "pwid" };
        if (required.Any(name => !columns.ContainsKey(name)))
            throw Failure("SendMessage: tabela dk_messages ma niekompletną strukturę komunikatora.");
        var now = Now;
        // These are the base values; id_o is replaced for each recipient in the loop below.
        var values = new Dictionary<string, object>
        {
            ["typ"] = 0, ["priorytet"] = 5, ["id_n"] = sender, ["id_o"] = recipient,
            ["st_n"] = 0, ["st_o"] = 0, ["dt_n"] = now, ["dt_p"] = now, ["dt_o"] = now,
            ["tresc"] = text, ["pwtabela"] = sourceTable, ["pwidname"] = sourceColumn, ["pwid"] = sourceId,
        };
        if (columns.ContainsKey("tytul")) values["tytul"] = "";
        // A group needs the grupa column: without that column an empty group is ignored and a
        // non-empty one fails.
        if (columns.ContainsKey("grupa")) values["grupa"] = group;
        else if (group.Length > 0) throw Failure("SendMessage: brakuje pola dk_messages.grupa.");
        // Optional flags, audit user ids and timestamps are filled in only when their columns
        // exist.
        foreach (var flag in new[] { "notify", "row_status" })
            if (columns.ContainsKey(flag)) values[flag] = 0;
        foreach (var audit in new[] { "add_id_users", "modyf_id_users" })
            if (columns.ContainsKey(audit)) values[audit] = sender;
        foreach (var stamp in new[] { "add_time", "modyf_time" })
            if (columns.ContainsKey(stamp)) values[stamp] = now;
        foreach (var receiver in recipients)
        {
            values["id_o"] = receiver;
            // The same fields array produces both the column list and the @v0, @v1 … parameters,
            // so each name stays paired with its value whatever the dictionary order.
            var fields = values.ToArray();
            var sql = $"INSERT INTO `dk_messages` ({string.Join(',', fields.Select(pair => Identifier(pair.Key)))}) VALUES ({string.Join(',', fields.Select((_, index) => "@v" + index))})";
            var id = WriteParameters(sql, fields.Select((pair, index) => ("@v" + index, pair.Value)).ToArray());
            // Each insert must return a positive id; the id is then remembered as a written
            // record.
            if (id <= 0) throw Failure("SendMessage: nie potwierdzono zapisu wiadomości.");
            RememberWrittenRecord("dk_messages", id);
        }
        return PascalNil.Instance;
    }
}
