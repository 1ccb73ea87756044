using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>ShowHelp(); emits an opaque lifecycle-only build directive; Dart enters history only after committing that build.</summary>
internal static class SourceSupportOpen
{
    /// <summary>
    /// This key in HostValues carries the open-support signal.
    /// </summary>
    internal const string Effect = "ui:OpenSupport";

    /// <summary>
    /// A fresh value on each call lets repeated calls be told apart from one another.
    /// </summary>
    internal static void Emit(PascalExecutionContext context) => context.HostValues[Effect] = Guid.NewGuid().ToString("N");
    internal static string? Read(PascalExecutionContext context) => context.HostValues.GetValueOrDefault(Effect);
}
