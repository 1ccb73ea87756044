/*
 * Declares private records the session holds for planner e-mail entries and stored templates.
 */
namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private sealed record PlannerEmail(long Id, string Title, string Address, bool AtEnd);

    private sealed partial record StoredTemplate(long Id, string Key, string Name, string? Hash = null);
}
