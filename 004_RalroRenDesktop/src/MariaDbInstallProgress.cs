namespace RalroRen.Desktop;

/// <summary>
/// One progress report of the MariaDB installation or start. Percent is null when the amount of
/// work is unknown; Download carries the byte counts of the same report and may be replaced with
/// "with".
/// </summary>
internal sealed record MariaDbInstallProgress(
    string Stage,
    string Message,
    int? Percent,
    long CompletedBytes = 0,
    long? TotalBytes = null)
{
    public MariaDbDownloadProgress Download { get; init; } = new(CompletedBytes, TotalBytes, 0, Percent);
}

/// <summary>
/// Byte counts of a download; TotalBytes is null when the server gives no length.
/// </summary>
internal sealed record MariaDbDownloadProgress(
    long BytesDownloaded,
    long? TotalBytes,
    double BytesPerSecond,
    int? PercentComplete);

/// <summary>
/// A MariaDB runtime ready to run: its version and the folder that holds bin\mariadbd.
/// </summary>
internal sealed record MariaDbPrepared(string Version, string Directory);
