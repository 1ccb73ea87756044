/*
 * Immutable records describe form event bindings, section and page pairs, and a navigation origin
 * made of a menu and item plus optional selection data.
 */
using System.Collections.Generic;

namespace RalroRen.Web.Forms;

public sealed record FormEventBinding(
    string Kind,
    string Name,
    string Section,
    bool Supported,
    IReadOnlyList<string> Diagnostics)
{
    /// <summary>
    /// Defaults to true when an initializer omits it, and is set apart from the positional
    /// Supported flag.
    /// </summary>
    public bool Available { get; init; } = true;

    public string? UnavailableReason { get; init; }
}

public sealed record FormEventPage(
    string Section,
    string Page);

public sealed record FormNavigationOrigin(
    string Menu,
    string Item,
    string? Module = null)
{
    /// <summary>
    /// These selection members stay null unless set in an object initializer.
    /// </summary>
    public string? SelectedIds { get; init; }

    public RalroRen.Web.Navigation.SourceListRow? SourceRow { get; init; }

    public IReadOnlyList<RalroRen.Web.Navigation.SourceListRow>? SourceRows { get; init; }

    public IReadOnlyDictionary<string, RalroRen.Web.Navigation.NavigationPanelValue>? Panels { get; init; }
}
