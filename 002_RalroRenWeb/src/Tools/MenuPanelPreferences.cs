/*
 * Keeps each user's menu panel view, meaning the hidden menu groups and an alphabetical flag, in
 * one local JSON file keyed by a hash of the database connection and user, and serves it over
 * three HTTP endpoints. Each public method runs inside a database session callback that supplies
 * connection info, then hands off to ReadOrSave. ReadOrSave loads the whole file, optionally
 * replaces one scope's entry and writes the file back through a temporary file, all under a
 * single-slot semaphore. The returned state lists every catalog menu and flags the hidden ones.
 */
using Microsoft.AspNetCore.Builder;
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Tools;

public sealed class MenuPanelPreferences
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly DatabaseSession database;
    readonly NavigationCatalog navigation;
    /// <summary>
    /// The gate admits one ReadOrSave at a time, so that within this instance two read-modify-write
    /// cycles on the file cannot interleave and lose each other's changes.
    /// </summary>
    readonly string _path; readonly SemaphoreSlim _gate;

    public MenuPanelPreferences(IConfiguration configuration, DatabaseSession database, NavigationCatalog navigation)
    { this.database=database;this.navigation=navigation;
        // The full path is resolved once here because WriteFile later takes its directory and
        // builds the temporary file name from it.
        _path=Path.GetFullPath(configuration["MenuPanelSettingsPath"] ?? ProductIdentity.LocalPath("menu-panel.json")); _gate=new(1,1);
    }

    public Task<MenuPanelState> GetAsync(CancellationToken ct)
    {
        return this.database.QueryAsync(async (connection, transaction, info, token) =>
        {
            await this.database.GetNavigationPermissionContextAsync(connection, transaction, info, token,
                Array.Empty<NavigationCondition>());
            // Passing null for hidden and leaving alphabetical unset makes ReadOrSave only read,
            // so nothing is written on this path.
            return await ReadOrSave(info, null, token);
        }, ct);
    }

    public Task<MenuPanelState> SaveAsync(MenuPanelRequest request, CancellationToken ct)
    {
        // These limits match the ones ReadFile enforces on stored entries, at most 2000 keys of at
        // most 1024 characters each, so any list accepted here can be read back later.
        if (request is null || string.IsNullOrWhiteSpace(request.ConnectionId) ||
            request.ConnectionId.Length > 64 || request.Hidden is null ||
            request.Hidden.Count > 2000 ||
            request.Hidden.Any(key => key is null || key.Length > 1024))
        {
            throw new ApiException(400, "menu_panel_invalid",
                "Wybierz poprawne grupy menu dla bieżącego użytkownika.");
        }
        // Alphabetical is left unset here, so ReadOrSave keeps the scope's existing ordering flag.
        return this.database.AdministrationQueryAsync(request.ConnectionId,
            async (_, _, info, token) => await ReadOrSave(info, request.Hidden, token),
            ct);
    }

    public Task<MenuPanelState> SaveOrderAsync(MenuOrderRequest request, CancellationToken ct)
    {
        // NumberStyles.None accepts only plain digits, so "42" passes while "+42", " 42" and "-1"
        // are rejected, and zero fails the positive check.
        if (request is null || string.IsNullOrWhiteSpace(request.ConnectionId) ||
            request.ConnectionId.Length > 64 || !long.TryParse(
                request.UserId, NumberStyles.None, CultureInfo.InvariantCulture, out long explicitUser)
            || explicitUser <= 0)
            throw new ApiException(400, "menu_order_invalid",
                "Wybierz poprawną kolejność menu bieżącego użytkownika.");
        return this.database.QueryAsync(async (connection, transaction, info, token) =>
        {
            await this.database.GetNavigationPermissionContextAsync(
                connection, transaction, info, token, Array.Empty<NavigationCondition>());
            // The request has to name the connection and user that the session currently holds,
            // which stops a client from changing another scope's order after the session has
            // switched.
            if (request.ConnectionId != DatabaseSession.AdministrationConnectionId(info) ||
                request.UserId != this.database.AdministrationUser?.Id)
                throw new ApiException(409, "menu_order_session_changed", "Połączenie lub użytkownik zmienił się. Otwórz menu ponownie.");
            // If request.Alphabetical is null, nothing is written and the call acts as a read.
            return await ReadOrSave(info, null, token, request.Alphabetical);
        }, ct);
    }

    async Task<MenuPanelState> ReadOrSave(ConnectionInfo info, IReadOnlyList<string>? hidden,
        CancellationToken ct, bool? alphabetical = null)
    {
        var menus = this.navigation.Menus();
        // Menu keys are compared ordinally, so a hidden key must match a catalog key exactly,
        // including case.
        var keys = menus.Select(menu => Key(menu.Module, menu.Name)).ToHashSet(StringComparer.Ordinal);
        // A single unknown key rejects the whole request before the file is touched.
        if (hidden is not null && hidden.Any(key => !keys.Contains(key)))
            throw new ApiException(400, "menu_panel_unknown", "Wybranej grupy menu nie ma w źródłowym XML. Odśwież listę.");
        var user = this.database.AdministrationUser!;
        // Only the host is lowercased, so "DB.local" and "db.local" share a scope, while the other
        // fields must match exactly. SHA-256 as hex gives the 64-character key that ReadFile
        // checks for.
        var identity=JsonSerializer.Serialize(new object?[]{info.Host.ToLowerInvariant(),
            info.Port,info.Database,info.Username,user.Id},Json);
        string scope=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)));
        await this._gate.WaitAsync(ct);
        try
        {
            var stored=await ReadFile(ct);
            var current=stored.GetValueOrDefault(scope,new(Array.Empty<string>(),false));
            if(hidden is not null || alphabetical is not null)
            {
                // Once 128 scopes exist, new scopes are refused but existing ones can still be
                // updated. The same number is the count limit in ReadFile.
                if(!stored.ContainsKey(scope)&&stored.Count>=128)
                    throw new ApiException(422,"menu_panel_limit",
                        "Lokalny plik zawiera już 128 zakresów użytkownika i bazy.");
                // New lists are deduplicated and sorted ordinally, so ["b","a","b"] is stored as
                // ["a","b"]. A null argument keeps the current value for that field.
                stored[scope]=new StoredMenu(hidden?.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray()??current.Hidden,
                    alphabetical??current.Alphabetical);
                await WriteFile(stored,ct);
            }
            var selected=stored.GetValueOrDefault(scope,new(Array.Empty<string>(),false))
                .Hidden.ToHashSet(StringComparer.Ordinal);
            // Entries follow catalog order, and CaptionUi is preferred over Caption when it is
            // present.
            return new MenuPanelState(DatabaseSession.AdministrationConnectionId(info),scope,
                menus.Select(menu=>new MenuPanelEntry(Key(menu.Module,menu.Name),menu.Module,menu.Name,
                    menu.CaptionUi??menu.Caption,selected.Contains(Key(menu.Module,menu.Name)))).ToArray())
                {Alphabetical=stored.GetValueOrDefault(scope,new(Array.Empty<string>(),false)).Alphabetical};
        } finally { this._gate.Release(); }
    }

    async Task<Dictionary<string,StoredMenu>> ReadFile(CancellationToken ct)
    {
        try
        {
            // A missing file is treated as having no scopes, which lets the first save create it.
            if(!File.Exists(_path))return new(StringComparer.Ordinal);
            // Files over 1 MiB are refused before they are read into memory.
            if(new FileInfo(_path).Length>1_048_576)throw InvalidStored();
            var file=JsonSerializer.Deserialize<Dictionary<string,JsonElement>>(
                await File.ReadAllTextAsync(_path,ct),Json);
            if(file is null||file.Count>128)throw InvalidStored();
            // A scope whose value is a bare array is read as a hidden list with Alphabetical set
            // to false. An object is deserialized strictly, with Hidden required and unknown
            // members rejected.
            var values=file.ToDictionary(p=>p.Key,p=>p.Value.ValueKind==JsonValueKind.Array
                ?new StoredMenu(JsonSerializer.Deserialize<string[]>(p.Value,Json)??throw InvalidStored(),false)
                :JsonSerializer.Deserialize<StoredMenu>(p.Value,Json)??throw InvalidStored(),StringComparer.Ordinal);
            if(values.Any(pair=>pair.Key.Length!=64||pair.Value.Hidden is null||pair.Value.Hidden.Length>2000
                ||pair.Value.Hidden.Any(key=>key is null||key.Length>1024)))throw InvalidStored();
            return values;
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new ApiException(422,"menu_panel_read","Nie udało się odczytać lokalnego widoku Panelu Menu. Zachowano plik ustawień.",ex);
        }
    }

    async Task WriteFile(Dictionary<string,StoredMenu> value,CancellationToken ct)
    {var bytes=JsonSerializer.SerializeToUtf8Bytes(value,Json);
        if(bytes.Length>1_048_576)throw new ApiException(422,"menu_panel_limit",
            "Lokalny plik widoku Panelu Menu przekroczyłby dopuszczalny rozmiar. Zachowano poprzednie ustawienia.");
        // The temporary file sits beside the target with a unique suffix, so concurrent writers do
        // not collide and the final move stays in one directory.
        string temporary=_path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            await File.WriteAllBytesAsync(temporary,bytes,ct);
            // Checking for cancellation after the write and before the move means a cancelled save
            // leaves the old file in place.
            ct.ThrowIfCancellationRequested();
            File.Move(temporary,_path,true);
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException)
        {throw new ApiException(422,"menu_panel_write","Nie udało się zapisać lokalnego widoku Panelu Menu.",ex);}
        finally
        {
            // This removes the temporary file when the move did not happen. Cleanup errors are
            // swallowed so that they do not hide the original exception.
            try{if(File.Exists(temporary))File.Delete(temporary);}
            catch(IOException){}
            catch(UnauthorizedAccessException){}
        }
    }

    static ApiException InvalidStored() => new(422,"menu_panel_read",
        "Lokalny plik widoku Panelu Menu ma nieprawidłowy format. Zachowano go bez zmian.");
    /// <summary>
    /// Serializing the pair as a JSON array keeps keys unambiguous even when names contain
    /// separators: ("a","b") becomes ["a","b"].
    /// </summary>
    static string Key(string module, string menu) => JsonSerializer.Serialize(new[] { module, menu }, Json);

    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    sealed record StoredMenu([property: JsonRequired] string[] Hidden, bool Alphabetical = false);
}

public static class MenuPanelEndpoints
{
    public static void MapMenuPanelEndpoints(this WebApplication app)
    {
        // Each route passes its result to Results.Json, and an ApiException thrown by the service
        // propagates out of the handler.
        app.MapGet("/api/settings/menu-panel", async (MenuPanelPreferences preferences, CancellationToken ct) =>
            Results.Json(await preferences.GetAsync(ct)));
        app.MapPut("/api/settings/menu-panel", async (MenuPanelRequest request, MenuPanelPreferences preferences,
            CancellationToken ct) => Results.Json(await preferences.SaveAsync(request, ct)));
        app.MapPut("/api/settings/menu-panel/order", async (MenuOrderRequest request, MenuPanelPreferences preferences,
            CancellationToken ct) => Results.Json(await preferences.SaveOrderAsync(request, ct)));
    }
}

public sealed record NativeAdapterDefinition(
    string Profile,
    string Name,
    string ReturnType,
    int MinimumArguments,
    int MaximumArguments,
    string Kind)
{
    /// <summary>
    /// Effects defaults to "Unknown" when an object initializer does not set it.
    /// </summary>
    public string Effects { get; init; } = "Unknown";
}
