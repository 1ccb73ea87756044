using System.Globalization;
using System.Text;
using System.Text.Json;

namespace RalroRen.Web.Diagnostics;

public sealed partial class OperationTimings
{
    private static readonly JsonSerializerOptions LineOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Counts the run in its latency histograms (server side for "VERB /path" operations; user
    /// total and network fetch for client operations) and queues it for the day file when it is
    /// strictly slower than the threshold.
    /// </summary>
    public void Record(TimingEntry entry)
    {
        if (!Enabled) return;
        if (LatencyGroup(entry.Operation) is { } group && _latencies.TryGetValue(group, out var histograms))
        {
            var client = group == entry.Operation;
            Count(histograms[client ? 2 : 0], entry.TotalMs);
            if (client && entry.Stages.FirstOrDefault(stage => stage.Name is "fetch" or "api") is { } network)
                Count(histograms[1], network.TotalMs);
        }
        if (entry.TotalMs > ThresholdMs) Enqueue(new Queued(entry.AtUtc, "operations", entry));
    }

    private static void Count(long[] counts, double milliseconds)
    {
        var slot = 0;
        while (slot < LatencyBoundsMs.Length && milliseconds > LatencyBoundsMs[slot]) slot++;
        Interlocked.Increment(ref counts[slot]);
    }

    /// <summary>
    /// Appends the entries as JSON lines to the category's file of that day, for example
    /// "sql-2026-03-02-poniedzialek.jsonl". A new file starts with a header line naming the kind,
    /// the date and the time zone. A file that would grow past the size limit is moved aside to
    /// ".1.jsonl" first (replacing an older one). Entries of a day more than a week back are
    /// counted as stale and not written.
    /// </summary>
    private async Task WriteDay(string category, DateOnly date, IReadOnlyList<Queued> entries)
    {
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, _zone).DateTime);
        if (date < today.AddDays(-7))
        {
            Interlocked.Add(ref _stale, entries.Count);
            return;
        }
        var name = category + "-" + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "-" + Days[(int)date.DayOfWeek];
        var path = Path.Combine(_directory, name + ".jsonl");
        var text = new StringBuilder();
        foreach (var entry in entries) text.Append(JsonSerializer.Serialize(entry.Entry, entry.Entry.GetType(), LineOptions)).Append('\n');
        var file = new FileInfo(path);
        if (file.Exists && file.Length + Encoding.UTF8.GetByteCount(text.ToString()) > _maximumFileBytes)
        {
            File.Move(path, Path.Combine(_directory, name + ".1.jsonl"), true);
            Interlocked.Increment(ref _sizeRotations);
            file.Refresh();
        }
        if (!file.Exists)
            text.Insert(0, JsonSerializer.Serialize(new Header(category, date, _zone.Id), LineOptions) + "\n");
        await File.AppendAllTextAsync(path, text.ToString());
        Interlocked.Add(ref _written, entries.Count);
    }
}
