/*
 * Declares the nested data shapes that DatabaseSession's other partial files use for trash tables
 * and snapshots, counter previews, read authorization state and resource planning, with one small
 * branch restriction check.
 */
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    internal sealed record RecordTrashTable(FormSessionScope Scope, string Name, string QualifiedTable, string VersionColumns);
    internal sealed record RecordTrashSnapshot(IReadOnlyList<long> Ids, string Fingerprint);

    /// <summary>
    /// Optional members default so that a preview built from a result alone needs no write and
    /// carries no user or existing id.
    /// </summary>
    private sealed record TaskCounterPreview(NavigationCounterResult Result,
        bool NeedsWrite = false, string? User = null, string? ExistingId = null);

    private sealed class ReadAuthorization
    {
        internal string Database = null!;
        internal string User = null!;
        /// <summary>
        /// The role is held as a task, so reading it means awaiting that result.
        /// </summary>
        internal Task<int> Role = null!;
        internal ReadSchemaCache? Schema { get; set; }
        internal ReadOnlyBranchAccess? BranchAccess { get; set; }
        internal bool BranchNavigation { get; init; }
        internal Dictionary<(string Table, string Primary), IReadOnlyList<string>> PrimaryKeys { get; } = new();
    }

    private sealed record ReadOnlyBranchAccess(bool DefaultRestricted,
        IReadOnlyDictionary<string, bool> TableGrants)
    {
        /// <summary>
        /// Null tables are restricted; listed tables follow their grant, and unlisted ones fall
        /// back to DefaultRestricted, so DefaultRestricted true restricts any unlisted table.
        /// </summary>
        internal bool Restricts(string? table) => table is null
            || !TableGrants.GetValueOrDefault(table, !DefaultRestricted);
    }

    private sealed record AuthorizedResourcePlanner(SourceResourcePlannerOrigin Origin,
        ApplicationLoginResult Identity, int Role, LicenseStatus License,
        NavigationPermissionContext Permissions, Dictionary<string, UtilityColumn> Schema);

    private sealed record ResourceSnapshot(string Id, string Start, string End,
        string Resource, string Version);
}
