/*
 * Pairs a file name with its content, held as a string.
 */
namespace RalroRen.Web.Mail;

public sealed record MailFile(string Name, string Content);
