namespace RalroRen.Web.Forms;

/// <summary>
/// Positional record holding an Id, a Name and a Hash, compared by value.
/// </summary>
internal sealed record SourcePrintTemplateVersion(long Id, string Name, string Hash);
