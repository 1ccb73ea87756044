namespace RalroRen.Web;

/// <summary>
/// A request value that the user has to correct; the host's endpoints answer 400 with its
/// message.
/// </summary>
public sealed class InvalidInput(string message) : Exception(message);

/// <summary>
/// The database server refused the login of a connection; the host's endpoints answer 401.
/// </summary>
public sealed class AuthenticationFailedException(string message, Exception? innerException = null)
    : Exception(message, innerException);
