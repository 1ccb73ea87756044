/*
 * Private immutable records describe a pending resource planner action and a reply pairing one
 * answer with its planner result, each with an expiry.
 */
using System.Text.Json;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    /// <summary>
    /// Unlike ResourceReply, keeps the Script and the full Answers and Questions lists.
    /// </summary>
    private sealed record ResourcePending(
        string Module,
        string Menu,
        string Planner,
        string Command,
        string Script,
        IReadOnlyList<string> Answers,
        IReadOnlyList<string> Questions,
        DateTimeOffset Expires);

    private sealed partial record ResourceReply(
        string Module,
        string Menu,
        string Planner,
        string Command,
        string Answer,
        SourceResourcePlannerActionResult Result,
        DateTimeOffset Expires);
}
