using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal static partial class SourceLocalDirectories {
    /// <summary>
    /// Paths of 240 characters or more get the \\?\ prefix, unless it is already there.
    /// </summary>
    internal static string NativePath(string absolute) => absolute.Length >= 240 && !absolute.StartsWith(@"\\?\", StringComparison.Ordinal) ? @"\\?\" + absolute : absolute;
    internal static bool Exists(string value, CancellationToken ct = default) => Exists(value, true, ct, false);
    internal static bool FileExists(string value, CancellationToken ct = default) => Exists(value, false, ct, false);
    /// <summary>
    /// Create goes through the same check as Exists with creation turned on.
    /// </summary>
    internal static bool Create(string value, CancellationToken ct = default) => Exists(value, true, ct, true);
    private static PascalRuntimeException Failure(string code, string message) => new([new PascalDiagnostic(code, message)]);
    /// <summary>
    /// Network and device paths are refused; only local paths are handled.
    /// </summary>
    private static PascalRuntimeException NetworkScope(string prefix, string function) => Failure(prefix + "_network_scope", function + ": ścieżki sieciowe i urządzenia wymagają osobnego kontekstu dostępu. Obsługiwane są ścieżki lokalne.");
    private static PascalRuntimeException LinkScope(string prefix, string function) => Failure(prefix + "_link_scope", function + ": ścieżka zawiera dowiązanie lub punkt montowania. Wskaż bezpośrednią ścieżkę lokalną.");
}
