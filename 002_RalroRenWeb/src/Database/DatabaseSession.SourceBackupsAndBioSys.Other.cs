using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using RalroRen.Web.Devices;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Database;

// Another version's BioSys import and calendar read, moved whole from DatabaseSession.SourceBackupsAndBioSys.cs; kept
// out of the build (its storage and calendar reader exist in none of the parts). This version's
// import runs BioSysImportReadPlan (DatabaseSession.BioSys.cs) and its calendar read
// SourceCalendarAsync (DatabaseSession.SourceCalendarRead.cs).
public sealed partial class DatabaseSession : IAsyncDisposable
{
    private async Task<int?> ReadAndSaveBioSysAsync(FormSessionScope owner, BioSysProfile profile, IConfiguration configuration, bool sourceCron, bool resumeEmpty, CancellationToken ct)
    {
        var preparation = await QueryAsync(async (c, tx, info, innerToken) =>
        {
            var scope = new FormSessionScope(info.ConnectedAt, owner.UserId, owner.BranchId, owner.LoggedInAt, owner.Module, owner.FormKey, owner.RecordId);
            // Null means the duplicate-check intent for this scope is gone, so the run is
            // abandoned before touching the reader.
            if (!info.ReadOnly && ManualBioSysProfile(info) is not null && await LoadRawAsync(c, tx, configuration, FormBackendData.DuplicateCheckKey, scope, innerToken) is null) return (false, false, (BioSysCheckpoint?)null);
            var identity = await LoadRawAsync(c, tx, configuration, BioSysPersistence.TransportIdentityKey, scope, innerToken);
            // A saved checkpoint is reused only for non-xml transport whose role matches this
            // connection's read-only state (slave) or writable state (master).
            var checkpoint = identity is null ? null : (JsonSerializer.Deserialize<BioSysTransportIdentity>(identity) is { HostPrefix: not "xml", BioSysRole: var role, Checkpoint: { } previous } && role == (info.ReadOnly ? "slave" : "master") ? previous : null);
            // A different scope/reader/serial invalidates old event-origin progress; identical sources reuse it.
            if (identity is null || checkpoint?.Connection != BioSysPersistence.ConnectionIdentity(NormalizeBioSysSdkDirectory(profile.SdkDirectory), profile.Reader, profile.Serial))
            {
                await SaveRawAsync(c, tx, configuration, BioSysPersistence.TransportIdentityKey, BioSysIdentityText(info.ReadOnly, profile), scope, innerToken);
                checkpoint = null;
                if (configuration.GetValue("VegaSource:Enabled", false)) await SaveRawAsync(c, tx, configuration, BioSysPersistence.WorkspaceCheckpointKey, null, scope, innerToken);
            }
            return (true, true, checkpoint);
        }, ct);
        if (!preparation.Item1) return null;
        // The device read runs outside any database transaction, so no transaction is held open
        // while the reader responds.
        var snapshot = await _bioSysHost!.ReadAsync(profile.SdkDirectory, profile.Reader, profile.Serial, ct);
        if (preparation.Item2) await MutateAsync(configuration, async (c, tx, info, innerToken) =>
        {
            var scope = new FormSessionScope(info.ConnectedAt, owner.UserId, owner.BranchId, owner.LoggedInAt, owner.Module, owner.FormKey, owner.RecordId);
            var identity = JsonSerializer.Deserialize<BioSysTransportIdentity>(await LoadRawAsync(c, tx, configuration, BioSysPersistence.TransportIdentityKey, scope, innerToken)!);
            return identity?.Connection == BioSysPersistence.ConnectionIdentity(NormalizeBioSysSdkDirectory(profile.SdkDirectory), profile.Reader, profile.Serial) && BioSysPersistence.ResumeAfter(identity, snapshot);
        }, false, ct);
        var count = await MutateAsync(configuration, async (c, tx, info, innerToken) =>
        {
            var scope = new FormSessionScope(info.ConnectedAt, owner.UserId, owner.BranchId, owner.LoggedInAt, owner.Module, owner.FormKey, owner.RecordId);
            var ownerIntent = await LoadRawAsync(c, tx, configuration, FormBackendData.DuplicateCheckKey, owner, innerToken);
            if (!info.ReadOnly && ManualBioSysProfile(info) is not null && ownerIntent is null) throw new ApiException(409, "biosys_owner_intent_changed", "Kontrolka źródłowa wygasła bez skutku w bazie.") { IsValidation = sourceCron is false };
            var text = await LoadRawAsync(c, tx, configuration, FormBackendData.DuplicateCheckKey, scope, innerToken);
            var identity = await LoadRawAsync(c, tx, configuration, BioSysPersistence.TransportIdentityKey, scope, innerToken);
            var transport = JsonSerializer.Deserialize<BioSysTransportIdentity>(identity!)!;
            var item = configuration.GetSection("SourceBioSys:NumberItem").Get<NumberDefinition>();
            if (text is null || item is null || transport.Connection != BioSysPersistence.ConnectionIdentity(NormalizeBioSysSdkDirectory(profile.SdkDirectory), profile.Reader, profile.Serial)) throw new BioSysFrameworkUnavailableException("biosys_progress_changed");
            var workspace = await LoadRawAsync(c, tx, configuration, BioSysPersistence.WorkspaceCheckpointKey, scope, innerToken);
            var prepared = await PrepareBioSysAsync(c, tx, configuration, text, identity!, workspace, [item], transport with { IntentStillCurrent = ownerIntent is not null }, scope, innerToken, manual: sourceCron is false, sourceCron: sourceCron, resumeEmpty: resumeEmpty);
            // A cron run with pending rows aborts once backups are closing, so nothing is written
            // during shutdown.
            if (sourceCron && prepared.Count > 0 && Volatile.Read(ref _sourceBackupDisposed) != 0) throw new ApiException(503, "source_backup_closing", "Zamknięcie źródła przerwało odczyt BioSys przed zapisem.");
            foreach (var generated in prepared) { generated.BioSysTransport = transport; await StoreGeneratedNumberAsync(c, tx, configuration, generated, innerToken); }
            // Only batches of 1–99 rows count as saved and clear the number reservation; empty or
            // larger batches must find no reservation left, otherwise progress changed underneath.
            var saved = prepared.Count is > 0 and < 100;
            if (saved) await SaveRawAsync(c, tx, configuration, "dbnum:" + item.Id, null, scope, innerToken);
            if (!saved && await LoadRawAsync(c, tx, configuration, "dbnum:" + item.Id, scope, innerToken) is not null) throw new BioSysFrameworkUnavailableException("biosys_progress_changed");
            // The identity and workspace checkpoint are written back only after rows were stored
            // and no number reservation remains.
            if (await LoadRawAsync(c, tx, configuration, "dbnum:" + item.Id, scope, innerToken) is null && prepared.Count > 0 && identity is not null)
            {
                await SaveRawAsync(c, tx, configuration, BioSysPersistence.TransportIdentityKey, identity, scope, innerToken);
                await SaveRawAsync(c, tx, configuration, BioSysPersistence.WorkspaceCheckpointKey, workspace, scope, innerToken);
            }
            if (prepared.Count > 0 && configuration.GetValue("VegaSource:Enabled", false)) await PersistSyncedFormAsync(c, tx, configuration, FormBackendData.DuplicateCheckKey, scope, innerToken);
            return prepared.Count;
        }, true, ct);
        return count;
    }

    internal Task<SourceCalendarPage> ReadSourceCalendarAsync(Func<SourceCalendarOrigin> current, SourceCalendarRead request, CancellationToken ct) => ReadAsync(async (connection, transaction, info, token) =>
    {
        var origin = current();
        // The page is refused unless the database generation, resource and BioSys profile scope
        // all still match what the client saw.
        if (origin.DatabaseGeneration != info.ConnectedAt || origin.ResourceIdentity != info.ResourceIdentity || origin.BioSysProfileIdentity != (ConfiguredBioSys() is { } configured && configured.Matches(info) ? BioSysManualScope(info, configured) : null)) throw new ApiException(409, "source_calendar_origin_stale", "Zmieniła się baza lub sesja kalendarza. Ponów odpytanie.");
        return await SourceWorkCalendarReader.ReadAsync(connection, transaction, info.Database, info.SupportsExtendedAttributes, origin, request, token);
    }, ct);
}
