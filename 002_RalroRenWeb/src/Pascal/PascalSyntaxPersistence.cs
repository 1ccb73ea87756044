/*
 * Queues Pascal syntax snapshots for background encoding and storage in a source artifact cache.
 * Schedule is the producer and RunAsync the single consumer, which drains the channel and hands
 * each job to Write. Schedule accepts a job only while RunAsync is running, the snapshot is at
 * most 4,000,000 bytes and the channel has room. When RunAsync ends it clears the running flag and
 * completes the writer, so any later Schedule call returns false. Write can also be called
 * directly, without the queue.
 */
namespace RalroRen.Web.Pascal;

internal sealed class PascalSyntaxPersistence
{
    /// <summary>
    /// Four slots with the default Wait full mode make TryWrite return false instead of blocking,
    /// so Schedule drops a fifth pending job rather than stall its caller.
    /// </summary>
    private readonly System.Threading.Channels.Channel<Job> _jobs =
        System.Threading.Channels.Channel.CreateBounded<Job>(
            new System.Threading.Channels.BoundedChannelOptions(4) { SingleReader = true });
    /// <summary>
    /// Volatile so Schedule on other threads sees RunAsync set and clear the flag; before RunAsync
    /// starts, every job is refused.
    /// </summary>
    private volatile bool _running;

    internal bool Schedule(RalroRen.Web.Modules.SourceArtifactCache cache, string key, PascalDiskSyntax snapshot, long generation) =>
        snapshot.Bytes <= 4000000L && _running
        && _jobs.Writer.TryWrite(new Job(cache, key, snapshot, generation));

    internal async System.Threading.Tasks.Task RunAsync(System.Threading.CancellationToken stoppingToken)
    {
        _running = true;
        try
        {
            await foreach (Job job in _jobs.Reader.ReadAllAsync(stoppingToken))
            {
                // Items already buffered can still be yielded after cancellation, so this check
                // stops before writing them.
                if (stoppingToken.IsCancellationRequested)
                {
                    return;
                }
                Write(job.Cache, job.Key, job.Snapshot, job.Generation);
            }
        }
        catch (System.OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            return;
        }
        finally
        {
            _running = false;
            _jobs.Writer.TryComplete();
        }
    }

    internal static void Write(RalroRen.Web.Modules.SourceArtifactCache cache, string key, PascalDiskSyntax snapshot, long generation)
    {
        // A generation change since scheduling marks the snapshot stale, so it is dropped; the
        // same generation is passed on to cache.Write.
        if (cache.Generation != generation || !cache.Enabled)
        {
            return;
        }
        // An InvalidDataException from encoding or writing is swallowed: the job leaves no entry
        // and the consumer loop goes on.
        try
        {
            byte[] encoded;
            using (RalroRen.Web.Diagnostics.OperationTrace.Measure("pascal.syntax-encode"))
            {
                encoded = PascalSyntaxBinary.Encode(snapshot);
            }
            using (RalroRen.Web.Diagnostics.OperationTrace.Measure("pascal.disk-write"))
            {
                cache.Write(
                    "pascal",
                    key,
                    new PascalDiskEntry(encoded, snapshot.Hashes, snapshot.Candidates, snapshot.Bytes),
                    null,
                    generation);
            }
        }
        catch (System.IO.InvalidDataException)
        {
        }
    }

    private sealed record class Job(
        RalroRen.Web.Modules.SourceArtifactCache Cache,
        string Key,
        PascalDiskSyntax Snapshot,
        long Generation);
}
