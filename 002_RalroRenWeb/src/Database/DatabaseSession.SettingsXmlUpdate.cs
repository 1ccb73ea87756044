using Microsoft.Extensions.Configuration;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Tools;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    /// <summary>
    /// Runs one whitelisted settings command (users or numbering) on the selected records in a
    /// write transaction; the allowed changes are read again from the source definition.
    /// </summary>
    internal Task<NavigationContextResult> SettingsXmlUpdateAsync(IConfiguration configuration, string kind, Func<SettingsXmlActions.Source> definition,
        LicenseStatus license, string scope, NavigationContextRequest request, CancellationToken ct) =>
        MutateAsync(configuration, (c, tx, info, token) => RunSettingsProcedureAsync(c, tx, info, request, kind, definition, license, scope, token), true, ct);
}
