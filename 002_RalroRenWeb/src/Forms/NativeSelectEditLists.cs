/*
 * Keeps host-side state for script-filled option lists and field caret positions inside a Pascal
 * execution context. Assign turns a "%list%"-prefixed value into a JSON string array stored under
 * the field's ":Items" host key. ClosedChoices later reads that array back for plain select
 * fields, splitting each item at its first '='. SetCaret records a caret set by script, and
 * ReceiveCaret records one reported by the client.
 */
using System.Globalization;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>TSelectEdit and TSelectStr values are single text lines, not option rows.</summary>
internal static class NativeSelectEditLists
{
    internal static bool IsCombo(FormField field) =>
        field.Editor is "selectedit" or "province" or "district" or "country";

    /// <summary>
    /// With nativeSelect, a blank value never matches, and matching ignores surrounding whitespace
    /// and case, so " abc " matches "ABC". Otherwise the comparison is exact and ordinal.
    /// </summary>
    internal static LegacyFieldChoice? MatchChoice(
        IEnumerable<LegacyFieldChoice> choices,
        string value,
        bool nativeSelect) => nativeSelect && value.Trim().Length == 0
            ? null
            : choices.FirstOrDefault(choice => nativeSelect
                ? string.Equals(choice.Value.Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase)
                : choice.Value == value);

    /// <summary>
    /// Returns false for values without the "%list%" prefix, leaving them to the caller as ordinary
    /// assignments. An empty list clears the field's value and stores "[]" as its items.
    /// </summary>
    internal static bool Assign(XmlForm form, PascalExecutionContext context, string name, string value)
    {
        if (!value.StartsWith("%list%", StringComparison.Ordinal))
        {
            return false;
        }
        var field = form.Fields.SingleOrDefault(field =>
            field.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (field is null || !IsCombo(field) && field.Editor != "select")
        {
            throw new ApiException(
                422,
                "source_list_control",
                "Źródłowa lista wymaga pola typu select lub selectedit.");
        }
        var text = value[6..];
        if (text.Length == 0)
        {
            context.Values[field.Name] = "";
            context.HostValues["field:" + field.Name + ":Items"] = "[]";
            return true;
        }
        // The size limit is checked on the raw text before splitting; the 10,000-item limit is
        // checked after the trailing empty item is dropped.
        if (text.Length > 1_000_000)
        {
            throw new ApiException(
                422,
                "source_list_limit",
                "Źródłowa lista jest zbyt duża.");
        }
        // '|' and every line-ending form all separate items, so "a|b\r\nc\n" splits into a, b, c
        // and "". Only that final empty entry is removed.
        var items = text.Replace('|', '\n')
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n')
            .ToList();
        if (items[^1].Length == 0)
        {
            items.RemoveAt(items.Count - 1);
        }
        if (items.Count > 10_000)
        {
            throw new ApiException(
                422,
                "source_list_limit",
                "Źródłowa lista zawiera zbyt wiele pozycji.");
        }
        context.HostValues["field:" + field.Name + ":Items"] = JsonSerializer.Serialize(items);
        return true;
    }

    internal static IReadOnlyList<LegacyFieldChoice>? ClosedChoices(
        XmlForm form,
        PascalExecutionContext context,
        string name)
    {
        var field = form.Fields.SingleOrDefault(field =>
            field.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        // Only editor "select" yields choices; combo editors return null even when items are
        // stored. An item without '=' uses its whole text for both parts.
        return field is not null
            && field.Editor == "select"
            && context.HostValues.TryGetValue("field:" + field.Name + ":Items", out var encoded)
            ? JsonSerializer.Deserialize<string[]>(encoded)!
                .Select(item =>
                {
                    var separator = item.IndexOf('=');
                    return separator >= 0
                        ? new LegacyFieldChoice(item[..separator], item[(separator + 1)..], false)
                        : new LegacyFieldChoice(item, item, false);
                })
                .ToArray()
            : null;
    }

    internal static void SetCaret(PascalExecutionContext context, string name, object value)
    {
        // The value is read through an invariant decimal and truncated by the cast, so "3.7" gives
        // 3; negative results become 0.
        var position = (int)decimal.Parse(
            Convert.ToString(value, CultureInfo.InvariantCulture) ?? "",
            NumberStyles.Float,
            CultureInfo.InvariantCulture);
        if (position < 0)
        {
            position = 0;
        }
        var prefix = "field:" + name + ":";
        context.HostValues[prefix + "SelStart"] = position.ToString(CultureInfo.InvariantCulture);
        // SelStart keeps the requested position, while the native caret is clamped to the current
        // text length: position 10 on "abc" stores 10 and 3.
        context.HostValues["native:caret:" + name] = Math.Min(
            position,
            context.Values.GetValueOrDefault(name, "").Length)
            .ToString(CultureInfo.InvariantCulture);
        // The revision starts from 0 when missing and changes on every call, even for an unchanged
        // position. Checked arithmetic throws instead of wrapping.
        var revision = checked(
            long.Parse(
                context.HostValues.GetValueOrDefault(prefix + "SelStartRevision", "0"),
                CultureInfo.InvariantCulture)
            + 1);
        context.HostValues[prefix + "SelStartRevision"] =
            revision.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A null position is a no-op. Otherwise the field must exist and the position must lie in
    /// 0..length inclusive, else a 400 error. Only the native caret key is updated, not SelStart or
    /// its revision.
    /// </summary>
    internal static void ReceiveCaret(PascalExecutionContext context, string? field, int? position)
    {
        if (!position.HasValue)
        {
            return;
        }
        if (field is null || !context.Values.TryGetValue(field, out var text) || position < 0 || position > text.Length)
        {
            throw new ApiException(400, "source_caret", "Niepoprawna pozycja kursora pola.");
        }
        context.HostValues["native:caret:" + field] = position.Value.ToString(CultureInfo.InvariantCulture);
    }
}
