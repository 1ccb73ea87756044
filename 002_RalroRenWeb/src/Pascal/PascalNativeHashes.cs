/*
 * Hashes a string into a lowercase hex digest chosen by a kind code, and rejects text over 500 000
 * characters or an unknown kind with a PascalRuntimeException that carries one diagnostic. The md5
 * kind is handed to PascalNativeMd5. Every other kind first turns the text into UTF-16
 * little-endian bytes, then calls the platform SHA-1, SHA-256, SHA-384 or SHA-512, or one of the
 * in-file Sha224 and Sha512Truncated. Sha512Truncated pads its input through Pad and runs 80
 * rounds over the K table, while Sha224 does its own padding and uses K256.
 */
using System;
using System.Buffers.Binary;

namespace RalroRen.Web.Pascal;


internal static partial class PascalNativeHashes
{
	/// <summary>
	/// Kinds are matched in two ways: md5 ignores case, while the other kinds go through an ordinal
	/// switch. So "MD5" works, but " 256" with a stray space is rejected. A null text or kind
	/// throws NullReferenceException before any diagnostic is built.
	/// </summary>
	internal static string GetSha(string text, string kind)
	{
		// The limit counts UTF-16 code units and is checked before the kind, so an oversized text
		// reports input_size even when the kind is also invalid. At the limit, the byte buffer
		// below holds 1 000 000 bytes.
		if (text.Length > 500000)
		{
			string message = "GetSHA: tekst przekracza limit 500 000 znaków.";
			string code = "input_size";
			PascalDiagnostic diagnostic = new PascalDiagnostic(code, message, 0, 0, null, null, null);
			throw new PascalRuntimeException([diagnostic], null);
		}
		// md5 returns before both the supported check and the UTF-16 conversion. PascalNativeMd5
		// uses its own one-byte-per-character encoding, so the same text feeds different bytes to
		// md5 than to the other kinds.
		if (kind.Equals("md5", StringComparison.OrdinalIgnoreCase))
		{
			return PascalNativeMd5.Hash(text);
		}
		bool supported;
		// This list must stay in step with the digest switch below. That switch's default arm
		// takes whichever supported kind it does not name.
		switch (kind)
		{
		case "224":
		case "256":
		case "384":
		case "512":
		case "512/224":
		case "512/256":
		case "":
			supported = true;
			break;
		default:
			supported = false;
			break;
		}
		if (!supported)
		{
			string message2 = "GetSHA: nieobsługiwany wariant. Dostępne: pusty (SHA-1), md5, 224, 256, 384, 512, 512/224, 512/256.";
			string code2 = "invalid_hash_kind";
			PascalDiagnostic diagnostic2 = new PascalDiagnostic(code2, message2, 0, 0, null, null, null);
			throw new PascalRuntimeException([diagnostic2], null);
		}
		// Each char is written as two bytes, low byte first, with no byte-order mark. For example
		// "A" becomes 41 00 and U+0141 becomes 41 01. A surrogate pair goes through as its two
		// separate code units.
		byte[] data = new byte[text.Length * 2];
		int i;
		for (i = 0; i < text.Length; i++)
		{
			BinaryPrimitives.WriteUInt16LittleEndian(((Span<byte>)data).Slice(i * 2, 2), (ushort)text[i]);
		}
		byte[] digest;
		// Only kinds that passed the supported check reach here, so default means "512/256". That
		// kind keeps the first 32 bytes of Sha512Truncated's output.
		switch (kind)
		{
		case "":
			digest = System.Security.Cryptography.SHA1.HashData(data);
			break;
		case "256":
			digest = System.Security.Cryptography.SHA256.HashData(data);
			break;
		case "384":
			digest = System.Security.Cryptography.SHA384.HashData(data);
			break;
		case "512":
			digest = System.Security.Cryptography.SHA512.HashData(data);
			break;
		case "224":
			digest = Sha224(data);
			break;
		case "512/224":
			digest = Sha512Truncated(data, 28);
			break;
		default:
			digest = Sha512Truncated(data, 32);
			break;
		}
		byte[] hash = digest;
		// Convert.ToHexString produces uppercase, so the result is lowered. The empty kind gives
		// 40 hex characters, and both "224" and "512/224" give 56.
		return Convert.ToHexString(hash).ToLowerInvariant();
	}

	/// <summary>
	/// Eighty 64-bit constants, read one per round as K[round] by Sha512Truncated. The round loop
	/// there depends on this table having exactly 80 entries.
	/// </summary>
	private static readonly ulong[] K = new ulong[80]
	{
		4794697086780616226UL,
		8158064640168781261UL,
		13096744586834688815UL,
		16840607885511220156UL,
		4131703408338449720UL,
		6480981068601479193UL,
		10538285296894168987UL,
		12329834152419229976UL,
		15566598209576043074UL,
		1334009975649890238UL,
		2608012711638119052UL,
		6128411473006802146UL,
		8268148722764581231UL,
		9286055187155687089UL,
		11230858885718282805UL,
		13951009754708518548UL,
		16472876342353939154UL,
		17275323862435702243UL,
		1135362057144423861UL,
		2597628984639134821UL,
		3308224258029322869UL,
		5365058923640841347UL,
		6679025012923562964UL,
		8573033837759648693UL,
		10970295158949994411UL,
		12119686244451234320UL,
		12683024718118986047UL,
		13788192230050041572UL,
		14330467153632333762UL,
		15395433587784984357UL,
		489312712824947311UL,
		1452737877330783856UL,
		2861767655752347644UL,
		3322285676063803686UL,
		5560940570517711597UL,
		5996557281743188959UL,
		7280758554555802590UL,
		8532644243296465576UL,
		9350256976987008742UL,
		10552545826968843579UL,
		11727347734174303076UL,
		12113106623233404929UL,
		14000437183269869457UL,
		14369950271660146224UL,
		15101387698204529176UL,
		15463397548674623760UL,
		17586052441742319658UL,
		1182934255886127544UL,
		1847814050463011016UL,
		2177327727835720531UL,
		2830643537854262169UL,
		3796741975233480872UL,
		4115178125766777443UL,
		5681478168544905931UL,
		6601373596472566643UL,
		7507060721942968483UL,
		8399075790359081724UL,
		8693463985226723168UL,
		9568029438360202098UL,
		10144078919501101548UL,
		10430055236837252648UL,
		11840083180663258601UL,
		13761210420658862357UL,
		14299343276471374635UL,
		14566680578165727644UL,
		15097957966210449927UL,
		16922976911328602910UL,
		17689382322260857208UL,
		500013540394364858UL,
		748580250866718886UL,
		1242879168328830382UL,
		1977374033974150939UL,
		2944078676154940804UL,
		3659926193048069267UL,
		4368137639120453308UL,
		4836135668995329356UL,
		5532061633213252278UL,
		6448918945643986474UL,
		6902733635092675308UL,
		7801388544844847127UL
	};

	/// <summary>
	/// Builds the same one-diagnostic exception that GetSha creates inline, but returns it rather
	/// than throwing it, so the caller must throw the result itself.
	/// </summary>
	private static PascalRuntimeException Failure(string code, string message)
	{
		return new PascalRuntimeException([new PascalDiagnostic(code, message, 0, 0, null, null, null)], null);
	}

	/// <summary>
	/// Returns a copy of bytes grown to whole blockSize blocks, with room for the 0x80 marker and a
	/// lengthSize-byte length field. With a block of 128 and a length field of 16, 111 bytes fit in
	/// one block: (111+1+16+127)/128 = 1, giving 128. 112 bytes need two blocks: 256/128 = 2,
	/// giving 256.
	/// </summary>
	private static byte[] Pad(byte[] bytes, int blockSize, int lengthSize)
	{
		// The checked context makes a size that overflows int throw OverflowException instead of
		// wrapping to a small or negative array length.
		byte[] padded = new byte[checked((unchecked(bytes.Length) + 1 + lengthSize + blockSize - 1) / blockSize * blockSize)];
		bytes.CopyTo(padded, 0);
		// The marker byte goes directly after the data. The zero bytes between it and the length
		// field come from the zero-filled new array.
		padded[bytes.Length] = 128;
		// Only the last 8 bytes of the length field are written, holding the bit count big-endian.
		// Any higher length bytes stay zero, and bytes.Length * 8 always fits in 64 bits.
		BinaryPrimitives.WriteUInt64BigEndian(((Span<byte>)padded).Slice(padded.Length - 8), (ulong)bytes.Length * 8UL);
		return padded;
	}

	/// <summary>
	/// The 512-bit compression run from a different starting state, with the digest cut to size
	/// bytes. Passing 28 selects the first initial state and any other value selects the second.
	/// </summary>
	/// <summary>
	/// SHA-224: the SHA-256 compression with its own initial values, cut to the first 28 bytes.
	/// </summary>
	private static byte[] Sha224(byte[] bytes)
	{
		// These starting words are created fresh by the collection expression on every call, so
		// one call's state never leaks into the next.
		uint[] state = [0xc1059ed8, 0x367cd507, 0x3070dd17, 0xf70e5939, 0xffc00b31, 0x68581511, 0x64f98fa7, 0xbefa4fa4];
		// The message is padded with 0x80, zeros and its bit length to a multiple of 64 bytes.
		var length = (bytes.Length + 9 + 63) / 64 * 64;
		// For 55 input bytes, (55+9+63)/64 gives one 64-byte block. At 56 bytes, the marker and
		// the 8-byte length no longer fit, so the result is 128. The 9 counts the marker plus the
		// length.
		var message = new byte[length];
		bytes.CopyTo(message, 0);
		// Bytes between the marker and the length are already zero because the array was just
		// allocated.
		message[bytes.Length] = 0x80;
		// The bit count goes big-endian into the final 8 bytes. For 3 input bytes that is the
		// value 24.
		System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(message.AsSpan(length - 8), (ulong)bytes.Length * 8);
		// The 64-word schedule lives on the stack and is reused for each block. Words 0 to 15 are
		// reloaded from the block and words 16 to 63 are recomputed, so nothing carries over
		// between blocks.
		Span<uint> w = stackalloc uint[64];
		for (var block = 0; block < length; block += 64)
		{
			for (var i = 0; i < 16; i++) w[i] = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(message.AsSpan(block + i * 4));
			for (var i = 16; i < 64; i++)
			{
				var s0 = uint.RotateRight(w[i - 15], 7) ^ uint.RotateRight(w[i - 15], 18) ^ (w[i - 15] >> 3);
				var s1 = uint.RotateRight(w[i - 2], 17) ^ uint.RotateRight(w[i - 2], 19) ^ (w[i - 2] >> 10);
				w[i] = w[i - 16] + s0 + w[i - 7] + s1;
			}
			// The rounds change only these working copies. Each block's result is then added into
			// state, which chains the blocks together.
			uint a = state[0], b = state[1], c = state[2], d = state[3], e = state[4], f = state[5], g = state[6], h = state[7];
			for (var i = 0; i < 64; i++)
			{
				var t1 = h + (uint.RotateRight(e, 6) ^ uint.RotateRight(e, 11) ^ uint.RotateRight(e, 25)) + ((e & f) ^ (~e & g)) + K256[i] + w[i];
				var t2 = (uint.RotateRight(a, 2) ^ uint.RotateRight(a, 13) ^ uint.RotateRight(a, 22)) + ((a & b) ^ (a & c) ^ (b & c));
				// t1 must be computed before the shift, because it feeds both e and a. The
				// right-to-left order of the assignments keeps each old value until it has been
				// moved.
				h = g; g = f; f = e; e = d + t1; d = c; c = b; b = a; a = t1 + t2;
			}
			// These sums, like those in the rounds, rely on uint addition wrapping modulo 2^32.
			state[0] += a; state[1] += b; state[2] += c; state[3] += d; state[4] += e; state[5] += f; state[6] += g; state[7] += h;
		}
		var digest = new byte[28];
		// Only state[0] to state[6] are written, 7 × 4 = 28 bytes. state[7] takes part in every
		// round but is left out of the digest.
		for (var i = 0; i < 7; i++) System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(digest.AsSpan(i * 4), state[i]);
		return digest;
	}

	/// <summary>
	/// Round constants of the 32-bit compression in Sha224.
	/// </summary>
	private static readonly uint[] K256 =
	[
		0x428a2f98, 0x71374491, 0xb5c0fbcf, 0xe9b5dba5, 0x3956c25b, 0x59f111f1, 0x923f82a4, 0xab1c5ed5,
		0xd807aa98, 0x12835b01, 0x243185be, 0x550c7dc3, 0x72be5d74, 0x80deb1fe, 0x9bdc06a7, 0xc19bf174,
		0xe49b69c1, 0xefbe4786, 0x0fc19dc6, 0x240ca1cc, 0x2de92c6f, 0x4a7484aa, 0x5cb0a9dc, 0x76f988da,
		0x983e5152, 0xa831c66d, 0xb00327c8, 0xbf597fc7, 0xc6e00bf3, 0xd5a79147, 0x06ca6351, 0x14292967,
		0x27b70a85, 0x2e1b2138, 0x4d2c6dfc, 0x53380d13, 0x650a7354, 0x766a0abb, 0x81c2c92e, 0x92722c85,
		0xa2bfe8a1, 0xa81a664b, 0xc24b8b70, 0xc76c51a3, 0xd192e819, 0xd6990624, 0xf40e3585, 0x106aa070,
		0x19a4c116, 0x1e376c08, 0x2748774c, 0x34b0bcb5, 0x391c0cb3, 0x4ed8aa4a, 0x5b9cca4f, 0x682e6ff3,
		0x748f82ee, 0x78a5636f, 0x84c87814, 0x8cc70208, 0x90befffa, 0xa4506ceb, 0xbef9a3f7, 0xc67178f2,
	];

	/// <summary>
	/// Runs the 64-bit compression over 128-byte blocks and returns the first size bytes of its
	/// 64-byte result. GetSha calls it only with 28 or 32.
	/// </summary>
	private static byte[] Sha512Truncated(byte[] bytes, int size)
	{
		Span<ulong> state = stackalloc ulong[8];
		if (size == 28)
		{
			// A fresh constant array is copied into the stack state, so the starting words are
			// never changed between calls.
			new ulong[8]
			{
				10105294471447203234UL,
				8350123849800275158UL,
				2160240930085379202UL,
				7466358040605728719UL,
				1111592415079452072UL,
				8638871050018654530UL,
				4583966954114332360UL,
				1230299281376055969UL
			}.CopyTo(state);
		}
		else
		{
			// GetSha's 32-byte call for "512/256" is the one that lands in this branch.
			new ulong[8]
			{
				2463787394917988140UL,
				11481187982095705282UL,
				2563595384472711505UL,
				10824532655140301501UL,
				10819967247969091555UL,
				13717434660681038226UL,
				3098927326965381290UL,
				1060366662362279074UL
			}.CopyTo(state);
		}
		Span<ulong> schedule = stackalloc ulong[80];
		// Padding to 128-byte blocks with a 16-byte length field makes padded.Length always a
		// non-zero multiple of 128. So the block loop runs at least once, even for empty input.
		byte[] padded = Pad(bytes, 128, 16);
		for (int offset = 0; offset < padded.Length; offset += 128)
		{
			for (int word = 0; word < 16; word++)
			{
				// The sixteen message words are read big-endian, 8 bytes each.
				schedule[word] = BinaryPrimitives.ReadUInt64BigEndian(padded.AsSpan(offset + word * 8, 8));
			}
			for (int t = 16; t < 80; t++)
			{
				ulong w15 = schedule[t - 15];
				ulong w2 = schedule[t - 2];
				// Every schedule word depends on four earlier words, so the t loop must run in
				// increasing order. The ulong sums wrap modulo 2^64.
				schedule[t] = schedule[t - 16] + (System.Numerics.BitOperations.RotateRight(w15, 1) ^ System.Numerics.BitOperations.RotateRight(w15, 8) ^ (w15 >> 7)) + schedule[t - 7] + (System.Numerics.BitOperations.RotateRight(w2, 19) ^ System.Numerics.BitOperations.RotateRight(w2, 61) ^ (w2 >> 6));
			}
			ulong workA = state[0];
			ulong workB = state[1];
			ulong workC = state[2];
			ulong workD = state[3];
			ulong workE = state[4];
			ulong workF = state[5];
			ulong workG = state[6];
			ulong workH = state[7];
			for (int round = 0; round < 80; round++)
			{
				// Each round takes K[round] and schedule[round], which ties the round count to
				// both 80-entry arrays.
				ulong temp1 = workH + (System.Numerics.BitOperations.RotateRight(workE, 14) ^ System.Numerics.BitOperations.RotateRight(workE, 18) ^ System.Numerics.BitOperations.RotateRight(workE, 41)) + ((workE & workF) ^ (~workE & workG)) + K[round] + schedule[round];
				ulong temp2 = (System.Numerics.BitOperations.RotateRight(workA, 28) ^ System.Numerics.BitOperations.RotateRight(workA, 34) ^ System.Numerics.BitOperations.RotateRight(workA, 39)) + ((workA & workB) ^ (workA & workC) ^ (workB & workC));
				workH = workG;
				workG = workF;
				workF = workE;
				workE = workD + temp1;
				workD = workC;
				workC = workB;
				workB = workA;
				workA = temp1 + temp2;
			}
			state[0] += workA;
			state[1] += workB;
			state[2] += workC;
			state[3] += workD;
			state[4] += workE;
			state[5] += workF;
			state[6] += workG;
			state[7] += workH;
		}
		// All eight words are written big-endian into 64 bytes and then cut to size. A size above
		// 64 would make Slice throw ArgumentOutOfRangeException.
		Span<byte> digest = stackalloc byte[64];
		for (int index = 0; index < 8; index++)
		{
			BinaryPrimitives.WriteUInt64BigEndian(digest.Slice(index * 8, 8), state[index]);
		}
		return digest.Slice(0, size).ToArray();
	}
}
