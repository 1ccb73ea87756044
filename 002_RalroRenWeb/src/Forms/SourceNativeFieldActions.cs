/*
 * Supports the native toolbar actions of legacy form fields. It decides which field and editor
 * pairs qualify, maps a field's editor to an action kind, checks and normalizes the entered value,
 * builds gg:, skype: or web links, and reshapes a company-registry reply. Read gives the kind that
 * Value and ExternalUrl then use, and every unsupported case raises the same 422 error from
 * Unavailable.
 */
using System.Text.RegularExpressions;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

/// <summary>
/// Closed facts for native toolbar actions bound to a visible source editor.
/// </summary>
public static class SourceNativeFieldActions
{
    public static bool ScalarEditor(LegacyFormLayoutField field) => ScalarEditor(field.Type, field.Editor);

    /// <summary>
    /// Returns true for text-like columns with one of the listed editors, or for a "file" editor on
    /// an editbox or text-like column.
    /// </summary>
    public static bool ScalarEditor(string type, string? editor) =>
        ((type == "varchar" || type == "text" || type == "longtext") &&
            (editor is "email" or "phone" or "regon" or "skype" or "nip" or "krs" or "www" or "gg" or "opendialogf" or "opendialogd")) ||
        (editor == "file" && (type == "editbox" || type == "varchar" || type == "text" || type == "longtext"));

    public sealed record Definition(string Field, string Kind, string Prefix);

    public static Definition Read(LegacyFormLayout layout, string field)
    {
        // SingleOrDefault also throws when two visible fields share the name.
        var control = layout.Fields.SingleOrDefault(f => f.Name == field && !f.Hidden)
            ?? throw Unavailable();
        // A field with a custom button caption or button code has its own action, so the standard
        // action is refused.
        if (!string.IsNullOrEmpty(control.Attributes.GetValueOrDefault("btncaption"))
            || !string.IsNullOrEmpty(control.Attributes.GetValueOrDefault("btncode")))
            throw Unavailable();
        var kind = control.Editor switch
        {
            "email" => "mail",
            "phone" => "sms",
            "regon" or "nip" or "krs" => control.Editor,
            "skype" or "www" or "gg" => control.Editor,
            "opendialogf" or "file" => "file",
            "opendialogd" => "directory",
            _ => throw Unavailable()
        };
        // The prefix is the part of the field name up to and including an underscore at position
        // one or two. For "ab_name", "doab_name" has '_' at index 4, so split is 5 and the prefix
        // is "ab_". With no underscore, split is 0 and the prefix becomes " ".
        var procedure = $"do{field}";
        var split = procedure.IndexOf('_') + 1;
        return new(
            field,
            kind,
            split is > 3 and < 6 ? procedure[2..split] : " ");
    }

    public static string Value(string kind, string value)
    {
        // These checks run before trimming, so a tab or newline anywhere, even at the ends, is
        // rejected.
        if (value.Length > 32000 || value.Any(char.IsControl))
            throw new ApiException(422, "field_action_value", "Pole zawiera nieprawidłową wartość.");
        value = value.Trim();
        if (value.Length == 0) return "";
        if (kind is "nip" or "regon" or "krs")
        {
            value = value.Replace("-", "").Replace(" ", "");
            // A "PL" prefix is dropped only for NIP, after hyphens and spaces are removed.
            // Example: "PL 123-456-78-90" becomes "1234567890".
            if (kind == "nip" && value.StartsWith("PL", StringComparison.OrdinalIgnoreCase)) value = value[2..];
            if (value.Any(c => !char.IsAsciiDigit(c)) ||
                (kind == "nip" && value.Length != 10) ||
                (kind == "regon" && value.Length is not (9 or 14)) ||
                (kind == "krs" && value.Length != 10))
                throw new ApiException(422, "field_action_identifier", "Wpisz polski NIP (10 cyfr), REGON (9 lub 14 cyfr) albo KRS (10 cyfr).");
        }
        // Kinds other than nip, regon and krs are returned trimmed and otherwise unchanged.
        return value;
    }

    public static string ExternalUrl(string kind, string value)
    {
        value = Value(kind, value);
        if (value.Length == 0) return "";
        if (kind == "www")
        {
            try
            {
                // A value without "//" is given an http scheme. Normalization errors become the
                // 422 shown below.
                var candidate = value.Contains("//", StringComparison.Ordinal) ? value : "http://" + value;
                return SourceExternalUrl.Normalize(candidate);
            }
            catch (Pascal.PascalRuntimeException)
            {
                throw new ApiException(422, "field_action_url", "Wpisz poprawny adres strony HTTP lub HTTPS, bez danych logowania.");
            }
        }
        if (kind == "gg")
        {
            if (!Regex.IsMatch(value, "^[0-9]{1,20}$"))
                throw new ApiException(422, "field_action_gg", "Wpisz numer GG.");
            return "gg:" + value;
        }
        if (kind == "skype")
        {
            // Example: "0 601-234-567" loses its separators and leading zero to become
            // "601234567". Nine characters get "+48", and EscapeDataString turns the plus sign
            // into %2B.
            value = Regex.Replace(value, "[- ()\\[\\]]", "").TrimStart('0');
            if (value.Length == 9) value = "+48" + value;
            if (!Regex.IsMatch(value, "^[A-Za-z0-9+.,_@-]{1,150}$"))
                throw new ApiException(422, "field_action_skype", "Wpisz numer telefonu lub nazwę Skype.");
            return "skype:" + Uri.EscapeDataString(value) + "?call";
        }
        // Mail, sms, identifier and file kinds have no external link here.
        throw Unavailable();
    }

    public static ApiException Unavailable() => new(422, "field_action_unavailable", "Pole nie ma dostępnej standardowej akcji starego programu.");

    public static string RegistryCsv(string response)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string Get(string key) => values.GetValueOrDefault(key, "");
        foreach (var item in response.Split(';'))
        {
            // The reply is split on ';', so an "&quot;" entity loses its semicolon, and "&quot"
            // alone is turned back into a quote. Only the first '=' separates key from value, and
            // the first occurrence of a key wins.
            var parts = item.Trim().Replace("&quot", "\"").Split('=', 2);
            if (parts.Length == 2) values.TryAdd(parts[0].Trim(), parts[1]);
        }
        if (values.Count == 0 || !values.ContainsKey("nazwa"))
            throw new ApiException(502, "registry_response", "Usługa rejestru firm nie zwróciła danych podmiotu.");
        var street = Get("ulica");
        var dot = street.IndexOf('.') + 1;
        // Removes a short prefix ending in a dot within the first three characters. For "ul.
        // Długa" the dot is at index 2, which leaves "Długa".
        if (dot is > 0 and < 4) street = street[dot..].Trim();
        var data = new Dictionary<string, string>
        {
            ["nip"] = Get("nip"),
            ["regon"] = Get("regon").Replace("00000", ""),
            ["name"] = Get("nazwa"),
            ["province"] = Get("wojewodztwo"),
            ["district"] = Get("powiat"),
            ["community"] = Get("gmina"),
            ["city"] = Get("miejscowosc"),
            ["postcity"] = Get("poczta"),
            ["zipcode"] = Get("kod_pocztowy"),
            ["street"] = street,
            ["propertynumber"] = Get("numer_budynku"),
            ["apartmentnumber"] = Get("numer_lokalu")
        };
        // Keys missing from the reply come out as empty values, and the result ends with a
        // trailing ';'.
        return string.Join(';', data.Select(pair => pair.Key + "=" + pair.Value)) + ";";
    }
}
