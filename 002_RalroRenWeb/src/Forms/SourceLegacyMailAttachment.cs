namespace RalroRen.Web.Forms;

/// <summary>
/// Pulls a named attachment out of a stored message or returns cached text, both capped at
/// MaximumBytes (8,000,000 bytes, reported as 8 MB).
/// </summary>
internal static class SourceLegacyMailAttachment {
    internal const int MaximumBytes = 8000000;
    internal static string Cached(byte[] bytes) {
        if (bytes.Length > MaximumBytes) {
            throw Size();
        }
        // Line breaks are stripped so cached content comes back as one unbroken string.
        return System.Text.Encoding.UTF8.GetString(bytes).Replace("\n", "").Replace("\r", "");
    }
    internal static string Mime(byte[] bytes, string name, System.Threading.CancellationToken ct) {
        ct.ThrowIfCancellationRequested();
        if (bytes.Length > MaximumBytes) {
            throw Size();
        }
        // An empty message or empty name yields an empty string, not an error.
        if (bytes.Length == 0 || name.Length == 0) {
            return "";
        }
        try {
            using var memory = new System.IO.MemoryStream(bytes, false);
            MimeKit.ParserOptions options = MimeKit.ParserOptions.Default.Clone();
            // A cloned options object is changed so the shared default parser settings stay
            // untouched.
            options.MaxMimeDepth = 32;
            using MimeKit.MimeMessage message = MimeKit.MimeMessage.Load(options, memory, ct);
            int parts = 0;
            foreach (MimeKit.MimeEntity part in message.BodyParts) {
                ct.ThrowIfCancellationRequested();
                // Parts are counted before any name check, so messages with more than 1024 body
                // parts fail even if the match comes early.
                if (++parts > 1024) {
                    throw new RalroRen.Web.Database.ApiException(422, "source_attachment_parts", "GetAttachment: wiadomość przekracza limit 1024 części MIME.");
                }
                string fileName = part.ContentDisposition?.FileName ?? part.ContentType.Name ?? "";
                // Match is an ordinal substring test, so the first part whose file name contains
                // the name wins.
                if (fileName.Length == 0 || !fileName.Contains(name, StringComparison.Ordinal)) {
                    continue;
                }
                // The bounded stream stops decoding once the output would pass MaximumBytes,
                // instead of buffering an oversized attachment first.
                using var output = new BoundedStream();
                if (part is MimeKit.MimePart mimePart && mimePart.Content is not null) {
                    mimePart.Content.DecodeTo(output, ct);
                } else if (part is MimeKit.MessagePart nested && nested.Message is not null) {
                    nested.Message.WriteTo(output, ct);
                } else {
                    continue;
                }
                // GetBuffer may be longer than the written data, so only Length bytes are encoded.
                return Convert.ToBase64String(output.GetBuffer(), 0, checked((int)output.Length));
            }
        } catch (FormatException) {
            return "";
        }
        return "";
    }
    internal static RalroRen.Web.Database.ApiException Size() => new(422, "source_attachment_size", "GetAttachment: treść wiadomości lub załącznika przekracza limit 8 MB.");
    private sealed class BoundedStream : System.IO.MemoryStream {
        private void Check(int length) {
            // Widened to long so the sum cannot overflow before the comparison.
            if (Length + (long)length > MaximumBytes) {
                throw SourceLegacyMailAttachment.Size();
            }
        }
        public override void Write(byte[] buffer, int offset, int count) { Check(count); base.Write(buffer, offset, count); }
        public override void Write(ReadOnlySpan<byte> buffer) { Check(buffer.Length); base.Write(buffer); }
        public override void WriteByte(byte value) { Check(1); base.WriteByte(value); }
    }
}
