/*
 * Defines the records that carry a standard invoice's source data in and its built snapshot with
 * warnings out, plus an exception pairing an error code with its message. Variables, Comments and
 * AdditionalRootNodes default to empty collections, so callers may leave them out.
 */
using System.Xml.Linq;

namespace RalroRen.Web.Printing;

public sealed record LegacyStandardInvoiceInput
{
    public required IReadOnlyDictionary<string, string> Header { get; init; }
    public required IReadOnlyDictionary<string, string> Company { get; init; }
    public required IReadOnlyDictionary<string, string> PrintOptions { get; init; }
    public required IReadOnlyList<LegacyInvoiceLineSnapshot> Lines { get; init; }
    public required LegacyInvoiceVatSnapshot Vat { get; init; }
    public required IReadOnlyDictionary<string, string> PaymentValues { get; init; }
    public IReadOnlyDictionary<string, string> Variables { get; init; }
        = new Dictionary<string, string>();
    public IReadOnlyList<LegacyInvoiceCommentSnapshot> Comments { get; init; } = [];
    public IReadOnlyList<XElement> AdditionalRootNodes { get; init; } = [];
}

public sealed record LegacyStandardInvoiceData(
    LegacyInvoiceSnapshot Snapshot,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Deriving from NotSupportedException lets callers catch it as that type while still reading Code.
/// </summary>
public sealed class LegacyStandardInvoiceException(string code, string message)
    : NotSupportedException(message)
{
    public string Code { get; } = code;
}
