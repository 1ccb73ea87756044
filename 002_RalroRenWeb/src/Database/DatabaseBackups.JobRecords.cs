/*
 * Holds shared pieces of the backup class: web-default JSON options, a check that restores go only
 * to a local root connection, and records for owned jobs and backup headers.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Data.Odbc;
using System.IO;
using System.Text.Json;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseBackups : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    internal static void ValidateLocalRestoreConnection(DbConnectionRequest settings)
    {
        // The host match ignores case and accepts only the loopback names listed, so a remote host
        // fails with 403 before any restore work starts.
        if (settings.Host.ToLowerInvariant() is not ("localhost" or "127.0.0.1" or "::1"))
            throw new ApiException(403, "local_database_required", "Kopię można odtworzyć wyłącznie do nowej bazy na lokalnym serwerze.");
        // The username comparison is exact and case-sensitive.
        if (settings.Username != "root")
            throw new ApiException(403, "restore_root_required", "Odtwarzanie wymaga bieżącego lokalnego połączenia SQL root.");
    }

    /// <summary>
    /// Pairs the public job with its file path and the optional archive password used to reopen the
    /// file.
    /// </summary>
    private sealed record OwnedJob(DatabaseBackupJob Public, string Path, string? ArchivePassword = null)
    {
        public ConnectionInfo? ExportedFrom { get; init; }

        /// <summary>
        /// Replaces the record's generated ToString, which would otherwise print Path and
        /// ArchivePassword.
        /// </summary>
        public override string ToString() => "OwnedJob { dane ukryte }";
    }

    internal sealed record BackupHeader(string SourceDatabase, DateTimeOffset CreatedAt, string AttachmentPolicy = "excluded");
}
