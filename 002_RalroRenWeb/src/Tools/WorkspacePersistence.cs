/*
 * Defines the JSON shapes for saving and returning a workspace location. Validate accepts a
 * location only when the fields its kind needs are set and all others are null.
 */
using System.Linq;
using System.Text.Json.Serialization;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Tools;

/// <summary>
/// Unknown JSON properties make deserialization fail instead of being ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record WorkspaceLocation(
    string Kind,
    string? Module = null,
    string? Menu = null,
    string? Item = null,
    string? Table = null,
    string? Key = null)
{
    /// <summary>Validates that a client workspace location names a real workspace destination.</summary>
    public void Validate()
    {
        bool Name(string? value) => value is { Length: > 0 and <= 64 } && FormCatalog.ValidIdentifier(value);
        // Slugs are 1 to 40 lowercase ASCII letters or hyphens, so "user-prefs" passes and
        // "User_1" fails.
        bool Slug(string? value) => value is { Length: > 0 and <= 40 }
            && value.All(character => char.IsAsciiLetterLower(character) || character == '-');
        // A "table" location with Module set is rejected, and any unlisted kind falls through to
        // false.
        bool Valid = Kind switch
        {
            "navigation" => Name(Module) && Name(Menu) && Name(Item) && Table == null && Key == null,
            "table" => Name(Table) && Module == null && Menu == null && Item == null && Key == null,
            "settings" or "addons" or "utility" => Slug(Key) && Module == null && Menu == null
                && Item == null && Table == null,
            _ => false
        };
        if (!Valid)
            throw new ApiException(400, "workspace_location_invalid", "Wybierz poprawne miejsce w menu aplikacji.");
    }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record WorkspaceSaveRequest(string Context, WorkspaceLocation Location);

public sealed record WorkspaceContext(string Scope, string Generation);

public sealed record WorkspaceSettingsResult(string Context, WorkspaceLocation Location);
