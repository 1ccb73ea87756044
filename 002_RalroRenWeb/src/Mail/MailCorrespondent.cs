/*
 * Holds one correspondent's email address, display name and kind label.
 */
namespace RalroRen.Web.Mail;

public sealed record MailCorrespondent(string Email, string Name, string Kind);
