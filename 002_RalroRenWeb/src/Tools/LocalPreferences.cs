/*
 * Keeps per-machine preferences in a JSON file and form section widths in a second JSON file
 * beside it, with every file read and write holding one semaphore. Reads fill missing fields with
 * defaults, then publish the result to the in-memory Current snapshot and to
 * LocalPreferenceFolders. Partial saves are merged with the stored values before being written. A
 * write goes to a uniquely named temp file, may apply the Windows startup setting through the
 * desktop helper, and then replaces the target; the startup change is undone if the new value
 * never gets published. File and JSON failures become ApiException codes.
 */
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Programs;

namespace RalroRen.Web.Tools;

public sealed class LocalPreferences
{
    /// <summary>
    /// Web defaults make property names camelCase when writing and match them case-insensitively
    /// when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions= new(JsonSerializerDefaults.Web);
    private readonly IConfiguration configuration;
    private readonly LocalDesktopPreferences? desktop;
    private const int DefaultRowHeight = 35;
    /// <summary>
    /// Obtained from LocalPreferenceFolders rather than created here, and held for the whole of
    /// each file operation in this class.
    /// </summary>
    private readonly SemaphoreSlim _gate;
    private readonly string _path;
    /// <summary>
    /// Holds the defaults until the first read or write publishes a value.
    /// </summary>
    private LocalPreferenceValue _current = Defaults;
    public LocalPreferences(IConfiguration configuration, LocalDesktopPreferences? desktop = null)
    {
        this.configuration = configuration;
        this.desktop = desktop;
        _gate = LocalPreferenceFolders.FileGate(configuration);
        // Made absolute so that Path.GetDirectoryName always has a folder for the temp files and
        // for the layout-splits file.
        _path = Path.GetFullPath(
            configuration["LocalSettingsPath"]
            ?? ProductIdentity.LocalPath("local-preferences.json"));
        LocalPreferenceFolders.Register(configuration, this);
    }
    /// <summary>
    /// Builds a new record on every access, so with-expressions on it never share an instance.
    /// </summary>
    public static LocalPreferenceValue Defaults => new(
        50, true, false)
    {
        RowHeight = DefaultRowHeight,
        MinimizeOnClose = false,
        CompactListActions = true,
        DisableRequiredFields = false,
        Speech = new LocalSpeechPreference(false, "", 0),
        ReferenceDataUpdates = true,
        StartLocalDatabase = true
    };
    /// <summary>
    /// Lets readers see the latest published reference without waiting on the gate.
    /// </summary>
    public LocalPreferenceValue Current => Volatile.Read(ref _current);
    public event Action<LocalPreferenceValue>? Changed;
    public async Task<LocalPreferenceValue> GetAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { return await ReadFileAsync(ct).ConfigureAwait(false); } finally { _gate.Release(); }
    }
    public async Task<LocalPreferenceValue> SaveAsync(
        LocalPreferenceValue value, CancellationToken ct)
    {
        // Runs before the gate is taken, so invalid input is rejected without touching the file.
        Validate(value);
        await _gate.WaitAsync(ct);
        try
        {
            // When the desktop helper is missing or unavailable, the merge below always runs, even
            // for a fully filled value.
            var desktopStartupKnown = desktop?.Available == true;
            // A null field means "keep what is stored". For example, a RowHeight of null with 40
            // on disk saves 40, and with nothing on disk it saves 35.
            if (value.RowHeight is null || value.DatabaseDirectory is null
                || value.MinimizeOnClose is null || value.CompactListActions is null
                || value.DisableRequiredFields is null || value.Speech is null
                || value.ReferenceDataUpdates is null
                || value.StartLocalDatabase is null || !desktopStartupKnown)
            {
                LocalPreferenceValue current;
                // If the stored file cannot be read, the in-memory snapshot is used instead, so a
                // save can still overwrite a broken file.
                try { current = await ReadFileAsync(ct); }
                catch (ApiException exception) when (exception.Code == "local_settings_read")
                {
                    current = Current;
                }
                // Without the desktop helper, sending the current StartLocalDatabase value passes;
                // only a different value is refused.
                if (!desktopStartupKnown && value.StartLocalDatabase is not null
                    && value.StartLocalDatabase != current.StartLocalDatabase)
                {
                    throw new ApiException(422, "desktop_settings_required",
                        "Autostart lokalnej bazy można zmienić w aplikacji Windows na tym komputerze.");
                }
                value = value with
                {
                    RowHeight = value.RowHeight ?? current.RowHeight ?? DefaultRowHeight,
                    DatabaseDirectory = value.DatabaseDirectory ?? current.DatabaseDirectory,
                    MinimizeOnClose = value.MinimizeOnClose ?? current.MinimizeOnClose ?? false,
                    CompactListActions = value.CompactListActions ?? current.CompactListActions ?? true,
                    DisableRequiredFields = value.DisableRequiredFields
                        ?? current.DisableRequiredFields ?? false,
                    ReferenceDataUpdates = value.ReferenceDataUpdates
                        ?? current.ReferenceDataUpdates ?? true,
                    StartLocalDatabase = value.StartLocalDatabase ?? current.StartLocalDatabase ?? true,
                    Speech = value.Speech ?? current.Speech ?? new LocalSpeechPreference(false, "", 0)
                };
            }
            // A null directory counts as no change, so a partial save never trips this check.
            if (ChangesDatabaseDirectory(value) && desktop?.Available != true)
            {
                throw new ApiException(422, "desktop_settings_required",
                    "Katalog baz danych można zmienić w aplikacji Windows na tym komputerze.");
            }
            return await WriteFileAsync(value, ct);
        }
        finally { _gate.Release(); }
    }
    public async Task<LocalPreferenceValue> SetRowHeightAsync(
        int rowHeight, CancellationToken ct)
    {
        // For example, 23 or 73 is rejected here before the gate is taken.
        if (!ValidRowHeight(rowHeight)) throw new ApiException(400,
            "invalid_local_settings", "Wybierz wysokość wiersza od 24 do 72 px.")
            { IsValidation = true };
        await _gate.WaitAsync(ct);
        try
        {
            var current = await ReadFileAsync(ct);
            // An unchanged height returns the read value and skips the write.
            return current.RowHeight == rowHeight ? current : await WriteFileAsync(
                current with { RowHeight = rowHeight }, ct);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Kept in the same folder as the preferences file.
    /// </summary>
    private string LayoutSplitsPath => Path.Combine(
        Path.GetDirectoryName(_path)!, "layout-splits.json");

    public async Task<Dictionary<string, double[]>> GetLayoutSplitsAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { return await ReadLayoutSplitsAsync(ct).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    public async Task SetLayoutSplitAsync(LocalLayoutSplitUpdate request, CancellationToken ct)
    {
        // The key must be 1 to 400 characters with no control characters. A null Value is allowed
        // and is stored as null.
        if (request.Key is not { Length: > 0 and <= 400 } || request.Key.Any(char.IsControl)
            || request.Value is { } split && !ValidSplit(split))
        {
            throw new ApiException(400, "local_layout_split",
                "Nieprawidłowa szerokość sekcji formularza.");
        }
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        string? pending = null;
        try
        {
            var destination = LayoutSplitsPath;
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // The lock file adds a cross-process exclusive lock on top of the in-process gate.
            // Disposing the stream releases it.
            await using var fileLock = await AcquireLayoutLockAsync(
                destination + ".lock", ct).ConfigureAwait(false);
            var values = await ReadLayoutSplitsAsync(ct).ConfigureAwait(false);
            // With IfMissing set, an existing key is left untouched and nothing is written.
            if (!request.IfMissing || !values.ContainsKey(request.Key))
            {
                values.Remove(request.Key);
                values.Add(request.Key, request.Value);
                while (values.Count > 128) values.Remove(values.Keys.First());
                pending = $"{destination}.{Guid.NewGuid():N}.tmp";
                await File.WriteAllBytesAsync(
                    pending, JsonSerializer.SerializeToUtf8Bytes(values), ct).ConfigureAwait(false);
                await ReplaceAsync(pending, destination, ct).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException)
        {
            throw new ApiException(422, "local_layout_split_write",
                "Nie udało się zapisać szerokości sekcji.");
        }
        finally
        {
            // After a successful replace the temp file is gone, and File.Delete does nothing for a
            // missing file.
            try { if (pending is not null) File.Delete(pending); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            _gate.Release();
        }
    }

    /// <summary>
    /// Retries every 50 ms for as long as another handle holds the file open with no sharing. Only
    /// cancellation stops the wait.
    /// </summary>
    private static async Task<FileStream> AcquireLayoutLockAsync(string path, CancellationToken ct)
    {
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.None, 1, FileOptions.Asynchronous); }
            catch (FileNotFoundException) { await Task.Delay(50, ct).ConfigureAwait(false); }
            catch (DirectoryNotFoundException) { await Task.Delay(50, ct).ConfigureAwait(false); }
            catch (IOException) { await Task.Delay(50, ct).ConfigureAwait(false); }
        }
    }
    private async Task<Dictionary<string, double[]>> ReadLayoutSplitsAsync(CancellationToken ct)
    {
        try
        {
            var info = new FileInfo(LayoutSplitsPath);
            // A missing file is an empty map, not an error.
            if (!info.Exists) return new(StringComparer.Ordinal);
            // Files over 512,000 bytes, null JSON, more than 128 entries, or any invalid non-null
            // entry all count as a broken store.
            if (info.Length > 512_000) throw InvalidStored();
            var json = await File.ReadAllBytesAsync(info.FullName, ct).ConfigureAwait(false);
            var values = JsonSerializer.Deserialize<Dictionary<string, double[]>>(json);
            if (values is null || values.Count > 128
                || values.Any(entry => entry.Value is not null && !ValidSplit(entry.Value)))
            {
                throw InvalidStored();
            }
            return values;
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or JsonException)
        {
            throw InvalidStored();
        }
    }
    /// <summary>
    /// Accepts either one value between 0 and 2000 exclusive, such as [320], or exactly 2 or 12
    /// values each between 0 and 100 exclusive, such as [30, 70].
    /// </summary>
    private static bool ValidSplit(double[] values)
        => values.Length == 1 && values[0] is > 0 and < 2000
           || values.Length is 2 or 12 && values.All(value => value is > 0 and < 100);

    /// <summary>
    /// Writes even when the flag already has the requested value.
    /// </summary>
    internal async Task<LocalPreferenceValue> SetRequiredFieldsDisabledAsync(
        bool disabled, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var current = await ReadFileAsync(ct).ConfigureAwait(false);
            return await WriteFileAsync(current with { DisableRequiredFields = disabled }, ct)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<LocalPreferenceValue> GetForUiAsync(CancellationToken ct)
    {
        var value = await GetAsync(ct);
        // When the desktop helper is available, the directory shown is whatever the program call
        // reports, with any trailing separator removed, not the stored value.
        if (desktop?.Available != true) return value;
        var info = PascalProgramInfo.FromConfiguration(configuration);
        info.TryInvoke("GetDatabaseFolder", [], out var folder);
        return value with { DatabaseDirectory = Path.TrimEndingDirectorySeparator((string)folder) };
    }
    /// <summary>
    /// Throws on a null value or an invalid path. For a valid path it compares normalized,
    /// case-insensitive forms, so "C:\Data\" against a current "c:\data" returns false.
    /// </summary>
    public bool ChangesDatabaseDirectory(LocalPreferenceValue value)
    {
        if (value is null) throw new ApiException(400, "invalid_local_settings",
            "Brakuje ustawień do zapisania.");
        if (value.DatabaseDirectory is null) return false;
        if (!LocalPreferenceFolders.Valid(value.DatabaseDirectory)) throw new ApiException(422,
            "local_database_directory", "Podaj pełną, poprawną ścieżkę katalogu baz danych (maksymalnie 1024 znaki).");
        return !Normalize(value.DatabaseDirectory).Equals(
            Normalize(LocalPreferenceFolders.Current(configuration)),
            StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Turns ConfirmPrint back on and writes, keeping every other stored field.
    /// </summary>
    public async Task<LocalPreferenceValue> ResetConfirmationsAsync(
        CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var current = await ReadFileAsync(ct);
            return await WriteFileAsync(
                current with { ConfirmPrint = true }, ct);
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Fills every null field except DatabaseDirectory. ApiExceptions from InvalidStored pass
    /// through unchanged; only IO, access and JSON errors are converted here.
    /// </summary>
    private async Task<LocalPreferenceValue> ReadFileAsync(CancellationToken ct)
    {
        try
        {
            if (!File.Exists(_path))
            {
                // With no file, the legacy host setting decides DisableRequiredFields. Whether
                // that setting exists is published as the explicit flag.
                var legacyRequired = SourceHostConfiguration.LegacyRequiredFields(configuration);
                var defaults = Defaults with
                {
                    DisableRequiredFields = legacyRequired ?? false
                };
                Publish(defaults, legacyRequired.HasValue);
                return defaults;
            }
            // Preferences files over 8,192 bytes are rejected before they are read.
            if (new FileInfo(_path).Length > 8_192) throw InvalidStored();
            var json = await File.ReadAllTextAsync(
                _path, System.Text.Encoding.UTF8, ct).ConfigureAwait(false);
            var value = JsonSerializer.Deserialize<LocalPreferenceValue>(
                json, JsonOptions);
            if (value is null || !Valid(value)) throw InvalidStored();
            // A value stored in the file takes precedence over the legacy host setting.
            var required = value.DisableRequiredFields
                ?? SourceHostConfiguration.LegacyRequiredFields(configuration);
            value = value with
            {
                RowHeight = value.RowHeight ?? DefaultRowHeight,
                MinimizeOnClose = value.MinimizeOnClose ?? false,
                CompactListActions = value.CompactListActions ?? Defaults.CompactListActions,
                DisableRequiredFields = required ?? false,
                ReferenceDataUpdates = value.ReferenceDataUpdates ?? true,
                StartLocalDatabase = value.StartLocalDatabase ?? true,
                Speech = value.Speech ?? new LocalSpeechPreference(false, "", 0),
            };
            Publish(value, required.HasValue);
            return value;
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or JsonException)
        {
            throw InvalidStored();
        }
    }
    /// <summary>
    /// Order matters here: temp file, cancellation check, startup change, replace, publish. A
    /// failure at any step before publish leaves the old file and the old snapshot in place.
    /// </summary>
    private async Task<LocalPreferenceValue> WriteFileAsync(
        LocalPreferenceValue value, CancellationToken ct)
    {
        string? pending = null;
        // The previous startup state comes from the in-memory snapshot, not from the file.
        var previousStartup = Current.StartWithWindows;
        var startupChanged = value.StartWithWindows != previousStartup;
        var startupApplied = false;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            pending = $"{_path}.{Guid.NewGuid():N}.tmp";
            await File.WriteAllTextAsync(pending, JsonSerializer.Serialize(value, JsonOptions),
                new System.Text.UTF8Encoding(false), ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            if (startupChanged)
            {
                // This ApiException is not caught by the filter below, so it reaches the caller as
                // is, and the finally block still removes the temp file.
                if (desktop is null) throw new ApiException(422,
                    "desktop_settings_required", "Autostart można zmienić w aplikacji Windows.");
                await desktop.SetStartupAsync(value.StartWithWindows);
                startupApplied = true;
            }
            await ReplaceAsync(pending, _path, ct).ConfigureAwait(false);
            Publish(value);
            LocalPreferenceFolders.NotifySaved(configuration, value);
            return value;
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException)
        {
            throw new ApiException(422, "local_settings_write",
                "Nie udało się zapisać lokalnych ustawień. Sprawdź dostęp do folderu ustawień.");
        }
        finally
        {
            // If publish never happened, Current still differs from value, so the startup change
            // is reverted. Any error during that revert is ignored.
            if (startupApplied && Current != value)
            {
                try { await desktop!.SetStartupAsync(previousStartup); } catch { }
            }
            try { if (pending is not null) File.Delete(pending); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
    /// <summary>
    /// File.Replace throws when the destination does not exist yet, for example on the first save.
    /// The move with overwrite handles that case.
    /// </summary>
    private static async Task ReplaceAsync(string pending, string destination, CancellationToken ct)
    {
        try
        {
            await Task.Run(
                () => File.Replace(pending, destination, destinationBackupFileName: null),
                ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is ArgumentException
            or IOException or NotSupportedException)
        {
            await Task.Run(() => File.Move(pending, destination, overwrite: true))
                .ConfigureAwait(false);
        }
        if (!File.Exists(destination)) throw new InvalidOperationException("Missing replacement.");
    }
    /// <summary>
    /// The checks run from most specific to least specific, so a bad voice or directory gets its
    /// own message. A null value falls through to the generic 400.
    /// </summary>
    private static void Validate(LocalPreferenceValue value)
    {
        if (value?.Speech is { Valid: false })
        {
            throw new ApiException(422, "local_speech_settings",
                "Wybierz poprawny lokalny głos i tempo od -10 do 10.");
        }
        if (value is not null && !LocalPreferenceFolders.Valid(value.DatabaseDirectory))
        {
            throw new ApiException(422, "local_database_directory",
                "Podaj pełną, poprawną ścieżkę katalogu baz danych (maksymalnie 1024 znaki).");
        }
        if (value is null || !Valid(value))
            throw new ApiException(400, "invalid_local_settings",
                "Wybierz 25, 50, 100 lub 200 rekordów, czcionkę 12, 14, 16 lub 18 px oraz wysokość wiersza od 24 do 72 px.");
    }
    private static bool ValidRowHeight(int rowHeight) => rowHeight is >= 24 and <= 72;

    /// <summary>
    /// A null RowHeight or null Speech passes, because reads and merges fill them in later.
    /// </summary>
    private static bool Valid(LocalPreferenceValue value) =>
        value.PageSize is 25 or 50 or 100 or 200 && value.FontSize is 12 or 14 or 16 or 18
        && (value.RowHeight is null || ValidRowHeight(value.RowHeight.Value))
        && LocalPreferenceFolders.Valid(value.DatabaseDirectory)
        && value.Speech is null or { Valid: true };
    /// <summary>
    /// Updates LocalPreferenceFolders but does not raise Changed. requiredExplicit is false only
    /// when the required-fields flag came from no stored or legacy value.
    /// </summary>
    private void Publish(LocalPreferenceValue value, bool requiredExplicit = true)
    {
        Volatile.Write(ref _current, value);
        LocalPreferenceFolders.Publish(configuration, value.DatabaseDirectory,
            value.DisableRequiredFields ?? false, requiredExplicit);
    }
    /// <summary>
    /// Updates the snapshot and raises Changed without touching the file or LocalPreferenceFolders.
    /// </summary>
    internal void NotifySaved(LocalPreferenceValue value)
    {
        Volatile.Write(ref _current, value);
        Changed?.Invoke(value);
    }
    private static ApiException InvalidStored() => new(422, "local_settings_read",
        "Nie udało się odczytać lokalnych ustawień. Popraw plik lub zapisz ustawienia ponownie.");
    /// <summary>
    /// An empty or null path resolves to the configured SourceDatabaseDirectory, or else the
    /// default MariaDB folder. Trailing slashes are removed so "C:\db\" equals "C:\db".
    /// </summary>
    private string Normalize(string? path)
    {
        var source = !string.IsNullOrEmpty(path) ? path
            : configuration["SourceDatabaseDirectory"] ?? ProductIdentity.LocalPath("MariaDB");
        return Path.GetFullPath(source).TrimEnd('\\', '/');
    }
}
