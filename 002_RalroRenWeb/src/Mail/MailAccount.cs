namespace RalroRen.Web.Mail;

// One configured mail account: its id, a revision number and the settings. View() builds the client
// snapshot, which carries no password.
internal sealed record MailAccount(Guid Id, long Revision, MailAccountInput Settings)
{
  /// <summary>
  /// The positional record would otherwise print every member, including Settings and so both
  /// passwords, in logs or debug output; this fixed text keeps them out.
  /// </summary>
  public override string ToString() => "Mail account (private)";

  // The client copy: the same settings as the desktop sees, with each password boiled down to whether
  // there is one at all, so the password itself never reaches the client.
  internal MailAccountView View() => new(Id, Revision,
      Settings.Name, Settings.Email, Settings.DisplayName, Settings.Login,
      Settings.ImapHost, Settings.ImapPort, Settings.ImapSecurity,
      Settings.SmtpHost, Settings.SmtpPort, Settings.SmtpSecurity, Settings.SmtpLogin,
      Settings.Signature, Settings.SentFolder,
      HasPassword: Settings.Password.Length > 0, HasSmtpPassword: Settings.SmtpPassword.Length > 0,
      Settings.SignatureHtml);
}
