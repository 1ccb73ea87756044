/*
 * Recognizes the mailbox settings test hook on a form and names its handler.
 */
namespace RalroRen.Web.Forms;

using System.Net.Mail;
using System.Net.Security;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Security;
using RalroRen.Web.Database;

internal static class SourceMailboxTest
{
    internal const string Handler = "TestMailbox";

    /// <summary>
    /// True only when the module, table and action name match exactly, the hook matches ignoring
    /// case, and some script's file name (directory stripped) is poczta.pas. A null action yields
    /// false.
    /// </summary>
    internal static bool Matches(XmlForm form, LegacyFormLayoutAction? action, string hook) =>
        form.Module == "01_poczta" && form.Table == "dk_mailbox" &&
        action?.Name == "testustawien" && hook.Equals("testUstawien", StringComparison.OrdinalIgnoreCase) &&
        form.ScriptNames.Any(name => Path.GetFileName(name).Equals("poczta.pas", StringComparison.OrdinalIgnoreCase));
}
