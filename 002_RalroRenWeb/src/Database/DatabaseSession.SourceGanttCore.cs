/*
 * Builds a snapshot of the application login state while holding _gate, so it cannot interleave
 * with other calls that also wait on that gate. Fields that read as null mean there is no
 * connection or no application login. ConnectionId is set only when connection info exists.
 */
using System.Data.Common;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    public async Task<ApplicationLoginStatus> GetApplicationLoginStatusAsync(
        CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // The lease check runs before any field is read, so whatever it changes is already
            // visible in the returned status.
            await CheckApplicationLeaseStatusAsync(ct);
            ConnectionInfo? info = _connectionInfo;
            ApplicationLoginStatus status = new(
                _applicationSession is not null,
                _connectionInfo?.Database,
                _connectionInfo?.ConnectedAt,
                _applicationSession?.User,
                _applicationSession?.Branch,
                _applicationSession?.LoggedInAt)
            {
                SourceThreadScope = DatabaseStatus.ThreadScopeFor(
                    _connectionInfo,
                    _applicationSession),
                BranchLimitedNavigation =
                    _applicationSession?.BranchLimitedNavigation ?? false,
                ConnectionId = info is null ? null : ConnectionId(info)
            };
            return status;
        }
        finally
        {
            _gate.Release();
        }
    }
}
