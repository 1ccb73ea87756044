/*
 * Holds two private records used by the navigation list actions, plus a helper that turns an
 * unavailable-options failure into an API error.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RalroRen.Web.Forms;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;
using MySqlConnector;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    record NavigationAttachment(long? Id, string Path, string FileName, string Title, DateTime ModifiedAt);

    private sealed record NextValueColumn(string Column, string Table, string Key);
    /// <summary>
    /// Validation failures become a 422 flagged with IsValidation and all others a 409, both
    /// keeping the error code and message.
    /// </summary>
    private static ApiException PascalOptionsException(PascalOptionsUnavailableException exception) => exception.Validation ? new ApiException(422, "inline_options_unavailable", exception.Message, null){IsValidation = true} : new(409, "inline_options_unavailable", exception.Message, null);
}
