/*
 * Declares the immutable records that carry IMAP folder, message, message-page and attachment
 * views to callers.
 */
namespace RalroRen.Web.Tools;

public sealed record ImapFolderView(string Name, string Caption);

public sealed record ImapMessageView(uint Uid, string Subject, string From, string Date, bool Seen, uint Size);

public sealed record ImapPage(uint UidValidity, int Total, IReadOnlyList<ImapMessageView> Messages, bool HasMore);

public sealed record ImapAttachmentView(int Index, string Name, string Type);
