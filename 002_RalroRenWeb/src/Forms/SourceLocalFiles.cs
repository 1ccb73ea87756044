namespace RalroRen.Web.Forms;

/// <summary>
/// The scripts' FileCopy on local files, and the attachment copy into a local folder. A copy that
/// the file system refuses gives false; paths pass the same local-path checks as FileExists.
/// </summary>
internal static class SourceLocalFileCopy
{
    internal static bool Copy(string source, string target, bool replace, CancellationToken ct, Action? requireActive)
    {
        if (!SourceLocalDirectories.FileExists(source, ct) || SourceLocalDirectories.Full(target) is not { } full
            || Path.GetDirectoryName(full) is not { } folder || !SourceLocalDirectories.Exists(folder, ct))
            return false;
        // Without replace an existing target is kept and the copy fails.
        if (!replace && File.Exists(SourceLocalDirectories.NativePath(full))) return false;
        requireActive?.Invoke();
        try
        {
            File.Copy(SourceLocalDirectories.NativePath(Path.GetFullPath(source)), SourceLocalDirectories.NativePath(full), replace);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }

    internal static bool WriteBytes(byte[] bytes, string? target, CancellationToken ct, Action requireActive)
    {
        if (target is null || SourceLocalDirectories.Full(target) is not { } full
            || Path.GetDirectoryName(full) is not { } folder || !SourceLocalDirectories.Exists(folder, ct))
            return false;
        requireActive();
        try
        {
            File.WriteAllBytes(SourceLocalDirectories.NativePath(full), bytes);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }
}

/// <summary>The scripts' DeleteFile on a local file: false when there is no such file or it stays.</summary>
internal static class SourceLocalFileDelete
{
    internal static bool Delete(string path, CancellationToken ct)
    {
        if (!SourceLocalDirectories.FileExists(path, ct)) return false;
        try
        {
            File.Delete(SourceLocalDirectories.NativePath(Path.GetFullPath(path)));
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }
}
