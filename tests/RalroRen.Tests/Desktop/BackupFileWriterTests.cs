using RalroRen.Desktop;

namespace RalroRen.Tests.Desktop;

// Saving a backup, export or report to the place the user chose: the file is replaced whole or not
// at all.
public sealed class BackupFileWriterTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("backup-writer-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task ReplacesTheChosenFileAndLeavesNoTemporaryFile()
    {
        var destination = Path.Combine(_folder, "kopia.baz");
        await File.WriteAllTextAsync(destination, "stara kopia");

        // The old content is replaced whole by the new stream.
        await BackupFileWriter.SaveAsync(new MemoryStream("nowa kopia"u8.ToArray()), destination, CancellationToken.None);

        Assert.Equal("nowa kopia", await File.ReadAllTextAsync(destination));
        // Only the destination remains, so any temporary file from the write is gone.
        Assert.Equal(new[] { destination }, Directory.GetFiles(_folder));
    }

    [Fact]
    public async Task ACancelledSaveKeepsThePreviousFile()
    {
        var destination = Path.Combine(_folder, "kopia.baz");
        await File.WriteAllTextAsync(destination, "stara kopia");
        using var cancelled = new CancellationTokenSource();
        // The token is already cancelled, so the save must stop without touching the old file or
        // leaving a temporary one.
        await cancelled.CancelAsync();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            BackupFileWriter.SaveAsync(new MemoryStream(new byte[10]), destination, cancelled.Token));

        Assert.Equal("stara kopia", await File.ReadAllTextAsync(destination));
        Assert.Equal(new[] { destination }, Directory.GetFiles(_folder));
    }
}
