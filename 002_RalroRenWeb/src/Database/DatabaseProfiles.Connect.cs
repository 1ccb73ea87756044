using Microsoft.Extensions.Configuration;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Database;

/// <summary>Opening a saved profile and listing the databases on its server.</summary>
public sealed partial class DatabaseProfiles
{
    private readonly IConfiguration _configuration = null!;
    private readonly DatabaseSession _session = null!;
    private readonly ConnectionCredentials _credentials = null!;
    /// <summary>The connections shared with every user of the computer; a machine-wide desktop installation hands it in.</summary>
    private readonly MachineDatabaseProfiles? _machine;

    public DatabaseProfiles(IConfiguration configuration, DatabaseSession session, ConnectionCredentials credentials, MachineDatabaseProfiles? machine = null)
        : this(configuration) => (_configuration, _session, _credentials, _machine) = (configuration, session, credentials, machine);

    /// <summary>
    /// Opens the profile after its open script approves it. A profile whose target no longer
    /// matches the one the client expected is not opened: its current target is returned instead.
    /// </summary>
    public async Task<(ConnectionInfo? Connection, DatabaseProfileTarget? Target)> ConnectSelectedAsync(
        int id, LegacyProfileConnectRequest request, PascalRuntime runtime, CancellationToken ct)
    {
        var profile = await SelectedAsync(id, ct);
        var target = new DatabaseProfileTarget(profile.Host, profile.Port, profile.Database, profile.Username, profile.SslMode)
            { Protocol = profile.Protocol };
        if (request.ExpectedTarget is { } expected && expected with { Protocol = expected.Protocol ?? profile.Protocol } != target)
            return (null, target);
        var folderSettings = DatabaseProfileScripts.PrepareOpen(runtime, _configuration, id, profile, "",
            request.OfferProfileFolderSettings, ct);
        var details = await _credentials.ResolveAsync(Request(profile, request), ct);
        var connection = await _session.ConnectAsync(details, ct);
        await _credentials.RememberAcceptedAsync(details, connection, request.RememberPassword, ct);
        await MarkOpenedAsync(connection, ct, details.Database);
        return (connection with { ProfileFolderSettingsRequested = folderSettings }, null);
    }

    public async Task<IReadOnlyList<string>> BrowseAsync(int id, LegacyProfileConnectRequest request, CancellationToken ct) =>
        await _session.ListServerDatabasesAsync(
            await _credentials.ResolveServerAsync(Request(await SelectedAsync(id, ct), request), ct), ct);

    private async Task<DatabaseProfile> SelectedAsync(int id, CancellationToken ct) =>
        await FindAsync(id, ct) ?? throw new ApiException(404, "profile_not_found", "Nie znaleziono profilu bazy danych.");

    /// <summary>Without a typed password the remembered one is used.</summary>
    private static DbConnectionRequest Request(DatabaseProfile profile, LegacyProfileConnectRequest request) =>
        new(profile.Host, profile.Port, profile.Database, profile.Username, request.Password ?? "", profile.SslMode)
        {
            Protocol = profile.Protocol,
            UseSavedPassword = request.Password is null,
            CreateMissingDatabase = request.CreateMissingDatabase,
            InitializeEmptyDatabase = request.InitializeEmptyDatabase,
            ProgressId = request.ProgressId
        };
}
