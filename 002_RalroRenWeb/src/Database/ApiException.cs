using RalroRen.Web.Diagnostics;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Database;

// REST exception with HTTP status and stable machine-readable code.
public sealed class ApiException(int statusCode, string code, string message, Exception? innerException = null)
    : Exception(message, innerException), IPascalSourceException
{
    // HTTP status code sent to the client.
    public int StatusCode { get; } = statusCode;

    // Stable code consumed by the frontend and API clients.
    public string Code { get; } = code;

    // Request-bound XML location for safe definition diagnostics.
    public XmlDefinitionDiagnostic? XmlSource { get; } = XmlDiagnosticContext.Current;

    // Optional metadata for focused programmer-facing resource diagnostics.
    public ApiResourceDiagnostic? ResourceDiagnostic { get; init; }

    // Optional metadata for one service invocation in a composite API operation.
    public ApiServiceDiagnostic? ServiceDiagnostic { get; init; }

    // Typed write-time diagnostic describing a missing column to add.
    internal ListSchemaRepair? SchemaRepair { get; init; }

    // Missing table column reported by the failed write.
    internal (string Table, string Column)? MissingColumn { get; init; }

    // Optional validation errors rendered under the appropriate form fields.
    public IReadOnlyDictionary<string, string>? FieldErrors { get; init; }

    // Compiler-captured position for user-facing Pascal business messages.
    internal PascalDiagnostic? PascalLocation { get; set; }

    // Compiler-captured Pascal method that raised the message.
    internal string? PascalFunction { get; set; }

    /// <summary>
    /// Reuses the REST code as the source error code, so both share one value.
    /// </summary>
    string? IPascalSourceException.SourceErrorCode => Code;

    /// <summary>
    /// Explicit interface members map onto the internal properties; their setters let the caller
    /// attach the captured Pascal location after construction.
    /// </summary>
    PascalDiagnostic? IPascalSourceException.PascalLocation
    {
        get => PascalLocation;
        set => PascalLocation = value;
    }

    /// <summary>
    /// Same forwarding for the Pascal method name, which stays writable after the exception is
    /// created.
    /// </summary>
    string? IPascalSourceException.PascalFunction
    {
        get => PascalFunction;
        set => PascalFunction = value;
    }

    // Marks validation errors.
    public bool IsValidation { get; init; }

    // Marks an expected Pascal ShowMessage without turning it into a server failure.
    internal bool IsUserNotice { get; init; }

    // Warning and result messages collected while the save remains uncommitted.
    internal IReadOnlyList<PascalMessage>? PascalNotices { get; init; }

    // Marks an external database rejection of an otherwise valid user write.
    internal bool IsExternalDatabaseFailure { get; init; }

    // Marks an external commit whose subsequent Pascal handling failed.
    internal bool WriteUnconfirmed { get; init; }
}
