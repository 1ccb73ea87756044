/*
 * Provides a source element's header icon index, plus records that carry photo field values with
 * their match data and the field picker's state, including its lifecycle plan.
 */
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

internal static class SourcePickerHeaderIcons
{
    internal const int Count = 117;
    internal static int? Read(XElement source)
    {
        // The icon applies only if showtitle or showmaxtitle is non-empty. A missing or unparsable
        // showicon gives null, as does any value outside 0 to 116.
        if (string.IsNullOrEmpty(source.Attribute("showtitle")?.Value) && string.IsNullOrEmpty(source.Attribute("showmaxtitle")?.Value)) return null;
        return int.TryParse(source.Attribute("showicon")?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            && value is >= 0 and < Count ? value : null;
    }
}
internal sealed record SourcePhotoValues(IReadOnlyDictionary<string, string> Fields, IReadOnlyDictionary<string, object?> Match);
internal sealed record FieldPickerState(string Token, string Source, string Fingerprint, int ActiveTab, string Version, FormLifecyclePlan Plan);
