namespace RalroRen.Web.Database;

// One row-and-column failure collected by a batch of strict list writes.
internal sealed record NativeListCellFailure(int Row, string Column, string Message);
