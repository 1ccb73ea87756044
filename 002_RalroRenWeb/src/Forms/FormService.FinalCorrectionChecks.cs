/*
 * Guards invoice corrections stored in `dk_faktury` against the sale or purchase document they
 * correct, and stages uploaded source files for form sessions. Manual basis changes are caught by
 * `ManualInvoiceCorrectionBasisHook` and routed to `HandleManualInvoiceCorrectionBasisAsync`,
 * which asks the user to pick a row by throwing `NativeFormSelection` and finishes when the reply
 * arrives. Before a save, `PrepareFinalCorrectionSaveAsync` checks the basis, moves the correction
 * out of any `id_faktury_zal` group and captures a settlement snapshot. After the save,
 * `RequireUnchangedFinalCorrectionSettlementAsync` compares a fresh snapshot with it. All database
 * steps share the caller's connection and transaction, so any thrown `ApiException` rolls back
 * everything done before it.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Threading;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Reads the upload into memory under a session lease and stages it against that lease and
    /// scope, returning a `draftToken`. The lease is always released in the `finally`, whether or
    /// not staging succeeded.
    /// </summary>
    public async Task<object> StageSourceFileAsync(string module, string key, string id, string sessionId, IFormFile? file, CancellationToken ct)
    {
        ValidateId(id, allowNew: true);
        var license = await RequireLicense(ct);
        var d = await _database.GetStatusAsync(ct);
        var scope = FormSessionScope.From(d, module, key, id);
        var lease = await _sessions.AcquireAsync(sessionId, scope, ct);
        try
        {
            RequireProgramAccess(lease.Plan.Form, license);
            // The declared length gives an early 413 error, but the loop below still counts the
            // bytes it actually reads, because the stream can deliver more than `Length` claims.
            if (file!.Length > 8 * 1024 * 1024)
                throw new ApiException(413, "source_file_size", "Plik może mieć maksymalnie 8 MB.");
            using var memory = new MemoryStream();
            await using (var input = file.OpenReadStream())
            {
                var buffer = new byte[64 * 1024]; int read;
                while ((read = await input.ReadAsync(buffer, ct)) > 0)
                {
                    // Uses a `long` literal so the sum cannot overflow. Example: after 128 chunks
                    // of 64 KB the buffer holds exactly 8 MB, and any further byte pushes the
                    // total over the limit and throws.
                    if (memory.Length + read > 8L * 1024 * 1024) throw new ApiException(413, "source_file_size", "Plik może mieć maksymalnie 8 MB.");
                    await memory.WriteAsync(buffer.AsMemory(0, read), ct);
                }
            }
            // Staging runs only after `RequireFormScopeAsync` confirms the scope inside the query,
            // so a file is never staged for a form the check rejects.
            return await _database.QueryAsync(async (c, tx, info, token) =>
            {
                await _database.RequireFormScopeAsync(c, tx, info, module, key, id, scope, token);
                return new { draftToken = _sourceFileInputs.Stage(lease.Id, scope, file!.FileName, memory.ToArray()) };
            }, ct);
        }
        finally { lease.Dispose(); }
    }

    /// <summary>
    /// Returns the canonical hook name only when every condition holds: a native host, one of the
    /// two `dk_faktury` form keys, button `btnPowiazanyFakKor`, exactly one hook, and that hook
    /// declared by a script in unit `dk_faktury`. In every other case it returns null, and the
    /// normal hook runs.
    /// </summary>
    private static string? ManualInvoiceCorrectionBasisHook(FormLifecyclePlan plan, FormLifecycleEvent action, string button)
    {
        if (!plan.NativeHost || plan.Form is not { Module: "04_faktury", Key: "dk_faktury:idsprzedazowa" or "dk_faktury:idzakupowa" }
            || button != "btnPowiazanyFakKor" || action.Hooks.Count != 1 || !action.Scripts.Any(script =>
                script.Script.HookSignatures.TryGetValue(action.Hooks[0], out var signature) && signature.UnitName == "dk_faktury")) return null;
        string hook = action.Hooks[0];
        // The match ignores case but returns the constant, so callers can compare with `==`
        // afterwards, as `HandleManualInvoiceCorrectionBasisAsync` does.
        if (hook.Equals(SelectCorrectionBasisHook, StringComparison.OrdinalIgnoreCase)) return SelectCorrectionBasisHook;
        if (hook.Equals(UnlinkCorrectionBasisHook, StringComparison.OrdinalIgnoreCase)) return UnlinkCorrectionBasisHook;
        return null;
    }

    /// <summary>
    /// Runs in two rounds. The first round, with no reply, checks access and throws
    /// `NativeFormSelection` to ask the user. The second round validates the answer and either
    /// restores a purchase-advance link or re-checks the existing basis. It returns Unhandled
    /// whenever the current basis is not one this code guards.
    /// </summary>
    private async Task<ManualCorrectionBasisResult> HandleManualInvoiceCorrectionBasisAsync(
        FormSessions.Lease lease, string hook, IReadOnlyDictionary<string, string>? correction,
        NativeSelectionSessions.Reply? reply, DbConnection connection, DbTransaction transaction,
        ConnectionInfo info, LicenseStatus license, CancellationToken ct)
    {
        if (correction is null) return ManualCorrectionBasisResult.Unhandled;
        var correctionBasis = correction.GetValueOrDefault("id_korektyref") ?? "";
        var scope = lease.Scope;
        bool purchase = lease.Plan.Form.Key == "dk_faktury:idzakupowa";
        string existingAdvance = correction.GetValueOrDefault("id_faktury_zal") ?? "";
        // Restore applies only to purchases: the correction's `id_faktury_zal` must point at some
        // other valid record, and that record then replaces the basis taken from `id_korektyref`.
        bool restore = purchase && IsPurchaseAdvanceBasis(correction) && existingAdvance != scope.RecordId && SourceListRow.ValidPhysical(existingAdvance);
        // A negative reference other than "-1" loses its sign, so "-42" becomes "42", while "42"
        // and "-1" pass through unchanged.
        string basisId = correctionBasis.StartsWith('-') && correctionBasis != "-1" ? correctionBasis[1..] : correctionBasis;
        if (restore) basisId = existingAdvance;
        if (!SourceListRow.ValidPhysical(basisId)) return ManualCorrectionBasisResult.Unhandled;
        var basis = await ReadRecord(connection, transaction, info.Database, "dk_faktury", basisId, forUpdate: true, ct);
        if (restore)
        {
            // When restoring, the advance being restored must still name this correction in
            // `id_korekty`; otherwise the link cannot be re-established.
            if (!IsPurchaseAdvanceBasis(basis) || basis.GetValueOrDefault("id_korekty") != scope.RecordId) throw PurchaseAdvanceRestoreFailure();
        }
        if (basis is null || (purchase ? !IsPurchaseAdvanceBasis(basis) : basis.GetValueOrDefault("koncowa") != "1")) return ManualCorrectionBasisResult.Unhandled;
        // Unlinking is refused outright for guarded bases, so past this point the hook can only be
        // the select hook.
        if (hook == UnlinkCorrectionBasisHook)
            throw ManualCorrectionBasisFailure(purchase, purchase
                ? "Odpięcie wykazałoby korektę zaliczki jako nowy zakup. Korekta musi pozostać przypisana do zaliczki dostawcy."
                : "Odpięcie zmieniłoby sposób wykazania korekty w rejestrze. Korekta musi pozostać przypisana do tej faktury końcowej.");
        // The branch of both records must match the session scope, and the permission check must
        // pass; otherwise the form is treated as read-only.
        if (correction.GetValueOrDefault("id_oddzial") != scope.BranchId || basis.GetValueOrDefault("id_oddzial") != scope.BranchId
            || !PascalPermissionScope.Check(2, "dk_faktury", scope.RecordId)) throw ReadOnlyFormFailure();
        var choice = new NativeSourceSelection("dk_faktury", purchase ? "list_dk_faktury_zakup" : "list_dk_faktury_sprzedaz",
            restore ? "Przywróć powiązanie z zaliczką zakupu" : purchase ? "Zaliczka zakupu powiązana z korektą" : "Faktura końcowa powiązana z korektą", "",
            new PascalHostCallSite("dk_faktury", SelectCorrectionBasisHook, 0, 0))
        {
            OriginModule = scope.Module, ListModule = scope.Module, Where = "id=" + basisId
        };
        var selected = SelectionTarget(choice, license);
        // The selection gets the target's fingerprint, page and tab flag before it is shown. The
        // `Where` filter limits the list to the current basis row, so the user can confirm that
        // row but not pick another.
        choice = choice with { TargetFingerprint = selected.Fingerprint, PageName = selected.PageName, Tabbed = selected.Tabs.Count > 1 };
        RequirePhysicalSelectionIdentity(selected, "dk_faktury", false);
        if (reply is null)
        {
            await RequireSelectionAccess(connection, transaction, info, selected, ct);
            throw new NativeFormSelection(choice);
        }
        string answer = choice.ValidateAnswer(reply.Answer(choice));
        // An answer of "0" means the user confirmed without choosing a row, so nothing changes.
        if (answer == "0") return ManualCorrectionBasisResult.Handled;
        await RequireSelectionRow(connection, transaction, info, selected, answer, ct);
        if (purchase)
        {
            // The advance header is read under lock, so the restore or check below works on a row
            // no concurrent save can alter.
            var proposed = await ReadPurchaseAdvanceCorrectionBasisAsync(basisId, scope.RecordId, connection, transaction, info, ct, @lock: true);
            if (restore)
            {
                await RestorePurchaseAdvanceCorrectionAsync(lease, proposed, correction, connection, transaction, info, ct);
                return ManualCorrectionBasisResult.Restored;
            }
            await RequireSavedPurchaseAdvanceCorrectionAsync(proposed, scope.RecordId, connection, transaction, info, ct);
            return ManualCorrectionBasisResult.Handled;
        }
        RequireFinalCorrectionBasis(basisId, basis, correction);
        // A sales correction still inside an advance group is rejected here; the group is detached
        // only on save, in `PrepareFinalCorrectionSaveAsync`.
        if (!Empty(correction.GetValueOrDefault("id_faktury_zal")))
            throw ManualCorrectionBasisFailure(false, "Zapisz korektę, aby odłączyć ją od grupy zaliczek przy zachowaniu faktury końcowej jako podstawy.");
        await RequireNoOtherFinalCorrectionAsync(basisId, scope.RecordId, connection, transaction, info, ct);
        await RequireFinalCorrectionLineReferencesAsync(basisId, scope.RecordId, connection, transaction, info, ct);
        await ReadFinalCorrectionSettlementAsync(basisId, connection, transaction, info, ct, validateMembership: true);
        return ManualCorrectionBasisResult.Handled;
    }

    /// <summary>
    /// Blocks choosing a guarded document by hand as the target: a purchase advance when `purchase`
    /// is set, otherwise a record with `koncowa` "1". Ids that are not valid physical ids are
    /// ignored.
    /// </summary>
    private static async Task RequireManualCorrectionTargetAsync(
        string id, bool purchase, DbConnection connection, DbTransaction transaction, ConnectionInfo info, CancellationToken ct)
    {
        if (!SourceListRow.ValidPhysical(id)) return;
        var basis = await ReadRecord(connection, transaction, info.Database, "dk_faktury", id, forUpdate: true, ct);
        if (purchase ? IsPurchaseAdvanceBasis(basis) : basis?.GetValueOrDefault("koncowa") == "1")
            throw ManualCorrectionBasisFailure(purchase, purchase
                ? "Wystaw korektę z formularza wybranej zaliczki zakupu, aby zachować jej rozliczenie."
                : "Wystaw korektę z formularza wybranej faktury końcowej. Ręczna zmiana podstawy pomijałaby rozliczenie zaliczek.");
    }

    /// <summary>
    /// Both kinds of error share status 422 and differ only by code, so clients can tell a
    /// purchase-side refusal from a sales-side one.
    /// </summary>
    private static ApiException ManualCorrectionBasisFailure(bool purchase, string message) =>
        new(422, purchase ? "invoice_purchase_advance_manual_basis" : "invoice_final_correction_manual_basis", message) { IsValidation = true };

    /// <summary>
    /// Holds only for the native sales invoice form when the action runs a correction-issuing hook.
    /// </summary>
    private static bool IsFinalCorrectionIssue(FormLifecyclePlan plan, FormLifecycleEvent action)
        => plan.NativeInvoice && plan.Form is { Module: "04_faktury", Key: "dk_faktury:idsprzedazowa" }
           && IsOriginalInvoiceCorrectionIssue(action);

    /// <summary>
    /// A hook counts only if one of the action's scripts declares it in unit `dk_faktury`, so a
    /// same-named hook from another unit does not match.
    /// </summary>
    private static bool IsOriginalInvoiceCorrectionIssue(FormLifecycleEvent action)
        => action.Hooks.Any(hook => (hook.Equals("fWystawKorekte", StringComparison.OrdinalIgnoreCase)
            || hook.Equals("fWystawKorekteDoZera", StringComparison.OrdinalIgnoreCase))
           && action.Scripts.Any(script => script.Script.HookSignatures.TryGetValue(hook, out var signature)
               && signature.UnitName == "dk_faktury"));

    /// <summary>
    /// Runs two checks in turn: an active correction linked to the basis, then a detached one. The
    /// first failure throws, so a basis with both kinds reports only the linked one.
    /// </summary>
    private static async Task RequireNoOtherFinalCorrectionAsync(
        string basisId, string issuedId, DbConnection connection, DbTransaction transaction,
        ConnectionInfo info, CancellationToken ct)
    {
        if (await HasFinalCorrectionAsync(basisId, issuedId, connection, transaction, info, ct))
            throw new ApiException(422, "invoice_final_correction_exists", "Ta faktura końcowa ma już inną aktywną korektę. Ponowne rozliczenie liczyłoby zmianę od pierwotnej kwoty. Sprawdź korekty powiązane z fakturą końcową.") { IsValidation = true };
        string table = DatabaseSession.Identifier(info.Database);
        // `DetachedFinalCorrectionRows` must supply the FROM and WHERE part with aliases `k` and
        // `f`, because the statement appends `AND` conditions directly to it.
        await using var detached = DatabaseSession.Command(connection, transaction,
            "SELECT k.id " + DetachedFinalCorrectionRows(table) + " AND f.id=@basis AND k.id<>@issued LIMIT 1");
        BusinessDb.AddWithValue(detached.Parameters, "@basis", basisId);
        // A null issued id binds as "0", which excludes no existing row.
        BusinessDb.AddWithValue(detached.Parameters, "@issued", issuedId ?? "0");
        if (await detached.ExecuteScalarAsync(ct) is { } detachedId)
            throw new ApiException(422, "invoice_final_correction_detached", $"Faktura końcowa ID {basisId} ma odpiętą korektę ID {detachedId}. Przywróć jej powiązanie w formularzu korekty, aby rozliczenie uwzględniło ją raz.")
            { IsValidation = true };
    }

    /// <summary>
    /// Matches rows whose `id_korektyref` equals the basis, or rows with `id_dt` 0 whose
    /// `id_korektyref` holds the negated basis. For basis 42 that means `id_korektyref` 42, or -42
    /// with `id_dt` 0. The `&lt; -1` condition keeps the value -1 out of that match.
    /// </summary>
    private static async Task<bool> HasFinalCorrectionAsync(
        string basisId, string issuedId, DbConnection connection, DbTransaction transaction,
        ConnectionInfo info, CancellationToken ct)
    {
        string table = DatabaseSession.Identifier(info.Database) + ".`dk_faktury`";
        await using var command = DatabaseSession.Command(connection, transaction,
            $"""
            SELECT 1 FROM {table}
            WHERE (id_korektyref=@basis OR (id_dt=0 AND id_korektyref < -1 AND id_korektyref=-CAST(@basis AS SIGNED)))
                AND id<>@issued AND COALESCE(row_status,0)>=0 LIMIT 1
            """);
        BusinessDb.AddWithValue(command.Parameters, "@basis", basisId);
        BusinessDb.AddWithValue(command.Parameters, "@issued", issuedId ?? "0");
        return await command.ExecuteScalarAsync(ct) is not null;
    }

    /// <summary>
    /// Returns null when the save needs no final-correction handling: no record, `id_dl` equal to
    /// "6", no valid basis, or a basis whose `koncowa` is not "1". Otherwise it validates the basis
    /// and returns a pre-save settlement snapshot for the after-save comparison.
    /// </summary>
    private static async Task<FinalCorrectionSave?> PrepareFinalCorrectionSaveAsync(
        PascalExecutionContext context, IReadOnlyDictionary<string, string>? correction,
        DbConnection connection, DbTransaction transaction, ConnectionInfo info, CancellationToken ct)
    {
        if (correction is null || correction.GetValueOrDefault("id_dl") == "6"
            || correction.GetValueOrDefault("id_korektyref") is not { } basisId || !SourceListRow.ValidPhysical(basisId)) return null;
        var basis = await ReadRecord(connection, transaction, info.Database, "dk_faktury", basisId, forUpdate: true, ct);
        if (basis?.GetValueOrDefault("koncowa") != "1") return null;
        await RequireNoOtherFinalCorrectionAsync(basisId, context.RecordId, connection, transaction, info, ct);
        await RequireFinalCorrectionLineReferencesAsync(basisId, context.RecordId, connection, transaction, info, ct);
        string group = correction.GetValueOrDefault("id_faktury_zal") ?? "";
        // A grouped correction is first detached in the database. `context.Values` is then set to
        // "0" as well, so the save that follows does not write the old group back.
        if (group is not ("" or "0"))
        {
            await SeparateFinalCorrectionGroupAsync(context.RecordId, basisId, basis, correction, connection, transaction, info, ct);
            context.Values["id_faktury_zal"] = "0";
        }
        else RequireFinalCorrectionBasis(basisId, basis, correction);
        // The snapshot is taken after detaching, so the group change does not count as a change
        // made by the save.
        var settlement = await ReadFinalCorrectionSettlementAsync(basisId, connection, transaction, info, ct, validateMembership: true);
        return new FinalCorrectionSave(settlement, basis);
    }

    /// <summary>
    /// Used after a correction has been issued from a basis. The target must be a different, valid
    /// sales `dk_faktury` record, and it is detached from its group before the duplicate and line
    /// checks run.
    /// </summary>
    private static async Task SeparateIssuedFinalCorrectionAsync(
        FormOpenCommand target, string basisId, IReadOnlyDictionary<string, string> basis,
        DbConnection connection, DbTransaction transaction, ConnectionInfo info, CancellationToken ct)
    {
        if (target is null || target.Module != "04_faktury" || target.FormKey != "dk_faktury:idsprzedazowa"
            || !SourceListRow.ValidPhysical(target.RecordId) || target.RecordId == basisId) throw FinalCorrectionScope();
        var correction = await ReadRecord(connection, transaction, info.Database, "dk_faktury", target.RecordId, forUpdate: true, ct);
        await SeparateFinalCorrectionGroupAsync(target.RecordId, basisId, basis, correction, connection, transaction, info, ct);
        await RequireNoOtherFinalCorrectionAsync(basisId, target.RecordId, connection, transaction, info, ct);
        await RequireFinalCorrectionLineReferencesAsync(basisId, target.RecordId, connection, transaction, info, ct);
    }

    private static async Task RequireFinalCorrectionLineReferencesAsync(
        string basisId, string correctionId, DbConnection connection, DbTransaction transaction,
        ConnectionInfo info, CancellationToken ct)
    {
        string table = DatabaseSession.Identifier(info.Database) + ".`dk_faktury_pr`";
        await using var command = DatabaseSession.Command(connection, transaction,
            $"""
            SELECT p.id,p.id_korekty_pr,source.id
            FROM {table} p LEFT JOIN {table} source ON source.id=p.id_korekty_pr AND source.id_dokumentu=@basis
            WHERE p.id_dokumentu=@correction AND p.id_korekty_pr<>0
            ORDER BY p.id
            """);
        BusinessDb.AddWithValue(command.Parameters, "@basis", basisId);
        BusinessDb.AddWithValue(command.Parameters, "@correction", correctionId);
        var sourceLines = new Dictionary<long, long>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            long rowId = reader.GetInt64(0), sourceId = reader.GetInt64(1);
            if (reader.IsDBNull(2))
                throw new ApiException(422, "invoice_final_correction_line_basis",
                    $"Pozycja korekty ID {rowId} wskazuje pozycję ID {sourceId}, której nie ma na fakturze końcowej ID {basisId}. Zmiany wycofano.")
                { IsValidation = true };
            if (!sourceLines.TryAdd(sourceId, rowId))
                throw new ApiException(422, "invoice_final_correction_duplicate_line",
                    $"Pozycje korekty ID {sourceLines[sourceId]} i {rowId} odwołują się do tej samej pozycji faktury końcowej ID {sourceId}. Jej wartość może zostać odjęta dwukrotnie. Zmiany wycofano.")
                { IsValidation = true };
        }
    }

    /// <summary>
    /// Clears `id_faktury_zal` on the correction only when it matches the basis's group. The row is
    /// then re-read to confirm the result.
    /// </summary>
    private static async Task SeparateFinalCorrectionGroupAsync(
        string correctionId, string basisId, IReadOnlyDictionary<string, string> basis,
        IReadOnlyDictionary<string, string> correction, DbConnection connection,
        DbTransaction transaction, ConnectionInfo info, CancellationToken ct)
    {
        RequireFinalCorrectionBasis(basisId, basis, correction);
        string group = correction.GetValueOrDefault("id_faktury_zal") ?? "";
        if (group is "" or "0") return;
        // A correction grouped differently from its basis is rejected instead of being silently
        // detached.
        if (group != basis.GetValueOrDefault("id_faktury_zal")) throw FinalCorrectionScope();
        string table = DatabaseSession.Identifier(info.Database) + ".`dk_faktury`";
        await using var command = DatabaseSession.Command(connection, transaction,
            $"UPDATE {table} SET id_faktury_zal=0 WHERE id=@id AND id_korektyref=@basis AND id_faktury_zal=@group");
        BusinessDb.AddWithValue(command.Parameters, "@id", correctionId);
        BusinessDb.AddWithValue(command.Parameters, "@basis", basisId);
        BusinessDb.AddWithValue(command.Parameters, "@group", group);
        if (await command.ExecuteNonQueryAsync(ct) != 1) throw FinalCorrectionScope();
        var updated = await ReadRecord(connection, transaction, info.Database, "dk_faktury", correctionId, forUpdate: false, ct);
        RequireFinalCorrectionBasis(basisId, basis, updated);
        if (updated.GetValueOrDefault("id_faktury_zal") is not (null or "" or "0")) throw FinalCorrectionScope();
    }

    // The basis must be a final invoice, and the correction must still name it as its basis and
    // belong to the same order.
    private static void RequireFinalCorrectionBasis(string basisId, IReadOnlyDictionary<string, string> basis,
        IReadOnlyDictionary<string, string> correction)
    {
        if (basis.GetValueOrDefault("koncowa") != "1" || correction.GetValueOrDefault("id_korektyref") != basisId
            || correction.GetValueOrDefault("id_zamowienia") != basis.GetValueOrDefault("id_zamowienia"))
            throw FinalCorrectionScope();
    }

    private static ApiException FinalCorrectionScope()
        => new(422, "invoice_final_correction_basis",
            "Korekta musi zachować powiązanie z fakturą końcową i jej zamówieniem. Zmiany wycofano.") { IsValidation = true };

    /// <summary>
    /// Sums the basis lines in `view_dk_faktury_pr_koncowe`, rounded to two decimals. SUM returns
    /// NULL when no rows match, so a basis absent from the view throws instead of yielding zeros.
    /// </summary>
    private static async Task<FinalCorrectionBalance> ReadFinalCorrectionBalanceAsync(
        string basisId, DbConnection connection, DbTransaction transaction, ConnectionInfo info, CancellationToken ct)
    {
        string view = DatabaseSession.Identifier(info.Database) + ".`view_dk_faktury_pr_koncowe`";
        await using var command = DatabaseSession.Command(connection, transaction,
            $"""
            SELECT CAST(SUM(s_wartosc_netto) AS DECIMAL(17,2)),CAST(SUM(s_wartosc_vat) AS DECIMAL(17,2)),
                CAST(SUM(s_wartosc_brutto) AS DECIMAL(17,2))
            FROM {view} WHERE id_dokumentu=@basis
            """);
        BusinessDb.AddWithValue(command.Parameters, "@basis", basisId);
        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct) || reader.IsDBNull(0) || reader.IsDBNull(1) || reader.IsDBNull(2))
            throw new ApiException(422, "invoice_final_correction_settlement",
                "Brakuje kwot netto, VAT lub brutto faktury końcowej w widoku view_dk_faktury_pr_koncowe.") { IsValidation = true };
        return new FinalCorrectionBalance(basisId, reader.GetDecimal(0), reader.GetDecimal(1), reader.GetDecimal(2));
    }

    private static Task<FinalCorrectionSettlement> ReadFinalCorrectionSettlementAsync(
        string basisId, DbConnection connection, DbTransaction transaction, ConnectionInfo info,
        CancellationToken ct, bool validateMembership = false) =>
        GetFinalCorrectionSettlementAsync(basisId, connection, transaction, info, ct, validateMembership);

    /// <summary>
    /// Reads a saved purchase advance as the basis of the correction: its header (locked when
    /// asked) and the fingerprint of its saved lines. An advance that is not its own group head, or
    /// that already names a correction other than this one, is not a valid basis.
    /// </summary>
    private static async Task<PurchaseAdvanceCorrectionBasis> ReadPurchaseAdvanceCorrectionBasisAsync(
        string basisId, string correctionId, DbConnection connection, DbTransaction transaction,
        ConnectionInfo info, CancellationToken ct, bool @lock = false)
    {
        // `@lock` is passed as `forUpdate`, so callers that change the advance afterwards lock its
        // header here.
        var header = await ReadRecord(connection, transaction, info.Database, "dk_faktury", basisId, @lock, ct);
        if (header is null || !IsPurchaseAdvanceBasis(header) || header.GetValueOrDefault("id_faktury_zal") != basisId
            || header.GetValueOrDefault("id_korekty") is { } linked && !Empty(linked) && linked != correctionId)
            throw PurchaseAdvanceCorrectionInvalid();
        var positions = await SavedFinalFingerprintAsync(basisId, false, connection, transaction, info, ct, final: false, purchase: true);
        // The header is copied into a case-insensitive dictionary with null values replaced by "",
        // together with the fingerprint of its saved lines.
        return new PurchaseAdvanceCorrectionBasis(basisId, header.ToDictionary(pair => pair.Key, pair => pair.Value ?? "", StringComparer.OrdinalIgnoreCase), positions);
    }

    /// <summary>
    /// Compares a post-save snapshot with the pre-save one from `PrepareFinalCorrectionSaveAsync`,
    /// in a fixed order: balance first, then the advance group, then the basis document. A save
    /// that changed several of these reports the balance error.
    /// </summary>
    private static async Task RequireUnchangedFinalCorrectionSettlementAsync(
        FinalCorrectionSettlement settlement, DbConnection connection, DbTransaction transaction,
        ConnectionInfo info, CancellationToken ct)
    {
        var after = await ReadFinalCorrectionSettlementAsync(
            settlement.Balance.BasisId, connection, transaction, info, ct);
        if (after.Balance != settlement.Balance)
            throw new ApiException(422, "invoice_final_correction_double_count",
                "Korekta zmienia również saldo dokumentu źródłowego. Widok view_dk_faktury_pr_koncowe może naliczyć ją podwójnie. Zmiany wycofano. Sprawdź grupowanie w modules/04_faktury/view_wartosci.xml.")
            { IsValidation = true };
        if (after.AdvanceGroup != settlement.AdvanceGroup)
            throw new ApiException(422, "invoice_final_correction_advance_changed",
                "Zapis korekty zmienił dokumenty lub pozycje rozliczonych zaliczek, mimo że saldo końcowej się nie zmieniło. Zmiany wycofano.")
            { IsValidation = true };
        if (after.FinalDocument != settlement.FinalDocument)
            throw new ApiException(422, "invoice_final_correction_source_changed",
                "Zapis korekty zmienił dane lub pozycje faktury końcowej, mimo że jej saldo się nie zmieniło. Zmiany wycofano.")
            { IsValidation = true };
    }
}
