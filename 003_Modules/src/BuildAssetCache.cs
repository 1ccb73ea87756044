using RalroRen.Web.Modules;

/// <summary>
/// Remembers, for one packing run, the ciphertext written for each source content, so identical
/// sources are stored with identical ciphertext and encrypted (and re-checked) only once. Pack
/// wipes the buffers it is given and gets back, so the cache keeps and hands out copies.
/// </summary>
internal sealed class BuildAssetCache
{
    private readonly Dictionary<string, byte[]> _ciphertexts = new(StringComparer.Ordinal);

    private static string Key(ReadOnlySpan<byte> plain, ModuleAssetKind kind) => $"{(byte)kind}:{Program.Sha256(plain)}";

    /// <summary>The ciphertext written earlier for this content and kind, or null. Resources are not cached.</summary>
    internal byte[]? Read(byte[] plain, ModuleAssetKind? kind) =>
        kind is not null && _ciphertexts.TryGetValue(Key(plain, kind.Value), out var encrypted) ? encrypted.ToArray() : null;

    internal void Write(string destination, byte[] plain, ModuleAssetKind? kind, byte[] encrypted)
    {
        File.WriteAllBytes(destination, encrypted);
        if (kind is not null) _ciphertexts.TryAdd(Key(plain, kind.Value), encrypted.ToArray());
    }
}
