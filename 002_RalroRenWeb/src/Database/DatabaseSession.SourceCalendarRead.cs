/*
 * Reads one page of calendar events from a business table through a MySQL-family connection. The
 * request is checked and authorized first, which yields the physical column mapping, the date
 * storage kinds and a base range query. Optional search, status, resource and owner filters are
 * then ANDed onto that query before row-level restriction is applied. Rows are turned into events,
 * up to 200 resource choices are loaded if asked for, and the source revision is checked again.
 * Status captions and per-event rule values are attached last.
 */
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using FirebirdSql.Data.FirebirdClient;
using MySqlConnector;

using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    internal async Task<SourceCalendarPage> SourceCalendarAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info, Func<SourceCalendarOrigin> current, SourceCalendarRead request, CancellationToken token)
        {
            // The page size is checked before authorization or any query, so an out-of-range limit
            // fails without touching the database.
            if (request.Limit is < 1 or > 200)
                throw SourceCalendarDefinition.Bad("Strona kalendarza musi zawierać od 1 do 200 pozycji.");
            var access = await AuthorizeSourceCalendarAsync(
                c,
                tx,
                info,
                current,
                request.Scope,
                request.Fingerprint,
                token,
                null);
            var origin = access.Origin;
            var source = origin.Calendar;
            var identity = access.Identity;
            // These local functions map a logical field to its physical column and to its date
            // storage kind, both from the authorization result.
            string column(string field) => access.Physical(field);
            SourceCalendarDateStorage storage(string field) => access.Storage(field);
            var idColumn = column(source.IdField);
            var start = column(source.StartField);
            var end = column(source.EndField);
            var sourceStorage = storage(start);
            var endStorage = storage(end);
            var physicalQuery = access.Query;
            var state = access.State;
            var query = SourceCalendarQuery.Range(source, physicalQuery, state, request.From, request.To, sourceStorage, request.Offset, request.Limit, endStorage);
            var filters = new List<string>();
            // The range query's parameters are copied into a mutable list so that the filters
            // below can append their own.
            var parameters = query.Parameters.ToList();
            string qualified(string field) => Identifier(source.Table) + "." + Identifier(column(field));
            void add(string field, string parameter, string value)
            {
                filters.Add(qualified(field) + "=" + parameter);
                parameters.Add((parameter, value));
            }
            // Each parameter is bound with null sent as DBNull, and reading stops after maximum
            // rows. Column values become text, or stay null when they are null. Row keys ignore
            // case, and TryAdd keeps the first of two columns whose names differ only in case. A
            // single value over 16000 characters aborts the whole read.
            async Task<List<Dictionary<string, string>>> read(SourceSqlBoundCommand command, int maximum)
            {
                await using var sql = CreateCommand(c, tx, command.Sql);
                foreach (var (name, argument) in command.Parameters)
                    BusinessDb.AddWithValue(sql.Parameters, name, argument ?? DBNull.Value);
                await using var lease = await MySqlReadLease.OpenAsync(sql, token, "MariaDB/MySQL", CommandBehavior.Default);
                var reader = lease.Reader;
                var rows = new List<Dictionary<string, string>>();
                while (rows.Count < maximum && await reader.ReadAsync(token))
                {
                    var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (var index = 0; index < reader.FieldCount; index++)
                    {
                        var text = reader.IsDBNull(index) ? null : SourceCalendarQuery.Text(reader.GetValue(index));
                        if (text?.Length > 16000)
                            throw SourceCalendarDefinition.Bad("Pole " + reader.GetName(index) + " przekracza limit opisu kalendarza.");
                        row.TryAdd(reader.GetName(index), text);
                    }
                    rows.Add(row);
                }
                return rows;
            }
            if (!string.IsNullOrEmpty(request.Search))
            {
                if (request.Search.Length > 200)
                    throw SourceCalendarDefinition.Bad("Tekst wyszukiwania kalendarza przekracza 200 znaków.");
                // The search targets the title field when one is set, and otherwise every field
                // the name template refers to. A field is kept only if its last dot-separated
                // segment exists in the schema, and case-insensitive duplicates are dropped.
                var fields = (source.TitleField.Length > 0
                        ? new[] { source.TitleField }
                        : SourceCalendarTemplate.Fields(source.NameTemplate))
                    .Where(f => access.Schema.ContainsKey(f.Split('.').Last()))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                if (fields.Length == 0)
                    throw SourceCalendarDefinition.Bad("Szablon kalendarza nie zawiera fizycznego pola do wyszukiwania.");
                filters.Add("(" + string.Join(" OR ", fields.Select(f => qualified(f) + " LIKE @calendarSearch")) + ")");
                // Backslashes are escaped first, so the escapes added for % and _ are not doubled.
                // For example, 50%_a becomes %50\%\_a%.
                parameters.Add(("@calendarSearch", "%" + request.Search.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%"));
            }
            if (!string.IsNullOrEmpty(request.Status))
            {
                if (source.StatusField.Length == 0) throw SourceCalendarDefinition.Bad("To źródło nie udostępnia filtra statusu.");
                add(source.StatusField, "@calendarStatus", request.Status);
            }
            if (!string.IsNullOrEmpty(request.Resource))
            {
                if (source.Resource is null) throw SourceCalendarDefinition.Bad("To źródło nie udostępnia zasobów.");
                add(source.Resource.Field, "@calendarResource", request.Resource);
            }
            // Mine filters by the current user's id, and an explicit owner is validated by
            // CalendarOwnerId. Supplying both is rejected only when the owner differs from the
            // current user.
            if (request.Mine || !string.IsNullOrEmpty(request.Owner))
            {
                var owner = source.FilterOwnerField;
                if (owner.Length == 0) throw SourceCalendarDefinition.Bad("To źródło nie udostępnia pola opiekuna.");
                if (!string.IsNullOrEmpty(request.Owner)) CalendarOwnerId(request.Owner);
                if (request.Mine && !string.IsNullOrEmpty(request.Owner) && request.Owner != identity.User.Id)
                    throw SourceCalendarDefinition.Bad("Wybierz opiekuna albo filtr Moje zadania.");
                add(owner, "@calendarOwner", request.Mine ? identity.User.Id : request.Owner);
            }
            // This check covers every parameter, including those from the range query, and not
            // only the filters added here.
            if (parameters.Any(pair => pair.Item2 is string text && text.Length > 16000))
                throw SourceCalendarDefinition.Bad("Parametr kalendarza przekracza limit.");
            // RestrictRows receives the query after the filters are joined, so its access
            // restriction applies on top of them.
            query = access.RestrictRows(new SourceSqlBoundCommand(
                SourceReadTableQuery.AddWhere(query.Sql, string.Join(" AND ", filters)),
                parameters));
            var resources = access.Resources;
            // One extra row is fetched only to learn whether another page exists. With Limit 50
            // and 51 rows returned, the more flag is true and 50 rows are used.
            var rows = await read(query, request.Limit + 1);
            var results = new List<SourceCalendarEvent>();
            foreach (var row in rows.Take(request.Limit))
            {
                string value(string field) => SourceCalendarTemplate.Value(row, field, source.Table);
                // A row is skipped when its start or end does not parse as a date, so a page can
                // hold fewer than Limit events. Dates are formatted with microseconds using the
                // invariant culture.
                if (SourceCalendarQuery.DateValue(value(start), sourceStorage) is { } day && SourceCalendarQuery.DateValue(value(end), endStorage) is { } to)
                    results.Add(new(value(idColumn), source.NameTemplate.Length == 0 ? value(source.TitleField) : SourceCalendarTemplate.Render(source.NameTemplate, row, source.Table), value(source.DescriptionField), day.ToString("yyyy-MM-ddTHH:mm:ss.ffffff", CultureInfo.InvariantCulture), to.ToString("yyyy-MM-ddTHH:mm:ss.ffffff", CultureInfo.InvariantCulture), source.StatusField.Length == 0 ? "" : value(source.StatusField), source.Resource is null ? null : value(source.Resource.Field)));
            }
            var resourceChoices = new List<SourceCalendarChoice>();
            var resourcesTruncated = false;
            if (resources is not null && request.IncludeResources)
            {
                var bounded = resources.Bind("0", state, null);
                // LIMIT 201 against a cap of 200 works like the page read: a 201st row marks the
                // resource list as truncated.
                bounded = bounded with { Sql = bounded.Sql + " ORDER BY `id` LIMIT 201" };
                var choiceRows = await read(bounded, 201);
                resourcesTruncated = choiceRows.Count > 200;
                resourceChoices.AddRange(choiceRows.Take(200).Select(row => new SourceCalendarChoice(
                    SourceCalendarTemplate.Value(row, "id", source.Resource.Table),
                    SourceCalendarTemplate.Render(source.Resource.Template, row, source.Resource.Table))));
            }
            // The revision is read again after all queries. A change during the read gives a 409
            // instead of a page built from an outdated definition.
            if (current().Revision != origin.Revision) throw new ApiException(409, "calendar_source_changed", "Definicja kalendarza zmieniła się podczas odczytu.", null);
            SourceCalendarChoice[] statuses = [];
            var statusField = source.StatusField.Split('.').Last();
            // Status options are resolved only when the status field lives in the navigation
            // item's own table. The item is narrowed to that column, and the preview rows carry
            // each event's raw status.
            if (source.StatusField.Length > 0 && origin.Item.Table == source.Table)
            {
                var item = NavigationConditions.ResolveFields(origin.Item with
                {
                    Fields = origin.Item.Fields.Where(field => (field.PhysicalColumn ?? field.Name).Equals(statusField, StringComparison.OrdinalIgnoreCase)).ToArray()
                }, access.License, access.Permissions);
                item = await NavigationOptionsAsync(c, tx, info, item, new RowPreview(source.Table,
                    new[] { statusField },
                    results.Select(item => new object[] { item.Status }).ToArray(),
                    request.Limit, request.Offset, false), token);
                // DistinctBy keeps the first caption seen for each option value.
                statuses = item.Fields.SelectMany(field => field.Options).DistinctBy(option => option.Value).Select(option => new SourceCalendarChoice(option.Value, option.Caption)).ToArray();
            }
            var rules = NavigationRules.Context(source.Rules, access.License, access.Permissions);
            for (var index = 0; index < results.Count; index++)
            {
                var item = results[index];
                // StatusName falls back to the raw status when no option matches. RuleValues is
                // keyed by the status column's last segment and by the logical start and end field
                // names.
                results[index] = item with
                {
                    StatusName = statuses.FirstOrDefault(option => option.Id == item.Status)?.Caption ?? item.Status,
                    RuleValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [statusField] = item.Status, [source.StartField] = item.Start, [source.EndField] = item.End }
                };
            }
            // The more flag comes from the raw row count, not from the number of events that
            // parsed.
            return new(origin.Revision, results, rows.Count > request.Limit, resourceChoices, resourcesTruncated) { Statuses = statuses, Rules = rules };
        }
}
