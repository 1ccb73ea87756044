/*
 * Adds to the partial service a private immutable record bundling a navigation request, its item
 * definition, form scope, sources and rows.
 */
using RalroRen.Web.Forms;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    private sealed record TrainingPending(NavigationContextRequest Request, NavigationItem Definition, FormSessionScope Scope, IReadOnlyDictionary<string, string> Sources, string Rows);
}
