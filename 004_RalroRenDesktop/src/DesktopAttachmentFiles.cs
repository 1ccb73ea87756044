namespace RalroRen.Desktop;

/// <summary>
/// The folder of one window's attachment copies opened in other programs. The folder is named by
/// process and window, so windows never share copies, and it is removed with the window.
/// </summary>
internal sealed class DesktopAttachmentFiles : IDisposable
{
    internal string Directory { get; } = Path.Combine(Path.GetTempPath(), "RalroRen", "attachments",
        Environment.ProcessId + "-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // A copy still open in another program keeps its file; that is left for the next cleanup
        // of the temporary folder.
        try
        {
            if (System.IO.Directory.Exists(Directory)) System.IO.Directory.Delete(Directory, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
