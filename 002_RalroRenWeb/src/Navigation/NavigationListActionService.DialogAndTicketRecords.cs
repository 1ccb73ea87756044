/*
 * Defines private immutable records holding the service's photo list tickets, list scanner calls,
 * record dialog results and pending prompt state; tickets and pending prompts each carry an expiry
 * time.
 */
using RalroRen.Web.Forms;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    private sealed record PhotoListTicket(
        SourcePhotoListReview Review,
        DateTimeOffset Expires)
    {
        /// <summary>
        /// Ordinal comparison makes keys case-sensitive and culture-independent, so "Ref" and "ref"
        /// are separate entries.
        /// </summary>
        internal IReadOnlyDictionary<string, PhotoLinkedValue> Linked { get; init; } =
            new Dictionary<string, PhotoLinkedValue>(StringComparer.Ordinal);
        internal PhotoChoiceSet Choices { get; init; }
    }
    private sealed record ListScanner(
        SourceScannerCall Call,
        NavigationItem Definition,
        NavigationContextRequest Request,
        FormSessionScope Scope,
        IReadOnlyDictionary<string, string> Sources);
    private sealed record RecordDialogReturn(
        IReadOnlyList<string> Arguments,
        FormService.ListRecordResult Result);
    private sealed record RecordDialogPending(
        Pending Pending,
        IReadOnlyList<string> Arguments,
        FormOpenCommand Command);
    private sealed partial record Pending(
        NavigationContextRequest Request,
        NavigationItem Definition,
        FormSessionScope Scope,
        IReadOnlyDictionary<string, string> Sources,
        IReadOnlyList<string> Answers,
        DateTimeOffset Expires)
    {
        internal string GalvenoSnapshot { get; init; }
        internal SourceListInputFlow? Flow { get; init; }
        internal SourceMenuSchema? Schema { get; init; }
        internal NavigationStockSnapshot? Stock { get; init; }
        internal string FileSession { get; init; } = "";
        internal string ThreadWindowBinding { get; init; }
        /// <summary>
        /// The initializer runs once per construction, so each new Pending gets its own instance,
        /// but a with-expression copy shares the same one.
        /// </summary>
        internal SourceHttpEffects HttpEffects { get; init; } = new();
        /// <summary>
        /// Stays "text" unless a caller sets another kind.
        /// </summary>
        internal string InputKind { get; init; } = "text";
        internal string GoogleConnectionStamp { get; init; }
        internal string StagedAnswer { get; init; }
        internal IReadOnlySet<string> Files { get; init; } =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Starts empty rather than null, so callers can enumerate it without a null check; record
        /// equality compares this list by reference.
        /// </summary>
        internal IReadOnlyList<RecordDialogReturn> Dialogs { get; init; } =
            [];
    }
}
