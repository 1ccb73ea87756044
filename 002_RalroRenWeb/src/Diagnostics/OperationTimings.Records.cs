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

    /// <summary>
    /// Records a client-side timing sample. Every value must be finite and within 0 to 300000 ms
    /// (five minutes), the operation one of the client operations, and the identity fields at
    /// most 240 characters without control characters; anything else is refused with 400. Each
    /// operation keeps only the stages it measures. Returns whether timings are being recorded.
    /// </summary>
    public bool RecordClientOpen(ClientOpenTiming timing)
    {
        var values = new[] { timing.TotalMs, timing.FetchMs, timing.DictionariesMs, timing.RenderMs, timing.ShowMs, timing.StartupMs, timing.QueueMs, timing.PageEventMs, timing.ValidationMs, timing.PreparationMs, timing.CloseMs, timing.ShowEventMs };
        if (values.Any(value => !double.IsFinite(value) || value is < 0 or > 300000) ||
            timing.Operation is not ("form.open-client" or "form.page-client" or "form.save-client" or "list.load-client" or "form.child-client" or "list.refresh-after-save" or "ui.long-task"))
            throw new Database.ApiException(400, "timing_invalid", "Niepoprawny pomiar czasu.");
        if (new[] { timing.Module, timing.FormKey, timing.Source }.Any(value => value is not null && (value.Length > 240 || value.Any(char.IsControl))))
            throw new Database.ApiException(400, "timing_invalid", "Niepoprawna tożsamość pomiaru formularza.");
        TimingStage Stage(string name, double milliseconds, int count = 1) => new(name, count, milliseconds, milliseconds);
        TimingStage[] stages = timing.Operation switch
        {
            "form.child-client" => [Stage("queue", timing.QueueMs), Stage("fetch", timing.FetchMs), Stage("render", timing.RenderMs)],
            "form.page-client" => [Stage("page-event", timing.PageEventMs), Stage("render", timing.RenderMs)],
            "form.save-client" => [Stage("validation", timing.ValidationMs), Stage("preparation", timing.PreparationMs), Stage("api", timing.FetchMs), Stage("close-event", timing.CloseMs)],
            "list.refresh-after-save" => [Stage("fetch", timing.FetchMs), Stage("render", timing.RenderMs)],
            _ => [Stage("fetch", timing.FetchMs), Stage("dictionaries", timing.DictionariesMs), Stage("render", timing.RenderMs), Stage("show", timing.ShowMs), Stage("show-event", timing.ShowEventMs, timing.ShowEventMs > 0 ? 1 : 0), Stage("startup", timing.StartupMs)]
        };
        // A failed client operation is stored with status 422, a successful one with 200.
        Record(new(DateTimeOffset.UtcNow, timing.Operation, timing.Succeeded ? 200 : 422, timing.TotalMs, stages)
        { Module = timing.Module, FormKey = timing.FormKey, Source = timing.Source });
        return Enabled;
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
