/*
 * Turns a `ganttchart` XML element into an immutable Gantt definition and serves it at request
 * time. `Read` checks the element's attributes and builds two read queries: one for events and one
 * for the resource list. It also reads a main and a child form template, hashes the element into a
 * fingerprint and gathers `if` conditions from the element and its ancestors. `BindEvents` then
 * binds the event query to a time window, and `ResourceTitle` builds row labels from the resource
 * query's results. Every validation failure is raised through `Bad` as an `ApiException` with
 * status 422.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;
namespace RalroRen.Web.Navigation
{
    internal sealed record SourceGanttDefinition(
        string Table, string StartField, string EndField, string EventTemplate,
        string ResourceTable, string RelationField, string ResourceId,
        IReadOnlyList<string> ResourceTitles, string ResourceCaption, bool ForceGantt, int MinutesPerSlot,
        IReadOnlyList<int> TimelineDays,
        SourceReadTableQuery EventQuery, SourceReadTableQuery ResourceQuery, SourceGanttFormTemplate Form,
        SourceGanttFormTemplate ChildForm, string Fingerprint)
    {
        /// <summary>
        /// Ordered from the outermost ancestor down to the element itself, with repeated name/value
        /// pairs dropped.
        /// </summary>
        internal IReadOnlyList<NavigationCondition> Conditions { get; init; } = [];
        internal static SourceGanttDefinition Read(XElement source)
        {
            if (source.Name.LocalName != "ganttchart")
                       throw Bad("Oczekiwano elementu ganttchart.");
                   // Attribute lookups below use exact names, so a case variant such as `Table`
                   // next to `table` would otherwise be silently ignored.
                   if (source.Attributes().GroupBy(a => a.Name.LocalName, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
                       throw Bad("Powtórzony atrybut różniący się wielkością liter.");
                   string Attr(string name, string fallback = "") => (string?)source.Attribute(name) ?? fallback;
                   // Trims the value before validating it; the fallback applies only when the
                   // attribute is absent, which is why `items_rel_id` defaults to `id`.
                   string Name(string name, string fallback = "") { var s = Attr(name, fallback).Trim(); if (!FormCatalog.ValidIdentifier(s)) throw Bad($"Atrybut {name} wymaga prostej nazwy tabeli lub pola."); return s; }
                   string table = Name("table"), resourceTable = Name("items_table"), start = Name("date_from_name"), end = Name("date_to_name");
                   if (start.Equals(end, StringComparison.OrdinalIgnoreCase)) throw Bad("date_from_name i date_to_name muszą wskazywać różne pola.");
                   string relation = Name("relation"), resourceId = Name("items_rel_id", "id"), caption = Attr("items_label_text", "Zasób");
                   if (caption.Length > 200 || caption.Any(char.IsControl)) throw Bad("items_label_text przekracza limit podpisu zasobów.");
                   string eventTemplate = Attr("event_title");
                   // Called only for its checks on the template; the result is not kept.
                   SourceCalendarTemplate.Fields(eventTemplate);
                   var titles = Attr("items_rel_title").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                   if (titles.Length is 0 or > 64 || titles.Any(name => !SourceCalendarDefinition.Reference(name))) throw Bad("items_rel_title wymaga od 1 do 64 nazw pól rozdzielonych średnikami.");
                   // A semicolon list in `minschedule` is not parsed; it falls back to the
                   // 30-minute default.
                   string rawMinutes = Attr("minschedule", "30").Trim(); if (rawMinutes.Contains(';')) rawMinutes = "30";
                   if (!int.TryParse(rawMinutes, NumberStyles.Integer, CultureInfo.InvariantCulture, out int minutes) || minutes is < 5 or > 1440) throw Bad("minschedule wymaga od 5 do 1440 minut.");
                   // A single value above 365 without a semicolon is replaced by the default list;
                   // for example, `400` becomes `1;3;7;365`.
                   string rawTimelines = Attr("timelines", "1;3;7;365").Trim(); if (!rawTimelines.Contains(';') && int.TryParse(rawTimelines, out int legacyDay) && legacyDay > 365) rawTimelines = "1;3;7;365";
                   // Unparseable or out-of-range entries map to 0 and are filtered out, and later
                   // duplicates are removed; for example, `7;abc;7;500;30` yields `[7, 30]`.
                   var days = rawTimelines.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(value => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int day) ? day : 0).Where(day => day is >= 1 and <= 365).Distinct().ToArray();
                   // Re-raises query construction errors as 422 with the attribute name as prefix;
                   // no display columns are passed.
                   static SourceReadTableQuery Query(string name, string query, string primary)
                   { try { return SourceReadTableQuery.Create(new Dictionary<string, string> { ["table"] = primary, ["query"] = query }, Array.Empty<LegacyFormShowTableColumn>()); } catch (ApiException db) { throw Bad($"{name}: {db.Message}"); } }
                   if (days.Length is 0 or > 32) throw Bad("timelines wymaga od 1 do 32 różnych okresów po 1–365 dni.");
                   var events = source.Elements("events_sql").ToArray(); if (events.Length != 1) throw Bad("Wymagane jest dokładnie jedno events_sql.");
                   string eventSql = events[0].Value.Trim(); if (eventSql.Length is 0 or > 65536) throw Bad("events_sql jest pusty albo przekracza 65536 znaków.");
                   // Renames the range placeholders to the keys that `BindEvents` supplies when
                   // binding.
                   eventSql = eventSql.Replace(":date_from_name:", ":gantt_range_start:", StringComparison.Ordinal).Replace(":date_to_name:", ":gantt_range_end:", StringComparison.Ordinal);
                   string rawResourceSql = Attr("items_rel_listsql").Trim(); if (rawResourceSql.Length is 0 or > 65536) throw Bad("items_rel_listsql jest pusty albo przekracza 65536 znaków.");
                   var eventQuery = Query("events_sql", eventSql, table); var resourceQuery = Query("items_rel_listsql", rawResourceSql, resourceTable);
                   // The main form is tied to the event table, while the child form below gets no
                   // table and the `true` flag.
                   var form = SourceGanttFormTemplate.Read(source, "new_event_fields", table, false);
                   var childForm = SourceGanttFormTemplate.Read(source, "new_event_fields_pr", null, true);
                   // The fingerprint is a hex SHA-256 of the element serialized without
                   // indentation. `force_gantt` is true only when it parses as the integer 1.
                   return new(table, start, end, eventTemplate, resourceTable, relation, resourceId, Array.AsReadOnly(titles), caption, int.TryParse(Attr("force_gantt"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int force) && force == 1, minutes, Array.AsReadOnly(days), eventQuery, resourceQuery, form, childForm, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source.ToString(SaveOptions.DisableFormatting))))) { Conditions = source.AncestorsAndSelf().Reverse().SelectMany(node => node.Attributes().Where(attribute => attribute.Name.LocalName.StartsWith("if", StringComparison.Ordinal))).Select(attribute => new NavigationCondition(attribute.Name.LocalName, attribute.Value)).Distinct().ToArray() };
        }
        /// <summary>
        /// Requires a non-empty window of at most 367 days within the year bounds. Both ends are
        /// passed as invariant `yyyy-MM-dd HH:mm:ss.ffffff` strings, with record id `0` and mode
        /// `List`.
        /// </summary>
        internal RalroRen.Web.Forms.SourceSqlBoundCommand BindEvents(DateTime from, DateTime to, PascalLoginIdentity? identity = null)
        { if (to <= from || to - from > TimeSpan.FromDays(367) || from.Year < 1 || to.Year > 9998) throw Bad("Niepoprawny zakres czasu Gantta (maksymalnie 367 dni)."); return EventQuery.Bind("0", new PascalExecutionContext(new Dictionary<string, string>{["gantt_range_start"]=from.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture),["gantt_range_end"]=to.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture)},"0",Table,"List"){LoginIdentity=identity}); }
        /// <summary>
        /// Each title is looked up as written, then without the resource-table prefix, and missing
        /// values are skipped. With `ResourceTable` `res`, titles `res.name;code` and the row
        /// `{name:A, code:B}`, the result is `A | B`.
        /// </summary>
        internal string ResourceTitle(IReadOnlyDictionary<string,string> row) => string.Join(" | ", ResourceTitles.Select(name=>row.TryGetValue(name,out var value)?value:row.GetValueOrDefault(ResourceOutput(name))).Where(value=>value is not null).Select(value=>value!.Trim())).Trim().TrimEnd('|').TrimEnd();
        /// <summary>
        /// Strips the prefix case-insensitively; with `ResourceTable` `res`, `RES.name` becomes
        /// `name`, and any other field is returned unchanged.
        /// </summary>
        internal string ResourceOutput(string field) => field.StartsWith($"{ResourceTable}.", StringComparison.OrdinalIgnoreCase) ? field[(ResourceTable.Length + 1)..] : field;
        /// <summary>
        /// Every definition error uses status 422 and the code `gantt_source`.
        /// </summary>
        internal static ApiException Bad(string message) => new(422, "gantt_source", message);
    }
    /// <summary>
    /// Pairs an option's raw attribute map with its display caption.
    /// </summary>
    internal sealed record SourceGanttFormOption(IReadOnlyDictionary<string,string> Attributes, string Caption);
}
