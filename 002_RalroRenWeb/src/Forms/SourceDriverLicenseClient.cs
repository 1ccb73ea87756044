/*
 * Validates input for a CEK permission lookup, builds its JSON request, and turns the JSON reply
 * into a compact XML fragment of permission categories and expiry dates. Prepare checks the three
 * arguments and the configured endpoint, then returns a SourceHttpClient.Call; Read takes a
 * SourceHttpClient.Reply and reports every failure as an ApiException with status 422. The methods
 * share no state, so a caller runs Prepare, performs the HTTP exchange, then passes the reply to
 * Read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Xml.Linq;
using RalroRen.Web.Database;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Forms;

internal static class SourceDriverLicenseClient
{
    internal static SourceHttpClient.Call Prepare(IConfiguration configuration, IReadOnlyList<object> arguments)
    {
        // Exactly three arguments are required, each a non-blank string of at most 150 characters
        // with no control characters; a non-string value is rejected here too.
        if (arguments.Count != 3 || arguments.Any(value => value is not string candidate || candidate.Length > 150 || string.IsNullOrWhiteSpace(candidate) || candidate.Any(char.IsControl)))
        {
            throw new ApiException(422, "source_cek_arguments", "Sprawdzenie CEK wymaga imienia, nazwiska oraz serii i numeru dokumentu.");
        }

        if (!Uri.TryCreate(configuration?["SourceCEK:Endpoint"], UriKind.Absolute, out Uri? endpoint)
            || endpoint.UserInfo.Length != 0
            || endpoint.Query.Length != 0
            || endpoint.Fragment.Length != 0
            || endpoint.Scheme != Uri.UriSchemeHttps && (endpoint.Scheme != Uri.UriSchemeHttp || !IPAddress.TryParse(endpoint.DnsSafeHost, out IPAddress? address) || !IPAddress.IsLoopback(address)))
        {
            throw new ApiException(422, "source_cek_configuration", "Skonfiguruj zaufany adres HTTPS usługi CEK.");
        }

        // Trimming comes after validation, so surrounding spaces pass the length check but are not
        // sent.
        string body = JsonSerializer.Serialize(new
        {
            imie = ((string)arguments[0]).Trim(),
            nazwisko = ((string)arguments[1]).Trim(),
            numerdokumentu = ((string)arguments[2]).Trim()
        });
        return new SourceHttpClient.Call(true, endpoint, body, "application/json; charset=utf-8", Array.Empty<KeyValuePair<string, string>>());
    }

    internal static string Read(SourceHttpClient.Reply reply)
    {
        if (reply.Warning is not null)
        {
            throw new ApiException(422, "source_cek_provider", "Nie udało się odczytać danych CEK. " + reply.Warning);
        }

        // Replies over 256,000 characters are rejected before any parsing.
        if (reply.Text.Length > 256_000)
        {
            throw InvalidReply();
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(reply.Text, new JsonDocumentOptions { MaxDepth = 16 });
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw InvalidReply();
            }

            // Any error value other than null or false counts as a rejection, including 0 or an
            // empty string.
            if (root.TryGetProperty("error", out JsonElement error)
                && error.ValueKind is not (JsonValueKind.Null or JsonValueKind.False))
            {
                throw new ApiException(422, "source_cek_provider", "Usługa CEK odrzuciła zapytanie. Sprawdź dane dokumentu i dostępność usługi.");
            }

            // A missing or null document is reported as not found, not as a malformed reply.
            if (!root.TryGetProperty("dokumentpotwierdzajacyuprawnienia", out JsonElement documentElement) || documentElement.ValueKind == JsonValueKind.Null)
            {
                throw new ApiException(422, "source_cek_not_found", "Usługa CEK nie zwróciła dokumentu dla podanych danych.");
            }

            // More than 64 entries is treated as malformed; an empty array gets its own error
            // below.
            if (documentElement.ValueKind != JsonValueKind.Object || !documentElement.TryGetProperty("daneuprawnieniakategorii", out JsonElement permissions) || permissions.ValueKind != JsonValueKind.Array || permissions.GetArrayLength() > 64)
            {
                throw InvalidReply();
            }

            if (permissions.GetArrayLength() == 0)
            {
                throw new ApiException(422, "source_cek_no_categories", "CEK nie zwrócił kategorii uprawnień dla tego dokumentu.");
            }

            XElement result = new("daneuprawnieniakategorii");
            int index = 0;
            foreach (JsonElement permission in permissions.EnumerateArray())
            {
                // A category must be 1 to 12 characters of ASCII letters, digits, space, plus or
                // hyphen: "B+E" passes, "B/E" fails.
                if (permission.ValueKind != JsonValueKind.Object
                    || !permission.TryGetProperty("kategoria", out JsonElement category)
                    || category.ValueKind != JsonValueKind.String
                    || category.GetString() is not { Length: > 0 and <= 12 } categoryText
                    || categoryText.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not (' ' or '+' or '-')))
                {
                    throw InvalidReply();
                }

                if (!permission.TryGetProperty("datawaznosci", out JsonElement validTo))
                {
                    throw InvalidReply();
                }

                // A null expiry becomes an empty string, marked type="null" below. A string must
                // match yyyy-MM-dd exactly: "2030-01-15" passes, "15.01.2030" fails.
                string? validToText = validTo.ValueKind switch
                {
                    JsonValueKind.Null => "",
                    JsonValueKind.String when DateOnly.TryParseExact(validTo.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) => validTo.GetString(),
                    _ => throw InvalidReply()
                };
                // Index numbers items from 0 in the reply's array order.
                result.Add(new XElement("item",
                    new XAttribute("index", index++),
                    new XElement("kategoria", new XAttribute("type", "string"), categoryText),
                    new XElement("datawaznosci", new XAttribute("type", validToText!.Length == 0 ? "null" : "string"), validToText)));
            }

            // The result nests data, the document element, the category list and its items,
            // written without whitespace.
            return new XElement("data", new XElement("dokumentpotwierdzajacyuprawnienia", result)).ToString(SaveOptions.DisableFormatting);
        }
        catch (JsonException)
        {
            // Only JsonException is caught here, so ApiExceptions thrown inside the try keep their
            // own codes.
            throw InvalidReply();
        }
    }

    private static ApiException InvalidReply()
    {
        return new ApiException(422, "source_cek_reply", "Usługa CEK zwróciła nieprawidłową listę kategorii lub dat ważności.");
    }
}
