/*
 * Models the shared desktop interface settings, which are colours and typography, and checks them.
 * Each settings record has a Validate method that throws a 400 ApiException with a user-facing
 * message. SharedInterfaceValue.Parse reads the stored JSON with web defaults and rejects
 * oversized input, unknown members, a wrong version, a bad revision or invalid colours. It reports
 * every such failure as a single 422 error. InterfaceContext bundles that parsed value with scope,
 * connection, user and permission data.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Interface;

/// <summary>
/// Disallow makes any extra JSON property fail deserialization, which Parse turns into its 422
/// error.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record InterfaceColors(
    [property: JsonRequired] string Accent,
    [property: JsonRequired] string Background,
    [property: JsonRequired] string Surface,
    [property: JsonRequired] string Text,
    [property: JsonRequired] string Sidebar,
    [property: JsonRequired] string SidebarText)
{
    public static InterfaceColors Default => new(
        "#1769c2", "#f6f8fb", "#ffffff", "#1f2937", "#111c2f", "#d7e0ec");

    public void Validate()
    {
        // \A and \z anchor the whole string, so a value with a trailing newline or a three-digit
        // shorthand such as "#fff" is rejected.
        if (new[] { Accent, Background, Surface, Text, Sidebar, SidebarText }.Any(c =>
                c is null || !System.Text.RegularExpressions.Regex.IsMatch(c, @"\A#[0-9a-fA-F]{6}\z")))
        {
            throw new Database.ApiException(
                400, "interface_colors_invalid", "Wybierz kolory w formacie #RRGGBB.");
        }

        // The format check runs first because Contrast reads fixed offsets and would fail on
        // malformed strings.
        if (Contrast(Text, Surface) < 4.5 || Contrast(Text, Background) < 4.5 ||
            Contrast(SidebarText, Sidebar) < 4.5)
        {
            throw new Database.ApiException(400, "interface_contrast",
                "Zwiększ kontrast tekstu i tła (co najmniej 4,5:1). Tekst musi pozostać czytelny.");
        }
    }

    /// <summary>
    /// Returns the relative-luminance contrast ratio, which is at least 1 whatever the argument
    /// order. For white against black, luminances are 1 and 0, so the ratio is (1 + 0.05) / (0 +
    /// 0.05) = 21.
    /// </summary>
    private static double Contrast(string a, string b)
    {
        static double Light(string hex)
        {
            double Channel(int offset)
            {
                // Offsets 1, 3 and 5 skip the leading '#' and take each two-digit channel. The
                // sRGB value is then linearised.
                var value = Convert.ToInt32(hex.Substring(offset, 2), 16) / 255d;
                return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
            }
            return 0.2126 * Channel(1) + 0.7152 * Channel(3) + 0.0722 * Channel(5);
        }
        var first = Light(a);
        var second = Light(b);
        return (Math.Max(first, second) + 0.05) / (Math.Min(first, second) + 0.05);
    }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record InterfaceTypography(
    [property: JsonRequired] string FontFamily,
    int? FontSize = null)
{
    public static InterfaceTypography Default { get; } = new("standard");

    public void Validate()
    {
        // A null FontSize passes because the relational pattern does not match null. Only the six
        // listed family keys are accepted.
        if (FontFamily is not ("standard" or "audiowide" or "segoe-ui" or "tahoma" or "verdana" or "georgia") ||
            FontSize is < 12 or > 18)
        {
            throw new Database.ApiException(400, "interface_typography_invalid",
                "Wybierz czcionkę z listy i rozmiar od 12 do 18 px.");
        }
    }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record SharedInterfaceValue(
    [property: JsonRequired] int Version,
    [property: JsonRequired] string Revision,
    [property: JsonRequired] InterfaceColors Colors,
    [property: JsonIgnore] InterfaceTypography? Typography = null)
{
    public const string ConfigName = "interfejs_dekstop";

    public const string TypographyConfigName = "interfejs_dekstop_typografia";

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static SharedInterfaceValue Parse(string json)
    {
        try
        {
            // Oversized input is rejected before deserializing. Throwing JsonException routes it
            // into the same 422 path as malformed JSON.
            if (json.Length > 16384)
            {
                throw new JsonException();
            }
            var value = JsonSerializer.Deserialize<SharedInterfaceValue>(json, Json) ?? throw new JsonException();
            // Revision must be a GUID in "N" form, which is 32 hex digits without hyphens.
            if (value.Version != 1 || !Guid.TryParseExact(value.Revision, "N", out _) ||
                value.Colors is null)
            {
                throw new JsonException();
            }
            value.Colors.Validate();
            return value;
        }
        catch (Exception exception) when (exception is JsonException or Database.ApiException or ArgumentException)
        {
            // The 400 errors from Colors.Validate are rewrapped here as 422. The original
            // exception is kept as the inner exception.
            throw new Database.ApiException(
                422, "interface_global_invalid", "Nieprawidłowa konfiguracja interfejs_dekstop w dk_configs.",
                exception);
        }
    }
}

public sealed record InterfaceContext(
    string Scope,
    string ConnectionId,
    string? UserId,
    bool CanApplyToAll,
    SharedInterfaceValue Shared);
