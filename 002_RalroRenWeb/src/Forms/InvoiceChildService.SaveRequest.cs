/*
 * Saves invoice positions through a form session. SaveAsync checks presentation and module policy,
 * runs the before-save hook, then holds the session's command lease while the reconciler applies
 * validated values. ReadPositionsAsync loads a document's position rows as string dictionaries,
 * capped at 200.
 */
using RalroRen.Web;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using System.Data.Common;
using System.Globalization;
namespace RalroRen.Web.Forms;

public sealed partial class InvoiceChildService
{
    public async Task<InvoiceChildResult> SaveAsync(InvoiceChildSaveRequest request, CancellationToken ct)
    {
        const string module = "invoice_pz_dokument_set";
        const string key = "zatwierdz_pozycje";
        var parentId = InvoicePositionSource.RequiredId(request.ParentValues);
        // A failed presentation check throws 428 before any session lease is taken.
        if (!request.Validation.RequirePresentation(nameof(InvoiceChildService), nameof(SaveAsync), module, key, out _))
            throw new ApiException(428, "policy_presentation_required", "Odśwież widok ekranu przed zapisaniem faktury.", null);
        await FormUiLimits.RequireModuleAsync(module, ct);
        var keepParentDraft = await request.Validation.Wired.BeforeSaveAsync(module, new BeforeSaveRequest(request.ParentValues, request.Presentation, ct), ct);
        // The lease stays held until the method returns, covering the module check and the whole
        // reconcile.
        await using var lease = await FormSessions.Shared.AcquireCommandAsync(request.SessionId, ct);
        var script = lease.Session.Script;
        // The session must still run the same module, compared case-insensitively, or the save
        // stops with 422.
        if (!string.Equals(script.Module, module, StringComparison.OrdinalIgnoreCase))
            throw new ApiException(422, "form_session_changed", "Sesja ekranu zmieniła formularz.", null);
        var result = await new FormSourceReconciler().ApplyValidatedPersistedValuesAsync(
            lease.Session,
            request.Source.Reference,
            request.Presentation.PersistedSources,
            request.ParentValues,
            change =>
            {
                // When PersistedSources is null or the change names a constraint, the value comes
                // from request.Values, with a missing field becoming ""; otherwise the change
                // keeps its own value.
                var bound = request.Presentation.PersistedSources == null || !string.IsNullOrWhiteSpace(change.ConstraintName);
                return bound ? request.Values.TryGetValue(change.Field, out var value) ? value : "" : change.Value;
            },
            (values, field, value) => FormParentCoordinator.ChangedParentValues(values, field, value, script),
            (session, values) => InvoiceDraftPolicy.ApplyEditable(values, session.Script, session.BaseValues ?? new Dictionary<string, string>(session.ParentValues, StringComparer.OrdinalIgnoreCase), FormSources.InvoiceWorkingCopyFields),
            ct
        );
        return new(result.Header, result.Child, result.ParentValues);
    }

    private static async Task<IReadOnlyList<Dictionary<string, string>>> ReadPositionsAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info, bool forUpdate, long id, CancellationToken ct)
    {
        // LIMIT 201 reads one row past the allowed 200 so an overflow can be detected; forUpdate
        // appends FOR UPDATE to lock the rows in the transaction.
        await using var command = DatabaseSession.Command(c, tx, "SELECT * FROM " + DatabaseSession.Identifier(info.Database) + ".`dk_faktury_pr` WHERE id_dokumentu=@parent ORDER BY id LIMIT 201" + (forUpdate ? " FOR UPDATE" : ""));
        BusinessDb.AddWithValue(command.Parameters, "@parent", id);
        await using var reader = await command.ExecuteReaderAsync(ct);
        var rows = new List<Dictionary<string, string>>();
        while (await reader.ReadAsync(ct))
            rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, i => reader.IsDBNull(i) ? "" : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture) ?? "", StringComparer.OrdinalIgnoreCase));
        // Exactly 200 rows are returned; a 201st row throws 422.
        if (rows.Count > 200)
            throw new ApiException(422, "invoice_draft_limit", "Edycja faktury obsługuje do 200 pozycji w jednym formularzu.", null);
        return rows;
    }
}
