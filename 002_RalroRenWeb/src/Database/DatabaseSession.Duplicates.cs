using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    /// <summary>Searches the list's table for duplicate values of the chosen fields in a read transaction.</summary>
    internal Task<DuplicatePreviewResult> PreviewDuplicatesAsync(NavigationItem list, LicenseStatus license, PascalRuntime runtime, string scriptRoot,
        DuplicatePreviewRequest request, CancellationToken ct) =>
        QueryAsync((c, tx, info, token) => PreviewDuplicatesAsync(c, tx, info, list, license, runtime, scriptRoot, request, token), ct);
}
