/*
 * Finds the record's audit "before" and "after" IDs from layout fields flagged logs_id1 or
 * logs_id2. Flagged fields are visited in Order, and a field whose "if" conditions are rejected is
 * skipped. Each remaining field overwrites the earlier value, so the last passing field for each
 * flag wins. An ID that is missing or can't be parsed counts as 0.
 */
using System.Globalization;
using System.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

internal static class SourceAuditReferences
{
    private static bool Marked(LegacyFormLayoutField field) =>
        field.Attributes.GetValueOrDefault("logs_id1") == "true" ||
        field.Attributes.GetValueOrDefault("logs_id2") == "true";

    /// <summary>
    /// Lets a caller see whether any flagged field has "if" conditions, and so whether license or
    /// permission data is needed.
    /// </summary>
    internal static bool NeedsConditions(LegacyFormLayout layout) => layout.Fields.Any(field =>
        Marked(field) && field.Conditions.Any(condition => condition.Attribute.StartsWith("if", StringComparison.Ordinal)));

    internal static LegacyRecordAuditIds Read(LegacyFormLayout layout, IReadOnlyDictionary<string, string> values,
        LicenseStatus? license, NavigationPermissionContext? permissions)
    {
        var beforeId = 0;
        var afterId = 0;
        foreach (var field in layout.Fields.Where(Marked).OrderBy(field => field.Order))
        {
            var conditions = field.Conditions.Where(condition => condition.Attribute.StartsWith("if", StringComparison.Ordinal))
                .Select(condition => new NavigationCondition(condition.Attribute, condition.Value)).ToArray();
            // A field with conditions is skipped when there is no license, even if the conditions
            // would otherwise pass.
            if (conditions.Length > 0 && (license is null ||
                NavigationConditions.Rejection(conditions, license, permissions) is not null)) continue;
            var identifier = Integer(values.GetValueOrDefault(field.Name, ""));
            // One field can carry both flags and set both IDs.
            if (field.Attributes.GetValueOrDefault("logs_id1") == "true") beforeId = identifier;
            if (field.Attributes.GetValueOrDefault("logs_id2") == "true") afterId = identifier;
        }
        return new LegacyRecordAuditIds(beforeId, afterId);
    }

    private static int Integer(string text)
    {
        text = text.Trim();
        // A "$" or "0x" prefix means hexadecimal, so "$1F" and "0x1F" give 31 and "12" gives 12.
        // Hex parsing takes no sign, so "$-1" gives 0. "FFFFFFFF" parses as -1.
        var hex = text.StartsWith('$') ? text[1..] : text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text[2..] : null;
        return int.TryParse(hex ?? text,
            hex is null ? NumberStyles.Integer : NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value) ? value : 0;
    }
}
