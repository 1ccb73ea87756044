using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    internal Task<IReadOnlyList<SourceExportColumns>> SourceExportColumnsAsync(SourceExportDefinition definition, SourceExportRequest request, LicenseStatus? license, CancellationToken ct)
    {
        return SourceExportOperationAsync<IReadOnlyList<SourceExportColumns>>(definition, request, license, async (c, tx, info, token) =>
        {
            var tables = new List<SourceExportColumns>();
            foreach (var table in request.Tables)
            {
                var columns = await ExportColumns(c, tx, info, definition, request, table, token);
                tables.Add(new SourceExportColumns(table, columns));
            }
            return tables;
        }, ct);
    }

    internal async Task<NavigationCsvFile> PrepareSourceExportAsync(SourceExportDefinition definition, SourceExportRequest request, LicenseStatus? license, IConfiguration configuration, PascalRuntime pascal, CancellationToken ct)
    {
        // The directory comes from CsvTempDirectory or falls back to the system temp folder. A
        // GUID file name keeps concurrent exports apart.
        var directory = Path.GetFullPath(configuration["CsvTempDirectory"] ?? Path.Combine(Path.GetTempPath(), ProductIdentity.Brand.Name, "CSV"));
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "source-export-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            var rows = await SourceExportOperationAsync(definition, request, license, (c, tx, info, token) =>
                WriteSourceExportDetails(c, tx, info, definition, request, status => WriteSourceExportFile(path, definition, request, c, tx, info, configuration, pascal, status, token), token), ct);
            return new NavigationCsvFile(path, rows);
        }
        catch
        {
            // Any failure removes the partly written file. Delete errors are swallowed so the
            // original exception is the one rethrown.
            try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    internal FormSessionScope SourceFileScope(string module, string key, string id)
    {
        var info = _connectionInfo ?? throw new ApiException(409, "not_connected", "Połączenie zostało zamknięte.");
        var session = _applicationSession ?? throw new ApiException(401, "form_login_required", "Sesja logowania wygasła.");
        return new FormSessionScope(info.ConnectedAt, session.User.Id, session.Branch?.Id, session.LoggedInAt, module, key, id);
    }

    private static string GanttTableReference(string sql, string table)
    {
        var refs = new List<string>();
        foreach (var part in SourceReadTableQuery.TopLevel(sql).Where(part => part.Text is "FROM" or "JOIN"))
        {
            var tail = sql[(part.Position + part.Text.Length)..];
            // Matches the table name, either back-quoted or bare, directly after a top-level FROM
            // or JOIN, followed by an optional alias. The 100 ms timeout bounds regex time on long
            // SQL.
            var match = Regex.Match(tail, "\\A\\s*(?:`" + Regex.Escape(table) + "`|" + Regex.Escape(table) +
                @")(?=\s|$)(?:\s+(?:AS\s+)?(?<alias>`?[A-Za-z_][A-Za-z0-9_]*`?))?", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100));
            if (!match.Success)
            {
                continue;
            }
            var alias = match.Groups["alias"].Value.Trim('`');
            // If the word captured after the table name is a SQL keyword, it is not an alias, and
            // the table name itself is used as the reference.
            refs.Add(alias.Length == 0 || new[] { "WHERE", "LEFT", "RIGHT", "INNER", "OUTER", "CROSS", "JOIN", "ON", "ORDER", "GROUP", "HAVING", "LIMIT", "UNION" }.Contains(alias, StringComparer.OrdinalIgnoreCase) ? table : alias);
        }
        // Zero or several references would make the column qualification ambiguous, so exactly one
        // is required.
        if (refs.Count != 1)
        {
            throw SourceGanttDefinition.Bad("SQL wymaga jednej jednoznacznej deklaracji tabeli " + table + " w głównym FROM/JOIN.");
        }
        return refs[0];
    }

    private async Task<AuthorizedGantt> AuthorizeSourceGanttAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info, Func<SourceGanttOrigin> current, string scope, string? fingerprint, CancellationToken ct)
    {
        var origin = current();
        var item = origin.Item;
        var source = origin.Definition;
        using var diagnostic = XmlDiagnosticContext.Bind(item.XmlSource);
        var (identity, role) = await WorkspaceIdentity(c, tx, info, scope, ct);
        await RequireFormScopeAsync(c, tx, info, item.Module, source.Table + ":gantt", "List", null, ct);
        var license = await (_licenses ?? throw new ApiException(403, "license_required", "Brakuje licencji.")).StatusAsync(ct);
        _programs?.RequireBookmark(item.Bookmark, license);
        // Conditions from the navigation item and from the Gantt source are merged without
        // duplicates, so each requirement is checked once.
        var conditions = NavigationReadRequirements.Conditions(item).Concat(source.Conditions).Distinct().ToArray();
        var tables = source.EventQuery.Tables.Concat(source.ResourceQuery.Tables)
            .Concat(item.Table == null ? Array.Empty<string>() : new[] { item.Table })
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var catalog = await ReadChildCatalogAsync(c, tx, info.Database, conditions, tables, ct);
        var permissions = await ReadNavigationPermissionContextAsync(c, tx, info.Database, catalog, identity.User.Id, ct, conditions, source.Table);
        var scopeReject = NavigationConditions.Rejection([.. item.Conditions.Concat(source.Conditions).Distinct()], license, permissions);
        if (!license.CanUse || scopeReject != null
            || _programs?.AllowsModule(item.Module, license, true) == false
            || permissions.ModuleAccess.HiddenModules.Contains(item.Module)
            || permissions.ModuleAccess.HiddenMenuEntries.Contains(ModuleAccessCatalog.MenuKey(item.Module, item.Menu))
            || permissions.ModuleAccess.HiddenMenuEntries.Contains(ModuleAccessCatalog.MenuKey(item.Module, item.Menu, item.Name)))
        {
            throw new ApiException(403, "gantt_access", scopeReject ?? "Gantt nie jest dostępny dla bieżącego użytkownika.");
        }
        if (item.Fields.Any(field => NavigationConditions.Rejection(field.Conditions, license, permissions) != null))
        {
            throw new ApiException(403, "gantt_field_access", "Źródłowy widok wymaga niedostępnego pola.");
        }
        // A fingerprint the client got from an earlier read must still match the current revision;
        // a null fingerprint skips this check.
        if (fingerprint != null && fingerprint != origin.Revision)
        {
            throw new ApiException(409, "gantt_source_changed", "Definicja Gantta zmieniła się. Otwórz go ponownie.");
        }
        foreach (var plan in new[] { source.EventQuery, source.ResourceQuery })
        {
            foreach (var table in plan.Tables)
            {
                // Every table used by either query must be allowed, but read access is required
                // only for primary tables.
                await RequireTableAllowedAsync(table, ct, plan.PrimaryTables.Contains(table));
                if (plan.PrimaryTables.Contains(table))
                {
                    RequireTableReadAccess(table);
                }
            }
        }
        if (item.Table is { } parentTable)
        {
            await RequireTableAllowedAsync(parentTable, ct, true);
            RequireTableReadAccess(parentTable);
        }
        var schema = await ReadUtilityColumnsAsync(c, tx, info.Database, source.Table, ct);
        // The table needs an id column and at most 512 columns, and the start and end fields must
        // be date-like, because Gantt dates and editing depend on them.
        if (schema.Count > 512 || schema.Count == 0 || !schema.ContainsKey("id"))
        {
            throw SourceGanttDefinition.Bad("Tabela " + source.Table + " wymaga klucza id i do 512 kolumn.");
        }
        foreach (var field in new[] { source.StartField, source.EndField })
        {
            if (!schema.TryGetValue(field, out var value) || value.Type.ToLowerInvariant() is not ("date" or "datetime" or "timestamp"))
            {
                throw SourceGanttDefinition.Bad("Pole terminu " + source.Table + "." + field + " musi istnieć i mieć typ date/datetime/timestamp.");
            }
        }
        var analysisContext = new PascalExecutionContext(new Dictionary<string, string>(), "0", source.Table, "List")
        {
            LoginIdentity = new PascalLoginIdentity(identity.User.Id, identity.Branch?.Id)
        };
        return new AuthorizedGantt(origin, identity, role, license, permissions, schema, analysisContext);
    }

    private static void GanttPage(int offset, int limit, string? search, int maximum)
    {
        // offset must lie in 0..1,000,000, limit in 1..maximum, and search must be non-null (an
        // empty string is allowed), at most 200 characters and free of control characters;
        // anything else is rejected before any SQL is built.
        if (offset is < 0 or > 1_000_000 || limit is < 1 || limit > maximum || search is null || search.Length > 200
            || search.Any(char.IsControl))
        {
            throw SourceGanttDefinition.Bad("Niepoprawny zakres strony lub tekst wyszukiwania Gantta.");
        }
    }

    private static string? GanttResultExpression(AuthorizedGantt access, string field, string? boundSql = null)
    {
        var source = access.Origin.Definition;
        var sql = boundSql ?? source.EventQuery.Sql;
        var from = SourceReadTableQuery.TopLevel(sql).First(part => part.Text == "FROM");
        var table = source.Table;
        if (field.StartsWith(table + ".", StringComparison.OrdinalIgnoreCase))
        {
            field = field[(table.Length + 1)..];
        }
        // sql[6..] skips the leading "SELECT" keyword, which is six characters long, so the text
        // up to the top-level FROM is the projection list; a leading DISTINCT or ALL is then
        // dropped so it is not read as part of the first column.
        var values = Regex.Replace(sql[6..from.Position].Trim(), @"\A(?:DISTINCT|ALL)\s+", "", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        var quotedTable = GanttTableReference(sql, table);
        string? result = null;
        // Later projections overwrite earlier matches, so when several pieces yield the same field
        // the last one in the SELECT list wins, which matches how a reader resolves a duplicated
        // column name.
        foreach (var piece in SourceReadTableQuery.SplitProjection(values))
        {
            var raw = piece.Trim();
            // Only the last top-level AS counts as the column alias, so a CAST(... AS CHAR) inside
            // the expression is not mistaken for it.
            var outer = SourceReadTableQuery.TopLevel(raw).LastOrDefault(token => token.Text == "AS");
            if (outer.Text != null)
            {
                if (raw[(outer.Position + 2)..].Trim().Trim('`').Equals(field, StringComparison.OrdinalIgnoreCase))
                {
                    result = raw[..outer.Position].Trim();
                }
                continue;
            }
            // A star projection, bare or qualified by the table reference, resolves a field only
            // if it exists in the table schema; the result is then qualified with that reference.
            if (raw == "*" || raw.Equals(quotedTable + ".*", StringComparison.OrdinalIgnoreCase)
                || raw.Equals("`" + quotedTable + "`.*", StringComparison.OrdinalIgnoreCase))
            {
                if (access.Schema.ContainsKey(field))
                {
                    result = Identifier(quotedTable) + "." + Identifier(field);
                }
                continue;
            }
            var match = Regex.Match(raw, @"\A(?:`?[A-Za-z_][A-Za-z0-9_]*`?\.)?`?(?<field>[A-Za-z_][A-Za-z0-9_]*)`?\z", RegexOptions.CultureInvariant);
            if (match.Success && match.Groups["field"].Value.Equals(field, StringComparison.OrdinalIgnoreCase))
            {
                result = raw;
            }
        }
        return result;
    }

    private static string GanttTitleExpression(AuthorizedGantt access, string sql, List<(string Name, object? Value)> args)
    {
        var template = access.Origin.Definition.EventTemplate;
        var pieces = new List<string>();
        void Literal(string text)
        {
            if (text.Length == 0)
            {
                return;
            }
            // Literal text is passed as numbered parameters rather than inlined, so template text
            // never becomes SQL; the number comes from pieces.Count, so every name is unique
            // within one expression.
            var name = "@ganttTitleLiteral" + pieces.Count.ToString();
            args.Add((name, text));
            pieces.Add(name);
        }
        var offset = 0;
        // Placeholders are written as :name: or #name#. NonBacktracking keeps matching linear on
        // template text. For "Job :nr: #who#" the pieces are the literal "Job ", the nr column,
        // the literal " " and the who column.
        foreach (Match match in Regex.Matches(template, @":(?<name>[A-Za-z_][A-Za-z0-9_.]*):|#(?<name>[A-Za-z_][A-Za-z0-9_.]*)#", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking))
        {
            Literal(template[offset..match.Index]);
            var name = match.Groups["name"].Value;
            var expression = GanttResultExpression(access, name, sql) ?? throw SourceGanttDefinition.Bad("Wyszukiwanie opisu wymaga projekcji pola " + name + ".");
            // Each field is cast to utf8mb4 text and NULL becomes an empty string, because CONCAT
            // returns NULL if any argument is NULL.
            pieces.Add("COALESCE(CAST((" + expression + ") AS CHAR CHARACTER SET utf8mb4),'')");
            offset = match.Index + match.Length;
        }
        Literal(template[offset..]);
        // A template with no pieces yields the empty SQL string literal rather than CONCAT() with
        // no arguments, which MySQL rejects.
        return pieces.Count == 0 ? "''" : "CONCAT(" + string.Join(',', pieces) + ")";
    }

    /// <summary>
    /// Builds a LIKE pattern that uses '=' as the escape character, so '=' is doubled first and
    /// then '%' and '_' are escaped; doing '=' last would double the escapes just added. "50%_a"
    /// becomes "%50=%=_a%". The SQL using this must declare ESCAPE '='.
    /// </summary>
    private static string GanttSearch(string value) => "%" + value.Replace("=", "==", StringComparison.Ordinal).Replace("%", "=%", StringComparison.Ordinal).Replace("_", "=_", StringComparison.Ordinal) + "%";

    private static string GanttId(string text)
    {
        // NumberStyles.None rejects signs, whitespace and separators, and zero or a negative value
        // is refused; the value is returned in canonical form, so "007" becomes "7".
        if (!long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value <= 0)
        {
            throw SourceGanttDefinition.Bad("Źródło Gantta wymaga dodatniego identyfikatora: " + text);
        }
        return value.ToString(CultureInfo.InvariantCulture);
    }

    private static string GanttResourceId(string text)
    {
        // Unlike an event id, a resource id may be signed, zero, or carry surrounding whitespace.
        if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
        {
            throw SourceGanttDefinition.Bad("Źródło Gantta wymaga liczbowego identyfikatora zasobu: " + text);
        }
        return value.ToString(CultureInfo.InvariantCulture);
    }

    private static SourceSqlBoundCommand GanttPageSql(SourceSqlBoundCommand bound, int offset, int limit, string alias)
    {
        var sql = bound.Sql;
        // A query that already has a top-level LIMIT is wrapped as a derived table, because
        // appending a second LIMIT to it would be invalid SQL.
        if (SourceReadTableQuery.TopLevel(sql).Any(part => part.Text == "LIMIT"))
        {
            sql = "SELECT * FROM (" + sql + ") AS " + Identifier(alias);
        }
        // One extra row is requested (limit + 1) so the caller can tell whether another page
        // exists without a separate COUNT; for limit 50 the query asks for 51 rows.
        return new SourceSqlBoundCommand(sql + " LIMIT @ganttPageLimit OFFSET @ganttPageOffset",
            [.. bound.Parameters, ("@ganttPageLimit", limit + 1), ("@ganttPageOffset", offset)]);
    }

    private static async Task<List<Dictionary<string, string?>>> GanttRows(DbConnection c, DbTransaction? tx, SourceSqlBoundCommand bound, int maximum, IReadOnlySet<string> fields, CancellationToken ct)
    {
        await using var command = CreateCommand(c, tx, bound.Sql);
        foreach (var (name, value) in bound.Parameters)
        {
            BusinessDb.AddWithValue(command.Parameters, name, value ?? DBNull.Value);
        }
        await using var lease = await MySqlReadLease.OpenAsync(command, ct, "MariaDB/MySQL", CommandBehavior.Default);
        var reader = lease.Reader;
        if (reader.FieldCount > 512)
        {
            throw SourceGanttDefinition.Bad("Projekcja Gantta przekracza 512 kolumn.");
        }
        var rows = new List<Dictionary<string, string?>>();
        // Reading stops at maximum rows even if the reader has more rows.
        while (rows.Count < maximum && await reader.ReadAsync(ct))
        {
            var result = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < reader.FieldCount; index++)
            {
                // Only the requested columns are kept, and each value is capped at 16,000
                // characters.
                if (fields.Contains(reader.GetName(index)))
                {
                    var item = reader.IsDBNull(index) ? null : SourceCalendarQuery.Text(reader.GetValue(index));
                    if (item?.Length > 16_000)
                    {
                        throw SourceGanttDefinition.Bad("Pole " + reader.GetName(index) + " przekracza limit opisu Gantta.");
                    }
                    result[reader.GetName(index)] = item;
                }
            }
            rows.Add(result);
        }
        return rows;
    }

    private static string? GanttCell(IReadOnlyDictionary<string, string?> row, string name, string table)
    {
        // The field may be present bare or qualified with the table name; if both forms are
        // absent, the row comes from a projection that does not include the field.
        if (!row.ContainsKey(name) && !row.ContainsKey(table + "." + name))
        {
            throw SourceGanttDefinition.Bad("Wynik zapytania Gantta nie zawiera pola " + name + " (tabela " + table + ").");
        }
        return SourceCalendarTemplate.Value(row, name, table);
    }

    private static void GanttUnchanged(Func<SourceGanttOrigin> current, AuthorizedGantt access)
    {
        var latest = current();
        if (latest.Revision != access.Origin.Revision) throw new ApiException(409, "gantt_source_changed", "Definicja Gantta zmieniła się podczas odczytu.");
    }

    internal Task<SourceGanttOptions> SourceGanttOptionsAsync(Func<SourceGanttOrigin> current, string scope, CancellationToken ct)
    {
        return ReadAsync(async (c, tx, info, token) =>
        {
            var access = await AuthorizeSourceGanttAsync(c, tx, info, current, scope, null, token);
            var source = access.Origin.Definition;
            // The revision is checked again after the awaited authorization, so options are never
            // built from a definition that changed during the read.
            GanttUnchanged(current, access);
            return new SourceGanttOptions(scope, access.Origin.Revision, access.Origin.Item.Caption, source.ResourceCaption, source.ForceGantt,
                source.MinutesPerSlot, source.TimelineDays, !GanttCanEdit(access))
            {
                WriteSupported = GanttCanEdit(access) || GanttCanCreate(access),
                CanCreate = GanttCanCreate(access),
                CanEditDates = GanttCanEdit(access),
                DateOnly = access.Schema[source.StartField].Type.Equals("date", StringComparison.OrdinalIgnoreCase)
                           && access.Schema[source.EndField].Type.Equals("date", StringComparison.OrdinalIgnoreCase),
                StartDateOnly = access.Schema[source.StartField].Type.Equals("date", StringComparison.OrdinalIgnoreCase),
                EndDateOnly = access.Schema[source.EndField].Type.Equals("date", StringComparison.OrdinalIgnoreCase),
            };
        }, ct);
    }
}
