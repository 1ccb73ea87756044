/*
 * A mail label, whose Keyword adds a prefix to its dashless Id, and the label save request.
 */
namespace RalroRen.Web.Mail;

public sealed record MailLabel(Guid Id, string Name, string Color, long Version)
{
    internal string Keyword => "Meteoryt_" + Id.ToString("N");
}

public sealed record MailLabelSave(
    Guid Id,
    long Version,
    long Revision,
    string Name,
    string Color);
