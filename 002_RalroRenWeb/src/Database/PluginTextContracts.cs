/*
 * Records for a plugin text search-and-replace request, where Review may be omitted, and its
 * resulting before/after changes.
 */
namespace RalroRen.Web.Database;

public sealed record PluginTextRequest(
    string Fingerprint,
    string Field,
    string Search,
    string Replacement,
    string? Review = null);

public sealed record PluginTextChange(string Id, string Before, string After);
