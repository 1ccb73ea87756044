/*
 * Request, result and source records for plugin installation; the request record rejects JSON
 * members it does not map instead of ignoring them.
 */
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Modules;

[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
internal sealed record PluginInstallRequest(string Folder, int Program, string ManifestHash, string ConnectionId, string Session);
internal sealed record PluginInstallResult(bool AlreadyInstalled, IReadOnlyList<PascalMessage> Messages);
internal sealed record InstalledPluginSource(string Directory, string ManifestHash);
