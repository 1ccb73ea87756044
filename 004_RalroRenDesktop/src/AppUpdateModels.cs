/*
 * Records carry update progress, download receipts and per-version display state, and an exception
 * reports manifest operations that timed out.
 */
namespace RalroRen.Desktop;

internal sealed record AppUpdateProgress(string Stage, string Message, long CompletedBytes = 0, long? TotalBytes = null);

internal sealed record AppDownloadReceipt(string Version, DateTimeOffset DownloadedAt);

internal sealed record AppDownloadHistory(int Schema, AppDownloadReceipt[] Downloads);

internal sealed record AppVersionView(
    string Version,
    string Channel,
    DateTimeOffset ModifiedAt,
    string Notes,
    bool Downloaded,
    bool Current,
    bool Revoked,
    string Reason,
    bool CanDownload,
    bool CanActivate,
    DateTimeOffset? DownloadedAt,
    bool Baseline)
{
    public bool CanOpenInstaller { get; init; }

    /// <summary>
    /// Baseline entries show their raw Version; every other entry shows a label built from
    /// ModifiedAt.
    /// </summary>
    public string DisplayVersion => Baseline ? Version : Web.Tools.ReleaseVersionLabel.FromReleaseDate(ModifiedAt);
}

/// <summary>
/// The base message is always the fixed Code string, so ManifestFile and Phase hold the per-failure
/// detail.
/// </summary>
internal sealed class AppManifestTimeoutException(string manifestFile, string phase)
    : TimeoutException(Code)
{
    internal const string Code = "app_update_manifest_timeout";
    internal string ManifestFile { get; } = manifestFile;
    internal string Phase { get; } = phase;
}
