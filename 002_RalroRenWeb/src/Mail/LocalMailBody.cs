/*
 * Immutable view of one mail message: headers, bodies and attachments come through the
 * constructor, while address lists, quote HTML and draft-editor state are optional init-only
 * extras.
 */
using RalroRen.Web.Tools;

namespace RalroRen.Web.Mail;

public sealed record LocalMailBody(
    string Subject,
    string From,
    string To,
    string ReplyTo,
    string MessageId,
    string Date,
    string Text,
    string Html,
    IReadOnlyList<ImapAttachmentView> Attachments)
{
    /// <summary>
    /// Extras left unset default to empty strings or empty arrays rather than null.
    /// </summary>
    public MailCorrespondent[] Correspondents { get; init; } = [];
    public string Cc { get; init; } = "";
    public string Bcc { get; init; } = "";
    public string QuoteHtml { get; init; } = "";
    public string[] ReplyAddresses { get; init; } = [];
    public string[] ToAddresses { get; init; } = [];
    public string[] CcAddresses { get; init; } = [];
    public Guid? DraftId { get; init; }
    public Guid? DraftSaveId { get; init; }
    public bool IsDraft { get; init; }
    public bool HasRemoteImages { get; init; }
    public string DraftEditorHtml { get; init; } = "";
    public string DraftEditorText { get; init; } = "";
    public string DraftQuoteText { get; init; } = "";
    public string InReplyTo { get; init; } = "";
    public string DraftQuoteHtml { get; init; } = "";
    public bool DraftPlainMode { get; init; }
    /// <summary>
    /// Unlike the other flags, this defaults to true, so a draft keeps the quote unless a caller
    /// sets it false.
    /// </summary>
    public bool DraftIncludeQuote { get; init; } = true;
}
