/*
 * Computes a lowercase hex MD5 digest of text, encoded as one byte per character, feeding the hash
 * in 4096-byte chunks through IncrementalHash. Empty text hashes an empty input.
 */
using System;
using System.Security.Cryptography;

namespace RalroRen.Web.Pascal;



public static class PascalNativeMd5
{
	public static string Hash(string text)
	{
		using IncrementalHash incrementalHash = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
		Span<byte> buffer = stackalloc byte[4096];
		for (int i = 0; i < text.Length; i += buffer.Length)
		{
			int count = Math.Min(buffer.Length, text.Length - i);
			for (int j = 0; j < count; j++)
			{
				// Characters up to U+007F keep their code, and every other character becomes 63
				// ('?'). So "é" and "ł" hash the same.
				buffer[j] = ((text[i + j] <= '\u007f') ? ((byte)text[i + j]) : ((byte)63));
			}
			incrementalHash.AppendData(((ReadOnlySpan<byte>)buffer).Slice(0, count));
		}
		return Convert.ToHexString(incrementalHash.GetHashAndReset()).ToLowerInvariant();
	}
}
