using RalroRen.Desktop.Ftp;

namespace RalroRen.Desktop;

/// <summary>
/// What every database window of one desktop process shares: the private MariaDB server, the lock
/// that keeps its operations one at a time, the local FTP server and the root folders under which
/// each window gets its own error folder and workspace file. Disposed once, after the last window.
/// </summary>
internal sealed class DesktopSharedServices : IAsyncDisposable
{
    internal EmbeddedDatabase? Database { get; set; }
    internal SemaphoreSlim DatabaseOperation { get; } = new(1, 1);
    internal LocalFtpServer? Ftp { get; set; }
    internal string? ErrorRoot { get; set; }
    internal string? WorkspaceRoot { get; set; }

    public async ValueTask DisposeAsync()
    {
        // The FTP server and the database are detached first, so a second call finds nothing left
        // to stop.
        var ftp = Ftp;
        var database = Database;
        Ftp = null;
        Database = null;
        try
        {
            if (ftp is not null) await ftp.DisposeAsync();
        }
        finally
        {
            if (database is not null) await database.DisposeAsync();
        }
    }
}
