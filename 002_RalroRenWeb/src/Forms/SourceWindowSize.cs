/*
 * Reads a window's width and height from XML attributes and keeps only whole pixel counts from 1
 * to 10000. Each dimension falls back separately: to the fallback element in Read, and to the
 * selector's window_ attributes in ReadPicker.
 */
using System.Globalization;
using System.Xml.Linq;

namespace RalroRen.Web.Forms;

/// <summary>A bounded, integral pixel rectangle.  Missing dimensions inherit the parent form.</summary>
public sealed record SourceWindowSize(int? Width, int? Height) {
    public static SourceWindowSize Read(XElement source, XElement fallback = null) {
        int? width = Dimension((string)source?.Attribute("width")) ?? Dimension((string)fallback?.Attribute("width"));
        int? height = Dimension((string)source?.Attribute("height")) ?? Dimension((string)fallback?.Attribute("height"));
        return new(width, height);
    }

    public static SourceWindowSize ReadPicker(XElement query, XElement selector) {
        var (width, height) = Read(query);
        return new(width ?? Dimension((string)selector.Attribute("window_width")),
            height ?? Dimension((string)selector.Attribute("window_height")));
    }

    /// <summary>
    /// NumberStyles.None rejects signs and spaces, so "800" parses while "+800", " 800", "0" and
    /// "10001" all give null.
    /// </summary>
    internal static int? Dimension(string value)
        => int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed)
            && parsed is > 0 and <= 10000 ? parsed : null;
}
