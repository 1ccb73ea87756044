/*
 * Serves the utility endpoints. It reports the build version and diagnostics, totals table
 * statistics from INFORMATION_SCHEMA for the session's database, and passes maintenance requests
 * to the administration tools. It also computes simple interest and cashier change with static
 * methods that need no state. Instance methods use the injected session, runtime and
 * administration tools. The static calculators reject bad input with a 400 ApiException.
 */
using System.Data.Common;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;

namespace RalroRen.Web.Tools;

public sealed class UtilityTools(DatabaseSession database, UtilityRuntime runtime, AdministrationTools administration)
{
    /// <summary>
    /// Keeps three version parts (major.minor.build). If the assembly has no version, the throw
    /// happens during static initialization, on first use of the type.
    /// </summary>
    public static string Version { get; } = typeof(UtilityTools).Assembly.GetName().Version?.ToString(3) ?? throw new InvalidOperationException("Brak wersji kompilacji programu.");
    public static string DisplayVersion { get; } = BuildVersionLabel();

    private static string BuildVersionLabel()
    {
        var entry = System.Reflection.Assembly.GetEntryAssembly();
        // Uses the entry assembly only when its name matches the brand name, for example not under
        // a test host. Otherwise it reads this library's own metadata.
        var assembly = entry?.GetName().Name == ProductIdentity.Brand.Name ? entry : typeof(UtilityTools).Assembly;
        var stamp = assembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "ReleaseBuildTimestamp")?.Value;
        // Falls back to the plain Version when the stamp attribute is missing or FromBuildStamp
        // yields null.
        return ReleaseVersionLabel.FromBuildStamp(stamp) ?? Version;
    }

    /// <summary>
    /// A null Connection from the status yields connected false with null database and
    /// serverVersion.
    /// </summary>
    public async Task<object> DiagnosticsAsync(int printJobsCount, CancellationToken ct) => DescribeDiagnostics((await database.GetStatusAsync(ct)).Connection, printJobsCount);

    internal object DescribeDiagnostics(ConnectionInfo? connection, int printJobsCount) => new
    {
        version = Version,
        displayVersion = DisplayVersion,
        processId = Environment.ProcessId,
        runtime = RuntimeInformation.FrameworkDescription,
        uptime = runtime.Uptime(),
        connected = connection is not null,
        database = connection?.Database,
        serverVersion = connection?.ServerVersion,
        migration = true,
        printJobs = printJobsCount,
        warnings = new[] { "Prototyp obsługuje jedną aktywną sesję bazy. Diagnostyka nie wykonuje napraw ani zmian struktury." }
    };

    public Task<DatabaseStatistics> StatisticsAsync(CancellationToken ct) => database.QueryAsync(async (c, tx, info, token) =>
    {
        // BINARY makes the schema-name match exact and case-sensitive, so only the session's own
        // database is counted.
        await using var command = DatabaseSession.Command(c, tx, "SELECT TABLE_TYPE,ENGINE,TABLE_ROWS,DATA_LENGTH,INDEX_LENGTH FROM INFORMATION_SCHEMA.TABLES WHERE BINARY TABLE_SCHEMA=BINARY @db");
        BusinessDb.AddWithValue(command.Parameters, "@db", info.Database);
        await using var reader = await command.ExecuteReaderAsync(token);
        int tables = 0, views = 0; decimal rows = 0, dataBytes = 0, indexBytes = 0;
        var engines = new SortedDictionary<string, int>(StringComparer.Ordinal);
        while (await reader.ReadAsync(token))
        {
            // Views are only counted. They are left out of the engine tally and the row and size
            // sums.
            if (reader.GetString(0) == "VIEW") { views++; continue; }
            tables++;
            // Tables whose ENGINE is NULL are grouped under "UNKNOWN" rather than dropped.
            var engine = reader.IsDBNull(1) ? "UNKNOWN" : reader.GetString(1);
            engines[engine] = engines.GetValueOrDefault(engine) + 1;
            rows += Number(reader, 2);
            dataBytes += Number(reader, 3);
            indexBytes += Number(reader, 4);
        }
        // The total size is data plus index bytes, e.g. 100 + 50 = 150. Engines come out in
        // ordinal key order from the SortedDictionary.
        return new DatabaseStatistics(info.Database, tables, views, rows, dataBytes, indexBytes, dataBytes + indexBytes, true, engines.Select(e => new EngineStatistics(e.Key, e.Value)).ToArray());
    }, ct);

    public async Task<object> MaintenanceAsync(CancellationToken ct) => await administration.MaintenanceOverviewAsync(ct);

    public static object Interest(InterestRequest request)
    {
        ApiException Invalid() => new(400, "invalid_interest", "Podaj kwotę 0–1 000 000 000 000, roczną stopę 0–1000%, poprawne daty 1900–2100 i podstawę 365 lub 366 dni.");
        // A null request, out-of-range amounts, a year basis other than 365 or 366, non-ISO dates
        // or years outside 1900–2100 all raise the same error.
        if (request is null || request.Principal is < 0 or > 1_000_000_000_000m || request.AnnualRate is < 0 or > 1000m || request.DaysInYear is not (365 or 366)
            || !DateOnly.TryParseExact(request.StartDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)
            || !DateOnly.TryParseExact(request.EndDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var end)
            || start.Year is < 1900 or > 2100 || end.Year is < 1900 or > 2100) throw Invalid();
        // Counts the end day but not the start day, e.g. 2024-01-01 to 2024-01-31 gives 30.
        var days = end.DayNumber - start.DayNumber;
        // Rejects reversed dates and spans over 36600 days, about a century.
        if (days is < 0 or > 36600) throw Invalid();
        // Multiplies before dividing to keep decimal precision, e.g. 1000 × 10 / 100 × 30 / 365 ≈
        // 8.2192. That rounds to 8.22, so totalDue is 1008.22.
        var exact = request.Principal * request.AnnualRate / 100m * days / request.DaysInYear;
        // Rounds midpoints away from zero, so 0.125 becomes 0.13, not the banker's 0.12.
        var rounded = decimal.Round(exact, 2, MidpointRounding.AwayFromZero);
        return new { principal = request.Principal, annualRate = request.AnnualRate, startDate = request.StartDate, endDate = request.EndDate, daysInYear = request.DaysInYear, days, exactInterest = exact, roundedInterest = rounded, totalDue = request.Principal + rounded, method = "Dzień początkowy pominięty, dzień końcowy wliczony. Odsetki proste; stopa podana przez użytkownika." };
    }

    /// <summary>
    /// Treats NULL size or row columns as 0, so missing statistics don't break the sums.
    /// </summary>
    private static decimal Number(DbDataReader reader, int index) => reader.IsDBNull(index) ? 0 : Convert.ToDecimal(reader.GetValue(index), CultureInfo.InvariantCulture);

    public static object Cashier(CashierRequest request)
    {
        // Comparing with the value rounded to two places rejects amounts with more decimals, e.g.
        // 10.005.
        if (request is null || request.Due is < 0 or > 1_000_000_000_000m || request.Paid is < 0 or > 1_000_000_000_000m || decimal.Round(request.Due, 2) != request.Due || decimal.Round(request.Paid, 2) != request.Paid) throw new ApiException(400, "invalid_cashier", "Podaj nieujemne kwoty w PLN z maksymalnie dwoma miejscami po przecinku.");
        // Both values clamp at zero, so at most one is positive: due 50 and paid 70 gives change
        // 20, shortfall 0.
        return new { due = request.Due, paid = request.Paid, change = Math.Max(request.Paid - request.Due, 0m), shortfall = Math.Max(request.Due - request.Paid, 0m), currency = "PLN" };
    }
}
