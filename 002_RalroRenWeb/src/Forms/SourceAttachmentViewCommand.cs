/*
 * Carries one attachment-view request: its token, attachment id and target.
 */
using RalroRen.Web.Attachments;

namespace RalroRen.Web.Forms;

public sealed record SourceAttachmentViewCommand(
    string Token,
    string Id,
    AttachmentTarget Target);
