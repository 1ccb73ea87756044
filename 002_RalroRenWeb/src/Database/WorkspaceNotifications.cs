/*
 * Records carry a page of workspace notifications with its paging state, and the detail of one
 * notification, whose HTML body may be null.
 */
using System.Text.Json;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed record WorkspaceNotificationPage(
    string Unread,
    IReadOnlyList<WorkspaceNotification> Items,
    bool HasMore,
    string Before)
{
    public string? ReadThrough { get; init; }
}

public sealed record WorkspaceNotificationDetail(
    string Id,
    string Title,
    string Date,
    bool Unread,
    string? Html);
