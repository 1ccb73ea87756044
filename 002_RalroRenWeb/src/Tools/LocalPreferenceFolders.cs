/*
 * Keeps state for local preferences per configuration object: the chosen folder, the
 * required-field flags, a file semaphore and a weak link to the live LocalPreferences.
 * Configurations that resolve to the same settings file (paths compared case-insensitively) share
 * one semaphore. They also all receive each Publish update and are all reached by NotifySaved.
 * Reading the required-field flags first runs a synchronous load through the preference store when
 * nothing has been published yet.
 */
using System.Runtime.CompilerServices;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Tools;

internal static class LocalPreferenceFolders
{
    private static readonly object Gate = new();
    /// <summary>
    /// Weak keys let a snapshot be collected together with its configuration.
    /// </summary>
    private static readonly ConditionalWeakTable<IConfiguration, Snapshot> Snapshots = [];
    private sealed class Snapshot
    {
        internal readonly string Path;
        internal string? Directory;
        internal bool DisableRequiredFields;
        /// <summary>
        /// RequiredKnown becomes true only in Publish, and until then the required-field flags are
        /// not treated as loaded.
        /// </summary>
        internal bool RequiredKnown;
        internal bool RequiredExplicit;
        internal WeakReference<LocalPreferences>? Preferences;
        internal readonly SemaphoreSlim FileGate;
        public Snapshot(string path, string? directory, SemaphoreSlim fileGate, bool disableRequiredFields)
        {
            Path = path;
            Directory = directory;
            DisableRequiredFields = disableRequiredFields;
            FileGate = fileGate;
        }
    }
    private static string Store(IConfiguration configuration)
        => Path.GetFullPath(configuration["LocalSettingsPath"] ??
            ProductIdentity.LocalPath("local-preferences.json"));

    private static Snapshot Get(IConfiguration configuration)
    {
        if (Snapshots.TryGetValue(configuration, out var snapshot)) { return snapshot; }

        lock (Gate)
        {
            if (Snapshots.TryGetValue(configuration, out snapshot)) { return snapshot; }
            var path = Store(configuration);
            // A new configuration pointing at an already known file inherits that snapshot's
            // published state and semaphore, so two configurations never guard the same file with
            // different gates.
            var identity = Snapshots.FirstOrDefault(pair =>
                pair.Value.Path.Equals(path, StringComparison.OrdinalIgnoreCase)).Value;
            snapshot = new Snapshot(
                path,
                identity == null ? null : Volatile.Read(in identity.Directory),
                identity?.FileGate ?? new SemaphoreSlim(1, 1),
                identity != null && Volatile.Read(in identity.DisableRequiredFields));
            if (identity != null)
            {
                snapshot.RequiredKnown = identity.RequiredKnown;
                snapshot.RequiredExplicit = identity.RequiredExplicit;
                snapshot.Preferences = identity.Preferences;
            }
            Snapshots.Add(configuration, snapshot);
            return snapshot;
        }
    }

    internal static string? Current(IConfiguration configuration)
        => Volatile.Read(in Get(configuration).Directory);

    private static Snapshot Required(IConfiguration configuration)
    {
        var snapshot = Get(configuration);
        if (!Volatile.Read(in snapshot.RequiredKnown))
        {
            // Blocks until the store has loaded. If nothing publishes during that load, the
            // snapshot keeps its default flags.
            PreferenceStore(configuration).GetAsync(CancellationToken.None).GetAwaiter().GetResult();
        }
        return snapshot;
    }

    internal static bool RequiredFieldsDisabled(IConfiguration configuration)
        => Volatile.Read(in Required(configuration).DisableRequiredFields);

    internal static bool? ExplicitRequiredFields(IConfiguration configuration)
    {
        var snapshot = Required(configuration);
        // Null means no explicit choice was recorded. Otherwise the published disable flag is
        // returned, so after Publish(cfg, dir, true) the result is true.
        return Volatile.Read(in snapshot.RequiredExplicit)
            ? Volatile.Read(in snapshot.DisableRequiredFields)
            : null;
    }

    internal static void Register(IConfiguration configuration, LocalPreferences preferences)
    {
        var snapshot = Get(configuration);
        // A weak reference, so registration does not keep the preferences object alive.
        lock (Gate) { snapshot.Preferences = new WeakReference<LocalPreferences>(preferences); }
    }

    internal static LocalPreferences PreferenceStore(IConfiguration configuration)
        => Get(configuration).Preferences?.TryGetTarget(out var preferences) == true
            ? preferences
            : new LocalPreferences(configuration, null);

    internal static void NotifySaved(IConfiguration configuration, LocalPreferenceValue value)
    {
        var owner = Get(configuration);
        LocalPreferences[] observers;
        lock (Gate)
        {
            // Snapshots created in Get can share one weak reference, so Distinct notifies each
            // instance once, and the callbacks run only after the lock is released.
            observers = Snapshots
                .Where(pair => pair.Value.Path.Equals(owner.Path, StringComparison.OrdinalIgnoreCase))
                .Select(pair => pair.Value.Preferences?.TryGetTarget(out var target) == true ? target : null)
                .OfType<LocalPreferences>()
                .Distinct()
                .ToArray();
        }
        foreach (var observer in observers) { observer.NotifySaved(value); }
    }

    internal static SemaphoreSlim FileGate(IConfiguration configuration) => Get(configuration).FileGate;

    /// <summary>
    /// Updates every snapshot for the same file, not only this configuration's, and marks the flags
    /// as known.
    /// </summary>
    internal static void Publish(IConfiguration configuration, string directory,
        bool disableRequiredFields = false, bool requiredExplicit = true)
    {
        var snapshot = Get(configuration);
        lock (Gate)
        {
            foreach (var candidate in Snapshots)
            {
                if (!candidate.Value.Path.Equals(snapshot.Path, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                Volatile.Write(ref candidate.Value.Directory, directory);
                Volatile.Write(ref candidate.Value.DisableRequiredFields, disableRequiredFields);
                Volatile.Write(ref candidate.Value.RequiredExplicit, requiredExplicit);
                Volatile.Write(ref candidate.Value.RequiredKnown, true);
            }
        }
    }

    internal static bool Valid(string? directory)
    {
        // Null or empty means no folder and is accepted. A value longer than 1024 characters is
        // rejected without further checks, and any other path is valid exactly when PathValue does
        // not throw ApiException.
        if (string.IsNullOrEmpty(directory)) { return true; }
        if (directory.Length > 1024) { return false; }
        try
        {
            SourceDirectoryDialog.PathValue(directory);
            return true;
        }
        catch (ApiException) { return false; }
    }
}

[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record LocalSpeechPreference(bool Enabled = false, string Voice = "", int Rate = 0)
{
    /// <summary>
    /// The pattern also rejects a null voice, and the rate must lie between -10 and 10, so 11
    /// fails.
    /// </summary>
    internal bool Valid => Voice is { Length: <= 512 } &&
        Voice.All(c => !char.IsControl(c)) && Rate is >= -10 and <= 10;
}

/// <summary>
/// JsonRequired makes a body without rowHeight fail deserialization instead of defaulting to 0, and
/// unknown properties fail as well.
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record LocalRowHeightUpdate([property: System.Text.Json.Serialization.JsonRequired] int RowHeight);
