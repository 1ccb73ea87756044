using System.Text.Json;

namespace RalroRen.Web.Support;

/// <summary>
/// What the help page last showed of the support replies: how many were visible, how many hidden,
/// and the time of the newest reply it knew of.
/// </summary>
public sealed record SupportReplySnapshot(int VisibleCount, int HiddenCount, DateTimeOffset? KnownAt)
{
    public static SupportReplySnapshot Empty { get; } = new(0, 0, null);
}

/// <summary>
/// Counts the support replies from the moment counting began on this machine. With a path the
/// snapshot and that moment survive a restart; without one they last as long as the process.
/// </summary>
public sealed class SupportReplyCounter
{
    private readonly object _gate = new();
    private SupportReplySnapshot _snapshot = SupportReplySnapshot.Empty;

    public SupportReplyCounter()
    {
        EarliestAt = DateTimeOffset.UtcNow;
    }

    public SupportReplyCounter(string path)
    {
        var stored = Read(path);
        if (stored is null)
        {
            // The first start on this machine begins the count now and remembers when.
            EarliestAt = DateTimeOffset.UtcNow;
            Write(path, new StoredCounter(EarliestAt, 0, 0, null));
            return;
        }
        EarliestAt = stored.EarliestAt;
        _snapshot = new SupportReplySnapshot(Math.Max(0, stored.VisibleCount), Math.Max(0, stored.HiddenCount), stored.KnownAt);
    }

    /// <summary>The moment from which replies are counted.</summary>
    public DateTimeOffset EarliestAt { get; }

    public SupportReplySnapshot Snapshot
    {
        get { lock (_gate) return _snapshot; }
    }

    private static StoredCounter? Read(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<StoredCounter>(File.ReadAllText(path)) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable file starts the count again rather than stopping the start.
            return null;
        }
    }

    private static void Write(string path, StoredCounter counter)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, JsonSerializer.Serialize(counter));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Without a writable folder the count lasts for this run only.
        }
    }

    private sealed record StoredCounter(DateTimeOffset EarliestAt, int VisibleCount, int HiddenCount, DateTimeOffset? KnownAt);
}
