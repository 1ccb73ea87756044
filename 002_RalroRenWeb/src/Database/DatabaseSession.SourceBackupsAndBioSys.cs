/*
 * Binds attachment delegates over a caller's open connection and transaction, queues background
 * SQL backups for the current session owner, and runs BioSys reader imports.
 * BindSourceAttachmentOperation captures the connection, transaction and login scope into up to
 * three delegates: download, resolve a local file, and optionally rebuild the attachment index.
 * Backups are tracked in _sourceBackupWorks with at most 8 entries and one per owner, are
 * cancelled through the epoch token source, and report into a receipt list capped at 32. A BioSys
 * import takes a single-slot semaphore, prepares in a query, creates missing tables if needed,
 * reads the device and appends rows in a mutation.
 */
using System.Globalization;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Programs;
using MySqlConnector;
using ModelContextProtocol.Protocol;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Data.Common;
using System.Data;
using System.Text.Json;
using System.Security.Cryptography;
using RalroRen.Web.Devices;
using Microsoft.Extensions.Options;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private SourceAttachmentOperation BindSourceAttachmentOperation(DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken token, bool canRebuild = false)
    {
        // Scope is captured once at bind time and is null without an application login, so the
        // first two delegates then throw 401 when invoked rather than at binding.
        var scope = _applicationSession is { } session ? new AttachmentScope(info.ConnectedAt, session.User.Id, session.LoggedInAt) : null;
        return SourceAttachmentOperation.Bind(async (id, ct) =>
        {
            if (scope is null) throw new ApiException(401, "application_login_required", "Zaloguj się przed kopiowaniem załącznika.");
            // Both the bind-time token and the per-call token are checked, so cancelling either
            // stops the work before it starts.
            token.ThrowIfCancellationRequested(); ct.ThrowIfCancellationRequested();
            var download = await DownloadAttachmentInTransactionAsync(null, new AttachmentFtp(_errors), id, new AttachmentOperationRequest(scope), c, tx, info, ct);
            return download;
        }, async (id, ct) =>
        {
            if (scope is null) throw new ApiException(401, "application_login_required", "Zaloguj się przed obsługą lokalnego pliku załącznika.");
            token.ThrowIfCancellationRequested(); ct.ThrowIfCancellationRequested();
            await AttachmentContext(c, tx, info, scope, ct);
            AttachmentId(id);
            // TEXT values fit utf8mb4 without forged overlong rows forcing MySqlConnector to allocate.
            await using var query = Command(c, tx, $"SELECT LEFT(rel_type,260),CASE WHEN OCTET_LENGTH(CASE WHEN IFNULL(idrec,0)>0 THEN idrec ELSE id_rel END)<=128 THEN CASE WHEN IFNULL(idrec,0)>0 THEN idrec ELSE id_rel END ELSE NULL END,LEFT(adres,964) FROM {Qualified(info.Database, GalvenoAttachmentTable)} WHERE id=@id");
            BusinessDb.AddWithValue(query.Parameters, "@id", id);
            await using var reader = await query.ExecuteReaderAsync(ct);
            // With no attachment row the delegate returns null, despite the non-nullable return
            // type.
            if (!await reader.ReadAsync(ct)) return null!;
            var table = AttachmentTextValue(reader, 0, 65);
            // The owner is idrec when it is positive, otherwise id_rel; values longer than 128
            // octets come back as NULL and then fail the parse below.
            var owner = AttachmentTextValue(reader, 1, int.MaxValue);
            var file = AttachmentTextValue(reader, 2, 241);
            // NumberStyles.None rejects signs and whitespace, so "-5" or " 7" fail, and a parsed
            // value must also be above zero.
            if (!FormCatalog.ValidIdentifier(table) || !long.TryParse(owner, NumberStyles.None, CultureInfo.InvariantCulture, out var record) || record <= 0) throw new ApiException(422, "attachment_delete_owner", "Załącznik nie ma poprawnej tabeli lub identyfikatora właściciela.");
            await RequireTableAllowedAsync(table, ct, true);
            var configs = await AttachmentConfigs(c, tx, info, locked: false, ct);
            var configuration = AttachmentConfiguration(configs, info);
            AttachmentSupportedStorage(configuration);
            // Only modes "0" and "3" resolve a local path; every other supported mode returns a
            // null path.
            if (configuration.Mode is not ("0" or "3")) return new SourceLocalAttachment(configuration.Mode, table, owner, null);
            AttachmentPaths.File(file);
            if (!SourceAttachmentFileNames.Regular(file)) throw new ApiException(422, "attachment_delete_filename", "Nazwa lokalnego pliku załącznika jest niepoprawna.");
            // Example: table "orders", owner "15" and file "a.pdf" give "orders-15/a.pdf".
            var directory = table + "-" + owner + "/" + file;
            // The alternate current location checked below is "table-owner-0/file"; path keeps the
            // primary location whenever either one exists under the current root.
            var path = AttachmentLocal.Resolve(configuration.LocalDirectory, directory);
            // The previous root is used only when neither current location exists.
            if (configuration.PreviousLocalDirectory is { } previous && !AttachmentLocal.CheckPath(path).HasValue && !AttachmentLocal.CheckPath(AttachmentLocal.Resolve(configuration.LocalDirectory, table + "-" + owner + "-0/" + file)).HasValue) path = AttachmentLocal.Resolve(previous, directory);
            return new SourceLocalAttachment(configuration.Mode, table, owner, path);
        }, canRebuild ? async (directory, ct) =>
        {
            token.ThrowIfCancellationRequested();
            // An empty directory makes the rebuild a no-op.
            if (directory.Length == 0) return;
            // A fresh GUID name keeps this savepoint distinct from any other in the same
            // transaction.
            var savepoint = "attachment_rebuild_" + Guid.NewGuid().ToString("N");
            await tx.SaveAsync(savepoint, ct);
            // A failed rebuild rolls back to the savepoint, undoing only its own changes while the
            // outer transaction stays usable; cleanup uses CancellationToken.None so it still runs
            // after ct is cancelled.
            try { await RebuildAttachmentIndexInTransactionAsync(c, tx, info, directory, ct); }
            catch { await tx.RollbackAsync(savepoint, CancellationToken.None); throw; }
            finally { await tx.ReleaseAsync(savepoint, CancellationToken.None); }
        } : null);
    }

    /// <summary>
    /// BindSourceBackupOperation reads the writer at bind time, so operations already bound keep
    /// the writer they saw.
    /// </summary>
    internal void RegisterSourceAutomaticSqlBackup(SourceAutomaticBackupWriter writer) => _sourceAutomaticBackup = writer;

    /// <summary>
    /// The new token source is installed before the old one is cancelled, so work queued afterwards
    /// gets a live token while running backups are signalled.
    /// </summary>
    private void InvalidateSourceBackups() { var old = _sourceBackupEpoch; _sourceBackupEpoch = new(); old.Cancel(); old.Dispose(); }

    /// <summary>
    /// Null unless both a connection and an application login exist; the value is compared with !=
    /// elsewhere to detect a changed session.
    /// </summary>
    private BackupOwner? CurrentBackupOwner() => _connectionInfo is { } session && _applicationSession is { } user ? new(session.ConnectedAt, user.LoggedInAt, user.User.Id, user.Branch?.Id) : null;

    private SourceBackupOperation BindSourceBackupOperation()
    {
        // With a parent admission the operation is delegated to it and nothing is queued here.
        if (_sourceBackupParentAdmission is { } parent) return SourceBackupOperation.BindAsync(parent);
        _sourceBackupWorks.RemoveAll(work => work.Task.IsCompleted);
        var owner = CurrentBackupOwner();
        var writer = _sourceAutomaticBackup;
        var epoch = _sourceBackupEpoch.Token;
        // The queue callback is offered only with an owner and writer, before disposal, and when
        // fewer than 8 works run or this owner already has one; otherwise Bind receives null.
        return SourceBackupOperation.Bind(owner is not null && writer is not null && Volatile.Read(ref _sourceBackupDisposed) == 0 && (_sourceBackupWorks.Count < 8 || _sourceBackupWorks.Any(work => work.Owner == owner)) ? () => { QueueSourceBackup(owner, writer, epoch); } : null);
    }

    private bool QueueSourceBackup(BackupOwner owner, SourceAutomaticBackupWriter writer, CancellationToken epoch)
    {
        _sourceBackupWorks.RemoveAll(work => work.Task.IsCompleted);
        // The owner is re-checked because the session can change between binding and the callback.
        if (Volatile.Read(ref _sourceBackupDisposed) != 0 || CurrentBackupOwner() != owner) return false;
        // An owner with active work counts as queued; no second task starts.
        if (_sourceBackupWorks.Any(work => work.Owner == owner)) return true;
        if (_sourceBackupWorks.Count >= 8) { RecordSourceBackup(new("failed", null, "source_backup_capacity")); return false; }
        Task work;
        // SuppressFlow stops the caller's ExecutionContext, including AsyncLocal values, from
        // flowing into the background task.
        using (ExecutionContext.SuppressFlow()) work = Task.Run(() => RunSourceBackupAsync(owner, writer, epoch));
        _sourceBackupWorks.Add(new(owner, work));
        return true;
    }

    private async Task AuthorizeSourceBackupAsync(BackupOwner owner, CancellationToken ct)
    {
        // Holding _gate makes the owner check and the export requirement see the same session
        // state.
        await _gate.WaitAsync(ct);
        try
        {
            if (CurrentBackupOwner() != owner) throw new ApiException(409, "source_backup_scope", "Zmieniono sesję podczas tworzenia kopii.");
            await RequireAutomaticBackupExportAsync(_connectionInfo, ct);
        }
        finally { _gate.Release(); }
    }

    private void RecordSourceBackup(SourceBackupReceipt receipt)
    {
        // Keeps at most 32 receipts: the 33rd add drops the oldest at index 0.
        lock (_sourceBackupReceiptGate) { _sourceBackupReceipts.Add(receipt); if (_sourceBackupReceipts.Count > 32) _sourceBackupReceipts.RemoveAt(0); }
    }

    internal async Task<IReadOnlyList<SourceBackupReceipt>> WaitForSourceBackupsAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        Task[] works;
        // The task list is copied under _gate and awaited after release; waiting while holding
        // _gate would block any backup that calls AuthorizeSourceBackupAsync.
        try { works = _sourceBackupWorks.Select(work => work.Task).ToArray(); }
        finally { _gate.Release(); }
        // Cancelling ct ends only this wait; the backup tasks keep running.
        await Task.WhenAll(works).WaitAsync(ct);
        lock (_sourceBackupReceiptGate) return _sourceBackupReceipts.ToArray();
    }

    // The form scope a BioSys import runs under: the system add-on over the entry table.
    private const string BioSysModule = "00_system", BioSysForm = "dk_wejscia:default";
    private BioSysHostClient? _bioSysHost;
    // One BioSys import at a time; a manual run finding it taken reports busy, a cron tick skips.
    private readonly SemaphoreSlim _bioSysImport = new(1, 1);

    internal void RegisterBioSysHost(BioSysHostClient host) => _bioSysHost = host;

    private bool BioSysProgramEnabled()
    {
        // Trace: with _programs null and no SelectedProgramId setting, null != "43" gives true;
        // with _programs selecting 43 the result is false.
        if (_programs is null || _programs.SelectedId != 43) return _schemaConfiguration?["SelectedProgramId"] != "43";
        return false;
    }

    private BioSysProfile? ConfiguredBioSys()
    {
        var section = _schemaConfiguration?.GetSection("SourceBioSys");
        // Enabled false, any missing or empty setting, or a port outside 1 to 65535 yields null.
        if (section is null || !section.GetValue("Enabled", false) || section["DatabaseHost"] is not { Length: > 0 } host || !int.TryParse(section["DatabasePort"], out var port) || port is < 1 or > 65535 || section["Database"] is not { Length: > 0 } database || section["DatabaseUsername"] is not { Length: > 0 } username || section["Reader"] is not { Length: > 0 } reader || section["Serial"] is not { Length: > 0 } serial || section["SdkDirectory"] is not { Length: > 0 } sdk) return null;
        return new(host, port, database, username, reader, serial, sdk);
    }

    internal Task<BioSysManualImportOptions> GetBioSysManualImportOptionsAsync(CancellationToken ct)
    {
        if (ConfiguredBioSys() is null) return Task.FromResult(new BioSysManualImportOptions(null));
        // The scope is null when no manual profile applies to this connection and user.
        return QueryAsync((_, _, info, _) => Task.FromResult(new BioSysManualImportOptions(ManualBioSysProfile(info) is { } profile ? BioSysManualScope(info, profile) : null)), ct);
    }

    internal async Task<int> ImportBioSysManuallyAsync(BioSysManualImportRequest request, CancellationToken ct)
    {
        var (profile, owner) = await QueryAsync(ResolveAsync, ct);
        // A null result from the import, such as a profile mismatch, becomes a 409.
        return await RunBioSysImportAsync(owner, profile, manual: true, ct, resumeEmpty: request.ResumeEmpty) ?? throw new ApiException(409, "biosys_import_scope", "Zmieniła się baza lub konfiguracja BioSys.") { IsValidation = true };

        Task<(BioSysProfile, FormSessionScope)> ResolveAsync(DbConnection connection, DbTransaction? transaction, ConnectionInfo info, CancellationToken token)
        {
            if (ManualBioSysProfile(info) is not { } configured || _applicationSession is not { } application) throw new ApiException(403, "biosys_manual_unavailable", "Import BioSys wymaga zalogowanego administratora i profilu czytnika dla tej bazy.") { IsValidation = true };
            // The client's scope must equal the hash recomputed now, rejecting a page opened under
            // another session or configuration.
            if (request.Scope != BioSysManualScope(info, configured)) throw new ApiException(409, "biosys_import_scope", "Zmieniła się sesja lub konfiguracja BioSys. Otwórz ponownie listę wejść.") { IsValidation = true };
            // The owner scope uses the fixed BioSys module and form with "0".
            return Task.FromResult((configured, new FormSessionScope(info.ConnectedAt, application.User.Id, application.Branch?.Id, application.LoggedInAt, BioSysModule, BioSysForm, "0")));
        }
    }

    /// <summary>
    /// Requires a writable connection, a Role 0 user, the program check and a configured profile
    /// matching the connection.
    /// </summary>
    private BioSysProfile? ManualBioSysProfile(ConnectionInfo info) => !info.ReadOnly && _applicationSession?.User is { Role: 0 } && BioSysProgramEnabled() && ConfiguredBioSys() is { } configured && configured.Matches(info) ? configured : null;

    /// <summary>
    /// SHA-256 over JSON of the workspace scope and profile; a change to either field changes the
    /// hex string.
    /// </summary>
    private string BioSysManualScope(ConnectionInfo info, BioSysProfile profile) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { Workspace = WorkspaceScope(info), Profile = profile })));

    internal Task<int?> RunSourceBioSysCronTickAsync(FormSessionScope owner, CancellationToken ct, bool sourceCron = false) => RunBioSysImportAsync(owner, ConfiguredBioSys(), manual: false, ct, sourceCron);

    private async Task<int?> RunBioSysImportAsync(FormSessionScope owner, BioSysProfile? profile, bool manual, CancellationToken ct, bool sourceCron = false, bool resumeEmpty = false)
    {
        if (profile is null || _schemaConfiguration is null) return null;
        // Linking lets either the caller or SourceContinuationCancellation stop the run.
        using var ownerCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, SourceContinuationCancellation);
        // WaitAsync(0) never waits: a manual run throws busy, a cron tick returns null.
        if (!await _bioSysImport.WaitAsync(0, ownerCancellation.Token)) { if (manual) throw new ApiException(409, "biosys_import_busy", "Trwa już odczyt BioSys. Spróbuj po jego zakończeniu.") { IsValidation = true }; return null; }
        try { return await ReadAndSaveBioSysAsync(owner, profile, _schemaConfiguration, sourceCron, resumeEmpty, ownerCancellation.Token); }
        finally { _bioSysImport.Release(); }
    }

    private async Task<int?> ReadAndSaveBioSysAsync(FormSessionScope owner, BioSysProfile profile, IConfiguration configuration, bool sourceCron, bool resumeEmpty, CancellationToken ct)
    {
        var plan = new BioSysImportReadPlan { session = this, owner = owner, profile = profile, configuration = configuration, sourceCron = sourceCron, resumeEmpty = resumeEmpty };
        plan.preparation = await QueryAsync(plan.PrepareAsync, ct);
        // A profile that no longer matches this connection abandons the run before the reader.
        if (!plan.preparation.Empty) return null;
        // Missing import tables are created outside any transaction, since their DDL commits.
        if (plan.preparation.Missing) await MutateAsync(configuration, plan.AssertSanitizedAsync, false, ct);
        // The device read happens between the two database calls, outside both of them.
        plan.snapshot = await _bioSysHost!.ReadAsync(profile.SdkDirectory, profile.Reader, profile.Serial, ct);
        // The appended count from this mutation is the import's result.
        return await MutateAsync(configuration, plan.AppendWithCreationSchemaAsync, true, ct);
    }

    /// <summary>
    /// The calendar read runs inside ReadAsync and passes the current-origin factory through to
    /// SourceCalendarAsync.
    /// </summary>
    internal Task<SourceCalendarPage> ReadSourceCalendarAsync(Func<SourceCalendarOrigin> current, SourceCalendarRead request, CancellationToken ct) => ReadAsync((connection, transaction, info, token) => SourceCalendarAsync(connection, transaction, info, current, request, token), ct);
}
