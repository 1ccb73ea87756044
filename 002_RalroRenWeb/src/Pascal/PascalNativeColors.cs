using System.Globalization;

namespace RalroRen.Web.Pascal;

/// <summary>
/// Delphi TColor values: $00BBGGRR with red in the low byte; a system colour has the high byte
/// $FF and the Windows colour index in the low byte.
/// </summary>
internal static class PascalNativeColors
{
    private static readonly Dictionary<string, int> Constants = new(StringComparer.OrdinalIgnoreCase)
    {
        ["clBlack"] = 0x000000, ["clMaroon"] = 0x000080, ["clGreen"] = 0x008000, ["clOlive"] = 0x008080,
        ["clNavy"] = 0x800000, ["clPurple"] = 0x800080, ["clTeal"] = 0x808000, ["clGray"] = 0x808080,
        ["clSilver"] = 0xC0C0C0, ["clRed"] = 0x0000FF, ["clLime"] = 0x00FF00, ["clYellow"] = 0x00FFFF,
        ["clBlue"] = 0xFF0000, ["clFuchsia"] = 0xFF00FF, ["clAqua"] = 0xFFFF00, ["clWhite"] = 0xFFFFFF,
        ["clMoneyGreen"] = 0xC0DCC0, ["clSkyBlue"] = 0xF0CAA6, ["clCream"] = 0xF0FBFF, ["clMedGray"] = 0xA4A0A0,
        ["clWindow"] = System(5), ["clWindowText"] = System(8), ["clHighlight"] = System(13),
        ["clHighlightText"] = System(14), ["clBtnFace"] = System(15), ["clGrayText"] = System(17),
        ["clBtnText"] = System(18), ["clInfoBk"] = System(24),
    };

    /// <summary>
    /// The CSS of the system colours, as a default Windows theme shows them.
    /// </summary>
    private static readonly Dictionary<int, string> SystemCss = new()
    {
        [5] = "#FFFFFF", [8] = "#000000", [13] = "#0078D7", [14] = "#FFFFFF",
        [15] = "#F0F0F0", [17] = "#6D6D6D", [18] = "#000000", [24] = "#FFFFE1",
    };

    private static int System(int index) => unchecked((int)0xFF000000) | index;

    internal static decimal GetColorConstant(string name) => Constants.TryGetValue(name, out var value)
        ? value
        : throw new PascalRuntimeException(new PascalDiagnostic("unsupported_color", "Nieznana stała koloru: " + name) { Subject = name });

    /// <summary>
    /// Reads a colour name (clRed), Delphi hex ($0000FF), CSS hex (#FF0000) or a whole number;
    /// all three examples give red, 255.
    /// </summary>
    internal static decimal StrToColor(string text)
    {
        text = text.Trim();
        if (Constants.TryGetValue(text, out var named)) return named;
        if (text.StartsWith('#') && text.Length == 7 &&
            int.TryParse(text[1..], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var css))
            return ((css >> 16) & 0xFF) | (css & 0xFF00) | ((css & 0xFF) << 16);
        if (text.StartsWith('$') &&
            uint.TryParse(text[1..], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var hex))
            return unchecked((int)hex);
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)) return number;
        throw new PascalRuntimeException(new PascalDiagnostic("unsupported_color", "Niepoprawny kolor: " + text) { Subject = text });
    }

    internal static string ToCss(object? value)
    {
        var color = (int)PascalEvaluator.Number(value);
        if ((color & unchecked((int)0xFF000000)) == unchecked((int)0xFF000000))
            return SystemCss.GetValueOrDefault(color & 0xFF, "#000000");
        return "#" + LegacyHex(color);
    }

    /// <summary>
    /// Black on a light colour and white on a dark one, by the perceived brightness of the colour.
    /// </summary>
    internal static decimal GetContrastColor(object? value)
    {
        var css = ToCss(value);
        var red = Convert.ToInt32(css[1..3], 16);
        var green = Convert.ToInt32(css[3..5], 16);
        var blue = Convert.ToInt32(css[5..7], 16);
        return red * 299 + green * 587 + blue * 114 > 128_000 ? Constants["clBlack"] : Constants["clWhite"];
    }

    /// <summary>
    /// The colour as RRGGBB hex, so 255 (red) gives "FF0000".
    /// </summary>
    internal static string LegacyHex(object? value)
    {
        var color = (int)PascalEvaluator.Number(value);
        return (color & 0xFF).ToString("X2", CultureInfo.InvariantCulture)
            + ((color >> 8) & 0xFF).ToString("X2", CultureInfo.InvariantCulture)
            + ((color >> 16) & 0xFF).ToString("X2", CultureInfo.InvariantCulture);
    }
}
