/*
 * Saves one position of a source draft inside the caller's transaction. It checks the draft,
 * program access and form scope, then fills a child execution context from the request and runs
 * the shared save with the parent context attached. If that save also stored the parent document,
 * it returns no draft and the saved record id. Otherwise it captures the draft again and finds the
 * position's logical key in it.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>Saves one position of a source draft together with its logical
    /// parent document in a single transaction and captures the draft that remains.</summary>
    private async Task<(SaveTransactionResult Saved, SourceFormDraft? Draft, long LogicalId)>
        SavePositionRelatedParentAsync(
            FormSessions.Lease lease, SourceDraftChild state, SourceFormDraft draft, LegacyFormShowTable source,
            PascalExecutionContext parent, PascalExecutionContext child, InvoiceChildSaveRequest request,
            SourceDocumentDraft table, FormSessionScope scope, SourceHttpEffects effects,
            NativeConfirmationSessions.Reply? reply,
            DbConnection c, DbTransaction? tx,
            ConnectionInfo info, bool keepParentDraft, LicenseStatus license,
            CancellationToken token)
    {
        // The row read and the save must share one transaction, so a null transaction throws
        // ArgumentNullException.
        ArgumentNullException.ThrowIfNull(tx);
        await RequireDraftSourceAsync(lease, draft, source, parent, c, tx, info, license, token);
        RequireProgramAccess(state.Plan.Form, license);
        var relatedRows = await MaterializeFormDraftAsync(
            draft, c, tx, info, license, token, null);
        // A logicalId of 0 means the position has no stored row yet. The row check and the read
        // are then skipped, and selectedRow stays null, so the save request carries no expected
        // version.
        long logicalId = SourceDraftNativeId(draft, table, state.RowId, relatedRows);
        if (logicalId != 0)
            await RequireSourceDraftRowAsync(
                source, RowId(logicalId), parent, draft, c, tx, info, token);
        var columns = await Columns(
            c, tx, info.Database, state.Plan.Form.Table, token);
        // An existing row is read with forUpdate set. Its Version becomes the expected version in
        // the save request.
        var selectedRow = logicalId == 0
            ? null
            : await ReadRecord(
                c, tx, info.Database,
                state.Plan.Form.Table, RowId(logicalId), forUpdate: true, token: token);
        // The caller's scope is narrowed to the position's form and row id, and the database
        // checks it before anything is written.
        var childScope = scope with
        {
            Module = state.Plan.Form.Module,
            FormKey = state.Plan.Form.Key,
            RecordId = RowId(logicalId)
        };
        await _database.RequireFormScopeAsync(
            c, tx, info, state.Plan.Form.Module, state.Plan.Form.Key,
            RowId(logicalId), childScope, token);
        await SourceAdditionalFields.VerifyAsync(
            state.Plan.Form, c, tx, info, token);
        if (state.Plan.NativeSetup)
        {
            await RequireSetupFormTargetAsync(
                state.Plan.Form, c, tx, info, token);
            SourceSetupForms.ValidateRow(
                state.Plan.Form, RowId(logicalId), selectedRow);
        }
        // Record id, physical key and storage types are bound before the request values are
        // validated and copied.
        child.RecordId = RowId(logicalId);
        BindPhysicalKey(
            child, FormPhysicalKey(state.Plan.Form, columns));
        BindStorageTypes(state.Plan.Form, columns, child);
        SourceDynamicControls.Receive(child, request.DynamicValues, !IsReadOnlyForm(child));
        ValidateRequest(state.Plan.Form, request.Values);
        ValidateNativePolicy(state.Plan.Form, child, request.Values);
        ValidateNativeInput(state.Plan.Form, request.Values);
        // Null request values are stored as empty strings. The relation field is set afterwards,
        // so a request value for it is replaced by the draft's relation id.
        foreach (var pair in request.Values) child.Values[pair.Key] = pair.Value ?? "";
        child.Values[table.RelationField] = RowId(draft.RelationId);
        // The parent host gets record id "0". The child host gets the position's row id and a link
        // to the parent.
        AttachNativeHost(lease.Plan, parent, c, tx, info, "0", token, license);
        AttachNativeHost(
            state.Plan, child, c, tx, info, RowId(logicalId), token, license,
            parent: parent);
        NativeDatabase(child).HttpEffects = effects;
        BindSaveQuestions(child, reply);
        var context = new RelatedFormBinding(
            lease.Id, scope, source.SourceIdentity, "")
        {
            RelationId = RowId(draft.RelationId),
            AutoRelationField = table.RelationField
        };
        var saved = await SaveInTransactionAsync(
            new PreparedForm(state.Plan, SelectorDefinitions(state.Plan)), child,
            new SaveFormRequest(
                request.Values, selectedRow == null ? null : Version(selectedRow),
                request.ChildSessionId, true)
            { DynamicValues = request.DynamicValues },
            childScope, null, c, tx, info, license, selectedRow,
            columns, token, parent, context, relatedRows, reply,
            lease.Plan, null, lease, draft);
        if (!saved.Saved) throw SourceFormDraft.Failure(
            "Źródłowy zapis pozycji nie został ukończony.");
        // A supplied reply that the save never consumed means the question flow differed from what
        // was answered, so the save is rejected with 409.
        if (reply is { Used: false })
            throw new ApiException(409, "form_confirmation_changed",
                "Przebieg pytania zmienił się.");
        var saveList = saved.RelatedChildList;
        var parentSave = saveList?.SavedParent;
        // If the caller keeps the parent as a draft but this save also saved the parent, the user
        // gets a 422 notice to confirm the document in the form.
        if (keepParentDraft && parentSave != null)
            throw new ApiException(422, "assistant_position_parent_save",
                "Ta pozycja wymaga zatwierdzenia zapisu dokumentu w formularzu.")
            { IsUserNotice = true };
        // The parent was saved, so no draft remains. The id is parsed from the saved record id
        // using invariant culture.
        if (parentSave != null)
            return (saved, null, long.Parse(
                saved.Context.RecordId, CultureInfo.InvariantCulture));
        var logical = 0L;
        // The callback keeps the key of the child-table entry whose physical id matches the saved
        // record id. For example, saved id "57" and entry (ChildTable, 57, 3) give logical 3.
        var remaining = await CaptureFormDraftAsync(
            draft, c, tx, info, token, relatedRows, (name, physical, key) =>
            {
                if (name == table.ChildTable && RowId(physical) == saved.Context.RecordId)
                    logical = key;
            });
        // A key of 0 means no captured entry matched the saved row.
        if (logical == 0)
            throw SourceFormDraft.Failure("Zapis nie pozostawił pozycji we własnym buforze.");
        // The remaining draft is bound to the parent context before it is returned.
        remaining.Bind(parent);
        return (saved, remaining, logical);
    }
}
