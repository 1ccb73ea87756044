/*
 * Resolves the directory constants that source programs ask for and reads or writes their local
 * settings. SourceApplicationPaths takes each path from configuration or a fallback default and
 * resolves it lazily against the working directory captured at construction.
 * SourceHostConfiguration takes section, key and default arguments and looks the pair up first in
 * a JSON settings file, then in the LegacyConfig section, then falls back to the default. The
 * required-fields key bypasses the file and goes to a preference store instead. Reads return
 * "true" and "false" as "-1" and "0".
 */
using System.Text.Json;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Programs;

/// Resolves source-compatible application path constants against the Web host.
internal sealed class SourceApplicationPaths
{
    /// <summary>
    /// Each path is computed only on first access and then cached for the life of the instance.
    /// </summary>
    private readonly Lazy<string> _application;
    private readonly Lazy<string> _configuration;
    private readonly Lazy<string> _databases;
    private readonly Lazy<string> _temporary;
    private readonly Lazy<string> _localData;

    /// <summary>
    /// With a null configuration every path falls back to its default; Default is built that way.
    /// </summary>
    internal SourceApplicationPaths(IConfiguration? configuration)
    {
        var application = configuration?["LegacyApplicationPath"] ?? AppContext.BaseDirectory;
        var profiles = configuration?["DatabaseProfilesPath"] ?? ProductIdentity.LocalPath("profiles.json");
        var folders = configuration is null ? null : Tools.LocalPreferenceFolders.Current(configuration);
        // Non-empty preference folders take precedence over SourceDatabaseDirectory.
        var databases = folders is { Length: > 0 } ? folders : configuration?["SourceDatabaseDirectory"] ?? ProductIdentity.LocalPath("MariaDB");
        // The local data directory falls back to "data" under SourceDatabaseDirectory, not under
        // the preference folders chosen above.
        var localData = configuration?["SourceLocalDatabaseDataDirectory"]
            ?? Path.Combine(configuration?["SourceDatabaseDirectory"] ?? ProductIdentity.LocalPath("MariaDB"), "data");
        var temporary = configuration?["SourceTempDirectory"] ?? Path.GetTempPath();
        // Captured now, so relative paths resolve against the directory current at construction
        // even if it changes before first access.
        var basis = Directory.GetCurrentDirectory();
        _application = new(() => DirectoryPath(application, basis));
        // The configuration constant is the folder holding the profiles file, not the file itself.
        _configuration = new(() => DirectoryPath(Path.GetDirectoryName(Path.GetFullPath(profiles, basis))!, basis));
        _databases = new(() => DirectoryPath(databases, basis));
        // Unlike the other paths, this one gets no trailing separator.
        _localData = new(() => Path.GetFullPath(localData, basis));
        _temporary = new(() => DirectoryPath(temporary, basis));
    }

    internal bool TryInvoke(string name, IReadOnlyList<object?> args, out object? value)
    {
        // Names are matched case-insensitively by lowercasing first.
        var selected = name.ToLowerInvariant() switch
        {
            "_path" or "_path_app" or "_path_logs_current" => _application,
            "_path_cfg" => _configuration,
            "_path_databases" or "getdatabasefolder" => _databases,
            "getlocaldbdatadir" => _localData,
            "_path_tmp" => _temporary,
            _ => null
        };
        // The out value is assigned before the early return, so callers get PascalNil when the
        // name is unknown.
        value = PascalNil.Instance;
        if (selected is null) return false;
        // Only GetDatabaseFolder tolerates arguments, which are ignored; the other constants must
        // be called with none.
        if (args.Count != 0 && !name.Equals("GetDatabaseFolder", StringComparison.OrdinalIgnoreCase))
            throw new PascalRuntimeException([new("argument_count", $"Stała ścieżki {name} nie przyjmuje argumentów.", 0, 0)]);
        value = selected.Value;
        return true;
    }

    /// <summary>
    /// Makes the path absolute and adds a trailing separator, e.g. "data" with basis "/srv" gives
    /// "/srv/data/".
    /// </summary>
    private static string DirectoryPath(string path, string basis)
    {
        var full = Path.GetFullPath(path, basis);
        return Path.EndsInDirectorySeparator(full) ? full : full + Path.DirectorySeparatorChar;
    }

    internal static SourceApplicationPaths Default { get; } = new(null);
}

/// Reads and writes local source settings kept in a host-side settings file.
internal static class SourceHostConfiguration
{
    internal const string RequiredFieldsEffect = "ui:RequiredFieldPreference";
    /// <summary>
    /// Section and key are compared case-insensitively, so "zaawansowane" and "polawymaganeoff"
    /// also match.
    /// </summary>
    internal static bool RequiredFieldsKey(string section, string key) =>
        section.Equals("Zaawansowane", StringComparison.OrdinalIgnoreCase) &&
        key.Equals("PolaWymaganeOFF", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// bool.TryParse ignores case; any integer counts, nonzero meaning true, so "-1" gives true and
    /// "0" false.
    /// </summary>
    private static bool RequiredBoolean(string value)
    {
        if (bool.TryParse(value, out var boolean)) return boolean;
        if (int.TryParse(value, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var number)) return number != 0;
        throw InvalidData("PolaWymaganeOFF wymaga wartości logicznej lub liczbowej.");
    }

    /// <summary>
    /// The settings file wins over LegacyConfig; null when neither holds the key, otherwise the
    /// value must parse as a boolean or integer.
    /// </summary>
    internal static bool? LegacyRequiredFields(IConfiguration configuration) =>
        (WithFile(configuration, values => values.GetValueOrDefault("Zaawansowane:PolaWymaganeOFF")) ??
            configuration.GetSection("LegacyConfig").GetSection("Zaawansowane")["PolaWymaganeOFF"]) is { } value
            ? RequiredBoolean(value)
            : null;

    /// <summary>
    /// Arguments are section, key and default value, in that order.
    /// </summary>
    internal static string Read(IConfiguration? configuration, IReadOnlyList<object?> arguments)
    {
        var (section, key) = Names(configuration, arguments);
        if (RequiredFieldsKey(section, key))
        {
            // An explicit required-fields preference wins; otherwise the default argument is used
            // without consulting the settings file.
            if (Tools.LocalPreferenceFolders.ExplicitRequiredFields(configuration!) is { } oldRequired)
                return oldRequired ? "-1" : "0";
            return Flag(Text(arguments[2]));
        }
        // Lookup order: settings file, then LegacyConfig, then the default argument.
        var value = WithFile(configuration!, values => values.GetValueOrDefault($"{section}:{key}")) ??
            configuration!.GetSection("LegacyConfig").GetSection(section)[key] ?? Text(arguments[2]);
        return Flag(value);
    }

    private static string Flag(string value) =>
        value.Equals("true", StringComparison.OrdinalIgnoreCase) ? "-1" : value.Equals("false", StringComparison.OrdinalIgnoreCase) ? "0" : value;

    internal static object? Write(IConfiguration? configuration, IReadOnlyList<object?> arguments, CancellationToken ct = default)
    {
        var (section, key) = Names(configuration, arguments);
        var value = Text(arguments[2]);
        if (RequiredFieldsKey(section, key))
        {
            // The preference store is async, so this blocks until the write finishes.
            Tools.LocalPreferenceFolders.PreferenceStore(configuration!).SetRequiredFieldsDisabledAsync(
                RequiredBoolean(value), ct).GetAwaiter().GetResult();
            return PascalNil.Instance;
        }
        // Checked before the file is opened, so an oversized value never takes the lock.
        if (value.Length > 65_536) throw InvalidData("Wartość lokalnego ustawienia przekracza limit rozmiaru.");
        WithFile(configuration!, values =>
        {
            values[$"{section}:{key}"] = value;
            // Checked after insertion, so overwriting an existing key passes but a new key making
            // 2049 entries throws before anything is saved.
            if (values.Count > 2048) throw InvalidData("Zbyt wiele lokalnych ustawień źródłowych.");
            return "";
        }, save: true);
        return PascalNil.Instance;
    }

    /// <summary>
    /// Colons are rejected because the pair is stored as the single key "section:key".
    /// </summary>
    private static (string Section, string Key) Names(IConfiguration? configuration, IReadOnlyList<object?> arguments)
    {
        if (configuration is null || arguments.Count != 3) throw Unsupported();
        var section = Text(arguments[0]);
        var key = Text(arguments[1]);
        if (section.Length is 0 or > 100 || key.Length is 0 or > 100 || section.Contains(':') ||
            key.Contains(':') || section.Any(char.IsControl) || key.Any(char.IsControl)) throw Unsupported();
        return (section, key);
    }

    /// <summary>
    /// Null becomes an empty string, which Names then rejects for section or key.
    /// </summary>
    private static string Text(object? value) =>
        Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// SourceSettingsPath wins; otherwise source-settings.json sits beside the LocalSettingsPath
    /// file, or in the product's local folder.
    /// </summary>
    private static string FilePath(IConfiguration configuration)
    {
        var explicitPath = configuration["SourceSettingsPath"];
        if (string.IsNullOrWhiteSpace(explicitPath))
        {
            var profiles = configuration["LocalSettingsPath"];
            explicitPath = profiles is { Length: > 0 }
                ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(profiles))!, "source-settings.json")
                : ProductIdentity.LocalPath("source-settings.json");
        }
        return Path.GetFullPath(explicitPath);
    }

    /// <summary>
    /// Loads the file under a named system mutex, runs the action on the values and, when save is
    /// set, writes them back before releasing.
    /// </summary>
    private static T WithFile<T>(IConfiguration configuration, Func<Dictionary<string, string>, T> action, bool save = false)
    {
        var path = FilePath(configuration);
        // Uppercasing on Windows lets paths that differ only in case share one mutex; the hash
        // keeps the mutex name a fixed length.
        var comparison = OperatingSystem.IsWindows() ? path.ToUpperInvariant() : path;
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(comparison)));
        using var gate = new Mutex(false, $"MeteorytSourceConfig_{hash}");
        var entered = false;
        try
        {
            // An abandoned mutex still belongs to this thread once the exception is raised, so
            // work continues as if entered.
            try { entered = gate.WaitOne(TimeSpan.FromSeconds(3)); }
            catch (AbandonedMutexException) { entered = true; }
            if (!entered) throw InvalidData("Lokalne ustawienia są zajęte przez inną operację. Spróbuj ponownie.");
            // Keys are case-insensitive; a file with two keys differing only in case makes Add
            // throw ArgumentException, which is reported as host_config_file.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(path))
            {
                if (new FileInfo(path).Length > 1024 * 1024) throw InvalidData("Plik lokalnych ustawień przekracza limit rozmiaru.");
                var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllBytes(path));
                // The file must hold at most 2048 entries with non-null values of at most 65,536
                // characters.
                if (loaded is null || loaded.Count > 2048 || loaded.Any(pair => pair.Value is null || pair.Value.Length > 65_536))
                    throw InvalidData("Niepoprawny plik lokalnych ustawień źródłowych.");
                foreach (var pair in loaded) values.Add(pair.Key, pair.Value);
            }
            var result = action(values);
            if (save)
            {
                var payload = JsonSerializer.SerializeToUtf8Bytes(values);
                if (payload.Length > 1024 * 1024) throw InvalidData("Plik lokalnych ustawień przekracza limit rozmiaru.");
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                // The payload goes to a uniquely named temporary file flushed to disk, then
                // replaces the target in one move; if the move fails, the finally block removes
                // the temporary file.
                try
                {
                    using (var stream = new FileStream(temporary, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None))
                    {
                        stream.Write(payload);
                        stream.Flush(true);
                    }
                    File.Move(temporary, path, overwrite: true);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
            return result;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        { throw new PascalRuntimeException([new("host_config_file", "Nie można odczytać lub zapisać lokalnych ustawień źródłowych.", 0, 0)], ex); }
        finally { if (entered) gate.ReleaseMutex(); }
    }

    /// <summary>
    /// Data and scope errors use their own codes, separate from the host_config_file code used for
    /// I/O failures.
    /// </summary>
    private static PascalRuntimeException InvalidData(string message) => new([new("host_config_data", message, 0, 0)]);
    private static PascalRuntimeException Unsupported() => new([new("host_config_scope", "GetConfig/SetConfig wymaga bieżącej konfiguracji i poprawnej nazwy sekcji/klucza ustawień źródłowych.", 0, 0)]);
}
