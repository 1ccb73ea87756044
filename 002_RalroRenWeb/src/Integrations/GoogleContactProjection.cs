using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalroRen.Web.Database;

namespace RalroRen.Web.Integrations;

/// <summary>
/// How a Google contact maps onto a contractor card (dk_firmy): the card's columns in a fixed
/// order, the values a Google Person gives them, and the hashes that tell which side changed.
/// </summary>
internal static class GoogleContactProjection
{
    /// <summary>
    /// The projected columns. The next-to-last is the note (plain text here, HTML in the card) and
    /// the last the birth date as yyyy-MM-dd; eleven 64-character field hashes fill local_fields.
    /// </summary>
    internal static readonly string[] Fields =
        ["nazwa", "name", "surname", "email", "telpracobecny", "telkomorkowybiu", "ulica", "miejscowosc", "www", "uwagi", "data_urodzenia"];

    /// <summary>The Google Person field that holds each projected column.</summary>
    internal static readonly string[] PersonFields =
        ["names", "names", "names", "emailAddresses", "phoneNumbers", "phoneNumbers", "addresses", "addresses", "urls", "biographies", "birthdays"];

    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>The stored key of a contact id (or of an account and branch): its SHA-256 in hex.</summary>
    internal static string Key(string id) => Hash(id);

    /// <summary>One hash over all fields in order; a field cannot run into the next one.</summary>
    internal static string Fingerprint(IReadOnlyList<string> fields) => Hash(JsonSerializer.Serialize(fields));

    /// <summary>The hash of each field, concatenated in the order of Fields.</summary>
    internal static string FieldHashes(IReadOnlyList<string> fields) => string.Concat(fields.Select(Hash));

    /// <summary>The note as the card keeps it: HTML with one line per line of text.</summary>
    internal static string NoteHtml(string note) =>
        string.Join("<br>", note.Split('\n').Select(line => WebUtility.HtmlEncode(line)));

    /// <summary>
    /// The projected values of a Google Person, in the order of Fields; a missing value is empty.
    /// </summary>
    internal static string[] Read(GooglePerson person)
    {
        var data = person.Data;
        var name = Primary(data, "names");
        var address = Primary(data, "addresses");
        var birthday = Primary(data, "birthdays");
        return
        [
            Text(name, "unstructuredName") is { Length: > 0 } unstructured ? unstructured : Text(name, "displayName"),
            Text(name, "givenName"),
            Text(name, "familyName"),
            Text(Primary(data, "emailAddresses"), "value"),
            Text(Phone(data, "work"), "value"),
            Text(Phone(data, "mobile"), "value"),
            Text(address, "streetAddress"),
            Text(address, "city"),
            Text(Primary(data, "urls"), "value"),
            Text(Primary(data, "biographies"), "value").Replace("\r\n", "\n", StringComparison.Ordinal).Trim(),
            Date(birthday)
        ];
    }

    private static IEnumerable<JsonElement> Entries(JsonElement data, string field) =>
        data.ValueKind == JsonValueKind.Object && data.TryGetProperty(field, out var values) && values.ValueKind == JsonValueKind.Array
            ? values.EnumerateArray().Where(entry => entry.ValueKind == JsonValueKind.Object)
            : [];

    /// <summary>The entry Google marks primary, else the first one.</summary>
    private static JsonElement? Primary(JsonElement data, string field)
    {
        var entries = Entries(data, field).ToArray();
        if (entries.Length == 0) return null;
        return entries.FirstOrDefault(entry => entry.TryGetProperty("metadata", out var metadata)
            && metadata.ValueKind == JsonValueKind.Object && metadata.TryGetProperty("primary", out var primary)
            && primary.ValueKind == JsonValueKind.True, entries[0]);
    }

    /// <summary>
    /// The phone of a type; a work phone falls back to the first number that is not a mobile one.
    /// </summary>
    private static JsonElement? Phone(JsonElement data, string type)
    {
        var phones = Entries(data, "phoneNumbers").ToArray();
        foreach (var phone in phones)
            if (string.Equals(Text(phone, "type"), type, StringComparison.OrdinalIgnoreCase)) return phone;
        return type == "work"
            ? phones.Where(phone => !string.Equals(Text(phone, "type"), "mobile", StringComparison.OrdinalIgnoreCase)).Cast<JsonElement?>().FirstOrDefault()
            : null;
    }

    private static string Text(JsonElement? entry, string property) =>
        entry is { ValueKind: JsonValueKind.Object } value && value.TryGetProperty(property, out var text)
            && text.ValueKind == JsonValueKind.String ? text.GetString()!.Trim() : "";

    /// <summary>A birthday with a full date as yyyy-MM-dd; a date without a year gives nothing.</summary>
    private static string Date(JsonElement? birthday)
    {
        if (birthday is not { ValueKind: JsonValueKind.Object } entry || !entry.TryGetProperty("date", out var date)
            || date.ValueKind != JsonValueKind.Object) return "";
        int Part(string name) => date.TryGetProperty(name, out var part) && part.TryGetInt32(out var value) ? value : 0;
        var (year, month, day) = (Part("year"), Part("month"), Part("day"));
        if (year is < 1 or > 9999 || month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)) return "";
        return new DateOnly(year, month, day).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// The Google Person fields to write for a card edited here: only the fields whose columns changed
/// since the last synchronisation, each built from the contact as Google holds it now so that the
/// entries this program does not show are kept.
/// </summary>
internal static class GoogleContactPatch
{
    internal static IReadOnlyDictionary<string, JsonArray> Build(GoogleContactExport export, GooglePerson remote)
    {
        var fields = GoogleContactProjection.Fields;
        var baseline = export.BaselineFields;
        var changed = new HashSet<int>();
        for (var i = 0; i < fields.Length; i++)
        {
            // A baseline that does not hold a hash for every field tells nothing: no change is sent.
            if (baseline.Length != fields.Length * 64 || export.Local.Length != fields.Length) return new Dictionary<string, JsonArray>();
            if (!string.Equals(baseline.Substring(i * 64, 64), GoogleContactProjection.FieldHashes([export.Local[i]]), StringComparison.Ordinal))
                changed.Add(i);
        }
        var patch = new Dictionary<string, JsonArray>(StringComparer.Ordinal);
        var current = JsonNode.Parse(remote.Data.GetRawText()) as JsonObject ?? new JsonObject();
        foreach (var field in changed.Select(i => GoogleContactProjection.PersonFields[i]).Distinct())
        {
            var entries = current[field] as JsonArray ?? new JsonArray();
            patch[field] = field switch
            {
                "names" => Set(entries, null, ("unstructuredName", Local(export, "nazwa")), ("givenName", Local(export, "name")), ("familyName", Local(export, "surname"))),
                "emailAddresses" => Set(entries, null, ("value", Local(export, "email"))),
                "phoneNumbers" => Set(Set(entries, "work", ("value", Local(export, "telpracobecny"))), "mobile", ("value", Local(export, "telkomorkowybiu"))),
                "addresses" => Set(entries, null, ("streetAddress", Local(export, "ulica")), ("city", Local(export, "miejscowosc"))),
                "urls" => Set(entries, null, ("value", Local(export, "www"))),
                "biographies" => Set(entries, null, ("value", Local(export, "uwagi")), ("contentType", Local(export, "uwagi").Length == 0 ? "" : "TEXT_PLAIN")),
                _ => Birthday(Local(export, "data_urodzenia"))
            };
        }
        return patch;
    }

    private static string Local(GoogleContactExport export, string column) =>
        export.Local[Array.IndexOf(GoogleContactProjection.Fields, column)];

    /// <summary>
    /// Writes the values into the entry the projection reads (of the type, else the primary one)
    /// and keeps the others; an entry left without any value is removed.
    /// </summary>
    private static JsonArray Set(JsonArray entries, string? type, params (string Property, string Value)[] values)
    {
        var result = (JsonArray)entries.DeepClone();
        var objects = result.OfType<JsonObject>().ToList();
        var entry = type is null
            ? objects.FirstOrDefault(item => item["metadata"]?["primary"]?.GetValue<bool>() == true) ?? objects.FirstOrDefault()
            : objects.FirstOrDefault(item => string.Equals((string?)item["type"], type, StringComparison.OrdinalIgnoreCase))
              ?? (type == "work" ? objects.FirstOrDefault(item => !string.Equals((string?)item["type"], "mobile", StringComparison.OrdinalIgnoreCase)) : null);
        if (entry is null)
        {
            if (values.All(value => value.Value.Length == 0)) return result;
            entry = type is null ? new JsonObject() : new JsonObject { ["type"] = type };
            result.Add(entry);
        }
        foreach (var (property, value) in values)
        {
            if (value.Length == 0) entry.Remove(property);
            else entry[property] = value;
        }
        // Google's own metadata and the type say nothing on their own.
        if (!entry.Any(pair => pair.Key is not ("metadata" or "type" or "formattedType" or "formattedValue" or "displayName" or "displayNameLastFirst")))
            result.Remove(entry);
        return result;
    }

    private static JsonArray Birthday(string date)
    {
        if (date.Length == 0) return new JsonArray();
        var day = DateOnly.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        return new JsonArray(new JsonObject { ["date"] = new JsonObject { ["year"] = day.Year, ["month"] = day.Month, ["day"] = day.Day } });
    }
}
