/*
 * Request records for opening an invoice child form and for sending it an event, carrying session
 * ids and parent and child values, optional field, key, button and caret details, and init-only
 * dynamic values, confirmation and input answers.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;
using MimeKit;

namespace RalroRen.Web.Forms;

/// <summary>
/// RowId defaults to 0 when the caller omits it.
/// </summary>
public sealed record InvoiceChildOpenRequest(string SessionId, string SourceIdentity, Dictionary<string, string> ParentValues, long RowId = 0);
public sealed record InvoiceChildEventRequest(string SessionId, string ChildSessionId, Dictionary<string, string> ParentValues, Dictionary<string, string> Values, string? Field = null, string? EventKind = null, int? KeyCode = null, string? Button = null, int? ButtonItem = null, int? CaretStart = null)
{
    public Dictionary<string, string>? DynamicValues { get; init; }
    public string? ConfirmationToken { get; init; }
    public int? ConfirmationAnswer { get; init; }
    public string? InputAnswer { get; init; }
    public bool? InputCancelled { get; init; }
}
