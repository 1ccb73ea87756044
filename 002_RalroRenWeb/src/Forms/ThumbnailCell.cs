namespace RalroRen.Web.Forms;

/// <summary>
/// One image cell of a list or selection page: the row's position in the page, the image
/// column's key and the gallery ticket the client shows the thumbnail with. Ticket is null when
/// the row's owner has no active image or may not see it.
/// </summary>
public sealed record ThumbnailCell(int Row, string Column, string? Ticket);
