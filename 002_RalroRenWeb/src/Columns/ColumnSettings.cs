/*
 * Keeps column layouts for table views in one local JSON file and merges them with view
 * definitions, legacy layouts and defaults into the layout that is returned. Each public operation
 * runs inside database.WithColumnContextAsync, which supplies the ColumnContext. It then takes
 * _gate, so the read-filter-write cycle on the file never interleaves between requests. Save,
 * reset and restore drop the entry for the current scope and key, optionally add a replacement,
 * rewrite the file and rebuild from the new list. Build is the single merge point: a saved local
 * entry takes precedence over a legacy layout, which takes precedence over the XML view columns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using RalroRen.Web.Database;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using MySqlConnector;

namespace RalroRen.Web.Columns;

public sealed class ColumnSettings
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads, and the same options
    /// are used by both ReadAsync and WriteAsync.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private DatabaseSession database;
    private ColumnCatalog catalog;
    /// <summary>
    /// Only one holder at a time; each operation holds it from reading the file until its rebuild
    /// finishes, so two saves cannot both read the old list and overwrite each other's entry.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Incremented after each successful file replace and read atomically through Revision, so a
    /// changed number means this instance rewrote the file.
    /// </summary>
    long _revision;
    readonly string _path;
    public ColumnSettings(IConfiguration configuration, DatabaseSession database, ColumnCatalog catalog)
    {
        this.database = database;
        this.catalog = catalog;
        // The ColumnSettingsPath setting overrides the default location, and the path is made
        // absolute once, here.
        _path = Path.GetFullPath(configuration["ColumnSettingsPath"] ?? ProductIdentity.LocalPath("column-settings.json"));
    }
    internal long Revision => Interlocked.Read(ref _revision);
    public Task<ColumnLayout> GetAsync(string table, string key, CancellationToken ct, ColumnNavigationOrigin origin = null, string settingsKind = null) =>
        this.database.WithColumnContextAsync(table, catalog, async (context, token) =>
        {
            // Held during the read and Build so the list cannot be replaced mid-build; finally
            // releases it even when Build throws.
            await _gate.WaitAsync(token);
            try { return Build(context, key, await ReadAsync(token)) with { PartialViews = context.PartialViews, Origin = origin, SettingsKind = settingsKind }; }
            finally { _gate.Release(); }
        }, ct, origin, settingsKind);

    public Task<ColumnLayout> SaveAsync(string table, SaveColumnLayout value, CancellationToken ct) => this.database.WithColumnContextAsync(table, catalog, async (context, token) =>
    {
        // A mismatch means the layout was edited against a different connection or user than the
        // current context, so it fails with 409 before anything is read or written.
        if (value.ConnectionId != context.ConnectionId || value.UserId != context.UserId) throw new ApiException(409, "columns_session_changed", "Połączenie lub użytkownik zmieniły się. Otwórz ponownie ustawienia kolumn.");
        RequireLayoutChanges(context);
        var view = context.Views.FirstOrDefault(v => v.Key == value.Key) ?? throw Invalid();
        Validate(value, view.Columns);
        await _gate.WaitAsync(token);
        try
        {
            // All entries except the one for this scope and key are kept, so saving replaces the
            // entry rather than duplicating it.
            var existing = (await ReadAsync(token)).Where(e => e.Scope != context.Scope || e.Key != value.Key).ToList();
            var definitions = view.Columns.ToDictionary(c => c.Name, StringComparer.Ordinal);
            // Indexing definitions cannot miss, because Validate already required every submitted
            // name to exist in the view.
            var submitted = value.Columns.Select(c => ColumnSizing.Apply(definitions[c.Name], c)).ToArray();
            var columns = ApplyColumnOrder(view.Columns, submitted);
            existing.Add(new(context.Scope, value.Key, columns, value.SortColumn, value.SortDescending, DateTimeOffset.UtcNow));
            // Keeps the 256 newest entries, the same cap ReadAsync enforces, so a save never
            // produces a file that later fails to load.
            await WriteAsync(existing.OrderByDescending(e => e.UpdatedAt).Take(256).ToArray(), token);
            // The new entry has the latest UpdatedAt, so Build selects it for this key.
            return Build(context, value.Key, existing) with { PartialViews = context.PartialViews, Origin = value.Origin, SettingsKind = value.SettingsKind };
        }
        finally { _gate.Release(); }
    }, ct, value.Origin, value.SettingsKind);

    public Task<ColumnLayout> ResetAsync(string table, SaveColumnLayout value, CancellationToken ct) => this.database.WithColumnContextAsync(table, catalog, async (context, token) =>
    {
        if (value.ConnectionId != context.ConnectionId || value.UserId != context.UserId) throw new ApiException(409, "columns_session_changed", "Połączenie lub użytkownik zmieniły się.");
        RequireLayoutChanges(context);
        // Only the view's existence is checked; the submitted columns are not validated because
        // nothing from them is stored.
        if (!context.Views.Any(v => v.Key == value.Key)) throw Invalid();
        await _gate.WaitAsync(token);
        try
        {
            // Without a replacement entry, Build falls back to the legacy layout if one exists,
            // otherwise to the XML columns.
            var entries = (await ReadAsync(token)).Where(e => e.Scope != context.Scope || e.Key != value.Key).ToArray();
            await WriteAsync(entries, token);
            return Build(context, value.Key, entries) with { PartialViews = context.PartialViews, Origin = value.Origin, SettingsKind = value.SettingsKind};
        }
        finally { _gate.Release(); }
    }, ct, value.Origin, value.SettingsKind);

    public Task<ColumnLayout> RestoreDefaultsAsync(string table, SaveColumnLayout value, CancellationToken ct) => database.WithColumnContextAsync(table, catalog, async (context, token) =>
    {
        if (value.ConnectionId != context.ConnectionId || value.UserId != context.UserId) throw new ApiException(409, "columns_session_changed", "Połączenie lub użytkownik zmieniły się.");
        RequireLayoutChanges(context);
        var view = context.Views.FirstOrDefault(v => v.Key == value.Key) ?? throw Invalid();
        await _gate.WaitAsync(token);
        try
        {
            var entries = (await ReadAsync(token)).Where(e => e.Scope != context.Scope || e.Key != value.Key).ToList();
            // Unlike a reset, this stores an explicit XML-based entry, so Build reports source
            // local and any legacy layout for the key no longer applies.
            entries.Add(XmlDefaults(context.Scope, view));
            await WriteAsync(entries.OrderByDescending(e => e.UpdatedAt).Take(256).ToArray(), token);
            return Build(context, value.Key, entries) with { PartialViews = context.PartialViews, Origin = value.Origin, SettingsKind = value.SettingsKind };
        }
        finally { _gate.Release(); }
    }, ct, value.Origin, value.SettingsKind);

    /// <summary>
    /// Both flags give 403 with the same code but different messages: ConfigurationLocked for the
    /// whole account, Locked for an assigned layout.
    /// </summary>
    static void RequireLayoutChanges(ColumnContext context)
    {
        if (context.ConfigurationLocked)
            throw new ApiException(403, "columns_locked", "Administrator zablokował zmianę konfiguracji tego konta.");
        if (context.Locked)
            throw new ApiException(403, "columns_locked", "Układ kolumn jest przypisany przez opiekuna konfiguracji.");
    }

    /// <summary>
    /// Renumbers the XML columns 1..n in defined order; if a column named id in any letter case
    /// exists it becomes the sort, descending, otherwise there is no sort.
    /// </summary>
    static Stored XmlDefaults(string scope, ColumnView view)
    {
        var columns = view.Columns.OrderBy(c => c.Position).Select((c, i) => c with { Position = i + 1 }).ToArray();
        var sort = columns.FirstOrDefault(c => c.Name.Equals("id", StringComparison.OrdinalIgnoreCase))?.Name;
        return new(scope, view.Key, columns, sort, sort is not null, DateTimeOffset.UtcNow);
    }

    static ColumnLayout Build(ColumnContext context, string? key, IReadOnlyList<Stored> stored)
    {
        // Rejects keys over 55 characters or containing control characters, the same key limit
        // ReadAsync applies to stored entries.
        if (key is not null && (key.Length > 55 || key.Any(char.IsControl))) throw Invalid();
        // When the context is Locked this yields nothing, so stored layouts are ignored and only
        // legacy or XML columns apply.
        var relevant = stored.Where(s => !context.Locked && s.Scope == context.Scope && context.Views.Any(v => v.Key == s.Key)).OrderByDescending(e => e.UpdatedAt).ToArray();
        // A null key picks the most recently saved view, then the first view with a legacy layout,
        // then the first view.
        key ??= relevant.FirstOrDefault()?.Key ?? context.Views.FirstOrDefault(v => context.Legacy.ContainsKey(v.Key))?.Key ?? context.Views[0].Key;
        var view = context.Views.FirstOrDefault(v => v.Key == key) ?? throw Invalid();
        var columns = view.Columns;
        string? sort = null; var descending = false; var source = "xml"; var warnings = new List<string>(view.Warnings);
        if (context.Legacy.TryGetValue(key, out var legacy)) { columns = LegacyColumnCodec.Apply(context.Table, view.Columns, legacy, out sort); columns = ApplyColumnOrder(view.Columns, columns); descending = legacy.SortDescending; source = "legacy";
            // If the legacy layout leaves nothing visible, the XML columns are used with a
            // warning, but the legacy sort and direction stay.
            if (!columns.Any(c => c.Visible)) { columns = view.Columns; warnings.Add("Stary układ nie zawiera widocznych kolumn dostępnych w tym podglądzie. Wyświetlono układ z XML."); }
        }
        if (relevant.FirstOrDefault(s => s.Key == key) is { } saved)
        {
            // A null list, more than 512 columns or a null column fails the request with 422
            // instead of skipping the entry.
            if (saved.Columns is null || saved.Columns.Count > 512 || saved.Columns.Any(c => c is null)) throw StoredInvalid();
            // Saved columns the view no longer defines are dropped; view columns the save lacks
            // are appended later with their XML settings.
            var selected = saved.Columns.Where(c => view.Columns.Any(v => v.Name == c.Name)).ToArray();
            var names = new HashSet<string>(StringComparer.Ordinal);
            // names collects the kept columns for that append step; a duplicate, or a width or
            // position out of range, fails with 422.
            if (selected.Any(c => !names.Add(c.Name) || c.Width < 1 || c.Width > 2000 || c.Position < 1 || c.Position > 10000)) throw StoredInvalid();
            columns = ApplyColumnOrder(view.Columns, selected.Select(c => ColumnSizing.Apply(view.Columns.First(v => v.Name == c.Name), c)).Concat(view.Columns.Where(c => !names.Contains(c.Name))));
            if (!columns.Any(c => c.Visible)) columns = view.Columns;
            // A saved sort column no longer in the view is cleared, letting the id default below
            // apply.
            sort = view.Columns.Any(c => c.Name == saved.SortColumn) ? saved.SortColumn : null; descending = saved.SortDescending; source = "local";
        }
        // Example: with no saved or legacy sort and a column named ID, sort becomes ID descending;
        // with no such column sort stays null and descending false.
        if (sort is null) { sort = view.Columns.FirstOrDefault(c => c.Name.Equals("id", StringComparison.OrdinalIgnoreCase))?.Name; descending = sort is not null; }
        // Renumbering makes positions contiguous from 1 whichever source supplied them.
        columns = columns.OrderBy(c => c.Position).Select((c, i) => c with { Position = i + 1 }).ToArray();
        // Locked is reported true for either lock flag, while ConfigurationLocked is also returned
        // separately.
        return new(context.Table, key, context.ConnectionId, context.UserId, context.Locked || context.ConfigurationLocked, source, context.Views.Select(v => new ColumnKey(v.Key, v.Caption, context.Legacy.ContainsKey(v.Key))).ToArray(), columns, sort, descending, warnings, view.ModuleCaption)
        { ConfigurationLocked = context.ConfigurationLocked };
    }

    static void Validate(SaveColumnLayout value, IReadOnlyList<ColumnValue> definitions)
    {
        if (value.Columns is null || value.Columns.Any(c => c is null)) throw Invalid("Brak poprawnej listy kolumn. Otwórz ponownie ustawienia widoku.");
        var expected = definitions.ToDictionary(c => c.Name, StringComparer.Ordinal);
        // The client must send every view column, hidden ones included; a different count means
        // the view changed since the settings were opened.
        if (value.Columns.Count != definitions.Count) throw Invalid($"Zmienił się zestaw kolumn widoku: otrzymano {value.Columns.Count}, oczekiwano {definitions.Count}. Otwórz ponownie ustawienia widoku.");
        var names = new HashSet<string>(StringComparer.Ordinal);
        var positions = new HashSet<int>();
        foreach (var c in value.Columns)
        {
            if (c.Name is null || !expected.TryGetValue(c.Name, out var definition)) throw Invalid("Układ zawiera kolumnę niedostępną w bieżącym widoku. Otwórz ponownie ustawienia widoku.");
            var column = definition.Caption + " [" + definition.Name + "]";
            if (!names.Add(c.Name)) throw Invalid("Kolumna występuje w układzie więcej niż raz: " + column + ".");
            // The lower width bound comes per column from ColumnSizing.Minimum; the upper bound is
            // 2000.
            var minimum = ColumnSizing.Minimum(definition); if (c.Width < minimum || c.Width > 2000) throw Invalid($"Niepoprawna szerokość kolumny {column}: {c.Width} px. Dozwolony zakres zapisu: {minimum}–2000 px; ograniczenia XML są stosowane przy zapisie.");
            // Positions must be distinct and within 1..512 but need not be contiguous, since
            // ApplyColumnOrder only sorts by them.
            if (c.Position is < 1 or > 512) throw Invalid($"Niepoprawna pozycja kolumny {column}: {c.Position}. Dozwolony zakres: 1–512.");
            if (!positions.Add(c.Position)) throw Invalid($"Powtórzona pozycja {c.Position} dla kolumny {column}. Każda kolumna musi mieć inną pozycję.");
        }
        // Uses the submitted flag for configurable columns and the definition's flag for fixed
        // ones, because ApplyColumnOrder restores fixed columns from the definitions.
        if (!value.Columns.Any(c => expected[c.Name].Configurable ? c.Visible : expected[c.Name].Visible)) throw Invalid("Wybierz co najmniej jedną widoczną kolumnę.");
        if (value.SortColumn is not null && !expected.ContainsKey(value.SortColumn)) throw Invalid("Kolumna sortowania nie jest dostępna w bieżącym widoku. Wybierz ponownie sortowanie.");
    }

    /// <summary>
    /// Example: definitions A(fixed), B, C(fixed), D with preferred D at 1, B at 2 give [D, B]; A
    /// is inserted at index 0 and C at index 2, yielding A, D, C, B numbered 1 to 4. Fixed columns
    /// keep their definition slot and values, since non-configurable entries in preferred are
    /// discarded.
    /// </summary>
    private static ColumnValue[] ApplyColumnOrder(IReadOnlyList<ColumnValue> definitions, IEnumerable<ColumnValue> preferred)
    {
        var sortable = preferred.Where(column => column.Configurable).OrderBy(column => column.Position).ToList();
        var index = 0;
        foreach (var column in definitions.OrderBy(column => column.Position))
        {
            if (!column.Configurable) sortable.Insert(index, column);
            index++;
        }
        return sortable.Select((column, index) => column with { Position = index + 1 }).ToArray();
    }

    async Task<IReadOnlyList<Stored>> ReadAsync(CancellationToken ct)
    {
        // A missing file reads as an empty list, not an error.
        if (!File.Exists(_path)) return [];
        try
        {
            if (new FileInfo(_path).Length > 4 * 1024 * 1024) throw StoredInvalid();
            var value = JsonSerializer.Deserialize<Stored[]>(await File.ReadAllTextAsync(_path, Encoding.UTF8, ct), JsonOptions);
            // Checks entry count, 64-character scope and key length; a null Scope or Key throws
            // NullReferenceException, which the catch turns into the same 422.
            if (value is null || value.Length > 256 || value.Any(v => v is null || v.Scope.Length != 64 || v.Key.Length > 55)) throw StoredInvalid();
            return value;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NullReferenceException) { throw StoredInvalid(); }
    }

    async Task WriteAsync(IReadOnlyList<Stored> value, CancellationToken ct)
    {
        string? temporary = null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The temporary file sits next to the target under a random name, so concurrent writes
            // never share one.
            temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // Per column only name, caption, width, position and visibility are written, and
            // widths below 40 are stored as 40.
            var persisted = value.Select(entry => new
            {
                entry.Scope,
                entry.Key,
                Columns = entry.Columns.Select(column => new
                {
                    column.Name,
                    column.Caption,
                    Width = Math.Max(40, column.Width),
                    column.Position,
                    column.Visible,
                }),
                entry.SortColumn,
                entry.SortDescending,
                entry.UpdatedAt,
            });
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(persisted, JsonOptions), new UTF8Encoding(false), ct);
            // Checked again before the move, so a cancelled request leaves the previous file in
            // place.
            ct.ThrowIfCancellationRequested();
            // The target is replaced only after the full content has been written to the temporary
            // file.
            File.Move(temporary, _path, true);
            Interlocked.Increment(ref _revision);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new ApiException(422, "columns_write", "Nie udało się zapisać lokalnego układu kolumn."); }
        finally { try { if (temporary is not null) File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
    /// <summary>
    /// Request problems map to 400, while StoredInvalid below maps a bad or unreadable settings
    /// file to 422.
    /// </summary>
    static ApiException Invalid(string? reason = null) => new(400, "columns_invalid", reason ?? "Wybrany układ kolumn nie jest dostępny. Otwórz ponownie ustawienia widoku.");
    static ApiException StoredInvalid() => new(422, "columns_read", "Lokalny plik ustawień kolumn jest niepoprawny lub niedostępny.");
    /// <summary>
    /// Scope and Key together identify an entry; after any save, reset or restore at most one entry
    /// exists per pair.
    /// </summary>
    private sealed record Stored(string Scope, string Key, IReadOnlyList<ColumnValue> Columns, string? SortColumn, bool SortDescending, DateTimeOffset UpdatedAt);
}
