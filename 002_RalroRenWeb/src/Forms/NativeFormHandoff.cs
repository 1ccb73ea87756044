namespace RalroRen.Web.Forms;

/// <summary>
/// Carries non-serialisable host state from Pascal's open-form helpers to a
/// wrapper without adding source parameters, JSON wrappers, or wrapper-only code.
/// </summary>
internal sealed class NativeFormHandoff(FormOpenCommand command) : Exception
{
    /// <summary>
    /// The command is read by whatever catches this exception; the exception itself carries no
    /// message of its own.
    /// </summary>
    internal FormOpenCommand Command { get; } = command;

    /// <summary>
    /// Matching ignores case, so any casing of these helper names counts as an open-form call.
    /// </summary>
    internal static bool IsOpenFunction(string name) =>
        name.Equals("OpenForm", StringComparison.OrdinalIgnoreCase)
        || name.Equals("OpenFormModal", StringComparison.OrdinalIgnoreCase)
        || name.Equals("OpenModal", StringComparison.OrdinalIgnoreCase)
        || IsValuesFunction(name)
        || SourceFormOpenArguments.IsNoParent(name);

    internal static bool IsValuesFunction(string name)
        => name.Equals("OpenFormModalTSL", StringComparison.OrdinalIgnoreCase);
}
