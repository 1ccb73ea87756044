/*
 * Immutable records carry a database profile through protocol preview and authorization, adding an
 * optional id, a hook result, a notice, a password or raw input text.
 */
namespace RalroRen.Web.Database;

public sealed record ProfileProtocolPreviewRequest(
    DatabaseProfileRequest Profile,
    int? ProfileId = null);

public sealed record ProfileProtocolPreview(
    DatabaseProfileRequest Profile,
    bool HookExecuted,
    string? Notice = null);

public sealed record ProfileAuthorizationInput(
    string Text,
    string? Caption = null,
    string SslMode = "Preferred")
{
    /// <summary>
    /// A fixed name replaces the generated member listing, so formatting this record does not print
    /// Text.
    /// </summary>
    public override string ToString() => "ProfileAuthorizationInput";
}

public sealed record ProfileAuthorizationDraft(
    DatabaseProfileRequest Profile,
    string Password,
    bool FtpOmitted = false)
{
    /// <summary>
    /// The same override here keeps Password out of the string.
    /// </summary>
    public override string ToString() => "ProfileAuthorizationDraft";
}
