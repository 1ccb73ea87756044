/*
 * Derives opaque, repeatable keys for a printed list's layout. One SHA-256 key covers the
 * connection, user and source, and each column gets its own key that tells repeated names apart.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RalroRen.Web.Database;

namespace RalroRen.Web.Printing;

public sealed record PrintListLayout(string Key, IReadOnlyList<string> Columns)
{
    internal static PrintListLayout ForList(ConnectionInfo connection, string userId, IEnumerable<string> columns, params string?[] source)
    {
        // Protocol and host are case-normalised, so connections that differ only in case share one
        // key.
        var digest = Digest(new { Protocol = connection.Protocol.ToUpperInvariant(), Host = connection.Host.ToLowerInvariant(), connection.Port, connection.Database, UserId = userId, Source = source });
        var occurrences = new Dictionary<string, int>(StringComparer.Ordinal);
        var doubleField = columns.Select(column =>
        {
            var fieldName = column.ToUpperInvariant();
            // Each column is upper-cased and hashed with its count of earlier occurrences, so "id"
            // and "ID" get distinct keys for occurrences 0 and 1.
            var occurrence = occurrences.GetValueOrDefault(fieldName);
            occurrences[fieldName] = occurrence + 1;
            return Digest(new { FieldName = fieldName, Occurrence = occurrence });
        }).ToArray();
        return new(digest, doubleField);
    }

    /// <summary>
    /// Gives lowercase hex SHA-256 of the JSON form. That JSON follows property order, so
    /// reordering members changes every key.
    /// </summary>
    internal static string Digest<T>(T value) =>
        Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
}
