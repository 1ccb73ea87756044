/*
 * Models the outcome of planning a source form's XML events. Each event carries its action, name,
 * SQL statements and ordered steps, and each step pairs SQL with a hook call. The plan bundles
 * these events with diagnostics, the fields they reference and per-field empty numeric values.
 */
using System.Collections.Frozen;
using System.Runtime.CompilerServices;
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed record SourceXmlFunction(
    string Hook,
    IReadOnlyList<string> Arguments);

public sealed record SourceXmlEventStep(
    string Sql,
    SourceXmlFunction Function) {
    internal SourceXmlSaveOperation Operation { get; init; }
}

public sealed record SourceSqlFormEvent(
    string Action, string Name, IReadOnlyList<string> Statements) {
    public IReadOnlyList<SourceXmlEventStep> Steps { get; init; } =
        [];
}

public sealed class SourceFormXmlEventPlan {
    internal SourceFormXmlEventPlan(
        IReadOnlyList<SourceSqlFormEvent> events,
        IReadOnlyList<string> diagnostics,
        IReadOnlySet<string> fields,
        IReadOnlyDictionary<string, object>? emptyNumericValues = null) {
        Events = events;
        Diagnostics = diagnostics;
        Fields = fields;
        // A null map becomes the shared empty frozen dictionary, so readers never need a null
        // check.
        EmptyNumericValues = emptyNumericValues ??
            FrozenDictionary<string, object>.Empty;
    }

    public IReadOnlyList<SourceSqlFormEvent> Events { get; }
    public IReadOnlyList<string> Diagnostics { get; }
    /// <summary>
    /// A single diagnostic is enough to mark the whole plan unsupported.
    /// </summary>
    public bool Supported => Diagnostics.Count == 0;
    internal IReadOnlySet<string> Fields { get; }
    internal IReadOnlyDictionary<string, object> EmptyNumericValues { get; }
}
