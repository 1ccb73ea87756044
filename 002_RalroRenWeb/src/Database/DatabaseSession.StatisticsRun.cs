/*
 * Runs one statistics report for the current account inside a query callback. It re-reads the
 * reports available for the menu, picks the requested one, and checks that it is supported and
 * unchanged since the client opened it. It then either takes a body produced by the report script
 * or executes compiled SQL, one command per period. Row reports return name/value pairs capped at
 * the request limit, while period reports return one summed value per period. Every table the
 * compiled commands read is permission-checked before any SQL runs, and script messages and host
 * effects are attached to the result.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Runtime.ExceptionServices;
using ExcelDataReader;
using FirebirdSql.Data.FirebirdClient;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using MySqlConnector;
using Microsoft.Data.Sqlite;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    public async Task<StatisticsResult> RunStatisticsAsync(NavigationMenu menu,
        StatisticsRequest request, CancellationToken token)
    {
        return await QueryAsync(async (c, tx, info, token) =>
        {
            var result = await CurrentStatisticsAsync(c, tx, info, menu, token);
            var report = result.SingleOrDefault(r => r.Id == request.Id)
                ?? throw new ApiException(404, "statistics_missing",
                    "Raport nie jest dostępny dla bieżącego konta.");
            if (!report.Supported)
                throw new ApiException(422, "statistics_source", report.UnsupportedReason
                    ?? "Nie można przygotować raportu.");
            // A differing fingerprint means the report definition changed after the client loaded
            // it, so the request's settings are rejected with 409 instead of being applied to the
            // new definition.
            if (request.Fingerprint != report.Fingerprint)
                throw new ApiException(409, "statistics_source_changed",
                    "Definicja raportu zmieniła się. Otwórz raport ponownie.");
            // Combos are resolved first because Periods and Compile below both read the resolved
            // report.
            report = await ResolveStatisticsCombosAsync(c, tx, report, request, token);
            var periods = SourceStatistics.Periods(report, request);
            if (report.VisibleFields.Contains("waluta") && string.IsNullOrWhiteSpace(request.Currency))
                throw new ApiException(422, "statistics_currency", "Podaj walutę raportu.");
            // A report with a non-empty Function gets no commands, so the table checks and the SQL
            // loop below do nothing for it. Otherwise commands are built from periods in order, so
            // commands[index] belongs to periods[index].
            var commands = report.Function.Length > 0 ? Array.Empty<StatisticsCommand>()
                : periods.Select(period => SourceStatistics.Compile(report, request, period, "@stat")).ToArray();
            // Tables are deduplicated case-insensitively, and the flag is true when any command
            // lists the table as primary.
            foreach (var table in commands.SelectMany(command => command.Source.Tables).Distinct(StringComparer.OrdinalIgnoreCase))
                await RequireTableAllowedAsync(table, token,
                    commands.Any(command => command.Source.PrimaryTables.Contains(table)));
            var (script, scriptBody) = await RunStatisticsScriptAsync(c, tx, info, menu, report, request, token);
            // A non-null script body short-circuits the SQL path, and the compiled commands are
            // never executed.
            if (scriptBody != null)
                return ScriptStatisticsResult(report, scriptBody, request.Limit, script);
            var rows = new List<IReadOnlyList<string>>();
            IReadOnlyList<string> header = Array.Empty<string>();
            var truncated = false;
            for (var index = 0; index < commands.Length; index++)
            {
                token.ThrowIfCancellationRequested();
                var command = commands[index];
                // Wrapping the source SQL in a derived table lets LIMIT bound any query shape.
                await using var cmd = Command(c, tx,
                    $"SELECT * FROM ({command.Source.Sql}) AS g5_statistics LIMIT @g5_stat_limit");
                foreach (var parameter in command.Parameters)
                    BusinessDb.AddWithValue(cmd.Parameters, parameter.Item1, parameter.Item2);
                // Row reports fetch one row past the limit so truncation can be detected: with
                // limit 100, up to 101 rows come back and the 101st sets truncated. Period reports
                // fetch 2 so the second ReadAsync can catch a query returning several rows.
                BusinessDb.AddWithValue(cmd.Parameters, "@g5_stat_limit",
                    report.Step == "row" ? request.Limit + 1 : 2);
                await using var lease = await MySqlReadLease.OpenAsync(cmd, token, "MariaDB/MySQL",
                    CommandBehavior.Default);
                var reader = lease.Reader;
                if (report.Step == "row")
                {
                    if (reader.FieldCount != 2)
                        throw new ApiException(422, "statistics_shape",
                            "Raport wierszowy musi zwracać nazwę i wartość.");
                    header = new[] { "Nazwa", "Wartość" };
                    while (await reader.ReadAsync(token))
                    {
                        // rows accumulates across all commands, so the cap applies to the combined
                        // output of every period.
                        if (rows.Count >= request.Limit)
                        {
                            truncated = true;
                            break;
                        }
                        var name = reader.IsDBNull(0)
                            ? ""
                            : Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture) ?? "";
                        if (report.Labels.TryGetValue(name, out var label))
                            name = label;
                        // Decimal columns are read as MySqlDecimal rather than through GetValue,
                        // so the server's value is not first converted to System.Decimal.
                        var value = reader.IsDBNull(1) ? null
                            : reader.GetFieldType(1) == typeof(decimal)
                                ? reader.GetFieldValue<MySqlDecimal>(1).ToString()
                                : Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture);
                        if (value != null)
                            value = SourceStatistics.Numeric(value, false);
                        // The length check runs after label substitution, so it limits the
                        // displayed name.
                        if (name.Length > 4096)
                            throw new ApiException(422, "statistics_value",
                                "Nazwa wyniku raportu przekracza limit.");
                        rows.Add(new[] { name, value });
                    }
                }
                else
                {
                    if (reader.FieldCount != 1)
                        throw new ApiException(422, "statistics_shape",
                            "Raport okresowy musi zwracać jedną wartość sumaryczną.");
                    string? value = null;
                    if (await reader.ReadAsync(token))
                        value = reader.IsDBNull(0) ? null
                            : reader.GetFieldType(0) == typeof(decimal)
                                ? reader.GetFieldValue<MySqlDecimal>(0).ToString()
                                : Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture);
                    if (await reader.ReadAsync(token))
                        throw new ApiException(422, "statistics_shape",
                            "Raport okresowy zwrócił wiele wierszy zamiast sumy.");
                    if (value != null)
                        value = SourceStatistics.Numeric(value, false);
                    // An empty result or a NULL sum is reported as "0" for that period.
                    rows.Add(new[] { periods[index].Caption, value ?? "0" });
                    header = new[] { "Okres", "Wartość" };
                }
            }
            // When no script ran, Messages and HostEffects are empty.
            return new StatisticsResult(report.Caption, report.Type, header, rows, truncated)
            {
                Messages = script?.Messages.ToArray() ?? Array.Empty<PascalMessage>(),
                HostEffects = script != null ? FormHostEffects.Project(script, true)
                    : new Dictionary<string, string>()
            };
        }, token);
    }
}
