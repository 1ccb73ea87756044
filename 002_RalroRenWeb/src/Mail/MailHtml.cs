/*
 * Converts mail HTML between its stored, displayed, edited and sent forms, and keeps byte arrays
 * in a bounded memory cache. Clean runs the Ganss sanitizer, then an AngleSharp pass that limits
 * link and image addresses; ForEditor and EmbedImages both start from Clean's output.
 * ResolveImages turns cid: references into base64 data URLs, and EmbedImages turns data URLs back
 * into linked resources. MailMemory is a lock-guarded least-recently-used store.
 */
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using Ganss.Xss;
using RalroRen.Web.Database;
using MimeKit;
using System.Security.Cryptography;
using System.Text;

namespace RalroRen.Web.Mail;

internal static partial class MailHtml
{
    /// <summary>
    /// Sanitizes, then filters addresses: an href stays only as an absolute http, https or mailto
    /// URI and then gets target _blank with rel noopener noreferrer; a src stays only on img
    /// elements that pass ImageSource. A relative href such as /page fails TryCreate and is
    /// removed. Documents return the whole html element, fragments the body's inner HTML.
    /// </summary>
    internal static string Clean(string html, bool document = false)
    {
        if (string.IsNullOrEmpty(html)) return "";
        var sanitizer = Sanitizer(document);
        var cleaned = document
            ? sanitizer.SanitizeDocument(html)
            : sanitizer.Sanitize(html);
        var parsed = new HtmlParser().ParseDocument(cleaned);
        foreach (var element in parsed.QuerySelectorAll("[href],[src]"))
        {
            var href = element.GetAttribute("href"); if (href != null && (!Uri.TryCreate(href, UriKind.Absolute, out var hrefUri) || hrefUri.Scheme is not ("http" or "https" or "mailto"))) element.RemoveAttribute("href");
            if (element.HasAttribute("href")) { element.SetAttribute("target", "_blank"); element.SetAttribute("rel", "noopener noreferrer"); }
            var src = element.GetAttribute("src"); if (src != null && (element.LocalName != "img" || !ImageSource(src))) element.RemoveAttribute("src");
        }
        return document ? parsed.DocumentElement.OuterHtml : parsed.Body?.InnerHtml ?? "";
    }
    /// <summary>
    /// The sanitizer's default safe tags and attributes, with cid, data and mailto addresses kept
    /// for the filter in Clean; a whole document may also keep its html, head, body, title and
    /// style elements.
    /// </summary>
    private static HtmlSanitizer Sanitizer(bool document)
    {
        var sanitizer = new HtmlSanitizer();
        foreach (var scheme in new[] { "cid", "data", "mailto" }) sanitizer.AllowedSchemes.Add(scheme);
        if (document)
            foreach (var tag in new[] { "html", "head", "body", "title", "style" }) sanitizer.AllowedTags.Add(tag);
        return sanitizer;
    }
    private static bool ImageSource(string src) => src.StartsWith("cid:", StringComparison.OrdinalIgnoreCase) ||
        src.StartsWith("data:image/png;base64,", StringComparison.OrdinalIgnoreCase) ||
        src.StartsWith("data:image/jpeg;base64,", StringComparison.OrdinalIgnoreCase) ||
        src.StartsWith("data:image/gif;base64,", StringComparison.OrdinalIgnoreCase) ||
        src.StartsWith("data:image/webp;base64,", StringComparison.OrdinalIgnoreCase) ||
        (Uri.TryCreate(src, UriKind.Absolute, out var parsed) && parsed.Scheme is "http" or "https");

    /// <summary>
    /// Walks the body with an explicit stack, so deep nesting cannot overflow the call stack. Each
    /// element is pushed with Exit true beneath its children, which are pushed in reverse so they
    /// pop in document order; on exit, block elements end a line and table cells add a tab.
    /// </summary>
    internal static string Plain(string html)
    {
        var document = new HtmlParser().ParseDocument(html);
        var text = new StringBuilder();
        var stack = new Stack<(INode Node, bool Exit)>();
        stack.Push((document.Body!, false));
        var visited = 0;
        while (stack.Count > 0)
        {
            var entry = stack.Pop();
            if (++visited > 100000) throw new ApiException(422, "mail_html_complex", "Treść HTML ma zbyt złożoną strukturę.");
            if (entry.Node is IText chunk) { text.Append(chunk.Data); continue; }
            if (entry.Node is not IElement element || element.LocalName is "script" or "style" or "head") continue;
            var blockEnd = element.LocalName is "p" or "div" or "pre" or "li" or "tr" or "h1" or "h2" or "h3" or "blockquote";
            if (entry.Exit)
            {
                if (blockEnd) text.AppendLine();
                else if (element.LocalName is "td" or "th") text.Append('\t');
                continue;
            }
            if (element.LocalName == "br") text.AppendLine();
            stack.Push((element, true));
            for (var index = element.ChildNodes.Length - 1; index >= 0; index--) stack.Push((element.ChildNodes[index], false));
        }
        return text.ToString().Trim();
    }

    /// <summary>
    /// Replaces cid: image sources with data URLs from message parts whose Content-ID matches once
    /// angle brackets are stripped; parts sharing a Content-ID resolve to the first. A source with
    /// no matching part or a non-image type loses src.
    /// </summary>
    internal static string ResolveImages(string html, MimeMessage message)
    {
        var document = new HtmlParser().ParseDocument(html);
        long total = 0;
        var parts = message.BodyParts.OfType<MimePart>()
            .Where(part => part.ContentId != null && part.Content != null)
            .GroupBy(part => part.ContentId!, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        foreach (var image in document.QuerySelectorAll("img[src]"))
        {
            var source = image.GetAttribute("src")!;
            if (!source.StartsWith("cid:", StringComparison.OrdinalIgnoreCase)) continue;
            if (!parts.TryGetValue(source[4..].Trim('<', '>'), out var attachment) ||
                attachment.ContentType.MimeType is not ("image/png" or "image/jpeg" or "image/gif" or "image/webp"))
            {
                image.RemoveAttribute("src"); continue;
            }
            using var data = new MemoryStream();
            attachment.Content.DecodeTo(data);
            // The total only grows, so once 5,000,000 decoded bytes are passed every later cid
            // image is dropped: with three 3 MB images, the first is kept (3 MB) and the others
            // removed (6 MB, 9 MB).
            total += data.Length;
            if (total > 5_000_000) { image.RemoveAttribute("src"); continue; }
            image.SetAttribute("src", "data:" + attachment.ContentType.MimeType + ";base64," + Convert.ToBase64String(data.ToArray()));
        }
        return document.DocumentElement.OuterHtml;
    }

    /// <summary>
    /// Only data:image sources remain for the editor; http and cid images that Clean kept lose
    /// their src.
    /// </summary>
    internal static string ForEditor(string html)
    {
        var document = new HtmlParser().ParseDocument(Clean(html));
        foreach (var image in document.QuerySelectorAll("img[src]"))
            if (image.GetAttribute("src")!.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) == false) image.RemoveAttribute("src");
        return document.Body?.InnerHtml ?? "";
    }

    /// <summary>
    /// Clean runs first, so each remaining data:image source has one of the four base64 prefixes,
    /// which ensures the comma and semicolon looked up below exist. The caller's bytes counter
    /// grows only when a new resource is added.
    /// </summary>
    internal static string EmbedImages(string html, BodyBuilder body, ref long bytes)
    {
        var document = new HtmlParser().ParseDocument(Clean(html));
        foreach (var element in document.QuerySelectorAll("img[src]"))
        {
            var source = element.GetAttribute("src")!;
            if (!source.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)) continue;
            var separator = source.IndexOf(',');
            byte[] data;
            try { data = Convert.FromBase64String(source[(separator + 1)..]); }
            catch (FormatException) { throw new ApiException(422, "mail_inline_image", "Nieprawidłowy obraz w wiadomości."); }
            // For data:image/png;base64,... this gives image/png, used as the content type and for
            // the file name obraz.png.
            var marker = source[5..source.IndexOf(';')];
            // Identical images hash to the same Content-ID, so repeats reuse one resource and add
            // no bytes.
            var hash = Convert.ToHexString(SHA256.HashData(data))[..24].ToLowerInvariant();
            var contentId = "image-" + hash + "@meteoryt.local";
            if (body.LinkedResources.All(part => part.ContentId != contentId))
            {
                bytes += data.Length;
                if (bytes > 15_000_000) throw new ApiException(422, "mail_attachment_size", "Obrazy i załączniki mogą mieć łącznie do 15 MB.");
                var attachment = body.LinkedResources.Add("obraz." + marker.Split('/')[1], data, ContentType.Parse(marker));
                attachment.ContentId = contentId;
            }
            element.SetAttribute("src", "cid:" + contentId);
        }
        return document.Body?.InnerHtml ?? "";
    }
}

/// <summary>
/// Order is a counter raised on each Get and Add; eviction removes the entry with the lowest Order.
/// </summary>
internal sealed class MailMemory
{
    internal const long MaximumBytes = 16_000_000;
    private readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);
    private readonly object gate = new();
    private long order;
    private long bytes;

    internal byte[]? Get(string key)
    {
        lock (gate) if (entries.TryGetValue(key, out var entry)) { entries[key] = entry with { Order = ++order }; return entry.Data; }
        return null;
    }

    internal void Add(string key, byte[] data)
    {
        // Arrays over 8,000,000 bytes are not cached, and any existing entry under the key stays
        // unchanged.
        if (data.Length > 8_000_000) return;
        lock (gate)
        {
            if (entries.Remove(key, out var old)) bytes -= old.Data.Length;
            // Evicts until the new data fits within MaximumBytes and under 32 entries; MinBy scans
            // every entry each round. Example: with 15 MB held, adding 3 MB evicts oldest entries
            // until at most 13 MB remain.
            while (entries.Count > 0 && (bytes + data.Length > MaximumBytes || entries.Count >= 32))
            {
                var oldest = entries.MinBy(pair => pair.Value.Order);
                bytes -= oldest.Value.Data.Length;
                entries.Remove(oldest.Key);
            }
            entries[key] = new Entry(data, ++order);
            bytes += data.Length;
        }
    }

    internal void Clear()
    {
        lock (gate) { entries.Clear(); bytes = 0; }
    }

    internal long Bytes { get { lock (gate) return bytes; } }

    private sealed record Entry(byte[] Data, long Order);
}
