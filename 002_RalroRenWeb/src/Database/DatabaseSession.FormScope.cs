/*
 * Builds the identity that ties an open form to the current connection, application login, branch,
 * module and key, and refuses the request when nobody is logged in or when a scope issued earlier
 * no longer matches.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    internal async Task<FormSessionScope> RequireFormScopeAsync(
        DbConnection connection, DbTransaction? transaction, ConnectionInfo info, string module,
        string key, string? id, FormSessionScope? expected, CancellationToken ct)
    {
        var application = _applicationSession ?? throw new ApiException(401, "form_login_required",
            "Zaloguj się do aplikacji przed otwarciem formularza.");
        await RequireBusinessReadIdentityAsync(connection, transaction, info.Database, application.User.Id, ct);
        CheckModuleName(module);
        // Only the part of key before the first colon is checked as a table name; a key with no
        // colon is checked whole.
        CheckModuleTable(key.Split(':', 2)[0]);
        var scope = new FormSessionScope(info.ConnectedAt, application.User.Id,
            application.Branch?.Id, application.LoggedInAt, module, key, id);
        if (expected is not null && expected != scope)
            throw new ApiException(409, "form_session_scope",
                "Połączenie lub użytkownik zmienił się od otwarcia formularza. Otwórz go ponownie.");
        return scope;
    }
}
