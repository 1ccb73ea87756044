/*
 * Renders an HTML trial print of an ordinary PLN sales invoice or proforma. Render first rejects
 * unsupported document kinds. It then reads the "04_faktury" XML configuration to find the sales
 * invoice table, its field captions and its p1 print template. The template and its includes are
 * loaded and hashed, so the result records exactly which template bytes were checked. Line amounts
 * and the VAT summary come from caller-supplied values where those parse; otherwise they are
 * computed in net or gross mode, and each computed fallback adds a warning. Html then builds the
 * page from header, seller, lines, totals and warnings.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Modules;

namespace RalroRen.Web.Printing;

/// <summary>
/// The injected catalog supplies the merged XML configuration and the MergedRoot directory that
/// template paths resolve against.
/// </summary>
public sealed class InvoicePrintService(FormCatalog catalog)
{
    /// <summary>
    /// Raw bytes feed HashTemplates, and the decoded text is scanned for includes and placeholders.
    /// </summary>
    private sealed record TemplateSnapshot(byte[] Bytes, string Text);
    /// <summary>
    /// Values holds the normalized line for text columns. Rate is the printed label and RateDecimal
    /// the fraction used in arithmetic. FromView is true when net, VAT and gross were all taken
    /// from the input rather than computed.
    /// </summary>
    private sealed record PrintLine(IReadOnlyDictionary<string, object?> Values, decimal Quantity, decimal Price,
        string Rate, decimal RateDecimal, decimal Net, decimal Vat, decimal Gross, bool FromView);

    /// <summary>
    /// Quantities and money are formatted with Polish separators.
    /// </summary>
    private static readonly CultureInfo Polish = CultureInfo.GetCultureInfo("pl-PL");

    /// <summary>
    /// A new legacy template service is built on each call, so nothing is shared between renders.
    /// </summary>
    public InvoicePrintResult RenderLegacy(LegacyInvoicePrintInput input, CancellationToken ct = default) =>
        new LegacyInvoiceTemplateService(catalog).Render(input, ct);

    /// <summary>
    /// Renders a standard sales invoice or proforma using the original invoice configuration and template.
    /// Line values and the VAT summary supplied by the caller are preferred; missing ones are calculated.
    /// </summary>
    public InvoicePrintResult Render(IReadOnlyDictionary<string, object?> header,
        IReadOnlyList<IReadOnlyDictionary<string, object?>> lines,
        IReadOnlyDictionary<string, object?>? company = null,
        IReadOnlyList<IReadOnlyDictionary<string, object?>>? vatSummary = null)
    {
        // Copying into case-insensitive dictionaries lets every later lookup match keys regardless
        // of their casing in the source.
        header = Normalize(header);
        company = company is null ? null : Normalize(company);
        // Unsupported kinds are refused before any configuration or template file is read.
        EnsureSupported(header);
        if (lines.Count == 0) throw new ApiException(422, "invoice_no_lines", "Dokument nie ma pozycji do wydruku.");

        var config = catalog.ReadConfig("04_faktury");
        // Only the table whose name and idname both match is accepted, and the first match wins.
        var table = config.Descendants("tables").Elements("table")
                        .FirstOrDefault(t => (string?)t.Attribute("name") == "dk_faktury"
                                             && (string?)t.Attribute("idname") == "idsprzedazowa")
                    ?? throw new ApiException(422, "invoice_xml_missing",
                        "Brak oryginalnej definicji faktury sprzedaży w scalonym XML.");
        // Maps physical field names to their XML captions for use as labels. Duplicate names keep
        // the first definition, and a field without a caption falls back to its name.
        var fields = FormCatalog.PhysicalFields(table).Where(f => f.Attribute("name") is not null)
            .GroupBy(f => (string)f.Attribute("name")!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => (string?)g.First().Attribute("caption") ?? g.Key,
                StringComparer.OrdinalIgnoreCase);
        // Fails unless the XML definition still declares the fields this renderer reads or checks.
        foreach (var required in new[] { "nrdok", "data_dokumentu", "a_nazwa", "a_nip", "id_dt", "id_dl" })
            if (!fields.ContainsKey(required))
                throw new ApiException(422, "invoice_xml_field_missing", $"Brak pola {required} w definicji XML faktury.");
        var templateFile = table.Descendants("print").FirstOrDefault(p => (string?)p.Attribute("name") == "p1")
            ?.Attribute("file")?.Value;
        // Slashes are normalized before comparing, so only the exact faktura_std.tpl template is
        // accepted, in any letter case.
        if (templateFile is null || !templateFile.Replace('\\', '/').Equals("tpl/faktura_std.tpl",
                StringComparison.OrdinalIgnoreCase))
            throw new ApiException(422, "invoice_template_unsupported",
                "Definicja XML wskazuje inny wzorzec niż obsługiwany faktura_std.tpl.");
        var templates = LoadTemplateChain(templateFile);
        var templateHash = HashTemplates(templates);
        // Each placeholder may sit in any file of the include chain, but both must appear
        // somewhere in it.
        if (!templates.Values.Any(p => p.Text.Contains("{rekord.row.nrdok}", StringComparison.Ordinal))
            || !templates.Values.Any(p => p.Text.Contains("{row.nazwa}", StringComparison.Ordinal)))
            throw new ApiException(422, "invoice_template_mapping",
                "Oryginalny wzorzec nie zawiera oczekiwanego mapowania numeru i pozycji faktury.");

        var warnings = new List<string>
        {
            "Wydruk próbny dla zwykłej faktury sprzedaży lub proformy w PLN.",
            "Wydruk pomija logo, ustawienia wydruku, kody QR/KSeF, kwotę słownie i podpisy.",
            "Kwota końcowa oznacza wartość dokumentu. Rozliczenia wpłat, kompensat i pozostałej kwoty do zapłaty nie są uwzględnione."
        };
        // id_korektyref is refused outright in EnsureSupported, while id_korekty only adds this
        // warning.
        if (Number(header, "id_korekty") != 0)
            warnings.Add(
                "Dokument ma powiązanie z późniejszą korektą; ten wydruk przedstawia pierwotny dokument, bez treści korekty.");
        if (company is null || string.IsNullOrWhiteSpace(Text(company, "nazwa")))
            warnings.Add("Brak danych sprzedawcy. Uzupełnij dane firmy przed wykorzystaniem wydruku.");

        // EnsureSupported has already limited this value to 0 or 1, so anything other than 1 means
        // net mode.
        bool grossMode = Number(header, "typ_obliczen_sprzedaz") == 1;
        // Line throws on any unsupported line, so one bad line fails the whole render.
        var printed = lines.Select(l => Line(Normalize(l), grossMode)).ToArray();
        if (printed.Any(l => !l.FromView))
            warnings.Add("Kwoty wyliczono w nowym silniku; porównaj ze starym programem przed użyciem.");
        // A non-empty caller summary is used as given, and each of its rows must carry all three
        // amounts. Otherwise the totals are rebuilt from the printed lines.
        var vatRows = vatSummary is { Count: > 0 }
            ? vatSummary.Select(Normalize).Select(v => new InvoiceVatTotal(Text(v, "stawka_vat"),
                RequiredNumber(v, "s_wartosc_netto"), RequiredNumber(v, "s_wartosc_vat"),
                RequiredNumber(v, "s_wartosc_brutto"))).ToArray()
            : CalculateVatTotals(printed, grossMode);
        if (vatSummary is not { Count: > 0 })
            warnings.Add("Zestawienie VAT wyliczono w nowym silniku; porównaj ze starym programem przed użyciem.");
        // Document totals are summed from the VAT rows rather than from the lines. The source tag
        // records which path produced them.
        var totals = new InvoicePrintTotals(vatRows.Sum(v => v.Net), vatRows.Sum(v => v.Vat), vatRows.Sum(v => v.Gross),
            "PLN", vatSummary is { Count: > 0 } ? "view_fak_vat_s" : "xml-formula", vatRows);
        var html = Html(header, company, printed, fields, totals, warnings, grossMode);
        return new InvoicePrintResult(html, "04_faktury/" + templateFile.Replace('\\', '/'), "prototype", warnings, totals, templateHash);
    }

    /// <summary>
    /// id_dt and id_dl must be present and zero, while the other flags count as zero when absent or
    /// unparseable. waluta_kod must be PLN, but an empty waluta_kod_wyd is accepted. A missing
    /// calculation mode is treated as 0.
    /// </summary>
    private static void EnsureSupported(IReadOnlyDictionary<string, object?> h)
    {
        if (RequiredNumber(h, "id_dt") != 0 || RequiredNumber(h, "id_dl") != 0 || Number(h, "id_korektyref") != 0
            || Number(h, "koncowa") != 0 || Number(h, "id_faktury_zal") != 0 || Number(h, "zaliczka") != 0)
            throw new ApiException(422, "invoice_kind_unsupported",
                "Pierwszy wydruk obsługuje zwykłą fakturę sprzedaży i proformę; zakup, korekty, zaliczki i faktury końcowe wymagają dalszego przeniesienia reguł.");
        if (Number(h, "row_status") != 0)
            throw new ApiException(422, "invoice_status_unsupported", "Wydruk obsługuje aktywny dokument o row_status=0.");
        string currency = Text(h, "waluta_kod"), print = Text(h, "waluta_kod_wyd");
        if (!currency.Equals("PLN", StringComparison.OrdinalIgnoreCase)
            || (print.Length > 0 && !print.Equals("PLN", StringComparison.OrdinalIgnoreCase)))
            throw new ApiException(422, "invoice_currency_unsupported",
                "Pierwszy wydruk obsługuje faktury w PLN. Przeliczanie walut nie jest jeszcze odwzorowane.");
        decimal mode = Number(h, "typ_obliczen_sprzedaz");
        if (mode is not (0 or 1)) throw new ApiException(422, "invoice_calculation_unsupported", "Nieobsługiwany tryb obliczeń faktury.");
        if (string.IsNullOrWhiteSpace(Text(h, "nrdok")))
            throw new ApiException(422, "invoice_number_missing", "Dokument nie ma numeru nrdok.");
    }

    /// <summary>
    /// In net mode, quantity 3 at price 10.005 and rate 0.23 gives amount 30.015, net 30.02, gross
    /// 36.9246 and VAT 6.9046. Gross and VAT stay unrounded until display. In gross mode, 2 at
    /// 12.30 gives gross 24.60 and net 24.60/1.23 = 20.
    /// </summary>
    private static PrintLine Line(IReadOnlyDictionary<string, object?> l, bool grossMode)
    {
        if (Number(l, "typ") != 0 || Number(l, "row_status") != 0 || Number(l, "id_korekty_pr") != 0) throw new ApiException(422, "invoice_line_unsupported", "Pozycja ma specjalny typ, status lub powiązanie korekty. Nie można pominąć jej reguł w zwykłym wydruku.");
        decimal qty = RequiredNumber(l, "sztuk"), price = RequiredNumber(l, grossMode ? "s_cena_brutto" : "s_cena_netto");
        decimal rate = RequiredNumber(l, "s_stawka_vat_dec");
        // The rate is a fraction between 0 and 1 inclusive, for example 0.23.
        if (rate is < 0m or > 1m) throw new ApiException(422, "invoice_rate_unsupported", "Nieobsługiwana wartość s_stawka_vat_dec pozycji.");
        string rateText = Text(l, "stawka_vat");
        if (string.IsNullOrWhiteSpace(rateText)) throw new ApiException(422, "invoice_rate_missing", "Pozycja nie ma etykiety stawka_vat.");
        // The product is rounded to six places first. Net mode then rounds net to two places,
        // while gross mode divides without rounding.
        decimal amount = Round(price * qty, 6);
        decimal net = grossMode ? amount / (1m + rate) : Round(amount, 2);
        decimal gross = grossMode ? amount : net * (1m + rate);
        decimal vat = gross - net;
        // All three view amounts must parse for them to replace the computed ones. A partial set
        // is ignored.
        bool fromView = TryNumber(l, "s_wartosc_netto", out var viewNet) & TryNumber(l, "s_wartosc_vat", out var viewVat)
                        & TryNumber(l, "s_wartosc_brutto", out var viewGross);
        if (fromView) { net = viewNet; vat = viewVat; gross = viewGross; }
        return new PrintLine(l, qty, price, rateText, rate, net, vat, gross, fromView);
    }

    /// <summary>
    /// Lines are grouped by both label and fraction, so one label with two fractions yields two
    /// rows, ordered by label.
    /// </summary>
    private static InvoiceVatTotal[] CalculateVatTotals(IReadOnlyList<PrintLine> lines, bool grossMode) =>
        lines.GroupBy(l => new { l.Rate, l.RateDecimal }).OrderBy(g => g.Key.Rate, StringComparer.Ordinal).Select(g =>
        {
            // Gross mode sums per-line gross rounded to cents. Net mode rounds the unrounded sum
            // to four places and then two, so 10.004951 becomes 10.0050 and then 10.01, where a
            // direct rounding would give 10.00.
            decimal gross = grossMode
                ? g.Sum(l => Round(l.Gross, 2))
                : Round(Round(g.Sum(l => l.Gross), 4), 2);
            // Gross mode divides the summed unrounded gross by 1 + rate rounded to two places, so
            // 0.055 divides by 1.06. Net mode sums nets already rounded per line.
            decimal net = grossMode
                ? Round(g.Sum(l => l.Gross) / Round(1m + g.Key.RateDecimal, 2), 2)
                : Round(g.Sum(l => l.Net), 2);
            // VAT is the remainder, so net plus VAT always equals gross in each row.
            return new InvoiceVatTotal(g.Key.Rate, net, gross - net, gross);
        }).ToArray();

    /// <summary>
    /// Every value drawn from data is HTML-encoded through E, Cell or Detail. Labels prefer the XML
    /// captions and fall back to fixed Polish text.
    /// </summary>
    private static string Html(IReadOnlyDictionary<string, object?> h, IReadOnlyDictionary<string, object?>? company,
        IReadOnlyList<PrintLine> lines, IReadOnlyDictionary<string, string> labels, InvoicePrintTotals totals,
        IReadOnlyList<string> warnings, bool grossMode)
    {
        var s = new StringBuilder("<!doctype html><html lang=\"pl\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>");
        s.Append(E(Text(h, "nrdok"))).Append(" — faktura</title><link rel=\"stylesheet\" href=\"/print.css\"></head><body><main class=\"invoice\">");
        // The heading reads PROFORMA only when proforma equals 1.
        s.Append("<header class=\"invoice-heading\"><div><p class=\"invoice-kicker\">Wydruk próbny</p><h1>")
            .Append(Number(h, "proforma") == 1 ? "PROFORMA" : "FAKTURA").Append("</h1><p class=\"invoice-number\">")
            .Append(E(Text(h, "nrdok"))).Append("</p></div><dl>");
        Detail(s, Label(labels, "data_dokumentu", "Data wystawienia"), Date(h, "data_dokumentu"));
        Detail(s, Label(labels, "data_sprzedazy", "Data zak. dostawy"), Date(h, "data_sprzedazy"));
        Detail(s, "Waluta", "PLN");
        s.Append("</dl></header><section class=\"invoice-parties\"><article><h2>Sprzedawca</h2>");
        if (company is null || string.IsNullOrWhiteSpace(Text(company, "nazwa")))
            s.Append("<p>Brak danych firmy.</p>");
        else
            Party(s, company, "", Text(company, "nazwa"));
        s.Append("</article><article><h2>Nabywca</h2>");
        // A buyer without a company name falls back to first name plus surname.
        string name = Text(h, "a_nazwa"); if (string.IsNullOrWhiteSpace(name)) name = (Text(h, "a_imie") + " " + Text(h, "a_nazwisko")).Trim();
        Party(s, h, "a_", name);
        s.Append("</article></section><table class=\"invoice-lines\"><thead><tr><th>Lp.</th><th>Nazwa / symbol</th><th>Ilość</th><th>J.m.</th><th>Cena ")
            .Append(grossMode ? "brutto" : "netto")
            .Append("</th><th>VAT</th><th>Netto</th><th>VAT kwota</th><th>Brutto</th></tr></thead><tbody>");
        int i = 0;
        foreach (var l in lines)
        {
            s.Append("<tr><td>").Append(++i).Append("</td><td><strong>").Append(E(Text(l.Values, "nazwa"))).Append("</strong>");
            if (Text(l.Values, "symbol").Length > 0) s.Append("<small>").Append(E(Text(l.Values, "symbol"))).Append("</small>");
            if (Text(l.Values, "komentarz").Length > 0) s.Append("<small class=\"invoice-multiline\">").Append(E(Text(l.Values, "komentarz"))).Append("</small>");
            s.Append("</td>");
            // Quantities show up to six decimals with no trailing zeros, so 2.5 prints as "2,5".
            Cell(s, l.Quantity.ToString("0.######", Polish), "number"); Cell(s, Text(l.Values, "jednostka"));
            Cell(s, Money(l.Price), "number"); Cell(s, l.Rate); Cell(s, Money(l.Net), "number"); Cell(s, Money(l.Vat), "number"); Cell(s, Money(l.Gross), "number");
            s.Append("</tr>");
        }
        s.Append("</tbody></table><section class=\"invoice-summary\"><div><h2>Płatność</h2><dl>");
        Detail(s, Label(labels, "forma_platnosci", "Forma płatności"), Text(h, "forma_platnosci"));
        Detail(s, Label(labels, "termin_platnosci", "Termin płatności"), Text(h, "termin_platnosci"));
        Detail(s, "Data płatności", Date(h, "termin_p_data"));
        // The header account wins, and the seller's numer_konta is used only when the header has
        // none.
        string account = Text(h, "konto_bankowe"); if (account.Length == 0 && company is not null) account = Text(company, "numer_konta");
        Detail(s, "Konto bankowe", account);
        s.Append("</dl></div><div><h2>Zestawienie VAT</h2><table class=\"invoice-vat\"><thead><tr><th>Stawka</th><th>Netto</th><th>VAT</th><th>Brutto</th></tr></thead><tbody>");
        foreach (var v in totals.VatRows) { s.Append("<tr>"); Cell(s, v.Rate); Cell(s, Money(v.Net), "number"); Cell(s, Money(v.Vat), "number"); Cell(s, Money(v.Gross), "number"); s.Append("</tr>"); }
        // The totals row and the document value both come from totals, not from the line cells.
        s.Append("</tbody><tfoot><tr><th>Razem</th>"); Cell(s, Money(totals.Net), "number"); Cell(s, Money(totals.Vat), "number"); Cell(s, Money(totals.Gross), "number"); s.Append("</tr></tfoot></table><p class=\"invoice-total\">Wartość dokumentu <strong>").Append(Money(totals.Gross)).Append(" PLN</strong></p></div></section>");
        if (Text(h, "komentarz").Length > 0) s.Append("<section><h2>Uwagi</h2><p class=\"invoice-multiline\">").Append(E(Text(h, "komentarz"))).Append("</p></section>");
        s.Append("<aside class=\"invoice-warnings\"><h2>Informacje o wydruku</h2><ul>");
        foreach (string w in warnings) s.Append("<li>").Append(E(w)).Append("</li>");
        return s.Append("</ul></aside></main></body></html>").ToString();
    }

    /// <summary>
    /// Reads the template and its includes into a map keyed by full path. The map doubles as a
    /// visited set, so repeated or circular includes load once.
    /// </summary>
    private Dictionary<string, TemplateSnapshot> LoadTemplateChain(string relative)
    {
        string moduleRoot = Path.GetFullPath(Path.Combine(catalog.MergedRoot, "04_faktury"));
        // The trailing separator keeps a sibling directory whose name merely begins with
        // "04_faktury" from passing the prefix check.
        string rootPrefix = moduleRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var result = new Dictionary<string, TemplateSnapshot>(StringComparer.OrdinalIgnoreCase);
        void Read(string file, int depth)
        {
            // Loading stops once nesting passes 16 levels or more than 64 files are loaded.
            if (depth > 16 || result.Count > 64) throw new ApiException(422, "invoice_template_limit", "Wzorzec ma zbyt wiele zależności.");
            string full = Path.GetFullPath(Path.Combine(moduleRoot, file.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase) || !ModuleFiles.Exists(full))
                throw new ApiException(422, "invoice_template_missing", "Brak lokalnego pliku wzorca lub wskazuje on katalog poza modułem.");
            if (result.ContainsKey(full)) return;
            byte[] bytes;
            // Files are read with a 2,000,000-byte cap, and the size-limit exception becomes a 422
            // response.
            try { bytes = ModuleFiles.ReadBytes(full, 2_000_000); } catch (ModuleAssetLimitException) { throw new ApiException(422, "invoice_template_size", "Wzorzec przekracza dozwolony rozmiar."); }
            using var memory = new MemoryStream(bytes, writable: false);
            using var reader = new StreamReader(memory, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            string text = reader.ReadToEnd(); result.Add(full, new TemplateSnapshot(bytes, text));
            // Matches {@include} path {@/include} blocks. A "04_faktury/" prefix is stripped,
            // other paths with a slash are followed only under tpl/, and paths containing ':' or
            // '%' are skipped.
            foreach (Match m in Regex.Matches(text, @"\{@include\}\s*([^{}]+?)\s*\{@/include\}", RegexOptions.CultureInvariant))
            {
                string child = m.Groups[1].Value.Trim().Replace('\\', '/');
                if (child.StartsWith("04_faktury/", StringComparison.OrdinalIgnoreCase)) child = child[11..];
                else if (child.Contains('/') && !child.StartsWith("tpl/", StringComparison.OrdinalIgnoreCase)) continue;
                if (!child.Contains(':') && !child.Contains('%')) Read(child, depth + 1);
            }
        }
        Read(relative, 0); return result;
    }

    /// <summary>
    /// The ordering by path makes the hash independent of load order. Each file adds its
    /// length-prefixed file name, then its length-prefixed bytes, so boundaries between entries
    /// cannot shift.
    /// </summary>
    private static string HashTemplates(Dictionary<string, TemplateSnapshot> templates)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var pair in templates.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            byte[] name = Encoding.UTF8.GetBytes(Path.GetFileName(pair.Key));
            var bytes = pair.Value.Bytes;
            hash.AppendData(BitConverter.GetBytes(name.Length)); hash.AppendData(name);
            hash.AppendData(BitConverter.GetBytes((long)bytes.Length)); hash.AppendData(bytes);
        }
        // The digest is returned as uppercase hexadecimal.
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    private static Dictionary<string, object?> Normalize(IReadOnlyDictionary<string, object?> source) =>
        source.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The value is first turned into an invariant string, so a comma decimal such as "1,5" fails
    /// to parse, as does null.
    /// </summary>
    private static bool TryNumber(IReadOnlyDictionary<string, object?> values, string name, out decimal number) => decimal.TryParse(Convert.ToString(values.GetValueOrDefault(name), CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
    private static decimal RequiredNumber(IReadOnlyDictionary<string, object?> values, string name)
    { if (!TryNumber(values, name, out var value)) throw new ApiException(422, "invoice_field_missing", $"Brak poprawnej liczbowej wartości pola {name} potrzebnego do wydruku."); return value; }
    /// <summary>
    /// A missing or unparseable value counts as 0, which EnsureSupported treats as "not set".
    /// </summary>
    private static decimal Number(IReadOnlyDictionary<string, object?> values, string name) => TryNumber(values, name, out var value) ? value : 0m;
    /// <summary>
    /// Missing values become an empty string, and present ones are trimmed.
    /// </summary>
    private static string Text(IReadOnlyDictionary<string, object?> values, string name) => Convert.ToString(values.GetValueOrDefault(name), CultureInfo.InvariantCulture)?.Trim() ?? "";
    private static string Date(IReadOnlyDictionary<string, object?> values, string name)
    {
        var raw = values.GetValueOrDefault(name);
        // Years up to 1900 are treated as no date and print nothing.
        if (raw is DateTime date) return date.Year <= 1900 ? "" : date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return DateTime.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) && parsed.Year > 1900 ? parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
    }
    private static string Label(IReadOnlyDictionary<string, string> labels, string name, string fallback) => labels.GetValueOrDefault(name, fallback);
    /// <summary>
    /// Midpoints round away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal Round(decimal value, int precision) => Math.Round(value, precision, MidpointRounding.AwayFromZero);
    private static string Money(decimal value) => Round(value, 2).ToString("N2", Polish);
    private static string E(string? value) => WebUtility.HtmlEncode(value ?? "");
    private static void Cell(StringBuilder s, string value, string? css = null) => s.Append(css is null ? "<td>" : "<td class=\"" + css + "\">").Append(E(value)).Append("</td>");
    /// <summary>
    /// Empty values are left out along with their label.
    /// </summary>
    private static void Detail(StringBuilder s, string label, string value) { if (value.Length > 0) s.Append("<dt>").Append(E(label)).Append("</dt><dd>").Append(E(value)).Append("</dd>"); }
    /// <summary>
    /// The prefix selects the buyer's "a_" fields from the header or the seller's unprefixed
    /// fields. Country and NIP lines appear only when present.
    /// </summary>
    private static void Party(StringBuilder s, IReadOnlyDictionary<string, object?> values, string prefix, string name)
    {
        s.Append("<p><strong>").Append(E(name)).Append("</strong><br>").Append(E((Text(values, prefix + "ulica") + " " + Text(values, prefix + "numer_budynku")).Trim())).Append("<br>")
            .Append(E((Text(values, prefix + "kod_pocztowy") + " " + Text(values, prefix + "miejscowosc")).Trim()));
        if (Text(values, prefix + "kraj").Length > 0) s.Append("<br>").Append(E(Text(values, prefix + "kraj")));
        if (Text(values, prefix + "nip").Length > 0) s.Append("<br>NIP: ").Append(E(Text(values, prefix + "nip")));
        s.Append("</p>");
    }
}
