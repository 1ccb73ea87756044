/*
 * Works out the text value of one field for a new gantt record from the field's configured
 * expression. Two fixed markers yield today's date or the logged-in user's id. A "#symbols#"
 * prefix reserves the next number from the named numbering. An "sql:" prefix runs a query that
 * must return exactly one column and one row. Any other expression is returned unchanged as
 * literal text.
 */
using System.Data.Common;
using System.Globalization;
using System.Runtime.ExceptionServices;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    private async Task<string> GanttCreateValue(
        SourceGanttFormField field,
        AuthorizedGantt access,
        DateTime now,
        DbConnection c,
        DbTransaction? tx,
        ConnectionInfo info,
        string resource,
        CancellationToken ct)
    {
        string expression = GanttValue(field);
        SourceGanttDefinition definition = access.Origin.Definition;
        // For example, a now of 5 March 2024 gives "2024-03-05", using the invariant culture and
        // no time part.
        if (expression == ":now_date:")
        {
            return now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        if (expression == ":login_id:")
        {
            return access.Identity.User.Id;
        }
        if (expression.StartsWith("#symbols#", StringComparison.Ordinal))
        {
            // The third argument marks dk_symbols as a primary table, matching how the sql branch
            // passes its primary flag.
            await RequireTableAllowedAsync("dk_symbols", ct, true);
            PascalExecutionContext symbolContext = new(
                new Dictionary<string, string>(),
                "0",
                definition.Table,
                "New")
            {
                LoginIdentity = access.State.LoginIdentity
            };
            InvoiceSymbolSelection selection = new(
                field.Name,
                expression["#symbols#".Length..],
                null,
                new Dictionary<string, string>());
            InvoiceSymbolIdentity symbolIdentity = await GanttNumberIdentity(
                c,
                tx,
                info,
                access,
                ct);
            InvoiceSymbolReservation symbol = await SourceRecordNumbering.ReserveAsync(
                c,
                tx,
                info,
                selection,
                symbolContext,
                symbolIdentity,
                ct);
            // An empty number means no active numbering produced a value, so this throws instead
            // of saving a blank field.
            if (symbol.Number.Length == 0)
            {
                throw SourceGanttDefinition.Bad(
                    $"Brakuje aktywnej numeracji {expression["#symbols#".Length..]}.");
            }
            return symbol.Number;
        }
        if (!expression.StartsWith("sql:", StringComparison.Ordinal))
        {
            return expression;
        }
        // For example, "sql:SELECT x FROM t WHERE r = :relation:" keeps the query after the prefix
        // and swaps in :gantt_create_resource:. The context below binds that placeholder to the
        // resource argument.
        string resolved = expression[4..].Replace(
            ":relation:",
            ":gantt_create_resource:",
            StringComparison.Ordinal);
        SourceReadTableQuery typed = SourceReadTableQuery.Create(
            new Dictionary<string, string>
            {
                ["table"] = definition.ResourceTable,
                ["query"] = resolved
            },
            []);
        // Every table the query reads is checked before it runs. Primary tables get the stricter
        // primary check.
        foreach (string table in typed.Tables)
        {
            await RequireTableAllowedAsync(
                table,
                ct,
                typed.PrimaryTables.Contains(table));
        }
        PascalExecutionContext context = new(
            new Dictionary<string, string>
            {
                ["gantt_create_resource"] = resource
            },
            "0",
            definition.Table,
            "New")
        {
            LoginIdentity = access.State.LoginIdentity
        };
        SourceSqlBoundCommand command = typed.Bind("0", context);
        // LIMIT 2 reads just enough rows to tell one result from several without fetching the
        // whole set.
        await using DbCommand read = CreateCommand(
            c,
            tx,
            $"SELECT * FROM ({command.Sql}) AS g5_gantt_child_value LIMIT 2");
        foreach ((string parameter, object? parameterValue) in command.Parameters)
        {
            // Null parameter values are sent as DBNull.Value.
            BusinessDb.AddWithValue(read.Parameters, parameter, parameterValue ?? DBNull.Value);
        }
        await using DbDataReader reader = await read.ExecuteReaderAsync(ct);
        if (reader.FieldCount != 1 || !await reader.ReadAsync(ct))
        {
            throw SourceGanttDefinition.Bad(
                $"Zapytanie pola pozycji {field.Name} nie zwróciło jednej wartości.");
        }
        // A SQL NULL becomes an empty string rather than an error.
        string value = reader.IsDBNull(0)
            ? string.Empty
            : SqlTextValue.Read(reader, 0);
        // A second row or a value longer than 16000 characters is rejected with the same message
        // as an empty result.
        if (await reader.ReadAsync(ct) || value.Length > 16000)
        {
            throw SourceGanttDefinition.Bad(
                $"Zapytanie pola pozycji {field.Name} nie zwróciło jednej wartości.");
        }
        return value;
    }
}
