using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    /// <summary>
    /// Folds one text into a running hash as its UTF-8 length and bytes, so "ab","c" and "a","bc"
    /// give different hashes.
    /// </summary>
    internal static void HashText(IncrementalHash hash, string? text)
    {
        var bytes = Encoding.UTF8.GetBytes(text ?? "");
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, bytes.Length);
        hash.AppendData(length);
        hash.AppendData(bytes);
    }
}
