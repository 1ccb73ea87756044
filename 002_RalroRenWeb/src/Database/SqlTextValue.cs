using System.Data.Common;
using System.Globalization;
using System.Text;

namespace RalroRen.Web.Database;

/// <summary>
/// Text read from SQL: NULL becomes empty text, binary values must be valid UTF-8 and other
/// values are written in the invariant culture. Text that cannot be decoded is refused with 422
/// rather than shown with replacement characters.
/// </summary>
internal static class SqlTextValue
{
    private static readonly UTF8Encoding Strict = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>The value as text; description names it in the error shown to the user.</summary>
    internal static string Value(object? value, string description = "wartość tekstowa SQL", string code = "database_text_encoding")
    {
        switch (value)
        {
            case null or DBNull:
                return "";
            case string text:
                return text;
            case byte[] bytes:
                try { return Strict.GetString(bytes); }
                catch (DecoderFallbackException error)
                {
                    throw new ApiException(422, code, $"Pole {description} zawiera tekst w nieobsługiwanym kodowaniu (wymagane UTF-8).", error);
                }
            default:
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }
    }

    /// <summary>The column of the current row as text.</summary>
    internal static string Read(DbDataReader reader, int index) =>
        Value(reader.GetValue(index), "wartość tekstowa SQL (" + reader.GetName(index) + ")");

    /// <summary>As Read; a refused value also records the place in the code that read it.</summary>
    internal static string Read(DbDataReader reader, int index, string file, string member, int line)
    {
        try { return Read(reader, index); }
        catch (ApiException error)
        {
            error.Data["source"] = string.Create(CultureInfo.InvariantCulture, $"{file}:{line} {member}");
            throw;
        }
    }

    /// <summary>The column as text, or null when it is NULL.</summary>
    internal static string? Requested(DbDataReader reader, int index) =>
        reader.IsDBNull(index) ? null : Read(reader, index);
}
