/*
 * Runs a dashboard query with its bound parameters and turns the result into either a feed list or
 * one row of caption-labelled values. BoundDashboardCell opens the read lease, hands feed metrics
 * to DashboardFeedAsync and checks metric results itself. A result whose shape does not fit raises
 * a 422 ApiException with its own code.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using MySqlConnector;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>Longest text a dashboard value, feed field or dictionary label may hold.</summary>
    internal const int ShowTableHeightLimit = 1024;

    /// <summary>
    /// Reads up to limit feed rows. Columns are found by name (text, detail, time, tone, icon);
    /// text is required, a missing other column leaves that part of the entry empty.
    /// </summary>
    static async Task<IReadOnlyList<NavigationDashboardFeedEntry>> DashboardFeedAsync(
        DbDataReader reader, int limit, CancellationToken ct)
    {
        // Maps column names to ordinals case-insensitively; TryAdd keeps the first ordinal, so
        // columns Text and text both read the first.
        var fields = new FeedFieldReader { reader = reader, fields = new(StringComparer.OrdinalIgnoreCase) };
        for (var i = 0; i < reader.FieldCount; i++)
            fields.fields.TryAdd(reader.GetName(i), i);
        if (fields.IsMissing("text"))
            throw new ApiException(422, "dashboard_feed_columns", "Kanał musi zwracać kolumnę text.");
        // A missing column or a null value both become an empty string.
        string Field(string name) => fields.IsMissing(name) ? "" : fields.ReadValue(name) ?? "";
        var entries = new List<NavigationDashboardFeedEntry>();
        // The limit is tested before ReadAsync, so with limit 3 and ten rows exactly three rows
        // are consumed.
        while (entries.Count < limit && await reader.ReadAsync(ct))
            entries.Add(new(Field("text"), Field("detail"), Field("time"), Field("tone"), Field("icon")));
        return entries;
    }

    static async Task<NavigationDashboardCell> BoundDashboardCell(
        DbConnection connection,
        DbTransaction? transaction,
        SourceSqlBoundCommand bound,
        CancellationToken ct,
        SourceDashboardMetric metric,
        NavigationDashboardCell cell)
    {
        await using var command = Command(connection, transaction, bound.Sql);
        // Seconds, per ADO.NET.
        command.CommandTimeout = 3;
        foreach (var item in bound.Parameters)
            BusinessDb.AddWithValue(command.Parameters, item.Name, item.Value);
        await using var lease = await MySqlReadLease.OpenAsync(command, ct);
        var reader = lease.Reader;
        // A positive FeedLimit selects feed mode, which skips the caption and row checks below.
        if (metric.FeedLimit > 0)
        {
            var withFeed = cell with { Feed = await DashboardFeedAsync(reader, metric.FeedLimit, ct) };
            return withFeed;
        }
        if (reader.FieldCount != metric.Captions.Count)
            throw new ApiException(422, "dashboard_metric_columns",
                "Podpisy XML nie odpowiadają kolumnom wyniku.");
        // With no row, every caption still gets an entry, holding null.
        var available = await reader.ReadAsync(ct);
        var values = new List<NavigationDashboardValue>(metric.Captions.Count);
        for (var i = 0; i < metric.Captions.Count; i++)
        {
            // Column types are checked only when a row was read.
            if (available && reader.GetFieldType(i) == typeof(byte[]))
                throw new ApiException(422, "dashboard_metric_binary",
                    "Wskaźnik zwrócił dane binarne.");
            var value = available ? FormService.StoredValue(reader, i) : null;
            if (value?.Length > ShowTableHeightLimit)
                throw new ApiException(422, "dashboard_metric_size",
                    "Wartość wskaźnika przekracza 1024 znaki.");
            values.Add(new NavigationDashboardValue(metric.Captions[i], value));
        }
        // A second read proves more than one row; an empty result is accepted.
        if (available && await reader.ReadAsync(ct))
            throw new ApiException(422, "dashboard_metric_rows",
                "Zapytanie wskaźnika musi zwrócić najwyżej jeden wiersz.");
        return cell with { Values = values };
    }
}
