namespace RalroRen.Web.Forms;

// Immutable identity + display fields for one hit.
internal sealed record GlobalSearchHit(string Key, string Group, string Title, string Detail, string Date);
