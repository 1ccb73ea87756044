namespace RalroRen.Web.Forms;

using RalroRen.Web.Database;

/// <summary>Identity tying open HTML forms to the exact DB, application user, branch and module/record they were loaded under.</summary>
public sealed record FormSessionScope(
    DateTimeOffset ConnectedAt,
    string? UserId,
    string? BranchId,
    DateTimeOffset LoggedInAt,
    string? Module,
    string? FormKey,
    string? RecordId)
{
    public static FormSessionScope From(DatabaseStatus status, string? module, string? key, string? id)
    {
        // Connection is checked before login, so a caller with neither gets the 409 not_connected
        // error rather than the 401.
        var connection = status.Connection ?? throw new ApiException(StatusCodes.Status409Conflict, "not_connected", "Najpierw połącz się z bazą danych.");
        var app = status.ApplicationSession ?? throw new ApiException(StatusCodes.Status401Unauthorized, "form_login_required", "Zaloguj się do aplikacji przed otwarciem formularza.");
        // ConnectedAt and LoggedInAt are part of the identity, so reconnecting or logging in again
        // yields a different scope even for the same user and record; a missing branch gives a
        // null BranchId.
        return new FormSessionScope(connection.ConnectedAt, app.User.Id, app.Branch?.Id, app.LoggedInAt, module, key, id);
    }
}
