/*
 * Turns JSON into nested HTML tables, converts JSON to XML and XML back to JSON, and validates,
 * requests and checks KSeF invoice XML. Each converter checks the input length before parsing and
 * caps nesting depth. It then walks the tree through a recursive local function that shares one
 * node counter for the whole call, and turns parse and limit failures into ApiException with
 * status 422. For KSeF, Number normalizes an invoice number and Request builds the download call
 * from a per-NIP configuration section. Read then checks the returned XML against the company and
 * the saved document, and Digest produces an unpadded URL-safe SHA-256 text.
 */
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

internal static class SourceJsonHtml
{
    /// <summary>
    /// InputLimit counts UTF-16 characters of the input string, OutputLimit caps the builder
    /// length, and NodeLimit caps rows summed over every nested table.
    /// </summary>
    private const int InputLimit = 2_000_000;
    private const int OutputLimit = 8_000_000;
    private const int NodeLimit = 100_000;

    internal static string Render(string input, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Rejecting oversized text here avoids building a JsonDocument for it at all.
        if (input.Length > InputLimit) throw Limit();
        try
        {
            // Nesting deeper than 64 makes Parse throw JsonException, which the catch below
            // reports as invalid JSON rather than as a limit error.
            using var document = JsonDocument.Parse(input,
                new JsonDocumentOptions { MaxDepth = 64 });
            // A scalar root is refused because the output always starts with a table.
            if (document.RootElement.ValueKind is not JsonValueKind.Object
                and not JsonValueKind.Array) throw new ApiException(422,
                    "json_html_root", "JSON2HTML wymaga obiektu lub tablicy JSON.");
            var html = new StringBuilder();
            var nodes = 0;
            // The comparison subtracts so the check happens before appending: with 7,999,990
            // characters written, a 20-character piece fails because 7,999,990 > 7,999,980.
            void Write(string text)
            {
                if (html.Length > OutputLimit - text.Length) throw Limit();
                html.Append(text);
            }
            // Writes one table per object or array, one row per entry with the key in the header
            // cell, and recurses into the value cell for nested containers, so table nesting
            // follows the JSON nesting.
            void Append(JsonElement element)
            {
                ct.ThrowIfCancellationRequested();
                Write("<table style=\"border-collapse:collapse;width:100%;font-family:Arial,sans-serif;font-size:14px\"><tbody>");
                // Duplicate keys collapse to one row at the first key's position holding the last
                // value, so {"a":1,"b":2,"a":3} renders a=3 then b=2. Array items are keyed by
                // zero-based index in invariant culture.
                var entries = element.ValueKind == JsonValueKind.Object
                    ? element.EnumerateObject()
                        .GroupBy(p => p.Name, StringComparer.Ordinal)
                        .Select(group => new KeyValuePair<string, JsonElement>(group.Key, group.Last().Value))
                    : element.EnumerateArray().Select((value, index) =>
                        new KeyValuePair<string, JsonElement>(
                            index.ToString(System.Globalization.CultureInfo.InvariantCulture), value));
                foreach (var pair in entries)
                {
                    // The counter is shared across all recursion levels. Cancellation is also
                    // polled every 256 rows, when the low eight bits are zero, besides once per
                    // table.
                    if (++nodes > NodeLimit) throw Limit();
                    if ((nodes & 255) == 0) ct.ThrowIfCancellationRequested();
                    Write("<tr><th style=\"border:1px solid #ccc;background:#f5f5f5;text-align:left;padding:6px;width:220px;vertical-align:top\">");
                    // Keys and string values are HTML-encoded. Booleans become fixed words and
                    // null becomes italic text.
                    Write(System.Net.WebUtility.HtmlEncode(pair.Key));
                    Write("</th><td style=\"border:1px solid #ccc;padding:6px\">");
                    switch (pair.Value.ValueKind)
                    {
                        case JsonValueKind.Object: case JsonValueKind.Array: Append(pair.Value); break;
                        case JsonValueKind.True: Write("Tak"); break;
                        case JsonValueKind.False: Write("Nie"); break;
                        case JsonValueKind.Null: Write("<i>null</i>"); break;
                        case JsonValueKind.String:
                            Write(System.Net.WebUtility.HtmlEncode(pair.Value.GetString() ?? "")); break;
                        case JsonValueKind.Number:
                            // Integers that fit Int64 print exactly. Anything else goes through
                            // double with 14 significant digits, so 1.5 prints 1.5 and
                            // 12345678901234567890 prints 1.2345678901235E+19.
                            if (pair.Value.TryGetInt64(out var integer))
                                Write(integer.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            else
                            {
                                var number = pair.Value.GetDouble();
                                // A double that is not finite is rejected with its own error code
                                // instead of being printed.
                                if (!double.IsFinite(number)) throw new ApiException(422,
                                    "json_html_number", "JSON2HTML: liczba przekracza zakres konwersji.");
                                Write(number.ToString("G14", System.Globalization.CultureInfo.InvariantCulture));
                            }
                            break;
                    }
                    Write("</td></tr>");
                }
                Write("</tbody></table>");
            }
            Append(document.RootElement);
            return html.ToString();
        }
        catch (JsonException exception)
        {
            // LineNumber and BytePositionInLine are zero-based and nullable; adding one makes them
            // one-based, and a null stays null and prints as empty.
            throw new ApiException(422, "json_html_invalid_json",
                $"JSON2HTML: niepoprawny JSON; wiersz {exception.LineNumber + 1}, pozycja {exception.BytePositionInLine + 1}.");
        }
    }

    private static ApiException Limit() => new(422, "json_html_limit",
        "JSON2HTML przekracza limit rozmiaru lub liczby elementów.");
}

internal static class SourceJsonXml
{
    private const int InputLimit = 2_000_000;
    private const int OutputLimit = 8_000_000;
    private const int NodeLimit = 100_000;
    /// <summary>
    /// One depth value bounds JSON parsing, both recursions and the JSON writer.
    /// </summary>
    private const int DepthLimit = 64;

    internal static string ToXml(string input)
    {
        Limit(input);
        try
        {
            using var document = JsonDocument.Parse(input,
                new JsonDocumentOptions { MaxDepth = DepthLimit });
            if (document.RootElement.ValueKind is not JsonValueKind.Object
                and not JsonValueKind.Array) throw Error("json_xml_root",
                    "JSON2XML wymaga obiektu lub tablicy JSON.");
            // The result is always wrapped in a single element named root.
            var root = new XElement("root");
            var nodes = 0;
            void Append(JsonElement value, XElement parent, int depth)
            {
                // Depth grows by one per call, including for arrays nested in arrays, so the limit
                // counts those levels too.
                if (++nodes > NodeLimit || depth > DepthLimit) throw TooLarge();
                if (value.ValueKind == JsonValueKind.Object)
                    foreach (var property in value.EnumerateObject())
                    {
                        // '@' becomes '_', so "@id" yields "_id". VerifyNCName throws XmlException
                        // for names that are not valid local names, such as ones starting with a
                        // digit or containing ':', and the catch below reports it.
                        var name = property.Name.Replace('@', '_');
                        XmlConvert.VerifyNCName(name);
                        var element = new XElement(name);
                        parent.Add(element);
                        Append(property.Value, element, depth + 1);
                    }
                else if (value.ValueKind == JsonValueKind.Array)
                    foreach (var item in value.EnumerateArray())
                        if (item.ValueKind == JsonValueKind.Array) Append(item, parent, depth + 1);
                        else
                        {
                            var child = new XElement("element");
                            parent.Add(child);
                            Append(item, child, depth + 1);
                        }
                else parent.Add(new XText(value.ValueKind == JsonValueKind.String
                    ? value.GetString()! : value.GetRawText()));
            }
            Append(document.RootElement, root, 0);
            var output = root.ToString();
            // The output size is only known after serializing; the node and depth limits already
            // bound the tree before this point.
            if (output.Length > OutputLimit) throw TooLarge();
            return output;
        }
        catch (JsonException exception)
        {
            throw Error("json_xml_invalid_json", $"JSON2XML: niepoprawny JSON; wiersz {exception.LineNumber + 1}, pozycja {exception.BytePositionInLine + 1}.");
        }
        catch (XmlException)
        {
            throw Error("json_xml_invalid_name", "JSON2XML: nazwa właściwości lub znak tekstu nie może zostać zapisany w XML.");
        }
        catch (ArgumentException)
        {
            throw Error("json_xml_invalid_name", "JSON2XML: niepoprawna nazwa właściwości XML.");
        }
    }

    internal static string ToJson(string input)
    {
        Limit(input);
        try
        {
            using var textReader = new StringReader(input);
            // Prohibiting DTDs and using no resolver makes any DTD raise XmlException, reported
            // below, and the character cap bounds the parse.
            using var xml = XmlReader.Create(textReader, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = InputLimit
            });
            // Preserving whitespace keeps whitespace-only text nodes; the content filter below
            // decides which of them count.
            var document = XDocument.Load(xml, LoadOptions.PreserveWhitespace);
            var root = document.Root ?? throw Error("json_xml_invalid_xml", "XML2JSON: brak głównego elementu XML.");
            var nodes = 0;
            using var stream = new MemoryStream();
            // Relaxed escaping leaves characters such as '<' and non-ASCII text unescaped. Going
            // past MaxDepth throws InvalidOperationException, which is reported as the limit
            // error.
            using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
            {
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                MaxDepth = DepthLimit
            });
            // Each element becomes a JSON object. Its attributes become string properties,
            // namespace declarations included, and its child elements become properties grouped by
            // name.
            void Write(XElement element, int depth)
            {
                if (++nodes > NodeLimit || depth > DepthLimit) throw TooLarge();
                writer.WriteStartObject();
                foreach (var attribute in element.Attributes())
                {
                    writer.WriteString(Name(element, attribute.Name, attribute.IsNamespaceDeclaration), attribute.Value);
                    if (++nodes > NodeLimit) throw TooLarge();
                }
                // An element with attributes keeps its single text or CDATA node under "#text".
                if (element.HasAttributes && !element.HasElements && element.Nodes().ToArray() is [XText own])
                {
                    writer.WritePropertyName("#text");
                    // CDATA is wrapped in single quotes with inner quotes doubled, so a'b becomes
                    // 'a''b'. This also keeps it from being read as embedded JSON the way plain
                    // text can be.
                    if (own is XCData) writer.WriteStringValue("'" + own.Value.Replace("'", "''") + "'");
                    else WriteText(own.Value);
                }
                // Groups follow the first occurrence of each name, so siblings a, b, a produce an
                // "a" array of two followed by "b". The property name uses the prefix in scope on
                // the group's first element.
                foreach (var group in element.Elements().GroupBy(c => c.Name))
                {
                    writer.WritePropertyName(Name(group.First(), group.Key));
                    // Siblings sharing a name are written as one JSON array.
                    var many = group.Skip(1).Any();
                    if (many) writer.WriteStartArray();
                    foreach (var child in group)
                    {
                        // Whitespace-only text is dropped only when the child also has element
                        // children. Then a single text node becomes a string, an empty element
                        // without attributes becomes "nil" (<a/> gives "nil"), and the rest
                        // recurses into an object, where text beside child elements is not
                        // written.
                        var content = child.Nodes().Where(n => n is not XText text
                            || n is XCData || !string.IsNullOrWhiteSpace(text.Value)
                            || !child.HasElements).ToArray();
                        if (content is [XCData data] && !child.HasAttributes)
                            writer.WriteStringValue("'" + data.Value.Replace("'", "''") + "'");
                        else if (content is [XText text] && !child.HasAttributes)
                            WriteText(text.Value);
                        else if (content.Length == 0 && !child.HasAttributes)
                            writer.WriteStringValue("nil");
                        else Write(child, depth + 1);
                        // Pending writer bytes are added to the flushed stream length so the
                        // output cap holds while writing, not only at the end.
                        if (++nodes > NodeLimit || stream.Length + writer.BytesPending > OutputLimit) throw TooLarge();
                    }
                    if (many) writer.WriteEndArray();
                }
                writer.WriteEndObject();
            }
            // Text whose trimmed form is longer than one character and starts with '{' or '[' is
            // tried as JSON and embedded as a value: "[1,2]" becomes an array, while "[x" fails to
            // parse and stays a string. Embedded depth adds to the writer's depth.
            void WriteText(string value)
            {
                var trimmed = value.AsSpan().Trim();
                if (trimmed.Length > 1 && trimmed[0] is '{' or '[')
                    try
                    {
                        using var embedded = JsonDocument.Parse(value,
                            new JsonDocumentOptions { MaxDepth = DepthLimit });
                        embedded.RootElement.WriteTo(writer);
                        return;
                    }
                    catch (JsonException) { }
                writer.WriteStringValue(value);
            }
            Write(root, 0);
            // Flush must come before reading the stream length and buffer, or buffered bytes would
            // be missing.
            writer.Flush();
            if (stream.Length > OutputLimit) throw TooLarge();
            // GetBuffer avoids a copy; only the first Length bytes of it are valid.
            return Encoding.UTF8.GetString(stream.GetBuffer(), 0, checked((int)stream.Length));
        }
        catch (XmlException exception)
        {
            throw Error("json_xml_invalid_xml", $"XML2JSON: niepoprawny XML lub niedozwolone DTD; wiersz {exception.LineNumber}, pozycja {exception.LinePosition}.");
        }
        catch (InvalidOperationException)
        {
            throw TooLarge();
        }
    }

    /// <summary>
    /// Declaration attributes live in the xmlns namespace with the prefix as local name, and the
    /// default declaration has local name "xmlns". So xmlns:x gives "xmlns:x" and xmlns gives
    /// "xmlns". Other names get the owner's in-scope prefix, or stay bare when there is none.
    /// </summary>
    private static string Name(XElement owner, XName name, bool declaration = false)
    {
        if (declaration) return name.LocalName == "xmlns" ? "xmlns" : "xmlns:" + name.LocalName;
        var prefix = owner.GetPrefixOfNamespace(name.Namespace);
        return string.IsNullOrEmpty(prefix) ? name.LocalName : prefix + ":" + name.LocalName;
    }

    private static void Limit(string input)
    {
        if (input.Length > InputLimit) throw TooLarge();
    }

    private static ApiException TooLarge() => Error("json_xml_limit",
        "Konwersja JSON/XML przekracza limit rozmiaru, liczby elementów lub 64 poziomów zagnieżdżenia.");

    private static ApiException Error(string code, string message)
        => new(422, code, message);
}

internal static class SourceKsefPurchaseClient
{
    /// <summary>
    /// The length check runs before trimming, so the 64 includes surrounding whitespace.
    /// Uppercasing lets lowercase hex pass. " 1234567890-12345678-abcdef-abcdef-ff " returns
    /// "1234567890-12345678-ABCDEF-ABCDEF-FF"; the dash between the two six-character hex groups is
    /// optional and kept as given.
    /// </summary>
    internal static string Number(string value)
    {
        if (value.Length > 64) throw InvalidNumber();
        var number = value.Trim().ToUpperInvariant();
        if (!System.Text.RegularExpressions.Regex.IsMatch(number,
            "\\A(?:[0-9]{10}|M[0-9]{9}|[A-Z]{3}[0-9]{7})-[0-9]{8}-[0-9A-F]{6}-?[0-9A-F]{6}-[0-9A-F]{2}\\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant
            | System.Text.RegularExpressions.RegexOptions.NonBacktracking)) throw InvalidNumber();
        return number;
    }

    internal static SourceHttpClient.Call Request(Microsoft.Extensions.Configuration.IConfiguration configuration,
        string nip, string number)
    {
        // Settings are read per company NIP. The environment picks a configured endpoint or a
        // built-in default, and any other value leaves baseUrl null, which fails the check below.
        var section = configuration.GetSection("SourceKSeF:" + nip);
        var baseUrl = section["Environment"] switch
        {
            "production" => configuration["SourceKSeF:ProductionEndpoint"] ?? "https://api.ksef.mf.gov.pl/v2/",
            "demo" => configuration["SourceKSeF:DemoEndpoint"] ?? "https://api-demo.ksef.mf.gov.pl/v2/",
            "test" => configuration["SourceKSeF:TestEndpoint"] ?? "https://api-test.ksef.mf.gov.pl/v2/",
            _ => null
        };
        var token = section["AccessToken"];
        // The token must be non-blank, at most 8192 characters and limited to ASCII letters,
        // digits, '-', '.' and '_' before it goes into the Authorization header.
        if (baseUrl == null || string.IsNullOrWhiteSpace(token) || token.Length > 8192
            || token.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '.' && c != '_'))
            throw new ApiException(422, "source_ksef_configuration",
                "Skonfiguruj środowisko i ważny token dostępu KSeF dla NIP bieżącej firmy.");
        // In loopback mode the section's FixtureBaseUrl replaces the endpoint. It must be absolute
        // http on a literal loopback IP with no user info, query or fragment, and its path is made
        // to end in exactly one slash so the concatenation below stays well-formed.
        if (configuration.GetValue<bool>("SourceHttpLoopbackOnly"))
        {
            if (!Uri.TryCreate(section["FixtureBaseUrl"], UriKind.Absolute, out var fixture)
                || fixture.Scheme != "http"
                || !System.Net.IPAddress.TryParse(fixture.DnsSafeHost, out var fixtureAddress)
                || !System.Net.IPAddress.IsLoopback(fixtureAddress)
                || fixture.UserInfo.Length != 0 || fixture.Query.Length != 0 || fixture.Fragment.Length != 0)
                throw new ApiException(422, "source_ksef_configuration",
                    "Test KSeF wymaga prywatnego odbiornika na adresie loopback.");
            baseUrl = fixture.AbsoluteUri.TrimEnd('/') + "/";
        }
        // The number is concatenated without escaping, so callers pass it through Number first.
        var endpoint = new Uri(baseUrl + "invoices/ksef/" + number);
        return new SourceHttpClient.Call(false, endpoint, "", "",
        [new("Authorization", "Bearer " + token),
         new("Accept", "application/xml")]);
    }

    internal static string Read(SourceHttpClient.Reply reply, string nip, string number,
        string? savedDocument = null, bool purchase = true)
    {
        if (reply.Warning != null) throw new ApiException(422, "source_ksef_download",
            "KSeF nie zwrócił XML faktury. " + reply.Warning);
        var bytes = reply.ReceivedBytes;
        // A missing or empty body is reported as invalid XML rather than as a parse error.
        if (bytes == null || bytes.Length <= 0) throw InvalidXml();
        try
        {
            using var stream = new MemoryStream(reply.ReceivedBytes!, false);
            using var xml = XmlReader.Create(stream,
                new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = 8_000_000
                });
            // The same DTD and resolver settings apply as in XML2JSON. The root may use any
            // namespace, and ns follows it so all child lookups match the document's own
            // namespace.
            var root = XDocument.Load(xml).Root;
            if (root == null || root.Name.LocalName != "Faktura") throw InvalidXml();
            XNamespace ns = root.Name.Namespace;
            // A missing party, identification block or NIP yields an empty string, which then
            // fails the comparisons below.
            string PartyNip(string name) => root.Element(ns + name)?.Element(ns + "DaneIdentyfikacyjne")
                ?.Element(ns + "NIP")?.Value.Trim() ?? "";
            var seller = PartyNip("Podmiot1");
            // For a purchase, the Podmiot2 NIP must equal nip and the Podmiot1 NIP must differ;
            // otherwise Podmiot1 must equal nip. A number starting with a digit must also begin
            // with the Podmiot1 NIP: 2222222222-… needs Podmiot1 to be 2222222222.
            if ((purchase ? PartyNip("Podmiot2") != nip || seller == nip : seller != nip)
                || (char.IsAsciiDigit(number[0]) && seller != number[..10]))
                throw new ApiException(422, "source_ksef_buyer",
                    "Strony faktury nie odpowiadają bieżącej firmie lub numerowi KSeF.");
            var fa = root.Element(ns + "Fa");
            var document = fa?.Element(ns + "P_2")?.Value.Trim();
            if (string.IsNullOrWhiteSpace(document)) throw InvalidXml();
            // The saved document number is compared trimmed against Fa/P_2, which must be
            // non-blank.
            if (savedDocument != null && savedDocument.Trim() != document)
                throw new ApiException(422, "source_ksef_document",
                    "Numer dokumentu w XML różni się od numeru zapisanej faktury.");
            // The re-serialized root is returned, not the received bytes, so the XML declaration
            // and original formatting are not kept.
            return root.ToString(SaveOptions.DisableFormatting);
        }
        catch (XmlException) { throw InvalidXml(); }
    }

    /// <summary>
    /// Base64url without padding: the 32-byte hash gives 44 Base64 characters ending in one '=', so
    /// 43 characters remain.
    /// </summary>
    internal static string Digest(byte[] bytes)
        => Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(bytes))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static ApiException InvalidNumber()
        => new(422, "source_ksef_number", "Podaj poprawny numer KSeF faktury.");

    private static ApiException InvalidXml() => new(422,
        "source_ksef_xml", "KSeF zwrócił nieprawidłowy dokument XML faktury.");
}
