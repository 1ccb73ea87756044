using System.Data;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database.Providers;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    /// <summary>
    /// Stores the signed-in user's height of one child table (100 to 1000 pixels) as the
    /// "showtableheight" row of dk_permopt that ShowTableHeightsAsync reads; a null height removes
    /// it. The request must come from the settings context the user last read.
    /// </summary>
    public Task SaveShowTableHeightAsync(IConfiguration configuration, ShowTableHeightRequest request, CancellationToken ct)
    {
        // A null height is allowed and only deletes the stored row; any other height must lie
        // between 100 and 1000 inclusive.
        if (request is null || request.Context is null || !ValidShowTableHeightKey(request.Key)
            || request.Height is not (null or (>= 100 and <= 1000)))
            throw new ApiException(400, "showtable_height_invalid", "Podaj tabelę i wysokość od 100 do 1000 pikseli.");
        return MutateAsync(configuration, async (c, tx, info, token) =>
        {
            var login = _applicationSession ?? throw new ApiException(
                401, "application_login_required", "Zaloguj się, aby zapisać wysokość tabeli.");
            // The settings context must still have the generation the user last read; a different
            // one means the session changed, and the save is refused with 409.
            if (Tools.WorkspaceSettings.Context(info, login, "showtable-heights").Generation != request.Context)
                throw new ApiException(409, "showtable_height_changed", "Sesja zmieniła się. Odśwież okno i zapisz ponownie.");
            if (!HasAccessColumns(await ReadUtilityColumnsAsync(c, tx, info.Database, "dk_permopt", token)))
                throw MissingShowTableHeightStore();
            // The key is upper-cased with the invariant culture and the delete compares
            // UPPER(nw_o), so keys that differ only in case map to one row.
            var key = request.Key.ToUpperInvariant();
            // The delete always runs first, so a save replaces any earlier row and a null height
            // leaves no row behind.
            await using (var delete = Command(c, tx, $"DELETE FROM {Qualified(info.Database, "dk_permopt")} " +
                "WHERE id_u=@user AND nm_o='showtableheight' AND UPPER(nw_o)=@key"))
            {
                BusinessDb.AddWithValue(delete.Parameters, "@user", login.User.Id);
                BusinessDb.AddWithValue(delete.Parameters, "@key", key);
                await delete.ExecuteNonQueryAsync(token);
            }
            if (request.Height is { } height)
            {
                await using var insert = Command(c, tx, $"INSERT INTO {Qualified(info.Database, "dk_permopt")}(id_u,nm_o,nw_o,nw_i) " +
                    "VALUES(@user,'showtableheight',@key,@height)");
                BusinessDb.AddWithValue(insert.Parameters, "@user", login.User.Id);
                BusinessDb.AddWithValue(insert.Parameters, "@key", key);
                BusinessDb.AddWithValue(insert.Parameters, "@height", height);
                await insert.ExecuteNonQueryAsync(token);
            }
            return true;
        }, true, ct, IsolationLevel.ReadCommitted);
    }
}
