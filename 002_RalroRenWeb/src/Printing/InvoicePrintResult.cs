using System;
using System.Collections.Generic;

namespace RalroRen.Web.Printing;

/// <summary>
/// VAT totals computed for an invoice (net/vat/gross, currency, source and per-rate rows).
/// </summary>
public sealed record InvoicePrintTotals(
    decimal Net,
    decimal Vat,
    decimal Gross,
    string? Currency,
    string Source,
    IReadOnlyList<InvoiceVatTotal> VatRows);

/// <summary>
/// Output of the invoice print service: rendered HTML plus metadata
/// (template kind, warnings, computed totals).
/// </summary>
public sealed record InvoicePrintResult(
    string Html,
    string Template,
    string Mode,
    IReadOnlyList<string> Warnings,
    InvoicePrintTotals Totals,
    string TemplateSourceHash)
{
    /// <summary>
    /// Defaults to the shared empty array, so a result built without setting Sources never holds
    /// null and callers can enumerate it directly. Entries are LegacyTemplateSourceInfo, listed
    /// alongside the combined TemplateSourceHash.
    /// </summary>
    public IReadOnlyList<LegacyTemplateSourceInfo> Sources { get; init; } = Array.Empty<LegacyTemplateSourceInfo>();

    /// <summary>Paths like items[0].name that resolved to nothing while rendering bound text / attribute slots.</summary>
    public IReadOnlyList<string> MissingValuePaths { get; init; } = Array.Empty<string>();
}
