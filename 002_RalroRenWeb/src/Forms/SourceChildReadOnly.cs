/*
 * Decides whether read-only menu scripts may run on a child source, and supplies the in-memory
 * invoice and document draft rows those scripts should see. Invoice returns draft rows for a saved
 * purchase correction or for an unsaved sales invoice, and throws a 409 error if the snapshot
 * belongs to another record. InvoiceVersion and InvoiceSource turn that snapshot into a version
 * hash and a memory table. Draft and DraftIds do the same for generic unsaved documents.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal static class SourceChildReadOnly {
    /// <summary>
    /// A host function counts as read-only when its contract, described against the navigation
    /// host's capabilities, is read-only.
    /// </summary>
    internal static bool Function(string name)
        => SourceHostContracts.ReadOnly(SourceHostContracts.Describe(name, NavigationPascalHost.Capabilities));
    internal static bool Supports(PascalPreparedScript prepared, string hook)
        => SourceActionPlan.Analyze(prepared, hook, NavigationPascalHost.Capabilities).ReadOnly;
    /// <summary>
    /// Besides general menu support, sales invoice lines count when linked to dk_faktury_pr by
    /// id_dokumentu with no read query and with a single script.
    /// </summary>
    internal static bool SupportsSource(LegacyFormShowTable source)
        => SourceChildMenuActions.Supports(source) || source.Adapter == "invoice-lines" &&
            source.ParentLink is { ChildTable: "dk_faktury_pr", ChildField: "id_dokumentu", ReadQuery: null } &&
            source.QueryAttributes.GetValueOrDefault("idname") == "sprzedaz" &&
            !string.IsNullOrWhiteSpace(SourceChildMenuActions.Script(source));
    internal static InvoiceDraftSnapshot? Invoice(FormSessions.Lease lease, LegacyFormShowTable source, InvoiceDraftRows? drafts) {
        // Saved purchase corrections use their draft only when it belongs to the open record, and
        // return nothing if no row changed.
        if (drafts is not null && lease.Scope.Module == "04_faktury" &&
            InvoiceChildService.IsPurchaseCorrection(lease.Context) &&
            InvoiceChildService.SupportsSavedDocument(lease.Context) &&
            InvoiceChildService.PurchaseCorrectionTable(source)) {
            var corrections = drafts.Snapshot(lease.Id, lease.Scope);
            if (corrections.RelationId.ToString(CultureInfo.InvariantCulture) != lease.Scope.RecordId)
                throw new ApiException(409, "invoice_draft_scope", "Pozycje nie odpowiadają tej otwartej korekcie.");
            return corrections.HasChanges ? corrections : null;
        }
        // In every other case, only an unsaved sales invoice form (record "0") with invoice-line
        // rows on dk_faktury_pr gets a snapshot.
        if (drafts is null || lease.Scope.RecordId != "0" || lease.Scope.Module != "04_faktury" ||
            lease.Scope.FormKey != "dk_faktury:idsprzedazowa" || source.Adapter != "invoice-lines" ||
            source.ParentLink is not { ChildTable: "dk_faktury_pr", ChildField: "id_dokumentu" } ||
            source.QueryAttributes.GetValueOrDefault("idname") != "sprzedaz")
            return null;
        var snapshot = drafts.Snapshot(lease.Id, lease.Scope);
        // Unsaved drafts use negative relation ids; a snapshot that is not negative or does not
        // match the context's draft id is refused.
        return snapshot.RelationId < 0 && snapshot.RelationId == lease.Context.DraftRelationId ? snapshot
            : throw new ApiException(409, "invoice_draft_scope", "Pozycje nie odpowiadają tej otwartej fakturze.");
    }
    /// <summary>
    /// Hashes "relation|id:version;..." with SHA-256 into uppercase hex; relation -3 with row 5 at
    /// version 2 hashes "-3|5:2". Row order changes the result.
    /// </summary>
    internal static string? InvoiceVersion(InvoiceDraftSnapshot? snapshot)
        => snapshot is null ? null : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{snapshot.RelationId.ToString(CultureInfo.InvariantCulture)}|{string.Join(';', snapshot.Rows.Select(row => $"{row.Id.ToString(CultureInfo.InvariantCulture)}:{row.Version}"))}")));
    internal static (string Table, IReadOnlyList<(string Name, object? Value)> Fields) InvoiceSource(
        InvoiceDraftSnapshot snapshot, IEnumerable<(string Name, string Type)> physical)
        => SourceChildMemoryTable.Read("dk_faktury_pr", snapshot.RelationId,
            snapshot.Rows.Select(row => new SourceChildMemoryRow(row.Id, row.Values)).ToArray(), physical,
            "id_dokumentu", "@draft_");
    internal static SourceDocumentDraft? Draft(FormSessions.Lease lease, LegacyFormShowTable source)
        => lease.Scope.RecordId != "0" || source.ParentLink is not { } parentLink
            ? null
            : (SourceFormDraft.Get(lease.Context)?.Table(source) ?? SourceDocumentDraft.Get(lease.Context)) is { } value &&
            value.ParentTable == lease.Plan.Form.Table && value.ChildTable == parentLink.ChildTable &&
            value.RelationId == lease.Context.DraftRelationId && value.Rows.Count is > 0 and <= 200 ? value : null;
    internal static IReadOnlySet<string>? DraftIds(FormSessions.Lease lease, LegacyFormShowTable source) {
        var draft = Draft(lease, source);
        // Explicit row keys are used as they are; otherwise rows get synthetic ids, so three rows
        // give "-1", "-2", "-3".
        if (draft?.RowKeys is not null)
            return draft.RowKeys.Select(key => key.ToString(CultureInfo.InvariantCulture)).ToHashSet(StringComparer.Ordinal);
        draft = Draft(lease, source);
        return draft is null ? null : Enumerable.Range(1, draft.Rows.Count).Select(i => (-i).ToString(CultureInfo.InvariantCulture))
            .ToHashSet(StringComparer.Ordinal);
    }
}
