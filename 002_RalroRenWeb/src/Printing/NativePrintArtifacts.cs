/*
 * Prepares inputs for native printing: it decodes template text, loads an optional per-user
 * stylesheet, picks a print stylesheet from a styles.xml list, validates margins and fills font
 * and margin placeholders. NativePrintStyle.Resolve calls Select on the list it fetches through
 * its read delegate. It then reads the chosen CSS, falling back once to data/style.css. Substitute
 * validates font, size and margins before replacing placeholders, and rejects any result
 * containing a style terminator. Arguments for the two print hooks are checked and cut to the
 * hook's declared arity.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Printing;

public static class LegacyTemplateUserName
{
    public static string FromFields(string firstName, string lastName, string login)
    {
        // When both parts are empty the name is a single space, which counts as whitespace, so
        // login is returned. If only one part is empty, the result keeps a leading or trailing
        // space.
        var name = $"{firstName} {lastName}";
        return string.IsNullOrWhiteSpace(name) ? login : name;
    }
}

/// <summary>Decodes template files as strict UTF-8, honouring a byte order mark when present.</summary>
internal static class LegacyTemplateText
{
    internal static string Decode(byte[] bytes)
    {
        // Strict UTF-8 that emits no BOM: invalid bytes throw DecoderFallbackException instead of
        // becoming replacement characters.
        Encoding encoding = new UTF8Encoding(false, true);
        int skip = 0;
        // The UTF-32 LE mark is tested before UTF-16 LE because FF FE 00 00 also begins with FF
        // FE.
        if (StartsWith(bytes, 0xff, 0xfe, 0x00, 0x00)) { encoding = new UTF32Encoding(false, false, true); skip = 4; }
        else if (StartsWith(bytes, 0x00, 0x00, 0xfe, 0xff)) { encoding = new UTF32Encoding(true, false, true); skip = 4; }
        else if (StartsWith(bytes, 0xff, 0xfe)) { encoding = new UnicodeEncoding(false, false, true); skip = 2; }
        else if (StartsWith(bytes, 0xfe, 0xff)) { encoding = new UnicodeEncoding(true, false, true); skip = 2; }
        else if (StartsWith(bytes, 0xef, 0xbb, 0xbf)) { skip = 3; }
        // skip drops the mark so it does not show up as U+FEFF in the text. With no mark the whole
        // array is decoded as UTF-8, and an empty array gives an empty string.
        return encoding.GetString(bytes, skip, bytes.Length - skip);
    }

    private static bool StartsWith(byte[] bytes, params byte[] prefix) => bytes.AsSpan().StartsWith(prefix);
}

internal static class LegacyUserPrintStyle
{
    internal static string FilePath(IConfiguration configuration) => Path.Combine(
        configuration["LegacyDocumentsPath"] ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "Meteoryt2015", "userstyle.css");

    internal static string Read(IConfiguration configuration, Action<string> warning)
    {
        // Remote LAN sessions never load the local sheet.
        if (configuration.GetValue<bool>("LanRemoteSession"))
            return "";
        var path = FilePath(configuration);
        // A relative path, such as one from a relative LegacyDocumentsPath setting, or a missing
        // file silently gives no extra CSS.
        if (!Path.IsPathFullyQualified(path) || !File.Exists(path))
            return "";
        try
        {
            // A reparse point on either the file or its folder is treated as an I/O failure and
            // ends in the warning below.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 ||
                (File.GetAttributes(Path.GetDirectoryName(path)!) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Przekierowany arkusz użytkownika.");
            var style = LegacyTemplateText.Decode(ModuleFiles.ReadBytes(path, 200000));
            // A closing style tag, matched case-insensitively, is refused; Substitute applies the
            // same rule to the final sheet.
            if (style.Contains("</style", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Nieprawidłowy arkusz użytkownika.");
            return "\n" + style;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or DecoderFallbackException)
        {
            warning("Pominięto userstyle.css. Sprawdź dostęp, kodowanie, rozmiar i składnię arkusza.");
            return "";
        }
    }
}

/// <summary>Native print events accept at most two string arguments passed by value.</summary>
public static class NativePrintHookArguments
{
    /// <summary>
    /// Names match case-insensitively, and zero, one or two by-value string parameters qualify, so
    /// a parameterless hook is compatible.
    /// </summary>
    public static bool Compatible(PascalHookSignature signature) =>
        signature.Name.ToLowerInvariant() is "fonprintbefore" or "fonprint" &&
           signature.ArgumentCount <= 2 && signature.Parameters.All(parameter =>
               !parameter.ByReference && parameter.Type.Equals("string", StringComparison.OrdinalIgnoreCase));

    public static object[] Resolve(PascalHookSignature signature, IReadOnlyList<string> arguments)
    {
        if (!Compatible(signature) || arguments.Count is < 1 or > 2)
            throw new ApiException(422, "pascal_print_signature", $"Zdarzenie {signature.Name} ma niezgodną sygnaturę wydruku.");
        // The second argument defaults to empty and the array is cut to the hook's arity. A
        // one-parameter hook given ["a","b"] receives ["a"], and a parameterless hook receives an
        // empty array.
        return new object[] { arguments[0], arguments.Count == 2 ? arguments[1] : "" }.Take(signature.ArgumentCount).ToArray();
    }
}

internal static class NativePrintStyle
{
    /// <summary>Reads a bundled print source from the assembly's embedded resources.</summary>
    internal static byte[]? BundledAsset(string name)
    {
        // Only data/ names map to resources, lower-cased: data/Style.css looks up
        // NativePrint/style.css. Other names and missing resources give null.
        if (!name.StartsWith("data/", StringComparison.OrdinalIgnoreCase)) return null;
        using var stream = typeof(NativePrintStyle).Assembly.GetManifestResourceStream("NativePrint/" + name["data/".Length..].ToLowerInvariant());
        if (stream is null) return null;
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    internal static (string Path, string Css) Resolve(string requested, Func<string, string?> read, Action<string> warn, Func<string, string, ApiException> failure)
    {
        var selected = Select(read("data/styles.xml"), requested, failure);
        foreach (var message in selected.Messages) warn(message);
        var selectedCss = read(selected.StylePath);
        // The fallback happens once. If the default sheet itself is missing, the failure below is
        // thrown instead of a warning.
        if (selectedCss is null && selected.StylePath != "data/style.css")
        {
            warn("Plik wybranego print_style nie istnieje: zastosowano domyślny data/style.css zgodnie z ResolvePrintStyleFile.");
            selected = (selected.StylePath = "data/style.css", selected.Messages);
            selectedCss = read(selected.StylePath);
        }
        return (selected.StylePath, selectedCss ?? throw failure("style_missing", "Brak domyślnego arkusza wydruku data/style.css."));
    }

    internal static (string StylePath, IReadOnlyList<string> Messages) Select(string? stylesXml, string requested, Func<string, string, ApiException> failure)
    {
        var messages = new List<string>();
        var stylePath = "data/style.css";
        requested = requested.Trim();
        // Without a list, only a non-empty request is reported; the default is used either way.
        if (stylesXml is null)
        {
            if (requested != "") messages.Add("Brak styles.xml: zastosowano domyślny data/style.css zgodnie z ResolvePrintStyleFile.");
            return (stylePath, messages);
        }
        XDocument document;
        try
        {
            // DTDs are refused, no resolver is used and input is capped at two million characters.
            // Malformed XML becomes a styles_xml failure.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 2000000 };
            using var reader = XmlReader.Create(new StringReader(stylesXml), settings);
            document = XDocument.Load(reader);
        }
        catch (XmlException)
        {
            throw failure("styles_xml", "Lista źródłowych stylów nie jest poprawnym XML.");
        }
        // Descendants includes the root, so at most 99 elements fit beneath it.
        if (document.Root?.Name != "styles" || document.Descendants().Count() > 100)
            throw failure("styles_xml", "Nieobsługiwana struktura źródłowej listy stylów.");
        // Names compare trimmed and case-insensitively. An empty request can match unnamed
        // entries, but the checks below ignore matches when nothing was requested.
        var matches = document.Root!.Elements("style")
            .Where(style => ((string?)style.Attribute("name") ?? "").Trim().Equals(requested, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (requested != "" && matches.Length > 1)
            throw failure("style_ambiguous", "Lista zawiera niejednoznaczną nazwę wybranego stylu.");
        if (requested != "" && matches.Length == 1)
        {
            // Backslashes become slashes before validation, so print\a4.css resolves to
            // data/print/a4.css. The paths a//b.css, ../x.css, /x.css and c:x.css are rejected.
            var candidate = ((string?)matches[0].Attribute("path") ?? "").Trim().Replace('\\', '/');
            if (candidate == "" || candidate.Contains(':') || candidate.StartsWith('/') ||
                candidate.Split('/').Any(part => part is "" or "." or "..") ||
                !candidate.EndsWith(".css", StringComparison.OrdinalIgnoreCase))
                throw failure("style_path", "Wybrany styl musi wskazywać plik CSS wewnątrz źródłowego data.");
            stylePath = "data/" + candidate;
        }
        else if (requested != "") messages.Add("Nieznany print_style: zastosowano domyślny data/style.css zgodnie z ResolvePrintStyleFile.");
        return (stylePath, messages);
    }

    internal static decimal Margin(string value, string key)
    {
        value = value.Trim();
        // Comma or dot may be the separator and a leading sign is allowed, but not thousands
        // separators or an exponent. For example, "1,5" gives 1.5, "-1" fails the range check and
        // "12" fails for being above 10.
        if (value.Length > 100 || value.Any(char.IsControl) ||
            !decimal.TryParse(value.Replace(',', '.'), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var margin) ||
            margin is < 0 or > 10)
            throw new ApiException(422, "print_local_margin", $"Niepoprawny margines Ustawienia/{key}. Wymagane 0–10 cm.");
        return margin;
    }

    /// <summary>
    /// Margin parses this text to DefaultMarginCentimeters, 0.8.
    /// </summary>
    internal const string DefaultMarginSetting = "0.8";

    internal const decimal DefaultMarginCentimeters = 0.8m;

    /// <summary>
    /// Fills the native font and margin placeholders and the cloud typography placeholders of a print stylesheet.
    /// </summary>
    internal static string Substitute(string css, string font, int points, IReadOnlyList<decimal> margins, bool native, bool cloud, Func<string, string, ApiException>? failure = null)
    {
        failure ??= (code, message) => new ApiException(422, "print_" + code, message);
        // Margins are in top, right, bottom, left order, matching the placeholder loop below.
        if (margins.Count != 4 || margins.Any(value => value is < 0 or > 10)) throw failure("margins", "Wymagane cztery marginesy 0–10 cm.");
        // Characters that could close a CSS declaration or block, or form markup, are rejected in
        // the font name.
        if (points is < 1 or > 100 || font.Length is > 100 or 0 || font.IndexOfAny(['<', '>', '{', '}', ';']) >= 0 || font.Any(char.IsControl))
            throw failure("font", "Niepoprawna czcionka lub rozmiar wydruku.");
        if (native)
        {
            css = css.Replace(":fontsize:", points.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
                .Replace(":fonttype:", font, StringComparison.Ordinal);
            string[] sides = ["top", "right", "bottom", "left"];
            for (var index = 0; index < sides.Length; index++)
                css = css.Replace(":margin" + sides[index] + ":", margins[index].ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
        }
        if (cloud)
        {
            // Points become CSS pixels at 96/72, so 12 pt gives 16 and 10 pt gives 13.3333 after
            // rounding to four decimals. Native and cloud placeholders can both be filled in one
            // call.
            css = css.Replace("{Print_FontFamily}", font, StringComparison.Ordinal)
                .Replace("{Print_FontSize}", ((decimal)points * 96m / 72m).ToString("0.####", CultureInfo.InvariantCulture), StringComparison.Ordinal);
        }
        // Checked after substitution, so it covers the source sheet as well as the inserted
        // values.
        if (css.Contains("</style", StringComparison.OrdinalIgnoreCase)) throw failure("style", "Źródłowy arkusz CSS zawiera niedozwolony terminator HTML.");
        return css;
    }
}
