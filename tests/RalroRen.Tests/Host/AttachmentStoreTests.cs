using Microsoft.Extensions.Configuration;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database;

namespace RalroRen.Tests.Host;

// Attachments kept in a folder: stored under the record's folder and never overwritten, read back
// from the record's "-0" twin or the folder used before, and their thumbnails cached until the
// record, table or database is marked changed.
public sealed class AttachmentStoreTests : IDisposable
{
    /// <summary>
    /// A unique folder for each test. Root is a subfolder, so a "previous" folder can sit beside
    /// it.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "attachments-" + Guid.NewGuid().ToString("N"));
    private string Root => Path.Combine(_folder, "current");

    public void Dispose()
    {
        // The folder exists only if a test wrote into it.
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task AStoredFileIsReadBackAndNeverOverwritten()
    {
        await AttachmentLocal.Upload(Root, "dk_faktury-5/umowa.pdf", [1, 2, 3], default);

        Assert.Equal(new byte[] { 1, 2, 3 }, await AttachmentLocal.Download(Root, "dk_faktury-5/umowa.pdf", null, 3, 100, default));
        // A second upload to the same path is refused with 422, and the first file's bytes stay
        // unchanged.
        Assert.Equal(422, (await Assert.ThrowsAsync<ApiException>(() => AttachmentLocal.Upload(Root, "dk_faktury-5/umowa.pdf", [9], default))).StatusCode);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(Root, "dk_faktury-5", "umowa.pdf")));
        // A path that climbs out with ".." or puts a backslash inside a name is refused with 400
        // before any disk access.
        Assert.Equal(400, Assert.Throws<ApiException>(() => AttachmentLocal.Resolve(Root, "dk_faktury-5/../../poza.pdf")).StatusCode);
        Assert.Equal(400, Assert.Throws<ApiException>(() => AttachmentLocal.Resolve(Root, "dk_faktury-5/a\\b.pdf")).StatusCode);
    }

    [Fact]
    public async Task AFileIsFoundInTheTwinFolderAndInThePreviousFolder()
    {
        var previous = Path.Combine(_folder, "previous");
        await AttachmentLocal.Upload(Root, "dk_faktury-5-0/stary.pdf", [4], default);
        await AttachmentLocal.Upload(previous, "dk_faktury-6/przeniesiony.pdf", [5], default);

        // Asking for "-5" finds the file stored under the "-5-0" folder given as the twin.
        Assert.Equal(new byte[] { 4 }, await AttachmentLocal.Download(Root, "dk_faktury-5/stary.pdf", "dk_faktury-5-0/stary.pdf", 1, 100, default));
        // The folder used before is passed last and is searched when the current one has no match.
        Assert.Equal(new byte[] { 5 }, await AttachmentLocal.Download(Root, "dk_faktury-6/przeniesiony.pdf", "dk_faktury-6-0/przeniesiony.pdf", 1, 100, default, previous));
    }

    /// <summary>
    /// The smallest bytes the cache takes as a JPEG: start marker FF D8 and end marker FF D9.
    /// </summary>
    private static readonly byte[] Jpeg = [0xFF, 0xD8, 0, 0xFF, 0xD9];
    private static readonly ConnectionInfo Database = new("localhost", 3306, "biuro", "u", "", "", default);

    [Fact]
    public async Task ThumbnailsAreCachedAndStampsChangeWithTheirScope()
    {
        var cache = new ThumbnailCache(new ConfigurationBuilder().AddInMemoryCollection(
            new Dictionary<string, string?> { ["ThumbnailCachePath"] = Path.Combine(_folder, "thumbs") }).Build());
        var made = 0;
        Task<byte[]> Make(CancellationToken _) { made++; return Task.FromResult(Jpeg); }

        // The second call is served from the cache, so Make runs once.
        Assert.Equal(Jpeg, await cache.GetAsync("dk_faktury/5/a.jpg", Make));
        Assert.Equal(Jpeg, await cache.GetAsync("dk_faktury/5/a.jpg", Make));
        Assert.Equal(1, made);
        // Bytes without the JPEG markers are refused with 422 rather than cached.
        Assert.Equal(422, (await Assert.ThrowsAsync<ApiException>(() => cache.GetAsync("dk_faktury/6/a.jpg", _ => Task.FromResult(new byte[] { 1, 2, 3, 4, 5 })))).StatusCode);

        var invoice = cache.Revision(Database, "dk_faktury", "5");
        var order = cache.Revision(Database, "dk_zamowienia", "5");
        // Invalidating one record changes only that record's stamp. The same id in another table
        // keeps its stamp.
        cache.Invalidate(Database, "dk_faktury", "5");
        Assert.NotEqual(invoice, cache.Revision(Database, "dk_faktury", "5"));
        Assert.Equal(order, cache.Revision(Database, "dk_zamowienia", "5"));
        // Invalidating the database changes the stamps of every table in it.
        cache.InvalidateDatabase(Database);
        Assert.NotEqual(order, cache.Revision(Database, "dk_zamowienia", "5"));
    }
}
