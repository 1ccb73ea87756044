/*
 * Reads the current database status and returns it only if its connection, user and login time
 * still match the given assistant scope, otherwise throwing a 409 user-facing notice.
 */
using System.Globalization;
using RalroRen.Web.Database;

namespace RalroRen.Web.Rag;

public sealed partial class WorkspaceAssistant
{
    public async Task<DatabaseStatus> CurrentScopeAsync(RagScope scope, CancellationToken ct)
    {
        var status = await _database.GetStatusAsync(ct);
        // ConnectionId is compared with ConnectedAt formatted as an invariant round-trip ("O")
        // string.
        if (status.Connection?.ConnectedAt.ToString("O", CultureInfo.InvariantCulture) != scope.ConnectionId || status.ApplicationSession is null || status.ApplicationSession.User.Id != scope.UserId || status.ApplicationSession.LoggedInAt != scope.LoggedInAt)
            throw new ApiException(409, "assistant_session_changed", "Sesja się zmieniła. Otwórz ponownie rozmowę Asystenta AI.") { IsUserNotice = true };
        return status;
    }
}
