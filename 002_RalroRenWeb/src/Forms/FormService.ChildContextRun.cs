/*
 * Runs one action from a child table's source menu inside a leased form session: it checks the
 * request against the menu, then either resumes a stored question or record-dialog continuation,
 * or starts a fresh run. Per-call values live in a ChildActionRun whose RunHandlerAsync runs
 * inside a database mutation at ReadCommitted isolation, with KeepConnection and ReleaseConnection
 * hooks. Pending continuations sit in _childSourcePending and _childRecordDialogs under tokens.
 * Each entry is matched against session, scope, source, action key, training XML, parent version
 * and selection before TryRemove consumes it. Afterwards parent and child-list changes are
 * committed to the lease and previews and scanners are published.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// The lease, source, scope and reference reply come from the caller. The request may be
    /// replaced below once a dialog token is consumed.
    /// </summary>
    private async Task<NavigationContextResult> RunChildContextAsync(ChildContextRequest request, FormSessions.Lease lease,
        LegacyFormShowTable source, FormSessionScope scope, SourceReferenceChildReply referenceReply, CancellationToken ct)
    {
        // The inputs are bundled into args and linked as state.outer so that RunHandlerAsync and
        // the connection hooks can reach them without extra parameters.
        ChildActionScope args = new ChildActionScope();
        args.request = request;
        args.service = this;
        args.lease = lease;
        args.source = source;
        args.scope = scope;
        args.referenceReply = referenceReply;
        ChildActionRun state = new ChildActionRun();
        state.outer = args;
        // The source is checked before its menu is built, so a table without a supported script or
        // parent relation is rejected with 422 and no menu work is done.
        if (!SourceChildMenuActions.Supports(args.source))
        {
            throw new ApiException(422, "child_context_unsupported",
                "Menu wymaga jednoznacznego skryptu i fizycznej relacji tabeli z rodzicem.");
        }

        state.actions = FormService.ChildActions(args.lease, args.source);
        // No match gives 404. SingleOrDefault also throws if more than one menu action matches the
        // request.
        state.action = state.actions.SingleOrDefault(args.MatchesRequest)
            ?? throw new ApiException(404, "child_context_missing", "Nie znaleziono tej opcji w źródłowym menu tabeli.");
        if (!SourceChildMenuActions.SupportsAction(args.source, state.action))
        {
            // The invoice-position child table gets its own message, because its fields change
            // only through the full document save.
            throw new ApiException(422, "child_context_unsupported",
                args.source.ParentLink?.ChildTable == "dk_faktury_pr"
                    ? "Zmiana pozycji faktury wymaga standardowego zapisu dokumentu z kontrolą magazynu i rozliczeń. Ogólne menu nie udostępnia bezpośredniego zapisu tych pól."
                    : "Menu wymaga adaptera tej opcji.");
        }

        // The diagnostic binding covers the rest of the method, including the mutation and every
        // catch block, so failures are tied to the action's XML source.
        using (XmlDiagnosticContext.Bind(state.action.XmlSource))
        {
            if (!state.action.Supported || !state.action.Visible || state.action.Handler.Length == 0)
            {
                throw new ApiException(422, "child_context_unsupported", state.action.UnsupportedReason ?? "Ta pozycja nie jest funkcją Pascala.");
            }

            // Actions marked ReadOnly may still run on a read-only form; any other action is
            // refused there.
            if (!state.action.ReadOnly && FormService.IsReadOnlyForm(args.lease.Context))
            {
                throw FormService.ReadOnlyFormFailure();
            }

            // The purchase-receipt and order-position adapters are only considered for a normal
            // run, never for a preview call. A source draft is loaded only when the record id is
            // "0".
            state.purchaseAction = args.request.PreviewEntry == null && SourcePurchaseReceipt.Matches(args.scope, args.source, state.action);
            state.purchaseDraft = state.purchaseAction && args.scope.RecordId == "0" ? FormService.SourceDraft(args.lease) : null;
            state.draftTable = state.purchaseDraft?.Table(SourceDraftDefinition(args.lease, state.purchaseDraft, args.source.SourceIdentity, "edit"));
            state.markproPosition = args.request.PreviewEntry == null && SourceOrderPositionActions.Matches(args.scope.Module, args.source, state.action);
            state.markproPartial = state.markproPosition && SourceOrderPositionActions.Partial(state.action);
            if (state.markproPartial)
            {
                // Partial realization needs a saved order and exactly one selected position. For
                // example, two selected ids or record "0" both give 422.
                if (args.scope.RecordId == "0" || args.request.SelectedIds.Count != 1)
                {
                    throw new ApiException(422, "markpro_partial_selection", "Realizacja częściowa wymaga jednej pozycji zapisanego zamówienia.");
                }
            }

            state.xml = FormService.ChildTrainingXml(args.source);
            state.pending = null;
            // A dialog token means the client is returning from a record dialog that this action
            // opened earlier.
            string? childDialogToken = args.request.DialogToken;
            if (childDialogToken != null)
            {
                // The dialog must be unexpired and its owner not cancelled. Session, scope,
                // source, key, XML, parent version and the selected ids must all match, with
                // SequenceEqual so order counts. The same request must not also carry an input
                // token or an answer.
                if (!_childRecordDialogs.TryGetValue(childDialogToken, out ChildRecordDialog? dialog) ||
                    dialog.Owner.IsCancellationRequested || dialog.Pending.Expires < DateTimeOffset.UtcNow ||
                    dialog.Pending.Session != args.lease.Id || dialog.Pending.Scope != args.scope ||
                    dialog.Pending.Source != args.source.SourceIdentity || dialog.Pending.Key != state.action.Key ||
                    dialog.Pending.Xml != state.xml || dialog.Pending.ParentVersion != args.lease.Version ||
                    !dialog.Pending.Ids.SequenceEqual(args.request.SelectedIds) ||
                    args.request.InputToken != null || args.request.Answer != null)
                {
                    throw new ApiException(409, "child_context_expired", "Okno nie należy do tej akcji tabeli.");
                }

                // The result is read first and the dialog is removed afterwards. A failed
                // TryRemove means another request already collected it, which gives 409.
                ListRecordResult dialogResult = TakeListRecordDialog(childDialogToken, args.scope);
                if (!_childRecordDialogs.TryRemove(childDialogToken, out _))
                {
                    throw new ApiException(409, "child_context_expired", "Wynik okna został już odebrany.");
                }
                // A cancelled dialog ends the action: the held flow is disposed and a completed,
                // cancelled result with no messages is returned.
                if (dialogResult.Cancelled)
                {
                    dialog.Pending.Flow?.Dispose();
                    return new NavigationContextResult(true, false,
                        Array.Empty<PascalMessage>(), null, null)
                    {
                        Cancelled = true
                    };
                }
                // The dialog's arguments and result are appended to the history carried by the
                // pending entry. Clearing DialogToken makes the rest of the method treat this as
                // an ordinary run.
                state.pending = dialog.Pending with
                {
                    Dialogs = dialog.Pending.Dialogs.Append(new ChildRecordReturn(dialog.Arguments, dialogResult)).ToArray()
                };
                args.request = args.request with { DialogToken = null };
            }

            state.answers = new List<string>();
            state.httpEffects = new SourceHttpEffects();
            // Answers and HTTP effects gathered before the dialog carry into this run.
            if (state.pending != null && args.request.InputToken == null)
            {
                state.answers.AddRange(state.pending.Answers);
                state.httpEffects = state.pending.HttpEffects;
            }
            // Each call sweeps the question store, dropping entries that have expired or whose
            // flow was cancelled and disposing their flows.
            foreach (string staleToken in _childSourcePending
                .Where(p => p.Value.Expires < DateTimeOffset.UtcNow || (p.Value.Flow?.IsCanceled ?? false))
                .Select(p => p.Key))
            {
                if (_childSourcePending.TryRemove(staleToken, out ChildSourcePending? stale))
                {
                    stale.Flow?.Dispose();
                }
            }
            string? inputToken = args.request.InputToken;
            if (inputToken != null)
            {
                // A question token goes through the same identity checks as a dialog, plus the
                // cell paging. A parent saved since the question was issued changes the lease
                // version and makes the token stale.
                if (!_childSourcePending.TryGetValue(inputToken, out state.pending) ||
                    state.pending.Expires < DateTimeOffset.UtcNow || state.pending.Session != args.lease.Id ||
                    state.pending.Scope != args.scope || state.pending.Source != args.source.SourceIdentity ||
                    state.pending.Key != state.action.Key ||
                    // Changing the authorized parent stales the request.
                    state.pending.ParentVersion != args.lease.Version ||
                    state.pending.Xml != state.xml || !state.pending.Ids.SequenceEqual(args.request.SelectedIds) ||
                    state.pending.FirstCellPage != args.request.FirstCellPage || !SourceListCellReferences.Same(state.pending.CellPages, args.request.CellPages))
                {
                    throw new ApiException(409, "child_context_expired", "Pytanie nie odpowiada tej tabeli, rodzicowi lub zaznaczeniu.");
                }
                int? answerLength = args.request.Answer?.Length;
                // The answer limit is 12,000 characters for source-selection inputs and 2,000 for
                // all others. A missing answer has a null length, which never exceeds the limit.
                int textLimit = state.pending.InputKind == "source-selection" ? 12_000 : 2_000;
                if (answerLength > textLimit)
                {
                    throw new ApiException(400, "child_context_answer", "Odpowiedź przekracza limit tego okna.");
                }
                // The reference reply is checked against this token, input kind and flow before
                // the entry is consumed.
                FormService.RequireChildReferenceReply(inputToken, state.pending.InputKind, state.pending.Flow, args.referenceReply, args.request.Answer);
                // A schema-rebuild answer must be the exact object stored with the question, and
                // it must be marked Applied, so an equal copy sent by the client fails.
                if (state.pending.InputKind == "schema-rebuild" &&
                    (!ReferenceEquals(args.request.SchemaReply, state.pending.Schema) || state.pending.Schema?.Applied != true))
                {
                    throw new ApiException(409, "menu_schema_reply", "Wynik migracji pochodzi wyłącznie z wykonawcy serwera.");
                }
                // Removal happens only after every check, so a rejected answer leaves the question
                // open for a corrected retry. A second concurrent answer gets 409.
                if (!_childSourcePending.TryRemove(inputToken, out _))
                {
                    throw new ApiException(409, "child_context_expired", "Pytanie zostało już obsłużone.");
                }
                // For partial realization a null answer means the user declined. The flow is
                // disposed and the action ends as cancelled.
                if (state.markproPartial && args.request.Answer == null)
                {
                    state.pending.Flow?.Dispose();
                    return new NavigationContextResult(true, false, Array.Empty<PascalMessage>(), null, null) { Cancelled = true };
                }
                state.answers.AddRange(state.pending.Answers);
                // Only a replayed run with no live flow adds the new answer to the list. Answers
                // are replayed in the order they were collected.
                if (state.pending.Flow == null) { state.answers.Add(args.request.Answer); }
                state.httpEffects = state.pending.HttpEffects;
            }
            else if (args.request.Answer != null)
            {
                // An answer is accepted only together with the token of the question it answers.
                throw new ApiException(400, "child_context_answer", "Odpowiedź wymaga tokenu pytania.");
            }

            // A preview entry stored with a pending question survives the round trip, so the
            // resumed run stays a preview.
            state.previewEntry = args.request.PreviewEntry ?? state.pending?.PreviewEntry;
            // If the preview checks or value intake fail, the resumed flow is disposed here,
            // because the later finally block has not yet taken charge of it.
            try
            {
                if (state.previewEntry != null)
                {
                    if (args.request.Values != null)
                    {
                        throw new ApiException(400, "source_preview_values", "Przycisk podglądu nie przyjmuje nowych danych formularza.");
                    }
                    // A preview is validated against the lease and XML, then runs the preview
                    // call's handler in place of the menu handler.
                    RequireChildPreview(state.previewEntry, args.lease, state.xml);
                    state.action = state.action with { Handler = state.previewEntry.Call.Handler };
                }
                else
                {
                    // A normal run applies the form values from the request to the lease before
                    // the handler runs.
                    FormService.ReceiveRelatedValues(args.lease, args.request.Values);
                }
            }
            catch
            {
                state.pending?.Flow?.Dispose();
                throw;
            }
            // These outputs start empty and are set by RunHandlerAsync. The code after the
            // mutation reads them to decide what to commit and return.
            state.prepared = null;
            state.fingerprint = null;
            state.print = null;
            state.changedState = null;
            state.scanners = Array.Empty<SourceScannerCall>();
            state.selectionParentContext = null;
            state.boundParentContext = null;
            state.parentControlsChanged = false;
            state.parentSqlVersion = null;
            state.receiptParentContext = null;
            state.receiptParentSave = null;
            state.refreshedInvoiceRows = null;
            state.refreshedInvoiceDraft = null;
            state.draftReceiptReady = false;
            // Each run works on a fork of the source buffers, and it inherits any flow, schema
            // state and dialog history from the pending entry.
            state.buffers = _database.SourceBuffers.Fork();
            state.flow = state.pending?.Flow;
            // Unless the handler sets retainFlow, the finally block disposes the flow and removes
            // any token issued for it.
            state.retainFlow = false;
            state.issuedFlowToken = null;
            state.schema = state.pending?.Schema ?? new SourceMenuSchema();
            state.dialogs = state.pending?.Dialogs ?? Array.Empty<ChildRecordReturn>();
            state.openBuffers = null;

            try
            {
                // Completing the mutation gives either a finished result or one that asks for more
                // input. Interrupts raised inside it arrive in the catch blocks below.
                NavigationContextResult result = await _database.MutateAsync<NavigationContextResult>(_configuration,
                    state.RunHandlerAsync, true, ct, IsolationLevel.ReadCommitted, state.KeepConnection, state.ReleaseConnection, null, null);
                // A parent saved by a receipt takes precedence. Otherwise changed parent controls
                // are committed with the new SQL version, and the projected public values and host
                // effects are returned.
                if (state.receiptParentSave != null)
                {
                    result = result with { SavedForm = CommitAfterAddParent(args.lease, state.receiptParentContext, state.receiptParentSave) };
                }
                else if (state.parentControlsChanged)
                {
                    args.lease.Commit(state.boundParentContext, null, state.parentSqlVersion);
                    result = result with
                    {
                        SavedForm = new RelatedParentVersion(args.lease.Id, args.scope.Module,
                            args.scope.FormKey, args.scope.RecordId, args.lease.Version ?? "")
                        {
                            Values = SourcePrivateFields.Project(args.lease.Plan.Form,
                                SourceSetupForms.PublicValues(args.lease.Plan.Form, FormService.DtoValues(state.boundParentContext, null))),
                            HostEffects = FormHostEffects.Project(state.boundParentContext, true)
                        }
                    };
                }

                // After a parent save, a token issued during this run is stamped again with the
                // new scope, version and parent-value hash, so the next continuation passes the
                // version check.
                if ((state.receiptParentSave != null || state.parentControlsChanged) && state.issuedFlowToken != null &&
                    _childSourcePending.TryGetValue(state.issuedFlowToken, out ChildSourcePending? sourceReceiptPending))
                {
                    _childSourcePending[state.issuedFlowToken] = sourceReceiptPending with
                    {
                        Scope = args.lease.Scope,
                        ParentVersion = args.lease.Version,
                        ParentValues = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                            JsonSerializer.Serialize(state.boundParentContext.Values))))
                    };
                }
                // Refreshed invoice rows reset the saved draft and its add and remove permissions.
                // The draft is expected whenever rows are present.
                if (state.refreshedInvoiceRows != null)
                {
                    _invoiceDrafts.InitializeSaved(args.lease.Id, args.lease.Scope, state.refreshedInvoiceRows,
                        state.refreshedInvoiceDraft!.AllowSavedAdd, state.refreshedInvoiceDraft.AllowSavedRemove);
                }

                // A record-dialog request is moved out of the question store and reissued as a
                // dialog. The flow's record arguments are used, and any SavedForm is kept.
                if (!result.Completed && result.Input?.Kind == "record-dialog" && result.InputToken != null)
                {
                    string dialogToken = result.InputToken;
                    if (!_childSourcePending.TryRemove(dialogToken, out ChildSourcePending? pending))
                    {
                        throw new ApiException(409, "child_context_expired", "Wygasło wywołanie okna.");
                    }
                    NavigationContextResult dialogOpened = await IssueChildRecordDialogAsync(pending, state.flow!.RecordArguments!, state.openBuffers, args.lease.SourceContinuationCancellation, ct);
                    return dialogOpened with { SavedForm = result.SavedForm };
                }
                // An unfinished result returns before child-list commits, printing and scanners,
                // which run only once the action completes.
                if (!result.Completed)
                {
                    return result;
                }

                if (state.changedState != null)
                {
                    args.lease.CommitChildList(args.source.SourceIdentity, state.changedState);
                }
                if (state.selectionParentContext != null)
                {
                    args.lease.Commit(state.selectionParentContext, null, null);
                }
                // For completed runs the print and prepared values are expected to be set.
                IReadOnlyList<SourcePrintDocument> documents = PublishChildPreviews(state.print!, args.lease, args.request, state.xml!, state.prepared!);
                using FormSessions.Lease? parentLease = state.scanners.Count == 0
                    ? null
                    : await AcquireRelatedParentAsync(args.lease.Parent!, ct);
                // A single document goes in PrintDocument. Two or more go in PrintDocuments, with
                // PrintDocument null. For example, three documents give a null PrintDocument and a
                // list of three.
                NavigationContextResult navigationContextResult = result with
                {
                    PrintDocument = documents.Count == 1 ? documents[0] : null,
                    PrintDocuments = documents.Count <= 1 ? Array.Empty<SourcePrintDocument>() : documents
                };
                // The parent lease is acquired only when scanners exist and is released when the
                // method returns. The origin ties scanners to this source, action, XML, selection
                // and source hashes.
                navigationContextResult = navigationContextResult with { Scanners = state.scanners.Count == 0 ? null : IssueFormScanners(state.scanners, args.lease, parentLease,
                    new ScannerChildOrigin(args.source.SourceIdentity, state.action.Key, state.xml!, args.request.SelectedIds, state.prepared!.SourceHashes)) };
                return navigationContextResult;
            }
            catch (SourceMenuInputCancelled)
            {
                // If an earlier segment committed, the user's cancel is reported as completed with
                // an info message and Cancelled false. Otherwise it is a plain cancellation with
                // no messages.
                bool committed = state.flow?.HasCommittedSegment ?? false;
                return new NavigationContextResult(true, committed,
                    committed
                        ? [new PascalMessage("info",
                            "Anulowano pozostałą część operacji. Wcześniejszy etap został już zapisany.")]
                        : [],
                    null, null)
                {
                    Cancelled = !committed
                };
            }
            catch (NavigationRecordOpenRequired record)
            {
                // A dialog needs a prepared run and a fingerprint, and at most eight dialogs may
                // be chained. The continuation lasts 30 minutes and stores a hex SHA-256 of the
                // serialized parent values.
                if (state.prepared == null || state.fingerprint == null || state.dialogs.Count >= 8)
                {
                    throw new ApiException(422, "child_context_dialog", "Nie można przygotować kontekstu kolejnego okna.");
                }
                ChildSourcePending pending = new ChildSourcePending(args.lease.Id,
                    args.scope, args.source.SourceIdentity, state.action.Key,
                    args.request.SelectedIds.ToArray(), args.lease.Version, state.xml!,
                    state.prepared.SourceHashes, state.fingerprint, state.answers.ToArray(), state.httpEffects,
                    DateTimeOffset.UtcNow.AddMinutes(30),
                    Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                        JsonSerializer.Serialize(args.lease.Context.Values))))) { CellPages = args.request.CellPages, FirstCellPage = args.request.FirstCellPage, Dialogs = state.dialogs, PreviewEntry = state.previewEntry };
                return await IssueChildRecordDialogAsync(pending, record.Arguments, state.openBuffers, args.lease.SourceContinuationCancellation, ct);
            }
            catch (NavigationInputRequired required)
            {
                // A resumed live flow cannot ask a further question, so that earlier committed
                // work is never run twice.
                if (state.pending?.Flow != null)
                {
                    throw new ApiException(422, "child_context_resume_adapter",
                        "Nie ukończono pytania po wznowieniu. Wcześniejsza część akcji nie była powtarzana.");
                }
                // File inputs are refused because this path has no upload handling.
                if (required.Input.Kind is "file" or "files")
                {
                    throw new ApiException(422, "child_context_file_input",
                        "Menu tej tabeli wymaga jawnej obsługi plików wejściowych.");
                }
                // A chain holds at most eight answers. A new question token expires after five
                // minutes and keeps the paging, preview entry and dialog history.
                if (state.answers.Count >= 8 || state.prepared == null || state.fingerprint == null)
                {
                    throw new ApiException(429, "child_context_limit", "Zamknij wcześniejsze pytania tabeli.");
                }
                return new NavigationContextResult(false, false,
                    Array.Empty<PascalMessage>(), required.Input,
                    IssueChildSourceInput(new ChildSourcePending(args.lease.Id,
                        args.scope, args.source.SourceIdentity, state.action.Key,
                        args.request.SelectedIds.ToArray(), args.lease.Version, state.xml!,
                        state.prepared.SourceHashes, state.fingerprint, state.answers.ToArray(), state.httpEffects,
                        DateTimeOffset.UtcNow.AddMinutes(5),
                        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                            JsonSerializer.Serialize(args.lease.Context.Values)))))
                    {
                        CellPages = args.request.CellPages,
                        FirstCellPage = args.request.FirstCellPage,
                        InputKind = required.Input.Kind,
                        PreviewEntry = state.previewEntry,
                        Dialogs = state.dialogs
                    }));
            }
            catch (Exception ex)
            {
                // The exception is passed, with the action key and caption, to
                // ErrorPascalInvocations.Action before it is wrapped or rethrown.
                ErrorPascalInvocations.Action(ex, state.action.Key, state.action.Caption);
                // A committed segment must stay committed for its physical effects.  Say
                // that explicitly instead of presenting the remaining failure as a failed
                // atomic action.
                if (ex is PascalRuntimeException && state.flow?.HasCommittedSegment == true)
                {
                    throw new ApiException(422, "child_context_failed",
                        "Wycofano bieżącą część operacji. Wcześniejsza część akcji została już zatwierdzona i nie była powtarzana. " + ex.Message, ex);
                }
                throw;
            }
            finally
            {
                // This block also runs on success. Unless the handler kept the flow alive, any
                // token issued for it is withdrawn and the flow is disposed.
                if (!state.retainFlow)
                {
                    if (state.issuedFlowToken != null)
                    {
                        _childSourcePending.TryRemove(state.issuedFlowToken, out _);
                    }
                    state.flow?.Dispose();
                }
            }
        }
    }
}
