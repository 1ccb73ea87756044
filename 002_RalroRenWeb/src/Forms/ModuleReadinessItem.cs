/*
 * Immutable per-module readiness summary with counts of forms, supported hooks and tables, schema
 * support and diagnostic messages.
 */
namespace RalroRen.Web.Forms;

public sealed record ModuleReadinessItem(string Name, int Forms, int SaveHooksSupported, int Tables, bool SchemaSupported, IReadOnlyList<string> Diagnostics)
{
    public int LifecycleSupported { get; init; }
    public int SourceSavePreflightSupported { get; init; }
}
