/*
 * Immutable record types that carry workspace data: enabled features, people, messages that may
 * link to a record, an inbox with its unread count and more-flag, and per-date counts.
 */
namespace RalroRen.Web.Database;

public sealed record WorkspaceFeatures(
    string Scope,
    bool CanWrite,
    bool Cart,
    bool Messages,
    bool Calendar,
    bool Mail)
{
    /// <summary>
    /// These init-only members are outside the positional constructor, so the flags stay false
    /// unless set in an object initializer.
    /// </summary>
    public bool Notifications { get; init; }
    public WorkspaceNotificationBadge NotificationBadge { get; init; }
    public bool Notes { get; init; }
    public bool Schedule { get; init; }
}

public sealed record WorkspacePerson(long Id, string Name);

public sealed record WorkspaceMessage(
    long Id,
    long Sender,
    long Recipient,
    string Name,
    string Title,
    string Text,
    string Date,
    bool Unread,
    bool Sent)
{
    /// <summary>
    /// Stays null unless set in an initializer.
    /// </summary>
    public WorkspaceRecordLink? Record { get; init; }
}

public sealed record WorkspaceRecordLink(string Table, string Variant, string Id);

public sealed record WorkspaceInbox(
    IReadOnlyList<WorkspaceMessage> Messages,
    long Unread,
    bool HasMore);

public sealed record CalendarDay(
    string Date,
    long Count);
