/*
 * Immutable outcome of an inline edit: whether it saved, the field's value, version, type and
 * editor, its options and messages; the refresh, custom-value and length extras are optional init
 * properties.
 */
#nullable enable
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

public sealed record NavigationInlineResult(
    bool Saved,
    string RecordId,
    string Field,
    string Value,
    string Version,
    string Type,
    string Editor,
    IReadOnlyList<NavigationFieldOption> Options,
    IReadOnlyList<PascalMessage> Messages)
{
    public SourceNoModalRefreshCommand? RefreshNoModal { get; init; }
    public bool AllowsCustomValue { get; init; }
    public int? MaxLength { get; init; }
}
