/*
 * Checks that dk_waluty is transactional and has id, nazwa, kurs and z_dnia columns of fitting
 * types, then reads their catalog definitions and the precision and scale of kurs. Any mismatch
 * stops with a 422 ApiException. Disposal marks source backups as disposed, invalidates threads
 * and backups, then releases the application lease and the pool, in that order.
 */
using System.Data.Common;
using System.Text.Json;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private static async Task<(string ColumnDefinitionsJson, string CurrencyRateType, int CurrencyRatePrecision, int CurrencyRateScale)> ReadCurrencySchemaAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken ct)
    {
        await FormService.RequireTransactionalTable(c, tx, info.Database, "dk_waluty", ct);
        Dictionary<string, UtilityColumn> columns = await ReadUtilityColumnsAsync(c, tx, info.Database, "dk_waluty", ct);
        // The check short-circuits, so whenever no exception is thrown, rate has been assigned,
        // and the decimal check after the loop relies on that.
        if (!columns.TryGetValue("id", out UtilityColumn? id) || !IntegerType(id.Type) ||
            !columns.TryGetValue("nazwa", out UtilityColumn? name) || !TextType(name.Type) ||
            !columns.TryGetValue("kurs", out UtilityColumn? rate) || rate.Type is not ("float" or "double" or "decimal") ||
            !columns.TryGetValue("z_dnia", out UtilityColumn? day) || day.Type != "date")
        {
            throw new ApiException(422, "reference_currency_schema", "Import wymaga tabeli InnoDB dk_waluty z polami id, nazwa, kurs (liczba) i z_dnia (data). Struktury bazy nie zmieniono.");
        }

        await using DbCommand schema = Command(c, tx, "SELECT COLUMN_NAME,COLUMN_TYPE,IS_NULLABLE,NUMERIC_PRECISION,NUMERIC_SCALE,EXTRA FROM information_schema.columns WHERE TABLE_SCHEMA=@db AND TABLE_NAME='dk_waluty' AND COLUMN_NAME IN ('id','nazwa','kurs','z_dnia') ORDER BY ORDINAL_POSITION");
        BusinessDb.AddWithValue(schema.Parameters, "@db", info.Database);
        await using DbDataReader reader = await schema.ExecuteReaderAsync(ct);
        List<string[]> columnDefinitions = [];
        int precision = 0, scale = 0;
        while (await reader.ReadAsync(ct))
        {
            // Each row becomes strings in SELECT order: 0 is the name, 3 the precision, 4 the
            // scale and 5 EXTRA, and DBNull turns into an empty string.
            string[] value = Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture) ?? "").ToArray();
            columnDefinitions.Add(value);
            if (value[5].Contains("GENERATED", StringComparison.OrdinalIgnoreCase))
                throw new ApiException(422, "reference_currency_schema", "Import nie zapisuje generowanych kolumn tabeli dk_waluty.");
            if (value[0].Equals("kurs", StringComparison.OrdinalIgnoreCase))
            {
                // A failed parse, as with an empty precision, leaves the value at 0, which only
                // matters when kurs is decimal.
                _ = int.TryParse(value[3], out precision);
                _ = int.TryParse(value[4], out scale);
            }
        }
        // For example, decimal(10,4) passes, while decimal(65,31) fails because its scale is above
        // 30.
        if (rate.Type == "decimal" && (precision is < 1 or > 65 || scale is < 0 or > 30 || scale > precision))
            throw new ApiException(422, "reference_currency_schema", "Nieprawidłowa precyzja pola dk_waluty.kurs.");
        // The definitions are serialized as a JSON array of string arrays in ordinal column order.
        return (JsonSerializer.Serialize(columnDefinitions), rate.Type, precision, scale);
    }

    private async Task ReleaseApplicationLeaseAsync()
    {
        try
        {
            // The field is cleared before disposal, so a repeated call finds null and disposes
            // nothing. A lease this session does not own is dropped but not disposed.
            LegacyApplicationLease? leaseToRelease = _applicationLease;
            _applicationLease = null;
            if (leaseToRelease != null && _ownsApplicationLease)
                await leaseToRelease.DisposeAsync();
        }
        catch (Exception exception) { _errors?.RecordException(exception, "login", "session/release", "license_session_cleanup"); }
    }

    /// <summary>
    /// Ends the session: its background jobs and backups stop first, then the application lease
    /// and the connection pool are released.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Interlocked.Exchange(ref _sourceBackupDisposed, 1);
        InvalidateSourceThreads();
        InvalidateSourceBackups();
        // Lease errors are recorded rather than rethrown, so the pool is still disposed.
        await ReleaseApplicationLeaseAsync();
        await DisposeSessionPoolAsync();
    }
}
