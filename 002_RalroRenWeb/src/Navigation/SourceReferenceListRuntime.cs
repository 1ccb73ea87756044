using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

internal sealed record SourceReferenceListEntry(IReadOnlyDictionary<string, string> Sources)
{
    /// <summary>
    /// Entries are equal only with the same key count and identical values per key; key order does
    /// not matter.
    /// </summary>
    internal bool Same(SourceReferenceListEntry? other) => other is not null && Sources.Count == other.Sources.Count && Sources.All(p => other.Sources.GetValueOrDefault(p.Key) == p.Value);

    /// <summary>
    /// A list action whose handler reaches ImportujKursy on any branch works on the reference list
    /// itself: its entry holds the hashes of the script sources, so a later check can tell whether
    /// they changed. Any other handler, or a list without exactly one script, gives null.
    /// </summary>
    internal static SourceReferenceListEntry? Resolve(NavigationItem definition, NavigationContextAction action, Modules.ModuleStartupRuntime startup)
    {
        if (definition.ListScripts.Count != 1 || action.Handler.Length == 0) return null;
        var source = definition.ListScripts[0];
        var script = startup.PrepareList(source.Module, source.File, action.Handler);
        if (!script.Analysis.IsSupported) throw new PascalRuntimeException(script.Analysis.Diagnostics);
        return script.InspectAllBranchNativeCalls(action.Handler).Any(call => call.Name.Equals("ImportujKursy", StringComparison.OrdinalIgnoreCase))
            ? new(script.SourceHashes)
            : null;
    }
}

internal sealed record SourceReferenceListWork(string Scope, string Token);
internal sealed record SourceReferenceListReply(string Token, Exception? Failure)
{
    /// <summary>
    /// Only reference_data_ errors become a Pascal raise at the active host call site, so the
    /// script can handle them; any other failure, or null, is returned unchanged. Without a call
    /// site, line and column are 0.
    /// </summary>
    internal static Exception? ForSource(Exception? failure, PascalExecutionContext context) => failure is ApiException api && api.Code.StartsWith("reference_data_", StringComparison.Ordinal) ? new PascalRuntimeException([new PascalDiagnostic("source_raise", api.Message, context.ActiveHostCallSite?.Line ?? 0, context.ActiveHostCallSite?.Column ?? 0, context.ActiveHostCallSite?.Routine, context.ActiveHostCallSite?.UnitName) { HostFunction = "ImportujKursy", Subject = api.Code }], new PascalRaisedException(api.Message)) : failure;
}
