/*
 * Nested records that FormService uses to group delivery details, related child-list updates, save
 * outcomes and column descriptions as plain values.
 */
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private sealed partial record ChildTrainingPending
    {
    }

    /// <summary>
    /// Positional record, so two deliveries are equal only when all four values match, Credential
    /// included.
    /// </summary>
    private sealed record CruDelivery(string Agreement, Guid RemoteId, string Reason, string Credential);

    internal sealed record RelatedChildListUpdate(
        string SourceIdentity,
        ChildListState State,
        PascalExecutionContext Parent,
        AfterAddParentSave? SavedParent = null,
        bool RefreshedProductBarcodes = false);

    /// <summary>
    /// A result built from only the five required values reads as saved, with no close requested
    /// and no printing host.
    /// </summary>
    internal sealed record SaveTransactionResult(
        PascalExecutionContext Context,
        Dictionary<string, string> Stored,
        List<HookRun> Runs,
        PascalMessage[] Messages,
        IReadOnlyList<Dictionary<string, string>> CorrectionRows,
        bool Saved = true,
        bool CloseRequested = false,
        SourcePrintHost? Printing = null,
        string? ClosedStoredId = null)
    {
        /// <summary>
        /// Init-only and outside the positional list, so it stays null unless set in an object
        /// initializer.
        /// </summary>
        internal RelatedChildListUpdate? RelatedChildList { get; init; }

        internal string? SavedRecordId { get; init; }
    }

    /// <summary>
    /// Extra defaults to an empty string, not null.
    /// </summary>
    private sealed record Column(string Name, string Key, string Type, string Extra = "");

    private sealed partial record TemplateQuery(string Attribute, string Sql, IReadOnlyDictionary<string, string> Legend);
}
