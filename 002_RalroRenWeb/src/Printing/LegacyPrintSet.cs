/*
 * Declares combinable print copy flags and an adapter that formats template requests for the
 * modifiers it supports.
 */
namespace RalroRen.Web.Printing;

[Flags]
public enum PrintCopy
{
    Default = 0,
    Original = 1,
    Copy = 2,
    OriginalAndCopy = Original | Copy,
    Duplicate = 4
}

public interface ILegacyTemplateFormattingAdapter
{
    bool Supports(string modifier);
    string Format(LegacyTemplateFormatRequest request);
}
