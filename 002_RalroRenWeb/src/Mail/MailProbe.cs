namespace RalroRen.Web.Mail;

/// <summary>
/// One mail server who might answer for a user's domain, and how a session should dial it.
/// </summary>
internal sealed record MailProbe(
    string Protocol, string Host, int Port, int Security, string Source, bool ExplicitHost = false);
