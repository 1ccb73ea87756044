/*
 * Holds configuration for embedding, chat and OCR services, plus two records describing a
 * processing run and a storage table's sizes. The settings record carries endpoints, model names,
 * limits, feature flags and optional keys. Public() turns a full settings object into a copy that
 * reports only whether each key is present.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RalroRen.Web.Attachments;

namespace RalroRen.Web.Rag;

public sealed record RagSettings
{
    public string EmbeddingUrl { get; init; } = "https://embeddings.example/ollama";
    public string EmbeddingModel { get; init; } = "qwen3-embedding:4b";
    public string EmbeddingRevision { get; init; } = "qwen3-4b-q4_k_m-prototype-1";
    public int Dimensions { get; init; } = 2560;
    public string? EmbeddingKey { get; init; }
    public string? Av4Secret { get; init; }
    public string ChatProvider { get; init; } = "ollama";
    public int ChatContextTokens { get; init; } = 8192;
    public string OllamaUrl { get; init; } = "http://127.0.0.1:11434";
    public string OllamaModel { get; init; } = "";
    public string? OllamaKey { get; init; }
    public string OpenAiModel { get; init; } = "";
    public string? OpenAiKey { get; init; }
    public string OcrUrl { get; init; } = "";
    public string? OcrKey { get; init; }
    public bool AllowRemoteProcessing { get; init; }
    public bool UseSharedSourceAi { get; init; } = false;
    public string SourceAiLocalProvider { get; init; } = "ollama";
    public string SourceAiCloudProvider { get; init; } = "ollama";
    public AssistantProfiles Assistant { get; init; } = new();
    /// <summary>
    /// These flags default to false; Public() fills them from whether the matching key is
    /// non-empty, so callers can see which keys exist without seeing their values.
    /// </summary>
    public bool HasEmbeddingKey { get; init; }
    public bool HasAv4Secret { get; init; }
    public bool HasOllamaKey { get; init; }
    public bool HasOpenAiKey { get; init; }
    public bool HasOcrKey { get; init; }
    /// <summary>
    /// Replaces the record's generated ToString, which would otherwise print every property, keys
    /// included.
    /// </summary>
    public override string ToString() => "RagSettings { secrets hidden }";
    /// <summary>
    /// In the with-expression, each flag reads the key from the original object, so nulling the
    /// keys in the copy doesn't affect the flags. An empty key counts as absent, like null.
    /// Assistant is reset to a new default instance.
    /// </summary>
    public RagSettings Public() => this with
    {
        HasEmbeddingKey = !string.IsNullOrEmpty(EmbeddingKey),
        HasAv4Secret = !string.IsNullOrEmpty(Av4Secret),
        HasOllamaKey = !string.IsNullOrEmpty(OllamaKey),
        HasOpenAiKey = !string.IsNullOrEmpty(OpenAiKey),
        HasOcrKey = !string.IsNullOrEmpty(OcrKey),
        EmbeddingKey = null,
        Av4Secret = null,
        OllamaKey = null,
        OpenAiKey = null,
        OcrKey = null,
        Assistant = new()
    };
}
/// <summary>
/// AttachmentIds is optional and defaults to null when a caller omits it.
/// </summary>
public sealed record RagStoredRun(
    string Id,
    string Profile,
    AttachmentTarget Target,
    bool AllRecords,
    bool Rebuild,
    RagJob Job,
    IReadOnlyDictionary<string, string> Processed,
    IReadOnlyList<string>? AttachmentIds = null);
public sealed record RagStorageTable(string Name, long DataBytes, long IndexBytes, long EstimatedRows);
