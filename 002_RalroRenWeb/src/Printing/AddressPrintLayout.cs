/*
 * Describes a label or envelope layout made of positioned text and barcode elements, checks it,
 * and prints it as HTML. SourceRow turns one form record into a dictionary of printable values.
 * Render first calls Validate, then emits one absolutely positioned section per row and copy,
 * filling each element through ElementContent and Value. Render's nested local function shares the
 * HTML builder and a running position counter, which decides where A4 sheets open and close.
 * Design prepares Code39 previews for an editor from a sample row.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;
using RalroRen.Web.Tools;

namespace RalroRen.Web.Printing;

/// <summary>
/// Deserialising JSON that carries any property not declared on the record fails instead of
/// silently ignoring it.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AddressPrintLayout(decimal Width, decimal Height, IReadOnlyList<AddressPrintElement> Elements, string PrinterName = "", int Version = 1)
{
    /// <summary>
    /// Web defaults use camelCase property names; Validate measures the serialised size with these
    /// options.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Record field names that SourceRow copies from the form values into the printable row; "id"
    /// falls back to the record id.
    /// </summary>
    public static readonly string[] RecordSources = ["symbol", "nrdok", "nrseryjny", "nr_seryjny", "numer_seryjny", "kod_kreskowy", "barcode", "ean", "ean13", "kod_ean", "kod_ean13", "id"];
    /// <summary>
    /// Four composed or literal sources followed by the record fields; Validate rejects any element
    /// whose Source is not in this list.
    /// </summary>
    public static readonly string[] Sources = ["address", "sender", "marking", "text", .. RecordSources];
    public static readonly string[] FontFamilies = ["Arial", "Verdana", "Tahoma", "Georgia", "Times New Roman", "Courier New"];

    /// <summary>
    /// Any broken rule throws the same 400 error, so callers cannot tell which check failed. When
    /// width or height is passed, the layout must match that paper size exactly. Example: an
    /// element with X=5 and Width=100 on paper 100 mm wide fails, because 105 &gt; 100.
    /// </summary>
    public void Validate(decimal? width = null, decimal? height = null)
    {
        if (Version != 1 || Width is < 10 or > 1300 || Height is < 10 or > 1300 || width != null && Width != width || height != null && Height != height || Elements == null || Elements.Count is < 1 or > 24 || PrinterName == null || PrinterName.Length > 256 || PrinterName.Any(char.IsControl)) throw Invalid();
        // Ordinal set, so "A" and "a" are different ids; Add returns false on a duplicate id,
        // which invalidates the layout.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var e in Elements)
        {
            // The final clause parses as Kind == "barcode" && (Source is address, sender or
            // marking), so only barcodes are barred from those three sources.
            if (e == null || e.Id == null || !System.Text.RegularExpressions.Regex.IsMatch(e.Id, "\\A[a-zA-Z0-9_-]{1,40}\\z") || !names.Add(e.Id) || e.Kind is not "text" and not "barcode" || !Sources.Contains(e.Source) || e.X < 0 || e.Y < 0 || e.Width < 2 || e.Height < 2 || e.X + e.Width > Width || e.Y + e.Height > Height || e.FontSize is < 4 or > 72 || e.Text == null || e.Text.Length > 2000 || !AddressLabelCodes.Formats.Contains(e.BarcodeFormat) || e.FontFamily != null && !FontFamilies.Contains(e.FontFamily) || e.Align is not null and not ("left" or "center" or "right") || e.Kind == "barcode" && e.Source is "address" or "sender" or "marking") throw Invalid();
            // Minimum box sizes differ per barcode format, so that check is delegated per element.
            if (e.Kind == "barcode") AddressLabelCodes.ValidateBox(e.BarcodeFormat, e.Width, e.Height);
        }
        // Runs last, after every structural check, and caps the serialised layout at 30000 UTF-8
        // bytes.
        if (Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(this, Json)) > 30000) throw Invalid();
    }
    static ApiException Invalid() => new(400, "address_layout", "Sprawdź układ: elementy muszą mieścić się na papierze, czcionka 4–72 pkt, maksymalnie 24 elementy.");

    /// <summary>
    /// Envelope positions are fractions of the paper. For 220×110 mm the address box sits at 8.8,
    /// 49.5 mm with size 121×47.3 mm and 12 pt text. Other paper gets one address box inset 2 mm on
    /// each side, e.g. 96×46 mm on a 100×50 label.
    /// </summary>
    public static AddressPrintLayout Default(decimal width, decimal height, bool envelope) => new(width, height, envelope ? [new AddressPrintElement("sender", "text", "sender", width * .05m, height * .06m, width * .5m, height * .22m, 9), new AddressPrintElement("marking", "text", "marking", width * .04m, height * .3m, width * .55m, height * .12m, 9), new AddressPrintElement("address", "text", "address", width * .04m, height * .45m, width * .55m, height * .43m, 12)] : [new AddressPrintElement("address", "text", "address", 2, 2, width - 4, height - 4, 10)]);

    /// <summary>
    /// Literal text elements ignore the row; any source missing from the row prints as an empty
    /// string.
    /// </summary>
    public static string Value(AddressPrintElement e, IReadOnlyDictionary<string, string> row) => e.Source == "text" ? e.Text : row.GetValueOrDefault(e.Source, "");
    /// <summary>
    /// Builds a case-insensitive row for one record. The address is composed from a copy of the
    /// values in which a non-blank numer_lokalu such as "5" becomes " /5". The context passed in is
    /// left unchanged.
    /// </summary>
    internal static Dictionary<string, string> SourceRow(string code, PascalExecutionContext context, bool country, bool marking, string sender, IReadOnlyDictionary<string, string>? attributes = null)
    {
        var raw = new Dictionary<string, string>(context.Values, StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(raw.GetValueOrDefault("numer_lokalu"))) raw["numer_lokalu"] = " /" + raw["numer_lokalu"];
        var addressContext = new PascalExecutionContext(raw, context.RecordId, context.TableName, context.Mode);
        // Marking joins the labels of flags whose value is exactly "1", in fixed order. Example:
        // polecony and priorytet set gives "POLECONY · PRIORYTET".
        var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["address"] = SourceObjectCommands.EnvelopeAddress(code, addressContext, country, marking), ["sender"] = sender, ["marking"] = string.Join(" · ", new (string, string)[]{ ("opc_polecony","POLECONY"), ("opc_priorytet","PRIORYTET"), ("opc_za_potwierdzeniem","ZA POTWIERDZENIEM ODBIORU") }.Where(p => context.Values.GetValueOrDefault(p.Item1) == "1").Select(p => p.Item2))
        };
        // Copied from the unmodified context values, so record sources never see the " /" prefix.
        foreach (var name in RecordSources) if (context.Values.TryGetValue(name, out var value)) row[name] = value;
        // TryAdd keeps a form field named id if one was copied; the record id is used only when
        // none exists.
        row.TryAdd("id", context.RecordId);
        // A non-empty codebar attribute names the field that feeds "barcode", overwriting any
        // barcode value copied above; "id" in any letter case means the record id.
        var codebar = attributes?.GetValueOrDefault("codebar");
        if (codebar is { Length: > 0 })
        {
            if (!FormCatalog.ValidIdentifier(codebar)) throw new ApiException(422, "envelope_codebar_field", "Atrybut codebar koperty wymaga nazwy pola formularza.");
            if (codebar.Equals("id", StringComparison.OrdinalIgnoreCase)) row["barcode"] = context.RecordId;
            else if (context.Values.TryGetValue(codebar, out var value)) row["barcode"] = value;
            else throw new ApiException(422, "envelope_codebar_field", "Pole wskazane przez codebar nie jest dostępne w tym formularzu: " + codebar + ".");
        }
        return row;
    }
    /// <summary>
    /// Previews are rendered at 1300 mm, the widest paper Validate allows, so only the character
    /// rules can fail. Values that are not valid Code39 are skipped rather than reported. Only
    /// sources present in the sample are offered.
    /// </summary>
    internal static AddressPrintDesign Design(AddressPrintLayout layout, Dictionary<string, string> sample, string revision, FormSessionScope scope)
    {
        var codes = new Dictionary<string, string>();
        foreach (var source in RecordSources.Where(sample.ContainsKey)) { try { codes[source] = Barcode(sample[source], 1300); } catch (ApiException) { } }
        return new AddressPrintDesign(layout, sample, ["address", "sender", "marking", "text", .. RecordSources.Where(sample.ContainsKey)], codes, revision, scope);
    }

    /// <summary>
    /// Needs 1–64 Code39 characters. The value plus start and stop characters count as 16 narrow
    /// modules each, minus one trailing gap, plus 20 modules, at 0.25 mm per module. Example: "ABC"
    /// gives 5·16−1+20 = 99 modules, so the minimum is 24.75 mm.
    /// </summary>
    public static string Barcode(string value, decimal width)
    {
        if (value.Length is < 1 or > 64 || value.Any(c => "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%".IndexOf(c) < 0)) throw new ApiException(422, "address_barcode", "Code39 wymaga 1–64 znaków: wielkie litery A–Z, cyfry, spacja lub .-$/+%. Wybierz odpowiednie pole lub tekst.");
        var narrow = (value.Length + 2) * 16 - 1 + 20;
        var minimum = (decimal)narrow * 0.25m;
        if (width < minimum) throw new ApiException(422, "address_barcode_size", $"Kod {value} wymaga szerokości co najmniej {minimum.ToString("0.0", CultureInfo.InvariantCulture)} mm dla czytelnego wydruku.");
        var image = UtilityPrinting.BarcodeImageUri(value);
        // The image is a base64 data URI; the payload after the first comma is decoded back to SVG
        // text.
        var svg = Encoding.UTF8.GetString(Convert.FromBase64String(image[(image.IndexOf(',') + 1)..]));
        // With no preserved aspect ratio, the SVG stretches to the element box, matching the CSS
        // object-fit:fill rule for barcode images.
        svg = svg.Replace("<svg ", "<svg preserveAspectRatio=\"none\" ", StringComparison.Ordinal);
        return "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(svg));
    }

    /// <summary>
    /// Text is HTML-encoded. Barcodes reject empty values and recheck the box at print time. Non-QR
    /// codes get a caption span under the image, and the CSS reserves 4 mm of the box height for
    /// that caption.
    /// </summary>
    public static string ElementContent(AddressPrintElement e, IReadOnlyDictionary<string, string> row)
    {
        var value = Value(e, row);
        if (e.Kind != "barcode") return WebUtility.HtmlEncode(value);
        if (value.Length == 0) throw new ApiException(422, "address_barcode_empty", "Wybrane pole kodu kreskowego jest puste w jednym z rekordów.");
        AddressLabelCodes.ValidateBox(e.BarcodeFormat, e.Width, e.Height);
        return "<img class=\"" + (e.BarcodeFormat == "qr" ? "address-qr" : "address-bars") + "\" alt=\"" + WebUtility.HtmlEncode(value) + "\" src=\"" + AddressLabelCodes.Image(value, e.BarcodeFormat, e.Width, e.Height) + "\">" + (e.BarcodeFormat == "qr" ? "" : "<span>" + WebUtility.HtmlEncode(value) + "</span>");
    }

    /// <summary>
    /// In sheet mode, labels fill an A4 grid with the given column count. Skip emits blank cells
    /// first so printing can start partway through a used sheet. Copies repeats each row in
    /// sequence.
    /// </summary>
    public static string Render(AddressPrintLayout layout, IReadOnlyList<Dictionary<string, string>> rows, bool sheet = false, int columns = 1, int skip = 0, int copies = 1)
    {
        layout.Validate();
        var culture = CultureInfo.InvariantCulture;
        // Invariant formatting keeps a dot decimal separator in CSS lengths.
        static string N(decimal value, CultureInfo culture) => value.ToString(culture);
        var html = new StringBuilder("<!doctype html><html lang=pl><head><meta charset=utf-8><title>Układ kopert i etykiet</title><style>");
        html.Append("*{box-sizing:border-box}body{margin:0;background:white;color:black;font-family:Arial,sans-serif}.address-page{position:relative;overflow:hidden;break-inside:avoid}.address-element{position:absolute;white-space:pre-wrap;overflow-wrap:anywhere;overflow:hidden;line-height:1.15}.address-element img{display:block;width:100%;height:calc(100% - 4mm);object-fit:fill}.address-element span{display:block;text-align:center;font:8pt Arial;white-space:nowrap}.address-page{width:").Append(N(layout.Width, culture)).Append("mm;height:").Append(N(layout.Height, culture)).Append("mm}");
        html.Append(".address-element img.address-qr{height:100%;object-fit:contain}");
        if (sheet) html.Append("@page{size:A4;margin:0}.address-sheet{width:210mm;height:297mm;padding:10mm;display:grid;align-content:start;grid-template-columns:repeat(").Append(columns).Append(',').Append(N(layout.Width, culture)).Append("mm);grid-auto-rows:").Append(N(layout.Height, culture)).Append("mm;break-after:page}.address-sheet:last-child{break-after:auto}");
        else html.Append("@page{size:").Append(N(layout.Width, culture)).Append("mm ").Append(N(layout.Height, culture)).Append("mm;margin:0}.address-page{break-after:page}.address-page:last-child{break-after:auto}");
        html.Append("</style></head><body>");
        // 277 mm is A4 height minus 10 mm padding top and bottom. Example: 37 mm labels in 3
        // columns give floor(277/37)=7 rows, so 21 labels per sheet. A zero column count also
        // yields zero here and is rejected.
        var perPage = sheet ? columns * (int)decimal.Floor((277m) / layout.Height) : 1;
        if (perPage < 1) throw new ApiException(400, "address_layout", "Etykieta nie mieści się w obszarze arkusza A4 (277 mm wysokości).");
        var index = 0;
        // Blank cells advance index like real labels, so the first record lands after them.
        for (var s = 0; s < skip; s++) Render(null);
        foreach (var row in rows) for (var copy = 0; copy < copies; copy++) Render(row);
        // Full sheets are closed inside the local function; this closes a final partly filled
        // sheet.
        if (sheet && index % perPage != 0) html.Append("</main>");
        return html.Append("</body></html>").ToString();
        // A null row emits an empty cell. Index counts every cell, including blanks and copies.
        void Render(Dictionary<string, string>? row)
        {
            if (sheet && index % perPage == 0) html.Append("<main class=address-sheet>");
            html.Append("<section class=address-page>");
            if (row != null) foreach (var e in layout.Elements.Where(e => e.Visible))
            {
                string content;
                try { content = ElementContent(e, row); }
                catch (ApiException ex) { throw new ApiException(ex.StatusCode, ex.Code, $"Etykieta, rekord {row.GetValueOrDefault("id", (index + 1).ToString(culture))}, pole {e.Source}, element {e.Id}: {ex.Message}", ex); }
                html.Append("<div class=address-element data-element=\"").Append(e.Id).Append("\" style=\"left:").Append(N(e.X,culture)).Append("mm;top:").Append(N(e.Y,culture)).Append("mm;width:").Append(N(e.Width,culture)).Append("mm;height:").Append(N(e.Height,culture)).Append("mm;font-size:").Append(N(e.FontSize,culture)).Append("pt;font-weight:").Append(e.Bold?"bold":"normal").Append(";font-family:&quot;").Append(e.FontFamily??"Arial").Append("&quot;;font-style:").Append(e.Italic?"italic":"normal").Append(";text-align:").Append(e.Align??"left").Append("\">").Append(content).Append("</div>");
                // Checked after every element, so the output stops at 8 million characters instead
                // of growing further.
                if (html.Length > 8_000_000) throw new ApiException(422, "address_print_size", "Podgląd przekracza 8 MB. Zmniejsz liczbę rekordów, kopii lub kodów kreskowych.");
            }
            html.Append("</section>");
            index++;
            // A sheet closes as soon as its last cell is written, and the next cell opens a new
            // one.
            if (sheet && index % perPage == 0) html.Append("</main>");
        }
    }
}
