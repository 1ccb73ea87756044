/*
 * Guards data import by running its checks in order: a selected program when a selection exists, a
 * logged-in role 0 session on a writable connection, a license that is not read-only, then an
 * administration identity check inside a database query; the session and license checks throw 403.
 */
using System.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private async Task RequireImportAccessAsync(LicenseStatus? license, CancellationToken ct)
    {
        programSelection?.RequireSelected();
        var status = await database.GetStatusAsync(ct);
        // The pattern fails when the session or its user is null, not only when the role differs.
        if (status.ApplicationSession is not { User.Role: 0 } ||
            status.Connection is null || !WriteAllowed(status.Connection))
        {
            throw new ApiException(403, "import_access",
                "Import wymaga zalogowanego administratora i możliwości zapisu do bieżącej bazy.");
        }

        // A null license passes this check.
        if (license?.ReadOnly ?? false)
        {
            throw new ApiException(403, "import_access", "Licencja nie zezwala na import danych.");
        }

        await database.QueryAsync(
            async (c, tx, info, token) =>
            {
                await database.RequireAdministrationIdentityAsync(c, tx, info, token, true);
                return true;
            }, ct);
    }
}
