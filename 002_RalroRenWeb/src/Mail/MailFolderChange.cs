/*
 * One folder change tagged with a revision; Folder and Parent default to empty.
 */
namespace RalroRen.Web.Mail;

public sealed record MailFolderChange(
    long Revision,
    string Action,
    string Name,
    string Folder = "",
    string Parent = "");
