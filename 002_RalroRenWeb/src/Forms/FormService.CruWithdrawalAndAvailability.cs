/*
 * Supports form editing with small predicates for regenerated fields, deferred options, state keys
 * and corrections, plus a two-step CRU withdrawal. ReadCruWithdrawalPayloadAsync checks the
 * pending CRU record against its change row and marks it as sending. FinishCruWithdrawalAsync then
 * records the outcome inside a transaction under the same form scope. AvailableAsync and
 * DescribeNavigationForm list the forms that the licence and program allow and judge whether each
 * is editable. OpeningStillCurrent rejects an opening whose cancellation fired or whose form
 * config, scripts or navigation source changed since its plan was built.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// A definition counts as withdrawn when no wanted definition shares its Id, so an empty wanted
    /// list withdraws every definition.
    /// </summary>
    private static bool IsWithdrawnAdditionalField(
        IReadOnlyList<AdditionalFieldDefinition> wanted,
        AdditionalFieldDefinition definition) =>
        !wanted.Any(w => w.Id == definition.Id);

    /// <summary>
    /// Applies only to regenerated names, and then when the field itself is not visible or the
    /// layout has a hidden entry with the same name.
    /// </summary>
    private static bool IsHiddenRegeneratedField(
        HashSet<string> regenerated,
        LegacyFormLayout layout,
        FormField field) =>
        regenerated.Contains(field.Name) &&
        (!field.Visible || layout.Fields.Any(d => d.Name == field.Name && d.Hidden));

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, a native host only adds the simpletext, datecheck
    /// and datetimecheck editors; other fields depend only on SourceRecordForms.NativeEditor.
    /// </summary>
    private static bool UsesNativeEditor(XmlForm expanded, bool nativeHost, LegacyFormLayoutField field) =>
        SourceRecordForms.NativeEditor(expanded, field) ||
        nativeHost && field.Editor is "simpletext" or "datecheck" or "datetimecheck";

    private static LegacyFieldOptions DeferUnregeneratedOptions(
        LegacyFieldOptionsDefinition options,
        HashSet<string> regenerated)
    {
        // Options are deferred when their field was not regenerated and
        // SourceOptionEditors.StaticChoices rejects them; a deferred copy drops its constants.
        bool deferred = !regenerated.Contains(options.Field) && !SourceOptionEditors.StaticChoices(options);
        // Deferred is set only for supported options, but constants are emptied even for
        // unsupported deferred ones.
        return new LegacyFieldOptions(
            options.Module,
            options.FormKey,
            options.Field,
            options.Editor,
            options.Supported,
            options.AllowsCustomValue,
            false,
            options.ValueSemantics,
            deferred ? [] : options.Constants,
            options.Sources,
            options.Diagnostics)
        {
            Deferred = options.Supported && deferred
        };
    }

    /// <summary>
    /// Case-insensitive; the trailing colon means name "kwota" matches "field:kwota:value" but not
    /// "field:kwota2:value", and the policy keys must match exactly.
    /// </summary>
    private static bool IsFieldStateKey(string key, string name) =>
        key.StartsWith("field:" + name + ":", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("policy:blocked:" + name, StringComparison.OrdinalIgnoreCase) ||
        key.Equals("policy:inactive-options:" + name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Missing and null values count as empty and both sides are trimmed, so "5" against " 5 " or
    /// an absent key against "" is no change; letter case still counts.
    /// </summary>
    private static bool CorrectionChanges(
        IReadOnlyDictionary<string, string> basis,
        IReadOnlyDictionary<string, string> correction,
        string field) =>
        (basis.GetValueOrDefault(field) ?? "").Trim() != (correction.GetValueOrDefault(field) ?? "").Trim();

    private static async Task<bool> SavedRowsUnchangedAsync(
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction transaction,
        ConnectionInfo info,
        string recordId,
        IReadOnlyList<Dictionary<string, string>> previous,
        CancellationToken ct)
    {
        IReadOnlyList<Dictionary<string, string>> saved =
            await InvoiceChildService.ReadSavedRowsAsync(connection, transaction, info, recordId, false, ct);
        // The rows must give the same versions in the same order and number, so a reordered, added
        // or removed row reports a change.
        return previous.Select(row => SourceStoredDraftRows.Version(row))
            .SequenceEqual(saved.Select(row => SourceStoredDraftRows.Version(row)));
    }

    private static void RequireCorrectionStatement(string sql, string touch)
    {
        // NonBacktracking keeps matching time linear in the statement length, including for the
        // caller's touch pattern.
        const RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking;
        // The statement passes when it starts, after optional whitespace, with an INSERT into
        // dk_faktury_pr (backticks optional), or when the touch pattern matches anywhere;
        // otherwise a selection failure is thrown.
        if (!Regex.IsMatch(sql, @"\A\s*INSERT\s+INTO\s+`?dk_faktury_pr`?\s*\(", options) &&
            !Regex.IsMatch(sql, touch, options))
            throw CorrectionSelectionFailure();
    }

    private async Task<CruDelivery> ReadCruWithdrawalPayloadAsync(
        string changeId,
        FormSessionScope scope,
        string marker,
        PascalExecutionContext response,
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction? transaction,
        ConnectionInfo info,
        CancellationToken ct)
    {
        // Every read and the status change below must share one transaction, so a call without one
        // is refused.
        if (transaction is null) throw CruWithdrawalScope();
        // The scope check uses the change id as the record id, and FinishCruWithdrawalAsync
        // repeats the same check.
        await _access.RequireFormScopeAsync(connection, transaction, info, "03_rejestr_umow", "dk_rejestr_umow_cru_zmiany:wycofanie", changeId, scope with { RecordId = changeId }, ct);
        Dictionary<string, string>? cru = await ReadRecord(connection, transaction, info.Database, "dk_rejestr_umow_cru", marker, true, ct);
        // The CRU record must be WITHDRAW_PENDING, carry a hyphenated 36-character GUID (format
        // "D") and name an agreement, otherwise the withdrawal is out of scope.
        if (cru is null ||
            cru.GetValueOrDefault("type") != "WITHDRAW_PENDING" ||
            !Guid.TryParseExact(cru.GetValueOrDefault("cru_agreement_id"), "D", out Guid cruAgreement) ||
            cru.GetValueOrDefault("agreement_id") is not { } agreement)
            throw CruWithdrawalScope();
        Dictionary<string, string>? change = await ReadRecord(connection, transaction, info.Database, "dk_rejestr_umow_cru_zmiany", changeId, true, ct);
        // Read before the null check; a missing change yields an empty reason, but the next
        // condition throws anyway.
        string reason = change?.GetValueOrDefault("komentarz") ?? "";
        // The change must be a type 1 row of the same agreement, and the CRU message must equal
        // CruIdentity built from this change id and its exact comment, which ties the marker to
        // this change.
        if (change is null ||
            change.GetValueOrDefault("agreement_id") != agreement ||
            change.GetValueOrDefault("typ") != "1" ||
            cru.GetValueOrDefault("message") != CruIdentity(changeId, reason))
            throw CruWithdrawalScope();
        SourceCruWithdrawal.RequireReason(reason);
        // The host is built only to read the "cru" options for the credential.
        PascalDatabaseHost host = new(connection, transaction, info, response, false, ct, null, null, null);
        string credential = SourceCruWithdrawal.Credential(
            host.GetOptions("cru", ""),
            scope.UserId,
            _access.AdministrationUser?.Role == 0);
        // The status moves to sending only after every check has passed, so a failed check leaves
        // the record pending.
        await SetCruStatusAsync(connection, transaction, info, marker, "WITHDRAW_PENDING", "WITHDRAW_SENDING", ct);
        return new CruDelivery(agreement, cruAgreement, reason, credential);
    }

    private async Task<bool> FinishCruWithdrawalAsync(
        string changeId,
        FormSessionScope scope,
        string marker,
        CruDelivery delivery,
        SourceCruWithdrawal.Outcome outcome,
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction? transaction,
        ConnectionInfo info,
        CancellationToken ct)
    {
        if (transaction is null) throw CruWithdrawalScope();
        await _access.RequireFormScopeAsync(connection, transaction, info, "03_rejestr_umow", "dk_rejestr_umow_cru_zmiany:wycofanie", changeId, scope with { RecordId = changeId }, ct);
        // Any outcome other than Accepted is recorded as WITHDRAW_REJECTED.
        bool accepted = outcome == SourceCruWithdrawal.Outcome.Accepted;
        // Expects the sending status that ReadCruWithdrawalPayloadAsync set.
        await SetCruStatusAsync(connection, transaction, info, marker, "WITHDRAW_SENDING", accepted ? "UPDATED" : "WITHDRAW_REJECTED", ct);
        if (accepted)
        {
            // BINARY compares the comment byte for byte, so a comment edited since the payload was
            // read matches no row.
            await using System.Data.Common.DbCommand sent = DatabaseSession.Command(
                connection,
                transaction,
                "UPDATE " + CruTable(info, "dk_rejestr_umow_cru_zmiany") + " SET data_wyslania=NOW() WHERE id=@id AND agreement_id=@agreement AND typ=1 AND BINARY komentarz=BINARY @reason");
            BusinessDb.AddWithValue(sent.Parameters, "@id", changeId);
            BusinessDb.AddWithValue(sent.Parameters, "@agreement", delivery.Agreement);
            BusinessDb.AddWithValue(sent.Parameters, "@reason", delivery.Reason);
            // Exactly one updated row is required; zero or more throws and leaves the transaction
            // to the caller.
            if (await sent.ExecuteNonQueryAsync(ct) != 1)
                throw CruWithdrawalScope();
            // A change report is appended only for an accepted withdrawal.
            await LegacyChangeReports.AppendAsync(connection, transaction, info.Database, _access.AdministrationUser, "dk_rejestr_umow", delivery.Agreement, "Wycofanie umowy do CRU", "default", ct, null);
        }
        // Returns true whenever no exception was thrown, whether the withdrawal was accepted or
        // rejected.
        return true;
    }

    private async Task<IReadOnlyDictionary<string, string>> ReadProductDefaultsAsync(
        DatabaseStatus status,
        GlobalSearchRow row,
        string code,
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction? transaction,
        ConnectionInfo info,
        CancellationToken ct)
    {
        FormSessionScope scope = FormSessionScope.From(status, row.Form.Module, row.Form.Key, row.Id);
        await _access.RequireFormScopeAsync(connection, transaction, info, row.Form.Module, row.Form.Key, row.Id, scope, ct);
        _access.RequireTableReadAccess(row.Form.Table);
        await _access.RequireTableAllowedAsync(row.Form.Table, ct, true);
        Dictionary<string, string>? product = await ReadRecord(connection, transaction, info.Database, row.Form.Table, row.Id, false, ct);
        // The product must still exist, match the requested symbol ignoring case, and have visdel
        // and row_status equal to "0" when those columns are present; otherwise a 409 user notice
        // is returned.
        if (product is null ||
            !string.Equals(product.GetValueOrDefault("symbol"), code, StringComparison.OrdinalIgnoreCase) ||
            product.GetValueOrDefault("visdel") is { } deleted && deleted != "0" ||
            product.GetValueOrDefault("row_status") is { } rowStatus && rowStatus != "0")
            throw new ApiException(409, "assistant_product_changed", "Wybrany produkt zmienił się. Sprawdź symbol w swoim katalogu.", null) { IsUserNotice = true };

        // Gives a value only for persisted fields of this form that SourcePrivateFields exposes,
        // otherwise null.
        string? Exposed(string name) =>
            row.Form.Fields.Any(field => field.Name == name && field.Persist && SourcePrivateFields.Expose(row.Form, name))
                ? product.GetValueOrDefault(name)
                : null;

        // The null-forgiving operators let unexposed fields enter the dictionary as null values;
        // only id_produktu is always set.
        return new Dictionary<string, string>
        {
            ["id_produktu"] = row.Id,
            ["nazwa"] = Exposed("nazwa")!,
            ["symbol"] = Exposed("symbol")!,
            ["producent"] = Exposed("producent")!,
            ["jednostka"] = Exposed("jednostka")!,
            ["stawka_vat"] = Exposed("stawka_vat")!,
            ["cena_netto"] = Exposed("cena_netto")!,
            ["k_stawka_vat"] = Exposed("k_stawka_vat")!,
            ["k_cena_netto"] = Exposed("k_cena_netto")!,
            ["waluta_kod"] = Exposed("waluta_kod")!
        };
    }

    /// <summary>
    /// Unlike VisibleFormAllowed this also admits hidden forms, so a lookup by key can reach a form
    /// that the listing omits.
    /// </summary>
    private bool FormAllowed(XmlForm form, LicenseStatus license) =>
        ProgramAllows(form.Module, form.Table, license);

    private bool VisibleFormAllowed(XmlForm form, LicenseStatus license) =>
        !form.Hidden && ProgramAllows(form.Module, form.Table, license);

    /// <summary>
    /// Describes the forms of a table that the licence and program allow. With a module and key
    /// only that form is described, or null when it is not available; without them every visible
    /// form of the table (of the module, when one is given) is listed.
    /// </summary>
    internal async Task<object?> AvailableAsync(string table, CancellationToken ct,
        string? module = null, string? key = null, bool inspect = true)
    {
        var license = await RequireLicense(ct);
        var status = await _database.GetStatusAsync(ct);
        // Writing needs a licence that is not read-only, a database connection, and WriteAllowed
        // on that connection.
        bool canWrite = !license.ReadOnly && status.Connection is { } info && WriteAllowed(info);
        var forms = _catalog.ForTable(table).Where(form => module is null || form.Module == module);
        if (key is not null)
        {
            // The requested key is mapped through the licence first, so a caller's key can resolve
            // to another variant.
            string effective = EffectiveFormKey(key, license);
            XmlForm? form = forms.FirstOrDefault(form => form.Key == effective && FormAllowed(form, license));
            return form is null ? null : DescribeNavigationForm(form, status, inspect, canWrite);
        }
        return forms.Where(form => VisibleFormAllowed(form, license))
            .Select(form => DescribeNavigationForm(form, status, inspect, canWrite)).ToArray();
    }

    private object DescribeNavigationForm(XmlForm form, DatabaseStatus status, bool inspect, bool canWrite)
    {
        List<string> diagnostics = inspect ? Diagnostics(form) : [];
        // A form is editable only when it was inspected, writing is allowed and it has no
        // diagnostics; setup forms also need to be the company form or to have private setup
        // allowed on the connection. With inspect false, diagnostics stay empty and editable is
        // false.
        bool editable = inspect && canWrite && diagnostics.Count == 0 &&
            (!SourceSetupForms.Supports(form) ||
             SourceSetupForms.IsCompany(form) ||
             status.Connection is { } connection && PrivateSetupAllowed(connection));
        return new
        {
            form.Key,
            form.Module,
            form.Table,
            form.Variant,
            form.Caption,
            form.ScriptNames,
            form.BufferWindow,
            Inspect = inspect,
            Editable = editable,
            form.StandardButtons,
            Diagnostics = diagnostics
        };
    }

    private bool MatchesNavigationEditor(
        string module,
        string key,
        NavigationItem originItem,
        SourceNavigationFormIdentity navigationEditor,
        LicenseStatus license,
        string variant)
    {
        // For example, table "dk_faktury" with variant "1" gives the key "dk_faktury:1".
        string editorKey = navigationEditor.Table + ":" + variant;
        // A direct match in the origin module accepts either the raw editor key or its
        // licence-mapped form.
        if (module == originItem.Module && (key == editorKey || key == EffectiveFormKey(editorKey, license)))
            return true;
        // Otherwise the editor is resolved through navigation, and only that resolved form's
        // module and key count.
        XmlForm? resolved = _forms.ResolveNavigationForm(
            originItem.Module,
            navigationEditor.Table,
            EffectiveFormKey(editorKey, license),
            form => FormAllowed(form, license));
        return resolved is not null && resolved.Module == module && resolved.Key == key;
    }

    private void ReleaseAllocatedRelation(ref long? allocatedRelation)
    {
        // The caller's variable is cleared before the release, so a repeated call or a throwing
        // release never releases the same id twice.
        long? relation = allocatedRelation;
        allocatedRelation = null;
        if (relation is { } value)
            _invoiceDrafts.ReleaseRelationId(value);
    }

    private bool OpeningStillCurrent(
        SourceOpeningReference? opening,
        FormSessions.Lease? parentLease,
        LegacyCreatorRecordSource? generated,
        XmlForm form,
        string module,
        string key,
        NavigationItem? originItem)
    {
        // Without an opening reference there is nothing that can go stale.
        if (opening is null) return true;
        if (opening.Cancellation.IsCancellationRequested ||
            parentLease?.SourceContinuationCancellation.IsCancellationRequested == true)
            return false;
        FormLifecyclePlan plan = opening.Plan;
        // A generated creator form is checked as passed; otherwise a "virtual" maintable is looked
        // up as a virtual form and anything else is reloaded by module and key.
        XmlForm current = generated is not null
            ? form
            : (string?)plan.SourceTable.Attribute("maintable") == "virtual"
                ? _forms.VirtualForm(module, key)
                : _forms.Get(module, key);
        // Configs are compared as unformatted XML strings, so any change to an attribute or
        // element makes the opening stale, as does a changed script snapshot.
        if (_forms.ReadFormConfig(current).ToString(SaveOptions.DisableFormatting) != plan.OwnerSource.ToString(SaveOptions.DisableFormatting) ||
            !plan.SameScriptSnapshot(plan.ReloadSources()))
            return false;
        // When there is no shared navigation catalog, a fresh one is built to read the current
        // menu entry.
        if (originItem is not null)
            return NavigationCatalog.SameSource(
                originItem,
                (_navigation ?? new NavigationCatalog(_configuration, null, null)).GetCurrent(originItem.Module, originItem.Menu, originItem.Name));
        return true;
    }
}
