/*
 * Records that carry mail account settings in, return a view of an account without its passwords,
 * and describe a password change tagged with a revision.
 */
using System;

namespace RalroRen.Web.Mail
{
	public sealed record MailAccountInput(
		string Name,
		string Email,
		string DisplayName,
		string Login,
		string Password,
		string ImapHost,
		int ImapPort,
		int ImapSecurity,
		string SmtpHost,
		int SmtpPort,
		int SmtpSecurity,
		string SmtpLogin = "",
		string SmtpPassword = "",
		string Signature = "",
		string SentFolder = "",
		string SignatureHtml = "")
	{
		/// <summary>
		/// Replaces the record's default ToString, which lists every property, so formatting an
		/// input doesn't print Password or SmtpPassword.
		/// </summary>
		public override string ToString() => "Mail configuration (private)";
	}

	/// <summary>
	/// Reports HasPassword and HasSmtpPassword flags instead of the passwords themselves.
	/// </summary>
	public sealed record MailAccountView(
		Guid Id,
		long Revision,
		string Name,
		string Email,
		string DisplayName,
		string Login,
		string ImapHost,
		int ImapPort,
		int ImapSecurity,
		string SmtpHost,
		int SmtpPort,
		int SmtpSecurity,
		string SmtpLogin,
		string Signature,
		string SentFolder,
		bool HasPassword,
		bool HasSmtpPassword,
		string SignatureHtml = "");

	public sealed record MailPasswordChange(
		long Revision,
		string Password,
		string Protocol)
	{
		/// <summary>
		/// Keeps Password out of the default record text, as MailAccountInput does.
		/// </summary>
		public override string ToString() => "Mail password change (private)";
	}
}
