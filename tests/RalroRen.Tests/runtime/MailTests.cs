using System.Text;
using Microsoft.Extensions.Configuration;
using MimeKit;
using RalroRen.Web.Database;
using RalroRen.Web.Mail;

namespace RalroRen.Tests.Runtime;

// Mail: the local account store keeps IMAP/SMTP settings encrypted, with a revision that guards
// every edit; outgoing messages carry pasted images as linked parts.
public sealed class MailTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"mail-{Guid.NewGuid():N}");

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    private LocalMailboxStore Store() => new(new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?> { ["LocalMailboxPath"] = _root }).Build());

    /// <summary>
    /// Every save uses the same account. Only the password and the IMAP host vary between calls.
    /// </summary>
    private static MailAccountInput Account(string password, string imapHost = "imap.example.com") =>
        new("Biuro", "biuro@example.com", "Biuro", "biuro", password, imapHost, 993, 1, "smtp.example.com", 465, 1);

    [Fact]
    public async Task AnEditWithoutAPasswordKeepsTheStoredOneAndAStaleRevisionIsRefused()
    {
        var store = Store();
        // Guid.Empty with revision 0 creates an account, which starts at revision 1.
        var created = await store.SaveAsync(Guid.Empty, 0, Account("tajne-hasło"), default);

        // An empty password on an edit keeps the stored one, while the new IMAP host is taken. The
        // revision goes from 1 to 2.
        var edited = await store.SaveAsync(created.Id, created.Revision, Account("", "mail.example.com"), default);
        // Revision 1 is stale after the edit raised it to 2, so this save is refused even though
        // its password is set.
        var stale = await Assert.ThrowsAsync<ApiException>(() =>
            store.SaveAsync(created.Id, created.Revision, Account("inne"), default));

        Assert.Equal((1L, 2L), (created.Revision, edited.Revision));
        var saved = await store.GetAsync(created.Id, default);
        Assert.Equal(("tajne-hasło", "mail.example.com"), (saved.Settings.Password, saved.Settings.ImapHost));
        Assert.Equal("mail_account_changed", stale.Code);
        var file = await File.ReadAllBytesAsync(Path.Combine(_root, "accounts.dat"));
        // The stored file must not hold the password as readable UTF-8 text.
        Assert.DoesNotContain("tajne", Encoding.UTF8.GetString(file));
    }

    [Fact]
    public async Task ANewAccountWithoutAPasswordIsRefused()
    {
        var error = await Assert.ThrowsAsync<ApiException>(() => Store().SaveAsync(Guid.Empty, 0, Account(""), default));

        Assert.Equal("mail_configuration", error.Code);
        // A refused save leaves no account behind.
        Assert.Empty(await Store().ListAsync(default));
    }

    [Fact]
    public void AnImagePastedTwiceBecomesOneLinkedPart()
    {
        var image = "data:image/png;base64," + Convert.ToBase64String(new byte[] { 137, 80, 78, 71, 1, 2, 3 });
        var body = new BodyBuilder();
        long bytes = 0;

        var html = MailHtml.EmbedImages($"<p>A<img src=\"{image}\"></p><p>B<img src=\"{image}\"></p>", body, ref bytes);

        var part = Assert.Single(body.LinkedResources);
        // bytes counts the decoded image once (7 bytes), even though the image is pasted twice.
        Assert.Equal(7, bytes);
        // Both img tags point at the one linked part's content id.
        Assert.Equal(2, html.Split("src=\"cid:" + part.ContentId + "\"").Length - 1);
        Assert.Equal("image/png", part.ContentType.MimeType);
    }
}
