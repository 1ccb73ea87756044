using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

internal static partial class SourceDirectoryPreview
{
    internal const int PageSize = 200;

    /// <summary>
    /// One page of the folder the explorator action points at, walked down by the request's
    /// segments: folders first, then files, each by name. The path and every segment are checked
    /// before any filesystem call; a folder that is missing or cannot be read is unavailable.
    /// </summary>
    internal static DirectoryPreviewPage Read(string? path, DirectoryPreviewRequest request, CancellationToken ct)
    {
        if (request.Offset < 0)
            throw new ApiException(400, "directory_preview_offset", "Niepoprawna strona podglądu katalogu.");
        if (path is null || !LocalPath(path) || request.Segments is null || request.Segments.Length > 64
            || !request.Segments.All(ValidSegment))
            throw Unavailable();
        var folder = Path.Combine([path, .. request.Segments]);
        try
        {
            var entries = new List<DirectoryPreviewEntry>();
            foreach (var entry in new DirectoryInfo(folder).EnumerateFileSystemInfos())
            {
                ct.ThrowIfCancellationRequested();
                entries.Add(new(entry.Name, entry is DirectoryInfo));
            }
            var page = entries.OrderByDescending(entry => entry.Directory)
                .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
                .Skip(request.Offset).Take(PageSize).ToArray();
            return new DirectoryPreviewPage(page, entries.Count > request.Offset + page.Length);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or System.Security.SecurityException)
        {
            throw Unavailable();
        }
    }
}
