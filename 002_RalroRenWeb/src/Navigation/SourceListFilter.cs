/*
 * Turns a list's XML-style query attributes into a read query and then binds that query to request
 * values. Panel and NativeRows first try a flat-navigation read or a raw identity projection, and
 * otherwise fall back to Create. Create keeps only the left joins the predicate needs, then
 * rejects any placeholder it cannot name. Bind supplies values for those placeholders from the
 * user, the clock, permissions and framework-owned host controls. A query is meant to pass through
 * Create, Panel or NativeRows before Bind, because only those checks limit which placeholders can
 * reach binding.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;
namespace RalroRen.Web.Navigation;
/// <summary>Maps reviewed Panel filters to indexed range parameters and rejects unrelated conditions.</summary>
public static class SourceListFilter
{
    public static SourceReadTableQuery Create(XElement query) => Create(query, null);
    /// <summary>
    /// ownerColumn becomes the "filter/id" column; nativeIdentity, when given, adds a row-key
    /// column and also counts as SQL text for deciding which joins are needed.
    /// </summary>
    private static SourceReadTableQuery Create(
        XElement query, IReadOnlySet<string>? hostParameters, string? nativeIdentity = null,
        string ownerColumn = "id")
    {
        // A missing or invalid table name throws before any SQL is built.
        var table = (string?)query.Attribute("table") ?? "";
        if (!FormCatalog.ValidIdentifier(table)) { throw SourceSummarySql.Bad(null); }
        var predicate = NavigationSqlText.Rewrite((string?)query.Attribute("where") ?? "", null);
        var tables = new Dictionary<string, string> { ["table"] = table, ["where"] = predicate };
        // Only leftjoin or dynamicleftjoin attributes, with optional digits, of the form "source
        // alias#on" are kept. The alias is the last space-separated word before '#', and
        // attributes without '#' are dropped.
        var joins = query.Attributes()
            .Where(a => Regex.IsMatch(a.Name.LocalName, @"^(?:dynamic)?leftjoin[0-9]*$"))
            .Select(a => new { Key = a.Name.LocalName, Value = a.Value, Parts = a.Value.Split('#', 2) })
            .Where(a => a.Parts.Length == 2)
            .Select(a => new { a.Key, a.Value, On = a.Parts[1], Alias = a.Parts[0].Split(' ', StringSplitOptions.RemoveEmptyEntries).Last() })
            .ToArray();
        var sql = predicate + " " + (nativeIdentity ?? "");
        // Each pass adds any join whose alias appears as "alias." in the collected SQL, then
        // appends that join's ON text so joins it depends on can follow. With predicate "f.x = 1",
        // leftjoin1 "klient k#k.id = t.kid" and leftjoin2 "firma f#f.id = k.fid", pass one adds f
        // and pass two adds k. Joins that are never referenced stay out of the query.
        for (var pass = joins.Length; pass > 0; pass--)
        {
            var before = tables.Count;
            foreach (var join in joins.Where(j => !tables.ContainsKey(j.Key) &&
                                                  Regex.IsMatch(sql, @"\b" + Regex.Escape(j.Alias) + @"\.")))
            { tables.Add(join.Key, join.Value); sql += " " + join.On; }
            // Stops early once a pass adds nothing. The loop runs at most as many passes as there
            // are joins.
            if (tables.Count == before) { break; }
        }
        var columns = new List<LegacyFormShowTableColumn>
        {
            new("filter/id", ownerColumn, "ID", 0, "int", "int", new Dictionary<string,string>())
        };
        if (nativeIdentity is not null)
        {
            columns.Add(new("filter/native-key", "__g5_native_row_key", "", 1, "varchar", "",
                new Dictionary<string,string> { ["sql"] = nativeIdentity }));
        }
        var bound = SourceReadTableQuery.Create(tables, columns);
        // Every placeholder in the final SQL must be one the binder or caller can fill. %idu% and
        // %idod% always pass. Other names pass if they are oddzial_id or now_date, are known
        // source parameters, are permission names, or are in hostParameters, where they are
        // matched with their original case.
        foreach (Match match in Regex.Matches(bound.Sql, @"\$?:[A-Za-z_][A-Za-z0-9_.]*:|%idu%|%idod%",
                     RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            var builtIn = !match.Value.Equals("%idu%", StringComparison.OrdinalIgnoreCase) &&
                          !match.Value.Equals("%idod%", StringComparison.OrdinalIgnoreCase);
            if (builtIn && match.Value.Trim('$', ':').ToLowerInvariant() is not ("oddzial_id" or "now_date") &&
                !NavigationSourceParameters.Known(match.Value.Trim('$', ':').ToLowerInvariant()) &&
                !PermissionParameter(match.Value.Trim('$', ':')) &&
                (hostParameters is null || !hostParameters.Contains(match.Value.Trim('$', ':'))))
            { throw SourceSummarySql.Bad(null); }
        }
        return bound;
    }
    public static SourceReadTableQuery Panel(IReadOnlyDictionary<string, string> attributes, string predicate,
        IReadOnlySet<string>? hostParameters = null)
        => Panel(attributes, predicate, hostParameters, null);
    /// <summary>
    /// physical, when given, is used to resolve the raw projection's schema before filtering. The
    /// legacy attribute path ignores it.
    /// </summary>
    internal static SourceReadTableQuery Panel(IReadOnlyDictionary<string, string> attributes,
        string predicate, IReadOnlySet<string>? hostParameters,
        IReadOnlyList<string>? physical, string ownerColumn = "id")
    {
        // A flat-navigation request takes precedence over both the raw projection and the legacy
        // path.
        if (SourceFlatNavigation.Requested(attributes)) { return SourceFlatNavigation.Read(attributes).Membership(predicate); }
        // Joined native Panels compose their root key, left joins, and branch ownership
        // as one immutable read view. Keep the legacy attribute path as the
        // fallback for customers that have no native key metadata.
        if ((attributes.GetValueOrDefault("query", "")).Length > 0 &&
            SourceListIdentity.Read(attributes["table"], attributes) is { RawProjection: { } raw })
        {
            return (physical is null ? raw : raw.ResolveSchema(physical)).Filter(predicate);
        }
        // Every attribute is copied, and the caller's predicate replaces any stored where clause.
        var query = new XElement("query", attributes.Select(pair => new XAttribute(pair.Key, pair.Value)));
        query.SetAttributeValue("where", predicate);
        return Create(query, hostParameters, null, ownerColumn);
    }
    internal static SourceReadTableQuery NativeRows(
        IReadOnlyDictionary<string, string> attributes, string predicate,
        IReadOnlySet<string>? hostParameters = null, IReadOnlyList<string>? physical = null,
        string ownerColumn = "id")
    {
        // Unlike Panel, a row identity is mandatory here; without one the call fails with status
        // 422.
        var identity = SourceListIdentity.Read(attributes["table"], attributes) ??
                       throw new ApiException(422, "list_identity_definition",
                           "Brak niestandardowego klucza wiersza.");
        if (identity.RawProjection is { } raw)
        {
            return (physical is null ? raw : raw.ResolveSchema(physical)).Filter(predicate);
        }
        var query = new XElement("query", attributes.Select(pair => new XAttribute(pair.Key, pair.Value)));
        query.SetAttributeValue("where", predicate);
        // Passing the identity expression adds the native-key column and lets aliases used only in
        // that expression pull in their joins.
        return Create(query, hostParameters, identity.Expression, ownerColumn);
    }
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this accepts login_status, or any valid identifier
    /// starting with opc_.
    /// </summary>
    private static bool PermissionParameter(string name)
        => name.Equals("login_status", StringComparison.OrdinalIgnoreCase) ||
           name.StartsWith("opc_", StringComparison.OrdinalIgnoreCase) &&
           FormCatalog.ValidIdentifier(name);
    public static SourceSqlBoundCommand Bind(SourceReadTableQuery query, string user, DateTime now,
        NavigationPermissionContext? permissions = null, IReadOnlyDictionary<string, object>? hostParameters = null)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["login_id"] = user, ["now_date"] = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
        };
        // Only permission placeholders need work here. Other names are filled from the values
        // dictionary or left to query.Bind.
        foreach (Match match in Regex.Matches(query.Sql, @"\$?:[A-Za-z_][A-Za-z0-9_]*:"))
        {
            var name = match.Value.Trim('$', ':');
            if (!PermissionParameter(name)) { continue; }
            // Any permission placeholder requires a logged-in context, so a query using one fails
            // for anonymous callers instead of binding a default.
            if (permissions?.LoggedIn != true) { throw NavigationPredicate.Unsupported($"Filtr wymaga bieżących uprawnień użytkownika: {name}."); }
            if (name.Equals("login_status", StringComparison.OrdinalIgnoreCase))
            {
                var status = permissions.UserStatus?.ToString(CultureInfo.InvariantCulture) ??
                             throw NavigationPredicate.Unsupported("Brak bieżącej roli użytkownika.");
                values[name] = status;
            }
            else if (permissions.UserOptions?.TryGetValue(name, out var option) == true && option is "0" or "1")
            {
                // users.opcN belong to the acting user, not to whichever rows the Panel lists.
                // Bind the current HTTP/session user's confirmed boolean and never infer a
                // missing option from another user or an employee-branch column.
                values[name] = option;
            }
            else { throw NavigationPredicate.Unsupported($"Nie można potwierdzić źródłowej opcji użytkownika: {name}."); }
        }
        if (hostParameters is not null)
        {
            foreach (var entry in hostParameters)
            {
                // Only framework-owned _g5_panel controls are accepted. Do not let an
                // unknown/stale page state become SQL values.
                if (!entry.Key.StartsWith("_g5_panel", StringComparison.Ordinal) ||
                    !FormCatalog.ValidIdentifier(entry.Key)) { throw NavigationPredicate.Unsupported(); }
                // Host values are converted with the invariant culture, and a null value becomes
                // an empty string.
                values[entry.Key] = Convert.ToString(entry.Value, CultureInfo.InvariantCulture) ?? "";
            }
        }
        // Store day instants as UTC calendar midnights.
        foreach (var (name, days) in new[]
        {
            ("today", 0), ("tomorrow", 1), ("7days", 7), ("31days", 31)
        })
        {
            // now.Date is relabelled as UTC without shifting the clock value. Each window runs
            // from 00:01 to 23:59 of the day that is days after now's date. For "7days", _end is
            // always _start + 86280 seconds (23 h 58 min).
            var start = DateTime.SpecifyKind(now.Date.AddDays(days), DateTimeKind.Utc);
            values[name + "_start"] = new DateTimeOffset(start.AddMinutes(1)).ToUnixTimeSeconds()
                .ToString(CultureInfo.InvariantCulture);
            values[name + "_end"] = new DateTimeOffset(start.AddHours(23).AddMinutes(59)).ToUnixTimeSeconds()
                .ToString(CultureInfo.InvariantCulture);
        }
        // today_now likewise treats the caller's now as UTC rather than converting it.
        values["today_now"] = new DateTimeOffset(DateTime.SpecifyKind(now, DateTimeKind.Utc))
            .ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        // The login identity carries the user and, when permissions exist, their branch id. The
        // returned command is whatever query.Bind produces from the collected values.
        var view = query.Bind("1", new PascalExecutionContext(values, "1", query.Table, "filter")
            { LoginIdentity = new PascalLoginIdentity(user, permissions?.BranchId) });
        return view;
    }
}
