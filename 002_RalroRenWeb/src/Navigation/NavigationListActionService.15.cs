using RalroRen.Web.Forms;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    /// <summary>
    /// Pending resource planner reply, kept with its module, menu and command until Expires has
    /// passed.
    /// </summary>
    private sealed record ResourceReply(string Module, string Menu, string Planner, string Command, string Answer, SourceResourcePlannerActionResult Result, DateTimeOffset Expires);
    /// <summary>
    /// Pending training request, holding the request context, definition, scope, sources and rows.
    /// </summary>
    private sealed record TrainingPending(NavigationContextRequest Request, NavigationItem Definition, FormSessionScope Scope, IReadOnlyDictionary<string, string> Sources, string Rows);
}
