/*
 * Runs one two-way Google contacts pass for a form session. A semaphore turns away overlapping
 * runs. The pass checks the connection, prepares the database, reads remote changes from the
 * stored cursor and imports them. It then walks the pending exports, and each one is confirmed,
 * patched back to Google or counted as a conflict. The account and grant stamp captured at the
 * start go to every Google call and wrap every database write. The two records at the end hold the
 * person data and hide it from ToString.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using Microsoft.Extensions.Configuration;
using System.Linq;
using System.Text.Json.Nodes;

namespace RalroRen.Web.Integrations;

/// <summary>Applies the bounded Google People sync for the selected forms account.</summary>
public sealed class GoogleContactsSync: IDisposable
{
    private readonly IConfiguration configuration;
    private readonly DatabaseSession database;
    private readonly GoogleContactsConnection contacts;
    /// <summary>
    /// Has a single slot, so at most one RunAsync holds it at a time.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>Creates a sync over concrete Google integration collaborators.</summary>
    public GoogleContactsSync(
        IConfiguration configuration,
        DatabaseSession database,
        GoogleContactsConnection contacts)
    {
        this.configuration = configuration;
        this.database = database;
        this.contacts = contacts;
    }

    internal async Task<GoogleContactsSyncResult> RunAsync(
        FormSessionScope scope, CancellationToken ct, Action? requireCurrent = null)
    {
        // A zero timeout makes this a try-acquire, so a second caller fails at once with 409
        // instead of queuing. The try block starts only after the gate is acquired, so Release
        // runs only for a caller that holds it.
        if (!await gate.WaitAsync(0, ct))
            throw new ApiException(
                409, "google_contacts_running", "Synchronizacja Kontaktów Google już trwa.");
        try
        {
            var status = await contacts.StatusAsync(ct, scope);
            // Being connected is not enough: a missing account key or grant stamp is also treated
            // as disconnected and gives 401.
            if (status is not { Connected: true, AccountKey: { } account,
                GrantStamp: { } stamp })
                throw new ApiException(
                    401, "google_contacts_disconnected", "Najpierw połącz Kontakty Google.");
            await contacts.WithCurrentGrantAsync(
                account, scope, stamp,
                async token =>
                {
                    await database.PrepareGoogleContactsAsync(configuration, scope, token);
                    return true;
                }, ct);
            // The same cursor value is passed to both ReadAsync and the import.
            var cursor = await database.GoogleContactsCursorAsync(scope, account, ct);
            var read = await contacts.ReadAsync(cursor, scope, stamp, ct);
            // If the callback throws, the run stops after the remote read but before anything is
            // imported, and the finally still releases the gate.
            requireCurrent?.Invoke();
            var imported = await contacts.WithCurrentGrantAsync(
                account, scope, stamp,
                token => database.ImportGoogleContactsAsync(
                    configuration, scope, read, cursor, token), ct);
            var exports = await database.GoogleContactsExportsAsync(scope, account, ct);
            int exported = 0, confirmed = 0, conflicts = imported.Conflicts;
            // Deleted batch entries and entries without a ContactId are left out. ToDictionary
            // throws if two remaining entries map to the same key.
            var batchChanges = read.Batch.Contacts
                .Where(person => person.ContactId is not null && !person.Deleted)
                .ToDictionary(person => GoogleContactProjection.Key(person.ContactId!),
                    StringComparer.Ordinal);
            async Task<bool> Confirm(
                GoogleContactExport export, GooglePerson remote, string? prior) =>
                    await contacts.WithCurrentGrantAsync(account, scope, stamp,
                        token => database.ConfirmGoogleContactExportAsync(
                            configuration, scope, account, export, remote, prior, token),
                        ct);
            foreach (var export in exports)
            {
                requireCurrent?.Invoke();
                // When this batch changed the contact to something other than the export's
                // baseline, the export is skipped without counting a conflict.
                if (batchChanges.TryGetValue(export.Key, out var changed) &&
                    GoogleContactProjection.Fingerprint(GoogleContactProjection.Read(changed)) !=
                    export.BaselineRemote)
                    continue;
                var remote = await contacts.GetAsync(
                    account, export.Resource, scope, stamp, ct);
                // A missing or deleted remote contact is a conflict, and so is one whose id no
                // longer yields the export's key.
                if (remote is null || remote.Deleted || remote.ContactId is null ||
                    GoogleContactProjection.Key(remote.ContactId) != export.Key)
                {
                    conflicts++;
                    continue;
                }
                var freshHash = GoogleContactProjection.Fingerprint(
                    GoogleContactProjection.Read(remote));
                // If Google already holds the local version, nothing is sent and the export is
                // only confirmed.
                if (freshHash == export.LocalHash)
                {
                    if (await Confirm(export, remote, null)) confirmed++;
                    else conflicts++;
                    continue;
                }
                // A remote fingerprint that has moved off the baseline is stale. A failed database
                // verification is also counted as a conflict.
                var stale = freshHash != export.BaselineRemote;
                if (stale || !await database.VerifyGoogleContactExportAsync(
                    configuration, scope, account, export, ct))
                {
                    conflicts++;
                    continue;
                }
                var patch = GoogleContactPatch.Build(export, remote);
                // An empty patch means there is nothing to send and is counted as a conflict.
                if (patch.Count == 0) { conflicts++; continue; }
                try
                {
                    requireCurrent?.Invoke();
                    var updated = await contacts.UpdateAsync(
                        account, remote, patch, scope, stamp, ct);
                    // Prior is null when the update leaves the etag unchanged. Otherwise the
                    // pre-update etag is passed along with the updated person.
                    var prior = remote.ETag == updated.ETag ? null : remote.ETag;
                    if (await Confirm(export, updated, prior)) exported++;
                    else conflicts++;
                }
                catch (ApiException ex) when (ex.Code == "google_people_conflict")
                {
                    conflicts++;
                }
            }
            return new GoogleContactsSyncResult(
                imported.Added, imported.Updated, exported, confirmed, conflicts,
                imported.Disconnected);
        }
        finally { gate.Release(); }
    }

    /// <summary>Releases the bounded sync gate.</summary>
    public void Dispose() => gate.Dispose();
}

/// <summary>One Google Person resource name, etag, and secret-bearing data.</summary>
internal sealed record GooglePerson(
    string ResourceName, string? ContactId, string? ETag, bool Deleted,
    IReadOnlyList<string> PreviousResourceNames, System.Text.Json.JsonElement Data)
{
    /// <summary>Keeps secret-bearing Google data out of console interpolation.</summary>
    public override string ToString() => "Google contact (private)";
}
internal sealed record GooglePeopleBatch(
    IReadOnlyList<GooglePerson> Contacts, string? NextSyncToken, bool FullSync)
{
    /// <summary>Shows only the record count, never the contact data.</summary>
    public override string ToString() => $"Google contacts batch ({Contacts.Count} records)";
}
