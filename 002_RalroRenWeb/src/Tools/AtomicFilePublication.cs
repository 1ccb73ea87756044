namespace RalroRen.Web.Tools;

/// <summary>
/// Asks Windows to replace a local file atomically before falling back
/// to a copy on cross-volume or unsupported destinations.
/// </summary>
/// <remarks>MoveFileExW publishes a completely staged catalogue or mail
/// draft. A copy-and-delete strategy would leave an incomplete file for
/// a reader or a crash to observe.</remarks>
internal static class AtomicFilePublication
{
    /// <returns>
    /// A task that completes when <paramref name="pending"/> has replaced
    /// <paramref name="destination"/>.
    /// </returns>
    /// <remarks>Retries give a transient desktop or backup handle a
    /// bounded chance to release the destination. The asynchronous signature keeps the
    /// active request responsive while Windows closes that transient
    /// handle.</remarks>
    internal static async Task ReplaceAsync(string pending, string destination,
        CancellationToken ct)
    {
        // The loop has no bound of its own. Retry stops it after ten failed attempts, so there are
        // at most eleven moves and about 500 ms of waiting before the last error propagates.
        for (int attempt = 0; ; attempt++)
        {
            // Checked before every move, so a cancelled request never publishes after a wait. The
            // delay below also throws on cancellation.
            ct.ThrowIfCancellationRequested();
            try
            {
                // Only a locked, existing, writable destination is retried. A read-only or missing
                // destination, or any other error, surfaces on the first failure.
                File.Move(pending, destination, overwrite: true);
                return;
            }
            catch (Exception error) when (
                Retry(error, destination, attempt))
            {
                // MoveFileExW rejects a replacement while another process
                // has the destination open. A supported sharing mode can
                // permit the one operation the file API exposes: rename.
                await Task.Delay(50, ct);
            }
        }
    }

    /// <summary>Blocking variant for replay snapshots already owned by that
    /// synchronous operation.</summary>
    internal static void Replace(string pending, string destination)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                File.Move(pending, destination, overwrite: true);
                return;
            }
            catch (Exception error) when (
                Retry(error, destination, attempt))
            {
                // Blocks the calling thread for each 50 ms wait, up to about 500 ms in total, with
                // no cancellation.
                Thread.Sleep(50);
            }
        }
    }

    /// <remarks>Only an access denial or a sharing violation is retried;
    /// every other failure remains immediately visible.</remarks>
    private static bool Retry(Exception error, string destination, int attempt) =>
        attempt < 10 && OperatingSystem.IsWindows()
        && (error is IOException or UnauthorizedAccessException)
        && (error.HResult & 0xFFFF) is 5 or 32 or 33
        && File.Exists(destination)
        && (File.GetAttributes(destination) &
            FileAttributes.ReadOnly) == 0;
}
