/*
 * Connects a client database session to the connection the owner session currently holds, and
 * fails with 409 when the owner has none.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Programs;

namespace RalroRen.Web.Sharing;

public sealed class LanConnectionAuthority(DatabaseSession owner)
{
    public async Task ConnectAsync(DatabaseSession client, ProgramSelection selection, CancellationToken ct)
    {
        var snapshot = await owner.SharingConnectionAsync(ct);
        if (snapshot.Connection is null) throw new ApiException(409, "sharing_database_missing", "Najpierw otwórz bazę danych na komputerze udostępniającym.");
        // Applies the owner's program to the client's selection while the client is disconnected
        // and before it connects, only when a program is reported and the selection is enabled.
        await client.WhileDisconnectedAsync(() =>
        {
            if (snapshot.ProgramId is { } programId && selection.Enabled) selection.Select(programId);
            return true;
        }, ct);
        await client.ConnectAsync(snapshot.Connection, ct);
    }
}
