/*
 * Encrypts and decrypts module assets of the Pascal or Xml kind with a built-in AES-128 key.
 * Encrypt draws a fresh random nonce, and Decrypt passes a plaintext size limit to the key-level
 * routine.
 */
namespace RalroRen.Web.Modules;
/// <summary>
/// Limit holds the size that was exceeded; the message text is fixed and does not include it.
/// </summary>
public sealed class ModuleAssetLimitException:IOException{public ModuleAssetLimitException(int limit):base("Zasób modułu przekracza dozwolony rozmiar."){Limit=limit;}public int Limit{get;}}
public static partial class ModuleCipher{
 private static readonly byte[] LegacyKey=Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAA==");private const int BlockSize=16;private const int NonceSize=8;
 public static string CodecId=>"meteoryt-lockbox3-aes128-cbc-cts";
 /// <summary>
 /// Each call fills a new 8-byte random nonce; EncryptWithNonce instead takes the nonce from its
 /// caller.
 /// </summary>
 public static byte[] Encrypt(ReadOnlySpan<byte> plain,ModuleAssetKind kind){ValidateKind(kind);Span<byte> nonce=stackalloc byte[NonceSize];System.Security.Cryptography.RandomNumberGenerator.Fill(nonce);return EncryptWithNonce(plain,kind,nonce);}
 internal static byte[] EncryptWithNonce(ReadOnlySpan<byte> plain,ModuleAssetKind kind,ReadOnlySpan<byte> nonce){ValidateKind(kind);return EncryptWithKey(plain,LegacyKey,nonce);}
 /// <summary>
 /// maxPlainBytes defaults to 50,000,000 and is passed on unchanged; kind is only validated and
 /// does not select the key.
 /// </summary>
 public static byte[] Decrypt(ReadOnlySpan<byte> cipher,ModuleAssetKind kind,int maxPlainBytes=50000000){ValidateKind(kind);return DecryptWithKey(cipher,LegacyKey,maxPlainBytes);}
 /// <summary>
 /// Any key that is not exactly 16 bytes is rejected with InvalidDataException before an Aes
 /// instance is created.
 /// </summary>
 private static System.Security.Cryptography.Aes CreateAes(ReadOnlySpan<byte> key){if(key.Length!=16)throw InvalidFormat();var aes=System.Security.Cryptography.Aes.Create();aes.Key=key.ToArray();return aes;}
 /// <summary>
 /// Works byte by byte in CFB-8 style: it encrypts the 16-byte register iv, XORs one byte with
 /// keystream[0], then shifts the register left and appends the ciphertext byte. When encrypting
 /// that byte is output[i], and when decrypting it is input[i]. A 3-byte input therefore costs
 /// three block encryptions, and iv is changed in place.
 /// </summary>
 private static void TransformShort(System.Security.Cryptography.Aes aes,ReadOnlySpan<byte> input,Span<byte> output,Span<byte> iv,bool encrypting){Span<byte> keystream=stackalloc byte[BlockSize];try{for(var i=0;i<input.Length;i++){aes.EncryptEcb(iv,keystream,System.Security.Cryptography.PaddingMode.None);output[i]=(byte)(input[i]^keystream[0]);iv[1..].CopyTo(iv);iv[^1]=encrypting?output[i]:input[i];}}finally{System.Security.Cryptography.CryptographicOperations.ZeroMemory(keystream);}
 }
 /// <summary>
 /// Only left's length bounds the loop, so right and destination must be at least that long.
 /// </summary>
 private static void Xor(ReadOnlySpan<byte> left,ReadOnlySpan<byte> right,Span<byte> destination){for(var i=0;i<left.Length;i++)destination[i]=(byte)(left[i]^right[i]);}
 /// <summary>
 /// Any other value, including undefined enum values, throws.
 /// </summary>
 private static void ValidateKind(ModuleAssetKind kind){if(kind!=ModuleAssetKind.Pascal&&kind!=ModuleAssetKind.Xml)throw InvalidFormat();}
 private static InvalidDataException InvalidFormat()=>new("Nieprawidłowy format zaszyfrowanego zasobu modułu.");
}
