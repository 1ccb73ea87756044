using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

/// <summary>Revisioned Access-menu state exported independently of the live SignalR connection.</summary>
public sealed record MenuAccessState(string ConnectionId, string UserId, string ConfigurationUserId, string Revision,
    bool CanManageUsers, IReadOnlyList<ModuleAccessPerson> Users, IReadOnlyList<MenuAccessEntry> Entries,
    IReadOnlyList<string> Hidden);
