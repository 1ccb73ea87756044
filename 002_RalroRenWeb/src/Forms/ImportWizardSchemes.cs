/*
 * Builds and checks saved import schemes for the import wizard, each a set of string settings
 * whose column-to-field mapping is stored as JSON text. Scope and Revision turn a connection plus
 * user, or a scheme's id, name and text, into uppercase SHA-256 hex keys. Legacy converts older
 * key=value scheme text into the same settings shape and records why it cannot be used as-is.
 * Validate enforces the allowed keys, values and mapping rules, and reports each failure as a 422
 * ApiException.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

/// <summary>
/// Problem stays null unless Legacy found something it could not convert; Legacy also sets the
/// Legacy flag to true.
/// </summary>
public sealed record ImportWizardScheme(string Id, string Name, string Revision, IReadOnlyDictionary<string, string> Settings, bool Legacy = false, string? Problem = null);

public static class ImportWizardSchemes
{
    /// <summary>
    /// The host is lowercased but the database and login are not, so "DB" and "db" give different
    /// scopes.
    /// </summary>
    public static string Scope(ConnectionInfo info, string user)
    {
        var payload = JsonSerializer.Serialize(new { app = "import-mapping", host = info.Host.ToLowerInvariant(), port = info.Port, db = info.Database, login = info.Username, user });
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
    }

    /// <summary>
    /// The newline separators keep id "a", name "bc" from hashing the same as id "ab", name "c".
    /// </summary>
    public static string Revision(string id, string name, string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id + "\n" + name + "\n" + text)));

    public static ImportWizardScheme Legacy(string id, string name, string text)
    {
        // Each line is split at its first '=', and lines without one are dropped. Keys match
        // case-insensitively, and a repeated key keeps its last value, so "Type=1" followed by
        // "type=3" gives "3".
        var all = text.Replace("\r", "").Split('\n').Select(line => line.Split('=', 2)).Where(pair => pair.Length == 2).GroupBy(pair => pair[0], StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.Last()[1], StringComparer.OrdinalIgnoreCase);
        // Only "1", "3" and "4" map to a format; any other value, or a missing key, gives an empty
        // string.
        var type = all.GetValueOrDefault("Type") switch { "1" => "csv", "3" => "xml", "4" => "excel", _ => "" };
        var values = new Dictionary<string, string>
        {
            ["table"] = all.GetValueOrDefault("Table", ""),
            ["format"] = type,
            ["allFields"] = all.GetValueOrDefault("AllFields") is "True" or "true" or "-1" or "1" ? "true" : "false",
            ["separator"] = all.GetValueOrDefault("SeparatorField") == "," ? "," : ";",
            ["encoding"] = "windows-1250"
        };
        string? problem = null;
        // Each later check that fails replaces this message, so only the last failing check's text
        // is kept.
        if (type.Length == 0 || !FormCatalog.ValidIdentifier(values["table"])) problem = "Starszy schemat nie ma obsługiwanego typu lub tabeli (Table/Type).";
        if (all.GetValueOrDefault("FirstCol") is not ("True" or "true" or "-1" or "1")) problem = "Schemat wymaga obsługi pliku bez wiersza nagłówków.";
        var act = all.GetValueOrDefault("ActField");
        if (act is not null && act is not ("" or "Bez aktualizacji")) problem = "Schemat aktualizuje istniejące rekordy. Ten import zapisuje nowe rekordy przez formularze.";
        var mapping = new List<object>();
        // A Cell0_N entry names the target field, and the Cell1_N entry with the same suffix N
        // gives its source expression.
        foreach (var item in all.Where(p => p.Key.StartsWith("Cell0_", StringComparison.OrdinalIgnoreCase)))
        {
            var no = item.Key["Cell0_".Length..];
            var inject = System.Text.RegularExpressions.Regex.Match(item.Value, @"#\s*(?<field>[A-Za-z_][A-Za-z_0-9]*)\s*\$", System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
            // A "#name$" pattern wins; otherwise the text before the first '$' is trimmed, so "
            // Nazwa $x" gives "Nazwa".
            var field = inject.Success ? inject.Groups["field"].Value : item.Value.Split('$')[0].Trim();
            var expr = all.GetValueOrDefault("Cell1_" + no, "");
            // An empty or missing Cell1_N skips the cell without setting a problem.
            if (expr.Length == 0) continue;
            // Only a bare column reference such as "%12%" (index 12) is accepted; anything else
            // sets a problem and adds no mapping row.
            var plain = System.Text.RegularExpressions.Regex.Match(expr, @"\A%(?<index>[0-9]{1,3})%\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
            if (!plain.Success || !FormCatalog.ValidIdentifier(field)) problem = "Schemat zawiera wyrażenie lub stałą wymagającą adaptera: Cell1_" + no;
            else mapping.Add(new { index = int.Parse(plain.Groups["index"].Value, CultureInfo.InvariantCulture), header = "", field });
        }
        values["mapping"] = JsonSerializer.Serialize(mapping);
        // The revision is hashed from the raw text, so any edit to the old scheme changes it.
        return new ImportWizardScheme("legacy:" + id, name, Revision(id, name, text), values, true, problem);
    }

    public static void Validate(IReadOnlyDictionary<string, string> values)
    {
        var allowed = new[] { "table", "module", "menu", "item", "format", "separator", "encoding", "allFields", "mapping" };
        // Any key outside the allowed list, such as a misspelled one, fails the whole scheme.
        if (values.Keys.Any(k => !allowed.Contains(k)) || !FormCatalog.ValidIdentifier(values.GetValueOrDefault("table")) ||
            values.GetValueOrDefault("format") is not ("csv" or "xml" or "excel") ||
            values.GetValueOrDefault("separator") is not (";" or "," or "\t") ||
            values.GetValueOrDefault("encoding") is not ("utf-8" or "windows-1250") ||
            values.GetValueOrDefault("allFields") is not ("true" or "false"))
            throw new ApiException(422, "import_scheme_values", "Schemat ma niepoprawny format, tabelę lub ustawienia pliku.");
        try
        {
            // A missing mapping is parsed as "", which throws JsonException and so reports the
            // mapping error.
            using var document = JsonDocument.Parse(values.GetValueOrDefault("mapping") ?? "");
            // The mapping must be an array of 1 to 200 rows; the catch below turns each rejection
            // into the mapping error.
            if (document.RootElement.ValueKind != JsonValueKind.Array || document.RootElement.GetArrayLength() is < 1 or > 200) throw new JsonException();
            var fields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var columns = new HashSet<int>();
            foreach (var row in document.RootElement.EnumerateArray())
            {
                // Each row needs exactly the index, header and field properties. The index must be
                // 0–199, and no field (ignoring case) or index may appear twice.
                if (row.ValueKind != JsonValueKind.Object || row.EnumerateObject().Count() != 3 || !row.TryGetProperty("index", out var i) || !i.TryGetInt32(out var index) || index < 0 || index > 199 ||
                    !row.TryGetProperty("header", out var h) || h.ValueKind != JsonValueKind.String || h.GetString()!.Length > 1000 ||
                    !row.TryGetProperty("field", out var f) || f.ValueKind != JsonValueKind.String || !FormCatalog.ValidIdentifier(f.GetString()) || !fields.Add(f.GetString()!) || !columns.Add(index)) throw new JsonException();
            }
        }
        catch (JsonException) { throw new ApiException(422, "import_scheme_mapping", "Schemat wymaga unikalnego przypisania kolumn do pól formularza."); }
    }
}

sealed record InvoiceAdvanceOrigin(string OrderId, string FirstId, string BuyerId, string Currency);
sealed record ProformaAdvanceRate(string Code, decimal Rate, decimal Net, decimal Gross);
