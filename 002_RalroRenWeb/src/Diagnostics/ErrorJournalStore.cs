/*
 * Defines the shapes of recorded errors: a full incident with its exception details and optional
 * context, a flat summary that keeps one exception type, and a listing that pairs summaries with
 * their directory and a writable flag.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
namespace RalroRen.Web.Diagnostics;
/// <summary>
/// TraceId defaults to null, and the four init-only properties stay null unless an object
/// initializer sets them, so readers must allow for missing context.
/// </summary>
public sealed record ErrorIncident(string Id, DateTimeOffset OccurredAt, string Version, string Source, string Operation, string Code, int? Status, string Message, IReadOnlyList<ErrorExceptionDetail> Exceptions, int ProcessId, string TraceId = null) {
    public string FilePath { get; init; }
    public ErrorUiContext UiContext { get; init; }
    public ErrorSqlSnapshot Sql { get; init; }
    public ErrorPascalInvocation Invocation { get; init; }
}
public sealed record ErrorJournalEntry(string Id, DateTimeOffset OccurredAt, string Version, string Source, string Operation, string Code, int? Status, string Message, string ExceptionType);
public sealed record ErrorJournalListing(string Directory, IReadOnlyList<ErrorJournalEntry> Entries, bool Writable, string Diagnostic);
