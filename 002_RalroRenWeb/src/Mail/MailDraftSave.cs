/*
 * Records for saving a draft against an expected UID and validity, and the saved outcome.
 */
namespace RalroRen.Web.Mail;

public sealed record MailDraftSave(
    Guid DraftId,
    Guid SaveId,
    uint ExpectedUid,
    uint ExpectedValidity,
    MailDraft Message
);

public sealed record MailDraftSaved(
    Guid DraftId,
    Guid SaveId,
    string Folder,
    uint Uid,
    uint Validity,
    int AttachmentCount
);
