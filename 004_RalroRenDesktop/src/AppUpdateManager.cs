using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;

namespace RalroRen.Desktop;

/// <summary>
/// The local update store (store.json in the updates folder): the versions installed side by side
/// and the one the user selected. The selected version runs in place of this copy unless it is this
/// copy, a revoked version or a folder that no longer holds the program.
/// With a catalog address, the manager also reads the publisher's catalog: manifest.json (the
/// releases and revoked versions), each release's zip named in the manifest, setup/RalroRen-VERSION.exe,
/// publisher/update.json and publisher/announcements.json, all relative to the catalog address.
/// </summary>
internal sealed partial class AppUpdateManager : IDisposable
{
    internal const int StoreSchema = 1;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _storePath;
    private readonly string _currentDirectory;
    private readonly string _executableName;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _root;
    private readonly Uri? _catalog;

    internal AppUpdateManager(string root, string currentDirectory, string executableName, Uri? catalog = null)
    {
        _root = Path.GetFullPath(root);
        _catalog = catalog;
        _storePath = Path.Combine(Path.GetFullPath(root), "store.json");
        _currentDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(currentDirectory));
        _executableName = executableName;
    }

    /// <summary>
    /// The program file of the selected version when it is another copy than this one; null to run
    /// this copy. A missing, unreadable or foreign-schema store selects nothing.
    /// </summary>
    internal async Task<string?> SelectedExecutableAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            AppUpdateStore? store;
            try
            {
                if (!File.Exists(_storePath)) return null;
                await using var stream = File.OpenRead(_storePath);
                store = await JsonSerializer.DeserializeAsync<AppUpdateStore>(stream, Json, ct);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
            {
                return null;
            }
            if (store is null || store.Schema != StoreSchema || string.IsNullOrEmpty(store.SelectedVersion)) return null;
            if ((store.RevokedVersions ?? []).Any(revoked => revoked.Version == store.SelectedVersion)) return null;
            var selected = (store.Installed ?? []).FirstOrDefault(item => item.Release?.Version == store.SelectedVersion);
            if (selected is null || selected.Baseline || !Path.IsPathFullyQualified(selected.Directory)) return null;
            var directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(selected.Directory));
            if (string.Equals(directory, _currentDirectory, StringComparison.OrdinalIgnoreCase)) return null;
            var executable = Path.Combine(directory, _executableName);
            return File.Exists(executable) ? executable : null;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// A message for a transfer broken by the network or a timeout, which the user may simply retry;
    /// null for every other failure.
    /// </summary>
    internal static string? InterruptionMessage(Exception error) => error switch
    {
        AppManifestTimeoutException => "Serwer aktualizacji nie odpowiedział na czas. Spróbuj ponownie za chwilę.",
        TimeoutException or TaskCanceledException { InnerException: TimeoutException } =>
            "Przekroczono czas oczekiwania na serwer aktualizacji. Spróbuj ponownie za chwilę.",
        HttpRequestException or IOException { InnerException: SocketException } =>
            "Połączenie z serwerem aktualizacji zostało przerwane. Sprawdź Internet i spróbuj ponownie.",
        _ => null
    };

    public void Dispose() => _gate.Dispose();
}
