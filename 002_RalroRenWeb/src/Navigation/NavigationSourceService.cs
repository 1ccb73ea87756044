/*
 * Resolves a navigation menu item into the calendar or Gantt definition it contains, and stamps it
 * with a SHA-256 revision of the item's XML and its ancestor headers. It also builds the login and
 * date variables used to compile an item's filter text, and expands colon-delimited variables in
 * plain text. The SQL helpers scan filter text one character at a time and pass quoted literals
 * through untouched. They report whether the text refers to a table other than its own, and
 * rewrite bracketed comparisons, @parameters, colon tokens and #now_date#.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;

namespace RalroRen.Web.Navigation;

public sealed record GlobalShortcutRequest(string Key);

internal static class SourceCalendarNavigation
{
    /// <summary>
    /// The requested kind must be planner, cloud_planner or null; null picks planner when the item
    /// has one, otherwise cloud_planner. Exactly one child of the chosen kind must exist.
    /// </summary>
    internal static SourceCalendarOrigin Current(NavigationCatalog catalog, string module, string menu, string item, string? kind = null)
    {
        var menuElement = catalog.CurrentElement(module, menu, item);
        if (kind is not null and not "planner" and not "cloud_planner")
            throw SourceCalendarDefinition.Bad("Niepoprawny wybór kalendarza.");
        var definitions = menuElement.Elements().Where(node => node.Name.LocalName is "planner" or "cloud_planner").ToArray();
        kind ??= definitions.Any(node => node.Name.LocalName == "planner") ? "planner" : "cloud_planner";
        // Take(2) is enough to tell "exactly one" from "none" or "duplicates" without counting
        // every child.
        var kindDefinitions = definitions.Where(node => node.Name.LocalName == kind).Take(2).ToArray();
        if (kindDefinitions.Length != 1)
            throw new ApiException(422, "calendar_source", "Lista musi wskazywać jeden źródłowy kalendarz.");
        var selected = SourceCalendarDefinition.Read(kindDefinitions[0]);
        // Each ancestor is serialized from the root down, using only its name and attributes, so
        // sibling menu items never affect the revision but ancestor attribute changes do.
        var context = string.Join('\n', menuElement.Ancestors().Reverse().Select(parent => new XElement(parent.Name, parent.Attributes()).ToString(SaveOptions.DisableFormatting)));
        // The kind is hashed with the XML, so the planner and cloud_planner views of the same item
        // get different revisions.
        var revision = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(kind + "\n" + context + "\n" + menuElement.ToString(SaveOptions.DisableFormatting))));
        // Only kinds that occur exactly once become variants. With one planner and one
        // cloud_planner captioned "X", the variants are "X — plan klasyczny" and "X — kalendarz";
        // with a single definition, the caption stays bare.
        var variants = definitions.GroupBy(node => node.Name.LocalName)
            .Where(group => group.Count() == 1)
            .Select(group => new SourceCalendarVariant(group.Key, ((string?)group.First().Attribute("caption") ?? "Plany") +
                (definitions.Length > 1 ? group.Key == "planner" ? " — plan klasyczny" : " — kalendarz" : "")))
            .ToArray();
        return new SourceCalendarOrigin(NavigationCatalog.ReadCurrentItem(module, menu, menuElement), selected, revision) { Variants = variants };
    }
}

internal sealed record SourceGanttOrigin(NavigationItem Item, SourceGanttDefinition Definition, string Revision);

internal static class SourceGanttNavigation
{
    internal static SourceGanttOrigin Current(NavigationCatalog catalog, string module, string menu, string item)
    {
        var menuElement = catalog.CurrentElement(module, menu, item);
        // Like the calendar lookup, Take(2) separates a missing ganttchart from a duplicated one.
        var charts = menuElement.Elements("ganttchart").Take(2).ToArray();
        if (charts.Length != 1) throw SourceGanttDefinition.Bad("Pozycja menu musi zawierać dokładnie jeden ganttchart.");
        var definition = SourceGanttDefinition.Read(charts[0]);
        var context = string.Join('\n', menuElement.Ancestors().Reverse().Select(node => new XElement(node.Name, node.Attributes()).ToString(SaveOptions.DisableFormatting)));
        // The fixed "ganttchart" prefix keeps this hash apart from the calendar revisions of the
        // same item.
        var revision = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("ganttchart\n" + context + "\n" + menuElement.ToString(SaveOptions.DisableFormatting))));
        return new SourceGanttOrigin(NavigationCatalog.ReadCurrentItem(module, menu, menuElement), definition, revision);
    }
}

public sealed record StatisticsCatalogueReport(string Menu, string Id, string Caption, bool Supported, string? UnsupportedReason, bool DeveloperOnly);
public sealed record StatisticsCatalogueGroup(string Module, string Caption, IReadOnlyList<StatisticsCatalogueReport> Reports);

public static class NavigationSourceParameters
{
    internal static bool Known(string name) => Names.Contains(name);
    public static NavigationPredicatePlan Compile(NavigationItem item, string loginId, DateTime now, IReadOnlyList<string>? columns = null)
    {
        // Diagnostic binding lasts only for this compile call, because it is disposed when the
        // method returns.
        using var diagnostic = XmlDiagnosticContext.Bind(item.XmlSource);
        return Compile(item.Where, item.Table, loginId, now, columns);
    }
    /// <summary>Validates text without binding current execution values.</summary>
    public static void Validate(string source, string table) => Compile(source, table, 1L, new DateTime(2000, 1, 1), null);
    public static NavigationPredicatePlan Compile(string source, string table, string loginId, DateTime now, IReadOnlyList<string>? columns = null)
    {
        // NumberStyles.None accepts digits only, so "+5", " 5" and "-1" are all rejected.
        if (!long.TryParse(loginId, NumberStyles.None, CultureInfo.InvariantCulture, out var id)) throw NavigationPredicate.Unsupported();
        return Compile(source, table, id, now, columns);
    }

    public static NavigationPredicatePlan Compile(string source, string table, long loginId, DateTime now, IReadOnlyList<string>? columns = null)
    {
        if (loginId < 1) throw NavigationPredicate.Unsupported();
        var values = new Dictionary<string, object?>(StringComparer.Ordinal) { ["login_id"] = loginId, ["today_now"] = Unix(now) };
        // Each window starts at 00:01 and ends at 23:59 on the day that many days ahead, e.g.
        // 7days_start is midnight seven days from now.Date plus one minute.
        foreach (var (name, days) in new[] { ("today", 0), ("tomorrow", 1), ("7days", 7), ("31days", 31) })
        {
            var d = now.Date.AddDays(days);
            values[name + "_start"] = Unix(d.AddMinutes(1));
            values[name + "_end"] = Unix(d.AddHours(23).AddMinutes(59));
        }
        return NavigationPredicate.Compile(source, table, columns, values, true);
    }
    /// <summary>Expands only known catalogue variables in text.</summary>
    internal static string ExpandText(string text, IReadOnlyDictionary<string, object?> values) =>
        TextTokens.Replace(text, match =>
        {
            // A token fails if it is not one of the catalogue names or if the caller supplied no
            // value for it; a null value becomes an empty string.
            if (!Known(match.Groups["name"].Value) || !values.TryGetValue(match.Groups["name"].Value, out var value)) throw NavigationPredicate.Unsupported();
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        });

    /// <summary>
    /// The clock reading is treated as UTC whatever its Kind, so no time-zone offset is applied.
    /// </summary>
    private static long Unix(DateTime date) => new DateTimeOffset(DateTime.SpecifyKind(date, DateTimeKind.Utc)).ToUnixTimeSeconds();
    private static readonly HashSet<string> Names = new(StringComparer.Ordinal)
    { "today_start","today_end","today_now","tomorrow_start","tomorrow_end","7days_start","7days_end","31days_start","31days_end","login_id" };
    /// <summary>
    /// Matches tokens such as ":login_id:", capturing the name between the colons.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TextTokens = new(":(?<name>[A-Za-z0-9_]+):", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}

internal static class NavigationSqlText
{
    /// <summary>
    /// Returns true when an identifier other than the table name, ignoring case, is followed by
    /// optional whitespace and a dot. With table "t", "t.id = 1" gives false and "u.id = 1" gives
    /// true. Text over 16384 characters is never scanned and gives false.
    /// </summary>
    internal static bool NeedsJoinedContext(string source, string table)
    {
        if (source.Length > 16384) return false;
        for (var i = 0; i < source.Length;)
        {
            var c = source[i];
            if (c == '\'' || c == '"' || c == '`')
            {
                char quote = source[i++];
                // Inside a quote, a backslash skips the next character and a doubled quote stays
                // in the literal. An unterminated quote consumes the rest of the text.
                while (i < source.Length) { if (source[i] == '\\') i = Math.Min(source.Length, i + 2); else if (source[i++] == quote) { if (i >= source.Length || source[i] != quote) break; i++; } }
            }
            else if (char.IsAsciiLetter(c) || c == '_') { var start = i++; while (i < source.Length && (char.IsAsciiLetterOrDigit(source[i]) || source[i] == '_')) i++; var end = i; while (i < source.Length && char.IsWhiteSpace(source[i])) i++; if (i < source.Length && source[i] == '.' && !source.AsSpan(start, end - start).Equals(table.AsSpan(), StringComparison.OrdinalIgnoreCase)) return true; }
            else i++;
        }
        return false;
    }

    /// <summary>Rewrites named parameters, bracketed comparisons, colon tokens or #now_date#; leaves string content untouched.</summary>
    internal static string Rewrite(string source, Func<string, string>? parameter = null, bool comparisons = false, Func<string, string>? sourceToken = null, bool sourceDates = false)
    {
        // Output is built in one pass and never rescanned, so replacement text, including the
        // ':now_date:' inserted below, is not rewritten again.
        var output = new StringBuilder(source.Length);
        for (var i = 0; i < source.Length;)
        {
            var c = source[i];
            if (c == '\'' || c == '"' || c == '`')
            {
                var start = i; char quote = source[i++];
                while (i < source.Length)
                {
                    // Quoted spans are skipped with the same escape rules as the scan above and
                    // then copied verbatim, so markers inside literals stay unchanged.
                    if (source[i] == '\\') i = Math.Min(source.Length, i + 2);
                    else if (source[i++] == quote) { if (i >= source.Length || source[i] != quote) break; i++; }
                }
                output.Append(source, start, i - start);
                continue;
            }
            // The match ignores case, so "#NOW_DATE#" is replaced too; i += 10 skips exactly the
            // marker's length.
            if (sourceDates && source.AsSpan(i).StartsWith("#now_date#".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                output.Append("':now_date:'");
                i += 10;
                continue;
            }
            if (comparisons && i + 1 < source.Length && (source.AsSpan(i, 2).SequenceEqual("[[".AsSpan()) || source.AsSpan(i, 2).SequenceEqual("]]".AsSpan())))
            {
                // "[[]]" is checked before the pairs so it becomes "<>" rather than "<" followed
                // by ">".
                if (source[i] == '[' && i + 3 < source.Length && source.AsSpan(i, 4).SequenceEqual("[[]]".AsSpan())) { output.Append("<>"); i += 4; continue; }
                output.Append(source[i] == '[' ? '<' : '>');
                i += 2;
                continue;
            }
            // A bare '@' with no name after it is still passed to the callback as "@".
            if (parameter is not null && source[i] == '@')
            {
                var start = i++;
                while (i < source.Length && char.IsAsciiLetterOrDigit(source[i]) || i < source.Length && source[i] == '_') i++;
                output.Append(parameter(source[start..i]));
                continue;
            }
            // A colon without a closing colon after its name, as in "a:b c", falls through and is
            // copied as-is.
            if (sourceToken is not null && source[i] == ':')
            {
                var end = i + 1;
                while (end < source.Length && (char.IsAsciiLetterOrDigit(source[end]) || source[end] == '_')) end++;
                // The callback receives the token with both colons, e.g. ":today_start:".
                if (end > i + 1 && end < source.Length && source[end] == ':') { output.Append(sourceToken(source[i..(end + 1)])); i = end + 1; continue; }
            }
            output.Append(source[i++]);
        }
        return output.ToString();
    }
}
