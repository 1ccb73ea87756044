/*
 * Builds a self-contained HTML print page. The title is HTML-encoded, while content and layoutCss
 * are inserted as given. A Content-Security-Policy meta tag allows only inline styles and data:
 * images. Styles come in three blocks: the fixed table layout, then the bundled default stylesheet
 * with an A4 page rule, then the optional layoutCss. Because layoutCss comes last, it wins cascade
 * ties.
 */
using System.Net;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Printing;

internal static class SystemPrintDocument
{
    internal static string PageSize(bool landscape) => "\n@media print{@page{size:A4 " + (landscape ? "landscape" : "portrait") + ";}}";

    internal static string Render(string title, string content, bool landscape, string? layoutCss = null) =>
        "<!doctype html><html lang=pl><head><meta charset=utf-8>" +
        "<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'; img-src data:; base-uri 'none'; form-action 'none'\">" +
        "<title>" + WebUtility.HtmlEncode(title) + "</title>" +
        "<style data-system-layout>body{color:#000;background:#fff}h2{font-size:14px;margin-top:16px}.meta{margin:8px 0}" +
        "table{width:100%;border-collapse:collapse;table-layout:fixed}th,td{padding:2px;vertical-align:top;overflow-wrap:anywhere;white-space:pre-wrap}" +
        ".fields th{width:200px;text-align:right}.positions th,.positions td{text-align:left}.positions .source-list-totals td.ar{text-align:right}" +
        "thead{display:table-header-group}tr{break-inside:avoid}</style><style data-system-default-style>" + DefaultCss.Value + PageSize(landscape) + "</style>" +
        (layoutCss is null ? "" : "<style>" + layoutCss + "</style>") + "</head><body>" + content + "</body></html>";

    /// <summary>
    /// Loaded and substituted once, on first use. Lazy's default mode caches a thrown exception, so
    /// if the bundled asset is missing, every later Render throws it again.
    /// </summary>
    private static readonly Lazy<string> DefaultCss = new(() =>
    {
        var asset = NativePrintStyle.BundledAsset("data/style.css") ?? throw new InvalidOperationException("Missing native system print stylesheet.");
        const decimal margin = 0.8m;
        return NativePrintStyle.Substitute(LegacyTemplateText.Decode(asset), "Trebuchet MS", 9,
            [margin, margin, margin, margin], true, true, null);
    });
}
