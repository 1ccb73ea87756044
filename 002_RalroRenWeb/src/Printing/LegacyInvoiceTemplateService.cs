/*
 * Renders a read-only HTML print preview of a sales invoice by running a legacy TPL template
 * against a snapshot of the invoice data. Render validates the input, then reads the merged
 * 04_faktury config to confirm that the chosen template is one of the print entries of the
 * dk_faktury definition. SnapshotChain then loads that template and every file it includes through
 * ReadAsset, which searches up to three catalog roots. PrepareStyle adds the print stylesheet to
 * the same asset dictionary, so the returned Sources list and the chain hash cover it too.
 * Adapter, renderer and size-limit exceptions are mapped to ApiException with status 422.
 */
using System.Globalization;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Printing;

public sealed class LegacyInvoiceTemplateService
{
    /// <summary>
    /// This is the only query the template's Query callback answers. The text must match exactly,
    /// including case and spacing, because != on strings is ordinal.
    /// </summary>
    const string SellerImport =
        "SELECT wartosc FROM dk_variables where nazwa='t_sprzedawca_zwol'";
    FormCatalog catalog;

    public LegacyInvoiceTemplateService(FormCatalog catalog)
    {
        this.catalog = catalog;
    }

    /// <summary>
    /// Case is ignored through lowercasing, but the slashes must already be forward.
    /// "TPL/Faktura_Std.tpl" matches, while "tpl\faktura_std.tpl" does not, which is why callers
    /// replace backslashes first.
    /// </summary>
    public static bool SupportsTemplate(string file)
    {
        var normalised = file.ToLowerInvariant();
        return normalised is "tpl/faktura_std.tpl"
            or "tpl/faktura_std_kopia_oryginal.tpl"
            or "tpl/dowod_dostawy.tpl";
    }

    public InvoicePrintResult Render(
        LegacyInvoicePrintInput input,
        CancellationToken ct = default)
    {
        try
        {
            // The line count must be between 1 and 500. This is checked before any file is read.
            if (input.Data.Lines.Count > 500 || input.Data.Lines.Count == 0)
                throw new ApiException(422, "invoice_lines_limit",
                    "Wydruk wymaga od 1 do 500 pozycji.");
            // NumberStyles.None accepts digits only, with no sign, whitespace or separators. So
            // "2" parses, while " 2" or "+2" fails and is reported as a missing snapshot.
            if (!input.Data.PaymentValues.TryGetValue(
                    "linked_cash_bank_count", out var linkCount) ||
                !int.TryParse(linkCount, NumberStyles.None,
                    CultureInfo.InvariantCulture, out var links) ||
                links < 0)
                throw new ApiException(422, "invoice_payment_snapshot",
                    "Brakuje sprawdzonego stanu powiązanych dokumentów kasowych i przelewów.");
            // Only documents with zero linked cash or bank documents are printed. Any other count
            // is refused.
            if (links != 0)
                throw new ApiException(422, "invoice_settlements_unsupported",
                    "Dokument ma powiązane KP/KW lub przelewy. Ten wariant wymaga pełnego " +
                    "adaptera rozliczeń starego wydruku.");
            // Query returns these rows unchanged to the template. So at most 100 rows are allowed,
            // and each row may carry only the wartosc key.
            if (input.SellerExemption.Count > 100 ||
                input.SellerExemption.Any(row => row.Keys.Any(key => key != "wartosc")))
                throw new ApiException(422, "invoice_import_snapshot",
                    "Niedozwolony snapshot importu zwolnienia sprzedawcy.");
            // This runs before ReadConfig, so config.xml and every existing ancestor directory
            // must be free of reparse points.
            RequireNoReparse(Path.Combine(catalog.MergedRoot, "04_faktury", "config.xml"));
            var document = catalog.ReadConfig("04_faktury");
            // The first table named dk_faktury with idname idsprzedazowa is used. Its print
            // children are the only templates that may be chosen.
            var definition = document.Descendants("tables").Elements("table").FirstOrDefault(
                table => (string?)table.Attribute("name") == "dk_faktury" &&
                    (string?)table.Attribute("idname") == "idsprzedazowa") ??
                throw new ApiException(422, "invoice_xml_missing",
                    "Brak źródłowej definicji faktury sprzedaży w scalonym XML.");
            // When no TemplateFile is given, the print entry named p1 supplies the default, with
            // backslashes turned into slashes so that SupportsTemplate can match it.
            var file = input.TemplateFile ??
                    definition.Elements("print")
                        .FirstOrDefault(print => (string?)print.Attribute("name") == "p1")?
                        .Attribute("file")?.Value.Replace('\\', '/');
            // The file must be one of the three supported names and also be listed by some print
            // entry. That listing is compared case-insensitively after normalising the XML's
            // slashes. A caller-supplied TemplateFile is not normalised.
            if (file is null ||
                !SupportsTemplate(file) ||
                !definition.Elements("print").Any(print =>
                    string.Equals(((string?)print.Attribute("file"))
                        ?.Replace('\\', '/'), file,
                        StringComparison.OrdinalIgnoreCase)))
                throw new ApiException(422, "invoice_template_unsupported",
                    "Wybrana pozycja Drukuj wymaga obsługi źródłowego Pascala lub " +
                    "dodatkowego adaptera danych wydruku. Ten podgląd obsługuje obecnie " +
                    "trzy warianty: Dokument, Dokument (2 w 1) i Dowód dostawy bez indeksów " +
                    "magazynowych.");
            // The dictionary key is relative to the module roots and satisfies SnapshotChain's
            // "04_faktury/tpl/" prefix rule.
            var initial = "04_faktury/" + file;
            // A delivery note is refused if any line has an id_produktu other than null, "" or
            // "0". Lines with "0" and "" pass, but a line with "17" fails.
            if (file.Equals("tpl/dowod_dostawy.tpl", StringComparison.OrdinalIgnoreCase) &&
                input.Data.Lines.Any(line => line.Values.GetValueOrDefault("id_produktu") is not
                (null or "" or "0")))
                throw new ApiException(422, "invoice_delivery_stock_snapshot",
                    "Dowód dostawy dla pozycji z indeksem wymaga dodatkowego adaptera " +
                    "wagi i danych magazynowych. Nie przygotowano tych danych.");
            var assets = SnapshotChain(initial, ct);
            // The size must be 6–48 pt inclusive. The family must be 1–100 characters, using only
            // letters, digits, space, hyphen or underscore, because it is passed into the
            // stylesheet by NativePrintStyle.Substitute.
            if (input.FontSizePoints is < 6 or > 48 ||
                input.FontFamily.Length is > 100 or 0 ||
                input.FontFamily.Any(character => !(
                    char.IsLetterOrDigit(character) || character is ' ' or '-' or '_')))
                throw new ApiException(422, "invoice_print_font",
                    "Nieobsługiwany źródłowy krój lub rozmiar czcionki wydruku.");
            var style = PrepareStyle(input, assets);
            var css = style.Css;
            // The CSS is inserted raw inside a style element, so a "</style" sequence anywhere in
            // it, in any case, is refused.
            if (css.Contains("</style", StringComparison.OrdinalIgnoreCase))
                throw new ApiException(422, "invoice_print_style",
                    "Źródłowy arkusz CSS zawiera niedozwolony terminator HTML.");
            var adapted = new LegacyStandardInvoiceDataAdapter().Prepare(
                input.Data, input.PreparedAt);
            // A delivery note needs a non-blank b_nazwa_ext in the adapted snapshot, not in the
            // raw input.
            if (file.Equals("tpl/dowod_dostawy.tpl", StringComparison.OrdinalIgnoreCase) &&
                string.IsNullOrWhiteSpace(adapted.Snapshot.Miscellaneous
                    .GetValueOrDefault("b_nazwa_ext")))
                throw new ApiException(422, "invoice_delivery_supplier_snapshot",
                    "Dowód dostawy wymaga danych dostawcy b_ zapisanych w dokumencie. " +
                    "Brakuje jego nazwy.");
            // Keys are matched case-insensitively. Times come from LocalDateTime, so they are in
            // the server's local time zone rather than the offset carried by PreparedAt. The
            // footer falls back to an empty string.
            var variables =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["_date_"] = input.PreparedAt.LocalDateTime.ToString(
                        "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ["_time_"] = input.PreparedAt.LocalDateTime.ToString(
                        "HH:mm:ss", CultureInfo.InvariantCulture),
                    ["_datetime_"] = input.PreparedAt.LocalDateTime.ToString(
                        "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    ["_footer_"] = input.Data.Variables
                        .GetValueOrDefault("DomyslnaStopka") ?? ""
                };
            var data = new LegacyInvoiceSnapshotBuilder().Build(adapted.Snapshot);
            // The two-in-one variant sets a mini element to "1" on the data root.
            if (file.Equals("tpl/faktura_std_kopia_oryginal.tpl",
                    StringComparison.OrdinalIgnoreCase))
                data.SetElementValue("mini", "1");
            // For the delivery note, a suma_magazyn element with waga 0 is appended under lista.
            // This relies on Build having produced lista.
            if (file.Equals("tpl/dowod_dostawy.tpl", StringComparison.OrdinalIgnoreCase))
                data.Element("lista")!.Add(new XElement("suma_magazyn",
                    new XAttribute("waga", "0")));
            // Formatting passes through the format adapter, then the image adapter, then the code
            // adapter with the barcode type. An include is resolved only from the preloaded
            // assets, and a name that was not loaded yields null.
            var result = new LegacyTemplateRenderer().Render(
                assets[initial].Source, new LegacyTemplateContext
                {
                    Data = data,
                    Formatting = new LegacyTemplateCodeAdapter(
                        new LegacyTemplateImageAdapter(
                            new LegacyTemplateFormatAdapter(input.Formatting)),
                        input.BarcodeType),
                    Now = input.PreparedAt,
                    DecodeBinary = PascalBinaryText.DecodeTemplate,
                    Variables = variables,
                    ResolveInclude = requested =>
                        assets.GetValueOrDefault(requested)?.Source,
                    Query = query =>
                    {
                        if (query.Name != "sql" || query.Text != SellerImport)
                            throw new NotSupportedException(
                                "Import TPL wykracza poza zweryfikowane zwolnienie sprzedawcy.");
                        return input.SellerExemption;
                    }
                }, ct);
            // Totals come from the adapted VAT snapshot and throw a 422 if any amount is missing
            // or unparsable.
            var totals = Totals(adapted.Snapshot.Vat);
            var warnings = adapted.Warnings.ToList();
            warnings.Add("Podgląd wykonuje oryginalny TPL. Nie wykonuje " +
                "fonprintbefore/fonprint/ fonprinted ani transportu KSeF.");
            warnings.AddRange(style.Warnings);
            warnings.Add("Marginesy wydruku używają jawnego snapshotu " +
                "Configs.Read(Ustawienia,PrintM*), domyślnie 0 cm. Import starego lokalnego " +
                "INI nie jest jeszcze podłączony.");
            // Only the title and the style name are HTML-encoded. The CSS and the rendered body
            // are inserted as produced. The meta CSP sets default-src to none, allows inline and
            // loopback styles, and allows only data: images.
            var html = "<!doctype html><html lang=\"pl\"><head>" +
                "<meta charset=\"utf-8\">" +
                "<meta http-equiv=\"Content-Security-Policy\" " +
                    "content=\"default-src 'none'; style-src 'unsafe-inline' " +
                    "http://127.0.0.1:*; img-src data:; base-uri 'none'; form-action 'none'\">" +
                $"<title>{System.Net.WebUtility.HtmlEncode(
                    input.Data.Header.GetValueOrDefault("nrdok"))}</title>" +
                "<link rel=\"stylesheet\" href=\"/legacy-print.css\">" +
                $"<style data-source=\"modules/{System.Net.WebUtility.HtmlEncode(style.Name)}\">" +
                $"{css}</style></head><body><main class=\"legacy-invoice pm_content\">" +
                $"{result.Html}</main></body></html>";
            // Sources are ordered ordinally, and each carries the lowercase hex SHA-256 of its raw
            // bytes. HashChain returns uppercase hex from Convert.ToHexString.
            return new InvoicePrintResult(
                html,
                initial,
                "legacy-tpl-readonly",
                warnings,
                totals,
                HashChain(assets))
            {
                Sources = assets.OrderBy(pair => pair.Key, StringComparer.Ordinal)
                    .Select(pair => new LegacyTemplateSourceInfo(pair.Key,
                        Convert.ToHexString(
                            System.Security.Cryptography.SHA256.HashData(pair.Value.Bytes))
                            .ToLowerInvariant()))
                    .ToArray(),
                MissingValuePaths = result.MissingValuePaths
            };
        }
        catch (LegacyStandardInvoiceException ex)
        {
            // The error code is prefixed and lowercased. For example, a code of "NO_VAT" becomes
            // "invoice_legacy_no_vat".
            throw new ApiException(422, "invoice_legacy_" + ex.Code.ToLowerInvariant(),
                ex.Message, ex);
        }
        catch (LegacyTemplateException ex)
        {
            // The message carries the template source name, line and column so the failing spot
            // can be located.
            throw new ApiException(422, "invoice_tpl_" + ex.Code.ToLowerInvariant(),
                $"TPL {ex.SourceName}:{ex.Line}:{ex.Column}: {ex.Message}", ex);
        }
        catch (ModuleAssetLimitException)
        {
            // This exception is raised by ReadAsset's 2,000,000-byte cap per file.
            throw new ApiException(422, "invoice_template_size",
                "Wzorzec przekracza limit rozmiaru.");
        }
    }

    /// <summary>
    /// Depth-first recursive walk. Keys are case-insensitive, each file is read once, and the whole
    /// chain is in memory before rendering starts.
    /// </summary>
    private Dictionary<string, Asset> SnapshotChain(
        string initial, CancellationToken ct)
    {
        var assets = new Dictionary<string, Asset>(StringComparer.OrdinalIgnoreCase);
        long totalBytes = 0;
        void Read(string name, int depth)
        {
            ct.ThrowIfCancellationRequested();
            // After trimming and normalising slashes, the name is rejected if it has an empty, "."
            // or ".." segment, a colon, an extension other than .tpl, or lies outside the two tpl
            // directories. "04_faktury/tpl/../x.tpl" and "04_faktury//tpl/a.tpl" both fail.
            name = name.Trim().Replace('\\', '/');
            if (name.Split('/').Any(segment => segment is "" or "." or "..") ||
                name.Contains(':') ||
                !name.EndsWith(".tpl", StringComparison.OrdinalIgnoreCase) ||
                (!name.StartsWith("04_faktury/tpl/", StringComparison.OrdinalIgnoreCase) &&
                 !name.StartsWith("00_system/tpl/", StringComparison.OrdinalIgnoreCase)))
                throw new ApiException(422, "invoice_template_path",
                    "Wzorzec wskazuje zależność poza obsługiwanym łańcuchem modułów.");
            // This check comes before the limits, so a repeated include or a cycle ends here. If A
            // includes B and B includes A, the second A simply returns.
            if (assets.ContainsKey(name)) return;
            // Depths 0 to 32 are allowed, so the chain can be 33 levels deep, and at most 64 files
            // are loaded.
            if (depth > 32 || assets.Count >= 64)
                throw new ApiException(422, "invoice_template_limit",
                    "Zbyt wiele zależności wzorca.");
            var asset = ReadAsset(name);
            // The running total across the chain is checked after each read and before the file is
            // added, so the limit is 8,000,000 bytes in all.
            totalBytes += asset.Bytes.Length;
            if (totalBytes > 8_000_000)
                throw new ApiException(422, "invoice_template_size",
                    "Łańcuch wzorca przekracza limit rozmiaru.");
            assets.Add(name, asset);
            // Includes are taken in document order from the decoded text. A name cannot contain
            // braces, and it is trimmed and revalidated by the recursive call.
            foreach (System.Text.RegularExpressions.Match match in
                System.Text.RegularExpressions.Regex.Matches(asset.Source.Content,
                    @"\{@include\}([^{}]+)\{@/include\}",
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant))
                Read(match.Groups[1].Value, depth + 1);
        }
        Read(initial, 0);
        return assets;
    }

    /// <summary>
    /// Each margin must be 0–10 cm inclusive. Style files go through the resolver callback, which
    /// reads them as optional and requires every copy to be identical. It falls back to a bundled
    /// copy and registers the result in assets, so the file is hashed and listed. Errors become 422
    /// with an invoice_print_ prefix.
    /// </summary>
    PrintStyle PrepareStyle(
        LegacyInvoicePrintInput input, Dictionary<string, Asset> assets)
    {
        foreach (var margin in new[]
        {
            input.MarginTopCentimeters,
            input.MarginRightCentimeters,
            input.MarginBottomCentimeters,
            input.MarginLeftCentimeters
        })
            if (margin is < 0 or > 10)
                throw new ApiException(422, "invoice_print_margins",
                    "Margines źródłowego wydruku musi mieścić się w zakresie 0–10 cm.");
        var warnings = new List<string>();
        var style = NativePrintStyle.Resolve(input.RequestedNativeStyle, name =>
        {
            var asset = ReadAsset(name, true, true);
            if (asset is null)
            {
                var bundled = NativePrintStyle.BundledAsset(name);
                if (bundled is not null)
                    asset = new Asset(bundled, new LegacyTemplateSource(name,
                        LegacyTemplateText.Decode(bundled)));
            }
            if (asset is null) return null;
            assets.Add(name, asset);
            return asset.Source.Content;
        }, warnings.Add, (code, message) => new ApiException(
            422, "invoice_print_" + code, message));
        // The margins are passed in CSS shorthand order: top, right, bottom, left.
        var css = NativePrintStyle.Substitute(style.Css, input.FontFamily,
            input.FontSizePoints, new[]
            {
                input.MarginTopCentimeters,
                input.MarginRightCentimeters,
                input.MarginBottomCentimeters,
                input.MarginLeftCentimeters
            }, native: true, cloud: true,
            (code, message) => new ApiException(422, "invoice_print_" + code, message));
        return new PrintStyle(style.Path, css, warnings);
    }

    Asset ReadAsset(string name, bool optional = false, bool rejectAmbiguous = false)
    {
        // Roots are tried in the order MergedRoot, ScriptRoot, FallbackScriptRoot, and blank roots
        // are skipped. Each root gets a trailing separator, so the prefix test cannot match a
        // sibling directory such as "mods2" for "mods". A candidate survives only if its full path
        // stays under its root, contains no reparse point (checked for the file and its .mtl
        // sibling), and exists.
        var files = new[] { catalog.MergedRoot, catalog.ScriptRoot, catalog.FallbackScriptRoot }
            .Where(root => !string.IsNullOrWhiteSpace(root))
            .Select(root => Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) +
                Path.DirectorySeparatorChar)
            .Select(root => new
            {
                Root = root,
                File = Path.GetFullPath(Path.Combine(
                    root, name.Replace('/', Path.DirectorySeparatorChar)))
            })
            .Where(candidate => candidate.File.StartsWith(candidate.Root,
                StringComparison.OrdinalIgnoreCase))
            .Select(candidate => candidate.File)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(candidate =>
            {
                RequireNoReparse(candidate);
                RequireNoReparse(Path.ChangeExtension(candidate, ".mtl"));
                return ModuleFiles.Exists(candidate);
            })
            .ToArray();
        // With optional set, as for style lookups, a missing file returns null instead of
        // throwing.
        if (files.Length == 0)
        {
            if (optional) return null;
            throw new ApiException(422, "invoice_template_missing",
                "Brak źródłowego pliku " + name +
                " w skonfigurowanych katalogach modułów.");
        }
        // The first existing copy in root order wins. It is limited to 2,000,000 bytes.
        var file = files[0];
        var maximum = 2_000_000;
        var bytes = ReadFile(file);
        if (bytes.Length > maximum)
            throw new ModuleAssetLimitException(maximum);
        // Only for rejectAmbiguous: every other root's copy must be byte-identical to the chosen
        // one.
        if (rejectAmbiguous && files.Skip(1).Any(other => !bytes.AsSpan()
                .SequenceEqual(ReadFile(other))))
            throw new ApiException(422, "invoice_print_style_ambiguous",
                "Różne źródłowe kopie pliku " + name + " w skonfigurowanych katalogach.");
        return new Asset(bytes, new LegacyTemplateSource(name,
            LegacyTemplateText.Decode(bytes)));
    }

    /// <summary>
    /// Walks from the full path up through each parent to the root. Components that do not exist
    /// are skipped, so a missing file passes here and is caught by the existence test later.
    /// </summary>
    static void RequireNoReparse(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null;
            current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new ApiException(422, "invoice_template_reparse",
                    "Ścieżka wzorca lub konfiguracji zawiera dowiązanie/junction. " +
                    "Wymagany jest bezpośredni katalog modułów.");
    }

    /// <summary>
    /// Ordinal ordering makes the hash independent of load order. Each entry is written as a 4-byte
    /// name length, the UTF-8 name, an 8-byte content length and the content, so bytes cannot shift
    /// between name and content.
    /// </summary>
    static string HashChain(Dictionary<string, Asset> assets)
    {
        using var hasher = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        foreach (var asset in assets.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            var nameBytes = System.Text.Encoding.UTF8.GetBytes(asset.Key);
            hasher.AppendData(BitConverter.GetBytes(nameBytes.Length));
            hasher.AppendData(nameBytes);
            hasher.AppendData(BitConverter.GetBytes((long)asset.Value.Bytes.Length));
            hasher.AppendData(asset.Value.Bytes);
        }
        return Convert.ToHexString(hasher.GetHashAndReset());
    }

    /// <summary>
    /// The currency is fixed to PLN. A group without stawka gets an empty rate, but every amount
    /// must parse.
    /// </summary>
    static InvoicePrintTotals Totals(LegacyInvoiceVatSnapshot vat) =>
        new(Decimal(vat.Totals, "netto"), Decimal(vat.Totals, "vat"),
            Decimal(vat.Totals, "brutto"), "PLN", "legacy-vat-snapshot",
            vat.Groups.Select(group => new InvoiceVatTotal(
                group.GetValueOrDefault("stawka") ?? "",
                Decimal(group, "netto"), Decimal(group, "vat"),
                Decimal(group, "brutto"))).ToArray());

    /// <summary>
    /// Uses the invariant culture with NumberStyles.Float, so "1234.50" and "1.2E3" parse while "1
    /// 234,50" fails. A missing key fails the same way, with a 422.
    /// </summary>
    internal static decimal Decimal(
        IReadOnlyDictionary<string, string> values, string name) =>
        decimal.TryParse(values.GetValueOrDefault(name), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var value)
            ? value : throw new ApiException(422, "invoice_vat_snapshot",
                "Brak poprawnego źródłowego zestawienia VAT.");

    /// <summary>
    /// XML goes through ModuleXmlIncludes.Bytes. Every other file is read with a 2,000,000-byte
    /// cap.
    /// </summary>
    internal static byte[] ReadFile(string asset) =>
        Path.GetExtension(asset).Equals(".xml", StringComparison.OrdinalIgnoreCase)
            ? ModuleXmlIncludes.Bytes(asset)
            : ModuleFiles.ReadBytes(asset, 2_000_000);

    /// <summary>
    /// Bytes are what gets hashed, while Source holds the decoded text given to the renderer and
    /// scanned for includes.
    /// </summary>
    sealed record Asset(byte[] Bytes, LegacyTemplateSource Source);
    sealed record PrintStyle(
        string Name, string Css, IReadOnlyList<string> Warnings);
}
