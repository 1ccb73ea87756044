/*
 * Deserializes the request for a navigation selection count and runs the Google Contacts sync list
 * action through a narrow Pascal host. Matches decides whether a list and action qualify for that
 * host. While the script runs, the host accepts exactly one argument-free GoogleContactsSync call,
 * records it in Requested and returns false. Any global read, repeated call, other function or
 * argument makes the host throw the same 422 error, so a caller can check Requested afterwards. A
 * separate record holds the settings for a photo-list field.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using RalroRen.Web.Columns;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;
using RalroRen.Web.Tools;

namespace RalroRen.Web.Navigation;

/// <summary>
/// Unknown JSON properties make deserialization fail instead of being dropped, and Panels is null
/// when the key is absent.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record NavigationSelectionCountRequest(
    IReadOnlyDictionary<string, NavigationPanelValue>? Panels = null);

internal sealed class GoogleContactsListHost : IPascalHost
{
    /// <summary>
    /// Copies the shared navigation host capabilities and adds one GoogleContactsSync signature,
    /// with the name looked up case-insensitively as in Invoke.
    /// </summary>
    internal static readonly PascalHostCapabilities Capabilities =
        NavigationPascalHost.Capabilities.Snapshot(
            new Dictionary<string, PascalHostFunctionSignature>(StringComparer.OrdinalIgnoreCase)
            {
                ["GoogleContactsSync"] = new("boolean", 0, 0, true)
            });

    /// <summary>
    /// The module pattern binds first, so all conditions must hold: one of three modules, table
    /// dk_firmy, the handler name in any case, and exactly one list script, dane_list.pas, from the
    /// list's own module.
    /// </summary>
    internal static bool Matches(
        NavigationItem list,
        NavigationContextAction action)
    {
        return list.Module is "02_dane_kontaktowe"
                or "02_dane_kontaktowe_ogloszenia"
                or "02_dane_kontaktowe_apk_user"
            && list.Table == "dk_firmy"
            && action.Handler.Equals(
                "mnGoogleContactsSync",
                StringComparison.OrdinalIgnoreCase)
            && list.ListScripts.Count == 1
            && list.ListScripts[0].Module == list.Module
            && list.ListScripts[0].File == "dane_list.pas";
    }

    /// <summary>
    /// Stays false until the first valid Invoke and never resets on this instance.
    /// </summary>
    internal bool Requested { get; private set; }

    /// <summary>
    /// Every global read is rejected, so the script can do nothing except make the single call.
    /// </summary>
    public object? GetGlobal(string name)
    {
        throw Invalid();
    }

    public object? Invoke(string name, IReadOnlyList<object?> args)
    {
        // For example, a second GoogleContactsSync() throws here because Requested is already
        // true, and GoogleContactsSync(1) throws because args.Count is 1.
        if (Requested
            || args.Count != 0
            || !name.Equals("GoogleContactsSync", StringComparison.OrdinalIgnoreCase))
        {
            throw Invalid();
        }
        Requested = true;
        return false;
    }

    /// <summary>
    /// Both rejection paths share this 422 error with code google_contacts_source.
    /// </summary>
    internal static ApiException Invalid()
    {
        return new(
            422,
            "google_contacts_source",
            "Opcja źródłowa nie odpowiada adapterowi Kontaktów Google.");
    }
}

public sealed record SourcePhotoListFieldCommand(
    string Name,
    string Caption,
    string Editor,
    string? Default,
    bool Enabled,
    IReadOnlyList<FormOption> Options)
{
    /// <summary>
    /// KeyUp and Change are init-only flags that default to false when not set.
    /// </summary>
    public bool KeyUp { get; init; }
    public bool Change { get; init; }
}
