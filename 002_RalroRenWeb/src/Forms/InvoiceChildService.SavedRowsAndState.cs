/*
 * Reads and writes the saved positions of an invoice correction and checks that the parent
 * document still matches the open session. Saved rows are read only for a positive parent id and
 * draft rows only for a negative private relation id, both through ReadNativeRowsAsync.
 * ApplySavedSnapshotAsync reads the current rows for update, compares them with the snapshot's
 * stored digests, then removes, inserts and updates inside one transaction and returns a map from
 * snapshot row id to stored id. RequireCurrentSavedParentAsync rejects a parent that is missing,
 * locked, deleted, changed or relinked.
 */
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using System.Globalization;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class InvoiceChildService
{
    private const string Product = "dk_faktury_pr:sprzedaz";

    /// <summary>
    /// True only for a records or query adapter linked from dk_faktury to dk_faktury_pr on
    /// id_dokumentu, whose where clause with all whitespace removed is exactly the id filter and
    /// whose idname is zakup; "dk_faktury_pr.id_dokumentu = :id:" passes, a where with an extra
    /// condition does not.
    /// </summary>
    internal static bool PurchaseCorrectionTable(LegacyFormShowTable source) =>
        source.Adapter is "source-records" or "source-query" &&
        source.ParentLink is { } link &&
        link.ParentTable == "dk_faktury" && link.ChildTable == "dk_faktury_pr" && link.ChildField == "id_dokumentu" &&
        string.Concat(source.QueryAttributes.GetValueOrDefault("where", "").Where(c => !char.IsWhiteSpace(c))) == "dk_faktury_pr.id_dokumentu=:id:" &&
        source.QueryAttributes.GetValueOrDefault("idname") == "zakup";
    /// <summary>
    /// Purchase corrections get their own position form key; every other parent uses the sales key.
    /// </summary>
    internal static string PositionFormKey(PascalExecutionContext parent) => IsPurchaseCorrection(parent) ? "dk_faktury_pr:zakup" : Product;
    public static async Task<IReadOnlyList<Dictionary<string, string>>> ReadSavedRowsAsync(DbConnection c,
        DbTransaction? tx, ConnectionInfo info, string parentId, bool forUpdate, CancellationToken ct)
    {
        // NumberStyles.None rejects signs, spaces and separators, so "-5", " 5" and "0" all end in
        // 422; only a positive plain-digit id reaches the query.
        if (!long.TryParse(parentId, NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id <= 0)
            throw new ApiException(422, "invoice_saved_scope", "Podaj zapisany dokument korekty.");
        return await ReadNativeRowsAsync(c, tx, info, id, forUpdate, ct);
    }
    /// <summary>
    /// Accepts only relation ids from -2,147,483,647 to -1,000,001; -1,000,000, anything above it
    /// and anything at or below -2,147,483,648 are refused with 409.
    /// </summary>
    internal static Task<IReadOnlyList<Dictionary<string, string>>> ReadDraftRowsAsync(DbConnection c,
        DbTransaction? tx, ConnectionInfo info, long relationId, CancellationToken ct)
    {
        // Private draft relations are native-only; never touch the legacy child table.
        if (relationId is >= -1_000_000 or < -2_147_483_647)
            throw new ApiException(409, "invoice_draft_scope", "Brak prywatnej relacji szkicu faktury.");
        return ReadNativeRowsAsync(c, tx, info, relationId, false, ct);
    }

    public static async Task<IReadOnlyDictionary<long, long>> ApplySavedSnapshotAsync(DbConnection c,
        DbTransaction tx, ConnectionInfo info, XmlForm childForm, InvoiceDraftSnapshot snapshot,
        FormSessionScope scope, CancellationToken ct, Func<Task>? beforeInsert = null,
        Func<InvoiceDraftRow, Task>? removeStored = null,
        IReadOnlyDictionary<string, string>? invoiceLineTimesBeforeClose = null)
    {
        // Rejects the snapshot before any write when it is not for an existing document or belongs
        // to another record, holds a negative row id, removes a row without a positive id, removes
        // without permission or a removal callback, or adds rows (null StoredVersion) when adding
        // is not allowed.
        if (!snapshot.ExistingDocument || snapshot.RelationId.ToString(CultureInfo.InvariantCulture) != scope.RecordId ||
            snapshot.Rows.Any(row => row.Id < 0) ||
            snapshot.RemovedRows.Any(row => row.Id <= 0) ||
            (snapshot.RemovedRows.Count > 0 && (!snapshot.AllowSavedRemove || removeStored is null)) ||
            (!snapshot.AllowSavedAdd && snapshot.Rows.Any(row => row.StoredVersion is null)))
            throw new ApiException(409, "invoice_draft_scope", "Pozycje nie odpowiadają otwartej fakturze.");
        // The current rows are requested for update inside tx, so the comparison below and the
        // writes that follow use the same transaction.
        var current = await ReadSavedRowsAsync(c, tx, info, scope.RecordId, true, ct);
        var originals = snapshot.Rows.Where(row => row.StoredVersion is not null)
            .Concat(snapshot.RemovedRows).ToArray();
        // Every stored row must appear exactly once among the snapshot's kept and removed rows
        // with a matching digest; if the database holds rows 7 and 9 but the snapshot knew only 7,
        // the counts differ and the save stops with invoice_rows_changed.
        if (originals.Select(row => row.Id).Distinct().Count() != originals.Length ||
            current.Count != originals.Length ||
            current.Any(row => !originals.Any(original =>
                original.Id.ToString(CultureInfo.InvariantCulture) == row.GetValueOrDefault("id")
                && original.StoredVersion == InvoiceDraftRows.Digest(row))))
            throw new ApiException(409, "invoice_rows_changed", "Pozycje dokumentu zmieniły się od otwarcia. Otwórz fakturę ponownie przed zapisem.");
        var ids = new Dictionary<long, long>();
        // removeStored is non-null here whenever RemovedRows is non-empty, because the check above
        // throws otherwise; removals run before any insert or update.
        foreach (var row in snapshot.RemovedRows) await removeStored!(row);
        foreach (var row in snapshot.Rows)
        {
            if (row.StoredVersion is null)
            {
                if (beforeInsert is not null) await beforeInsert();
                // New rows are stored through MaterializeAsync after the optional beforeInsert
                // hook, and their snapshot id maps to the returned stored id; a repeated snapshot
                // id makes Dictionary.Add throw.
                ids.Add(row.Id, await MaterializeAsync(c, tx, info, childForm, row.Values, scope, ct));
            }
            else
            {
                // Existing rows are written only when marked Changed, but each one still maps to
                // its own id so the result covers every snapshot row.
                if (row.Changed) await UpdateMaterializedAsync(c, tx, info, childForm, row.Values, scope,
                    row.Id, snapshot.RelationId, ct);
                ids.Add(row.Id, row.Id);
            }
        }
        return ids;
    }

    private async Task RequireCurrentSavedParentAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info,
        FormSessions.Lease lease, CancellationToken ct, bool forUpdate = true)
    {
        // Record id "0" marks a parent not yet saved, which has no stored row to check.
        if (lease.Scope.RecordId == "0") return;
        var database = info.Database;
        var row = await FormService.ReadRecord(c, tx, database, "dk_faktury", lease.Scope.RecordId, forUpdate, ct)
            ?? throw new ApiException(409, "record_missing", "Dokument korekty już nie istnieje.");
        // A lock_row of "1" or any row_status other than null, empty or "0" counts as locked or
        // deleted.
        if (row.GetValueOrDefault("lock_row") == "1" || row.GetValueOrDefault("row_status") is not (null or "" or "0"))
            throw new ApiException(422, "invoice_source_locked", "Źródłowy dokument zablokowano lub usunięto. Otwórz go ponownie.");
        // The stored version must equal the one captured in the lease, so a save made elsewhere
        // since opening is refused.
        if (FormService.StoredVersion(row) != lease.Version)
            throw new ApiException(409, "record_changed", "Korekta zmieniła się od otwarcia. Otwórz ją ponownie.");
        var purchase = IsPurchaseCorrection(lease.Context);
        InvoiceDocumentPolicy.RequireStableCorrectionKind(row.GetValueOrDefault("id_dl"),
            lease.Context.Values.GetValueOrDefault("id_dl"), purchase);
        // For sales corrections, document kind "4" on either the stored row or the session values
        // triggers the editability check.
        if (!purchase && (row.GetValueOrDefault("id_dl") == "4" || lease.Context.Values.GetValueOrDefault("id_dl") == "4"))
            InvoiceDocumentPolicy.RequireEditable(lease.Context, row);
        if (!SameSavedReference(row.GetValueOrDefault("id_korektyref"), lease.Context.Values.GetValueOrDefault("id_korektyref")))
            throw new ApiException(409, "invoice_draft_scope", "Powiązanie korekty nie odpowiada otwartej sesji.");
    }
    /// <summary>
    /// Null and empty count as "0", so a missing reference equals "0"; other values compare as
    /// exact strings, so "07" differs from "7".
    /// </summary>
    private static bool SameSavedReference(string? left, string? right) =>
        (string.IsNullOrEmpty(left) ? "0" : left) == (string.IsNullOrEmpty(right) ? "0" : right);

    /// <summary>
    /// Per-child editing state bound to one parent session and scope; the source XML is copied
    /// through the XDocument copy constructor so later changes to the caller's document do not
    /// reach it, and after construction only Plan (via ReloadSources) and the fields can change.
    /// </summary>
    private sealed class ChildState
    {
        internal PascalExecutionContext Context;
        internal string? StoredPrintVersion;
        internal DateTimeOffset LastUsed = DateTimeOffset.UtcNow;
        internal string ProductQuery = "", ProductField = "nazwa";
        internal IReadOnlyList<SourceProductChoice> ProductChoices = [];
        internal FieldPickerState? ProductPicker;
        internal ChildHintSelection? HintSelection;

        public ChildState(string parentSession, FormSessionScope scope, FormLifecyclePlan plan, XDocument source,
            PascalExecutionContext context, long rowId, string version, string sourceIdentity)
        {
            ParentSession = parentSession;
            Scope = scope;
            Plan = plan;
            Source = new XDocument(source);
            Context = context;
            RowId = rowId;
            Version = version;
            SourceIdentity = sourceIdentity;
        }

        internal string ParentSession { get; }
        internal FormSessionScope Scope { get; }
        internal FormLifecyclePlan Plan { get; private set; }
        internal void ReloadSources() => Plan = Plan.ReloadSources();
        internal XDocument Source { get; }
        internal long RowId { get; }
        internal string Version { get; }
        internal string SourceIdentity { get; }
    }
    internal sealed record SourceProductChoice(InvoiceChildProductChoice Public, string SourceId, string Csv);
    /// <summary>
    /// Holds an auto-hint prompt with its query, the child and parent values it was built from, its
    /// result rows and an expiry time.
    /// </summary>
    private sealed record ChildHintSelection(SourceAutoHints.Prompt Prompt, string Query, string Values,
        string ParentValues, IReadOnlyList<SourceAutoHints.Row> Rows, DateTimeOffset Expires);
}
