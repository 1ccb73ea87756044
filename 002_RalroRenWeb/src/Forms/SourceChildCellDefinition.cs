namespace RalroRen.Web.Forms;

/// <summary>
/// Identifies the cell definition of one child table of a form: the module, the form key, the
/// table's source identity and a hash of its source XML and conditions. PrivateVersion carries
/// the draft version of an unsaved document, so its cells are not mixed with the saved ones.
/// </summary>
internal sealed record SourceChildCellDefinition(string Module, string Key, string SourceIdentity, string Hash)
{
    internal string? PrivateVersion { get; init; }
}
