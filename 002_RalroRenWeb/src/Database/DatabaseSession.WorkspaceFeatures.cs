using System.Data.Common;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    /// <summary>
    /// The workspace panels the signed-in user can open. A panel is offered when the tables it reads
    /// exist with the fields named here and are allowed for the program; writing follows the same
    /// rule as the schedule: the write role and a licence that is not read-only.
    /// </summary>
    public Task<WorkspaceFeatures> WorkspaceFeaturesAsync(CancellationToken ct) => QueryAsync(async (c, tx, info, token) =>
    {
        var (identity, role) = await WorkspaceIdentity(c, tx, info, "", token, true);
        var writable = role == 0 && (_licenses is null || !(await _licenses.StatusAsync(token)).ReadOnly);
        bool cart = await WorkspaceTableAsync(c, tx, info, "dk_sprzedaz", ["id"], token)
            && await WorkspaceTableAsync(c, tx, info, "dk_sprzedaz_pr", ["id", "idr", "add_id_users"], token)
            && await WorkspaceTableAsync(c, tx, info, "dk_magazyn", ["id", "nazwa", "symbol"], token);
        bool messages = await WorkspaceTableAsync(c, tx, info, "dk_messages", ["id", "id_n", "id_o", "typ", "st_o"], token)
            && await WorkspaceTableAsync(c, tx, info, "dk_users", ["id", "imie", "nazwisko", "login"], token);
        bool notifications = await WorkspaceTableAsync(c, tx, info, "dk_messages", ["id", "id_o", "st_o", "notify"], token);
        return new WorkspaceFeatures(WorkspaceScope(info), writable, cart, messages,
            await WorkspaceTableAsync(c, tx, info, GooglePlanner, ["id", "id_opiekun"], token),
            await WorkspaceTableAsync(c, tx, info, "dk_mailbox", ["id", "typ", "aktywne", "id_opiekun"], token))
        {
            Notifications = notifications,
            NotificationBadge = notifications ? await ReadNotificationBadgeAsync(c, tx, info.Database, identity.User.Id, token) : null!,
            Notes = await WorkspaceTableAsync(c, tx, info, "dk_notes", ["id"], token),
            Schedule = await WorkspaceTableAsync(c, tx, info, ScheduleTable, ["id"], token)
        };
    }, ct);

    /// <summary>True when the table is allowed for the program and holds every named field.</summary>
    private async Task<bool> WorkspaceTableAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info, string table, string[] fields, CancellationToken ct)
    {
        try { await RequireTableAllowedAsync(table, ct, true); }
        catch (ApiException) { return false; }
        var schema = await ReadUtilityColumnsAsync(c, tx, info.Database, table, ct);
        return fields.All(schema.ContainsKey);
    }
}
