/*
 * Request and response records for listing, changing, uploading and downloading attachments, plus
 * static helpers that check FTP directory and file names and build remote paths. Path checks the
 * table name and a positive numeric id. It then normalizes the configured root through RemoteRoot,
 * which validates it with Directory. Last, RemoteFile checks each segment of the relative path
 * with File before joining. Bad input stops the chain with ApiException (400 or 422).
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using FluentFTP;
using Microsoft.Data.Sqlite;
using RalroRen.Web.Database;
using MySqlConnector;
namespace RalroRen.Web.Attachments;

public sealed record AttachmentListRequest(AttachmentScope Scope, AttachmentTarget Target, int Offset = 0, string Search = "", string? Category = null, AttachmentSearchOptions? SearchOptions = null);
public sealed record AttachmentOperationRequest(AttachmentScope Scope, AttachmentTarget? Target = null) { public string? ExpectedRevision { get; init; } }
public sealed record AttachmentUploadRequest(AttachmentScope Scope, AttachmentTarget Target, string Name, string Category, string Description) { public bool? Public { get; init; } }
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record UnassignedAttachmentUploadRequest(AttachmentScope Scope, string Name, string Category, string Description);
public sealed record AttachmentDownload(byte[] Bytes, string FileName);
internal static class AttachmentPaths
{
    internal static string Directory(string path)
    {
        // Empty segments pass here, so "a//b" is accepted; trailing slashes are trimmed except for
        // a bare "/", e.g. "/files/" becomes "/files".
        if (path is null || path.Length > 512 || path.Any(char.IsControl) || path.Contains('\\') || path.Split('/').Any(p => p is "." or ".." || p.Contains(':'))) throw new ApiException(400, "attachment_path", "Katalog FTP musi używać / i nie może zawierać . ani .. .", null);
        return path == "/" ? "/" : path.TrimEnd('/');
    }
    internal static string File(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 240 || value is "." or ".." || value.IndexOfAny(['/', '\\', ':', '\0']) >= 0 || value.Any(char.IsControl)) throw new ApiException(400, "attachment_filename", "Nieprawidłowa nazwa pliku załącznika.", null);
        return value;
    }
    /// <summary>
    /// Empty segments are dropped and one leading slash is added, so "files//docs/" becomes
    /// "/files/docs" and "/" stays "/".
    /// </summary>
    internal static string RemoteRoot(string path) => "/" + string.Join('/', Directory(path).Split('/', StringSplitOptions.RemoveEmptyEntries));
    internal static string RemoteFile(string root, string relative)
    {
        foreach (var part in relative.Split('/')) File(part);
        // The separator is skipped when root already ends with '/', so "/" and "a/b" join as
        // "/a/b", not "//a/b".
        return root + (root.Length == 0 || root.EndsWith('/') ? "" : "/") + relative;
    }
    internal static string Path(AttachmentSettings settings, string table, string id, string file, bool legacy = false)
    {
        // The id text is kept as given after parsing, so "042" passes and stays "042" in the path.
        if (!Regex.IsMatch(table, @"\A[A-Za-z0-9_]{1,64}\z") || !long.TryParse(id, out var value) || value <= 0) throw new ApiException(422, "attachment_relation", "Nieprawidłowe powiązanie załącznika.", null);
        // With RemoteDirectory "/att/", table "orders", id "42" and file "a.pdf" this yields
        // "/att/orders-42/a.pdf", or "/att/orders-42-0/a.pdf" when legacy is set.
        return RemoteFile(RemoteRoot(settings.RemoteDirectory), table + "-" + id + (legacy ? "-0" : "") + "/" + file);
    }
}
