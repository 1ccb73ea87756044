/*
 * Applies downloaded reference currency rates to dk_waluty inside the caller's transaction, and
 * writes only after re-checking that the session, the source option, the schema and the locked
 * current rows still match the plan captured earlier. Helpers read those rows under a row lock,
 * convert each rate to the column's numeric type and test whether the table exists. The rest of
 * the partial class decides whether a form layout's report actions are enabled and records media
 * changes in change reports and audit. It also authorizes resource planner definitions against
 * license, permissions, table access and column types, and finds the one alias a SQL source gives
 * a table.
 */
#pragma warning disable CS8602
#pragma warning disable CS8604
using System.Data;
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Programs;
using RalroRen.Web.Tools;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Collections.Immutable;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Every mismatch with the plan throws 409 before any UPDATE runs, and a failed UPDATE throws
    /// mid-loop. Either way the exception leaves rollback to whoever owns the transaction, so a
    /// partial set of rates is never reported as applied.
    /// </summary>
    private async Task<ReferenceCurrencyApplied> ApplyReferenceCurrenciesCoreAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, ReferenceCurrencyPlan plan, ReferenceDataSnapshot data, CancellationToken token, Func<bool>? sourceCurrent = null, Func<DbConnection, DbTransaction, ConnectionInfo, CancellationToken, Task>? authorizeOrigin = null)
    {
        var current = _applicationSession;
        // The connection is compared by reference, so an equal but different ConnectionInfo
        // instance still counts as a change; login time, user id and branch id must all match the
        // plan.
        if (!ReferenceEquals(info, plan.Connection) || current is null || current.LoggedInAt != plan.Login || current.User.Id != plan.User || current.Branch?.Id != plan.Branch)
            throw new ApiException(409, "reference_currency_session_changed", "Zmieniono bazę lub użytkownika podczas pobierania. Kursów w bazie nie zapisano.");
        // A null callback or one returning true lets the import continue; only an explicit false
        // aborts.
        if (sourceCurrent?.Invoke() == false)
            throw new ApiException(409, "reference_currency_source_changed", "Zmieniono źródłową opcję importu podczas pobierania. Kursów w bazie nie zapisano.");
        if (authorizeOrigin is not null)
            await authorizeOrigin(c, tx, info, token);
        await RequireAdministrationIdentityAsync(c, tx, info, token, false);
        await RequireTableAllowedAsync("dk_waluty", token, verified: true);
        ImmutableArray<ReferenceCurrencyBefore> rows;
        // The plan was made without the table, so nothing is written: if the table appeared
        // meanwhile this is a conflict, otherwise zero counts and empty lists are returned.
        if (plan.MissingTable)
        {
            if (await ReferenceCurrencyTableExists(c, tx, info, token))
                throw new ApiException(409, "reference_currency_schema_changed", "Tabela walut powstała podczas pobierania. Nie zapisano do niej niezatwierdzonego zestawu danych.");
            return new ReferenceCurrencyApplied(0, 0, Array.Empty<string>(), Array.Empty<string>());
        }
        var (schemaSignature, schemaType, precision, scale) = await ReadCurrencySchemaAsync(c, tx, info, token);
        if (schemaSignature != plan.Schema)
            throw new ApiException(409, "reference_currency_schema_changed", "Zmieniono strukturę tabeli walut podczas pobierania. Kursów nie zapisano.");
        // locking: true adds FOR UPDATE, so the rows compared element by element with plan.Rows
        // stay fixed until the transaction ends and the UPDATEs below act on exactly what was
        // checked.
        rows = await ReferenceCurrencyRows(c, tx, info, locking: true, token);
        if (!rows.SequenceEqual(plan.Rows))
            throw new ApiException(409, "reference_currency_conflict", "Zmieniono listę lub kursy walut podczas pobierania. Zachowano te zmiany; ponów import.");
        var missing = new SortedSet<string>(StringComparer.Ordinal);
        var newer = new SortedSet<string>(StringComparer.Ordinal);
        int updated = 0, unchanged = 0;
        foreach (var row in rows)
        {
            token.ThrowIfCancellationRequested();
            // Codes are trimmed and upper-cased before lookup, and PLN is counted as unchanged and
            // never written.
            string code = row.Code.Trim().ToUpperInvariant();
            if (code == "PLN") { unchanged++; continue; }
            var rate = data.Currency(code);
            // Codes with no downloaded rate go to a sorted, ordinally deduplicated set, with an
            // empty code reported under a placeholder label.
            if (rate is null) { missing.Add(code.Length == 0 ? "(pusty kod)" : code); continue; }
            // A stored date later than the downloaded rate's date keeps the row as it is; a null
            // or unparseable stored date does not block the update.
            if (row.Date is not null && DateOnly.TryParseExact(row.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate) && parsedDate > rate.Date) { newer.Add(code); continue; }
            var value = ReferenceCurrencyNumber(rate.Rate, schemaType, precision, scale);
            string formatted = Convert.ToString(value, CultureInfo.InvariantCulture)!;
            // A row is skipped only when both the rate and the date already match. The rate
            // matches either as the same invariant text or, for decimal columns, as an equal
            // number, so a stored "4.10" equals a new 4.1. A matching rate with a different date
            // still falls through to the UPDATE.
            if (row.Rate == formatted || (schemaType == "decimal" && decimal.TryParse(row.Rate, NumberStyles.Number, CultureInfo.InvariantCulture, out var old) && old == (decimal)value)) { if (row.Date == rate.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) { unchanged++; continue; } }
            using var command = Command(c, tx, "UPDATE " + Qualified(info.Database, "dk_waluty") + " SET kurs=@rate,z_dnia=@date WHERE id=@id");
            BusinessDb.AddWithValue(command.Parameters, "@rate", value);
            BusinessDb.AddWithValue(command.Parameters, "@date", rate.Date.ToDateTime(TimeOnly.MinValue));
            BusinessDb.AddWithValue(command.Parameters, "@id", row.Id);
            // Exactly one affected row is required per id; any other count aborts the whole
            // import.
            if (await command.ExecuteNonQueryAsync(token) != 1)
                throw new ApiException(409, "reference_currency_write", "Nie potwierdzono zapisu kursu. Całą aktualizację kursów wycofano.");
            updated++;
        }
        return new ReferenceCurrencyApplied(updated, unchanged, missing.ToArray(), newer.ToArray());
    }

    /// <summary>
    /// Any row for dk_waluty in the connection's database counts, whether it is a base table or a
    /// view; TABLE_TYPE is selected only so the scalar is non-null when a row exists.
    /// </summary>
    private static async Task<bool> ReferenceCurrencyTableExists(DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken ct)
    {
        using var command = Command(c, tx, "SELECT TABLE_TYPE FROM information_schema.TABLES WHERE TABLE_SCHEMA=@schema AND TABLE_NAME='dk_waluty'");
        BusinessDb.AddWithValue(command.Parameters, "@schema", info.Database);
        return await command.ExecuteScalarAsync(ct) is not null;
    }

    /// <summary>
    /// float and double columns get a plain cast. Every other type is rounded to the column scale
    /// (capped at 28, decimal's maximum) away from zero, then rejected if it is not positive or if
    /// it has more integer digits than precision minus scale allows. Example: precision 10 and
    /// scale 4 leave 6 integer digits, so 4.12345 becomes 4.1235, while 1234567 reaches the 10^6
    /// limit and throws 422. The upper check is skipped when 7 or more integer digits are
    /// available.
    /// </summary>
    private static object ReferenceCurrencyNumber(decimal value, string type, int precision, int scale)
    {
        if (type == "float") return (float)value;
        if (type == "double") return (double)value;
        decimal rounded = decimal.Round(value, Math.Min(scale, 28), MidpointRounding.AwayFromZero);
        if (rounded <= 0 || (precision - scale < 7 && rounded >= DecimalPower(precision - scale)))
            throw new ApiException(422, "reference_currency_precision", "Pole dk_waluty.kurs nie mieści pobranego kursu. Całą aktualizację kursów wycofano.");
        return rounded;
    }

    /// <summary>
    /// Returns 10 to the given power by repeated multiplication; zero or a negative power gives 1.
    /// </summary>
    private static decimal DecimalPower(int power)
    {
        decimal value = 1;
        for (int i = 0; i < power; i++) value *= 10;
        return value;
    }

    private static async Task<ImmutableArray<ReferenceCurrencyBefore>> ReferenceCurrencyRows(DbConnection c, DbTransaction tx, ConnectionInfo info, bool locking, CancellationToken ct)
    {
        // LIMIT 4097 fetches one row past the 4096 cap so the loop can tell an exactly full list
        // from an oversized one. z_dnia is cast to text so it can be parsed as yyyy-MM-dd in the
        // apply loop.
        using var command = Command(c, tx, "SELECT id,nazwa,kurs,CAST(z_dnia AS CHAR) FROM " + Qualified(info.Database, "dk_waluty") + " ORDER BY id LIMIT 4097" + (locking ? " FOR UPDATE" : ""));
        using var reader = await command.ExecuteReaderAsync(ct);
        var rows = ImmutableArray.CreateBuilder<ReferenceCurrencyBefore>();
        while (await reader.ReadAsync(ct))
        {
            if (rows.Count == 4096) throw new ApiException(422, "reference_currency_limit", "Lista walut przekracza 4096 pozycji. Kursów nie zapisano.");
            // A null name becomes an empty string, while a null rate or date stays null; the rate
            // is converted with the invariant culture so it compares as text with the freshly
            // formatted value.
            rows.Add(new(reader.GetInt64(0), reader.IsDBNull(1) ? "" : SqlTextValue.Value(reader.GetValue(1)), reader.IsDBNull(2) ? null : Convert.ToString(reader.GetValue(2), CultureInfo.InvariantCulture), reader.IsDBNull(3) ? null : SqlTextValue.Value(reader.GetValue(3))));
        }
        return rows.ToImmutable();
    }

    /// <summary>
    /// With no report actions the answer is false without touching the database. A visible,
    /// supported action of this table's category whose conditions are all visibility attributes
    /// parsing as true answers true at once; an action with no conditions also qualifies. Only
    /// otherwise are permissions and license loaded and the layout resolved.
    /// </summary>
    internal async Task<bool> RecordReportsEnabledAsync(
        DbConnection c, DbTransaction tx, ConnectionInfo info, LegacyFormLayout layout,
        LicenseStatus? license, CancellationToken ct)
    {
        // An action without a category attribute defaults to the layout's table and so always
        // matches.
        bool Category(LegacyFormLayoutAction action) =>
            action.Kind == "reports"
            && action.Attributes.GetValueOrDefault("category", layout.Table) == layout.Table;
        if (!layout.Actions.Any(a => a.Kind == "reports")) return false;
        if (layout.Actions.Any(a => Category(a) && !a.Hidden && a.Supported
            && a.Attributes.GetValueOrDefault("category", layout.Table) == layout.Table
            && a.Conditions.All(condition =>
                condition.Attribute is "visible" or "show" or "forcevisible"
                && bool.TryParse(condition.Value, out bool visible) && visible)))
            return true;
        var permissions = await GetNavigationPermissionContextAsync(c, tx, info, ct,
            LegacyFormLayoutService.RequiredConditions(layout), layout.Table);
        // A license passed in is used as it is; otherwise it comes from _licenses, and if that is
        // null too a 409 is thrown.
        license ??= _licenses is null
            ? throw new ApiException(409, "record_report_license", "Brakuje kontekstu licencji raportu zmian.")
            : await _licenses.StatusAsync(ct);
        var resolved = LegacyFormLayoutService.ResolveContext(layout, license, permissions);
        return resolved.Actions.Any(a => Category(a) && !a.Hidden && a.Supported);
    }
    /// <summary>
    /// Needs a live _applicationSession. The audit watermark is captured before the change-report
    /// line is appended to the owner record; the audit entry for the media record is then written
    /// against that watermark, with 3 passed only for removals.
    /// </summary>
    private async Task RecordMediaChange(DbConnection c, DbTransaction tx, ConnectionInfo info, string ownerTable, string ownerId, string mediaTable, string mediaId, string text, bool created, bool removed, CancellationToken ct)
    {
        var user = _applicationSession!.User;
        var watermark = await LegacyRecordAudit.CaptureAsync(c, tx, info.Database, false, ct);
        await LegacyChangeReports.AppendAsync(c, tx, info.Database, user, ownerTable, ownerId,
            "     ::" + text, "", ct);
        await LegacyRecordAudit.RecordAsync(c, tx, info.Database, watermark, user, _applicationSession.Branch?.Id, mediaTable, mediaId,
            "", created, true, ct, removed ? 3 : null);
    }

    /// <summary>
    /// Hex SHA-256 of the JSON-serialized list, so identical resources in the same order give the
    /// same token and any reorder or change gives a different one.
    /// </summary>
    internal static string ResourcePlannerToken(IReadOnlyList<SourceCalendarChoice> resources)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(resources)));

    /// <summary>
    /// current() is read once here, and the checks run in sequence: workspace identity, form scope,
    /// license and bookmark, navigation conditions, and hidden modules or menu entries. Then come
    /// the optional fingerprint, per-table access and column shape. The first failure throws; the
    /// returned bundle carries everything checked.
    /// </summary>
    private async Task<AuthorizedResourcePlanner> AuthorizeResourcePlanner(DbConnection c, DbTransaction tx, ConnectionInfo info, Func<SourceResourcePlannerOrigin> current, string scope, string? fingerprint, CancellationToken ct)
    {
        var start = current();
        var item = start.Item;
        var source = start.Definition;
        using var diagnostic = XmlDiagnosticContext.Bind(item.XmlSource);
        var (session, role) = await WorkspaceIdentity(c, tx, info, scope, ct);
        if (!FormCatalog.ValidIdentifier(source.Table)) throw SourceResourcePlannerDefinition.Bad("Brakuje tabeli zdarzeń.");
        await RequireFormScopeAsync(c, tx, info, item.Module, source.Table + ":resource_planner", "List", null, ct);
        var license = await (_licenses ?? throw new ApiException(403, "license_required", "Brakuje licencji.")).StatusAsync(ct);
        _programs?.RequireBookmark(item.Bookmark, license);
        var conditions = NavigationReadRequirements.Conditions(item).ToArray();
        // The resources query tables and the resources table count only when an events query
        // exists; names are deduplicated case-insensitively.
        string[] dependencies = new[] { source.Table }
            .Concat(source.Events?.Source.Tables ?? Array.Empty<string>())
            .Concat(source.Events is null ? Array.Empty<string>() : source.Resources.Query?.Source.Tables ?? Array.Empty<string>())
            .Concat(source.Events is not null && source.Resources.Table.Length > 0 ? new[] { source.Resources.Table } : Array.Empty<string>())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var d = await ReadChildCatalogAsync(c, tx, info.Database, conditions, dependencies, ct);
        var permissions = await ReadNavigationPermissionContextAsync(
            c, tx, info.Database, d, session.User.Id, ct,
            conditions, source.Table);
        var rejection = NavigationConditions.Rejection(item.Conditions, license, permissions);
        if (!license.CanUse || rejection is not null || _programs?.AllowsModule(item.Module, license, true) == false
            || permissions.ModuleAccess.HiddenModules.Contains(item.Module)
            || permissions.ModuleAccess.HiddenMenuEntries.Contains(ModuleAccessCatalog.MenuKey(item.Module, item.Menu))
            || permissions.ModuleAccess.HiddenMenuEntries.Contains(ModuleAccessCatalog.MenuKey(item.Module, item.Menu, item.Name)))
            throw new ApiException(403, "resource_planner_access", rejection ?? "Planer zasobów nie jest dostępny dla bieżącego konta.");
        // A null fingerprint skips the revision comparison.
        if (fingerprint is not null && fingerprint != start.Revision) throw ChangedResourcePlanner();
        foreach (string table in dependencies)
        {
            // dk_users used only as a lookup, not as the planner's own table, is allowed
            // unverified and skips the read-access check.
            bool directoryLookup = table.Equals("dk_users", StringComparison.OrdinalIgnoreCase) && !source.Table.Equals(table, StringComparison.OrdinalIgnoreCase);
            await RequireTableAllowedAsync(table, ct, verified: !directoryLookup);
            if (!directoryLookup)
                RequireTableReadAccess(table);
        }
        var columns = await ReadUtilityColumnsAsync(c, tx, info.Database, source.Table, ct);
        // The event table must have between 1 and 512 columns.
        if (columns.Count > 512 || columns.Count == 0) throw SourceResourcePlannerDefinition.Bad($"Tabela {source.Table} wymaga schematu do 512 kolumn.");
        // An empty description field falls back to the id field, so that field is checked instead.
        foreach (var name in new[] { source.IdField, source.StartField, source.EndField, source.ParentField, source.DescriptionField.Length == 0 ? source.IdField : source.DescriptionField })
            if (!columns.ContainsKey(name)) throw SourceResourcePlannerDefinition.Bad($"Brak fizycznego pola {source.Table}.{name}. Sprawdź tabelę oraz definicję planera.");
        foreach (string key in new[] { source.IdField, source.StartField, source.EndField, source.ParentField })
        {
            string type = columns[key].Type.ToLowerInvariant();
            // Id, start, end and parent must be integer column types; the message adds a Unix-time
            // hint only when the key is termin_start or termin_koniec.
            if (type is not ("int" or "integer" or "bigint" or "mediumint" or "smallint" or "tinyint")) throw SourceResourcePlannerDefinition.Bad($"Natywne pole {source.Table}.{key} wymaga liczby całkowitej{(key is "termin_start" or "termin_koniec" ? " czasu Unix." : ".")}");
        }
        return new(start, session, role, license, permissions, columns);
    }
    /// <summary>
    /// Runs in a read transaction and compares the revision again after authorization, so a
    /// definition that changed while checks ran throws 409. The planner is read-only for a non-zero
    /// role, a read-only license, or when the events or resources query is missing.
    /// </summary>
    internal Task<SourceResourcePlannerOptions> ResourcePlannerOptionsAsync(Func<SourceResourcePlannerOrigin> current, string scope, CancellationToken ct) => ReadAsync(async (c, tx, info, token) =>
    {
        var authorized = await AuthorizeResourcePlanner(c, tx, info, current, scope, null, token);
        var source = authorized.Origin.Definition;
        if (current().Revision != authorized.Origin.Revision) throw ChangedResourcePlanner();
        return new SourceResourcePlannerOptions(scope, authorized.Origin.Revision, source.Caption, source.Display, source.AutoAdd, authorized.Role != 0 || authorized.License.ReadOnly || source.Events is null || source.Resources.Query is null, ResourcePlannerEmpty(source));
    }, ct, false);

    /// <summary>
    /// Explains why the planner is empty when a query is missing; null when both queries exist.
    /// </summary>
    private static string? ResourcePlannerEmpty(SourceResourcePlannerDefinition source) => source.Events switch
    {
        null => "Źródło planera nie definiuje zapytania zdarzeń. Nie zastąpiono go innym SELECT.",
        _ when source.Resources.Query is null => "Źródło planera nie definiuje zapytania zasobów.",
        _ => null
    };

    private static ApiException ChangedResourcePlanner() => new(409, "resource_planner_changed", "Definicja planera zasobów zmieniła się. Otwórz go ponownie.");

    /// <summary>
    /// For each top-level FROM or JOIN, the regex looks for the table name, bare or backquoted,
    /// right after the keyword, followed by whitespace or the end of the text, plus an optional
    /// alias. "FROM t AS e WHERE" yields "e", while in "FROM t WHERE" the captured WHERE is a
    /// keyword, so the alias becomes "t". Exactly one match is required; none or several throw.
    /// Each match has a 100 ms timeout.
    /// </summary>
    private static string ResourceReference(string sql, string table)
    {
        List<string> references = [];
        foreach (var part in SourceReadTableQuery.TopLevel(sql).Where(part => part.Text is "FROM" or "JOIN"))
        {
            var match = Regex.Match(sql[(part.Position + part.Text.Length)..], @"\A\s*(?:`" + Regex.Escape(table) + @"`|" + Regex.Escape(table) + @")(?=\s|$)(?:\s+(?:AS\s+)?(?<alias>`?[A-Za-z_][A-Za-z0-9_]*`?))?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
            if (match.Success)
            {
                string alias = match.Groups["alias"].Value.Trim('`');
                if (alias.Length == 0 || new[] { "WHERE", "LEFT", "RIGHT", "INNER", "OUTER", "CROSS", "JOIN", "ON", "ORDER", "GROUP", "HAVING", "LIMIT", "UNION" }.Contains(alias, StringComparer.OrdinalIgnoreCase)) alias = table;
                references.Add(alias);
            }
        }
        if (references.Count != 1) throw SourceResourcePlannerDefinition.Bad($"Źródłowy SELECT wymaga jednej jednoznacznej deklaracji tabeli {table} w głównym FROM/JOIN.");
        return references[0];
    }
}
