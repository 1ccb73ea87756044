/*
 * Extracts, resolves and substitutes calendar template tokens, and turns a calendar source
 * definition into bound read queries. Tokens written as :name: or #name# are validated by Fields,
 * looked up in a row's values by Value with optional table-prefix matching, and replaced by
 * Render. Events builds the event query from the mapped columns plus the template fields, reusing
 * SELECT aliases from GetFields as column expressions. Range binds that query and appends a
 * date-overlap filter, ordering and a page limit. Text and DateValue convert values between stored
 * and DateTime forms.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

/// <summary>
/// Field is the event-side column that Events adds to its physical and required columns; Template
/// and Where drive the separate query built by Resources.
/// </summary>
internal sealed record SourceCalendarResource(string Table, string Field, string Template, string Caption, string Where);

internal static class SourceCalendarTemplate
{
    /// <summary>
    /// Both alternatives share the group "name", so one lookup serves either syntax; names may
    /// contain dots, such as table.column.
    /// </summary>
    private static readonly Regex Token = new(@":(?<name>[A-Za-z_][A-Za-z0-9_.]*):|#(?<name>[A-Za-z_][A-Za-z0-9_.]*)#", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    internal static IReadOnlyList<string> Fields(string template)
    {
        if (template.Length > 4000) throw SourceCalendarDefinition.Bad("Szablon opisu kalendarza przekracza 4000 znaków.");
        // Names are deduplicated case-insensitively, so :Title: and #title# count as one field.
        var fields = Token.Matches(template).Select(match => match.Groups["name"].Value).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Each name must also pass SourceCalendarDefinition.Reference, and at most 64 distinct
        // names are allowed.
        if (fields.Length > 64 || fields.Any(field => !SourceCalendarDefinition.Reference(field))) throw SourceCalendarDefinition.Bad("Niepoprawne pola szablonu kalendarza (maksymalnie 64).");
        return fields;
    }
    internal static string Value(IReadOnlyDictionary<string, string> values, string name, string table = "")
    {
        // The candidate order sets the priority. With table "ev": "ev.x" tries "ev.x" then "x";
        // "u.x" tries only "u.x"; "x" tries "x" then "ev.x". With no table, only the name itself
        // is tried.
        var candidates = table.Length == 0 ? new[] { name } : name.StartsWith(table + ".", StringComparison.OrdinalIgnoreCase) ? new[] { name, name[(table.Length + 1)..] } : name.Contains('.') ? new[] { name } : new[] { name, table + "." + name };
        foreach (var candidate in candidates)
        foreach (var pair in values)
            if (pair.Key.Equals(candidate, StringComparison.OrdinalIgnoreCase)) return pair.Value ?? "";
        // An unknown token resolves to an empty string rather than failing.
        return "";
    }
    internal static string Render(string template, IReadOnlyDictionary<string, string> values, string table = "")
    {
        // Called only for validation: an oversized or invalid template throws before any
        // substitution happens; the returned list is discarded.
        Fields(template);
        return Token.Replace(template, match => Value(values, match.Groups["name"].Value, table));
    }
}

internal static class SourceCalendarQuery
{
    /// <summary>
    /// Dates are written in invariant microsecond format. An invalid or zero MySqlDateTime throws,
    /// and any other value goes through SqlTextValue.
    /// </summary>
    internal static string Text(object? value)
    {
        return value switch
        {
            DateTime date => date.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture),
            MySqlConnector.MySqlDateTime date when date.IsValidDateTime => date.GetDateTime().ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture),
            MySqlConnector.MySqlDateTime => throw SourceCalendarDefinition.Bad("Źródłowa data kalendarza jest niepoprawna lub zerowa."),
            _ => Database.SqlTextValue.Value(value, "wartość tekstowa SQL", "database_text_encoding")
        };
    }
    internal static SourceReadTableQuery Events(SourceCalendarDefinition source, IEnumerable<string>? physicalColumns = null, IEnumerable<string>? additionalFields = null)
    {
        // These keys make up the query plan handed to SourceReadTableQuery.Create.
        var values = new Dictionary<string, string>() { ["table"] = source.Table, ["where"] = source.Where, ["getfields"] = source.GetFields };
        var extras = Aliases(source.GetFields);
        // Physical columns never receive an alias expression, even when GetFields aliases a name
        // the same way. The status and resource columns are added only when they are mapped, and
        // empty names are dropped.
        var physical = new[] { source.IdField, source.StartField, source.EndField, source.TitleField, source.DescriptionField }.Concat(source.StatusField.Length > 0 ? [source.StatusField] : Array.Empty<string>()).Concat(source.Resource is { } physicalResource ? [physicalResource.Field] : Array.Empty<string>()).Concat(physicalColumns ?? Array.Empty<string>()).Where(name => name.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Distinct keeps the first occurrence, so column indexes follow the mapping order, then
        // additional fields, then template fields.
        var required = new[] { source.IdField, source.StartField, source.EndField, source.TitleField, source.DescriptionField }.Concat(source.StatusField.Length > 0 ? [source.StatusField] : Array.Empty<string>())
            .Concat(source.Resource is { } resource ? [resource.Field] : Array.Empty<string>()).Concat(additionalFields ?? Array.Empty<string>()).Concat(SourceCalendarTemplate.Fields(source.NameTemplate))
            .Where(name => name.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // For example, GetFields "CONCAT(a,b) AS full" with the template token :full: yields a
        // column "full" whose sql entry is "CONCAT(a,b)".
        var columns = required.Select((name, index) => Column(name, index, physical.Contains(name) ? null : extras.GetValueOrDefault(name))).ToArray();
        if (Regex.IsMatch(source.GetFields, @"\bdk_users\s*\.", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            // Kind cloud_planner always joins on add_id_users; every other kind needs OwnerField.
            var owner = source.Kind == "cloud_planner" ? "add_id_users" : source.OwnerField;
            if (owner.Length == 0) throw SourceCalendarDefinition.Bad("Pola dk_users kalendarza wymagają mapowania idopiekun.");
            var left = owner.Contains('.') ? owner : source.Table + "." + owner;
            // With table "tasks" and owner "opiekun" this gives
            // "dk_users#dk_users.id=tasks.opiekun".
            values["leftjoin"] = $"dk_users#dk_users.id={left}";
        }
        return SourceReadTableQuery.Create(values, columns, true);
    }
    internal static SourceReadTableQuery Resources(SourceCalendarDefinition source)
    {
        var resource = source.Resource ?? throw SourceCalendarDefinition.Bad("Kalendarz nie ma źródła zasobów.");
        // The resource id always comes first, at index 0, followed by the template fields.
        var required = new[] { "id" }.Concat(SourceCalendarTemplate.Fields(resource.Template)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return SourceReadTableQuery.Create(new Dictionary<string, string>() { ["table"] = resource.Table, ["where"] = resource.Where }, required.Select((name, index) => Column(name, index, null)).ToArray());
    }
    /// <summary>
    /// The column id is "calendar/" plus the index; the sql entry is present only when an
    /// expression is given.
    /// </summary>
    private static LegacyFormShowTableColumn Column(string name, int index, string? expression) =>
        new("calendar/" + index, name, name, index, "text", "text", expression is null ? new Dictionary<string, string>() : new Dictionary<string, string>() { ["sql"] = expression });
    private static Dictionary<string, string> Aliases(string fields)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in SourceReadTableQuery.SplitProjection(fields))
        {
            // Only a trailing AS with a bare identifier matches; the text before AS, trimmed,
            // becomes the expression, and TryAdd keeps the first duplicate alias.
            var match = Regex.Match(field, @"\s+AS\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (match.Success) result.TryAdd(match.Groups["name"].Value, field[..match.Index].Trim());
        }
        return result;
    }

    internal static SourceSqlBoundCommand Range(SourceCalendarDefinition source, SourceReadTableQuery query, PascalExecutionContext context, DateTime from, DateTime to, SourceCalendarDateStorage storage, int offset = 0, int pageSize = 200, SourceCalendarDateStorage? endStorage = null)
    {
        // The range must be non-empty and at most 367 days, with offset from 0 to 1,000,000 and
        // page size from 1 to 500.
        if (to <= from || to - from > TimeSpan.FromDays(367) || from.Year < 1 || to.Year > 9998 || offset < 0 || offset > 1_000_000 || pageSize is < 1 or > 500) throw SourceCalendarDefinition.Bad("Wybierz poprawny zakres kalendarza do 367 dni i stronę do 500 pozycji.");
        if (query.Table != source.Table) throw SourceCalendarDefinition.Bad("Plan zapytania należy do innego źródła kalendarza.");
        // For Unix storage the value's Kind is forced to UTC before conversion, so 1970-01-02
        // 00:00 becomes 86400 seconds whatever its original Kind.
        object Date(DateTime value, SourceCalendarDateStorage kind) => kind == SourceCalendarDateStorage.Unix ? new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc)).ToUnixTimeSeconds() : value;
        // Unqualified names get the source table prefix, and each part is backtick-quoted: "start"
        // on table "ev" becomes `ev`.`start`.
        string Reference(string name) => string.Join('.', (name.Contains('.') ? name : source.Table + "." + name).Split('.').Select(part => "`" + part + "`"));
        var bound = query.Bind(context.RecordId, context, null);
        // @calendarFrom is compared with EndField, so it uses endStorage when that is given;
        // @calendarTo is compared with StartField and uses storage. The limit is one more than the
        // page size.
        var parameters = bound.Parameters.Concat([
            ("@calendarFrom", Date(from, endStorage ?? storage)), ("@calendarTo", Date(to, storage)), ("@calendarLimit", (object)(pageSize + 1)), ("@calendarOffset", (object)offset)]).ToArray();
        // The appended ORDER BY and LIMIT would clash with any such clause already at the top
        // level of the bound SQL.
        if (SourceReadTableQuery.TopLevel(bound.Sql).Any(word => word.Item1 is "LIMIT" or "ORDER" or "GROUP" or "HAVING")) throw SourceCalendarDefinition.Bad("Zapytanie kalendarza ma już klauzulę grupowania, sortowania lub stronicowania poza projekcją.");
        // Overlap test: for the range Jan 1 to Jan 8, an event ending exactly at Jan 1 00:00 is
        // included, and one starting at Jan 8 00:00 is excluded. Ordering by start, then id, keeps
        // the offset paging stable.
        var sql = SourceReadTableQuery.AddWhere(bound.Sql, $"{Reference(source.StartField)}<@calendarTo AND {Reference(source.EndField)}>=@calendarFrom") +
                  $" ORDER BY {Reference(source.StartField)},{Reference(source.IdField)} LIMIT @calendarLimit OFFSET @calendarOffset";
        return new(sql, parameters);
    }
    internal static DateTime? DateValue(string value, SourceCalendarDateStorage storage)
    {
        // A blank value means no date, not an error.
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (storage == SourceCalendarDateStorage.Unix)
        {
            if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds)) throw SourceCalendarDefinition.Bad("Niepoprawna liczba sekund w polu daty kalendarza.");
            // Seconds outside DateTimeOffset's range are reported as a calendar error; the result
            // has Kind Utc.
            try { return DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime; } catch (ArgumentOutOfRangeException) { throw SourceCalendarDefinition.Bad("Data kalendarza jest poza obsługiwanym zakresem."); }
        }
        // DateTimeStyles.None leaves Kind Unspecified. The F pattern accepts zero to six
        // fractional digits.
        if (!DateTime.TryParseExact(value, ["yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFF"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) throw SourceCalendarDefinition.Bad("Niepoprawna data kalendarza; oczekiwano RRRR-MM-DD i opcjonalnie czasu.");
        return date;
    }
}
