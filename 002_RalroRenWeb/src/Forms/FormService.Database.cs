/*
 * Saves one form record inside the connection and transaction the caller passes in, using the
 * request, session lease, plan and photo batch held on the enclosing SaveTransaction. It checks
 * scope, photo ownership, the related parent, the table and the stored row's version. It then
 * builds a script context, binds keys, inputs and the native host to it, and hands the write to
 * the service's SaveInTransactionAsync. Afterwards it reads the related parent again, prepares
 * closed modal values and stores uploaded photos against the saved id.
 */
using System.Linq;
using System.Text.Json;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    sealed partial class SaveTransaction
    {
        internal async Task<SaveTransactionResult> SaveInTransaction(
            System.Data.Common.DbConnection c,
            System.Data.Common.DbTransaction tx,
            ConnectionInfo info,
            CancellationToken token)
        {
            // When a session is open, the lease's scope is used in place of this instance's own
            // scope.
            FormSessionScope formScope = await service._database.RequireFormScopeAsync(c, tx, info, module, key, id, lease?.Scope ?? scope, token);
            if (photo is not null)
                await service.RequirePhotoListOwnerAsync(photo, plan, c, tx, info, license, token);
            PascalExecutionContext? parentContext = await service.PrepareRelatedParentAsync(
                lease?.Parent, parentLease, form, id, c, tx, info, license, token, true, true);
            if (parentLease is not null)
                relatedBefore = await service.ReadRelatedParentAsync(parentLease, c, tx, info, false, token);
            await RequireTransactionalTable(c, tx, info.Database, form.Table, token);
            await SourceAdditionalFields.VerifyAsync(form, c, tx, info, token);
            IReadOnlyList<Column> columns = await Columns(c, tx, info.Database, form.Table, token);
            PhysicalKey physicalKey = FormPhysicalKey(form, columns, id);
            // Id "0" is a new record with no stored row to read; any other id is read by the
            // form's physical key column.
            Dictionary<string, string>? original = id == "0"
                ? null
                : await ReadRecord(c, tx, info.Database, form.Table, id, true, token, physicalKey.Name);
            if (plan.NativeSetup)
            {
                // For native setup forms, the session's company creation guard, when it has one,
                // must match this scope before the target and row are validated.
                SourceCompanyCreation? setupGuard = lease is null ? null : SourceCompanyCreation.Get(lease.Context);
                setupGuard?.RequireScope(formScope);
                await service.RequireSetupFormTargetAsync(form, c, tx, info, token, setupGuard);
                SourceSetupForms.ValidateRow(form, id, original, setupGuard);
            }
            // An existing row must still be at the version the client sent; a missing version
            // counts as a change and fails with 409.
            if (original is not null && (request.Version is null || request.Version != Version(original)))
                throw new ApiException(409, "record_changed", "Rekord zmienił się od otwarcia formularza. Otwórz go ponownie przed zapisem.");
            // With an open session, the session's script state must also match the client's
            // version.
            if (original is not null && lease is not null && lease.Version != request.Version)
                throw new ApiException(409, "record_changed",
                    "Wersja danych nie odpowiada stanowi skryptu otwartej sesji formularza.");
            // Without a session, a fresh context is opened as record "0" for the logged-in user
            // and branch; with one, the session's context is cloned in Add mode for id "0" and in
            // Edit mode otherwise.
            PascalExecutionContext context = lease is null
                ? plan.Open(
                    "0", null, [], null,
                    new PascalLoginIdentity(formScope.UserId, formScope.BranchId))
                : FormSessions.Clone(lease.Context, id,
                    id == "0" ? "Add" : "Edit");
            // The key is checked and bound before dynamic controls are received; dynamic values
            // count as editable only when neither the form nor the license is read-only.
            RequirePhysicalKeyValue(context);
            BindPhysicalKey(context, physicalKey);
            RequirePhysicalKeyInput(context, request.Values);
            SourceDynamicControls.Receive(
                context, request.DynamicValues,
                canEdit: !IsReadOnlyForm(context) && license?.ReadOnly != true);
            BindStorageTypes(form, columns, context);
            if (plan.NativeHost)
            {
                service.AttachNativeHost(
                    plan, context, c, tx, info, id, token, license, parentContext, null,
                    readOnly: false, null);
                // Warehouse foreign keys are enabled only when four conditions hold: a session
                // save that is not a related child, a qualifying form, developer licensing
                // enabled, and an administration service present.
                NativeDatabase(context).WarehouseForeignKeyEnabled =
                    lease is not null && parentLease is null && SourceWarehouseForeignKey.Form(form) &&
                    service._licenses?.DeveloperEnabled == true && service._administration is not null;
                NativeDatabase(context).CepikReads = saveCepikReads;
                NativeDatabase(context).RegistryReads = saveRegistryReads;
                NativeDatabase(context).HttpEffects = saveHttpEffects;
                BindSaveQuestions(context, confirmation);
                if (lease is not null)
                    service.BindSaveValidationOpen(plan, context, formScope, c, tx, info, license, token);
            }
            // A non-native plan cannot run unsupported edit events, so any such event blocks the
            // save with 422.
            if (!plan.NativeHost && plan.Events(context).Any(e => !e.Supported))
                throw new ApiException(422, "pascal_event_unsupported",
                    "Formularz ma nieobsługiwane źródłowe zdarzenia edycji; zapis zablokowano.");
            context.RecordId = id;
            // A save without a session starts from the stored row, overwriting only keys the
            // context already has; the posted values are then applied over them in one bulk step,
            // so posted values win.
            if (original is not null && lease is null)
                foreach (KeyValuePair<string, string> old in WireValues(form, columns, original))
                    if (context.Values.ContainsKey(old.Key)) context.Values[old.Key] = old.Value ?? "";
            FormLifecyclePlan.ApplyBulk(context, () =>
            {
                foreach (KeyValuePair<string, string> v in request.Values) context.Values[v.Key] = v.Value ?? "";
            });
            RequireRelatedChildValues(lease?.Parent, context);
            // An open invoice hands its positions' draft on, for the save to write (a new one's
            // was reserved at the open, a saved one's read from its stored positions).
            if (lease is not null && plan.NativeInvoice && form.Table == "dk_faktury" &&
                (lease.Context.DraftRelationId is not null || InvoiceChildService.SupportsSavedDocument(lease.Context)) &&
                lease.Context.HostValues.GetValueOrDefault("invoice:saved:positionsUnavailable") != "true")
                invoice = new(service._invoiceDrafts.Snapshot(lease.Id, lease.Scope), new Dictionary<long, long>());
            SaveTransactionResult result = await service.SaveInTransactionAsync(
                prepared, context, request, formScope, lease, c, tx, info, license,
                original, columns, token, parentContext, lease?.Parent, materializedIds: null,
                confirmation, parentLease?.Plan, null, parentLease, null, invoice, null);
            // Closed modal values are prepared when either the script or the request asked to
            // close.
            if (lease is not null && (result.CloseRequested || request.CloseAfterSave))
                closedModalValues = service._modalFlows.PrepareClosedForm(
                    lease.Id, lease.Scope, form, result.Context);
            // A recorded confirmation reply that the save never used means the script took another
            // path than when the question was shown, so the save fails with 409.
            if (confirmation is not null && !confirmation.Used)
                throw new ApiException(409, "form_confirmation_changed",
                    "Źródłowy przebieg zapisu zmienił się od pokazania pytania. Zmiany wycofano.");
            // The parent context from before the save is checked against the parent the child list
            // reports, or else the parent lease's context.
            RequireUnchangedRelatedParent(parentContext, result.RelatedChildList?.Parent ?? parentLease?.Context);
            relatedParentContext = parentContext;
            if (parentLease is not null)
                relatedAfter = await service.ReadRelatedParentAsync(
                    parentLease, c, tx, info, false, token);
            // Photos need a row the form confirmed as saved. They are attached to the returned
            // saved id, or to the context's id when none came back. They are stored as
            // attachments, or for any other destination as a gallery batch capped at the source's
            // maximum size.
            if (photo is not null)
            {
                if (!result.Saved)
                    throw SourcePhotoPlan.Invalid(
                        "Formularz nie zatwierdził zapisu rekordu kolektora.");
                await service.RequirePhotoMediaVisible(
                    photo.Review, plan, result.Context, c, tx, info, license, token);
                AttachmentTarget target = new(
                    module, key, result.SavedRecordId ?? result.Context.RecordId,
                    photo.Review.Media);
                AttachmentScope attachmentScope = new(
                    formScope.ConnectedAt, formScope.UserId, formScope.LoggedInAt);
                if (photo.Review.Source.Plan.Destination == "attachment")
                    photo.Attachments = await service._database.AddPhotoAttachmentsInTransactionAsync(
                        c, tx, info, service._catalog, photo.Storage, attachmentScope, target,
                        form, photo.Photos, token, true);
                else
                    photo.Saved = await service._database.AddGalleryBatchInTransactionAsync(
                        c, tx, info, service._catalog, photo.Storage, attachmentScope, target,
                        form, photo.Photos, token,
                        photo.Review.Source.MaximumSize);
            }
            return result;
        }
    }
}
