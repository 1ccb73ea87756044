/*
 * Immutable records hold form preview and printing data: an internal owner snapshot paired with a
 * preview call, plus request shapes for printing a source and for searching and selecting products
 * in a session.
 */
using RalroRen.Web.Printing;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;

namespace RalroRen.Web.Forms;

internal sealed record ChildPreviewOwner(
    FormSessionScope Scope,
    string SessionId,
    long Revision,
    FormLifecyclePlan Plan,
    ChildContextRequest Request,
    string Xml,
    IReadOnlyDictionary<string, string> Sources,
    CancellationToken Lifetime);

internal sealed record ChildPreviewEntry(
    ChildPreviewOwner Owner,
    SourcePreviewCall Call);

public sealed record SourcePrintRequest(
    string? SessionId = null,
    string? Version = null,
    string? TemplateId = null);

/// <summary>
/// Field falls back to "nazwa" when the caller gives none.
/// </summary>
public sealed record RecordProductSearchRequest(
    string SessionId,
    Dictionary<string, string> Values,
    string Query,
    string Field = "nazwa");

/// <summary>
/// The confirmation and input members default to null, so they can be left out.
/// </summary>
public sealed record RecordProductSelectRequest(
    string SessionId,
    Dictionary<string, string> Values,
    string ChoiceId,
    string? ConfirmationToken = null,
    int? ConfirmationAnswer = null,
    string? InputAnswer = null,
    bool? InputCancelled = null);
