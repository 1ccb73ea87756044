/*
 * Holds password-change and password-reset requests and the reset result as immutable records; the
 * two request records refuse JSON that carries unknown properties, and all three replace the
 * record's built-in ToString so their secrets stay out of any printed text.
 */
namespace RalroRen.Web.Database;

/// <summary>Dane potrzebne do zapytania zmiany hasła.</summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record ApplicationPasswordRenewal(
    string UserId,
    string ConnectionId,
    string CurrentPassword,
    string NewPassword,
    string RepeatPassword)
{
    /// <summary>
    /// A record's default ToString lists every positional property, including all three passwords;
    /// this fixed text shows none of them.
    /// </summary>
    public override string ToString() => "ApplicationPasswordRenewal { dane logowania ukryte }";
}

/// <summary>Dane potrzebne do zresetowania hasła użytkownika SQL.</summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record ApplicationPasswordReset(
    string UserId,
    string ConnectionId,
    string SqlUsername,
    string SqlPassword)
{
    /// <summary>
    /// Masks the SQL login name and password in the same way.
    /// </summary>
    public override string ToString() => "ApplicationPasswordReset { dane logowania ukryte }";
}

/// <param name="TemporaryPassword">Hasło tymczasowe.</param>
/// <param name="RememberedPasswordCleared">Czy usunięto zapisane hasło dostępu.</param>
public sealed record ApplicationPasswordResetResult(
    string TemporaryPassword,
    bool RememberedPasswordCleared)
{
    /// <summary>
    /// The fixed text also hides the boolean flag, not only the temporary password.
    /// </summary>
    public override string ToString() => "ApplicationPasswordResetResult { hasło ukryte }";
}
