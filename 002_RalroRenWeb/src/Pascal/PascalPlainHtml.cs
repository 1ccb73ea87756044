/*
 * Turns HTML text into plain text in two separate steps. Clear keeps only what lies between the
 * body start tag and the closing body tag. Convert walks the text once: it drops tags, collapses
 * whitespace, turns line and div breaks into CRLF and decodes a small set of entities. Both
 * methods reject input longer than 500,000 characters and trim with a private helper that treats
 * every character up to the space as whitespace.
 */
namespace RalroRen.Web.Pascal;

public static class PascalPlainHtml
{
    private const int TextLimit = 500_000;

    public static string Clear(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.Length > TextLimit)
            throw Failure("value_limit", "Przekroczono limit długości tekstu HTML.");
        // Trimming first keeps leading spaces or control characters out of the result. The '<body'
        // search is ordinal and lowercase only.
        var initial = Trim(value.AsSpan()).ToString();
        var bodyStart = initial.IndexOf("<body", StringComparison.Ordinal);
        if (bodyStart >= 0)
        {
            var tagEnd = initial.IndexOf('>', bodyStart);
            // A body start tag with no closing '>' leaves nothing, so the result is empty.
            initial = tagEnd < 0 ? string.Empty : initial[(tagEnd + 1)..];
        }
        // Only the exact spellings '</body' and '</BODY' are found. When both occur, the lowercase
        // one is used.
        var bodyEnd = initial.IndexOf("</body", StringComparison.Ordinal);
        if (bodyEnd < 0)
            bodyEnd = initial.IndexOf("</BODY", StringComparison.Ordinal);
        if (bodyEnd >= 0)
            initial = initial[..bodyEnd];
        return Trim(initial.AsSpan()).ToString();
    }

    public static string Convert(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.Length > TextLimit)
            throw Failure("value_limit", "Przekroczono limit długości tekstu HTML.");

        var clean = Trim(value.AsSpan()).ToString();
        var builder = new System.Text.StringBuilder(Math.Min(clean.Length, 4096));
        // Holds the index just after the latest '<', or -1 outside a tag. A second '<' before '>'
        // restarts the tag at that point.
        var tagStart = -1;
        var afterSpace = false;
        // True between an opening title or style tag and its closing tag. Text there is dropped,
        // but tags are still read.
        var lowerTitle = false;
        // Caches the last ';' found, so several '&' before the same ';' reuse it instead of
        // scanning again.
        var entityEnd = -1;
        for (var index = 0; index < clean.Length; index++)
        {
            var current = clean[index];
            if (current == '<')
            {
                tagStart = index + 1;
                continue;
            }
            if (current == '>' && tagStart >= 0)
            {
                var tag = Trim(clean.AsSpan(tagStart, index - tagStart));
                var upDown = false;
                // A trailing or leading slash marks a self-closing or closing tag. For example,
                // '<div/>' and '</div>' each add CRLF, while '<div>' adds nothing.
                if (!tag.IsEmpty && tag[^1] == '/')
                {
                    tag = tag[..^1];
                    upDown = true;
                }
                if (!tag.IsEmpty && tag[0] == '/')
                {
                    tag = tag[1..];
                    upDown = true;
                }
                tag = Trim(tag);
                // Names are matched by prefix and case-insensitively, so '<br>', '<br/>' and '<BR
                // clear=all>' each add CRLF.
                if (tag.StartsWith("br", StringComparison.OrdinalIgnoreCase))
                    builder.Append("\r\n");
                if (tag.StartsWith("div", StringComparison.OrdinalIgnoreCase) && upDown)
                    builder.Append("\r\n");
                if (tag.StartsWith("title", StringComparison.OrdinalIgnoreCase))
                    lowerTitle = !upDown;
                if (tag.StartsWith("style", StringComparison.OrdinalIgnoreCase))
                    lowerTitle = !upDown;
                tagStart = -1;
                continue;
            }
            if (tagStart >= 0 || lowerTitle)
                continue;
            // Runs of CR, LF and space collapse to one space. Tabs are not counted here; they fall
            // through and are dropped at the final check.
            if (current is '\n' or '\r' or ' ')
            {
                if (!afterSpace)
                {
                    builder.Append(' ');
                    afterSpace = true;
                }
                continue;
            }
            // An '&' followed by a space is plain text and falls through to be appended as is.
            if (current == '&' && (index + 1 >= clean.Length || clean[index + 1] != ' '))
            {
                var entityStart = index + 1;
                if (entityEnd < entityStart)
                    entityEnd = clean.IndexOf(';', entityStart);
                if (entityEnd < 0)
                {
                    var rest = clean.AsSpan(entityStart);
                    // With no ';' left, only text that looks like a supported entity fails. This
                    // means '#', an exact name, or a name plus one character, such as "&amp" or
                    // "&ampx". Any other '&' stays literal.
                    if (rest.StartsWith("#".AsSpan(), StringComparison.Ordinal) ||
                        IsNamedEntity(rest) ||
                        (!rest.IsEmpty && IsNamedEntity(rest[..^1])))
                        throw Failure("unsupported_html_entity", "Encja HTML nie ma kończącego średnika.");
                    builder.Append('&');
                    continue;
                }
                var entity = clean.AsSpan(entityStart, entityEnd - entityStart);
                // Names compare case-sensitively, so '&AMP;' is treated as unknown.
                if (entity.SequenceEqual("nbsp".AsSpan()))
                    builder.Append(' ');
                else if (entity.SequenceEqual("lt".AsSpan()))
                    builder.Append('<');
                else if (entity.SequenceEqual("gt".AsSpan()))
                    builder.Append('>');
                else if (entity.SequenceEqual("amp".AsSpan()))
                    builder.Append('&');
                else if (!entity.IsEmpty && entity[0] == '#')
                {
                    // Both '&#65;' and '&#x41;' give 'A', because IntegerOrZero accepts hex
                    // prefixes. A zero, negative or unparsable value appends nothing but still
                    // consumes the text up to ';'.
                    var character = IntegerOrZero(entity[1..]);
                    if (character > char.MaxValue)
                        throw Failure("unsupported_html_character", "Encja HTML przekracza zakres znaku Delphi Char.");
                    if (character > 0)
                        builder.Append((char)character);
                }
                else
                {
                    // For an unknown name such as '&copy;', the '&' is kept and the following
                    // letters and ';' pass through as text.
                    builder.Append('&');
                    continue;
                }
                // Skips past the ';'. afterSpace is reset even after nbsp, so '&nbsp; ' yields two
                // spaces.
                index = entityEnd;
                afterSpace = false;
                continue;
            }
            if (current is > ' ')
            {
                builder.Append(current);
                afterSpace = false;
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Unlike string.Trim, this treats every character up to U+0020 as whitespace and nothing above
    /// it, so a non-breaking space survives.
    /// </summary>
    private static ReadOnlySpan<char> Trim(ReadOnlySpan<char> text)
    {
        var start = 0;
        var end = text.Length;
        while (start < end && text[start] <= ' ')
            start++;
        while (end > start && text[end - 1] <= ' ')
            end--;
        return text[start..end];
    }

    private static bool IsNamedEntity(ReadOnlySpan<char> text) =>
        text.SequenceEqual("nbsp".AsSpan()) ||
        text.SequenceEqual("lt".AsSpan()) ||
        text.SequenceEqual("gt".AsSpan()) ||
        text.SequenceEqual("amp".AsSpan());

    /// <summary>
    /// Returns 0 for anything it cannot read or that falls outside int.
    /// </summary>
    private static int IntegerOrZero(ReadOnlySpan<char> text)
    {
        text = Trim(text);
        if (text.IsEmpty)
            return 0;
        var negative = text[0] == '-';
        if (text[0] is '+' or '-')
            text = text[1..];
        var hexadecimal = false;
        // After the sign, the accepted hex prefixes are '0x', '0X', '0$', '$', 'x' and 'X'.
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("0$", StringComparison.Ordinal))
        {
            text = text[2..];
            hexadecimal = true;
        }
        else if (!text.IsEmpty && (text[0] == '$' || text[0] is 'X' or 'x'))
        {
            text = text[1..];
            hexadecimal = true;
        }
        if (hexadecimal)
        {
            if (!uint.TryParse(text, System.Globalization.NumberStyles.AllowHexSpecifier,
                System.Globalization.CultureInfo.InvariantCulture, out var unsignedValue))
                return 0;
            // Hex values wrap instead of failing: 'FFFFFFFF' becomes -1, which Convert then treats
            // as nothing to append.
            var hexValue = unchecked((int)unsignedValue);
            return negative ? -hexValue : hexValue;
        }
        // NumberStyles.None allows digits only. That is why the sign is stripped above, and inner
        // spaces or a second sign give 0.
        if (!long.TryParse(text, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var value))
            return 0;
        if (negative)
            value = -value;
        // Parsing as long first lets '-2147483648' through, while '2147483648' returns 0.
        if (value is < int.MinValue or > int.MaxValue)
            return 0;
        return (int)value;
    }

    /// <summary>
    /// Wraps one diagnostic code and message into the exception that both public methods throw.
    /// </summary>
    private static PascalRuntimeException Failure(string code, string message) =>
        new([new PascalDiagnostic(code, message)], null);
}
