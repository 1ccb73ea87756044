/*
 * Models the downloaded reference-data document of currency and interest rates and runs its import
 * into the database. The import checks the local preference, fetches data through the importer
 * and, on the full path, applies the snapshot to a prepared currency plan. One gate lets only one
 * download or import run at a time on each instance.
 */
using System.Collections.Immutable;
using System.Data.Common;
using System.Text.Json.Serialization;
using RalroRen.Web.Database;

namespace RalroRen.Web.Tools;

/// <summary>
/// Disallow makes deserialization fail when the JSON carries a property the record does not
/// declare.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ReferenceDataDocument(
    int Version,
    DateTimeOffset DownloadedAt,
    ImmutableArray<ReferenceCurrencyRate> Currencies,
    ImmutableArray<ReferenceInterestRate> Interest);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ReferenceCurrencyRate(
    string Code,
    string Name,
    DateOnly Date,
    string Number,
    decimal Rate);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ReferenceInterestRate(
    int Kind,
    DateOnly Date,
    decimal Rate);
internal sealed record ReferenceCurrencyDownload(
    bool Skipped,
    bool CatalogChanged,
    ReferenceDataSnapshot? Snapshot);

public sealed record ReferenceCurrencyImportResult(
    bool Skipped,
    bool CatalogChanged,
    ReferenceCurrencyApplied? Currencies);

public sealed class ReferenceCurrencyImport(
    DatabaseSession database,
    Microsoft.Extensions.Configuration.IConfiguration configuration,
    LocalPreferences preferences,
    ReferenceDataImport importer)
{
    /// <summary>
    /// A single permit, shared by the download and import paths.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    internal async Task<ReferenceCurrencyDownload> DownloadPreparedAsync(
        ReferenceCurrencyPlan plan, Func<bool> current, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Waiting happens before the session check, so the check sees the state at the moment this
        // call gets the gate.
        await _gate.WaitAsync(ct);
        try
        {
            if (!current())
                throw new ApiException(409, "reference_currency_session_changed",
                    "Zmieniono wewnętrzny etap logowania przed pobieraniem kursów.");
            var setting = await preferences.GetAsync(ct);
            // Only an explicit false skips; the result then carries no snapshot and reports no
            // catalog change.
            if (setting.ReferenceDataUpdates == false)
                return new ReferenceCurrencyDownload(true, false, null);
            var imported = await importer.RunAsync(enabled: true, ct);
            // Checked again because the session may change while the importer is running; the
            // downloaded data is then discarded with a 409.
            if (!current())
                throw new ApiException(409, "reference_currency_session_changed",
                    "Zmieniono wewnętrzny etap logowania podczas pobierania kursów.");
            return new ReferenceCurrencyDownload(false, imported.Changed, imported.Snapshot);
        }
        finally { _gate.Release(); }
    }

    public async Task<ReferenceCurrencyImportResult> RunAsync(
        string scope, CancellationToken ct = default) =>
        await RunOwnedAsync(scope, null, ct);

    /// <summary>The import of a background thread: the same run through the thread's own session.</summary>
    internal Task<ReferenceCurrencyImportResult> ImportActiveAsync(DatabaseSession session, string scope, CancellationToken ct) =>
        RunOwnedAsync(scope, null, ct, null, session);

    internal async Task<ReferenceCurrencyImportResult> RunOwnedAsync(
        string scope, Func<bool>? sourceCurrent, CancellationToken ct,
        Func<DbConnection, DbTransaction, ConnectionInfo, CancellationToken, Task>? authorizeOrigin = null,
        DatabaseSession? session = null)
    {
        // Without a given session, the injected database session is used.
        var target = session ?? database;
        await _gate.WaitAsync(ct);
        try
        {
            // The plan is prepared before the preference check, so it is built even when the run
            // is then skipped.
            var plan = await target.PrepareReferenceCurrenciesAsync(scope, ct);
            var setting = await preferences.GetAsync(ct);
            if (setting.ReferenceDataUpdates == false)
                return new ReferenceCurrencyImportResult(true, false, null);
            var imported = await importer.RunAsync(enabled: true, ct);
            // The source check and origin authorization are passed through for the apply step to
            // use.
            var applied = await target.ApplyReferenceCurrenciesAsync(
                configuration, plan, imported.Snapshot, ct, sourceCurrent, authorizeOrigin);
            return new ReferenceCurrencyImportResult(false, imported.Changed, applied);
        }
        finally { _gate.Release(); }
    }

}
