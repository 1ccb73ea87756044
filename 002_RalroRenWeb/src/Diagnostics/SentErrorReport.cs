namespace RalroRen.Web.Diagnostics;

/// <summary>The operator-facing record of one error report the desktop sent: what was sent,
/// when, and for which version. <see cref="Status"/> defaults to "received", and
/// <paramref name="Operation"/> is optional.</summary>
public sealed record SentErrorReport(
    string Id,
    string Kind,
    DateTimeOffset SentAt,
    string Message,
    string Version,
    string? Operation = null,
    string Status = "received");
