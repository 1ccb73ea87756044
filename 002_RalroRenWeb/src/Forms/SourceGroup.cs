namespace RalroRen.Web.Forms;

// One node of a group tree: its identifier, parent, name and path.
public sealed record SourceGroup(
    string Id, string ParentId, string Name, string Path);
