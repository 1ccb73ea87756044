using System.Text.Json.Serialization;

namespace RalroRen.Web.Tools;

/// <summary>The menu groups the user hides in the Menu Panel for the connection it names.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record MenuPanelRequest(string ConnectionId, IReadOnlyList<string> Hidden);

/// <summary>
/// The menu order chosen for one connection and user; the user id must still be the signed-in
/// user's when it is saved.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record MenuOrderRequest(string ConnectionId, string UserId, bool Alphabetical);

/// <summary>One menu group of the panel; Hidden when the user has hidden it.</summary>
public sealed record MenuPanelEntry(string Key, string Module, string Menu, string Caption, bool Hidden);

/// <summary>
/// The Menu Panel of one connection and user: Scope is the key the choices are stored under.
/// </summary>
public sealed record MenuPanelState(string ConnectionId, string Scope, IReadOnlyList<MenuPanelEntry> Menus)
{
    public bool Alphabetical { get; init; }
}
