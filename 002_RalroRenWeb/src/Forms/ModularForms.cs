/*
 * Immutable records model an invoice draft: rows of field values with hook runs and version data,
 * grouped in a snapshot that tracks removed rows.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms;

public sealed record InvoiceDraftRow(
    long Id,
    string Version,
    IReadOnlyDictionary<string, string> Values,
    IReadOnlyList<HookRun> Hooks)
{
    public string StoredVersion { get; init; }
    public bool Changed { get; init; }

    /// <summary>
    /// JsonIgnore keeps ChangeOrder out of System.Text.Json output and input.
    /// </summary>
    [JsonIgnore]
    internal long ChangeOrder { get; init; }
}

public sealed record InvoiceDraftSnapshot(
    long RelationId,
    IReadOnlyList<InvoiceDraftRow> Rows)
{
    /// <summary>
    /// Only a RelationId above zero counts as existing; zero or negative does not.
    /// </summary>
    public bool ExistingDocument => RelationId > 0;
    public bool AllowSavedAdd { get; init; }
    public bool AllowSavedRemove { get; init; }
    public IReadOnlyList<InvoiceDraftRow> RemovedRows { get; init; } = [];
    /// <summary>
    /// Removing a row counts as a change even when no remaining row is flagged.
    /// </summary>
    public bool HasChanges =>
        RemovedRows.Count > 0 || Rows.Any(row => row.Changed);
}
