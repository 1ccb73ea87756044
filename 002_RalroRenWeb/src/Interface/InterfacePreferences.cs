/*
 * Holds a user's language, colors and typography alongside the global colors, typography and
 * revision, plus two boolean flags.
 */
namespace RalroRen.Web.Interface;

public sealed record InterfacePreferences(
    string ConnectionId,
    string UserId,
    string Language,
    InterfaceColors Colors,
    InterfaceColors GlobalColors,
    string GlobalRevision,
    bool UsesGlobalColors,
    bool CanApplyToAll)
{
    /// <summary>
    /// Defaults to InterfaceTypography.Default unless an initializer sets it; null is still
    /// allowed.
    /// </summary>
    public InterfaceTypography? Typography { get; init; } = InterfaceTypography.Default;

    public InterfaceTypography? GlobalTypography { get; init; } = InterfaceTypography.Default;
}
