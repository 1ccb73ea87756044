/*
 * Holds two fixed sets of template modifier names, matched exactly: those handled natively and
 * those passed through.
 */
using System.Collections.Frozen;

namespace RalroRen.Web.Printing;

public static class LegacyTemplateModifiers
{
    public static readonly FrozenSet<string> Native =
    [
        "image", "autobreak", "format", "substring", "date", "nip", "nl2br", "strip_tags", "loginuser", "datetime",
        "price", "value", "bool", "qty", "abs", "barcode", "barcode_src", "qrcode", "qrcode_src", "words"
    ];

    /// <summary>
    /// "barcode_src " keeps its trailing space, so it differs from Native's "barcode_src".
    /// </summary>
    public static readonly FrozenSet<string> SourcePassthrough = ["check", "checkbox", "word", "date hh", "barcode_src "];
}
