/*
 * Immutable outcome of an error submission; AlreadySubmitted is false unless given.
 */
namespace RalroRen.Web.Diagnostics;

public sealed record ErrorSubmissionResult(
    string Id,
    string Mode,
    string Status,
    string Message,
    string? FilePath,
    int? ResponseCode,
    bool AlreadySubmitted = false);
