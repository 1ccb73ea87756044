/*
 * Record shapes for gallery data: one stored picture with an optional creation time, and one
 * thumbnail size whose Prefix keys thumbnails.
 */
using System;

namespace RalroRen.Web.Attachments;

public sealed record GalleryItem(
    string Id,
    string FileName,
    string Title,
    string Description,
    string Url,
    int Status,
    bool Background,
    bool Public,
    int Order,
    string Revision,
    bool DescriptionTruncated = false)
{
    public DateTimeOffset? CreatedAt { get; init; }
}

public sealed record GallerySize(int Width, int Height, string Color)
{
    /// <summary>
    /// For example, a size of 200x150 gives "200x150-".
    /// </summary>
    public string Prefix => $"{Width}x{Height}-";
}
