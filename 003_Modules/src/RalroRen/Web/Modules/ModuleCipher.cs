/*
 * Encrypts and decrypts module asset bytes with AES under one fixed key, while ModuleFiles reads
 * .pas and .xml assets from disk and prefers their encrypted .mts and .mtl siblings. Each
 * ciphertext is an 8-byte nonce followed by a body as long as the plaintext. Bodies shorter than
 * one block use byte feedback, and longer ones use CBC with the last two blocks stolen.
 * Registration calls fill shared root and manifest tables under one lock and bump a revision
 * counter. Reads check those tables, so registration has to happen before reads for the protection
 * and digest checks to apply. Intermediate buffers are zeroed after use.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace RalroRen.Web.Modules;

public static partial class ModuleCipher
{
    /// <summary>
    /// The single key behind every public Encrypt and Decrypt call, whatever the kind; CreateAes
    /// rejects it unless it is exactly BlockSize bytes.
    /// </summary>
    private static readonly byte[] LegacyKey = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAA==");
    /// <summary>
    /// The AES block length, and also the only key length CreateAes accepts, so the cipher is
    /// AES-128.
    /// </summary>
    private const int BlockSize = 16;
    /// <summary>
    /// The nonce is stored at the front of the ciphertext and copied into the first 8 bytes of an
    /// otherwise zeroed IV.
    /// </summary>
    private const int NonceSize = 8;

    public static string CodecId => "meteoryt-lockbox3-aes128-cbc-cts";

    /// <summary>
    /// A fresh random nonce per call makes equal plaintexts encrypt differently; kind only gates
    /// the call and changes neither key nor algorithm.
    /// </summary>
    public static byte[] Encrypt(ReadOnlySpan<byte> plain, ModuleAssetKind kind)
    {
        ValidateKind(kind);
        Span<byte> nonce = stackalloc byte[NonceSize];
        RandomNumberGenerator.Fill(nonce);
        return EncryptWithNonce(plain, kind, nonce);
    }

    /// <summary>
    /// A deterministic variant that takes the caller's nonce; kind is validated again because this
    /// entry point can be called directly.
    /// </summary>
    internal static byte[] EncryptWithNonce(ReadOnlySpan<byte> plain, ModuleAssetKind kind,
        ReadOnlySpan<byte> nonce)
    {
        ValidateKind(kind);
        return EncryptWithKey(plain, LegacyKey, nonce);
    }

    /// <summary>
    /// The nonce length is checked before the empty case, so a bad nonce throws even for empty
    /// input; empty input yields an empty array with no nonce, which DecryptWithKey maps back to
    /// empty.
    /// </summary>
    internal static byte[] EncryptWithKey(ReadOnlySpan<byte> plain, ReadOnlySpan<byte> key,
        ReadOnlySpan<byte> nonce)
    {
        if (nonce.Length != NonceSize)
            throw InvalidFormat();
        if (plain.IsEmpty)
            return [];
        var cipher = new byte[plain.Length + NonceSize];
        nonce.CopyTo(cipher);

        Span<byte> iv = stackalloc byte[BlockSize];
        iv.Clear();
        nonce.CopyTo(iv);
        using var aes = CreateAes(key);

        // Under one block neither CBC nor stealing applies, so bytes go through feedback one at a
        // time, e.g. 5 plain bytes give 13 output bytes.
        if (plain.Length < BlockSize)
        {
            TransformShort(aes, plain, cipher.AsSpan(NonceSize), iv, true);
            return cipher;
        }

        // For 40 bytes, tail is 8 and fullLength is 16: one CBC block, then stealing over the last
        // 24. For 32 bytes the whole input is CBC. For 20 bytes fullLength is 0 and stealing
        // covers everything.
        int tail = plain.Length % BlockSize;
        int fullLength = tail == 0 ? plain.Length : plain.Length - tail - BlockSize;
        if (fullLength > 0)
        {
            aes.EncryptCbc(plain[..fullLength], iv, cipher.AsSpan(NonceSize, fullLength),
                PaddingMode.None);
            // The last CBC ciphertext block becomes the chaining value for the stolen pair.
            cipher.AsSpan(NonceSize + fullLength - BlockSize, BlockSize).CopyTo(iv);
        }
        if (tail == 0)
            return cipher;

        Span<byte> block = stackalloc byte[BlockSize];
        Span<byte> encrypted = stackalloc byte[BlockSize];
        try
        {
            // This encrypts the second-to-last plaintext block as ordinary CBC would.
            Xor(plain.Slice(fullLength, BlockSize), iv, block);
            aes.EncryptEcb(block, encrypted, PaddingMode.None);
            // The short final plaintext is padded with the trailing bytes of that encrypted block,
            // which are the stolen bytes.
            plain[(fullLength + BlockSize)..].CopyTo(block);
            encrypted[tail..].CopyTo(block[tail..]);
            // Both final blocks are chained to the same iv, and DecryptWithKey undoes both with
            // that iv.
            Xor(block, iv, block);
            // The padded block's ciphertext takes the earlier full slot, and only the first tail
            // bytes of the other block are written last, so the body length equals the plaintext
            // length.
            aes.EncryptEcb(block, cipher.AsSpan(NonceSize + fullLength, BlockSize), PaddingMode.None);
            encrypted[..tail].CopyTo(cipher.AsSpan(NonceSize + fullLength + BlockSize));
            return cipher;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(block);
            CryptographicOperations.ZeroMemory(encrypted);
        }
    }

    public static byte[] Decrypt(ReadOnlySpan<byte> cipher, ModuleAssetKind kind,
        int maxPlainBytes = 50_000_000)
    {
        ValidateKind(kind);
        return DecryptWithKey(cipher, LegacyKey, maxPlainBytes);
    }

    /// <summary>
    /// Reverses EncryptWithKey: the nonce is read from the front, then the body is undone the way
    /// it was made (byte feedback under one block, CBC, and the stolen last two blocks).
    /// </summary>
    internal static byte[] DecryptWithKey(ReadOnlySpan<byte> cipher, ReadOnlySpan<byte> key,
        int maxPlainBytes)
    {
        // This mirrors EncryptWithKey, which emits nothing at all for empty plaintext.
        if (cipher.IsEmpty)
            return [];
        // One to eight bytes is a nonce with no body, which no encryption produces.
        if (cipher.Length <= NonceSize)
            throw InvalidFormat();
        // The body length equals the plaintext length, so the limit is enforced before any
        // allocation.
        if (cipher.Length - NonceSize > maxPlainBytes)
            throw new ModuleAssetLimitException(maxPlainBytes);
        var body = cipher[NonceSize..];
        var plain = new byte[body.Length];

        Span<byte> iv = stackalloc byte[BlockSize];
        iv.Clear();
        cipher[..NonceSize].CopyTo(iv);
        using var aes = CreateAes(key);

        if (body.Length < BlockSize)
        {
            TransformShort(aes, body, plain, iv, false);
            return plain;
        }

        int tail = body.Length % BlockSize;
        int fullLength = tail == 0 ? body.Length : body.Length - tail - BlockSize;
        if (fullLength > 0)
        {
            aes.DecryptCbc(body[..fullLength], iv, plain.AsSpan(0, fullLength), PaddingMode.None);
            // The chaining value is the last CBC ciphertext block, taken from the input rather
            // than the output.
            body.Slice(fullLength - BlockSize, BlockSize).CopyTo(iv);
        }
        if (tail == 0)
            return plain;

        Span<byte> block = stackalloc byte[BlockSize];
        Span<byte> encrypted = stackalloc byte[BlockSize];
        try
        {
            // The last full block holds the short tail and the stolen end of the block before it.
            aes.DecryptEcb(body.Slice(fullLength, BlockSize), block, PaddingMode.None);
            // After this XOR, block holds the plaintext tail followed by the stolen bytes.
            Xor(block, iv, block);
            block[..tail].CopyTo(plain.AsSpan(fullLength + BlockSize));
            // This rebuilds the full encrypted second-to-last block from the short trailing
            // ciphertext and the recovered stolen bytes.
            body[(fullLength + BlockSize)..].CopyTo(encrypted);
            block[tail..].CopyTo(encrypted[tail..]);
            aes.DecryptEcb(encrypted, block, PaddingMode.None);
            Xor(block, iv, plain.AsSpan(fullLength, BlockSize));
            return plain;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(block);
            CryptographicOperations.ZeroMemory(encrypted);
        }
    }

    /// <summary>
    /// One-shot EncryptCbc, DecryptCbc and the ECB calls name their own mode and padding, so the
    /// Aes defaults do not matter; the caller disposes the instance.
    /// </summary>
    private static Aes CreateAes(ReadOnlySpan<byte> key)
    {
        if (key.Length != BlockSize)
            throw InvalidFormat();
        var aes = Aes.Create();
        aes.Key = key.ToArray();
        return aes;
    }

    /// <summary>
    /// This is 8-bit cipher feedback: each byte encrypts the 16-byte register and XORs in the first
    /// keystream byte, then the register shifts left one byte. The ciphertext byte is appended to
    /// the register, which is output when encrypting and input when decrypting, so one routine
    /// serves both directions. It mutates the caller's iv.
    /// </summary>
    private static void TransformShort(Aes aes, ReadOnlySpan<byte> input, Span<byte> output,
        Span<byte> iv, bool encrypting)
    {
        Span<byte> keystream = stackalloc byte[BlockSize];
        try
        {
            for (int i = 0; i < input.Length; i++)
            {
                aes.EncryptEcb(iv, keystream, PaddingMode.None);
                output[i] = (byte)(input[i] ^ keystream[0]);
                iv[1..].CopyTo(iv);
                iv[^1] = encrypting ? output[i] : input[i];
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(keystream);
        }
    }

    /// <summary>
    /// The length comes from left; right and destination must be at least as long, and destination
    /// may be left itself for in-place use.
    /// </summary>
    private static void Xor(ReadOnlySpan<byte> left, ReadOnlySpan<byte> right, Span<byte> destination)
    {
        for (int i = 0; i < left.Length; i++)
            destination[i] = (byte)(left[i] ^ right[i]);
    }

    /// <summary>
    /// Only Pascal and Xml pass; any other value, including undefined casts, throws.
    /// </summary>
    private static void ValidateKind(ModuleAssetKind kind)
    {
        if (kind is not ModuleAssetKind.Pascal and not ModuleAssetKind.Xml)
            throw InvalidFormat();
    }

    private static InvalidDataException InvalidFormat() =>
        new("Nieprawidłowy format zaszyfrowanego zasobu modułu.");
}

/// <summary>
/// Carries the plaintext limit that was exceeded, even when the file-size check used the larger
/// encrypted allowance.
/// </summary>
public sealed class ModuleAssetLimitException(int limit) : IOException("Zasób modułu przekracza dozwolony rozmiar.")
{
    public int Limit { get; } = limit;
}

public static class ModuleFiles
{
    /// <summary>
    /// Guards all three collections; reads and registrations take it.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Full directory paths ending in a separator, under which .pas and .xml must be read from
    /// their encrypted form.
    /// </summary>
    private static readonly HashSet<string> ProtectedRoots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Roots of a registered manifest, under which every file read must be listed in PackageFiles.
    /// </summary>
    private static readonly HashSet<string> PackageRoots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This is keyed by the full path resolved from the manifest, and a later registration
    /// overwrites an entry for the same path.
    /// </summary>
    private static readonly Dictionary<string, ModulePackageFile> PackageFiles = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Incremented on every registration and read atomically through Interlocked.
    /// </summary>
    private static long _sourcePolicyRevision;

    internal static long SourcePolicyRevision => Interlocked.Read(ref _sourcePolicyRevision);

    public static void RequireEncryptedPackage(string manifestPath, IEnumerable<string> roots,
        string applicationVersion)
    {
        var package = ModuleManifest.Load(manifestPath);
        if (package.ApplicationVersion != applicationVersion)
            throw new InvalidDataException("Wersja pakietu modułów nie odpowiada wersji programu.");
        string directory = Path.GetDirectoryName(Path.GetFullPath(manifestPath))!;
        var entries = package.Files
            .Select(file => (Path: ModuleManifest.Resolve(directory, file.Path), File: file))
            .ToArray();
        // The trailing separator keeps a root such as C:\mods from matching C:\mods2\a.xml.
        var normalized = roots.Where(r => !string.IsNullOrWhiteSpace(r)).Select(r =>
            Path.GetFullPath(r).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).ToArray();
        foreach (string root in normalized)
            ModuleXmlIncludes.RegisterRoot(root);
        // An empty root list, or any manifest entry outside every root, rejects the whole package
        // before any shared state changes.
        if (normalized.Length == 0 || entries.Any(entry => !normalized.Any(
            root => entry.Path.StartsWith(root, StringComparison.OrdinalIgnoreCase))))
            throw new InvalidDataException("Manifest nie odpowiada katalogom modułów programu.");
        lock (Gate)
        {
            foreach (string root in normalized)
            {
                ProtectedRoots.Add(root);
                PackageRoots.Add(root);
            }
            foreach (var entry in entries)
                PackageFiles[entry.Path] = entry.File;
            Interlocked.Increment(ref _sourcePolicyRevision);
        }
    }

    /// <summary>
    /// These roots are protected but not package roots, so files there must be encrypted but need
    /// not appear in a manifest.
    /// </summary>
    public static void RequireEncryptedRoots(IEnumerable<string> roots)
    {
        var normalized = roots.Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(Path.GetFullPath).ToArray();
        foreach (string root in normalized)
            ModuleXmlIncludes.RegisterRoot(root);
        lock (Gate)
        {
            foreach (string root in normalized)
                ProtectedRoots.Add(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) +
                    Path.DirectorySeparatorChar);
            Interlocked.Increment(ref _sourcePolicyRevision);
        }
    }

    private static bool Protected(string path)
    {
        string full = Path.GetFullPath(path);
        lock (Gate)
            return ProtectedRoots.Any(root => full.StartsWith(root, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The extension match is case-insensitive; other extensions return null, so they are never
    /// read encrypted and never rejected as unprotected.
    /// </summary>
    private static string? CipherPath(string logicalPath) => Path.GetExtension(logicalPath).ToLowerInvariant() switch
    {
        ".pas" => Path.ChangeExtension(logicalPath, ".mts"),
        ".xml" => Path.ChangeExtension(logicalPath, ".mtl"),
        _ => null,
    };

    public static bool Exists(string logicalPath)
    {
        string? cipher = CipherPath(logicalPath);
        // Because && binds tighter than ||, this is true when either the encrypted or the plain
        // file exists.
        return cipher is not null && File.Exists(cipher) || File.Exists(logicalPath);
    }

    public static byte[] ReadBytes(string logicalPath,
        int maxPlainBytes = 50_000_000)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxPlainBytes);
        string? cipher = CipherPath(logicalPath);
        string source = cipher is not null && File.Exists(cipher) ? cipher : logicalPath;
        string extension = Path.GetExtension(source).ToLowerInvariant();
        bool encrypted = extension is ".mts" or ".mtl";
        // The plain form was picked for a .pas or .xml file under a protected root: a missing file
        // names the expected encrypted file, and a present one is refused.
        if (!encrypted && cipher is not null && Protected(logicalPath))
        {
            if (!File.Exists(logicalPath))
                throw new FileNotFoundException(
                    $"W pakiecie modułów brakuje wymaganego pliku {Path.GetFileName(cipher)}.", cipher);
            throw new InvalidDataException("Zainstalowany moduł wymaga zaszyfrowanego zasobu.");
        }
        // Encrypted files get 4096 bytes of allowance over the plaintext limit; checked makes a
        // limit near int.MaxValue throw OverflowException.
        int readLimit = encrypted ? checked(maxPlainBytes + 4096) : maxPlainBytes;
        // Writers and deleters are allowed while the file is open, so the length is compared again
        // after the read.
        using var stream = new FileStream(source, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        long length = stream.Length;
        if (length > readLimit)
            throw new ModuleAssetLimitException(maxPlainBytes);
        byte[] bytes = new byte[(int)length];
        stream.ReadExactly(bytes);
        if (stream.Length != length)
        {
            if (stream.Length > readLimit)
                throw new ModuleAssetLimitException(maxPlainBytes);
            throw new IOException("Rozmiar źródła modułu zmienił się podczas odczytu. Ponów operację.");
        }
        ModulePackageFile? packageFile;
        lock (Gate)
        {
            // The lookup uses the path actually read, so manifest entries must name the .mts or
            // .mtl files; files outside every package root with no entry skip digest checks.
            string full = Path.GetFullPath(source);
            PackageFiles.TryGetValue(full, out packageFile);
            if (packageFile is null && PackageRoots.Any(
                root => full.StartsWith(root, StringComparison.OrdinalIgnoreCase)))
            {
                CryptographicOperations.ZeroMemory(bytes);
                throw new InvalidDataException("Zasób nie jest zarejestrowany w pakiecie modułów.");
            }
        }
        if (packageFile is not null)
        {
            // ToHexString gives uppercase hex, and the comparison ignores case.
            string ciphertextDigest = Convert.ToHexString(SHA256.HashData(bytes));
            if (bytes.Length != packageFile.Size ||
                !string.Equals(ciphertextDigest, packageFile.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                CryptographicOperations.ZeroMemory(bytes);
                throw new InvalidDataException("Suma kontrolna zasobu modułu jest nieprawidłowa.");
            }
        }
        // Plain files go back to the caller as they are and are never zeroed here.
        if (!encrypted)
            return bytes;
        try
        {
            byte[] plain = ModuleCipher.Decrypt(bytes,
                extension == ".mts" ? ModuleAssetKind.Pascal : ModuleAssetKind.Xml,
                maxPlainBytes);
            if (packageFile is not null)
            {
                // Size and Sha256 describe the stored ciphertext, while PlainSize and PlainSha256
                // describe the decrypted content.
                string plainDigest = Convert.ToHexString(SHA256.HashData(plain));
                if (plain.Length != packageFile.PlainSize ||
                    !string.Equals(plainDigest, packageFile.PlainSha256, StringComparison.OrdinalIgnoreCase))
                {
                    CryptographicOperations.ZeroMemory(plain);
                    throw new InvalidDataException("Treść zasobu modułu nie odpowiada manifestowi.");
                }
            }
            return plain;
        }
        finally
        {
            // The ciphertext buffer is cleared whether decryption succeeds or throws; only the
            // plaintext survives.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// The array is wrapped read-only and zeroed when the stream is disposed.
    /// </summary>
    public static Stream OpenRead(string logicalPath,
        int maxPlainBytes = 50_000_000)
        => new ClearingStream(ReadBytes(logicalPath, maxPlainBytes));

    /// <summary>
    /// The smaller default limit applies to text. When strictUtf8 is set, invalid bytes throw
    /// instead of becoming replacement characters, and a byte-order mark is detected and skipped.
    /// </summary>
    public static string ReadText(string logicalPath, int maxPlainBytes = 2_000_000,
        bool strictUtf8 = false)
    {
        using Stream stream = OpenRead(logicalPath, maxPlainBytes);
        using var reader = new StreamReader(stream,
            new UTF8Encoding(false, strictUtf8), true);
        return reader.ReadToEnd();
    }

    public static XDocument ReadXml(string logicalPath) =>
        ModuleXmlIncludes.Read(logicalPath);

    /// <summary>
    /// Only the top level is searched. Encrypted names map back to .xml so a plain and encrypted
    /// pair is listed once, ordered by file name ordinally.
    /// </summary>
    public static IEnumerable<string> EnumerateXml(string directory) =>
        Directory.EnumerateFiles(directory)
            .Where(path => Path.GetExtension(path).Equals(".xml", StringComparison.OrdinalIgnoreCase) ||
                Path.GetExtension(path).Equals(".mtl", StringComparison.OrdinalIgnoreCase))
            .Select(path => Path.ChangeExtension(path, ".xml"))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => Path.GetFileName(path), StringComparer.Ordinal);

    /// <summary>
    /// The base stream is disposed first, then the shared array is cleared.
    /// </summary>
    private sealed class ClearingStream(byte[] bytes) : MemoryStream(bytes, false)
    {
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
}

public sealed record ModulePackageManifest(string Format, int Version, string Codec,
    string ApplicationVersion, IReadOnlyList<ModulePackageFile> Files);

/// <summary>
/// For plain files only Size and Sha256 are checked; encrypted files also check PlainSize and
/// PlainSha256 after decryption.
/// </summary>
public sealed record ModulePackageFile(string Path, string LogicalPath, string Kind, long Size, long PlainSize,
    string Sha256, string PlainSha256);
