/*
 * Keeps reusable form field templates, grouped by a scope string, in one JSON file. Every public
 * call runs through Locked, which takes an in-process semaphore for the path and then an exclusive
 * lock file, and then Read loads and checks the whole document. SaveAsync checks the revision,
 * name and limits, edits the list in memory, serializes it, writes a temporary file and moves it
 * over the original. Input and file-format failures, and file access errors, surface as
 * ApiException with status 422.
 */
using System.Text.Json;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

/// <summary>A named set of field values that fits one form variant and can be reused later.</summary>
public sealed record FormDataTemplate(string Id, string Scope, string Name, string Revision, DateTimeOffset UpdatedAt,
    Dictionary<string, string> Values);

/// <summary>
/// Account-wide data templates in one replaced file. Every call waits for an inter-process lease and reads
/// the current document; a save atomically replaces it, and a failure keeps the previous file untouched.
/// </summary>
public sealed class FormDataTemplateStore
{
    /// <summary>
    /// Keyed by full path, ignoring case, so store instances pointing at the same file share one
    /// semaphore. Entries are never removed.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> Gates =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private sealed record Document(int Version, List<FormDataTemplate> Templates);

    /// <summary>
    /// Resolving to a full path keeps the Gates key and the lock file name the same even when the
    /// configured path is relative.
    /// </summary>
    public FormDataTemplateStore(Microsoft.Extensions.Configuration.IConfiguration configuration) =>
        FilePath = Path.GetFullPath(configuration["FormDataTemplatesPath"]
            ?? ProductIdentity.DocumentsPath("szablony-danych.json"));

    public string FilePath { get; }

    private static ApiException Invalid() => new(422, "data_templates_file",
        "Nie można odczytać szablonów danych. Zachowano plik do sprawdzenia.");

    /// <summary>Names are the form's own keys; a template keeps what the user filled in, all
    /// bounded so its size stays known.</summary>
    public static void ValidateValues(IReadOnlyDictionary<string, string> values)
    {
        // Allows 1 to 500 keys, no two keys differing only in case, and at most 128000 characters
        // across all values, with null values counting as zero. For example, 500 values of 256
        // characters total exactly 128000 and pass. Summing as long avoids int overflow.
        if (values.Count is < 1 or > 500 || values.Keys.Distinct(StringComparer.OrdinalIgnoreCase).Count() != values.Count
            || values.Keys.Any(name => !FormCatalog.ValidIdentifier(name))
            || values.Sum(pair => (long)(pair.Value?.Length ?? 0)) > 128000L)
            throw new ApiException(422, "data_template_size", "Wybierz od 1 do 500 pól, razem do 128 tysięcy znaków.");
    }

    /// <summary>
    /// Scope matching is exact and case-sensitive. ToArray materializes the list while the lock is
    /// still held.
    /// </summary>
    public async Task<IReadOnlyList<FormDataTemplate>> ReadAsync(string scope, CancellationToken ct) =>
        await Locked(async () => (await Read(ct)).Templates
            .Where(template => template.Scope == scope).OrderBy(template => template.Name,
                StringComparer.CurrentCultureIgnoreCase).ToArray(), ct);

    public async Task<FormDataTemplate> SaveAsync(string scope, string? id, string? revision, string name,
        Dictionary<string, string>? values, bool delete, CancellationToken ct) =>
        await Locked(async () =>
        {
            var document = await Read(ct);
            // A null id means create. A given id must match a template in the same scope,
            // otherwise the call returns 404.
            FormDataTemplate? current = id is null ? null : document.Templates.SingleOrDefault(template => template.Scope == scope && template.Id == id)
                ?? throw new ApiException(404, "data_template_missing", "Nie znaleziono szablonu w tym formularzu i koncie.");
            // Optimistic concurrency: the caller must send the revision it last read. A null
            // revision never matches an existing template.
            if (current is not null && current.Revision != revision)
                throw new ApiException(409, "data_template_changed", "Szablon zmienił się. Wczytaj go ponownie.");
            FormDataTemplate? saved = null;
            if (!delete)
            {
                // Length is checked before trimming, so leading and trailing spaces count toward
                // the 120 characters.
                if (string.IsNullOrWhiteSpace(name) || name.Length > 120 || name.Any(char.IsControl))
                    throw new ApiException(422, "data_template_name", "Podaj nazwę szablonu (do 120 znaków).");
                if (values is null) throw new ApiException(422, "data_template_values", "Wybierz wartości szablonu.");
                ValidateValues(values);
                name = name.Trim();
                // The template being updated is excluded, so it can keep its own name. The
                // comparison uses the trimmed name and ignores case.
                if (document.Templates.Any(template => template.Scope == scope && template.Id != id
                    && template.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    throw new ApiException(422, "data_template_name_exists", "Szablon o tej nazwie już istnieje.");
                // Count limits apply only to new templates, so updates still succeed when a limit
                // is reached.
                if (current is null && (document.Templates.Count >= 500
                    || document.Templates.Count(template => template.Scope == scope) >= 100))
                    throw new ApiException(422, "data_template_limit",
                        "Osiągnięto limit szablonów (100 dla formularza, 500 w pliku).");
                // Every save gets a fresh revision. An update keeps its id, and values are copied
                // into a dictionary that ignores key case.
                saved = new FormDataTemplate(id ?? Guid.NewGuid().ToString("N"), scope, name,
                    Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow,
                    new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase));
            }
            if (current is not null) document.Templates.Remove(current);
            if (saved is not null) document.Templates.Add(saved);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(document, Json);
            // Uses the same 4 MB cap that Read enforces, so a file this method writes is never
            // rejected by Read for its size.
            if (bytes.Length > 4 * 1024 * 1024) throw new ApiException(422, "data_template_limit",
                "Plik szablonów przekracza limit 4 MB. Usuń niepotrzebne szablony.");
            // The temporary file sits beside the target, so the move replaces the target in one
            // step.
            var temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await File.WriteAllBytesAsync(temporary, bytes, ct);
                // A save cancelled after the write never replaces the file.
                ct.ThrowIfCancellationRequested();
                File.Move(temporary, FilePath, overwrite: true);
            }
            finally { try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
            return saved!;
        }, ct);

    private async Task<Document> Read(CancellationToken ct)
    {
        // A missing file reads as an empty version 1 document.
        if (!File.Exists(FilePath)) return new Document(1, []);
        if (new FileInfo(FilePath).Length > 4L * 1024 * 1024) throw Invalid();
        try
        {
            var document = JsonSerializer.Deserialize<Document>(await File.ReadAllTextAsync(FilePath, ct), Json);
            // Scope must be 64 hex characters, and Id and Revision must be 32-digit "N" GUIDs. Ids
            // must also be unique, compared case-sensitively.
            if (document is null || document.Version != 1 || document.Templates is null || document.Templates.Count > 500
                || document.Templates.Any(template => template is null || template.Scope is null || template.Scope.Length != 64
                    || !template.Scope.All(char.IsAsciiHexDigit)
                    || !Guid.TryParseExact(template.Id, "N", out _)
                    || !Guid.TryParseExact(template.Revision, "N", out _)
                    || string.IsNullOrWhiteSpace(template.Name) || template.Values is null)
                || document.Templates.Select(t => t.Id).Distinct().Count() != document.Templates.Count) throw Invalid();
            // A bad value set raises data_template_size, not the file error.
            foreach (var template in document.Templates) ValidateValues(template.Values);
            return document;
        }
        catch (JsonException) { throw Invalid(); }
    }

    private async Task<T> Locked<T>(Func<Task<T>> action, CancellationToken ct)
    {
        var gate = Gates.GetOrAdd(FilePath, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            FileStream? lease = null;
            // Makes up to 40 attempts that fail and wait 25 ms each, about one second in all. The
            // next IOException propagates and is mapped below.
            for (var attempt = 0; lease is null; attempt++)
                try { lease = new FileStream(FilePath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (attempt < 40) { await Task.Delay(25, ct); }
            // Disposing the lease releases the lock. The lock file itself stays on disk.
            using (lease) return await action();
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            // Only IOException and UnauthorizedAccessException are mapped. ApiException and
            // cancellation pass through unchanged.
            throw new ApiException(422, "data_templates_file",
                "Sprawdź dostęp do pliku szablonów w Dokumentach. Dotychczasowe dane pozostają zachowane.", exc);
        }
        finally { gate.Release(); }
    }
}
