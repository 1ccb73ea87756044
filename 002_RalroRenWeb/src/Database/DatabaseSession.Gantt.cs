/*
 * Creates a booking on a resource chart and checks existing chart entries before their form is
 * opened or saved. CreateGanttAsync validates the request and authorizes the chart origin. Inside
 * one serializable transaction it inserts the parent row and an optional child row, then reads the
 * new record back through the chart's own event query. An operation token keyed on a canonical
 * payload lets a repeated request return the cached result instead of inserting again.
 * PrepareSourceGanttFormAsync and RequireSourceGanttFormAsync share GanttPhysicalRecord,
 * GanttProjectedRecord and GanttExpected. These confirm that the stored dates, the charted dates
 * and the dates the client last saw all agree.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;
using Microsoft.Extensions.Configuration;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    /// <summary>
    /// Value prefix of a booking-line field that copies a field of the create form: "#input#name"
    /// stores the value typed into the form field called name.
    /// </summary>
    private const string CopyGanttInput = "#input#";

    /// <summary>
    /// Returns a "saved" result with the new parent id, or the cached result of an earlier run with
    /// the same operation token. Any failure after the token was claimed marks that operation as
    /// failed before the exception propagates.
    /// </summary>
    internal async Task<SourceResourcePlannerWriteResult> CreateGanttAsync(
        IConfiguration configuration,
        Func<SourceGanttOrigin> current,
        SourceGanttCreateRequest request,
        CancellationToken ct)
    {
        // Caps the form: at most 128 fields, each non-null, under 16,000 characters and free of
        // NUL, 64,000 characters in total. The token must be 32 hex digits, the Guid "N" format.
        if (request.Values == null
            || request.Values.Count > 128
            || request.Values.Values.Any(value => value == null || value.Length > 16_000 || value.Contains('\0'))
            || request.Values.Values.Sum(value => value.Length) > 64_000
            || !Guid.TryParseExact(request.OperationToken, "N", out _))
            throw SourceGanttDefinition.Bad("Niepoprawne dane formularza rezerwacji.");
        // Fields are sorted by ordinal key so that the same form sent with a different key order
        // serializes to the same payload for the replay check.
        var payload = JsonSerializer.Serialize(new
        {
            request.Resource,
            request.Start,
            request.End,
            values = request.Values.OrderBy(pair => pair.Key, StringComparer.Ordinal)
        });
        // began records that this call claimed the operation token, and committing that the insert
        // finished inside the transaction. The catch block reports both.
        var began = false;
        var committing = false;
        SourceResourcePlannerWriteResult? result = null;
        try
        {
        // The serializable isolation level keeps the resource check, the table limits and the
        // inserts consistent with rows that concurrent bookings add.
        var operation = await MutateAsync(configuration, async (c, transaction, info, token) =>
        {
            var tx = transaction;
            var access = await AuthorizeSourceGanttAsync(c, tx, info, current, request.Scope, request.Fingerprint, token);
            var child = await RequireGanttCreateAsync(c, tx, info, access, token);
            var fields = GanttCreateFields(access, child);
            // Every submitted key must name a field of the create form. Unknown keys are refused
            // rather than ignored.
            if (request.Values.Keys.Any(key => !fields.Any(h => h.Name == key)))
                throw SourceGanttDefinition.Bad("Formularz zawiera pole spoza definicji dodawania.");
            var source = access.Origin.Definition;
            var resource = GanttId(request.Resource);
            // A bare "yyyy-MM-dd" day in the hotel module becomes a check-in at 14:00 and a
            // check-out at 12:00. For example, "2024-05-01" to "2024-05-03" becomes 14:00 on the
            // 1st to 12:00 on the 3rd. Other modules use midnight.
            var from = GanttCreateDate(request.Start, access.Schema[source.StartField], access.Origin.Item.Module == "02_rezerwacje_hotel" ? 14 : 0);
            var to = GanttCreateDate(request.End, access.Schema[source.EndField], access.Origin.Item.Module == "02_rezerwacje_hotel" ? 12 : 0);
            // The end must be strictly after the start and the span at most 366 days. An equal
            // start and end is refused.
            if (to <= from || to - from > TimeSpan.FromDays(366))
                throw SourceGanttDefinition.Bad("Koniec musi być po początku, a rezerwacja może trwać najwyżej 366 dni.");
            // A non-null return means this token already ran for this scope, origin and payload,
            // so its result is returned without touching the database.
            var cached = _ganttCreateOperations.Begin(request.OperationToken, request.Scope, GanttCreateOrigin(access), payload);
            if (cached != null)
            {
                result = cached;
                return cached;
            }
            // Set only after Begin succeeds, so a replayed call never reports Failed or Complete
            // for the token.
            began = true;
            // The resource must appear exactly once in the chart's resource list before anything
            // is inserted.
            await RequireGanttCreateResource(c, tx, access, resource, token);
            await ResourceEngine(c, tx, info, source.Table, true, token);
            var restrictions = _programs?.Restrictions
                ?? LegacyRestrictions.ForConfiguration(configuration, access.License.Product, null);
            // Insert limits are checked for the parent table, and for the child table too when a
            // child form exists, before either row is written.
            await LegacyTableLimits.RequireInsertAsync(
                c,
                tx,
                info.Database,
                source.Table,
                restrictions,
                access.License,
                token,
                true);
            if (source.ChildForm is { } childTemplate)
            {
                await ResourceEngine(c, tx, info, childTemplate.Table, true, token);
                await LegacyTableLimits.RequireInsertAsync(
                    c,
                    tx,
                    info.Database,
                    childTemplate.Table,
                    restrictions,
                    access.License,
                    token,
                    true);
            }
            // One timestamp is shared by the parent stamps, the child stamps and the computed
            // field values, so both rows carry the same time.
            var now = DateTime.Now;
            var parent = GanttStamps(access.Schema, access, now);
            parent.Add(source.StartField, from);
            parent.Add(source.EndField, to);
            // The resource key is stored on the parent only when there is no child table.
            // Otherwise it goes on the child row further down.
            if (child == null)
                parent.Add(source.RelationField, resource);
            foreach (var field in source.Form.Fields.Where(i => !GanttExcluded(i)))
            {
                // Fields shown to the user take the submitted text, defaulting to empty. Hidden
                // fields are computed by GanttCreateValue.
                var value = GanttVisible(field)
                    ? request.Values.GetValueOrDefault(field.Name, "")
                    : await GanttCreateValue(field, access, now, c, tx, info, resource, token);
                // An empty value for a numeric column is left out of the insert, because
                // GanttStorage would refuse it as a number. Empty text still goes to every other
                // column type.
                if (value.Length > 0 || !GanttNumber(access.Schema[field.Name].Type))
                    parent.Add(field.Name, GanttStorage(access.Schema[field.Name], value));
            }
            // The parent id is needed as the child's parent key and for the read-back below.
            var id = await GanttInsert(c, tx, info, source.Table, parent, token);
            if (source.ChildForm is { } template)
            {
                // The child row is stamped from the child table's schema and linked to the parent
                // by its new id and to the resource.
                var row = GanttStamps(child!, access, now);
                row.Add(template.ParentField, id);
                row.Add(source.RelationField, resource);
                foreach (var field in template.Fields)
                {
                    var value = GanttValue(field);
                    // A template value such as "#input#guest" copies the submitted form field
                    // "guest". Any other template value is computed.
                    var text = value.StartsWith(CopyGanttInput, StringComparison.Ordinal)
                        ? request.Values.GetValueOrDefault(value[CopyGanttInput.Length..], "")
                        : await GanttCreateValue(field, access, now, c, tx, info, resource, token);
                    if (text.Length > 0 || !GanttNumber(child![field.Name].Type))
                        row.Add(field.Name, GanttStorage(child![field.Name], text));
                }
                await GanttInsert(c, tx, info, template.Table, row, token);
            }
            // Reads the new row with a lock and runs it through the chart query for [from, to).
            // This fails the transaction if the chart would not show the booking with the same id
            // and dates.
            var physical = await GanttPhysicalRecord(c, tx, access, id, true, token);
            await GanttProjectedRecord(c, tx, access, new(access.Origin.Item.Module, access.Origin.Item.Menu, access.Origin.Item.Name, request.Scope, request.Fingerprint, id, from, to, resource), physical, token);
            GanttUnchanged(current, access);
            result = new SourceResourcePlannerWriteResult("saved", id, null, [], null);
            // Marks that the transaction body completed, which the catch block passes on when
            // reporting a failure.
            committing = true;
            return result;
        }, true, ct, IsolationLevel.Serializable, () => result != null && !result.Replayed && result.Status == "saved", null, () =>
        {
            // Stores the result under the token only when this call claimed it, so later replays
            // can return it.
            if (began && result != null)
                _ganttCreateOperations.Complete(request.OperationToken, result);
        }, null);
        return operation;
        }
        catch
        {
            // Releases or fails the claimed token before rethrowing, so the token does not stay in
            // progress.
            if (began)
                _ganttCreateOperations.Failed(request.OperationToken, committing);
            throw;
        }
    }

    /// <summary>
    /// Parses a "yyyy-MM-dd" day plus dateHour hours, and hands any other text to CalendarFormDate.
    /// </summary>
    private static DateTime GanttCreateDate(
        string value,
        UtilityColumn column,
        int dateHour)
    {
        var parsed = DateTime.TryParseExact(
            value,
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var day)
            ? day.AddHours(dateHour)
            : CalendarFormDate(value);
        // For a date column the time of day is dropped, so the hotel hours only survive in
        // datetime columns.
        return column.Type == "date" ? parsed.Date : parsed;
    }

    /// <summary>
    /// Names the column types that GanttStorage converts to a number and for which empty input is
    /// skipped.
    /// </summary>
    private static bool GanttNumber(string type) =>
        type is "tinyint"
            or "decimal"
            or "smallint"
            or "mediumint"
            or "int"
            or "bigint"
            or "double"
            or "float";

    /// <summary>
    /// Converts form text to the value bound for a column: a number, UTF-8 bytes for a blob, or the
    /// text itself.
    /// </summary>
    private static object GanttStorage(UtilityColumn column, string value)
    {
        if (GanttNumber(column.Type))
        {
            // Fractional columns accept a comma as the decimal separator. For example, "-12,5"
            // becomes -12.5m. Exponents and thousands separators are refused.
            if ((column.Type is "decimal" or "double" or "float")
                && decimal.TryParse(
                    value.Replace(',', '.'),
                    NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture,
                    out var decimalValue))
                return decimalValue;
            // Integer columns, and fractional input that failed the decimal parse, must be a plain
            // signed integer. "12.5" in an int column reaches the exception.
            if (long.TryParse(
                value,
                NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture,
                out var integralValue))
                return integralValue;
            throw SourceGanttDefinition.Bad("Podaj poprawną liczbę dla pola " + column.Name + ".");
        }
        // Blob columns receive the text as UTF-8 bytes, and all other non-numeric types receive
        // the string.
        return SourceBinaryFields.Blob(column.Type)
            ? System.Text.Encoding.UTF8.GetBytes(value)
            : value;
    }

    /// <summary>
    /// Builds the audit columns the schema actually has. Keys compare case-insensitively, so a
    /// later Add with a different-case name of the same column throws.
    /// </summary>
    private static Dictionary<string, object> GanttStamps(
        Dictionary<string, UtilityColumn> schema,
        AuthorizedGantt access,
        DateTime now)
    {
        var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in new[] { "add_id_users", "modyf_id_users" })
            if (schema.ContainsKey(field))
                result.Add(field, access.Identity.User.Id);
        foreach (var field in new[] { "add_time", "modyf_time" })
            if (schema.TryGetValue(field, out var column))
                result.Add(field, GanttNumber(column.Type)
                    ? new DateTimeOffset(now).ToUnixTimeSeconds()
                    : now);
        if (schema.ContainsKey("id_oddzial"))
            result.Add("id_oddzial", access.Identity.Branch?.Id ?? "0");
        return result;
    }

    /// <summary>
    /// Inserts one row with one positional parameter per column and returns the new auto-increment
    /// id as normalized by GanttId.
    /// </summary>
    private static async Task<string> GanttInsert(
        DbConnection c,
        DbTransaction? tx,
        ConnectionInfo info,
        string table,
        Dictionary<string, object> values,
        CancellationToken ct)
    {
        var names = values.Keys.ToArray();
        var parameters = names.Select((_, index) => "@ganttValue" + index).ToArray();
        await using var command = CreateCommand(
            c,
            tx,
            "INSERT INTO " + Qualified(info.Database, table)
            + " (" + string.Join(',', names.Select(Identifier))
            + ") VALUES (" + string.Join(',', parameters) + ")");
        var index = 0;
        // Dictionary Keys and Values enumerate in the same order, so parameter n carries the value
        // of column n.
        foreach (var value in values.Values)
            BusinessDb.AddWithValue(command.Parameters, parameters[index++], value);
        var rows = await command.ExecuteNonQueryAsync(ct);
        // Anything other than exactly one affected row aborts the create.
        if (rows != 1)
            throw SourceGanttDefinition.Bad("Nie zapisano rekordu w tabeli " + table + ".");
        return GanttId(BusinessDb.InsertedId(command).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Throws 409 unless the chart's resource query returns exactly one row with this key.
    /// </summary>
    private static async Task RequireGanttCreateResource(
        DbConnection c,
        DbTransaction? tx,
        AuthorizedGantt access,
        string resource,
        CancellationToken ct)
    {
        var definition = access.Origin.Definition;
        var bound = definition.ResourceQuery.Bind("0", access.State);
        await using var command = CreateCommand(
            c,
            tx,
            "SELECT " + Identifier(definition.ResourceId)
            + " FROM (" + bound.Sql + ") AS g5_gantt_create_resource WHERE "
            + Identifier(definition.ResourceId)
            + "=@ganttCreateResource LIMIT 2");
        foreach (var (name, value) in bound.Parameters)
            BusinessDb.AddWithValue(command.Parameters, name, value ?? DBNull.Value);
        BusinessDb.AddWithValue(command.Parameters, "@ganttCreateResource", resource);
        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct) || await reader.ReadAsync(ct))
            throw new ApiException(
                409,
                "gantt_create_resource",
                "Wybrany zasób zniknął z listy lub jego klucz jest niejednoznaczny.",
                null);
    }

    /// <summary>
    /// Reads the user's names and alias and the branch alias that booking numbering formats use.
    /// The left join leaves the branch alias empty when the branch row is absent.
    /// </summary>
    private static async Task<InvoiceSymbolIdentity> GanttNumberIdentity(
        DbConnection c,
        DbTransaction? tx,
        ConnectionInfo info,
        AuthorizedGantt access,
        CancellationToken ct)
    {
        await using var command = CreateCommand(
            c,
            tx,
            "SELECT u.imie,u.nazwisko,u.skrot,b.skrot FROM " + Qualified(info.Database, "dk_users")
            + " AS u LEFT JOIN " + Qualified(info.Database, "dk_oddzialy")
            + " AS b ON b.id=@branch WHERE u.id=@user");
        // A user without a branch is looked up against branch id "0".
        BusinessDb.AddWithValue(command.Parameters, "@branch", access.Identity.Branch?.Id ?? "0");
        BusinessDb.AddWithValue(command.Parameters, "@user", access.Identity.User.Id);
        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
            throw SourceGanttDefinition.Bad("Nie ustalono użytkownika dla numeracji rezerwacji.");
        var firstName = StringOrEmpty(reader[0]);
        var lastName = StringOrEmpty(reader[1]);
        var alias = StringOrEmpty(reader[2]);
        // Without an alias, initials are taken from the first letters of the first and last name.
        // For example, "Xy" and "Zw" give "XZ", and empty names give an empty string.
        return new InvoiceSymbolIdentity(
            access.Identity.User.Name,
            alias.Length > 0 ? alias : firstName[..Math.Min(firstName.Length, 1)] + lastName[..Math.Min(lastName.Length, 1)],
            alias,
            access.Identity.Branch?.Name ?? "",
            StringOrEmpty(reader[3]));
    }

    /// <summary>
    /// Editing requires the administrator role, a license that is not read-only and an "edit"
    /// action on the menu item, matched case-sensitively.
    /// </summary>
    private static bool GanttCanEdit(AuthorizedGantt access) =>
        access.Role == (int)ApplicationUserRole.Administrator
        && !access.License.ReadOnly
        && access.Origin.Item.Actions.Contains("edit", StringComparer.Ordinal);

    private static void GanttWritable(AuthorizedGantt access)
    {
        if (!GanttCanEdit(access))
            throw new ApiException(403, "gantt_readonly", "Nie masz uprawnień do zmiany tej pozycji harmonogramu.", null);
    }

    /// <summary>
    /// Reads the stored start and end of one record through the origin's row restrictions. When
    /// write is set, the row is locked for the rest of the transaction.
    /// </summary>
    private async Task<(DateTime From, DateTime To)> GanttPhysicalRecord(
        DbConnection c,
        DbTransaction? tx,
        AuthorizedGantt access,
        string id,
        bool write,
        CancellationToken ct)
    {
        var source = access.Origin.Definition;
        var base_ = new SourceSqlBoundCommand(
            "SELECT " + Identifier(source.StartField) + "," + Identifier(source.EndField)
            + " FROM " + Identifier(source.Table) + " WHERE `id`=@ganttFormId",
            [("@ganttFormId", GanttId(id))]);
        var bound = access.RestrictRows(base_);
        // FOR UPDATE holds the row lock until the transaction ends, so the later checks and the
        // save see the same dates.
        await using var command = CreateCommand(c, tx, bound.Sql + (write ? " FOR UPDATE" : ""));
        foreach (var (name, value) in bound.Parameters)
            BusinessDb.AddWithValue(command.Parameters, name, value ?? DBNull.Value);
        await using var lease = await MySqlReadLease.OpenAsync(command, ct);
        var reader = lease.Reader;
        if (!await reader.ReadAsync(ct))
            throw new ApiException(404, "gantt_record_missing", "Pozycja nie istnieje albo nie jest dostępna w bieżącym oddziale lub zakresie własnych rekordów.", null);
        return (GanttRecordDate(StringOrEmpty(reader[0]), access.Origin.Definition.StartField),
            GanttRecordDate(StringOrEmpty(reader[1]), access.Origin.Definition.EndField));
    }

    /// <summary>
    /// Reads a stored start or end the way the chart page reads them (SourceCalendarQuery.DateValue);
    /// an empty date is refused as the page refuses it.
    /// </summary>
    private static DateTime GanttRecordDate(string value, string field) =>
        SourceCalendarQuery.DateValue(value, SourceCalendarDateStorage.DateTime)
        ?? throw SourceGanttDefinition.Bad($"Pole terminu {field} jest puste.");

    /// <summary>
    /// Checks that the chart's own event query, bound to the binding's window and resource, shows
    /// the record with the same id and the same dates as the stored row.
    /// </summary>
    private async Task GanttProjectedRecord(
        DbConnection c,
        DbTransaction? tx,
        AuthorizedGantt access,
        SourceGanttFormBinding binding,
        (DateTime From, DateTime To) physical,
        CancellationToken ct,
        bool write = false)
    {
        var source = access.Origin.Definition;
        var base_ = access.RestrictRows(source.BindEvents(
            binding.From,
            binding.To,
            access.State.LoginIdentity));
        var reference = GanttTableReference(base_.Sql, source.Table);
        // Overlap test for the window: the record starts before To and ends at or after From.
        var condition = Identifier(reference) + ".`id`=@ganttFormId AND "
            + Identifier(reference) + "." + Identifier(source.StartField) + "<@ganttFormTo AND "
            + Identifier(reference) + "." + Identifier(source.EndField) + ">=@ganttFormFrom";
        var parameters = base_.Parameters.ToList();
        parameters.Add(("@ganttFormId", GanttId(binding.RecordId)));
        parameters.Add(("@ganttFormFrom", binding.From));
        parameters.Add(("@ganttFormTo", binding.To));
        // A null resource skips the resource test. An empty resource requires the chart's resource
        // expression to be NULL, and any other value must equal it.
        if (binding.Resource != null)
        {
            var expression = GanttResultExpression(access, source.RelationField, base_.Sql)
                ?? throw SourceGanttDefinition.Bad("Otwieranie pozycji wymaga jednoznacznego pola zasobu " + source.RelationField + ".");
            if (binding.Resource.Length == 0)
                condition += " AND (" + expression + ") IS NULL";
            else
            {
                condition += " AND (" + expression + ")=@ganttFormResource";
                parameters.Add(("@ganttFormResource", GanttResourceId(binding.Resource)));
            }
        }
        // Fetches at most two rows, so a query that repeats the record still has each copy checked
        // below.
        var bound = GanttPageSql(
            new SourceSqlBoundCommand(
                SourceReadTableQuery.AddWhere(base_.Sql, condition),
                parameters),
            0,
            2,
            "g5_gantt_form_source");
        if (write)
            bound = bound with { Sql = bound.Sql + " FOR UPDATE" };
        var columns = new HashSet<string>(
            ["id", source.StartField, source.EndField],
            StringComparer.OrdinalIgnoreCase);
        var page = await GanttRows(c, tx, bound, 3, columns, ct);
        if (page.Count == 0)
            throw new ApiException(404, "gantt_record_missing", "Pozycja nie należy już do bieżącego harmonogramu lub wybranego zasobu.", null);
        // Every returned copy must keep the stored id and dates. A chart query that, for example,
        // shows a 12:00 end as midnight produces 422, because saving through the chart would then
        // write shifted dates.
        foreach (var row in page)
        {
            var actual = (
                SourceCalendarQuery.DateValue(GanttCell(row, source.StartField, source.Table), SourceCalendarDateStorage.DateTime),
                SourceCalendarQuery.DateValue(GanttCell(row, source.EndField, source.Table), SourceCalendarDateStorage.DateTime));
            if (GanttId(GanttCell(row, "id", source.Table)) != binding.RecordId
                || actual.Item1 != physical.From
                || actual.Item2 != physical.To)
                throw new ApiException(
                    422,
                    "gantt_dates_projection",
                    "SQL harmonogramu zmienia klucz lub daty rekordu. Edycja wymaga jawnego mapowania na fizyczny formularz.",
                    null);
        }
    }

    /// <summary>
    /// Runs without locking and returns the origin, the record id, whether it may be edited and
    /// whether the start and end columns are date-only. A move additionally requires edit rights.
    /// </summary>
    internal Task<SourceGanttFormTarget> PrepareSourceGanttFormAsync(
        Func<SourceGanttOrigin> current,
        SourceGanttFormBinding binding,
        bool move,
        CancellationToken ct) =>
        ReadAsync(async (c, tx, info, token) =>
        {
            var access = await AuthorizeSourceGanttAsync(c, tx, info, current, binding.Scope, binding.Fingerprint, token);
            if (move)
                GanttWritable(access);
            var physical = await GanttPhysicalRecord(c, tx, access, binding.RecordId, false, token);
            await GanttProjectedRecord(c, tx, access, binding, physical, token, false);
            GanttExpected(binding, physical);
            GanttUnchanged(current, access);
            var source = access.Origin.Definition;
            return new SourceGanttFormTarget(
                access.Origin,
                binding.RecordId,
                GanttCanEdit(access),
                access.Schema[source.StartField].Type.Equals("date", StringComparison.OrdinalIgnoreCase),
                access.Schema[source.EndField].Type.Equals("date", StringComparison.OrdinalIgnoreCase));
        }, ct);

    /// <summary>
    /// Optimistic concurrency check. Both expected dates or neither must be given, and each must
    /// equal the stored date after CalendarFormDate parsing, otherwise 409.
    /// </summary>
    private static void GanttExpected(SourceGanttFormBinding binding, (DateTime From, DateTime To) actual)
    {
        if (binding.ExpectedStart == null && binding.ExpectedEnd == null)
            return;
        if (binding.ExpectedStart == null || binding.ExpectedEnd == null)
            throw SourceGanttDefinition.Bad("Podaj obie poprzednie daty pozycji.");
        if (actual.From != CalendarFormDate(binding.ExpectedStart) || actual.To != CalendarFormDate(binding.ExpectedEnd))
            throw new ApiException(409, "gantt_record_changed", "Termin pozycji zmienił się. Odśwież harmonogram przed kolejną zmianą.", null);
    }

    /// <summary>
    /// Guards a form open or save against the chart binding: the form must target the chart's table
    /// and the bound record. With write set, the row is locked and edit rights and both expected
    /// dates are required.
    /// </summary>
    internal async Task RequireSourceGanttFormAsync(
        DbConnection c,
        DbTransaction? tx,
        ConnectionInfo info,
        Func<SourceGanttOrigin> current,
        SourceGanttFormBinding binding,
        string table,
        string id,
        CancellationToken ct,
        bool checkSource = false,
        bool write = false)
    {
        // An empty table, an id other than the bound one, or id "0" are all refused before any
        // query runs.
        if (table.Length == 0 || id != binding.RecordId || id == "0")
            throw new ApiException(403, "gantt_form_source", "Formularz nie odpowiada istniejącej pozycji harmonogramu.", null);
        var access = await AuthorizeSourceGanttAsync(c, tx, info, current, binding.Scope, binding.Fingerprint, ct);
        if (table != access.Origin.Definition.Table)
            throw new ApiException(403, "gantt_form_source", "Tabela formularza nie odpowiada harmonogramowi.", null);
        if (write)
        {
            if (binding.ReadOnly)
                throw new ApiException(403, "gantt_readonly", "Pozycja została otwarta tylko do odczytu.", null);
            GanttWritable(access);
        }
        var physical = await GanttPhysicalRecord(c, tx, access, id, write, ct);
        await GanttProjectedRecord(c, tx, access, binding, physical, ct, write);
        // Expected dates are enforced on every write, and on reads only when checkSource asks for
        // it.
        if (write || checkSource)
            GanttExpected(binding, physical);
        GanttUnchanged(current, access);
    }

    /// <summary>
    /// Throws 409 when the current connection and login owner does not equal the one rebuilt from
    /// the form scope's connect time, login time, user and branch.
    /// </summary>
    private void RequireChildCellOwner(FormSessionScope scope)
    {
        if (CurrentSourceThreadOwner() != new SourceThreadOwner(
            scope.ConnectedAt,
            scope.LoggedInAt,
            scope.UserId,
            scope.BranchId))
            throw new ApiException(409, "child_cell_scope", "Sesja połączenia lub użytkownika zmieniła się od otwarcia formularza.", null);
    }
}
