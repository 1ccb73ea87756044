/*
 * Declares private immutable records nested in DatabaseSession that group related values: shared
 * interface rows and typography, file import state, maintenance save inputs, lifecycle segment
 * outcomes and module access snapshots.
 */
using RalroRen.Web.Forms;
using RalroRen.Web.Interface;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private sealed partial record GoogleLink;
    private sealed record SharedInterfaceRow(long Id, string Json);
    private sealed record SharedTypography(string Revision, InterfaceTypography Value);
    /// <summary>
    /// JournalId and Modified are nullable, so they can be absent while the upload, count and
    /// status are still set.
    /// </summary>
    private sealed record GsFileState(GsImportUpload Upload, long? JournalId, DateTime? Modified,
                                      int Existing, string Status);
    private sealed record MaintenanceSaveSource(XmlForm Form,
                                                IReadOnlyDictionary<string, string> Values);

    private sealed record LifecycleSegmentOutcome(
        ModuleLifecycleResult Result,
        ModuleLifecycleDatabaseHost Host,
        bool Committed);

    /// <summary>
    /// Record equality is by value, so two snapshots are equal only when Database, User and Access
    /// all compare equal.
    /// </summary>
    private sealed record ModuleAccessReadSnapshot(
        string Database,
        string User,
        ModuleAccessSnapshot Access);

    private sealed partial record SessionModuleAccess(
        string Database,
        string User,
        string Profile,
        ModuleAccessCatalog.SourceRevision Source,
        List<(int RoleId, string Function, string Permission)> Rules,
        ModuleAccessSnapshot Access);

}
