/*
 * Stores AI/RAG settings in a protected local file and turns uploaded documents into text chunks
 * for retrieval. RagSettingsStore serializes settings to JSON and passes the bytes through
 * LocalSecretProtection. Each of its reads and read-modify-writes holds a semaphore shared by all
 * instances that resolve to the same full path. SaveAsync and UpdateAssistant both reread the file
 * first, so omitted secrets and the assistant profiles carry over. RagTextExtractor picks a
 * decoder by extension: pdftotext, DOCX XML, BOM-aware text, or OCR through RagModelClient. Chunks
 * then cuts the resulting pages into overlapping pieces of at most 1800 characters.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Tools;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Rag;

public sealed class RagSettingsStore
{
    /// <summary>
    /// The gate is static and keyed by full path, case-insensitively, so separate store instances
    /// for the same file serialize against each other rather than each locking its own semaphore.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> FileGates = new(StringComparer.OrdinalIgnoreCase);

    public RagSettingsStore(IConfiguration configuration)
    {
        // With no configured path, the file sits under ProductIdentity.LocalPath. The path is made
        // absolute before it is used as a gate key, so relative and absolute spellings share one
        // gate.
        _path = Path.GetFullPath(configuration["RagSettingsPath"] ?? ProductIdentity.LocalPath("rag-settings.dat"));
        _gate = FileGates.GetOrAdd(_path, _ => new SemaphoreSlim(1, 1));
    }
    private readonly SemaphoreSlim _gate;
    private readonly string _path;

    public async Task<RagSettings> ReadAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        // Read is synchronous, so file access and decryption run while the gate is held.
        try { return Read(); } finally { _gate.Release(); }
    }

    private RagSettings Read()
    {
        // A missing file is a first run and yields default settings, not an error.
        if (!File.Exists(_path)) return new();
        try
        {
            // A literal JSON null counts as unreadable. Decryption, parse and I/O failures all
            // become the same 422 response, whose message refers to this Windows user's AI
            // settings.
            return JsonSerializer.Deserialize<RagSettings>(LocalSecretProtection.Unprotect(File.ReadAllBytes(_path))) ?? throw new JsonException();
        }
        catch (Exception e) when (e is CryptographicException or JsonException or IOException)
        {
            throw new ApiException(422, "rag_settings_unreadable", "Nie można odczytać ustawień AI tego użytkownika Windows.");
        }
    }

    public async Task<RagSettings> SaveAsync(RagSettings value, CancellationToken ct)
    {
        // Validation runs before the gate is taken, so invalid input never blocks other callers.
        Validate(value);
        await _gate.WaitAsync(ct);
        try
        {
            var current = Read();
            // Each secret goes through Keep: null keeps the stored value, blank or whitespace
            // clears it, and anything else replaces it. Assistant is always copied from the file,
            // so only UpdateAssistant can change it.
            var saved = value with {
                EmbeddingKey = Keep(value.EmbeddingKey, current.EmbeddingKey),
                Av4Secret = Keep(value.Av4Secret, current.Av4Secret),
                OllamaKey = Keep(value.OllamaKey, current.OllamaKey),
                OpenAiKey = Keep(value.OpenAiKey, current.OpenAiKey),
                OcrKey = Keep(value.OcrKey, current.OcrKey),
                Assistant = current.Assistant };
            await Write(saved, ct);
            return saved.Public();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The delegate runs while the gate is held, so it must not call back into this store.
    /// SemaphoreSlim is not reentrant and the call would wait forever.
    /// </summary>
    internal async Task<AssistantProfiles> UpdateAssistant(Func<AssistantProfiles, AssistantProfiles> update, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var current = Read();
            var updated = update(current.Assistant);
            // The write is skipped when the delegate returns a value equal to the current one
            // under the type's != operator.
            if (updated != current.Assistant) await Write(current with { Assistant = updated }, ct);
            return updated;
        }
        finally { _gate.Release(); }
    }

    private async Task Write(RagSettings value, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        // The temporary file sits beside the target with a unique name, so concurrent processes
        // cannot collide and the overwriting Move stays on one volume. The finally block removes
        // it if the write or move fails.
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, LocalSecretProtection.Protect(JsonSerializer.SerializeToUtf8Bytes(value)), ct);
            File.Move(temporary, _path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public static void Validate(RagSettings s)
    {
        // Ranges are inclusive: Dimensions 64–4096 and ChatContextTokens 4096–65536. Both provider
        // fields accept only "ollama" or "openai". A null OllamaModel or OpenAiModel passes,
        // because the lifted comparison gives false, while a 191-character name fails.
        if (s is null || s.Dimensions is < 64 or > 4096 || s.ChatContextTokens is < 4096 or > 65536 || s.ChatProvider is not ("ollama" or "openai")
            || string.IsNullOrWhiteSpace(s.EmbeddingModel) || s.EmbeddingModel.Length > 190 || string.IsNullOrWhiteSpace(s.EmbeddingRevision) || s.EmbeddingRevision.Length > 190
            || s.OllamaModel?.Length > 190 != false || s.OpenAiModel?.Length > 190 != false
            || s.SourceAiLocalProvider is not ("ollama" or "openai") || s.SourceAiCloudProvider is not ("ollama" or "openai")) throw new ApiException(400, "rag_settings", "Podaj model, rewizję i wymiar embeddingów (64–4096) oraz dostawcę odpowiedzi.");
        // EmbeddingUrl and OllamaUrl are required and must pass Endpoint. OcrUrl is checked only
        // when it is not blank.
        Endpoint(s.EmbeddingUrl); Endpoint(s.OllamaUrl);
        if (!string.IsNullOrWhiteSpace(s.OcrUrl)) Endpoint(s.OcrUrl!);
        // Null secrets are allowed. A secret longer than 4096 characters, or one containing any
        // control character such as a newline, is rejected.
        foreach (var secret in new[] { s.EmbeddingKey, s.Av4Secret, s.OllamaKey, s.OpenAiKey, s.OcrKey })
            if (secret?.Length > 4096 || secret?.Any(char.IsControl) == true) throw new ApiException(400, "rag_secret", "Nieprawidłowy sekret AI.");
    }

    public static Uri Endpoint(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0
            || (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
            throw new ApiException(400, "rag_endpoint", "Adres usługi musi używać HTTPS (lokalnie także HTTP), bez hasła i parametrów w adresie.");
        return uri;
    }

    /// <summary>
    /// Produces a 64-character lowercase hex SHA-256 over the embedding endpoint (trailing slash
    /// trimmed), model, revision, dimensions and three fixed version tags. Changing any of these
    /// gives a new profile. The chunk tag mirrors the 1800/200 sizes used in Chunks.
    /// </summary>
    public static string Profile(RagSettings s)
        => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new[] {
            Endpoint(s.EmbeddingUrl).AbsoluteUri.TrimEnd('/'), s.EmbeddingModel, s.EmbeddingRevision, s.Dimensions.ToString(CultureInfo.InvariantCulture),
            "chunks-1800-200-v1", "query-prefix-v1", "extractor-v2"})))).ToLowerInvariant();

    /// <summary>
    /// Takes the first 16 hex characters of the profile, so each embedding configuration gets its
    /// own vector table name.
    /// </summary>
    public static string VectorTable(RagSettings s) => "g5_rag_vectors_" + Profile(s)[..16];
    internal static void RequireModelConsent(RagSettings settings, string model, bool explicitCloud = false)
    {
        // A model counts as cloud when the caller says so or when its name ends in ":cloud" or
        // "-cloud", compared case-insensitively. The URL plays no part, so a local Ollama address
        // does not exempt it.
        if (!settings.AllowRemoteProcessing && (explicitCloud || model.EndsWith(":cloud", StringComparison.OrdinalIgnoreCase) || model.EndsWith("-cloud", StringComparison.OrdinalIgnoreCase)))
            throw new ApiException(403, "rag_remote_disabled", "Model chmurowy wymaga zgody na przetwarzanie zdalne, także przy lokalnym adresie Ollamy.");
    }
    /// <summary>
    /// For example, Keep(null, "a") is "a", Keep(" ", "a") is null, and Keep("b", "a") is "b".
    /// </summary>
    internal static string? Keep(string? next, string? previous) => next is null ? previous : string.IsNullOrWhiteSpace(next) ? null : next;
}

/// <summary>
/// Converts an uploaded file's bytes into pages of plain text, with text limits of 5,000,000
/// characters, and splits pages into numbered chunks.
/// </summary>
public sealed class RagTextExtractor
{
    public RagTextExtractor(IConfiguration configuration, RagModelClient client) { _configuration = configuration; _client = client; }
    private IConfiguration _configuration;
    private RagModelClient _client;

    public async Task<IReadOnlyList<RagPage>> ExtractAsync(RagSettings settings, string name, byte[] bytes, CancellationToken ct)
    {
        // The extension alone selects the decoder; only the PDF branch also checks the content's
        // header.
        var extension = Path.GetExtension(name).ToLowerInvariant();
        if (bytes.Length == 0) throw new ApiException(422, "rag_empty_file", "Plik jest pusty.");
        if (extension == ".pdf")
        {
            if (!bytes.AsSpan().StartsWith("%PDF-"u8)) throw new ApiException(422, "rag_file_type", "Plik nie zawiera nagłówka PDF.");
            var pages = await Pdf(bytes, ct);
            // The pdftotext result is used only if every page has visible text. A missing tool
            // (null) or any blank page, such as a scanned one, sends the whole file to OCR as a
            // single unnumbered page.
            if (pages is not null && pages.All(p => !string.IsNullOrWhiteSpace(p.Text))) return pages;
            return [new RagPage(null, await _client.OcrAsync(settings, name, bytes, ct))];
        }
        if (extension == ".docx")
        {
            try
            {
                using var archive = new System.IO.Compression.ZipArchive(new MemoryStream(bytes), System.IO.Compression.ZipArchiveMode.Read);
                var entry = archive.GetEntry("word/document.xml");
                // The size check uses the entry's uncompressed length, so an oversized
                // document.xml is refused before it is inflated. This ApiException is not caught
                // by the filter below and passes through unchanged.
                if (entry is null || entry.Length > 5000000) throw new ApiException(422, "rag_docx_size", "Brak tekstu DOCX lub przekroczony limit 5 MB.");
                using var stream = entry.Open();
                // DTDs are prohibited, no resolver is set and the character count is capped, so
                // the XML cannot pull in external content or expand entities without limit.
                using var reader = System.Xml.XmlReader.Create(stream, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 5000000 });
                return [new RagPage(null, ReadDocx(reader, ct))];
            }
            catch (Exception e) when (e is InvalidDataException or System.Xml.XmlException) { throw new ApiException(422, "rag_docx", "Nie można odczytać dokumentu DOCX."); }
        }
        if (extension is ".txt" or ".md" or ".csv" or ".json" or ".xml")
        {
            if (bytes.Length > MaximumText) throw new ApiException(422, "rag_text_size", "Tekst przekracza limit 5 MB.");
            try
            {
                // FF FE selects UTF-16 little-endian and FE FF selects big-endian, both with the
                // BOM bytes skipped. Anything else is decoded as strict UTF-8 with a leading BOM
                // character trimmed, and invalid bytes throw.
                string text = bytes.AsSpan().StartsWith(new byte[] { 0xFF, 0xFE }) ? new System.Text.UnicodeEncoding(false, true, true).GetString(bytes, 2, bytes.Length - 2)
                            : bytes.AsSpan().StartsWith(new byte[] { 0xFE, 0xFF }) ? new System.Text.UnicodeEncoding(true, true, true).GetString(bytes, 2, bytes.Length - 2)
                            : new System.Text.UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
                // UTF-16 text without a BOM usually decodes as valid UTF-8 full of NULs ("A"
                // becomes "A\0"). Treating NUL as a decode failure reports it as an encoding
                // error.
                if (text.Contains('\0')) throw new System.Text.DecoderFallbackException();
                return [new RagPage(null, Nonempty(text))];
            }
            catch (System.Text.DecoderFallbackException) { throw new ApiException(422, "rag_text_encoding", "Tekst wymaga UTF-8 albo UTF-16 z oznaczeniem BOM."); }
        }
        if (extension is ".png" or ".jpg" or ".jpeg" or ".tif" or ".tiff" or ".bmp")
            return [new RagPage(null, await _client.OcrAsync(settings, name, bytes, ct))];
        throw new ApiException(422, "rag_file_unsupported", "Prototyp obsługuje PDF, DOCX, TXT, MD, CSV, JSON, XML i obrazy przez OCR.");
    }

    private const int MaximumText = 5000000;

    private static string Nonempty(string text)
        => string.IsNullOrWhiteSpace(text) || text.Length > MaximumText ? throw new ApiException(422, "rag_no_text", "Dokument nie zawiera tekstu lub przekracza limit 5 MB.") : text;

    private static string ReadDocx(System.Xml.XmlReader reader, CancellationToken ct)
    {
        var output = new System.Text.StringBuilder();
        // Holds the depth of the w:t element currently open, or -1 when outside one. Only text
        // nodes seen while it is set are kept.
        int ignored = -1;
        while (reader.Read())
        {
            ct.ThrowIfCancellationRequested();
            if (reader.Depth > 128) throw new ApiException(422, "rag_docx_depth", "DOCX zawiera zbyt głęboko zagnieżdżony XML.");
            if (reader.NodeType == System.Xml.XmlNodeType.Element && reader.NamespaceURI == "http://schemas.openxmlformats.org/wordprocessingml/2006/main")
            {
                // A paragraph start adds a newline only if the output does not already end with
                // one, so empty paragraphs do not stack blank lines. An empty w:t has no end
                // element, so it leaves the marker at -1.
                if (reader.LocalName == "p") { if (output.Length > 0 && output[^1] != '\n') Append("\n"); }
                else if (reader.LocalName == "t") ignored = reader.IsEmptyElement ? -1 : reader.Depth;
                else if (reader.LocalName is "br" or "cr") Append("\n");
                else if (reader.LocalName == "tab") Append("\t");
            }
            else if (reader.NodeType == System.Xml.XmlNodeType.EndElement && reader.Depth == ignored) ignored = -1;
            else if (ignored >= 0 && reader.NodeType is System.Xml.XmlNodeType.Text or System.Xml.XmlNodeType.CDATA or System.Xml.XmlNodeType.SignificantWhitespace or System.Xml.XmlNodeType.Whitespace) Append(reader.Value);
        }
        return Nonempty(output.ToString());

        void Append(string text)
        {
            // The limit is checked before appending, so output never exceeds MaximumText
            // characters.
            if (output.Length + text.Length > MaximumText)
                throw new ApiException(422, "rag_docx_size", "Tekst DOCX przekracza limit 5 MB.");
            output.Append(text);
        }
    }

    private async Task<IReadOnlyList<RagPage>?> Pdf(byte[] bytes, CancellationToken ct)
    {
        // A configured tool path wins. Otherwise the first existing candidate is used, and null
        // tells ExtractAsync to fall back to OCR.
        var path = _configuration["Rag:PdfToTextPath"];
        if (string.IsNullOrEmpty(path)) path = new[] {
            @"C:\Program Files\Git\mingw64\bin\pdftotext.exe", @"C:\Program Files\poppler\Library\bin\pdftotext.exe", "/usr/bin/pdftotext"
        }.FirstOrDefault(File.Exists);
        if (path is null || !File.Exists(path)) return null;
        var temporary = Path.Combine(Path.GetTempPath(), "meteoryt-rag-" + Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            await File.WriteAllBytesAsync(temporary, bytes, ct);
            var start = new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = System.Text.Encoding.UTF8 };
            // The trailing "-" sends text to standard output, where it is read directly.
            foreach (var argument in new[] { "-enc", "UTF-8", "-layout", temporary, "-" }) start.ArgumentList.Add(argument);
            using var process = System.Diagnostics.Process.Start(start) ?? throw new ApiException(422, "rag_pdf_tool", "Nie można uruchomić odczytu PDF.");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            try
            {
                // Stdout and stderr are drained concurrently while waiting for exit, so neither
                // pipe can fill and stall the tool. The linked token stops all three after 30
                // seconds or when the caller cancels.
                var read = ReadBounded(process.StandardOutput, MaximumText, timeout.Token);
                var error = ReadBounded(process.StandardError, 32_000, timeout.Token);
                await Task.WhenAll(read, error, process.WaitForExitAsync(timeout.Token));
                if (process.ExitCode != 0) throw new ApiException(422, "rag_pdf_read", "Nie można odczytać PDF. Plik może być uszkodzony lub zaszyfrowany.");
                // pdftotext ends each page with a form feed. The empty piece after the last one is
                // dropped, and pages are numbered from 1.
                var pages = (await read).Split('\f').ToList();
                if (pages.Count > 1 && string.IsNullOrWhiteSpace(pages[^1])) pages.RemoveAt(pages.Count - 1);
                return pages.Select((text, i) => new RagPage(i + 1, text)).ToArray();
            }
            finally { if (!process.HasExited) process.Kill(true); }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new ApiException(422, "rag_pdf_timeout", "Przekroczono czas odczytu PDF."); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private static async Task<string> ReadBounded(System.IO.StreamReader reader, int maximum, CancellationToken ct)
    {
        var result = new System.Text.StringBuilder();
        var buffer = new char[4096];
        while (await reader.ReadAsync(buffer, ct) is var read and > 0)
        {
            // Fails as soon as the accumulated text would pass the limit, so an oversized stream
            // is never buffered in full.
            if (result.Length + read > maximum) throw new ApiException(422, "rag_text_size", "Przekroczony limit tekstu dokumentu.");
            result.Append(buffer, 0, read);
        }
        return result.ToString();
    }

    public static IReadOnlyList<RagChunk> Chunks(IReadOnlyList<RagPage> pages)
    {
        var chunks = new List<RagChunk>();
        foreach (var page in pages)
        {
            var text = page.Text.Replace("\r\n", "\n").Trim();
            // For example, 4000 characters with no newlines give chunks [0,1800), [1600,3400) and
            // [3200,4000), each overlapping the previous one by 200 characters.
            for (var start = 0; start < text.Length;)
            {
                var end = Math.Min(start + 1800, text.Length);
                // Steps back one character so a surrogate pair is not split at the cut.
                if (end < text.Length && char.IsHighSurrogate(text[end - 1])) end--;
                // Searches for the last newline in [start, end-1]. It is used only if it lies more
                // than 1000 characters past start, so a newline at 1500 ends the first chunk at
                // 1501 and the next chunk starts at 1301.
                if (end < text.Length) { var cut = text.LastIndexOf('\n', end - 1, end - start); if (cut > start + 1000) end = cut + 1; }
                var body = text[start..end].Trim();
                // Chunk indexes are global across all pages, while the page number comes from the
                // source page.
                if (body.Length > 0) chunks.Add(new RagChunk(chunks.Count, page.Number, body));
                // The check runs after each add, so the 5001st chunk triggers the error.
                if (chunks.Count > 5000) throw new ApiException(422, "rag_chunk_limit", "Dokument przekracza limit 5000 fragmentów prototypu.");
                if (end == text.Length) break;
                start = end - 200;
                // If the overlap start lands on a low surrogate, it moves back so the pair stays
                // together.
                if (start > 0 && char.IsLowSurrogate(text[start])) start--;
            }
        }
        return chunks.Count is 0
            ? throw new ApiException(422, "rag_no_text", "Dokument nie zawiera tekstu.")
            : chunks;
    }
}
