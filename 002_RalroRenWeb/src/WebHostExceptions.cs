namespace RalroRen.Web;

/// <summary>
/// A request value that the user has to correct; the host's endpoints answer 400 with its
/// message.
/// </summary>
public sealed class InvalidInput(string message) : Exception(message);

/// <summary>
/// A login was refused (by the database server or the program's user check). The endpoints answer
/// with the reason code, the attempts left before a lock and the state of the password.
/// </summary>
public sealed class AuthenticationFailedException(string message, Exception? innerException = null)
    : Exception(message, innerException)
{
    public string Code { get; init; } = "authentication_failed";
    public int? AttemptsRemaining { get; init; }
    public string? PasswordStatus { get; init; }
}

/// <summary>
/// The database to create is already on the server; the endpoint answers 409 and the user picks
/// another name or opens it.
/// </summary>
public sealed class DatabaseAlreadyExists(string message) : Exception(message);

/// <summary>
/// The program's own database server has not finished starting; the endpoint asks the user to
/// try again in a moment.
/// </summary>
public sealed class LocalDatabaseStartupPending(string message) : Exception(message);
