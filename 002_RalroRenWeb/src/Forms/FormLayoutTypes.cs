/*
 * Immutable records for a legacy form layout; a section contains its pages, while a panel points
 * to its section and page by identity and name instead of being nested.
 */
namespace RalroRen.Web.Forms;

public sealed record LegacyFormSection(
    string SourceIdentity,
    string Name,
    string Caption,
    int Order,
    string Target,
    string PageStyle,
    int? Width,
    int? Height,
    bool Hidden,
    IReadOnlyDictionary<string, string> Attributes,
    IReadOnlyList<LegacyLayoutCondition> Conditions,
    IReadOnlyList<LegacyFormPage> Pages);

public sealed record LegacyFormPanel(
    string SourceIdentity,
    string ParentIdentity,
    string Kind,
    string Name,
    string Caption,
    int Order,
    string Target,
    string SectionIdentity,
    string SectionName,
    string PageIdentity,
    string PageName,
    bool Hidden,
    IReadOnlyDictionary<string, string> Attributes,
    IReadOnlyList<LegacyLayoutCondition> Conditions)
{
    /// <summary>
    /// Outside the positional parameters, so it can be set only by an initializer or a with
    /// expression, and Deconstruct leaves it out.
    /// </summary>
    public bool Locked { get; init; }
}
