/*
 * Defines JSON request and page shapes for browsing a source directory, plus checks on paths and
 * segments and builders for its 422 errors.
 */
using RalroRen.Web.Database;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms;

/// <summary>
/// Unknown JSON properties make deserialization fail rather than being dropped; Offset is 0 when
/// omitted.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DirectoryPreviewRequest(
    string SessionId, string SourceIdentity, string[] Segments, int Offset = 0);
public sealed record DirectoryPreviewEntry(string Name, bool Directory);
public sealed record DirectoryPreviewPage(IReadOnlyList<DirectoryPreviewEntry> Entries, bool HasMore);

internal static partial class SourceDirectoryPreview
{
    internal const string DefinitionCode = "directory_preview_definition";
    /// <summary>
    /// Strips a case-insensitive "path@" prefix, so "PATH@root" yields "root"; other input, or an
    /// invalid identifier, yields null.
    /// </summary>
    internal static string Field(string path)
        => path.StartsWith("path@", StringComparison.OrdinalIgnoreCase) && FormCatalog.ValidIdentifier(path[5..]) ? path[5..] : null;
    // Strictly-absolute DOS drive paths only - UNC and device paths are rejected before any filesystem call.
    internal static bool LocalPath(string value)
        => value.Length is >= 3 and <= 1024 && char.IsAsciiLetter(value[0])
           && value[1] == ':' && value[2] is '/' or '\\' && !value[3..].Contains(':') && !value.Any(char.IsControl);
    /// <summary>
    /// Accepts one name of 1 to 255 characters, rejecting "." and "..", trailing dots or spaces,
    /// and characters Path reports as invalid in file names.
    /// </summary>
    private static bool ValidSegment(string value) => value is { Length: > 0 and <= 255 }
        && value is not "." and not ".." && !value.EndsWith('.') && !value.EndsWith(' ') && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    internal static ApiException Unavailable() => new(422, "directory_preview_unavailable",
        "Katalog jest niedostępny. Sprawdź lokalną ścieżkę i uprawnienia do folderu.");
    /// <summary>
    /// A null diagnostic falls back to the generic message.
    /// </summary>
    internal static ApiException InvalidDefinition(string diagnostic)
        => new(422, DefinitionCode, diagnostic ?? "Definicja podglądu katalogu jest niepoprawna.") { IsValidation = true };
}
