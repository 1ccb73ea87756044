namespace RalroRen.Web.Schema;
using RalroRen.Web.Database;
using System.Globalization;
using System.Xml.Linq;

/// Przyrostowe skrypty SQL modułów (pliki `*.upd`).
///
/// Numer wersji modułu jest punktowy (do czterech segmentów), a `Read` normalizuje go do postaci `2603010000`.
public sealed record LegacyModuleVersion(string Name, string Text, long Number)
{
    /// <summary>
    /// The stored marker is one past Number, so NeedsUpgrade returns false for this version once
    /// Completed is saved. Parsed numbers stay below 9999999999, so the checked addition does not
    /// overflow for them.
    /// </summary>
    public string Completed => checked(Number + 1).ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// A version of zero or no stored value always runs the script. A stored value equal to Number
    /// still runs it, because only Completed marks a finished upgrade.
    /// </summary>
    public bool NeedsUpgrade(long? stored) => Number == 0 || stored is null ? true : stored <= Number;
    /// Odczytuje atrybuty `name` i `version` z korzenia `<module name="..." version="...">`.
    public static LegacyModuleVersion Read(XDocument source)
    {
        var root = source.Root;
        // A missing attribute becomes empty, which fails validation and yields the 422 error.
        var name = (string?)root?.Attribute("name") ?? "";
        var text = (string?)root?.Attribute("version") ?? "";
        // Nazwa nie może zawierać znaków sterujących, ukośników ani apostrofu.
        if (root?.Name != "module" || name.Length is < 1 or > 255 || name.Any(char.IsControl) ||
            name.IndexOfAny(['/', '\\', '\'']) >= 0 || !TryParse(text, out var number))
            throw new ApiException(422, "module_version_invalid", "XML modułu wymaga poprawnej nazwy i wersji (np. 26.3.1.1200).");
        return new(name, text, number);
    }
    /// Sprawdza wersje wielosegmentowe liczone dziesiętnie, nie jako semver: `2.10.0 > 2.9.9`.
    /// Wszystkie segmenty muszą składać się wyłącznie z cyfr ASCII.
    public static bool TryParse(string? text, out long number)
    {
        number = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var parts = text.Split('.');
        if (parts.Length is < 1 or > 4) return false;
        // Segmenty dopełniane zerami do szerokości 2, 2, 2 i 4 cyfr.
        // Za długi segment daje false, nie jest obcinany.
        ReadOnlySpan<int> widths = [2, 2, 2, 4];
        var padded = new string[4];
        for (var i = 0; i < 4; i++)
        {
            var part = i < parts.Length ? parts[i] : "0"; // opuszczone końcowe segmenty
            // The character range check admits only ASCII '0' to '9'. For example, "26.3.1.1200"
            // pads to 26, 03, 01 and 1200, which gives 2603011200.
            if (part.Length is < 1 || part.Length > widths[i] || part.Any(c => c is < '0' or > '9')) return false;
            padded[i] = part.PadLeft(widths[i], '0');
        }
        // Złączone segmenty dają zawsze dziesięć cyfr, więc porządek liczb odpowiada porządkowi wersji.
        return long.TryParse(string.Concat(padded), NumberStyles.None, CultureInfo.InvariantCulture, out number) && number < 9_999_999_999L;
    }
    /// Zwraca ostatni segment ścieżki, pomijając końcowe `/config`.
    public static string NormalizeStoredName(string name)
    {
        var safe = name.Replace('\\', '/').TrimEnd('/');
        // Seven is the length of "/config", which is cut together with its slash.
        if (safe.EndsWith("/config", StringComparison.OrdinalIgnoreCase)) safe = safe[..^7];
        // A name without a slash gives LastIndexOf -1, so the whole string is returned.
        return safe[(safe.LastIndexOf('/') + 1)..];
    }
    /// Zapisana wartość to nieujemna liczba; kropki są pomijane, a wartość niepoprawna daje null.
    public static long? ReadStored(string? value) =>
        value is not null && long.TryParse(value.Replace(".", "", StringComparison.Ordinal), NumberStyles.None, CultureInfo.InvariantCulture, out var number) && number >= 0 ? number : null;
}
