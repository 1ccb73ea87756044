/*
 * Keeps a user's mail account settings and per-account label catalogs in two encrypted JSON files
 * under one root folder. Every read-modify-write runs under a single semaphore. Each operation
 * decrypts the whole file through Read or ReadLabels, changes the list in memory and writes it all
 * back through WriteProtected. Before writing, mutating calls check the Revision or Version the
 * caller presents against the stored one. Decrypted and serialized plaintext buffers are zeroed
 * after use, and Validate is the shared rule set for saving and testing settings.
 */
using System.Net.Mail;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using MimeKit;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using RalroRen.Web.Database;

namespace RalroRen.Web.Mail;

public sealed class LocalMailboxStore(Microsoft.Extensions.Configuration.IConfiguration configuration)
{
    /// <summary>
    /// The root is resolved to an absolute path once; the LocalMailboxPath setting overrides the
    /// default location.
    /// </summary>
    private readonly string root = Path.GetFullPath(configuration["LocalMailboxPath"] ?? ProductIdentity.LocalPath("mail"));
    internal string JournalPath => Path.Combine(root, "delivery");
    private string FilePath => Path.Combine(root, "accounts.dat");
    /// <summary>
    /// A single permit means only one operation at a time touches accounts.dat or labels.dat on
    /// this instance. SemaphoreSlim is not reentrant, so code holding the gate calls Read directly
    /// rather than GetAsync, which would wait on the gate again and hang.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>
    /// The caller must hold the gate. A missing file yields an empty list. Decryption, JSON and IO
    /// failures, and a stored JSON null, all become a 422 error, and the file itself is left as it
    /// was.
    /// </summary>
    private async Task<List<MailAccount>> Read(CancellationToken ct)
    {
        if (!File.Exists(FilePath)) return [];
        try
        {
            var information = new FileInfo(FilePath);
            // Throwing a CryptographicException here lets the catch below report an oversized file
            // with the same 422 error as a corrupt one.
            if (information.Length > 1_000_000) throw new System.Security.Cryptography.CryptographicException();
            var decrypted = Tools.LocalSecretProtection.Unprotect(await File.ReadAllBytesAsync(FilePath, ct));
            try { return JsonSerializer.Deserialize<List<MailAccount>>(decrypted) ?? throw new JsonException(); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(decrypted); }
        }
        catch (Exception exception) when (exception is System.Security.Cryptography.CryptographicException or JsonException or IOException) { throw new ApiException(422, "mail_store", "Nie można odczytać lokalnych kont pocztowych tego użytkownika Windows. Zachowano plik konfiguracji.", null); }
    }

    /// <summary>
    /// Encrypts the data and writes it to a uniquely named temp file beside the target. CreateNew
    /// fails rather than reuse an existing file, and WriteThrough plus Flush(true) push the bytes
    /// to disk. The move then replaces the target with overwrite enabled, so a failed write leaves
    /// the previous file in place.
    /// </summary>
    internal static async Task WriteProtected(string path, byte[] data, CancellationToken ct)
    {
        var encrypted = Tools.LocalSecretProtection.Protect(data);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            { await stream.WriteAsync(encrypted, ct); stream.Flush(true); }
            // After a successful move the temp file is gone, so the delete in finally only runs
            // when writing or moving failed.
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Returns each account projected through View rather than the stored records.
    /// </summary>
    public async Task<IReadOnlyList<MailAccountView>> ListAsync(CancellationToken ct) { await gate.WaitAsync(ct); try { return (await Read(ct)).Select(account => account.View()).ToArray(); } finally { gate.Release(); } }

    /// <summary>
    /// Returns the full stored record for internal callers, or a 404 when the id is absent.
    /// </summary>
    internal async Task<MailAccount> GetAsync(Guid id, CancellationToken ct) { await gate.WaitAsync(ct); try { return (await Read(ct)).SingleOrDefault(account => account.Id == id) ?? throw new ApiException(404, "mail_account", "Konto pocztowe już nie istnieje."); } finally { gate.Release(); } }
    internal async Task<MailAccount> GetByEmailAsync(string email, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            // The match is ordinal and case-insensitive, and Take(2) stops after the second hit,
            // which is enough to tell none, one or several apart.
            var matches = (await Read(ct)).Where(account => string.Equals(account.Settings.Email, email, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
            return matches switch
            {
                [] => throw new ApiException(404, "mail_account_not_configured", "Skonfiguruj ten adres w oknie Poczta → Ustawienia kont, a potem ponów test.", null) { IsValidation = true },
                [var account] => account,
                _ => throw new ApiException(409, "mail_account_ambiguous", "Ten adres ma kilka lokalnych konfiguracji. Wybierz właściwe konto i uruchom test w oknie Poczta → Ustawienia kont.", null) { IsValidation = true }
            };
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Guid.Empty as id means create; any other id must name an existing account whose Revision
    /// equals the one given. An empty password string means keep the stored one. For a new account
    /// that becomes "", which Validate rejects for the IMAP password but allows for the SMTP
    /// password.
    /// </summary>
    public async Task<MailAccountView> SaveAsync(Guid id, long revision, MailAccountInput input, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            if (input?.Password is null || input.SmtpPassword is null) throw new ApiException(422, "mail_configuration", "Nieprawidłowa konfiguracja konta.", null);
            var accounts = await Read(ct);
            var account = accounts.SingleOrDefault(value => value.Id == id);
            // An id that is unknown and a stale revision get the same 409, so the client must
            // reopen the account either way.
            if (id != Guid.Empty && (account is null || account.Revision != revision)) throw new ApiException(409, "mail_account_changed", "Konfiguracja konta zmieniła się. Otwórz ją ponownie.");
            // The 20-account cap applies only when creating; updates of existing accounts pass at
            // any count.
            if (account is null && accounts.Count >= 20) throw new ApiException(422, "mail_accounts_limit", "Możesz skonfigurować maksymalnie 20 kont.");
            input = input with
            {
                Password = input.Password.Length == 0 ? account?.Settings.Password ?? "" : input.Password,
                SmtpPassword = input.SmtpPassword.Length == 0 ? account?.Settings.SmtpPassword ?? "" : input.SmtpPassword
            };
            Validate(input);
            // The signature is normalized only after validation, so the 128,000-character limit is
            // checked on the text as submitted.
            input = input with { SignatureHtml = MailHtml.ForEditor(input.SignatureHtml) };
            // Revision starts at 1 for a new account and rises by one per save, for example 3
            // becomes 4. The checked arithmetic throws on overflow instead of wrapping.
            var saved = new MailAccount(account?.Id ?? Guid.NewGuid(), checked((account?.Revision ?? 0) + 1), input);
            // Removing by id and re-adding moves the updated account to the end of the list.
            accounts.RemoveAll(item => item.Id == saved.Id);
            accounts.Add(saved);
            var serialized = JsonSerializer.SerializeToUtf8Bytes(accounts);
            try
            {
                // The size check runs before anything is written, so an oversized result leaves
                // the file untouched, and the finally still zeroes the buffer.
                if (serialized.Length > 900_000) throw new ApiException(422, "mail_accounts_size", "Lokalne ustawienia przekraczają 900 KB. Zmniejsz obrazy w podpisach.");
                await WriteProtected(FilePath, serialized, ct);
            }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(serialized); }
            return saved.View();
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// The input is checked before the gate is taken: the password must be 1 to 16,000 characters
    /// with no NUL, and the protocol must be exactly IMAP or SMTP.
    /// </summary>
    public async Task<MailAccountView> ChangePasswordAsync(Guid id, MailPasswordChange request, CancellationToken ct)
    {
        if (request is null || request.Password is null || request.Password.Length is > 16_000 or 0 || request.Password.Contains('\0') || request.Protocol is not ("IMAP" or "SMTP")) throw new ApiException(422, "mail_password", "Wpisz hasło i wybierz IMAP lub SMTP.") { IsValidation = true };
        await gate.WaitAsync(ct);
        try
        {
            var accounts = await Read(ct);
            var account = accounts.SingleOrDefault(value => value.Id == id);
            if (account is null || account.Revision != request.Revision) throw new ApiException(409, "mail_account_changed", "Ustawienia konta zmieniły się. Otwórz pocztę ponownie.", null);
            // An SMTP change goes to SmtpPassword only when the account already stores a separate
            // SMTP password. Otherwise it replaces Password; for example, SMTP with an empty
            // stored SmtpPassword updates Password.
            var settings = request.Protocol == "SMTP" && account.Settings.SmtpPassword.Length > 0
                ? account.Settings with { SmtpPassword = request.Password }
                : account.Settings with { Password = request.Password };
            var updated = account with { Revision = checked(account.Revision + 1), Settings = settings };
            // The record found above is replaced in place, so the account keeps its position in
            // the list.
            accounts[accounts.IndexOf(account)] = updated;
            var serialized = JsonSerializer.SerializeToUtf8Bytes(accounts);
            try
            {
                if (serialized.Length > 900_000) throw new ApiException(422, "mail_accounts_size", "Lokalne ustawienia przekraczają 900 KB.");
                await WriteProtected(FilePath, serialized, ct);
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(serialized);
            }
            return updated.View();
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Deletes only when both id and revision match. Labels for the deleted account stay in
    /// labels.dat until the next SaveLabelAsync prunes them.
    /// </summary>
    public async Task DeleteAsync(Guid id, long revision, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var accounts = await Read(ct);
            if (!accounts.Any(account => account.Id == id && account.Revision == revision)) throw new ApiException(409, "mail_account_changed", "Konfiguracja konta zmieniła się. Otwórz ją ponownie.");
            accounts.RemoveAll(account => account.Id == id);
            var serialized = JsonSerializer.SerializeToUtf8Bytes(accounts);
            try { await WriteProtected(FilePath, serialized, ct); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(serialized); }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Returns the settings a connection test should use, without saving them. A new account must
    /// come with revision 0. For an existing account, a blank password is filled from storage only
    /// while the matching host and login are unchanged.
    /// </summary>
    internal async Task<MailAccountInput> TestSettingsAsync(Guid id, long revision, MailAccountInput input, CancellationToken ct)
    {
        if (input?.Password is null || input.SmtpPassword is null) throw new ApiException(422, "mail_configuration", "Nieprawidłowa konfiguracja konta.");
        if (id == Guid.Empty)
        {
            if (revision != 0) throw Changed();
            Validate(input);
            return input;
        }
        // GetAsync takes the gate itself, so this method does not hold it.
        var account = await GetAsync(id, ct);
        if (account.Revision != revision) throw Changed();
        var current = account.Settings;
        var imapKept = string.Equals(current.ImapHost, input.ImapHost, StringComparison.OrdinalIgnoreCase) && current.Login == input.Login;
        // The logins are compared after the SmtpLogin fallback, so an empty SMTP login counts as
        // equal to the IMAP login.
        var smtpKept = string.Equals(current.SmtpHost, input.SmtpHost, StringComparison.OrdinalIgnoreCase) && SmtpLogin(current) == SmtpLogin(input);
        var imapPasswordKept = input.Password.Length == 0;
        if (imapPasswordKept && !imapKept) throw PasswordRequired("IMAP");
        // A blank SMTP password after the SMTP host or login changed is still accepted when a new
        // IMAP password was typed and the account has no separate SMTP password. For example, a
        // stored SmtpPassword of "", a typed IMAP password and a new SMTP host pass, and the
        // tested SmtpPassword stays "".
        if (input.SmtpPassword.Length == 0 && !smtpKept && (imapPasswordKept || current.SmtpPassword.Length > 0)) throw PasswordRequired("SMTP");
        var tested = input with
        {
            Password = imapPasswordKept ? current.Password : input.Password,
            SmtpPassword = input.SmtpPassword.Length == 0 ? current.SmtpPassword : input.SmtpPassword
        };
        Validate(tested);
        return tested;
    }

    /// <summary>
    /// Every text field must be non-null, at most 16,000 characters and free of NUL. Single-line
    /// fields are limited to 1,000 characters with no control characters. Name and Login must not
    /// be blank, and Password must not be empty. Email must parse to an address equal to the input
    /// itself, so forms with a display name are rejected.
    /// </summary>
    private static void Validate(MailAccountInput value)
    {
        if (value.SignatureHtml is null || value.SignatureHtml.Length > 128_000) throw new ApiException(422, "mail_signature", "Podpis HTML może mieć do 128 KB.");
        var texts = new[] { value.Name, value.Email, value.DisplayName, value.Login, value.Password, value.ImapHost, value.SmtpHost, value.SmtpLogin, value.SmtpPassword, value.Signature, value.SentFolder };
        // The null test in the first Any short-circuits the whole condition, so the second array
        // never dereferences a null field.
        if (texts.Any(text => text is null || text.Length > 16_000 || text.Contains('\0')) ||
            new[] { value.Name, value.Email, value.DisplayName, value.Login, value.ImapHost, value.SmtpHost, value.SmtpLogin, value.SentFolder }.Any(text => text.Length > 1000 || text.Any(char.IsControl)) ||
            string.IsNullOrWhiteSpace(value.Name) || string.IsNullOrWhiteSpace(value.Login) || value.Password.Length == 0 || !MimeKit.MailboxAddress.TryParse(value.Email, out var _) || MimeKit.MailboxAddress.TryParse(value.Email, out var parsed) && parsed.Address != value.Email || !value.Email.Contains('@'))
            throw new ApiException(422, "mail_configuration", "Podaj nazwę konta, adres e-mail, login i hasło (lub hasło aplikacji).");
        // Uri.CheckHostName returns Unknown for anything that is not a DNS name or IP address,
        // such as a value carrying a scheme, path or port.
        foreach (var host in new[] { value.ImapHost, value.SmtpHost })
            if (Uri.CheckHostName(host) == UriHostNameType.Unknown)
                throw new ApiException(422, "mail_host", "Podaj nazwę serwera IMAP i SMTP, bez adresu strony ani numeru portu.");
        // The security values 1 and 2 are the only accepted choices for each server.
        if (value.ImapPort is < 1 or > 65_535 || value.SmtpPort is < 1 or > 65_535 || value.ImapSecurity is not (1 or 2) || value.SmtpSecurity is not (1 or 2)) throw new ApiException(422, "mail_tls", "Wybierz prawidłowe porty i szyfrowanie TLS lub STARTTLS dla obu serwerów.");
    }

    /// <summary>
    /// labels.dat maps each account id to that account's labels.
    /// </summary>
    private string LabelsPath => Path.Combine(root, "labels.dat");

    /// <summary>
    /// Works like Read, with a 900,000-byte cap and its own error code. The caller must hold the
    /// gate.
    /// </summary>
    private async Task<Dictionary<Guid, List<MailLabel>>> ReadLabels(CancellationToken ct)
    {
        if (!File.Exists(LabelsPath)) return [];
        try
        {
            var information = new FileInfo(LabelsPath);
            if (information.Length > 900_000) throw new System.Security.Cryptography.CryptographicException();
            var decrypted = Tools.LocalSecretProtection.Unprotect(await File.ReadAllBytesAsync(LabelsPath, ct));
            try { return JsonSerializer.Deserialize<Dictionary<Guid, List<MailLabel>>>(decrypted) ?? throw new JsonException(); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(decrypted); }
        }
        catch (Exception exception) when (exception is System.Security.Cryptography.CryptographicException or JsonException or IOException) { throw new ApiException(422, "mail_labels_store", "Nie można odczytać lokalnych nazw i kolorów etykiet. Zachowano plik konfiguracji.", null); }
    }

    /// <summary>
    /// Fails with 404 when the account is gone. An account with no catalog entry yields an empty
    /// list, and labels are sorted by name case-insensitively in the current culture.
    /// </summary>
    public async Task<IReadOnlyList<MailLabel>> LabelsAsync(Guid id, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            if ((await Read(ct)).All(account => account.Id != id)) throw new ApiException(404, "mail_account", "Konto już nie istnieje.");
            var catalog = await ReadLabels(ct);
            return catalog.GetValueOrDefault(id, []).OrderBy(label => label.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        }
        finally { gate.Release(); }
    }

    public async Task<MailLabel> SaveLabelAsync(Guid id, MailLabelSave request, CancellationToken ct)
    {
        // The name's length is measured after trimming but its control characters on the raw text.
        // The color must match #RRGGBB exactly and is stored lowercase.
        if (request.Name is null || request.Name.Trim().Length is < 1 or > 60 || request.Name.Any(char.IsControl) || request.Color is null || !Regex.IsMatch(request.Color, @"\A#[0-9a-fA-F]{6}\z")) throw new ApiException(422, "mail_label", "Etykieta wymaga nazwy do 60 znaków i koloru #RRGGBB.");
        await gate.WaitAsync(ct);
        try
        {
            var accounts = await Read(ct);
            var account = accounts.SingleOrDefault(value => value.Id == id);
            // Saving a label requires the account's current Revision, so a changed account makes
            // its open label editor stale too.
            if (account is null || account.Revision != request.Revision) throw new ApiException(409, "mail_account_changed", "Odśwież ustawienia konta.");
            var catalog = await ReadLabels(ct);
            var labels = catalog.GetValueOrDefault(id, []);
            var existing = labels.SingleOrDefault(label => label.Id == request.Id);
            // Guid.Empty as the label id means create; otherwise the stored label's Version must
            // match.
            if (request.Id != Guid.Empty && (existing is null || existing.Version != request.Version)) throw new ApiException(409, "mail_label_changed", "Etykieta zmieniła się w innym oknie. Odśwież listę.");
            if (existing is null && labels.Count >= 100) throw new ApiException(422, "mail_labels_limit", "Konto może mieć do 100 etykiet.");
            // Names must be unique per account, compared ordinally and case-insensitively after
            // trimming. The label being edited is excluded so it can keep its own name.
            if (labels.Any(label => label.Id != request.Id && label.Name.Equals(request.Name.Trim(), StringComparison.OrdinalIgnoreCase))) throw new ApiException(409, "mail_label_exists", "Etykieta o tej nazwie już istnieje.");
            var saved = new MailLabel(existing?.Id ?? Guid.NewGuid(), request.Name.Trim(), request.Color.ToLowerInvariant(), checked((existing?.Version ?? 0) + 1));
            labels.RemoveAll(label => label.Id == saved.Id);
            labels.Add(saved);
            catalog[id] = labels;
            // Catalog entries for accounts that no longer exist are dropped here, which cleans up
            // after DeleteAsync.
            var currentAccounts = await Read(ct);
            var activeAccounts = currentAccounts.Select(value => value.Id).ToHashSet();
            foreach (var key in catalog.Keys.Where(key => !activeAccounts.Contains(key)).ToArray()) catalog.Remove(key);
            var serialized = JsonSerializer.SerializeToUtf8Bytes(catalog);
            try
            {
                // The 800,000-byte write cap stays below the 900,000-byte limit ReadLabels
                // accepts.
                if (serialized.Length > 800_000) throw new ApiException(422, "mail_labels_size", "Skróć nazwy etykiet: ustawienia przekraczają 800 KB.");
                await WriteProtected(LabelsPath, serialized, ct);
            }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(serialized); }
            return saved;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Both the account revision and the label version must match. Unlike SaveLabelAsync, this does
    /// not prune entries of removed accounts.
    /// </summary>
    public async Task DeleteLabelAsync(Guid id, Guid label, long version, long revision, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var accounts = await Read(ct);
            var account = accounts.SingleOrDefault(value => value.Id == id);
            if (account is null || account.Revision != revision) throw new ApiException(409, "mail_account_changed", "Odśwież ustawienia konta.");
            var catalog = await ReadLabels(ct);
            var labels = catalog.GetValueOrDefault(id, []);
            if (!labels.Any(value => value.Id == label && value.Version == version)) throw new ApiException(409, "mail_label_changed", "Odśwież etykiety przed usunięciem.");
            labels.RemoveAll(value => value.Id == label);
            catalog[id] = labels;
            var serialized = JsonSerializer.SerializeToUtf8Bytes(catalog);
            try
            {
                if (serialized.Length > 800_000) throw new ApiException(422, "mail_labels_size", "Skróć nazwy etykiet: ustawienia przekraczają 800 KB.");
                await WriteProtected(LabelsPath, serialized, ct);
            }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(serialized); }
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// A null or empty SMTP login means the IMAP Login is used for SMTP as well.
    /// </summary>
    internal static string SmtpLogin(MailAccountInput settings) => string.IsNullOrEmpty(settings.SmtpLogin) ? settings.Login : settings.SmtpLogin;
    internal static ApiException Changed() => new(409, "mail_account_changed", "Konfiguracja konta zmieniła się. Otwórz ją ponownie.");
    /// <summary>
    /// Marked as a validation error, like the other input errors raised for the connection test.
    /// </summary>
    internal static ApiException PasswordRequired(string protocol) => new(422, "mail_test_password_required", $"Po zmianie serwera lub loginu wpisz hasło {protocol} do testu.") { IsValidation = true };
}
