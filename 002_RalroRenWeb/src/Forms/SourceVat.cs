/*
 * Builds and interprets requests to outside VAT verification services for script calls: SOAP
 * checks against the Polish VAT service and the EU VIES service, and a JSON white-list status
 * lookup for a Polish NIP. Each Create checks and normalizes the script arguments into a Query
 * that carries the prepared HTTP call. Read sends that call through SourceHttpEffects at the given
 * position and passes the reply text to Parse. Parse accepts only a tightly shaped answer that
 * refers to the queried number. Problems surface as ApiException, with 422 for bad input and 502
 * for unusable or refused replies.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal static class SourceVatQueries
{
    internal const string VatNamespace = "http://www.mf.gov.pl/uslugiBiznesowe/uslugiDomenowe/AP/WeryfikacjaVAT/2018/03/01";
    internal const string ViesNamespace = "urn:ec.europa.eu:taxud:vies:services:checkVat:types";
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    internal sealed record Query(bool Vies, string Number, string Country, SourceHttpClient.Call Call);
    /// <summary>
    /// The name picks the mode: CheckVIES in any letter case means VIES and accepts one or two
    /// arguments; any other name means the Polish check and accepts exactly one.
    /// </summary>
    internal static Query Create(string name, IReadOnlyList<object?> args, int series, IConfiguration? configuration = null)
    {
        var vies = name.Equals("CheckVIES", StringComparison.OrdinalIgnoreCase);
        if (args.Count < 1 || args.Count > (vies ? 2 : 1)) throw Failure(422, "arguments", $"Niepoprawna liczba argumentów {name}.");
        // The series must be at least the previous calendar year; for example, in 2025 series 2024
        // passes and 2023 is rejected.
        if (series < DateTime.Now.Year - 1) throw Failure(422, "program_series", "Weryfikacja VAT/VIES wymaga aktualnej serii programu.");
        // With no second argument the country is PL, even in VIES mode.
        var country = vies && args.Count == 2 ? PascalDatabaseHost.Text(args[1]).Trim().ToUpperInvariant() : "PL";
        if (country.Length != 2 || !country.All(char.IsAsciiLetter)) throw Failure(422, "country", "CheckVIES wymaga dwuliterowego kodu kraju.");
        var number = PascalDatabaseHost.Text(args[0]).Trim().ToUpperInvariant();
        // The 64-character limit is checked on the trimmed input before separators are removed.
        if (number.Length > 64) throw Failure(422, "identifier", "Numer VAT jest zbyt długi.");
        number = number.Replace(" ", "").Replace("-", "").Replace(".", "");
        // A leading country prefix is dropped after normalization; for example, "pl 123-456-32-18"
        // becomes "PL1234563218" and then "1234563218".
        if (number.StartsWith(country, StringComparison.Ordinal)) number = number[2..];
        // VIES needs 2 to 20 ASCII letters or digits; the Polish check needs exactly 10 ASCII
        // digits.
        if (vies ? number.Length is < 2 or > 20 || !number.All(char.IsAsciiLetterOrDigit) : number.Length != 10 || !number.All(char.IsAsciiDigit))
            throw Failure(422, "identifier", vies ? "CheckVIES wymaga numeru VAT i kodu kraju." : "CheckVAT wymaga polskiego NIP-u (10 cyfr).");
        XNamespace ns = vies ? ViesNamespace : VatNamespace;
        var payload = vies
            ? new XElement(ns + "checkVat", new XElement(ns + "countryCode", country), new XElement(ns + "vatNumber", number))
            : new XElement(ns + "NIP", number);
        var xml = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap), new XElement(Soap + "Body", payload)).ToString(SaveOptions.DisableFormatting);
        // The endpoints can be overridden through the ViesEndpoint and VatCheckEndpoint
        // configuration keys.
        var url = new Uri(vies ? configuration?["ViesEndpoint"] ?? "https://ec.europa.eu/taxation_customs/vies/services/checkVatService"
            : configuration?["VatCheckEndpoint"] ?? "https://sprawdz-status-vat.mf.gov.pl/");
        // SOAPAction is an empty quoted string for VIES and the quoted operation URI for the
        // Polish service.
        return new(vies, number, country, new SourceHttpClient.Call(true, url, xml, "text/xml; charset=utf-8", [
            new KeyValuePair<string, string>("SOAPAction", vies ? "\"\"" : "\"http://www.mf.gov.pl/uslugiBiznesowe/uslugiDomenowe/AP/WeryfikacjaVAT/2018/03/01/WeryfikacjaVAT/SprawdzNIP\"")]));
    }
    internal static async Task<string> Read(SourceHttpClient client, SourceHttpEffects effects, int position, Query query, CancellationToken ct)
    {
        var reply = await effects.Send(client, query.Call, position, ct);
        // Any warning on the reply becomes a 502, even if reply text is present.
        if (reply.Warning is not null) throw Failure(502, "unavailable", $"{(query.Vies ? "VIES" : "VAT")}: nie udało się odczytać odpowiedzi usługi. {reply.Warning}");
        return Parse(query, reply.Text);
    }
    internal static string Parse(Query query, string text)
    {
        var service = query.Vies ? "VIES" : "VAT";
        ApiException Invalid() => Failure(502, "response", $"{service}: odpowiedź nie zawiera poprawnego wyniku SOAP wymaganej operacji.");
        XDocument document;
        // The reader prohibits DTDs, has no resolver and caps the document at 524,288 characters;
        // malformed XML is reported as an invalid response.
        try { using var x = XmlReader.Create(new StringReader(text), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 524_288 }); document = XDocument.Load(x); }
        catch (XmlException) { throw Invalid(); }
        // The root must be a SOAP Envelope with exactly one Body, and that Body must hold exactly
        // one child element.
        var bodyElements = document.Root?.Name == Soap + "Envelope" ? document.Root.Elements(Soap + "Body").ToArray() : [];
        if (bodyElements.Length != 1) throw Invalid();
        var content = bodyElements[0].Elements().ToArray(); if (content.Length != 1) throw Invalid();
        var result = content[0];
        if (result.Name == Soap + "Fault")
        {
            var faults = result.Elements().Where(e => e.Name.LocalName == "faultstring").ToArray(); if (faults.Length != 1) throw Invalid();
            // Fault text is echoed only for the listed codes; any other faultstring is reported as
            // SOAP_FAULT, so service text is not passed on verbatim.
            var fault = faults[0].Value; var known = fault is "INVALID_INPUT" or "SERVICE_UNAVAILABLE" or "MS_UNAVAILABLE" or "TIMEOUT" or "SERVER_BUSY" or "GLOBAL_MAX_CONCURRENT_REQ" or "MS_MAX_CONCURRENT_REQ" ? fault : "SOAP_FAULT";
            throw Failure(502, "service", $"{service}: usługa zwróciła {known}. Spróbuj ponownie później.");
        }
        XNamespace ns = query.Vies ? ViesNamespace : VatNamespace;
        // Value requires exactly one child with this key in the service namespace, holding only
        // text of at most 100,000 characters.
        string Value(string key) { var items = result.Elements(ns + key).ToArray(); if (items.Length != 1 || items[0].HasElements || items[0].Value.Length > 100_000) throw Invalid(); return items[0].Value; }
        if (query.Vies)
        {
            // The reply must echo the country and number that were sent, so an answer about a
            // different number is rejected.
            if (result.Name != ns + "checkVatResponse" || Value("countryCode") != query.Country || Value("vatNumber") != query.Number) throw Invalid();
            // "false" or "0" yields the string ERROR; "true" or "1" yields the name and address
            // joined by CRLF; any other value is invalid.
            return Value("valid").Trim() switch { "false" or "0" => "ERROR", "true" or "1" => Value("name") + "\r\n" + Value("address"), _ => throw Invalid() };
        }
        if (result.Name != ns + "WynikOperacji") throw Invalid(); var code = Value("Kod"); var message = Value("Komunikat");
        // Codes I, D and X become a refusal error. N, C and Z return the Komunikat text. Any other
        // code, or a blank message, is invalid.
        if (code is "I" or "D" or "X") throw Failure(502, "service", $"VAT: usługa odrzuciła zapytanie (kod {code}). Sprawdź numer lub ponów później.");
        if (code is not ("N" or "C" or "Z") || string.IsNullOrWhiteSpace(message)) throw Invalid(); return message;
    }
    /// <summary>
    /// Error codes get the vat_ prefix, for example vat_identifier.
    /// </summary>
    private static ApiException Failure(int status, string code, string message) => new(status, $"vat_{code}", message, null);
}

internal static class SourceVatStatus
{
    /// <summary>
    /// Every one of these keys must appear exactly once in result.subject, and each one becomes a
    /// key=value line in the output.
    /// </summary>
    private static readonly string[] Fields = ["name", "nip", "statusVat", "regon", "pesel", "krs", "residenceAddress", "workingAddress", "registrationLegalDate", "registrationDenialBasis", "registrationDenialDate", "restorationBasis", "restorationDate", "removalBasis", "removalDate", "hasVirtualAccounts"];
    internal sealed record Query(string Nip, SourceHttpClient.Call Call);
    internal static Query Create(IReadOnlyList<object?> args, IConfiguration? configuration = null)
    {
        if (args.Count != 1) throw Failure(422, "arguments", "GetVatStatus wymaga jednego NIP-u.");
        var nip = PascalDatabaseHost.Text(args[0]).Trim().ToUpperInvariant(); if (nip.Length > 64) throw InvalidNip();
        // Normalization matches the Polish path of SourceVatQueries.Create: the length limit
        // applies before spaces, dashes and dots are stripped, and a leading PL is then removed.
        nip = nip.Replace(" ", "").Replace("-", "").Replace(".", ""); if (nip.StartsWith("PL", StringComparison.Ordinal)) nip = nip[2..];
        if (nip.Length != 10 || !nip.All(char.IsAsciiDigit)) throw InvalidNip();
        // The NIP is sent as a form-encoded body; the endpoint can be overridden with the
        // VatStatusEndpoint configuration key.
        return new(nip, new SourceHttpClient.Call(true, new(configuration?["VatStatusEndpoint"] ?? "https://api.vatstatus.example/vat/"), "nip=" + nip, "application/x-www-form-urlencoded", []));
    }
    private static ApiException InvalidNip() => Failure(422, "identifier", "GetVatStatus wymaga polskiego NIP-u (10 cyfr).");
    internal static async Task<PascalStringList> Read(SourceHttpClient client, SourceHttpEffects effects, int position, Query query, CancellationToken ct)
    {
        var reply = await effects.Send(client, query.Call, position, ct);
        if (reply.Warning is not null) throw Failure(502, "unavailable", "Biała lista VAT: nie udało się odczytać odpowiedzi usługi. " + reply.Warning);
        return Parse(query, reply.Text);
    }
    internal static PascalStringList Parse(Query query, string text)
    {
        ApiException Invalid() => Failure(502, "response", "Biała lista VAT: odpowiedź nie zawiera poprawnego result.subject dla podanego NIP-u. Nie zmieniono statusu kontrahenta.");
        // Property throws when the parent is not an object or the name occurs zero or several
        // times; Take(2) is enough to detect a duplicate.
        JsonElement Property(JsonElement parent, string name) { if (parent.ValueKind != JsonValueKind.Object) throw Invalid(); var matches = parent.EnumerateObject().Where(@as => @as.NameEquals(name)).Take(2).ToArray(); if (matches.Length != 1) throw Invalid(); return matches[0].Value; }
        // Text longer than 500,000 characters is rejected before parsing, and nesting is limited
        // to depth 32.
        if (text.Length > 500_000) throw Invalid(); JsonDocument document;
        try { document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 32 }); } catch (JsonException) { throw Invalid(); }
        using (document)
        {
            var subject = Property(Property(document.RootElement, "result"), "subject");
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var field in Fields)
            {
                var value = Property(subject, field);
                // Strings are taken as they are; null, true and false become those literal words;
                // numbers, objects and arrays are invalid.
                var raw = value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.ValueKind switch { JsonValueKind.Null => "null", JsonValueKind.True => "true", JsonValueKind.False => "false", _ => throw Invalid() };
                if (raw.Length > 100_000 || raw.Contains('\0')) throw Invalid(); values.Add(field, raw);
            }
            // The returned nip must equal the queried one. The name may be neither empty nor null
            // (a JSON null also appears as "null"). statusVat must be one of the three listed
            // values.
            if (values["nip"] != query.Nip || values["name"] is "" or "null" || values["statusVat"] is not ("Czynny" or "Zwolniony" or "Niezarejestrowany")) throw Invalid();
            // accountNumbers must be an array of at most 1000 entries, although only the first two
            // are read.
            var accounts = Property(subject, "accountNumbers"); if (accounts.ValueKind != JsonValueKind.Array || accounts.GetArrayLength() > 1000) throw Invalid();
            var result = new PascalStringList();
            foreach (var pair in values) result.InvokeMember("Add", new List<object?> { pair.Key + "=" + pair.Value });
            // The first account is stored as konto and the second as kontoVat. Each may contain
            // only ASCII letters, digits and spaces, up to 64 characters. Later entries are not
            // checked.
            foreach (var (value, index) in accounts.EnumerateArray().Take(2).Select((value, index) => (value, index)))
            {
                if (value.ValueKind != JsonValueKind.String) throw Invalid();
                var account = value.GetString()!;
                if (account.Length > 64 || account.Any(c => !char.IsAsciiLetterOrDigit(c) && c != ' ')) throw Invalid();
                result.InvokeMember("Add", new List<object?> { (index == 0 ? "konto" : "kontoVat") + "=" + account });
            }
            return result;
        }
    }
    /// <summary>
    /// Error codes get the vat_status_ prefix, which keeps them apart from the SOAP checks.
    /// </summary>
    private static ApiException Failure(int status, string code, string message) => new(status, $"vat_status_{code}", message, null);
}
