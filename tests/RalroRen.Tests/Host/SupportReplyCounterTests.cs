using RalroRen.Web.Support;

namespace RalroRen.Tests.Host;

// The help page's reply counter: the moment counting began survives a restart, and a damaged
// file starts the count again instead of stopping the start.
public sealed class SupportReplyCounterTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, removed in Dispose.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "support-replies-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    [Fact]
    public void A_restart_keeps_the_moment_counting_began()
    {
        // The "support" subfolder does not exist yet. The first counter must create it and write
        // the file that the second one reads.
        var path = Path.Combine(_folder, "support", "support-replies.json");
        var first = new SupportReplyCounter(path);
        var again = new SupportReplyCounter(path);

        Assert.True(File.Exists(path));
        Assert.Equal(first.EarliestAt, again.EarliestAt);
        Assert.Equal(SupportReplySnapshot.Empty, again.Snapshot);
    }

    [Fact]
    public void A_damaged_file_starts_the_count_again()
    {
        var path = Path.Combine(_folder, "support-replies.json");
        Directory.CreateDirectory(_folder);
        // The file is invalid JSON. Construction must not throw; it starts a new count and writes
        // it, so a third counter reads the same moment.
        File.WriteAllText(path, "{ not json");
        // Taken before construction, so EarliestAt >= before shows the moment was set anew rather
        // than read.
        var before = DateTimeOffset.UtcNow;

        var counter = new SupportReplyCounter(path);

        Assert.True(counter.EarliestAt >= before);
        Assert.Equal(0, counter.Snapshot.VisibleCount);
        Assert.Equal(counter.EarliestAt, new SupportReplyCounter(path).EarliestAt);
    }
}
