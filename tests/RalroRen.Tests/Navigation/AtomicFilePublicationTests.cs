using RalroRen.Web.Tools;

namespace RalroRen.Tests.Navigation;

// Local preferences, layout splits and the reference-data store publish a fully written pending
// file over the live one; a reader must see either the old or the new content, never a mix.
public sealed class AtomicFilePublicationTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("publish-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task ReplacesTheLiveFileWithThePendingOne()
    {
        string live = Path.Combine(_folder, "layout-splits.json"), pending = live + ".tmp";
        await File.WriteAllTextAsync(live, "{\"old\":[1]}");
        await File.WriteAllTextAsync(pending, "{\"new\":[2]}");
        // The pending file is moved rather than copied, so it no longer exists once the live file
        // carries its content.
        await AtomicFilePublication.ReplaceAsync(pending, live, CancellationToken.None);
        Assert.Equal("{\"new\":[2]}", await File.ReadAllTextAsync(live));
        Assert.False(File.Exists(pending));
    }

    [Fact]
    public async Task LeavesTheLiveFileWhenCancelledOrWhenNothingIsPending()
    {
        string live = Path.Combine(_folder, "reference-data.json"), pending = live + ".pending";
        await File.WriteAllTextAsync(live, "kept");
        await File.WriteAllTextAsync(pending, "new");
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // A token cancelled beforehand throws before anything is published, so the live content
        // stays "kept".
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => AtomicFilePublication.ReplaceAsync(pending, live, cancelled.Token));
        Assert.Equal("kept", await File.ReadAllTextAsync(live));
        File.Delete(pending);
        // With nothing pending the call throws FileNotFoundException. It does not empty or delete
        // the live file.
        await Assert.ThrowsAsync<FileNotFoundException>(
            () => AtomicFilePublication.ReplaceAsync(pending, live, CancellationToken.None));
        Assert.Equal("kept", await File.ReadAllTextAsync(live));
    }
}
