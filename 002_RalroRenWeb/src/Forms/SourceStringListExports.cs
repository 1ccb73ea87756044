/*
 * Saves a Pascal string list's text to a staged file, either as UTF-8 with or without a byte order
 * mark, or in the ANSI code page with an optional byte-for-byte remap into a second single-byte
 * layout. Save checks the arguments, authorizes the path, encodes the text and stages the bytes
 * under the codec's web name. It then updates the list: in UTF-8 mode it records the BOM choice,
 * and in ANSI mode it replaces the text with the lossy round-trip. EncodeLegacy does the ANSI
 * encoding and remapping using three parallel byte tables indexed together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal static class SourceStringListExports
{
    /// <summary>
    /// The encoding name picks the target table: "iso" or "iso88592" selects Iso, "ibm" or "cp852"
    /// selects Ibm, and any other name returns the ANSI bytes unchanged.
    /// </summary>
    internal static byte[] EncodeLegacy(string text, string encoding, Encoding codec = null)
    {
        Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        // With the "?" replacement fallback, unmappable characters become '?' instead of throwing.
        codec ??= Encoding.GetEncoding(PascalNativeLocale.GetAnsiCodePage(), new EncoderReplacementFallback("?"), DecoderFallback.ReplacementFallback);
        byte[] result = codec.GetBytes(text);
        byte[] target = encoding == "iso" || encoding == "iso88592"
            ? Iso
            : encoding == "ibm" || encoding == "cp852"
                ? Ibm
                : null;
        if (target != null)
        {
            for (int index = 0; index < result.Length; index++)
            {
                // Linear search of Windows for each byte; a byte found at position i is replaced
                // by target[i].
                for (int i = 0; i < Windows.Length; i++)
                {
                    if (result[index] == Windows[i])
                    {
                        result[index] = target[i];
                        // Stops at the first match so one byte is remapped at most once.
                        break;
                    }
                }
            }
        }

        return result;
    }

    internal static object Save(
        Pascal.PascalExecutionContext context,
        IReadOnlyList<object> arguments)
    {
        // At least a list and a file name are required; extra arguments beyond the third are
        // ignored.
        if (arguments.Count < 2 || arguments[0] is not Pascal.PascalStringList list)
        {
            throw new ApiException(422, "pascal_export_stringlist", "SaveStringList wymaga aktywnej TStringList i nazwy pliku.");
        }

        // Write authorization happens before any encoding or staging.
        SourceTextExports.AuthorizeWrite(context, PascalEvaluator.Text(arguments[1]));
        string value = (string)list.GetMember("Text");
        string encoding = arguments.Count > 2
            ? PascalEvaluator.Text(arguments[2]).ToLowerInvariant()
            : "utf-8";
        Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        bool utf8 = encoding == "utf-8" || encoding == "utf-8-bom";
        Encoding legacy = utf8
            ? new UTF8Encoding(encoding == "utf-8-bom", true)
            : Encoding.GetEncoding(PascalNativeLocale.GetAnsiCodePage(), new EncoderReplacementFallback("?"), DecoderFallback.ReplacementFallback);
        byte[] body;
        try { body = utf8 ? legacy.GetBytes(value) : EncodeLegacy(value, encoding, legacy); } catch (EncoderFallbackException error) { throw new ApiException(422, "pascal_export_characters", "Niepoprawny tekst Unicode w SaveStringList.", error); }
        string legacyText = null;
        if (!utf8)
        {
            // Decoding the ANSI bytes before any remapping gives the text as saved, with unmappable
            // characters already turned into "?", so the list matches the file.
            legacyText = legacy.GetString(legacy.GetBytes(value));
        }
        // GetPreamble is non-empty only when the codec was built with the BOM flag, so plain
        // "utf-8" gets no prefix.
        byte[] content = utf8 ? legacy.GetPreamble().Concat(body).ToArray() : body;
        SourceTextExports.Stage(context, PascalEvaluator.Text(arguments[1]), content, legacy.WebName);
        if (utf8)
        {
            list.ExportWriteBom = encoding == "utf-8-bom";
        }
        else
        {
            list.SetMember("Text", legacyText);
        }

        return PascalNil.Instance;
    }

    private static readonly byte[] Windows = { 165, 198, 202, 163, 209, 211, 140, 143, 175, 185, 230, 234, 179, 241, 243, 156, 159, 191 };
    private static readonly byte[] Iso = { 161, 198, 202, 163, 209, 211, 166, 172, 175, 177, 230, 234, 179, 241, 243, 182, 188, 191 };
    private static readonly byte[] Ibm = { 164, 143, 168, 157, 227, 224, 151, 141, 189, 165, 134, 169, 136, 228, 162, 152, 171, 190 };
}
