/*
 * Helpers for FormService that reattach an invoice correction to its basis document, check and
 * normalise rows picked into a correction, and offer and track withdrawal of an agreement from
 * CRU. The restore path runs on the caller's connection and transaction. It validates the basis
 * and correction child rows, then sets the reference with a guarded UPDATE, records an audit
 * entry, and re-reads everything to confirm the result. The CRU helpers build schema-qualified
 * table names with CruTable. Status changes are compare-and-set updates that throw a validation
 * error when no single row matches.
 */
using System.Text;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private async Task RestoreStoredCorrectionReferenceAsync(
        FormSessions.Lease lease,
        string basisId,
        IReadOnlyDictionary<string, string> basis,
        IReadOnlyDictionary<string, string> correction,
        bool purchase,
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction transaction,
        Database.ConnectionInfo info,
        CancellationToken ct)
    {
        // Counts blank, "0" and several placeholder spellings as empty, with case ignored after
        // trimming, so legacy "no value" markers behave like a missing id.
        static bool Empty(string? value)
            => string.IsNullOrWhiteSpace(value) || value is "0" || value.Trim().ToUpperInvariant()
                is "NULL" or "BRAK" or "BR." or "--- BRAK ---";
        var scope = lease.Scope; var id = scope.RecordId;
        // Refuses when the correction edits the tax number, or when the basis has no counterparty
        // id and the correction edits name fields, because there is then no stored counterparty to
        // keep consistent.
        if (correction.ContainsKey("a_nip") || Empty(basis.GetValueOrDefault("a_id"))
            && new[] { "a_nazwa", "a_imie", "a_nazwisko" }.Any(correction.ContainsKey))
            throw DetachedCorrectionFailure(purchase);
        await _database.RequireTableAllowedAsync("dk_faktury_pr", ct, true);
        await RequireTransactionalTable(connection, transaction, info.Database, "dk_faktury", ct);
        await RequireTransactionalTable(connection, transaction, info.Database, "dk_faktury_pr", ct);
        // Both reads use the same transaction, so the row sets checked here are the ones the
        // UPDATE and the digest checks below see.
        var originalRows = await InvoiceChildService.ReadSavedRowsAsync(
            connection,
            transaction,
            info,
            basisId,
            true,
            ct);
        var correctionRows = await InvoiceChildService.ReadSavedRowsAsync(
            connection,
            transaction,
            info,
            id,
            true,
            ct);
        // Keyed by row id with ordinal comparison; duplicate ids in the basis rows make
        // ToDictionary throw instead of silently keeping one.
        var originals = originalRows.ToDictionary(row => row["id"], StringComparer.Ordinal);
        // For purchase corrections every correction row must be linked back; for final invoices
        // only rows with a non-empty id_korekty_pr count, so unlinked additions are ignored.
        var retainedAdditions = purchase
            ? correctionRows
            : correctionRows.Where(row => !Empty(row.GetValueOrDefault("id_korekty_pr"))).ToArray();
        // Requires a non-empty one-to-one link. For example, with two basis rows A and B, the two
        // retained rows must name A and B in id_korekty_pr, and A and B must name those rows in
        // id_korekty_prf.
        if (retainedAdditions.Count == 0
            || retainedAdditions.Count != originalRows.Count
            || retainedAdditions.Any(row => !originals.TryGetValue(
                    row.GetValueOrDefault("id_korekty_pr") ?? "",
                    out var original)
                || original.GetValueOrDefault("id_korekty_prf") != row["id"]))
            throw DetachedCorrectionFailure(purchase);
        // Permission level 2 on dk_faktury_pr must hold for every row id on both sides, otherwise
        // the form is treated as read-only.
        if (!Database.PascalPermissionScope.CheckMany(
                2,
                "dk_faktury_pr",
                originalRows.Select(row => row["id"]).ToArray())
            || !Database.PascalPermissionScope.CheckMany(
                2,
                "dk_faktury_pr",
                correctionRows.Select(row => row["id"]).ToArray()))
            throw ReadOnlyFormFailure();
        var user = _database.AdministrationUser ?? throw ReadOnlyFormFailure();
        // The audit snapshot is captured before the UPDATE so RecordAsync can compare it with the
        // state afterwards.
        var audit = await Database.LegacyRecordAudit.CaptureAsync(
            connection,
            transaction,
            info.Database,
            false,
            ct);
        var sql = Database.DatabaseSession.Identifier(info.Database) + ".`dk_faktury`";
        // Only a correction that has no reference yet and belongs to the expected group is
        // updated, so a record that is already attached or belongs to another group is left alone.
        await using var update = Database.DatabaseSession.Command(
            connection,
            transaction,
            "UPDATE "
            + sql
            + " SET id_korektyref=@basis\n"
            + "WHERE id=@id AND COALESCE(id_faktury_zal,0)=@group AND COALESCE(id_korektyref,0)=0");
        Database.Providers.BusinessDb.AddWithValue(update.Parameters, "@id", id);
        Database.Providers.BusinessDb.AddWithValue(update.Parameters, "@basis", basisId);
        // Purchase corrections must already be grouped under the basis id, while other corrections
        // must have no group (0).
        Database.Providers.BusinessDb.AddWithValue(
            update.Parameters,
            "@group",
            purchase ? basisId : "0");
        // Anything other than exactly one updated row means the guards in the WHERE clause failed.
        if (await update.ExecuteNonQueryAsync(ct) != 1)
            throw DetachedCorrectionFailure(purchase);
        await Database.LegacyRecordAudit.RecordAsync(
            connection,
            transaction,
            info.Database,
            audit,
            user,
            scope.BranchId,
            "dk_faktury",
            id,
            lease.Plan.Form.Variant,
            false,
            true,
            ct);
        // Both records are re-read inside the transaction so the checks below see the state after
        // the update.
        var restored = await ReadRecord(
            connection,
            transaction,
            info.Database,
            "dk_faktury",
            id,
            false,
            ct);
        var draft = await ReadRecord(
            connection,
            transaction,
            info.Database,
            "dk_faktury",
            basisId,
            false,
            ct);
        // Confirms that the reference was stored, that every submitted correction field other than
        // the reference equals its stored value, that the basis draft still has the version the
        // caller loaded, and that both row sets still match their digests.
        if (restored?.GetValueOrDefault("id_korektyref") != basisId
            || correction.Any(field => field.Key != "id_korektyref"
                && restored.GetValueOrDefault(field.Key) != field.Value)
            || draft == null
            || SourceStoredDraftRows.Version(draft) != SourceStoredDraftRows.Version(basis)
            || !await InvoiceChildService.RowsHaveDigestsAsync(
                connection,
                transaction,
                info,
                basisId,
                originalRows,
                ct)
            || !await InvoiceChildService.RowsHaveDigestsAsync(
                connection,
                transaction,
                info,
                id,
                correctionRows,
                ct))
            throw DetachedCorrectionFailure(purchase);
    }

    /// <summary>
    /// Purchase corrections use the shared purchase-advance restore error; all others get a 422
    /// validation error of their own.
    /// </summary>
    private static Database.ApiException DetachedCorrectionFailure(bool purchase = false)
        => purchase
            ? PurchaseAdvanceRestoreFailure()
            : new(
                422,
                "invoice_final_correction_restore",
                "Nie można potwierdzić pierwotnej faktury końcowej, jej zamówienia i powiązań pozycji. Zmiany wycofano.")
            { IsValidation = true };

    /// <summary>
    /// Splits selected rows into kept baseline rows and new additions. Each baseline id must appear
    /// with an unchanged digest, and every other row must pass the unlinked-addition check. For
    /// example, if baseline has {1,2} and rows are 1, 2 and 5, then row 5 is returned.
    /// </summary>
    private static IReadOnlyList<Dictionary<string, string>> CorrectionSelectionAdditions(
        IReadOnlyList<Dictionary<string, string>> rows,
        IReadOnlyDictionary<string, string> baseline)
    {
        var restored = 0;
        List<Dictionary<string, string>> additions = [];
        foreach (var row in rows)
        {
            var id = row["id"];
            if (baseline.TryGetValue(id, out var digest))
            {
                if (digest != InvoiceDraftRows.Digest(row)) throw CorrectionSelectionFailure();
                restored++;
                continue;
            }
            InvoiceChildService.RequireUnlinkedCorrectionAddition(row);
            additions.Add(row);
        }
        // A baseline id missing from rows leaves the counter short, so dropping a baseline row
        // fails the whole selection.
        if (restored != baseline.Count) throw CorrectionSelectionFailure();
        return additions;
    }

    /// <summary>
    /// Recomputes margin-line pricing in place for selected rows by running each row through the
    /// position form's Pascal logic.
    /// </summary>
    private void NormalizeMarginCorrectionSelection(
        IReadOnlyList<Dictionary<string, string>> rows,
        Pascal.PascalExecutionContext parent,
        System.Data.Common.DbConnection c,
        System.Data.Common.DbTransaction tx,
        Database.ConnectionInfo info,
        Licensing.LicenseStatus? license,
        CancellationToken ct)
    {
        if (rows.Count == 0) return;
        // Applies only when id_dt is "0" and id_dl is "3"; any other document type leaves the rows
        // untouched.
        if (parent.Values.GetValueOrDefault("id_dt") != "0"
            || parent.Values.GetValueOrDefault("id_dl") != "3") return;
        var source = _catalog.Get("04_faktury", InvoiceChildService.PositionFormKey(parent));
        var config = _catalog.ReadFormConfig(source);
        var plan = new FormLifecyclePlan(
            source,
            config,
            InvoiceFormPascalHost.CreateRuntime(_pascal),
            null,
            null,
            null);
        // The expected fixed line rate is resolved once and every normalised row is checked
        // against it.
        var saved = InvoiceDocumentPolicy.FixedLineRate("3");
        foreach (var row in rows)
        {
            // Null values become empty strings because the Pascal context needs non-null values;
            // login identity and variant are taken from the parent.
            var logic = new Pascal.PascalExecutionContext(row.ToDictionary(
                pair => pair.Key,
                pair => pair.Value ?? ""),
                row["id"],
                source.Table,
                "edit")
            { LoginIdentity = parent.LoginIdentity, FormIdName = source.Variant };
            // Each row gets its own clone of the parent, so normalising one row cannot leave state
            // behind for the next.
            var native = FormSessions.Clone(parent);
            InvoiceFormPascalHost.Attach(
                logic,
                c,
                tx,
                info,
                source,
                plan.Source,
                false,
                ct,
                native,
                license,
                _configuration);
            InvoiceChildService.NormalizeMarginProduct(plan, native, logic, []);
            RequireCompletedNativeDatabase(logic);
            // Only these pricing fields are copied back, and only when the row already has them,
            // so no new columns are added to a row.
            foreach (var field in new[]
            {
                "stawka_vat", "s_cena_netto", "s_cena_brutto",
                "s_cena_netto_pr", "s_cena_brutto_pr", "marza"
            })
            {
                if (row.ContainsKey(field)
                    && logic.Values.TryGetValue(field, out var value))
                    row[field] = value;
            }
            // The decimal VAT rate is reset to "0" before the fixed-rate check.
            row["s_stawka_vat_dec"] = "0";
            InvoiceDocumentPolicy.RequireFixedRateLine(row, saved);
        }
    }

    private static Database.ApiException CorrectionSelectionFailure()
        => new(
            422,
            "invoice_correction_selection_scope",
            "Wybór w korekcie może dopisać nowe pozycje do bieżącego szkicu. Wycofano operację.")
        { IsValidation = true };

    private async Task ShowCruWithdrawalButtonAsync(XmlForm? form, Pascal.PascalExecutionContext context, string id, IReadOnlyDictionary<string, string>? stored, System.Data.Common.DbConnection c, System.Data.Common.DbTransaction tx, Database.ConnectionInfo info, CancellationToken ct)
    {
        // The button is offered only for the default agreement-register form that runs
        // scripts_rejestr.pas, when a CRU origin is configured, the record is a physical row in
        // the user's branch, and its row_status is empty or "0".
        if (form == null || form.Module != "03_rejestr_umow"
            || form.Key != "dk_rejestr_umow:default"
            || _configuration["SourceCruWithdrawal:Origin"] == null
            || !Navigation.SourceListRow.ValidPhysical(id)
            || context.Host is not InvoiceFormPascalHost native
            || context.LoginIdentity == null
            || stored?.GetValueOrDefault("id_oddzial") != context.LoginIdentity.BranchId
            || stored?.GetValueOrDefault("row_status") is not (null or "" or "0")
            || !form.ScriptNames.Any(name => Path.GetFileName(name)
                .Equals("scripts_rejestr.pas", StringComparison.OrdinalIgnoreCase)))
            return;
        if (!native.Database.TableExists("dk_rejestr_umow_cru")
            || !native.Database.TableExists("dk_rejestr_umow_cru_zmiany"))
            return;
        // The GROUP BY returns a row only if the agreement has exactly one CREATED entry, no
        // withdrawal in progress, and no change of type 1 sent after the cutoff date.
        await using var command = Database.DatabaseSession.Command(c, tx,
            "SELECT 1 FROM " + CruTable(info, "dk_rejestr_umow_cru")
            + " WHERE agreement_id=@id GROUP BY agreement_id HAVING SUM(type='CREATED')=1"
            + " AND SUM(type IN ('WITHDRAW_PENDING','WITHDRAW_SENDING'))=0"
            + " AND NOT EXISTS (SELECT 1 FROM " + CruTable(info, "dk_rejestr_umow_cru_zmiany")
            + " WHERE agreement_id=@id AND typ=1 AND data_wyslania>'2000-12-30')");
        Database.Providers.BusinessDb.AddWithValue(command.Parameters, "@id", id);
        // A null result means no row matched, so no button is shown.
        if (await command.ExecuteScalarAsync(ct) == null) return;
        native.Invoke("CreateButton", ["btnCruWithdraw", "Wycofanie z CRU",
            "wyslijDoCruWycofanie"]);
    }

    /// <summary>
    /// Moves a CRU marker from one state to another only if it is still in the expected state; when
    /// two requests race, the later one matches no row and throws.
    /// </summary>
    private static async Task SetCruStatusAsync(System.Data.Common.DbConnection c,
        System.Data.Common.DbTransaction? tx, Database.ConnectionInfo info, string marker,
        string before, string after, CancellationToken ct)
    {
        await using var command = Database.DatabaseSession.Command(
            c,
            tx,
            "UPDATE " + CruTable(info, "dk_rejestr_umow_cru")
            + " SET type=@after WHERE id=@id AND type=@before");
        Database.Providers.BusinessDb.AddWithValue(command.Parameters, "@id", marker);
        Database.Providers.BusinessDb.AddWithValue(command.Parameters, "@before", before);
        Database.Providers.BusinessDb.AddWithValue(command.Parameters, "@after", after);
        if (await command.ExecuteNonQueryAsync(ct) != 1) throw CruWithdrawalScope();
    }

    /// <summary>
    /// Builds a stable key: the id, a colon, then the 64-character uppercase hex SHA-256 of the
    /// UTF-8 reason, so the same reason always gives the same key.
    /// </summary>
    private static string CruIdentity(string id, string reason)
    {
        var hash = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(reason)));
        return id + ":" + hash;
    }

    /// <summary>
    /// Quotes the database name and the table name separately, then joins them with a dot.
    /// </summary>
    private static string CruTable(Database.ConnectionInfo info, string table)
        => Database.DatabaseSession.Identifier(info.Database)
           + "." + Database.DatabaseSession.Identifier(table);

    private static Pascal.PascalMessage CruUnknown()
        => new("warning", "Zapisano próbę wycofania. Sprawdź stan w CRU przed ponowieniem.");

    private static Database.ApiException CruWithdrawalScope()
        => new(
            422,
            "cru_withdraw_scope",
            "Wycofanie wymaga zapisanej zmiany i aktywnej umowy w bieżącym oddziale z jednym identyfikatorem CRU.")
        { IsValidation = true };
}
