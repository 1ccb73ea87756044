/*
 * Turns a PDF template and its XML layout into an HTML print preview. Each PDF page is rasterised
 * by PDFium into a base64 JPEG inside its own section, and the layout's text fields are overlaid
 * as absolutely positioned spans. The layout is read and checked first, before any PDFium work.
 * Then, under a single global lock, the pinned PDF is loaded, RenderDocument checks the page count
 * and page sizes and writes the CSS and sections, and RenderPage rasterises each page. Every
 * problem is reported as a 422 ApiException whose message starts with the source name.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using RalroRen.Web.Database;
using PDFiumCore;
using SkiaSharp;

namespace RalroRen.Web.Printing;

/// <summary>
/// Kompatybilność ze starszymi szablonami PDF: strony PDF są renderowane
/// do obrazów, a następnie pola układu PDFEditor są nakładane
/// w opisanych współrzędnych.
/// </summary>
internal static class LegacyPdfTemplate
{
    /// <summary>
    /// Html plus the paper size in millimetres, taken from the first PDF page.
    /// </summary>
    internal sealed record Preview(string Html, decimal WidthMm, decimal HeightMm);

    /// <summary>
    /// Coordinates are in the layout's own page units (PageWidth × PageHeight), scaled to PDF
    /// points when rendered. Y is measured from the top of the page and marks the field's bottom
    /// edge.
    /// </summary>
    private sealed record Field(
        string Name,
        int Page,
        double PageWidth,
        double PageHeight,
        double X,
        double Y,
        double Width,
        double Height,
        double Spacing,
        string TestValue);

    /// <summary>
    /// Caps both the page numbers allowed in the layout and the page count of the PDF.
    /// </summary>
    private const int MaxPages = 20;
    /// <summary>
    /// 25.4 / 72, so one PDF point in millimetres.
    /// </summary>
    private const double PointsToMillimetres = 0.35277777777777775;
    /// <summary>
    /// Guards the _initialized flag and every PDFium call made through WithPdfium.
    /// </summary>
    private static readonly object RendererLock = new();
    private static bool _initialized;

    /// <summary>
    /// A field whose name is missing from values gets an empty string and is not drawn.
    /// </summary>
    internal static Preview Render(
        byte[] pdf, byte[] layout, string source, IReadOnlyDictionary<string, string> values)
        => RenderCore(pdf, layout, source, values);

    /// <summary>
    /// Passes null values, so each field shows its testvalue attribute instead.
    /// </summary>
    internal static Preview RenderSample(byte[] pdf, byte[] layout, string source)
        => RenderCore(pdf, layout, source, null);

    /// <summary>
    /// Callers must do all of their PDFium work inside action, including closing handles, so it
    /// stays under the lock. The library is initialised on first use only.
    /// </summary>
    internal static T WithPdfium<T>(Func<T> action)
    {
        lock (RendererLock)
        {
            if (!_initialized) { fpdfview.FPDF_InitLibrary(); _initialized = true; }
            return action();
        }
    }

    private static Preview RenderCore(
        byte[] pdf, byte[] layout, string source, IReadOnlyDictionary<string, string> values)
    {
        // The layout is parsed outside the lock, so malformed XML fails without waiting for or
        // holding PDFium.
        Field[] fields = ReadLayout(layout, source);
        return WithPdfium(() =>
        {
            // PDFium reads straight from this address. The array stays pinned until after
            // FPDF_CloseDocument, which is why the finally blocks are nested in this order.
            var pin = System.Runtime.InteropServices.GCHandle.Alloc(
                pdf, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                FpdfDocumentT? doc = fpdfview.FPDF_LoadMemDocument(
                    pin.AddrOfPinnedObject(), pdf.Length, null);
                if (doc is null) throw Invalid(source, "Nie można otworzyć PDF.");
                try { return RenderDocument(doc, fields, values, source); }
                finally { fpdfview.FPDF_CloseDocument(doc); }
            }
            finally { pin.Free(); }
        });
    }

    /// <summary>
    /// A null layout yields no fields, so the PDF pages are rendered without overlays.
    /// </summary>
    private static Field[] ReadLayout(byte[]? bytes, string source)
    {
        if (bytes is null) return Array.Empty<Field>();
        XElement? root;
        try
        {
            using var stream = new MemoryStream(bytes, writable: false);
            // A DTD raises an XmlException, as does a document over 256,000 characters. Both
            // become the invalid-XML 422 below.
            using var reader = XmlReader.Create(
                stream,
                new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = 256_000,
                });
            // Line info is kept so Fail can cite the line of the offending item.
            root = XDocument.Load(reader, LoadOptions.SetLineInfo).Root;
        }
        catch (XmlException ex)
        {
            throw Invalid(source, $"Nieprawidłowy XML układu PDF (wiersz {ex.LineNumber}).", ex);
        }
        if (root?.Name.LocalName != "root" || (string?)root.Attribute("type") != "PDFEditor")
            throw Invalid(source, "Towarzyszący plik nie zawiera układu PDFEditor.");

        var fields = new List<Field>();
        foreach (XElement item in root.Elements())
        {
            string name = (string?)item.Attribute("name") ?? "";
            int page = 0;
            // Rejects the 501st item onward, elements not named item, and names that are empty or
            // longer than 128 characters. Type or font attributes that are missing or "0" also
            // fail, as does a page that is not plain digits in 1–20. NumberStyles.None refuses
            // signs and spaces.
            bool bad = fields.Count >= 500
                || item.Name.LocalName != "item"
                || name.Length is 0 or > 128
                || (string?)item.Attribute("type") is null or "0"
                || (string?)item.Attribute("font") is null or "0"
                || !int.TryParse(
                    (string?)item.Attribute("page"),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out page)
                || page is < 1 or > MaxPages;
            if (bad) throw Fail("Nieprawidłowy typ, nazwa lub numer strony pola");

            // Order matters: later bounds use earlier values. For example, pagewidth 595 makes
            // posx 600 or width 700 fail.
            double pageWidth = Number("pagewidth", 1, 4000);
            double pageHeight = Number("pageheight", 1, 4000);
            double x = Number("posx", 0, pageWidth);
            double y = Number("posy", 0, pageHeight);
            double width = Number("width", 1, pageWidth);
            double height = Number("height", 1, pageHeight);
            // Allows one unit of overhang. For x=500 and width=96 on a 595-wide page, 596 ≤ 596
            // passes. A y smaller than height by more than 1 puts the field's top above the page.
            if (x + width > pageWidth + 1 || y - height < -1)
                throw Fail("Pole wychodzi poza stronę układu");
            fields.Add(new Field(
                name, page, pageWidth, pageHeight, x, y, width, height,
                Number("spacing", -20, 100, optional: true),
                (string?)item.Attribute("testvalue") ?? ""));

            // NumberStyles.Float accepts a sign, decimal point and exponent but no thousands
            // separators. A missing required attribute fails because TryParse gets null, and NaN
            // or infinity fail IsFinite.
            double Number(string attribute, double minimum, double maximum, bool optional = false)
            {
                string? raw = (string?)item.Attribute(attribute);
                if (raw is null && optional) return 0;
                if (!double.TryParse(
                        raw,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out double value)
                    || !double.IsFinite(value) || value < minimum || value > maximum)
                    throw Fail($"Nieprawidłowy atrybut {attribute}");
                return value;
            }

            ApiException Fail(string reason) =>
                Invalid(source, $"{reason} „{name}” (wiersz {((IXmlLineInfo)item).LineNumber}).");
        }
        return [.. fields];
    }

    private static Preview RenderDocument(
        FpdfDocumentT document, Field[] fields, IReadOnlyDictionary<string, string> values, string source)
    {
        // Also rejects a layout that places a field on a page number beyond the PDF's page count.
        int count = fpdfview.FPDF_GetPageCount(document);
        if (count is < 1 or > MaxPages || fields.Any(field => field.Page > count))
            throw Invalid(source, "Liczba stron PDF nie zgadza się z układem lub przekracza limit.");
        double width = 0, height = 0;
        // The first page sets the paper size for the whole preview and must measure 10–1300 mm on
        // both sides.
        if (fpdfview.FPDF_GetPageSizeByIndex(document, 0, ref width, ref height) == 0
            || !ValidPaper(width) || !ValidPaper(height))
            throw Invalid(source, "Niepoprawny rozmiar papieru PDF.");

        var html = new StringBuilder();
        // One CSS @page size fits every page, each section fills one page, and consecutive
        // sections are forced onto new pages.
        html.Append("<style>@page{size:")
            .Append(Pt(width)).Append(' ').Append(Pt(height))
            .Append(";margin:0}body{margin:0}.source-pdf{position:relative;overflow:hidden;break-inside:avoid;")
            .Append("width:").Append(Pt(width)).Append(";height:").Append(Pt(height))
            .Append("}.source-pdf+.source-pdf{break-before:page}.source-pdf img{position:absolute;inset:0;width:100%;height:100%}")
            .Append(".source-pdf span{position:absolute;overflow:hidden;white-space:pre;font-family:Arial,sans-serif;color:black}</style>");

        ILookup<int, Field> fieldsByPage = fields.ToLookup(field => field.Page);
        for (int pageIndex = 0; pageIndex < count; pageIndex++)
        {
            double currentWidth = 0, currentHeight = 0;
            // Every page must match the first within 0.01 pt, because the CSS above uses a single
            // size.
            if (fpdfview.FPDF_GetPageSizeByIndex(document, pageIndex, ref currentWidth, ref currentHeight) == 0
                || Math.Abs(currentWidth - width) > 0.01 || Math.Abs(currentHeight - height) > 0.01)
                throw Invalid(source, "Podgląd PDF wymaga jednakowego rozmiaru wszystkich stron.");
            string image = RenderPage(document, pageIndex, width, height, source);
            html.Append("<section class=source-pdf><img alt=\"\" src=\"data:image/jpeg;base64,")
                .Append(image).Append("\">");
            // Layout pages are 1-based. The lookup yields nothing for pages without fields.
            foreach (Field field in fieldsByPage[pageIndex + 1])
            {
                string value = values is null ? field.TestValue : values.GetValueOrDefault(field.Name, "");
                if (value.Length == 0) continue;
                // Values over 16,384 characters fail the whole preview rather than being cut.
                if (value.Length > 16_384)
                    throw Invalid(source, $"Za długa wartość pola „{field.Name}”.");
                // Example: a layout page 595 wide on a 612 pt PDF gives scaleX ≈ 1.0286.
                double scaleX = width / field.PageWidth;
                double scaleY = height / field.PageHeight;
                // Kotwica tekstu leży w lewym dolnym rogu używanego prostokąta.
                // Renderer wymaga górnego lewego punktu.
                double fontSize = Math.Min(11, field.Height * scaleY);
                html.Append("<span style=\"left:").Append(Pt(field.X * scaleX))
                    .Append(";top:").Append(Pt(field.Y * scaleY - fontSize))
                    .Append(";width:").Append(Pt(field.Width * scaleX))
                    .Append(";height:").Append(Pt(fontSize))
                    .Append(";font-size:").Append(Pt(fontSize))
                    .Append(";line-height:").Append(Pt(fontSize))
                    .Append(";letter-spacing:").Append(Pt(field.Spacing * scaleX))
                    .Append("\">").Append(System.Net.WebUtility.HtmlEncode(value)).Append("</span>");
                // Checked after every span and every section, so an oversized preview stops as
                // soon as it passes 7,900,000 characters.
                if (html.Length > 7_900_000)
                    throw Invalid(source, "Podgląd PDF przekracza limit rozmiaru.");
            }
            html.Append("</section>");
            if (html.Length > 7_900_000)
                throw Invalid(source, "Podgląd PDF przekracza limit rozmiaru.");
        }
        // Example: 595 pt × 0.35278 ≈ 209.9 mm.
        return new Preview(
            html.ToString(), (decimal)(width * PointsToMillimetres), (decimal)(height * PointsToMillimetres));
    }

    private static string RenderPage(
        FpdfDocumentT document, int index, double width, double height, string source)
    {
        FpdfPageT? page = fpdfview.FPDF_LoadPage(document, index);
        if (page is null) throw Invalid(source, $"Nie można odczytać strony {index + 1}.");
        try
        {
            // Około 144 dpi na stronę, z ograniczeniem rozmiaru dla dużych formatów.
            double scale = Math.Min(2, 2000 / Math.Max(width, height));
            int pixelWidth = (int)Math.Ceiling(width * scale);
            int pixelHeight = (int)Math.Ceiling(height * scale);
            FpdfBitmapT? bitmap = fpdfview.FPDFBitmapCreateEx(
                pixelWidth, pixelHeight, (int)FPDFBitmapFormat.FPDFBitmap_BGRx, IntPtr.Zero, 0);
            if (bitmap is null)
                throw Invalid(source, $"Nie można przygotować obrazu strony {index + 1}.");
            try
            {
                // The page is drawn over white, so areas the page leaves unpainted come out white
                // in the JPEG.
                fpdfview.FPDFBitmapFillRect(
                    bitmap, 0, 0, pixelWidth, pixelHeight, 0xFFFFFFFFu);
                fpdfview.FPDF_RenderPageBitmap(
                    bitmap, page, 0, 0, pixelWidth, pixelHeight, 0, 0);
                using var wrapper = new SKBitmap();
                // The SKBitmap points at PDFium's buffer. Its using scope ends before
                // FPDFBitmapDestroy runs in the finally. The x byte of BGRx is ignored by
                // declaring the pixels opaque.
                wrapper.InstallPixels(
                    new SKImageInfo(pixelWidth, pixelHeight, SKColorType.Bgra8888, SKAlphaType.Opaque),
                    fpdfview.FPDFBitmapGetBuffer(bitmap), fpdfview.FPDFBitmapGetStride(bitmap));
                using var image = new MemoryStream();
                wrapper.Encode(image, SKEncodedImageFormat.Jpeg, 90);
                // GetBuffer can be longer than the written data, so only Length bytes are encoded.
                return Convert.ToBase64String(image.GetBuffer(), 0, (int)image.Length);
            }
            finally { fpdfview.FPDFBitmapDestroy(bitmap); }
        }
        finally { fpdfview.FPDF_ClosePage(page); }
    }

    /// <summary>
    /// Accepts sides from 10 mm up to 1300 mm inclusive.
    /// </summary>
    private static bool ValidPaper(double points)
    {
        double millimetres = points * PointsToMillimetres;
        return millimetres is >= 10 and <= 1300;
    }

    /// <summary>
    /// Bez separatorów tysięcy i zawsze z kropką jako separatorem części ułamkowej.
    /// </summary>
    private static string Pt(double value) =>
        value.ToString("0.####", CultureInfo.InvariantCulture) + "pt";

    /// <summary>
    /// Every template error uses status 422 and code print_pdf_template, with the message prefixed
    /// by the source and a " · " separator.
    /// </summary>
    private static ApiException Invalid(string source, string message, Exception? inner = null)
    {
        return new ApiException(422, "print_pdf_template", source + " · " + message, inner);
    }
}
