/*
 * Declares the list preview request body and an internal record grouping its session scope,
 * navigation definition, context request, sources, thread window and cancellation token.
 */
using RalroRen.Web.Forms;

namespace RalroRen.Web.Navigation;

/// <summary>
/// Deserialization fails if the JSON carries any property not declared here.
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record SourceListPreviewRequest(
    string JobId,
    string ActionId,
    string ThreadWindow);

internal sealed record ListPreviewOwner(
    FormSessionScope Scope,
    NavigationItem Definition,
    NavigationContextRequest Request,
    IReadOnlyDictionary<string, string> Sources,
    string ThreadWindow,
    CancellationToken Lifetime);
