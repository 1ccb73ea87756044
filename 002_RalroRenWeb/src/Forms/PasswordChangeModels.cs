/*
 * Request and result records for the password-change dialog and for per-field password requests;
 * both request types make JSON deserialization throw when unknown properties appear.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PasswordChangeRequest(
    string CurrentPassword,
    string NewPassword,
    string RepeatPassword,
    string Expiry = "",
    string Period = "0",
    bool ConfirmEmpty = false)
{
    /// <summary>
    /// Replaces the generated record ToString, so logging or interpolating a request shows a fixed
    /// text and never the password members.
    /// </summary>
    public override string ToString() => "Password change (private)";
}

public sealed record PasswordDialogView(
    string Caption,
    string Account,
    IReadOnlyDictionary<string, string> Captions,
    IReadOnlyList<LegacyFieldChoice> Periods);

public sealed record PasswordChangeResult(
    bool Saved,
    bool RequiresEmptyConfirmation = false,
    string? SessionId = null,
    string? Version = null,
    bool RememberedPasswordCleared = true);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PasswordFieldRequest(string SessionId, string Field);
