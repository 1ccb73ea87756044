/*
 * Private immutable records hold pending delete and trash actions, each tied to a form session
 * scope with an expiry time.
 */
using System.Text.Json;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    private sealed partial record Pending;

    private sealed record PendingDelete(
        FormSessionScope Scope,
        NavigationDeleteRequest Request,
        string Definition,
        string OwnerColumn,
        IReadOnlyDictionary<string, string> Sources,
        IReadOnlyDictionary<string, string> Versions,
        DateTimeOffset Expires,
        int GoogleLinked);

    /// <summary>
    /// Carries a fingerprint string where PendingDelete carries the request and string maps.
    /// </summary>
    private sealed record PendingTrash(
        FormSessionScope Scope,
        string Definition,
        string Fingerprint,
        DateTimeOffset Expires);
}
