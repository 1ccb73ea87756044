using RalroRen.Web.Pascal;

namespace RalroRen.Web.Database;

/// <summary>Saving with a password, hiding, restoring, copying and repairing saved profiles.</summary>
public sealed partial class DatabaseProfiles
{
    /// <summary>
    /// Saves a new profile (no ProfileId) or updates one. A password to verify is tested against
    /// the server first; a remembered password is kept with the credentials, never in the list,
    /// and without RememberPassword the remembered one is dropped.
    /// </summary>
    public async Task<DatabaseProfile> SaveWithPasswordAsync(DatabaseProfileSaveRequest request, CancellationToken ct = default)
    {
        if (request?.Profile is null) throw new ApiException(400, "invalid_profile", "Podaj dane profilu bazy danych.") { IsValidation = true };
        var profile = Validate(request.Profile);
        var details = new DbConnectionRequest(profile.Host, profile.Port, profile.Database, profile.Username,
            request.Password ?? "", profile.SslMode) { Protocol = profile.Protocol };
        if (request.VerifyPassword)
        {
            var test = await _session.TestConnectionAsync(details, ct);
            if (!test.Success)
                throw new ApiException(422, "profile_password", "Nie udało się połączyć z bazą tym hasłem.") { IsValidation = true };
        }
        var saved = request.ProfileId is { } id ? await UpdateAsync(id, profile, ct) : await AddAsync(profile, ct);
        var remember = request.RememberPassword && !string.IsNullOrEmpty(request.Password);
        if (remember || !request.RememberPassword)
        {
            await _credentials.RememberProfileAsync(details, remember, ct);
            saved = await WithGateAsync(profiles =>
            {
                var index = IndexOf(profiles, saved.Id);
                profiles[index] = profiles[index] with { HasSavedPassword = remember };
                return Task.FromResult(profiles[index]);
            }, true, ct);
        }
        return saved;
    }

    /// <summary>Brings every hidden profile back to the list; returns how many came back.</summary>
    public Task<int> RestoreAsync(CancellationToken ct = default) =>
        WithGateAsync(profiles =>
        {
            var count = 0;
            for (var i = 0; i < profiles.Count; i++)
                if (profiles[i].Hidden)
                {
                    profiles[i] = profiles[i] with { Hidden = false };
                    count++;
                }
            return Task.FromResult(count);
        }, true, ct);

    /// <summary>
    /// Hides the given profiles from the list (RestoreAsync brings them back). Each id first goes
    /// through beforeHide (the delete script); its notices come back with the count.
    /// </summary>
    public async Task<DatabaseProfileBatchResult> HideAsync(IReadOnlyList<int> ids, Func<int, string?> beforeHide,
        CancellationToken ct = default)
    {
        if (ids is null || ids.Count is 0 or > Limit)
            throw new ApiException(400, "invalid_profile", "Wybierz profile do usunięcia.") { IsValidation = true };
        var visible = await GetAsync(ct);
        foreach (var id in ids)
            if (!visible.Any(profile => profile.Id == id))
                throw new ApiException(404, "profile_not_found", "Nie znaleziono profilu bazy danych. Odśwież listę baz.");
        var notices = ids.Distinct().Select(beforeHide).OfType<string>().Distinct().ToArray();
        return await WithGateAsync(profiles =>
        {
            var count = 0;
            for (var i = 0; i < profiles.Count; i++)
                if (!profiles[i].Hidden && ids.Contains(profiles[i].Id))
                {
                    profiles[i] = profiles[i] with { Hidden = true };
                    count++;
                }
            return Task.FromResult(new DatabaseProfileBatchResult(count, notices.Length == 0 ? null : string.Join("\n", notices)));
        }, true, ct);
    }

    /// <summary>Writes the profile list out again, as read.</summary>
    public Task RedumpAsync(CancellationToken ct = default) =>
        WithGateAsync(_ => Task.FromResult(true), true, ct);

    /// <summary>
    /// Copies a profile under the next free id; the list script names the copy. Without the
    /// script the copy gets the " (kopia)" caption and the notice says so.
    /// </summary>
    public async Task<DatabaseProfile> DuplicateFromSourceAsync(int id, PascalRuntime runtime, string root, CancellationToken ct = default)
    {
        var source = await SelectedAsync(id, ct);
        string? warning = null;
        var copy = await WithGateAsync(profiles =>
        {
            if (profiles.Count >= Limit)
                throw new ApiException(409, "profiles_limit", $"Można zapisać najwyżej {Limit} profili baz danych.");
            var nextId = profiles.Max(item => item.Id) + 1;
            var (caption, notice) = DatabaseProfileScripts.Duplicate(runtime, root, source, nextId, ct);
            warning = notice;
            var checkedCaption = Validate(new DatabaseProfileRequest(caption, source.Protocol, source.Host, source.Port,
                source.Database, source.Username, source.SslMode)).Caption;
            var duplicate = source with { Id = nextId, Caption = checkedCaption, LastOpened = null, CreatedByAppTest = false };
            profiles.Add(duplicate);
            return Task.FromResult(duplicate);
        }, true, ct);
        return copy with { Notice = warning };
    }

    /// <summary>The host names the connection script suggests from the saved profiles.</summary>
    public async Task<IReadOnlyList<string>> HostSuggestionsAsync(PascalRuntime runtime, string root, CancellationToken ct = default) =>
        DatabaseProfileScripts.HostSuggestions(runtime, root, await GetAsync(ct), ct);
}
