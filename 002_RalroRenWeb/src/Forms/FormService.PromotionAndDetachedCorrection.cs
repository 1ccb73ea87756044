/*
 * Covers three form operations. The first copies a saved promotion code into a new, unsaved form,
 * with its product rows placed in a draft. The second clears barcode marks on the positions of a
 * consignment reservation. The third relinks a detached correction invoice to its final invoice.
 * CmsPromotionDuplicateSite recognises the duplicate action from the script's native calls, and
 * OpenCmsPromotionDuplicateAsync then issues an open token that carries the copied defaults and
 * the draft. ClearConsignmentBarcodeMarksAsync locks and collects the marked rows, and
 * SetConsignmentBarcodeMarksAsync updates and audits each one. Restoring a correction throws a
 * selection prompt when there is no reply; with a reply it finds the basis through the shared SQL
 * in DetachedFinalCorrectionRows and compares warehouse fingerprints taken before and after the
 * reference is rewritten.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Gives a call site only when the form, the pressed button and the single hook all match, and
    /// the hook's native calls show the save, duplicate-rows and reopen steps. Any mismatch gives
    /// null.
    /// </summary>
    private static PascalHostCallSite? CmsPromotionDuplicateSite(
        XmlForm? form,
        FormLifecycleEvent plan,
        FormEventRequest? request)
    {
        // The `is ... or ...` pattern binds tighter than `&&`, so either module qualifies but the
        // key must match in both cases. A null form fails the pattern.
        bool promotionForm = form?.Module is "08_sklep" or "09_cms"
            && form.Key == "dk_sklepy_cod:default";
        // The list pattern needs exactly one hook, utworzDuplikatCod. A second hook, another
        // button or a set ButtonItem rejects the request.
        if (!promotionForm || request is not { Button: "button1", ButtonItem: null }
            || plan.Hooks is not ["utworzDuplikatCod"])
        {
            return null;
        }

        // Only calls made inside the utworzDuplikatCod routine of the dk_sklepy_cod unit count, so
        // calls with the same name elsewhere in the scripts are ignored.
        var calls = plan.Scripts.SelectMany(
            script => script.Script.InspectNativeCalls(["utworzDuplikatCod"])).Where(
            call => call.UnitName.Equals(
                "dk_sklepy_cod", StringComparison.OrdinalIgnoreCase)
                && call.Routine.Equals(
                    "utworzDuplikatCod", StringComparison.OrdinalIgnoreCase)).ToArray();
        // All three calls must be present: a SaveForm with no arguments, a DuplicateRow on
        // dk_sklepy_cod_pr and an OpenForm of dk_sklepy_cod. Their order is not checked.
        if (!calls.Any(call => call.Name.Equals(
                "SaveForm", StringComparison.OrdinalIgnoreCase)
            && call.ArgumentCount == 0)
            || !calls.Any(call => call.MemberName?.Equals(
                "DuplicateRow", StringComparison.OrdinalIgnoreCase) == true
                && call.LiteralArguments.FirstOrDefault()
                    == "dk_sklepy_cod_pr")
            || !calls.Any(call => call.Name.Equals(
                "OpenForm", StringComparison.OrdinalIgnoreCase)
                && call.LiteralArguments.FirstOrDefault() == "dk_sklepy_cod"))
        {
            return null;
        }
        // The site returned is the position of the routine's MyMessageBox call. If that call is
        // absent, the whole match gives null.
        PascalHostRequirement? ownSave = calls.FirstOrDefault(call =>
            call.Name.Equals("MyMessageBox", StringComparison.OrdinalIgnoreCase));
        return ownSave is null ? null : new(
            ownSave.UnitName, ownSave.Routine, ownSave.Line, ownSave.Column);
    }

    private async Task<FormOpenCommand> OpenCmsPromotionDuplicateAsync(
        FormSessions.Lease lease,
        PascalExecutionContext context,
        DbConnection c,
        DbTransaction? tx,
        ConnectionInfo info,
        LicenseStatus license,
        CancellationToken ct)
    {
        XmlForm form = lease.Plan.Form;
        // A record that was never saved has nothing to copy, so the user is asked to save first.
        if (!SourceListRow.ValidPhysical(context.RecordId))
        {
            throw SourceFormDraft.Failure("Zapisz kod promocyjny przed powieleniem.");
        }
        // Scope is checked for record "0", the new record the copy becomes, not for the source
        // record.
        await _database.RequireFormScopeAsync(
            c, tx, info, form.Module, form.Key, "0", null, ct);
        Dictionary<string, string> stored = await ReadRecord(
            c, tx, info.Database, form.Table, context.RecordId, false, ct);
        // Identity, lock, colour and audit columns belong to the new row, so they are not copied.
        // Fields with empty stored values are skipped as well.
        string[] ownedFields = [
            "id", "lock_form", "fscolor", "add_id_users", "add_time",
            "modyf_id_users", "modyf_time"
        ];
        Dictionary<string, string> defaults = form.Fields
            .Where(field => field.Persist && !ownedFields.Contains(field.Name)
                && stored.GetValueOrDefault(field.Name) is { Length: > 0 })
            .ToDictionary(field => field.Name, field => stored[field.Name],
                StringComparer.OrdinalIgnoreCase);
        LegacyFormLayout layout = lease.Plan.Layout;
        SourceFormDraft? draft = null;
        // Module 08_sklep always takes the draft path; 09_cms takes it only when the layout
        // declares a draft.
        bool promotionDuplicate = form.Module == "08_sklep";
        if (promotionDuplicate || SourceFormDraft.Declared(layout))
        {
            SourceFormProgramAccess.Require(
                _configuration, _programs, license, form.Module,
                [form.Table, "dk_sklepy_cod_pr"]);
            await _database.RequireTableAllowedAsync("dk_sklepy_cod_pr", ct);
            _database.RequireTableReadAccess("dk_sklepy_cod_pr");
            // The upper bound of GetInt32 is exclusive, so the temporary parent id falls between
            // -1000001 and -(int.MaxValue - 1) and never equals a positive stored id.
            draft = SourceFormDraft.Create(layout,
                -RandomNumberGenerator.GetInt32(1000001, int.MaxValue),
                promotionDuplicate);
            // If no binding matches, the Polish failure is thrown. More than one match makes
            // SingleOrDefault throw.
            SourceDocumentDraft table = draft.Tables.SingleOrDefault(
                item => item.ChildTable == "dk_sklepy_cod_pr"
                    && item.RelationField == "idk")
                ?? throw SourceFormDraft.Failure(
                    "Brak zadeklarowanej tabeli produktów kodu promocyjnego.");
            // The key callback numbers the captured rows -1, -2 and so on. After three rows
            // lastKey is 3, which is then stored as LastRowKey.
            long lastKey = 0;
            // Setting RelationId to the source record's id makes the capture read that record's
            // existing product rows.
            SourceDocumentDraft rows = await (table with
            {
                RelationId = long.Parse(
                    context.RecordId, CultureInfo.InvariantCulture)
            }).CaptureLikeAsync(c, tx, info, ct, _ => -++lastKey);
            // Permission 6 is checked on all captured native ids together, and one denied id
            // rejects the copy. When no rows were captured, the check is skipped.
            if (rows.Rows.Count > 0
                && !PascalPermissionScope.CheckMany(
                    6, "dk_sklepy_cod_pr",
                    rows.NativeIds.Select(id => id.ToString(CultureInfo.InvariantCulture)).ToArray()))
            {
                throw new ApiException(
                    403, "child_table_read_denied",
                    "Brak dostępu do produktów powielanego kodu.");
            }
            // The captured rows replace the matching binding. They are reparented to the draft's
            // negative id and lose their native ids, so they are saved as new rows.
            draft = draft with
            {
                LastRowKey = lastKey,
                Tables = draft.Tables.Select(
                    binding => binding == table
                        ? rows with { RelationId = draft.RelationId, NativeIds = null }
                        : binding).ToArray()
            };
        }
        // The command opens record "0". The token ties the defaults and the draft to the lease
        // scope and its continuation cancellation.
        FormOpenCommand command = new(form.Module, form.Key,
            "0", form.Caption);
        return command with
        {
            OpenToken = _sourceOpens.Issue(
                lease.Scope, command, defaults, null, null, null,
                lease.SourceContinuationCancellation, formDraft: draft)
        };
    }

    private async Task ClearConsignmentBarcodeMarksAsync(
        FormSessions.Lease lease,
        PascalExecutionContext context,
        DbConnection connection,
        DbTransaction transaction,
        ConnectionInfo info,
        LicenseStatus license,
        CancellationToken ct)
    {
        // Clearing needs a stored reservation id, because the positions are found by their parent
        // id.
        if (!SourceListRow.ValidPhysical(lease.Scope.RecordId))
        {
            throw new ApiException(
                422, "consignment_barcode_unsaved",
                "Zapisz rezerwację przed wyczyszczeniem oznaczeń.")
            {
                IsValidation = true
            };
        }
        RequireOriginAction(lease.Plan.Form, context, "edit", license);
        LegacyFormLayout layout = new LegacyFormLayoutCatalog(_catalog)
            .Get(lease.Scope.Module, lease.Scope.FormKey);
        // If the positions table is missing from the current layout, the form definition has
        // changed since it was opened, so the user is asked to reopen it.
        LegacyFormShowTable child = layout.ShowTables.SingleOrDefault(
            ConsignmentBarcodeMarks.Child) ?? throw new ApiException(
                409, "consignment_barcode_source",
                "Zmieniono definicję pozycji komisu. Otwórz rezerwację ponownie.");
        LegacyFormShowTable show = ChildMenuSource(lease, child.SourceIdentity, false);
        SourceFormProgramAccess.Require(
            _configuration, _programs, license, lease.Scope.Module,
            ["dk_rezer_poz_pr"]);
        // The parent is resolved with forUpdate before any position is read or changed.
        await ChildParentAsync(lease, show, connection, transaction, info,
            ct, forUpdate: true, context);
        await RequireTransactionalTable(
            connection, transaction, info.Database, "dk_rezer_poz_pr", ct);
        string table = DatabaseSession.Identifier(info.Database) + ".`dk_rezer_poz_pr`";
        // LIMIT 201 reads one row past the allowed 200, so an overflow is found without reading
        // every row. IFNULL counts NULL marks as unmarked, and FOR UPDATE locks the selected rows
        // for this transaction.
        await using DbCommand read = DatabaseSession.Command(
            connection, transaction,
            "SELECT id FROM " + table +
            " WHERE id_dokumentu=@parent AND IFNULL(kodkreskowy_ozn,0)<>0 " +
            "ORDER BY id LIMIT 201 FOR UPDATE");
        BusinessDb.AddWithValue(read.Parameters, "@parent",
            lease.Scope.RecordId);
        List<string> ids = [];
        await using (DbDataReader reader = await read.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                ids.Add(Convert.ToString(reader.GetValue(0),
                    CultureInfo.InvariantCulture)!);
            }
        }
        // For example, 201 ids means at least 201 marked rows. Nothing is cleared, and the user is
        // sent to the batch option on the list.
        if (ids.Count > 200)
        {
            throw new ApiException(
                422, "consignment_barcode_limit",
                "Wybierz grupy do 200 pozycji i użyj opcji usunięcia " +
                "oznaczeń na liście.")
            {
                IsValidation = true
            };
        }
        await SetConsignmentBarcodeMarksAsync(
            lease, ids, 0, connection, transaction, info, ct);
        // The host refreshes its tables so the cleared marks show in the open form.
        context.Host.Invoke("RefreshAllTables", []);
    }

    private async Task SetConsignmentBarcodeMarksAsync(
        FormSessions.Lease lease, IReadOnlyList<string> ids, int target,
        DbConnection connection, DbTransaction transaction,
        ConnectionInfo info, CancellationToken ct)
    {
        // An empty list returns before any permission check, audit capture or update.
        if (ids.Count == 0)
        {
            return;
        }
        // Permission 2 is checked on all ids at once, so one denied id stops the change before
        // anything is written.
        if (!PascalPermissionScope.CheckMany(
            2, "dk_rezer_poz_pr", ids))
        {
            throw new ApiException(
                403, "consignment_barcode_scope",
                "Brak prawa zmiany oznaczeń zaznaczonych pozycji.");
        }
        // The audit context is captured once and shared by every row entry below.
        long? audit = await LegacyRecordAudit.CaptureAsync(
            connection, transaction, info.Database, false, ct);
        string table = DatabaseSession.Identifier(info.Database) +
            ".`dk_rezer_poz_pr`";
        // The parent condition makes an id that was deleted or moved to another document update
        // zero rows.
        await using DbCommand update = DatabaseSession.Command(
            connection, transaction,
            "UPDATE " + table +
            " SET kodkreskowy_ozn=@mark WHERE id=@row AND id_dokumentu=@parent");
        BusinessDb.AddWithValue(update.Parameters, "@parent",
            lease.Scope.RecordId);
        BusinessDb.AddWithValue(update.Parameters, "@mark", target);
        // "0" is only the initial value; it is overwritten with each id before the command runs.
        DbParameter row = BusinessDb.AddWithValue(update.Parameters, "@row", "0");
        foreach (string id in ids)
        {
            row.Value = id;
            int changed = await update.ExecuteNonQueryAsync(ct);
            // Any count other than one stops the loop with 409. Rows already updated stay written
            // unless the caller's transaction is rolled back.
            if (changed != 1)
            {
                throw new ApiException(
                    409, "consignment_barcode_changed",
                    "Zmieniono pozycję komisu. Odśwież rezerwację.");
            }
            await LegacyRecordAudit.RecordAsync(connection, transaction,
                info.Database, audit, _database.AdministrationUser,
                lease.Scope.BranchId, "dk_rezer_poz_pr", id, "default", false,
                true, ct);
        }
    }

    /// <summary>
    /// SQL fragment from FROM onwards. f is a final invoice with an advance invoice and an order. k
    /// is the invoice f.id_korekty points to: same order and branch, not final, no advance invoice,
    /// numbered, and with no id_korektyref. The fragment ends inside WHERE, so callers add their
    /// select list in front and may append AND conditions.
    /// </summary>
    internal static string DetachedFinalCorrectionRows(string db) => $"""
        FROM {db}.`dk_faktury` f JOIN {db}.`dk_faktury` k ON k.id=f.id_korekty
        WHERE f.id_dt=0 AND f.id_dl=0 AND f.koncowa=1 AND f.id_faktury_zal>0
            AND COALESCE(f.proforma,0)=0 AND COALESCE(f.row_status,0)=0
            AND f.id_zamowienia>0 AND k.id_zamowienia=f.id_zamowienia
            AND k.id_oddzial=f.id_oddzial
            AND k.id_dt=0 AND k.id_dl=0 AND COALESCE(k.koncowa,0)=0
            AND COALESCE(k.id_faktury_zal,0)=0
            AND COALESCE(k.proforma,0)=0 AND COALESCE(k.row_status,0)=0
            AND COALESCE(k.id_korektyref,0)=0
            AND NULLIF(TRIM(k.nrdok),'') IS NOT NULL
            AND EXISTS (SELECT 1 FROM {db}.`dk_faktury_pr` p JOIN {db}.`dk_faktury_pr` b
                ON b.id=p.id_korekty_pr AND b.id_dokumentu=f.id AND b.id_korekty_prf=p.id
                WHERE p.id_dokumentu=k.id)
        """;

    /// <summary>
    /// Returns the id of the final invoice that names this correction, but only when exactly one
    /// such invoice exists.
    /// </summary>
    private static async Task<string?> FindDetachedFinalBasisAsync(
        string id, IReadOnlyDictionary<string, string>? correction,
        DbConnection connection, DbTransaction transaction, ConnectionInfo info,
        CancellationToken ct)
    {
        // This check on the loaded row mirrors the SQL conditions on k, so a clearly ineligible
        // correction skips the query. id_dt and id_dl must be the exact string "0".
        if (correction is null || correction.GetValueOrDefault("id_dt") != "0"
            || correction.GetValueOrDefault("id_dl") != "0"
            || !Empty(correction.GetValueOrDefault("id_korektyref"))
            || !Empty(correction.GetValueOrDefault("koncowa"))
            || !Empty(correction.GetValueOrDefault("proforma"))
            || !Empty(correction.GetValueOrDefault("row_status"))
            || !Empty(correction.GetValueOrDefault("id_faktury_zal"))
            || string.IsNullOrWhiteSpace(correction.GetValueOrDefault("nrdok"))
            || !SourceListRow.ValidPhysical(correction.GetValueOrDefault("id_zamowienia") ?? ""))
        {
            return null;
        }
        string db = DatabaseSession.Identifier(info.Database);
        await using var command = DatabaseSession.Command(connection, transaction,
            "SELECT f.id " + DetachedFinalCorrectionRows(db) +
            " AND k.id=@id\nLIMIT 2");
        BusinessDb.AddWithValue(command.Parameters, "@id", id);
        await using DbDataReader reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
        {
            return null;
        }
        string basis = reader.GetInt64(0).ToString(CultureInfo.InvariantCulture);
        // A second row means the basis is ambiguous, which gives null, the same as no match.
        return await reader.ReadAsync(ct) ? null : basis;
    }

    /// <summary>
    /// Without a reply, the method checks access and throws NativeFormSelection so the user can
    /// confirm the basis. An answer of "0" returns false. Any other answer writes the reference
    /// after the checks below and returns true.
    /// </summary>
    private async Task<bool> RestoreDetachedFinalCorrectionAsync(
        FormSessions.Lease lease, PascalExecutionContext context,
        IReadOnlyDictionary<string, string>? correction,
        NativeSelectionSessions.Reply? reply, DbConnection connection,
        DbTransaction transaction, ConnectionInfo info, LicenseStatus license,
        CancellationToken ct)
    {
        FormSessionScope scope = lease.Scope;
        string basisId = (await FindDetachedFinalBasisAsync(
            scope.RecordId, correction, connection, transaction, info, ct))
            ?? throw DetachedCorrectionFailure();
        // correction is not null here, because a null correction makes the lookup return null and
        // throw above. The branch must match the scope, and permission 2 is required on the
        // record.
        if (correction!.GetValueOrDefault("id_oddzial")
                != scope.BranchId
            || !PascalPermissionScope.Check(2,
                "dk_faktury", scope.RecordId))
        {
            throw ReadOnlyFormFailure();
        }
        // The Where filter limits the offered list to the single basis row.
        NativeSourceSelection choice = new(
            "dk_faktury", "list_dk_faktury_sprzedaz",
            "Przywróć powiązanie z fakturą końcową", "",
            new("dk_faktury",
                RestoreFinalCorrectionHandler, 0, 0))
        {
            OriginModule = scope.Module, ListModule = scope.Module,
            Where = "id=" + basisId
        };
        SelectionDefinition selected = SelectionTarget(choice, license);
        choice = choice with
        {
            TargetFingerprint = selected.Fingerprint,
            PageName = selected.PageName,
            Tabbed = selected.Tabs.Count > 1
        };
        RequirePhysicalSelectionIdentity(
            selected, "dk_faktury", false);
        if (reply is null)
        {
            await RequireSelectionAccess(connection, transaction,
                info, selected, ct);
            throw new NativeFormSelection(choice);
        }
        string answer = choice.ValidateAnswer(reply.Answer(choice));
        // "0" means the user gave no row, so the method returns false and writes nothing.
        if (answer == "0")
        {
            return false;
        }
        await RequireSelectionRow(connection, transaction, info, selected,
            answer, ct);
        // The basis is read again after the selection. It must still point id_korekty at this
        // correction and share its a_id; otherwise the restore fails.
        Dictionary<string, string> basis = await ReadRecord(
            connection, transaction, info.Database, "dk_faktury", basisId,
            true, ct) ?? throw DetachedCorrectionFailure();
        if (basis.GetValueOrDefault("id_korekty")
                != scope.RecordId
            || basis.GetValueOrDefault("a_id")
                != correction.GetValueOrDefault("a_id"))
        {
            throw DetachedCorrectionFailure();
        }
        Dictionary<string, string> target = new(
            correction, StringComparer.OrdinalIgnoreCase)
        {
            ["id_korektyref"] = basisId
        };
        RequireFinalCorrectionBasis(basisId, basis, target);
        // The uniqueness check runs before and after the reference is rewritten, and the
        // settlement snapshot read here is compared afterwards. Together these detect concurrent
        // changes made between the checks.
        await RequireNoOtherFinalCorrectionAsync(
            basisId, scope.RecordId, connection, transaction, info, ct);
        FinalCorrectionSettlement settlement =
            await ReadFinalCorrectionSettlementAsync(
                basisId, connection, transaction, info, ct, true);
        // Stock is required if either invoice has the purchase stock option set to "1". Without
        // the warehouse tables, the restore is refused.
        bool stockRequired = basis.GetValueOrDefault(PurchaseStockOption) == "1"
            || correction.GetValueOrDefault(
                PurchaseStockOption) == "1";
        bool hasWarehouse = NativeDatabase(context).TableExists("dk_dokumenty");
        if (stockRequired && !hasWarehouse)
        {
            throw DetachedCorrectionWarehouseChanged();
        }
        // This fingerprint is taken before the write and compared with a fresh one afterwards.
        // When no documents exist and no stock is required, both reads are null, so they are
        // equal.
        string? warehouse = hasWarehouse
            ? await ReadDetachedCorrectionWarehouseAsync(
                basisId, scope.RecordId, stockRequired,
                connection, transaction, info, ct)
            : null;
        await RestoreStoredCorrectionReferenceAsync(
            lease, basisId, basis, correction, false,
            connection, transaction, info, ct);
        await RequireNoOtherFinalCorrectionAsync(
            basisId, scope.RecordId, connection, transaction, info, ct);
        await RequireUnchangedFinalCorrectionSettlementAsync(
            settlement, connection, transaction, info, ct);
        if (hasWarehouse && warehouse !=
            await ReadDetachedCorrectionWarehouseAsync(
                basisId, scope.RecordId, stockRequired,
                connection, transaction, info, ct))
        {
            throw DetachedCorrectionWarehouseChanged();
        }
        return true;
    }

    /// <summary>
    /// Builds a SHA-256 fingerprint of the warehouse documents for both invoices, their positions,
    /// the FIFO rows linked to those positions, and the stock balances of the products involved.
    /// Returns null when there are no documents and stock is not required.
    /// </summary>
    private async Task<string?> ReadDetachedCorrectionWarehouseAsync(
        string basisId, string correctionId, bool stockRequired,
        DbConnection connection, DbTransaction transaction, ConnectionInfo info,
        CancellationToken ct)
    {
        string headers = CorrectionTable(info, "dk_dokumenty");
        string positions = CorrectionTable(info, "dk_dokumenty_pr");
        string fifo = CorrectionTable(info, "dk_dokumenty_prp");
        using IncrementalHash hash = IncrementalHash.CreateHash(
            HashAlgorithmName.SHA256);
        // Runs one query with both invoice ids, adds every row it reads to the shared hash, and
        // optionally passes each row to a callback.
        async Task<int> ReadRows(string sql,
            Action<DbDataReader>? accept)
        {
            await using DbCommand command = DatabaseSession.Command(
                connection, transaction, sql);
            BusinessDb.AddWithValue(command.Parameters, "@basis", basisId);
            BusinessDb.AddWithValue(
                command.Parameters, "@correction", correctionId);
            await using DbDataReader reader =
                await command.ExecuteReaderAsync(ct);
            int count = 0;
            while (await reader.ReadAsync(ct))
            {
                count++;
                for (int field = 0; field < reader.FieldCount; field++)
                {
                    hash.AppendData(Encoding.UTF8.GetBytes(
                        reader.GetName(field) + "=" + Convert.ToString(
                            reader.GetValue(field), CultureInfo.InvariantCulture)
                        + "\u001f"));
                }
                hash.AppendData("\u001e"u8);
                accept?.Invoke(reader);
            }
            return count;
        }
        int headerCount = await ReadRows(
            "SELECT d.* FROM " + headers + " d " +
            "WHERE d.id_faktury IN (@basis,@correction) ORDER BY d.id",
            null);
        if (headerCount == 0 && !stockRequired)
        {
            return null;
        }
        // Table allowance and transactional support are checked only when there is something to
        // fingerprint.
        foreach (string child in new[]
            { "dk_dokumenty", "dk_dokumenty_pr", "dk_dokumenty_prp" })
        {
            await _database.RequireTableAllowedAsync(child, ct);
            await RequireTransactionalTable(
                connection, transaction, info.Database, child, ct);
        }
        List<long> movements = [];
        HashSet<(long Product, long Register)> products = [];
        await ReadRows(
            "SELECT p.* FROM " + positions + " p JOIN " + headers +
            " d ON d.id=p.id_dokumentu WHERE d.id_faktury " +
            "IN (@basis,@correction) ORDER BY p.id",
            reader =>
            {
                // Position ids feed the FIFO query. The (id_kat, id_m) pairs select which balances
                // are read, and the set removes duplicates.
                movements.Add(Convert.ToInt64(reader.GetValue(
                    reader.GetOrdinal("id"))));
                products.Add((Convert.ToInt64(reader.GetValue(
                    reader.GetOrdinal("id_kat"))),
                    Convert.ToInt64(reader.GetValue(
                        reader.GetOrdinal("id_m")))));
            });
        if (movements.Count > 0)
        {
            // The id list from MovementIds is placed in the IN lists for both FIFO link columns.
            string ids = MovementIds(movements);
            await ReadRows(
                "SELECT q.* FROM " + fifo +
                $" q WHERE q.idp1 IN ({ids}) OR q.idp2 IN ({ids}) ORDER BY q.id",
                null);
        }
        if (products.Count > 0)
        {
            Dictionary<(long Product, long Register), decimal> balances =
                await ReadStockCorrectionBalancesAsync(
                    connection, transaction, info, products, ct);
            // Balances are sorted by product and then register, so the JSON, and therefore the
            // hash, does not depend on dictionary order.
            hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(
                balances.OrderBy(pair => pair.Key.Product)
                    .ThenBy(pair => pair.Key.Register)
                    .Select(pair => new
                    {
                        Product = pair.Key.Product,
                        Register = pair.Key.Register,
                        Quantity = pair.Value
                    }).ToArray()));
        }
        // The result is an uppercase hex string of the 32-byte hash, and the hash object is reset.
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// Shared 422 validation error, used both when the warehouse tables are missing and when the
    /// fingerprints taken before and after the restore differ.
    /// </summary>
    private static ApiException DetachedCorrectionWarehouseChanged() => new(
        422, "invoice_final_correction_restore_warehouse",
        "Nie można potwierdzić zachowania dokumentów magazynowych, stanów " +
        "i rozchodu FIFO. Zmiany wycofano.")
    {
        IsValidation = true
    };
}
