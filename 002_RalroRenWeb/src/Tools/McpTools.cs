using System.ComponentModel;
using RalroRen.Web.Database;

namespace RalroRen.Web.Tools;

/// <summary>
/// A saved campaign draft with its send progress. Saving a campaign with the same Id replaces it.
/// </summary>
internal sealed record CampaignCheckpoint(
    Guid Id,
    CampaignDraft Draft,
    string? Token,
    DateTimeOffset Updated,
    int Sent,
    int Total);

/// <summary>
/// LocalMailboxPath/campaigns/{binding}/{id:N}.dat — one encrypted file per campaign, so several can be left for later without ever writing campaign data into the company database.
/// </summary>
internal sealed class CampaignStore
{
    /// <summary>
    /// One gate serializes every list, read, save and delete across all bindings, so the count
    /// check and the write in Save cannot interleave.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private IConfiguration configuration;

    public CampaignStore(IConfiguration configuration) => this.configuration = configuration;

    private string Root => Path.Combine(Path.GetFullPath(configuration["LocalMailboxPath"] ?? ProductIdentity.LocalPath("mail")), "campaigns");

    private string Folder(string binding)
    {
        // The binding becomes a folder name, so only exactly 64 hex characters pass, which keeps
        // separators and ".." out of the path.
        if (binding.Length != 64 || binding.Any(c => !Uri.IsHexDigit(c))) throw new ApiException(409, "campaign_binding", "Nieprawidłowa tożsamość kampanii.");
        return Path.Combine(Root, binding);
    }

    private string FileFor(string binding, Guid id) => Path.Combine(Folder(binding), id.ToString("N") + ".dat");

    private static CampaignCheckpoint Read(string path)
    {
        // The size is checked before reading, so an oversized file is never loaded or decrypted.
        if (new FileInfo(path).Length > 25_000_000) throw new ApiException(422, "campaign_store", "Zapisana kampania jest za duża.");
        var protectedBytes = File.ReadAllBytes(path);
        var bytes = LocalSecretProtection.Unprotect(protectedBytes);
        try { return System.Text.Json.JsonSerializer.Deserialize<CampaignCheckpoint>(bytes) ?? throw new System.Text.Json.JsonException(); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
    }

    internal async Task<IReadOnlyList<CampaignSaved>> List(string binding, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var folder = Folder(binding);
            // A binding that has never saved anything lists as empty instead of failing.
            if (!Directory.Exists(folder)) return [];
            // One unreadable or undecryptable file makes the whole listing fail rather than being
            // skipped.
            return Directory.GetFiles(folder, "*.dat").Select(path =>
            {
                var frame = Read(path);
                // Without a subject, the label is the first 55 characters of the body, e.g. a
                // 200-character body gives 55 and a 20-character body gives all 20.
                return new CampaignSaved(frame.Id, frame.Draft.Subject.Length > 0 ? frame.Draft.Subject : frame.Draft.Body[..Math.Min(55, frame.Draft.Body.Length)], frame.Draft.Kind, frame.Updated,
                    frame.Sent, frame.Total, frame.Token is not null);
            }).OrderByDescending(r => r.Updated).ToArray();
        }
        finally { gate.Release(); }
    }

    internal async Task<CampaignCheckpoint> Get(string binding, Guid id, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var path = FileFor(binding, id);
            // A missing file is reported as 404 so callers can tell it apart from a damaged one.
            if (!File.Exists(path)) throw new ApiException(404, "campaign_missing", "Nie znaleziono kampanii dla tej firmy i użytkownika.");
            return Read(path);
        }
        finally { gate.Release(); }
    }

    internal async Task Save(string binding, CampaignCheckpoint item, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var path = FileFor(binding, item.Id);
            var folder = Folder(binding);
            Directory.CreateDirectory(folder);
            // The cap counts only new ids: overwriting an existing campaign is always allowed,
            // even when thirty files are already kept.
            if (!File.Exists(path) && Directory.GetFiles(folder, "*.dat").Length >= 30)
                throw new ApiException(422, "campaign_limit", "Zachowano 30 lokalnych kampanii. Usuń niepotrzebne kampanie przed zapisaniem następnej.");
            var payload = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(item);
            try { await Mail.LocalMailboxStore.WriteProtected(path, payload, ct); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload); }
        }
        finally { gate.Release(); }
    }

    internal async Task Delete(string binding, Guid id, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        // Deleting an id with no file raises no error.
        try { File.Delete(FileFor(binding, id)); }
        finally { gate.Release(); }
    }
}

/// <param name="Id">Guide section reference.</param>
/// <param name="Title">Guide section title.</param>
/// <param name="Paragraphs">Ordered paragraphs of the section.</param>
public sealed record HelpGuideTopic(string Id, string Title, IReadOnlyList<string> Paragraphs);

/// <param name="Version">Release version.</param>
/// <param name="Title">Release heading.</param>
/// <param name="Changes">Changes in that release.</param>
public sealed record HelpRelease(string Version, string Title, IReadOnlyList<string> Changes);

/// <param name="Id">Action identifier.</param>
/// <param name="Title">Short button/list title.</param>
/// <param name="Kind">Kind of action.</param>
/// <param name="ResourceId">HelpResource.Id the action refers to.</param>
/// <param name="Description">What the action does.</param>
public sealed record HelpAction(string Id, string Title, string Kind, string ResourceId, string Description);

/// <param name="Id">Resource identifier.</param>
/// <param name="Title">Short navigation label.</param>
/// <param name="Url">URL to open.</param>
/// <param name="Description">What the operator does here.</param>
public sealed record HelpResource(string Id, string Title, string Url, string Description)
{
    /// <summary>
    /// Inputs this resource needs: field name → short prompt. Empty by default.
    /// </summary>
    public IReadOnlyDictionary<string, string> PostFields { get; init; } = new Dictionary<string, string>();
}
