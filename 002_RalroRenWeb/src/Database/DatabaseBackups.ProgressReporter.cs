/*
 * Defines a private callback signature for reporting backup progress inside DatabaseBackups.
 */
namespace RalroRen.Web.Database;

public sealed partial class DatabaseBackups : IDisposable
{
    /// <summary>
    /// Callers may omit tableFraction, which then defaults to 0.
    /// </summary>
    private delegate void BackupProgressReporter(string table, int done, int total,
        long rows, long bytes, double tableFraction = 0);
}
