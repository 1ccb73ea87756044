/*
 * Holds an inline Pascal snippet's slot, text and line, plus an uppercase hex SHA-256 of its UTF-8
 * text.
 */
using System.Security.Cryptography;
using System.Text;

namespace RalroRen.Web.Pascal;

internal sealed record PascalInlineSource(string Slot, string Text, int Line)
{
    internal string Hash { get; } = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Text)));
}
