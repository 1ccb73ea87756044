using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using MimeKit;
using RalroRen.Tests.Host;

namespace RalroRen.Tests.Mail;

// The mail servers of scripts/mail in a temp folder: dovecot serves one mailbox over IMAP (SSL/TLS)
// and takes mail over SMTP (STARTTLS), which aiosmtpd files into that mailbox with its envelope
// (X-RcptTo). Messages are placed on the server as a delivery leaves them, in the Maildir.
public sealed class MailServers : IDisposable
{
    public const string Login = "biuro", Password = "ralroren", Email = "biuro@localhost";
    private static readonly string Root = Path.Combine(Path.GetTempPath(), $"ralroren-mail-{Environment.ProcessId}");

    // The certificate is made for the run; .NET trusts it through SSL_CERT_DIR, which it reads from the
    // process's own environment (not .NET's copy) once, at the first certificate check, so it is set
    // there when the tests are loaded.
    [ModuleInitializer]
    internal static void TrustTheRunsCertificate() => setenv("SSL_CERT_DIR", Path.Combine(Root, "certs") + ":/etc/ssl/certs", 1);

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    public int Imap { get; }
    public int Smtp { get; }
    private string Maildir => Path.Combine(Root, "mail", "Maildir");

    public MailServers()
    {
        var ports = Script("start").Split(' ').Select(int.Parse).ToArray();
        (Imap, Smtp) = (ports[0], ports[1]);
    }

    public void Dispose()
    {
        Script("stop");
        Directory.Delete(Root, true);
    }

    private static string Script(string command)
    {
        var start = new ProcessStartInfo(Path.Combine(WebHostFixture.Repository(), "scripts", "mail")) { RedirectStandardOutput = true };
        start.ArgumentList.Add(command);
        start.ArgumentList.Add(Root);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return process.ExitCode == 0 ? output : throw new InvalidOperationException($"scripts/mail {command}: {process.ExitCode}");
    }

    public void Place(MimeMessage message)
    {
        using var file = File.Create(Path.Combine(Maildir, "new", $"{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}.{Guid.NewGuid():N}.test"));
        message.WriteTo(file);
    }

    // What the SMTP server got, with this subject.
    public MimeMessage[] Received(string subject) =>
        Directory.GetFiles(Path.Combine(Maildir, "new")).Concat(Directory.GetFiles(Path.Combine(Maildir, "cur")))
            .Select(path => { try { return MimeMessage.Load(path); } catch (FileNotFoundException) { return null; } })
            .Where(message => message?.Headers.Contains("X-RcptTo") == true && message.Subject == subject).ToArray()!;

    // A local mail account of the program on these servers.
    public object Account(string password = Password) => new
    {
        name = "Biuro", email = Email, displayName = "Biuro", login = Login, password, imapHost = "localhost", imapPort = Imap,
        imapSecurity = 1, smtpHost = "localhost", smtpPort = Smtp, smtpSecurity = 2, sentFolder = "Sent",
    };
}
