/*
 * Keeps each scope's personal interface preferences (language, colors, optional typography) in one
 * JSON file and layers them over the shared settings supplied by the database session. Each public
 * call runs inside WithInterfaceContextAsync, which provides the scope, connection, user and
 * current shared revision. A single-permit semaphore serializes every file read and
 * read-modify-write. Reads validate the whole file and report any failure as a 422 ApiException,
 * and writes go to a temporary file that then replaces the target. A personal record takes effect
 * only while the shared revision it was saved against is still current.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using RalroRen.Web.Database;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Interface;

public sealed class InterfacePreferencesStore(IConfiguration configuration, DatabaseSession database, LanguageCatalog languages)
{
    private readonly IConfiguration _configuration = configuration;
    private readonly DatabaseSession _database = database;
    private readonly LanguageCatalog _languages = languages;
    /// <summary>
    /// One permit, held across ReadAsync and WriteAsync in SaveAsync, so two saves through this
    /// instance cannot overwrite each other's read of the file.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _path = Path.GetFullPath(
        configuration["InterfacePreferencesPath"] ??
        ProductIdentity.LocalPath("interface-preferences.json")
    );

    public Task<InterfacePreferences> GetAsync(CancellationToken ct) => _database.WithInterfaceContextAsync(_configuration, async (context, token) =>
    {
        await _gate.WaitAsync(token);
        try
        {
            var value = await ReadAsync(token);
            // With no record for the scope, Build receives null and returns the shared values.
            return Build(context, value.FirstOrDefault(s => s.Scope == context.Scope));
        }
        finally { _gate.Release(); }
    }, ct);

    public Task<InterfacePreferences> SaveAsync(PersonalInterfaceRequest value, CancellationToken ct)
    {
        if (value is null || value.Colors is null) throw new ApiException(400, "interface_preferences_invalid", "Podaj język i kolory interfejsu.");
        _languages.RequireLanguage(value.Language);
        value.Colors.Validate();
        value.Typography?.Validate();
        return _database.WithInterfaceContextAsync(_configuration, async (context, token) =>
        {
            // Rejects a save that was opened against a different connection, user or shared
            // revision before the lock is taken. For example, a request carrying revision r1 while
            // the shared revision is now r2 gets a 409.
            if (value.ConnectionId != context.ConnectionId || value.UserId != context.UserId || value.GlobalRevision != context.Shared?.Revision)
                throw new ApiException(409, "interface_session_changed", "Użytkownik, baza lub wspólne ustawienia interfejsu zmieniły się. Otwórz ustawienia ponownie.");
            await _gate.WaitAsync(token);
            try
            {
                var current = await ReadAsync(token);
                // Used only to keep the earlier typography when the request omits it. Only a
                // record saved against the current shared revision qualifies, so typography saved
                // against an older revision is dropped.
                var previous = current.FirstOrDefault(s => s.Scope == context.Scope && s.GlobalRevision == context.Shared?.Revision);
                var saved = new Stored(context.Scope, value.Language, value.Colors, value.UseGlobalColors, context.Shared?.Revision, DateTimeOffset.UtcNow, value.Typography ?? previous?.Typography);
                // Removes the scope's old record so that scopes stay unique, which ReadAsync
                // requires.
                var next = current.Where(s => s.Scope != context.Scope).ToList();
                next.Add(saved);
                // Sorts newest first and keeps 256 entries, matching ReadAsync's limit. With 257
                // records, the oldest by UpdatedAt is discarded.
                await WriteAsync(next.OrderByDescending(s => s.UpdatedAt).Take(256).ToArray(), token);
                return Build(context, saved);
            }
            finally { _gate.Release(); }
        }, ct);
    }

    /// <summary>
    /// Unlike SaveAsync, this does no language check and no revision-match check before handing the
    /// request to the database.
    /// </summary>
    public async Task<InterfacePreferences> SaveGlobalAsync(GlobalInterfaceRequest value, CancellationToken ct)
    {
        if (value is null || value.Colors is null || string.IsNullOrEmpty(value.ConnectionId) || string.IsNullOrEmpty(value.UserId))
            throw new ApiException(400, "interface_preferences_invalid", "Podaj zalogowanego użytkownika, połączenie i kolory interfejsu.");
        value.Colors.Validate();
        value.Typography?.Validate();
        await _database.SaveSharedInterfaceAsync(_configuration, value, ct);
        // Re-reads through GetAsync, so the result reflects whatever shared state the database
        // reports after the save.
        return await GetAsync(ct);
    }

    private static InterfacePreferences Build(InterfaceContext context, Stored? stored)
    {
        var global = context.Shared?.Colors ?? InterfaceColors.Default;
        var globalFonts = context.Shared?.Typography ?? InterfaceTypography.Default;
        // A record saved against shared revision r1 while r2 is current falls back to the shared
        // colors and typography, though its Language is still used.
        var useGlobal = stored is null || stored.UseGlobalColors || stored.GlobalRevision != context.Shared?.Revision;
        var result = new InterfacePreferences(
            context.ConnectionId,
            context.UserId,
            stored?.Language ?? "pl",
            useGlobal ? global : stored!.Colors,
            global,
            context.Shared?.Revision,
            useGlobal,
            context.CanApplyToAll
        )
        {
            Typography = useGlobal ? globalFonts : stored!.Typography ?? globalFonts,
            GlobalTypography = globalFonts
        };
        return result;
    }

    private async Task<IReadOnlyList<Stored>> ReadAsync(CancellationToken ct)
    {
        try
        {
            if (!File.Exists(_path)) return [];
            // A file larger than 524,288 bytes is refused unread and surfaces as the same 422 read
            // error.
            if (new FileInfo(_path).Length > 524_288) throw new JsonException();
            var value = JsonSerializer.Deserialize<Stored[]>(await File.ReadAllTextAsync(_path, System.Text.Encoding.UTF8, ct), SharedInterfaceValue.Json)
                ?? throw new JsonException();
            // Rejects more than 256 entries, an entry with a missing required field, or scopes
            // that repeat under ordinal comparison.
            if (value.Length > 256 || value.Any(v => v is null || v.Scope is null || v.Language is null || v.Colors is null) ||
                value.Select(v => v.Scope).Distinct(StringComparer.Ordinal).Count() != value.Length)
                throw new JsonException();
            foreach (var preference in value)
            {
                // A scope must be exactly 64 characters, and a revision, when present, must be a
                // 32-hex-digit "N" format GUID.
                if (preference.Scope.Length != 64 || !LanguageCatalog.ValidCode(preference.Language) ||
                    preference.GlobalRevision is not null && !Guid.TryParseExact(preference.GlobalRevision, "N", out _))
                    throw new JsonException();
                preference.Colors.Validate();
                preference.Typography?.Validate();
            }
            return value;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ApiException)
        {
            // ApiExceptions thrown by Validate are wrapped here too, so a bad color in the file
            // reports as a read failure.
            throw new ApiException(422, "interface_preferences_read", "Nie udało się odczytać zapisanych preferencji interfejsu.", exception);
        }
    }

    private async Task WriteAsync(IReadOnlyList<Stored> values, CancellationToken ct)
    {
        string? pending = null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // A unique name next to the target keeps concurrent writers from colliding and keeps
            // the move within one directory.
            pending = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllTextAsync(pending, JsonSerializer.Serialize(values, SharedInterfaceValue.Json), new System.Text.UTF8Encoding(false), ct);
            // Checked after writing, so a cancelled save leaves the existing file untouched.
            ct.ThrowIfCancellationRequested();
            File.Move(pending, _path, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new ApiException(422, "interface_preferences_write", "Nie udało się zapisać osobistych preferencji interfejsu.", exception);
        }
        finally
        {
            // After a successful Move the temporary file is gone. Cleanup errors are swallowed so
            // they cannot replace the outcome of the write.
            if (pending is not null)
                try { File.Delete(pending); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Persisted shape of one scope's record. Typography defaults to null, so entries without it
    /// still deserialize.
    /// </summary>
    private sealed record Stored(string Scope, string Language, InterfaceColors Colors, bool UseGlobalColors, string? GlobalRevision, DateTimeOffset UpdatedAt, InterfaceTypography? Typography = null);
}

public sealed record InterfaceLanguage(string Code, string Name);
public sealed record InterfaceLanguageBundle(string Language, string Revision, IReadOnlyDictionary<string, string> Common, IReadOnlyDictionary<string, Dictionary<string, string>> Modules);
