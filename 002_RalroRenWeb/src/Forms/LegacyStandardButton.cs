/*
 * Immutable record of a legacy button's caption, state, layout conditions and position.
 */
namespace RalroRen.Web.Forms;

public sealed record LegacyStandardButton(
    string Name,
    string Component,
    string Caption,
    bool Hidden,
    bool Enabled,
    IReadOnlyList<LegacyLayoutCondition> Conditions)
{
    /// <summary>
    /// Size defaults to 110 by 30 unless an object initializer overrides it.
    /// </summary>
    public int Width { get; init; } = 110;

    public int Height { get; init; } = 30;

    public int Left { get; init; }

    public string Shortcut { get; init; }
}
