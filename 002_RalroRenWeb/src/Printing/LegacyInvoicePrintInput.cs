/*
 * Immutable record that gathers what is needed to print one invoice: required invoice data,
 * formatting, seller exemption rows and preparation time, plus barcode, font and margin settings
 * that have defaults.
 */
using System;
using System.Collections.Generic;

namespace RalroRen.Web.Printing;

public sealed record LegacyInvoicePrintInput
{
    public required LegacyStandardInvoiceInput Data { get; init; }
    public required LegacyTemplateFormatSettings Formatting { get; init; }
    /// <summary>
    /// Each list entry is one row mapping string keys to string values.
    /// </summary>
    public required IReadOnlyList<IReadOnlyDictionary<string, string>> SellerExemption { get; init; }
    public required DateTimeOffset PreparedAt { get; init; }
    public string BarcodeType { get; init; } = "code39";
    /// <summary>
    /// Unlike the other optional settings, this has no default, so it stays null unless an
    /// initializer sets it.
    /// </summary>
    public string TemplateFile { get; init; }
    public string FontFamily { get; init; } = "Trebuchet MS";
    public int FontSizePoints { get; init; } = 9;
    public string RequestedNativeStyle { get; init; } = "";
    public decimal MarginTopCentimeters { get; init; } = 0.8m;
    public decimal MarginRightCentimeters { get; init; } = 0.8m;
    public decimal MarginBottomCentimeters { get; init; } = 0.8m;
    public decimal MarginLeftCentimeters { get; init; } = 0.8m;
}
