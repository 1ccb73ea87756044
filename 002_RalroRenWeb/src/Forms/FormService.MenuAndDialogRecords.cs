/*
 * Private nested records that hold state for the menu-selection, photo-list upload and
 * password-dialog flows of FormService.
 */
using RalroRen.Web.Pascal;
using RalroRen.Web.Attachments;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Record equality also compares CompanyWithoutPrimaryKey, so two keys with the same Name, Type
    /// and Extra differ when that flag differs.
    /// </summary>
    private sealed record PhysicalKey(string Name, string Type, string Extra)
    {
        public bool CompanyWithoutPrimaryKey { get; init; }
    }

    private sealed record MenuSelection(
        FormSessionScope Owner,
        string Invocation,
        NativeSourceSelection Choice,
        PascalExecutionContext Context,
        string OriginFingerprint,
        IReadOnlyDictionary<string, string?> Sources,
        CancellationToken Lifetime,
        DateTimeOffset Expires);

    /// <summary>
    /// Tab defaults to 0 when an answer omits it.
    /// </summary>
    private sealed record MenuSelectionAnswer(string Token, string Id, int Tab = 0);

    private sealed record PhotoListWrite(
        SourcePhotoListReview Review,
        AttachmentFtp Storage,
        IReadOnlyList<GalleryUploadPart> Photos)
    {
        /// <summary>
        /// Unlike the init-only positional members, Saved and Attachments start as empty lists and
        /// can be reassigned after construction.
        /// </summary>
        internal IReadOnlyList<GalleryItem> Saved { get; set; } = [];
        internal IReadOnlyList<AttachmentItem> Attachments { get; set; } = [];
    }

    private sealed record PasswordDialog(
        FormSessionScope Scope,
        string SessionId,
        string AccountId,
        string Version,
        string Fingerprint,
        DateTimeOffset Expires);
}
