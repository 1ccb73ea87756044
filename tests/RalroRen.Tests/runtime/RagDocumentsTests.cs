using System.IO.Compression;
using System.Text;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;
using RalroRen.Web.Rag;

namespace RalroRen.Tests.Runtime;

// The assistant indexes attachments: text is read out of the file, cut into overlapping chunks
// for the embeddings, under AI settings whose keys stay stored until the user clears them.
public sealed class RagDocumentsTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary root, so settings files from parallel tests never
    /// collide; Dispose removes it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"rag-{Guid.NewGuid():N}");
    private readonly IConfiguration _configuration;

    /// <summary>
    /// The settings store reads its file path from configuration, so pointing RagSettingsPath under
    /// the root keeps every write inside the temporary folder.
    /// </summary>
    public RagDocumentsTests() => _configuration = new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?> { ["RagSettingsPath"] = Path.Combine(_root, "rag.dat") }).Build();

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    private async Task<IReadOnlyList<RagPage>> Extract(string name, byte[] bytes)
    {
        using var client = new RagModelClient();
        return await new RagTextExtractor(_configuration, client).ExtractAsync(new RagSettings(), name, bytes, default);
    }

    [Fact]
    public async Task ReadsTheRunTextOfADocxWithParagraphsTabsAndBreaks()
    {
        using var file = new MemoryStream();
        using (var archive = new ZipArchive(file, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(archive.CreateEntry("word/document.xml").Open()))
            writer.Write("""
                <w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body>
                <w:p><w:r><w:t>Umowa</w:t><w:tab/><w:t>nr 5</w:t></w:r></w:p>
                <w:p><w:r><w:instrText>PAGE</w:instrText><w:t xml:space="preserve">Strona </w:t><w:br/><w:t>druga</w:t></w:r></w:p>
                </w:body></w:document>
                """);

        var page = Assert.Single(await Extract("umowa.docx", file.ToArray()));

        // instrText is field code, not visible text, so it is skipped. A tab becomes \t, and a
        // paragraph end or w:br becomes \n. xml:space="preserve" keeps the trailing space of
        // "Strona ". A docx yields one page with no number.
        Assert.Equal(((int?)null, "Umowa\tnr 5\nStrona \ndruga"), (page.Number, page.Text));
    }

    [Fact]
    public async Task RefusesTextThatIsNotUtf8()
    {
        // Polish letters in Latin-1 are not valid UTF-8, so extraction refuses the file rather
        // than guessing an encoding.
        var error = await Assert.ThrowsAsync<ApiException>(() => Extract("notatka.txt", Encoding.Latin1.GetBytes("Zażółć")));

        Assert.Equal("rag_text_encoding", error.Code);
    }

    [Fact]
    public void ChunksEndAtALineBreakOverlapAndNumberAcrossPages()
    {
        // The page is 1499 a's, a CRLF, then 1500 b's. The first chunk stops at the line break.
        // The second starts 200 characters back: 199 a's plus the break, now normalised to a
        // single \n.
        var first = new string('a', 1499) + "\r\n" + new string('b', 1500);

        var chunks = RagTextExtractor.Chunks([new RagPage(1, first), new RagPage(2, "  koniec  ")]);

        Assert.Equal(3, chunks.Count);
        Assert.Equal((0, 1, new string('a', 1499)), (chunks[0].Ordinal, chunks[0].Page, chunks[0].Content));
        Assert.Equal(new string('a', 199) + "\n" + new string('b', 1500), chunks[1].Content);
        // Ordinals keep counting across pages, and page text is trimmed.
        Assert.Equal((2, 2, "koniec"), (chunks[2].Ordinal, chunks[2].Page, chunks[2].Content));
    }

    [Fact]
    public async Task SettingsKeepAnUnsentKeyAndClearABlankOne()
    {
        var store = new RagSettingsStore(_configuration);
        await store.SaveAsync(new RagSettings { OpenAiKey = "sk-1", OcrKey = "ocr-1" }, default);

        // A null key keeps the stored one, while a blank key clears it. The returned settings
        // never carry the key itself, only the HasOpenAiKey and HasOcrKey flags.
        var shown = await store.SaveAsync(new RagSettings { OpenAiKey = null, OcrKey = " ", Dimensions = 1024 }, default);

        var stored = await new RagSettingsStore(_configuration).ReadAsync();
        Assert.Equal(("sk-1", (string?)null, 1024), (stored.OpenAiKey, stored.OcrKey, stored.Dimensions));
        Assert.Equal(((string?)null, true, false), (shown.OpenAiKey, shown.HasOpenAiKey, shown.HasOcrKey));
    }
}
