/*
 * Immutable request and result shapes for form source queries, each a positional record whose
 * members compare by value. Only SourceIdentity is required; the other constructor arguments
 * default to null or fixed numbers.
 */
using System.Collections.Generic;
namespace RalroRen.Web.Forms
{
    public sealed record SourceSummaryRequest(
        string SourceIdentity,
        string? SessionId = null,
        IReadOnlyList<string>? SelectedIds = null,
        Dictionary<string, string>? Values = null,
        string? Search = null,
        SourceChildSearchOptions? SearchOptions = null)
    {
        /// <summary>
        /// Not a constructor parameter, so it is set in an object initializer and stays null
        /// otherwise.
        /// </summary>
        public BranchFormOrigin? BranchOrigin { get; init; }
    }

    /// <summary>
    /// Built with only SourceIdentity, this request carries Limit 50 and Offset 0.
    /// </summary>
    public sealed record SourceChildPreviewRequest(
        string SourceIdentity,
        string? SessionId = null,
        int Limit = 50,
        int Offset = 0,
        Dictionary<string, string>? Values = null,
        string? Search = null,
        SourceChildSearchOptions? SearchOptions = null)
    {
        public bool DeferEditor { get; init; }
        public string? AppliedSelectionRevision { get; init; }
        public IReadOnlyDictionary<string, string>? RetainCellPages { get; init; }
        public BranchFormOrigin? BranchOrigin { get; init; }
    }

    public sealed record SourceChildSelection(string Revision, string RecordId, string? Diagnostic = null);

    public sealed record LegacyChildPhysicalColumn(
        string Name,
        string Type,
        string Caption,
        bool Visible);
}
