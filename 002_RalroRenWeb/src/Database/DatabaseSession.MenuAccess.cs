using System.Data;
using System.Globalization;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database.Providers;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    /// <summary>
    /// Saves the menu entries hidden for a user. An administrator writes the user's profile rows
    /// ("menuaccess"), which lock those entries for everyone of the profile; any other user writes
    /// only their own rows ("menuaccessself") and keeps the entries the profile locks. The request
    /// must carry the revision the client read, from the current administration connection.
    /// </summary>
    public Task<MenuAccessState> SaveMenuAccessAsync(IConfiguration configuration, MenuAccessRequest request, CancellationToken ct)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.ConnectionId) || request.ConnectionId.Length > 64
            || !long.TryParse(request.UserId, NumberStyles.None, CultureInfo.InvariantCulture, out var userId) || userId <= 0
            || !long.TryParse(request.ConfigurationUserId, NumberStyles.None, CultureInfo.InvariantCulture, out var profileId) || profileId <= 0
            || request.Revision is not { Length: 64 } || request.Hidden is null || request.Hidden.Count > MaximumLoginChoices
            || request.Hidden.Any(key => key is null || key.Length > 512))
            throw new ApiException(400, "menu_access_invalid", "Wybierz poprawnego użytkownika i pozycje menu bieżącego połączenia.");
        return MutateAsync(configuration, async (c, tx, info, token) =>
        {
            RequireAdministrationGeneration(info, request.ConnectionId);
            var administrator = await RequireMenuActor(c, tx, info, request.UserId, token, true);
            var state = await ReadMenuAccessState(c, tx, info, request.UserId, administrator, token);
            // Another save in between changes the revision; the client must read the settings again.
            if (state.ConfigurationUserId != request.ConfigurationUserId || state.Revision != request.Revision)
                throw new ApiException(409, "menu_access_changed", "Inny zapis zmienił widok menu. Odśwież ustawienia.");
            var scope = new MenuAccessScope
            {
                Known = state.Entries.ToDictionary(entry => entry.Key, StringComparer.Ordinal),
                Selected = request.Hidden.ToHashSet(StringComparer.Ordinal),
                Columns = await ReadUtilityColumnsAsync(c, tx, info.Database, "dk_permopt", token),
                Administrator = administrator
            };
            if (request.Hidden.Any(scope.IsUnknown) || state.Entries.Any(scope.IsLockedAndUnselected)
                || new[] { "id_u", "nm_o", "nw_o", "nw_i" }.Any(scope.IsMissingColumn))
                throw AccessProfileInvalid();
            var (owner, kind) = administrator ? (state.ConfigurationUserId, "menuaccess") : (state.UserId, "menuaccessself");
            await using (var delete = Command(c, tx, $"DELETE FROM {Qualified(info.Database, "dk_permopt")} WHERE id_u=@owner AND nm_o=@kind AND nw_i=1"))
            {
                BusinessDb.AddWithValue(delete.Parameters, "@owner", owner);
                BusinessDb.AddWithValue(delete.Parameters, "@kind", kind);
                await delete.ExecuteNonQueryAsync(token);
            }
            // Entries the profile already locks stay in the profile's rows and are not copied.
            foreach (var key in scope.Selected.Where(key => administrator || !scope.Known[key].Locked))
            {
                await using var insert = Command(c, tx, $"INSERT INTO {Qualified(info.Database, "dk_permopt")}(id_u,nm_o,nw_o,nw_i) VALUES(@owner,@kind,@key,1)");
                BusinessDb.AddWithValue(insert.Parameters, "@owner", owner);
                BusinessDb.AddWithValue(insert.Parameters, "@kind", kind);
                BusinessDb.AddWithValue(insert.Parameters, "@key", key);
                await insert.ExecuteNonQueryAsync(token);
            }
            // The state is read again in the same transaction, so the answer carries the new revision.
            return await ReadMenuAccessState(c, tx, info, request.UserId, administrator, token);
        }, true, ct, IsolationLevel.ReadCommitted);
    }
}
