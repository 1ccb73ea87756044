/*
 * Two records describe a login: ApplicationLoginResult for a completed login with its user, branch
 * and time, and ApplicationLoginStatus for the current state, in which connection, user, branch
 * and times can all be null.
 */
using RalroRen.Web.Forms;
using RalroRen.Web.Schema;

namespace RalroRen.Web.Database;

public sealed record ApplicationLoginResult(bool Authenticated, string Database, ApplicationIdentity User, ApplicationIdentity Branch, DateTimeOffset LoggedInAt)
{
    public string? SourceThreadScope { get; init; }
    public bool BranchLimitedNavigation { get; init; }
    public ModuleSchemaSynchronizationResult? SchemaSynchronization { get; init; }
    public DatabaseLifecycleStatus Lifecycle { get; init; }
    public IReadOnlyList<FormOpenCommand> StartupForms { get; init; }
}

/// <summary>
/// Unlike the result, this status carries a connection id and connect time.
/// </summary>
public sealed record ApplicationLoginStatus(bool Authenticated, string Database, DateTimeOffset? ConnectedAt, ApplicationIdentity? User, ApplicationIdentity? Branch, DateTimeOffset? LoggedInAt)
{
    public string? SourceThreadScope { get; init; }
    public bool BranchLimitedNavigation { get; init; }
    public string? ConnectionId { get; init; }
}
