/*
 * Prepares and renders legacy HTML print templates as original, copy or duplicate. Prepare runs on
 * the raw template: it hides the duplicate-date markers with an injected style block and reports
 * which choices the template supports. Render takes that prepared HTML, re-shows the markers for a
 * duplicate, and writes each heading's text for the chosen variant or splits the body into a
 * marked original and copy.
 */
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;

namespace RalroRen.Web.Printing;

/// <summary>
/// Hides the template's duplicate markers unless a duplicate is printed and
/// labels the copy headings. The original-and-copy mode renders the body twice,
/// the copy starting on a new page.
/// </summary>
internal static class LegacyPrintDuplicate
{
    private const string DateMarker = "ifbtnduplicate";
    private const string DateSelector = """
        ifbtnduplicate, [name='ifbtnduplicate' i]
        """;
    private const string HeadingSelector = """
        rwydruk, rwydruk_en, rwydruk_de, [name='rwydruk' i], [name='rwydruk_en' i], [name='rwydruk_de' i]
        """;

    /// <summary>
    /// Tags the style element added by Prepare; Render finds it with the literal selector
    /// style[data-selsalin-duplicate], so the two must stay in step.
    /// </summary>
    private const string StyleAttribute = "data-selsalin-duplicate";

    internal static (string Html, bool CanPrintDuplicate, bool CanChoosePrintCopy)
        Prepare(string html)
    {
        // A cheap substring check that skips parsing and serialising when neither marker text
        // appears; the input is then returned unchanged.
        if (!html.Contains(DateMarker, StringComparison.OrdinalIgnoreCase)
            && !html.Contains("rwydruk", StringComparison.OrdinalIgnoreCase))
            return (html, false, false);

        var document = new HtmlParser().ParseDocument(html);
        bool nativeHeading = document.QuerySelector(HeadingSelector) is not null;
        // Without date markers nothing is injected and the input string comes back as is, but the
        // copy choice still follows from the heading elements.
        if (document.QuerySelector(DateSelector) is null)
            return (html, false, nativeHeading);

        var style = document.CreateElement("style");
        style.SetAttribute(StyleAttribute, "");
        style.TextContent =
            $"{DateMarker}, [name='{DateMarker}' i] {{ display: none !important; }}";
        document.Head.AppendChild(style);
        return (document.ToHtml(), true, nativeHeading);
    }

    internal static string Render(string html, PrintCopy version)
    {
        var document = new HtmlParser().ParseDocument(html);
        if (version == PrintCopy.Duplicate)
        {
            // Only HTML that went through Prepare has this style; the rule flips from none to
            // revert so the date markers show on a duplicate.
            if (document.QuerySelector("style[data-selsalin-duplicate]") is { } style)
                style.TextContent =
                    $"{DateMarker}, [name='{DateMarker}' i] {{ display: revert !important; }}";
        }
        if (version == PrintCopy.OriginalAndCopy && document.Body is { } body)
        {
            var original = document.CreateElement("div");
            var copy = document.CreateElement("div");
            // Every node is moved out of the body first, so the clones for the copy are taken from
            // a list that no longer changes.
            while (body.FirstChild is { } node)
                original.AppendChild(node);
            foreach (var source in original.ChildNodes)
                copy.AppendChild(source.Clone());
            Mark(original, PrintCopy.Original);
            Mark(copy, PrintCopy.Copy);
            copy.SetAttribute("style", "break-before: page; page-break-before: always");
            body.AppendChild(original);
            body.AppendChild(copy);
        }
        else
            Mark(document, version);

        return document.ToHtml();
    }

    private static void Mark(IParentNode content, PrintCopy version)
    {
        foreach (var heading in content.QuerySelectorAll(HeadingSelector))
        {
            // The name attribute wins over the tag name, lowercased, so <span name="RWYDRUK_EN">
            // and <rwydruk_en> both get the English text.
            string name = (heading.GetAttribute("name") ?? heading.LocalName)
                .ToLowerInvariant();
            heading.TextContent = (version, name) switch
            {
                (PrintCopy.Original, "rwydruk_en" or "rwydruk_de") => "ORIGINAL",
                (PrintCopy.Original, _) => "ORYGINAŁ",
                (PrintCopy.Copy, "rwydruk_en") => "COPY",
                (PrintCopy.Copy, "rwydruk_de") => "KOPIE",
                (PrintCopy.Copy, _) => "KOPIA",
                (PrintCopy.Duplicate, "rwydruk_en") => "DUPLICATE",
                _ => "DUPLIKAT"
            };
        }
    }
}
