namespace RalroRen.Web.Pascal;

/// <summary>
/// Length and last write time of a source file: a file written again gets another stamp, so a
/// cached text is not served after a change.
/// </summary>
internal sealed record PascalSourceStamp(long Length, long LastWriteUtcTicks)
{
    /// <summary>
    /// Null when the file does not exist (or cannot be seen), so nothing is cached for it.
    /// </summary>
    internal static PascalSourceStamp? Read(string path)
    {
        var file = new FileInfo(path);
        return file.Exists ? new(file.Length, file.LastWriteTimeUtc.Ticks) : null;
    }
}
