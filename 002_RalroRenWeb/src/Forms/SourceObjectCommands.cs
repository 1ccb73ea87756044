/*
 * Turns short command strings from XML form buttons into typed actions and renders envelope
 * printouts as HTML. Kind sorts a command by its prefix, and the caller then hands the same text
 * to the matching parser: Browser, Open, Values or Envelope. Each parser strips its fixed prefix
 * by length, so it assumes Kind has already matched that prefix. All of them substitute record
 * values through Expand before validating the result. They reject bad input by throwing
 * ApiException with status 422, or 400 for envelope options.
 */
using RalroRen.Web.Pascal;
using System.Text.RegularExpressions;
namespace RalroRen.Web.Forms;

/// <summary>
/// Parses only constrained commands and renders envelopes as HTML.
/// </summary>
public static class SourceObjectCommands
{
    /// <summary>
    /// Matches ":name:" with an optional leading "$", for example ":city:" or "$:city:"; the name
    /// must start with a letter or underscore.
    /// </summary>
    private static readonly Regex Tokens = new(@"\$?:(?<name>[A-Za-z_][A-Za-z0-9_]*):", RegexOptions.CultureInvariant);
    /// <summary>
    /// Maps each format key to width and height. Envelope writes these into the page CSS as
    /// millimetres.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (decimal W, decimal H)> Envelopes = new Dictionary<string, (decimal W, decimal H)>{["C0"]=(1297,917),["C1"]=(917,648),["C2"]=(648,458),["C3"]=(458,324),["C4"]=(324,229),["C5"]=(229,162),["C6"]=(162,114),["C7"]=(114,81),["C8"]=(81,57),["C9"]=(57,40),["C10"]=(40,28),["DL"]=(220,110),["C7/6"]=(162,81),["B4"]=(353,250),["B5"]=(250,176),["B6"]=(176,125)};
    /// <summary>
    /// The checks run in order and the first match wins. For example, "#objects#a=1;b=2" has no
    /// further '#' and becomes "values", while "#objects#tasks#x" becomes "planner" only if "tasks"
    /// is a valid identifier.
    /// </summary>
    public static string Kind(string code, IReadOnlyDictionary<string, string> attributes)
    {
        // A "special" attribute decides the result by itself, and the command text is not
        // examined.
        if (attributes.TryGetValue("special", out var special)) return special is "envelope" or "efnvelope" ? "envelope" : "unsupported";
        var command = code?.Trim() ?? "";
        if (attributes.GetValueOrDefault("$record-menu") == "true" && command.Equals("##btnprint", StringComparison.OrdinalIgnoreCase)) return "print";
        if (command.Equals("#SHOW_TABLE#", StringComparison.OrdinalIgnoreCase)) return "picker";
        if (command.StartsWith('*') && FormCatalog.ValidIdentifier(command[1..])) return "picker";
        if (command.StartsWith("#showie#", StringComparison.OrdinalIgnoreCase)) return "browser";
        if (command.StartsWith("#editrecord#", StringComparison.OrdinalIgnoreCase)) return "open";
        if (LiteralOpen(command) is not null) return "open";
        if (SourceObjectLists.Read(command) is not null) return "list";
        // The 9 characters cut here are the "#objects#" prefix; Values relies on this same rule
        // when it strips the prefix.
        if (command.StartsWith("#objects#", StringComparison.OrdinalIgnoreCase) && !command[9..].Contains('#')) return "values";
        if (command.StartsWith("#objects#", StringComparison.OrdinalIgnoreCase))
        {
            var parts = command[9..].Split('#', 2);
            if (parts.Length == 2 && FormCatalog.ValidIdentifier(parts[0])) return "planner";
        }
        return "unsupported";
    }

    /// <summary>
    /// The name "id" in any letter case reads context.RecordId; any other name missing from
    /// context.Values expands to an empty string.
    /// </summary>
    public static string Expand(string text, PascalExecutionContext context, bool url = false) => Tokens.Replace(text, match =>
    {
        var name = match.Groups["name"].Value;
        var value = name.Equals("id", StringComparison.OrdinalIgnoreCase) ? context.RecordId : context.Values.GetValueOrDefault(name, "");
        return url ? Uri.EscapeDataString(value) : value;
    });

    public static (string Url, int Width, int Height) Browser(string code, PascalExecutionContext context)
    {
        code = code.Trim();
        var parts = code[8..].Split('#');
        int width = 1200, height = 800;
        // NumberStyles.None accepts digits only, with no sign or spaces. An empty width or height
        // part keeps its default.
        if (parts.Length is < 1 or > 3 || (parts.Length > 1 && parts[1].Length > 0 && (!int.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out width) || width is < 200 or > 2400)) || (parts.Length > 2 && parts[2].Length > 0 && (!int.TryParse(parts[2], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out height) || height is < 200 or > 1800))) throw new Database.ApiException(422, "object_browser_command", "Nieobsługiwane parametry okna strony w XML.");
        // Tokens are expanded only after the split and are URL-escaped, so substituted values
        // cannot add '#' separators or change the URL's structure.
        var text = Expand(parts[0], context, true).Replace("maps/?adres=", "maps/?adres[]=", StringComparison.OrdinalIgnoreCase);
        if (text.Length > 20_000 || !Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.UserInfo.Length > 0) throw new Database.ApiException(422, "object_browser_url", "Przycisk nie definiuje poprawnego adresu HTTP/HTTPS.");
        // The caller receives AbsoluteUri, the normalised form, rather than the raw text.
        return (uri.AbsoluteUri, width, height);
    }
    public static (string Table, string Variant, string RecordId, string Defaults) Open(string code, PascalExecutionContext context)
    {
        code = code.Trim();
        code = LiteralOpen(code) ?? code;
        // This cuts the 12-character "#editrecord#" prefix. The split is limited to three parts so
        // that the defaults part may itself contain '#'.
        var parts = code[12..].Split('#', 3);
        if (parts.Length < 2) throw new Database.ApiException(422, "object_open_command", "Brak celu otwarcia w XML.");
        var relation = Expand(parts[0], context).Split('!', 2);
        var recordId = Expand(parts[1], context);
        // The round-trip ToString check rejects non-canonical ids: "007" parses as 7 but fails
        // because "7" is not "007". A variant may be 1 to 100 characters from ASCII letters,
        // digits, '-', ':' and '_'.
        if (!FormCatalog.ValidIdentifier(relation[0]) || relation.Length == 2 && (relation[1].Length is < 1 or > 100 || relation[1].Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or ':' or '_'))) || !long.TryParse(recordId, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var id) || id < 0 || id.ToString(System.Globalization.CultureInfo.InvariantCulture) != recordId) throw new Database.ApiException(422, "object_open_target", "Wybierz poprawny powiązany rekord przed otwarciem.");
        // Defaults are returned as written, without token expansion.
        return (relation[0], relation.Length == 2 ? relation[1] : "default", recordId, parts.Length == 3 ? parts[2] : "");
    }

    /// <summary>
    /// Rewrites openform('table','variant',id,'defaults') into the "#editrecord#" form. For
    /// example, "openform('orders','',15,'a=it''s')" becomes
    /// "#editrecord#orders!default#15#a=it's". It returns null when the whole string does not
    /// match.
    /// </summary>
    private static string? LiteralOpen(string code)
    {
        var match = Regex.Match(code, @"\Aopenform\(\s*'(?<table>[A-Za-z_][A-Za-z0-9_]*)'\s*,\s*'(?<variant>[A-Za-z0-9_:-]*)'\s*,\s*(?<id>[0-9]+)\s*,\s*'(?<defaults>(?:[^']|'')*)'\s*\)\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        return !match.Success ? null : "#editrecord#" + match.Groups["table"].Value + "!" + (match.Groups["variant"].Length == 0 ? "default" : match.Groups["variant"].Value) + "#" + match.Groups["id"].Value + "#" + match.Groups["defaults"].Value.Replace("''", "'", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns true when any "name=value" entry in defaults has a value of exactly :id:, :relid: or
    /// :form.id: (with an optional "$"), and the name matches a persisted numeric field of the
    /// target form, compared without regard to case.
    /// </summary>
    public static bool ParentIdentityDefault(string defaults, XmlForm target) => defaults.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(entry => entry.Split('=', 2)).Any(pair => pair.Length == 2 && Regex.IsMatch(pair[1].Trim(), @"\A\$?:(?:id|relid|form\.id):\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase) && target.Fields.Any(field => field.Persist && field.Name.Equals(pair[0].Trim(), StringComparison.OrdinalIgnoreCase) && field.Type is "int" or "integer" or "tinyint" or "decimal" or "bigint" or "double" or "smallint" or "float"));

    public static IReadOnlyDictionary<string, string> Values(string code, PascalExecutionContext context, XmlForm form)
    {
        Database.ApiException Unavailable() => new(422, "object_values_field", "Pole docelowe polecenia XML nie jest dostępne do edycji.");
        code = code.Trim();
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var ignored = false;
        // This drops the "#objects#" prefix. The rest is parsed as "name=value" entries separated
        // by ';'.
        foreach (var entry in code[9..].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var pair = entry.Split('=', 2);
            var name = pair[0].Trim();
            if (pair.Length != 2 || !FormCatalog.ValidIdentifier(name) || name.Equals("runfnc", StringComparison.OrdinalIgnoreCase)) throw Unavailable();
            // The field name must match exactly, including case.
            var target = form.Fields.SingleOrDefault(f => f.Name == name);
            // A name with no matching field is skipped. The request still fails if no entry sets
            // anything at all.
            if (target is null) ignored = true;
            else
            {
                if (!target.Visible || target.ReadOnly) throw Unavailable();
                // If the same field appears more than once, the last entry wins.
                values[target.Name] = SourceFormDefaults.Resolve(Expand(pair[1], context), target, context);
            }
        }
        if (values.Count == 0 && ignored) throw Unavailable();
        if (values.Count == 0) throw new Database.ApiException(422, "object_values_empty", "Polecenie XML nie zawiera wartości.");
        return values;
    }

    public static string EnvelopeAddress(string code, PascalExecutionContext context, bool country, bool marking)
    {
        // "!spc!" is replaced with the record's "ozn_przesylek" value when marking is requested,
        // and with an empty string otherwise.
        var text = Expand(code, context).Replace("!spc!", marking ? context.Values.GetValueOrDefault("ozn_przesylek", "") : "", StringComparison.Ordinal);
        var countryStart = text.IndexOf("!ctr!", StringComparison.Ordinal);
        // Without country, the text is cut at the first "!ctr!". With country, every marker is
        // removed and the text after it is kept.
        if (countryStart >= 0) text = country ? text.Replace("!ctr!", "", StringComparison.Ordinal) : text[..countryStart];
        var blocks = text.Split('@');
        // With exactly two '@' signs, the middle block acts as a condition. For "A@:x:@B", an
        // empty x yields "A" and a non-blank x yields "B".
        if (blocks.Length == 3) text = string.IsNullOrWhiteSpace(blocks[1]) ? blocks[0] : blocks[2];
        // '#' separates lines. Runs of whitespace in each line are collapsed to one space, and
        // lines left empty are dropped.
        return string.Join('\n', text.Split('#').Select(line => Regex.Replace(line, @"\s+", " ").Trim()).Where(line => line.Length > 0));
    }

    public static (string Html, decimal Width, decimal Height) Envelope(string code, IReadOnlyDictionary<string, string> attributes, PascalExecutionContext context, string? format, bool country, bool marking, string? sender)
    {
        if (format is null || sender is null || !Envelopes.TryGetValue(format, out var size) || sender.Length > 2000) throw new Database.ApiException(400, "envelope_options", "Niepoprawny format lub nadawca koperty.");
        // The values are copied so that the change to "numer_lokalu" below does not affect the
        // caller's context.
        var values = new Dictionary<string, string>(context.Values, StringComparer.OrdinalIgnoreCase);
        // For example, "12" becomes " /12" before the address template is expanded.
        if (!string.IsNullOrWhiteSpace(values.GetValueOrDefault("numer_lokalu"))) values["numer_lokalu"] = " /" + values["numer_lokalu"];
        var envelopeContext = new PascalExecutionContext(values, context.RecordId, context.TableName, context.Mode);
        var address = EnvelopeAddress(code, envelopeContext, country, marking);
        if (address.Length == 0) throw new Database.ApiException(422, "envelope_empty", "Uzupełnij dane adresata koperty.");
        var options = new List<string>();
        // Only a value of exactly "1" turns a delivery option on.
        foreach (var (field, text) in new[]{("opc_polecony","POLECONY"),("opc_priorytet","PRIORYTET"),("opc_za_potwierdzeniem","ZA POTWIERDZENIEM ODBIORU")}) if (values.GetValueOrDefault(field) == "1") options.Add(text);
        var width = size.W.ToString(System.Globalization.CultureInfo.InvariantCulture); var height = size.H.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Every text is HTML-encoded. The pre-wrap style keeps the '\n' line breaks produced by
        // EnvelopeAddress.
        var html = $"<!doctype html><html lang='pl'><head><meta charset='utf-8'><style>@page{{size:{width}mm {height}mm;margin:0}}*{{box-sizing:border-box}}body{{margin:0;color:#111;font:12pt Arial}}.envelope{{position:relative;width:{width}mm;height:{height}mm;overflow:hidden}}.sender{{position:absolute;top:8%;left:5%;max-width:55%;font-size:9pt;white-space:pre-wrap}}.address{{position:absolute;top:45%;left:40%;width:55%;white-space:pre-wrap;overflow-wrap:anywhere}}.options{{position:absolute;top:30%;left:40%;max-width:55%;font-size:9pt}}</style></head><body><div class='envelope'><div class='sender'>{System.Net.WebUtility.HtmlEncode(sender)}</div><div class='options'>{System.Net.WebUtility.HtmlEncode(string.Join(" · ", options))}</div><div class='address'>{System.Net.WebUtility.HtmlEncode(address)}</div></div></body></html>";
        return (html, size.W, size.H);
    }
}
