/*
 * Defines the records exchanged with an invoice child form when a field picker is opened or an
 * object button is used. Each request carries both the parent form's values and the child form's
 * values, keyed by string.
 */
using RalroRen.Web.Printing;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms;

/// <summary>
/// Tab, Search and Offset default to the first tab, no filter and no offset. The confirmation and
/// input members stay null unless they carry a prompt answer.
/// </summary>
public sealed record InvoiceChildPickerRequest(
    string SessionId,
    string ChildSessionId,
    Dictionary<string, string> ParentValues,
    Dictionary<string, string> Values,
    int Tab = 0,
    string Search = "",
    int Offset = 0,
    string? SelectedId = null,
    string? Fingerprint = null,
    string? PickerToken = null,
    bool Cancelled = false,
    string? ConfirmationToken = null,
    int? ConfirmationAnswer = null,
    string? InputAnswer = null,
    bool? InputCancelled = null);

/// <summary>
/// Every member is optional, so a result can carry picker data, an applied child result, a
/// confirmation request, or any mix of these.
/// </summary>
public sealed record InvoiceChildPickerResult(
    FormFieldPickerResult? Picker = null,
    InvoiceChildResult? Applied = null,
    FormConfirmationCommand? ConfirmationRequested = null);

/// <summary>
/// Deserialization throws a JsonException for any JSON property that matches no member, so a
/// misspelled field fails instead of being silently ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record InvoiceChildObjectRequest(
    string SessionId,
    string ChildSessionId,
    string Button,
    Dictionary<string, string> ParentValues,
    Dictionary<string, string> Values,
    string Format = "C6",
    bool Country = false,
    bool Marking = false,
    string? Sender = "",
    AddressPrintLayout? Layout = null,
    bool Design = false,
    bool SaveLayout = false,
    string LayoutRevision = "none",
    int? ButtonItem = null);
