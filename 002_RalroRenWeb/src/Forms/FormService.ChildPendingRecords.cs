/*
 * Declares private records nested in FormService that hold pending child-source and child-training
 * state: session, scope, ids, XML, scripts, rows and, for sources, answers and an expiry time.
 * ChildRecordDialog and ChildRecordReturn tie arguments to a pending source. Extra state goes in
 * init-only properties set by object initializers.
 */
using System.Collections.Generic;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private sealed record ChildSourcePending(string Session, FormSessionScope Scope, string Source, string Key, string[] Ids, string ParentVersion, string Xml, IReadOnlyDictionary<string, string> Scripts, string Rows, IReadOnlyList<string> Answers, SourceHttpEffects HttpEffects, DateTimeOffset Expires, string? ParentValues = null)
    {
        internal IReadOnlyDictionary<string, string>? CellPages { get; init; }
        internal string? FirstCellPage { get; init; }
        internal Navigation.SourceListInputFlow Flow { get; init; }
        internal Navigation.SourceMenuSchema Schema { get; init; }
        internal Navigation.NavigationStockSnapshot Stock { get; init; }
        /// <summary>
        /// Stays "text" when an initializer leaves it unset.
        /// </summary>
        internal string InputKind { get; init; } = "text";
        internal ChildPreviewEntry? PreviewEntry { get; init; }
        /// <summary>
        /// Starts as an empty list, so it can be enumerated without a null check when no
        /// initializer sets it.
        /// </summary>
        internal IReadOnlyList<ChildRecordReturn> Dialogs { get; init; } = [];
    }
    private sealed record ChildRecordReturn(string[] Arguments, ListRecordResult Result);
    /// <summary>
    /// Pairs a pending child source with its arguments, open command and owning cancellation token.
    /// </summary>
    private sealed record ChildRecordDialog(ChildSourcePending Pending, string[] Arguments, FormOpenCommand Command, System.Threading.CancellationToken Owner);

    private sealed partial record ChildTrainingPending(string Session, FormSessionScope Scope, string Source, string Key, string[] Ids, string ParentVersion, string Xml, IReadOnlyDictionary<string, string> Scripts, string Rows)
    {
        internal IReadOnlyDictionary<string, string>? CellPages { get; init; }
    }
}
