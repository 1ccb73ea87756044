/*
 * Declares immutable records with value equality for workspace data: a message paired with HTML,
 * notification badge and entry values, compose recipients with a more-results flag, and notes with
 * paging and deletion results.
 */
using Microsoft.Data.Sqlite;

namespace RalroRen.Web.Database;

public sealed record WorkspaceMessageWindow(WorkspaceMessage Message, string Html);

public sealed record WorkspaceNotificationBadge(string Unread, string ReadThrough);

public sealed record WorkspaceComposeTargets(string Recipient, IReadOnlyList<WorkspaceComposePerson> People, bool HasMore);

/// <summary>
/// Internal, like the note page and delete records below, so these can only be used inside this
/// assembly, unlike the public records.
/// </summary>
internal sealed record WorkspaceNote(
    string Id,
    string Title,
    string Text,
    string Date,
    string Revision);

internal sealed record WorkspaceNotePage(IReadOnlyList<WorkspaceNote> Items, bool HasMore);

internal sealed record WorkspaceNoteDelete(string Scope, bool Confirmed, string Revision);

public sealed record WorkspaceNotification(string Id, string Title, string Date, bool Unread);
