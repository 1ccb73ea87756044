/*
 * Stores a copy label and footer note for invoice HTML as a small JSON file and adds them to
 * rendered invoices. The path comes from the ToolsSettingsPath setting or a default local path,
 * resolved once per instance. GetAsync and SaveAsync share one semaphore, so reads and writes
 * through the same instance never overlap, and both run Validate so that stored and submitted
 * values obey the same limits.
 */
using System.Text;
using System.Text.Json;
using RalroRen.Web.Database;

namespace RalroRen.Web.Tools;

/// <summary>
/// Unknown JSON properties in a request body fail deserialization instead of being ignored.
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record InvoiceTemplateRequest(string CopyLabel, string FooterNote);

public sealed record InvoiceTemplateSettingsValue(string CopyLabel, string FooterNote, DateTimeOffset? UpdatedAt, string Format = "G5 invoice HTML");

public sealed class InvoiceTemplateSettings
{
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _path;

    public InvoiceTemplateSettings(IConfiguration configuration) =>
        _path = Path.GetFullPath(configuration["ToolsSettingsPath"] ??
                                 ProductIdentity.LocalPath("invoice-template.json"));

    public async Task<InvoiceTemplateSettingsValue> GetAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // A missing file is not an error: callers get empty texts and a null UpdatedAt.
            if (!File.Exists(_path))
            {
                return new InvoiceTemplateSettingsValue(
                    string.Empty, string.Empty, null, "G5 invoice HTML");
            }

            // Files over 8192 bytes are rejected before their text is read.
            if (new FileInfo(_path).Length > 8192)
            {
                throw InvalidStored();
            }

            var stored = JsonSerializer.Deserialize<InvoiceTemplateSettingsValue>(
                await File.ReadAllTextAsync(_path, Encoding.UTF8, ct),
                JsonOptions) ?? throw InvalidStored();
            // A stored value that breaks the limits surfaces as the 400 invalid_template_settings
            // error, because the catch below does not match ApiException.
            Validate(new InvoiceTemplateRequest(stored.CopyLabel, stored.FooterNote));
            // Format is set to the fixed label whatever the file contains.
            return stored with { Format = "G5 invoice HTML" };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            throw InvalidStored();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<InvoiceTemplateSettingsValue> SaveAsync(InvoiceTemplateRequest request, CancellationToken ct)
    {
        // Limits apply to the untrimmed text, so a label of 80 characters plus surrounding spaces
        // is rejected even though it would fit after Trim.
        Validate(request);
        var saved = new InvoiceTemplateSettingsValue(
            request.CopyLabel.Trim(),
            request.FooterNote.Trim(),
            DateTimeOffset.UtcNow,
            "G5 invoice HTML");
        await _gate.WaitAsync(ct);
        string? pending = null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Each save writes to its own uniquely named file beside the target, and the move then
            // replaces the target with a finished document rather than writing into it.
            pending = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllTextAsync(pending, JsonSerializer.Serialize(saved, JsonOptions),
                new UTF8Encoding(false), ct);
            // This is the last cancellation point, because once the move runs the new settings are
            // in effect.
            ct.ThrowIfCancellationRequested();
            File.Move(pending, _path, overwrite: true);
            return saved;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new ApiException(422, "template_settings_write",
                "Nie udało się zapisać lokalnego szablonu. Sprawdź dostęp do folderu ustawień.");
        }
        finally
        {
            // After a successful move the temporary name no longer exists. After a failure this
            // removes the leftover, and delete errors are ignored so they cannot replace the
            // original exception or skip Release.
            try { if (pending != null) { File.Delete(pending); } }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            _gate.Release();
        }
    }

    public static string Apply(string html, InvoiceTemplateSettingsValue settings)
    {
        var layers = new StringBuilder();
        if (settings.CopyLabel.Length > 0)
        {
            layers.Append("<p class=\"invoice-custom-label\">")
                .Append(System.Net.WebUtility.HtmlEncode(settings.CopyLabel)).Append("</p>");
        }

        if (settings.FooterNote.Length > 0)
        {
            layers.Append("<p class=\"invoice-custom-note\">")
                .Append(System.Net.WebUtility.HtmlEncode(settings.FooterNote)).Append("</p>");
        }

        // With nothing to add, the HTML is returned untouched. Otherwise the paragraphs go before
        // every </main>: the label A&B yields <p class="invoice-custom-label">A&amp;B</p></main>.
        // HTML without </main> comes back unchanged.
        return layers.Length == 0
            ? html
            : html.Replace("</main>", layers + "</main>", StringComparison.Ordinal);
    }

    private static void Validate(InvoiceTemplateRequest? request)
    {
        // The null checks cover JSON that supplies null for the strings. The footer may contain
        // line breaks and tabs, but the label may contain no control characters at all.
        if (request == null || request.CopyLabel == null || request.FooterNote == null ||
            request.CopyLabel.Length > 80 || request.FooterNote.Length > 1000 ||
            request.CopyLabel.Any(char.IsControl) ||
            request.FooterNote.Any(c => char.IsControl(c) && c is not '\n' and not '\r' and not '\t'))
        {
            throw new ApiException(400, "invalid_template_settings",
                "Opis kopii może mieć 80 znaków, a stopka 1000 znaków.");
        }
    }

    private static ApiException InvalidStored() => new(422, "template_settings_read",
        "Nie udało się odczytać lokalnego szablonu. Popraw plik ustawień lub zapisz nowy szablon.");
}
