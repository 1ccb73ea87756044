/*
 * Size, timeout and job-lifetime caps for database backups and restores.
 */
namespace RalroRen.Web.Database;

public sealed record DatabaseBackupLimits(
    long MaxBackupBytes,
    long MaxRestoreBytes,
    int TimeoutSeconds,
    int JobLifetimeSeconds);
