/*
 * Validates SMS and e-mail drafts, normalises them and returns a preview, without sending
 * anything. Preview checks the kind, field limits, UTF-8 validity and control characters. It then
 * normalises each recipient through Email or Phone, removes duplicates and builds the preview
 * text. For mail kinds it also builds an EML through BuildEml. ImportEml parses uploaded EML text
 * with MimeKit, rejects shapes it cannot handle and passes the result through Preview, so both
 * paths apply the same rules.
 */
using System.Globalization;
using System.Net.Mail;
using System.Text;
using RalroRen.Web.Database;

namespace RalroRen.Web.Tools;

public static class AddonDrafts
{
    /// <summary>
    /// No byte order mark, and it throws on invalid input, so an unpaired surrogate in any field
    /// raises EncoderFallbackException instead of being silently replaced.
    /// </summary>
    static readonly UTF8Encoding StrictUtf8 = new(false, true);
    public static AddonDraftPreview Preview(string kind, AddonDraftRequest request)
    {
        if (kind is not ("sms" or "bulk-sms" or "mail" or "mailing")) throw new ApiException(400, "addons_draft_kind_invalid", "Nieznany rodzaj szkicu.");
        // The Recipients limit applies to the raw text before splitting. The body must contain at
        // least one non-whitespace character.
        if (request is null || request.Sender is null || request.Recipients is null || request.Subject is null || request.Body is null || request.Sender.Length > 254 || request.Recipients.Length is < 1 or > 32000 || request.Subject.Length > 200 || request.Body.Length is < 1 or > 8000 || string.IsNullOrWhiteSpace(request.Body)) throw InvalidDraft();
        foreach (var field in new[] { request.Sender, request.Recipients, request.Subject, request.Body })
            try { StrictUtf8.GetByteCount(field); } catch (EncoderFallbackException) { throw InvalidDraft(); }
        // Only tab, LF and CR are allowed as control characters in the body. The subject is
        // checked separately and stricter for mail.
        if (request.Body.Any(c => char.IsControl(c) && c is not ('\t' or '\n' or '\r'))) throw InvalidDraft();
        var email = kind is "mail" or "mailing";
        var sender = email ? Email(request.Sender.Trim()) : "";
        var subject = request.Subject.Trim();
        // Because && binds tighter than ||, this is two cases. Mail needs a trimmed, non-empty
        // subject without control characters. SMS needs Sender and Subject to be exactly empty,
        // untrimmed.
        if (email && (subject.Length == 0 || subject.Any(char.IsControl)) || !email && (request.Sender.Length != 0 || request.Subject.Length != 0)) throw InvalidDraft();
        var raw = request.Recipients.Split(["\r", "\n", ",", ";"], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (raw.Length is < 1 or > 1000) throw InvalidDraft();
        var recipients = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var text in raw)
        {
            var value = email ? Email(text) : Phone(text);
            if (seen.Add(value)) recipients.Add(value);
        }
        // Single "sms" and "mail" drafts need exactly one distinct recipient. The bulk kinds
        // accept from 1 to 500.
        if (recipients.Count > 500 || (kind is "sms" or "mail" && recipients.Count != 1)) throw InvalidDraft();

        var body = LineEndings(request.Body);
        // Runes are counted after line endings are normalised, so CRLF counts as one character and
        // a surrogate-pair emoji counts as one.
        var characterCount = body.EnumerateRunes().Count();
        var title = kind switch { "sms" => "Szkic SMS", "bulk-sms" => "Szkic masowego SMS", "mail" => "Szkic e-mail", _ => "Szkic eMailingu" };
        var preview = new StringBuilder(title).Append("\n\n");
        if (email) preview.Append("Nadawca: ").Append(sender).Append("\nTemat: ").Append(subject).Append('\n');
        preview.Append("Odbiorcy (").Append(recipients.Count.ToString(CultureInfo.InvariantCulture)).Append("):\n").AppendJoin('\n', recipients).Append("\n\n").Append(body);
        return new(kind, title, sender, subject, body, recipients, recipients.Count, raw.Length - recipients.Count, characterCount, preview.ToString(), email ? BuildEml(sender, recipients, subject, body) : null, false);
    }

    /// <summary>
    /// Reads a plain-text EML draft, such as the one BuildEml writes, back into a mail draft: one
    /// sender, the To recipients, the subject and a UTF-8 or ASCII text body sent as base64, 7bit
    /// or 8bit. More than one recipient makes it an eMailing. The draft is then checked like a
    /// typed one.
    /// </summary>
    public static AddonDraftPreview ImportEml(AddonEmlRequest request)
    {
        if (request?.Content is not { Length: > 0 and <= 131072 } content) throw InvalidEml();
        MimeKit.MimeMessage message;
        // Both a parse failure and text that cannot be encoded map to invalid_eml. Any other
        // exception propagates.
        try { message = MimeKit.MimeMessage.Load(new MemoryStream(StrictUtf8.GetBytes(content))); }
        catch (Exception exception) when (exception is FormatException or EncoderFallbackException) { throw InvalidEml(); }
        using (message)
        {
            // A body with no declared charset is accepted.
            var charset = message.Body?.ContentType.Charset;
            if (message.Body is not MimeKit.TextPart { IsPlain: true } text
                || charset is not null && !charset.Equals("utf-8", StringComparison.OrdinalIgnoreCase) && !charset.Equals("us-ascii", StringComparison.OrdinalIgnoreCase)
                || text.ContentTransferEncoding is not (MimeKit.ContentEncoding.Default or MimeKit.ContentEncoding.Base64
                    or MimeKit.ContentEncoding.SevenBit or MimeKit.ContentEncoding.EightBit)
                || message.Cc.Count > 0 || message.Bcc.Count > 0)
                throw UnsupportedEml();
            var senders = message.From.Mailboxes.ToArray();
            var recipients = message.To.Mailboxes.Select(mailbox => mailbox.Address).ToArray();
            if (senders.Length != 1 || recipients.Length == 0) throw InvalidEml();
            // Display names are dropped and only addresses are kept. A missing subject or body
            // becomes empty and is then rejected by Preview.
            return Preview(recipients.Length > 1 ? "mailing" : "mail",
                new AddonDraftRequest(senders[0].Address, string.Join("\n", recipients), message.Subject ?? "", text.Text ?? ""));
        }
    }

    static string Email(string text)
    {
        // The address must be ASCII with no spaces. After MailAddress parses it, its Address must
        // equal the input exactly with no display name, which rejects forms like "Name <a@b>".
        if (text.Length < 3 || text.Length > 254 || text.Any(c => c > 127 || char.IsWhiteSpace(c) || char.IsControl(c)) || !MailAddress.TryCreate(text, out var address) || address.DisplayName.Length != 0 || !string.Equals(address.Address, text, StringComparison.Ordinal)) throw InvalidDraft();
        var at = text.LastIndexOf('@');
        if (at < 1 || at == text.Length - 1) throw InvalidDraft();
        return text[..(at + 1)] + text[(at + 1)..].ToLowerInvariant();
    }
    static string Phone(string text)
    {
        if (text.Length > 80) throw InvalidDraft();
        // Spaces, parentheses and hyphens are removed, but a leading plus is kept in the result.
        // For example, "+48 (12) 345-67-89" becomes "+48123456789", which has 11 digits.
        // Deduplication is ordinal, so the same number with and without a plus counts twice.
        var formatted = new string(text.Where(c => c is not (' ' or '(' or ')' or '-')).ToArray());
        var number = formatted.StartsWith('+') ? formatted[1..] : formatted;
        if (number.Length is < 7 or > 15 || number.Any(c => c is < '0' or > '9')) throw InvalidDraft();
        return formatted;
    }
    /// <summary>
    /// CRLF must be replaced first, otherwise each CRLF would become two newlines.
    /// </summary>
    static string LineEndings(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n');
    static string BuildEml(string sender, IReadOnlyList<string> recipients, string subject, string body)
    {
        // Split by encoded bytes, never by code points: a character must not cross RFC 2047 words.
        var encoded = new List<string>(); var bytes = new List<byte>();
        foreach (var rune in subject.EnumerateRunes())
        {
            var candidate = StrictUtf8.GetBytes(rune.ToString());
            // Each chunk holds at most 42 bytes, which is 56 base64 characters. With the
            // 12-character "=?UTF-8?B?...?=" wrapper, an encoded word is 68 characters, within RFC
            // 2047's 75.
            if (bytes.Count + candidate.Length > 42) { encoded.Add(Word(bytes)); bytes.Clear(); }
            bytes.AddRange(candidate);
        }
        if (bytes.Count > 0) encoded.Add(Word(bytes));
        // Body lines go back to CRLF before base64, which wraps the output at 76 characters.
        var payload = Convert.ToBase64String(StrictUtf8.GetBytes(body.Replace("\n", "\r\n")), Base64FormattingOptions.InsertLineBreaks);
        // The leading space after each CRLF folds the To and Subject headers onto continuation
        // lines.
        return "From: " + sender + "\r\nTo: " + string.Join(",\r\n ", recipients) + "\r\nSubject: " + string.Join("\r\n ", encoded) +
            "\r\nDate: " + DateTimeOffset.UtcNow.ToString("ddd, dd MMM yyyy HH:mm:ss '+0000'", CultureInfo.InvariantCulture) +
            "\r\nMessage-ID: <" + Guid.NewGuid().ToString("N") + "@g5.invalid>" +
            "\r\nX-Unsent: 1\r\nMIME-Version: 1.0\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n" + payload + "\r\n";
    }
    static string Word(List<byte> bytes) => "=?UTF-8?B?" + Convert.ToBase64String(bytes.ToArray()) + "?=";
    static ApiException InvalidDraft() => new(400, "invalid_addon_draft", "Sprawdź nadawcę, odbiorców i treść szkicu. Maksymalnie 500 odbiorców, temat 200 znaków i treść 8000 znaków; pojedynczy SMS lub e-mail ma jednego odbiorcę.");
    static ApiException InvalidEml() => new(400, "invalid_eml", "Plik EML jest nieprawidłowy lub przekracza limit 128 KiB znaków.");
    /// <summary>
    /// This returns 422 rather than 400, because the EML parsed correctly but uses features this
    /// importer does not handle.
    /// </summary>
    static ApiException UnsupportedEml() => new(422, "eml_format_unsupported", "Ten importer obsługuje tekstowe szkice EML w UTF-8 lub ASCII, z treścią base64, 7bit lub 8bit. HTML, załączniki, kopie CC/BCC i inne kodowania wymagają dalszego adaptera.");
}
/// <summary>
/// CanSend defaults to false, and Preview always passes false.
/// </summary>
public sealed record AddonDraftPreview(string Kind, string Title, string Sender, string Subject, string Body, IReadOnlyList<string> Recipients, int RecipientCount, int DuplicateCount, int CharacterCount, string PreviewText, string? Eml, bool CanSend = false);
