/*
 * Turns a Pascal script's request to open a source form into a FormOpenCommand, and runs a
 * separate flow for the source password-change dialog. ResolveSourceOpen checks continuation and
 * option rules, resolves the target form, checks scope and permissions, reads the target row and
 * prepares defaults, then issues an open token when something must be carried. The password branch
 * stores a PasswordDialog under a random token in _passwordDialogs, guarded by _passwordGate.
 * PasswordDialogAsync, ChangePasswordAsync and CancelPasswordDialogAsync look that entry up, take
 * the session lease and compare a SHA-256 fingerprint of the form source with the one stored at
 * issue. A PDF template sample builder closes the file.
 */
using System.Data.Common;
using System.Security.Cryptography;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Argument positions as used below: 0 is the target table, 1 the variant, 2 the record id, 3
    /// the relation parameters passed to SourceContextRelation.Defaults, and 4 to 6 the options
    /// checked by SupportsOptions.
    /// </summary>
    internal FormOpenCommand ResolveSourceOpen(XmlForm origin, FormSessionScope scope, PascalExecutionContext context,
        FormLifecycleEvent action, IReadOnlyList<object?> arguments, DbConnection connection, DbTransaction transaction,
        ConnectionInfo info, LicenseStatus? license, CancellationToken token, string? continuationToken = null,
        string? parentSessionId = null, bool returnValues = false, SourceRecordDocumentScratch? documentOutput = null)
    {
        // The open must come from an active host call site; without one it is refused with the
        // same continuation error as below.
        var site = context.ActiveHostCallSite
            ?? throw new ApiException(422, "form_open_unsupported_continuation", "Otwarcie wymaga nieobsługiwanej kontynuacji Pascala po zamknięciu okna.");
        // Without a continuation token the open is accepted only when the event has exactly one
        // hook and the open is its last statement; any other follow-up Pascal code after the
        // window closes cannot be resumed.
        if (continuationToken == null && (action.Hooks.Count != 1 || !action.Scripts.Any(script =>
            script.Script.IsTerminalHostStatement(site, action.Hooks[0]))))
            throw new ApiException(422, "form_open_unsupported_continuation", "Otwarcie wymaga nieobsługiwanej kontynuacji Pascala po zamknięciu okna.");
        // Local factory so every option refusal carries the same code and message.
        ApiException UnsupportedOptions() => new(422, "form_open_unsupported_options", "Funkcja specjalna, zamknięcie rodzica lub plik formularza wymagają osobnego adaptera.");
        // A null argument reads as an empty string, so an absent value and "" compare the same in
        // the checks below.
        string Argument(int index) => arguments[index]?.ToString() ?? "";
        // SupportsOptions also reports whether the parent should close; that flag later forbids
        // the password dialog and is checked again against the prepared plan.
        if (!SourceFormOpenArguments.SupportsOptions(arguments.Count, Argument(4), Argument(5), Argument(6),
            returnValues, out bool parentClose)) throw UnsupportedOptions();

        string target = Argument(0), requestedVariant = Argument(1);
        // The dk_password:password target is not opened as a catalog form but diverted to the
        // password dialog, which refuses any record id or continuation token.
        if (target == "dk_password" && requestedVariant == "password")
        {
            if (parentClose) throw UnsupportedOptions();
            if (Argument(2).Length != 0 || continuationToken != null) throw SourcePasswordScript.Refused();
            return IssuePasswordDialog(origin, scope, context, Argument(3), parentSessionId, connection, transaction, info, license, token);
        }
        // The record id is normalized before validation; "0" means a new record everywhere below.
        string recordId = SourceFormOpenArguments.NormalizeRecordId(Argument(2));
        ValidateId(recordId, true);
        // The scratch document is used only when it was captured for this same target, variant and
        // record; otherwise it is dropped.
        SourceRecordDocumentScratch? scratch = documentOutput?.Matches(target, requestedVariant, recordId) == true ? documentOutput : null;
        var candidates = _catalog.ForTable(target).Where(f => f.Variant == requestedVariant).ToArray();
        // From the order form's OtworzIndeks routine, opening the stock label table with no
        // variant for the current id_produktu narrows candidates to 03_magazyn forms.
        if (origin.Module == "05_zamowienia" &&
            origin.Key == "dk_zamowienia_pr:default" && site.UnitName == "dk_zamowienia_pr" &&
            site.Routine.Equals("OtworzIndeks", StringComparison.OrdinalIgnoreCase) &&
            target == StockLabelTable && requestedVariant.Length == 0 && recordId == context.Values.GetValueOrDefault("id_produktu"))
            candidates = candidates.Where(f => f.Module == "03_magazyn").ToArray();
        // A single warehouse candidate wins outright; otherwise resolution prefers the scratch
        // document's owner module, then the origin module, and skips forms outside the selected programs.
        XmlForm? form = candidates.Length == 1 && candidates[0].Module == "03_magazyn" ? candidates[0]
            : _catalog.ResolveTableForm(target, requestedVariant.Length == 0 ? "default" : requestedVariant,
                scratch?.OwnerModule ?? origin.Module, file => ProgramAllows(file.Module, file.Table, license));
        // No resolvable form for target and variant gives 422 form_open_unsupported_target.
        if (form == null) throw new ApiException(422, "form_open_unsupported_target", $"Źródłowy cel otwarcia nie ma formularza w module ani jednoznacznej definicji wspólnej: {target}:{requestedVariant}.");
        RequireProgramAccess(form, license);
        // Scope is checked with no session scope; the method is synchronous, so async database
        // checks are awaited by blocking.
        _database.RequireFormScopeAsync(connection, transaction, info, form.Module, form.Key, recordId, null, token).GetAwaiter().GetResult();
        SourceCompanyCreation? creation = null;
        // Record "0" of a company setup form means creating a company: it needs write permission
        // and administration identity, and gets a copy of the scope retargeted to this form with
        // RecordId "0".
        if (recordId == "0" && SourceSetupForms.IsCompany(form))
        {
            _database.RequireWritePermission(_configuration, info, true);
            _database.RequireAdministrationIdentityAsync(connection, transaction, info, token, false).GetAwaiter().GetResult();
            creation = new SourceCompanyCreation(info, scope with
            {
                Module = form.Module,
                FormKey = form.Key,
                RecordId = "0",
            });
        }
        // Stays null for new records, where there is no row to read.
        Dictionary<string, string>? targetRow = null;
        if (recordId != "0")
        {
            // A row that no longer exists gives 404 record_missing.
            targetRow = ReadRecord(connection, transaction, info.Database, form.Table, recordId, token: token)
                .GetAwaiter().GetResult() ?? throw new ApiException(404, "record_missing", "Powiązany rekord już nie istnieje.");
            // Setup forms also check their target and validate the row read for this record.
            if (SourceSetupForms.Supports(form))
            {
                RequireSetupFormTargetAsync(form, connection, transaction, info, token).GetAwaiter().GetResult();
                SourceSetupForms.ValidateRow(form, recordId, targetRow);
            }
        }
        // Defaults come from argument 3 and the current context; the values are copied into a
        // case-insensitive dictionary so key case does not affect lookups.
        IReadOnlyDictionary<string, string> values = SourceContextRelation.Defaults(Argument(3), context.RecordId,
            context.Values.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase), false);
        var prepared = Prepare(form, values);
        var plan = prepared.Plan;
        // Only the first five diagnostics go into the error message.
        if (!plan.Supported) throw new ApiException(422, "form_open_defaults", string.Join(" ", plan.Diagnostics.Take(5)));
        if (!SourceFormOpenArguments.SupportsTarget(plan, parentClose)) throw UnsupportedOptions();
        // ModalValuesIdName is null when no values are returned; otherwise it is the plan source
        // table's idname attribute, or "" when absent.
        var result = new FormOpenCommand(form.Module, form.Key, recordId, form.Caption)
        {
            ContinuationToken = continuationToken,
            CompanyCreation = creation,
            ModalValuesIdName = returnValues ? (string?)plan.SourceTable.Attribute("idname") ?? "" : null,
        };
        // The draft is captured from the matching scratch and travels with an issued open token.
        SourceDocumentDraft? document = scratch?.Capture(connection, transaction, info, token);
        // An existing record with no defaults and no continuation needs nothing carried, so the
        // command is returned without an open token.
        if (recordId != "0" && values.Count == 0 && continuationToken == null) return result;
        // When a parent session id is given, the issued open follows that session's source
        // cancellation; otherwise it has none.
        var issued = result with
        {
            OpenToken = _sourceOpens.Issue(scope, result, values,
                ownerCancellation: parentSessionId == null ? CancellationToken.None : _sessions.SourceCancellation(parentSessionId, scope),
                documentDraft: document)
        };
        return issued;
    }

    /// <summary>
    /// Accepts a null command; a password token is removed under the same gate that guards issuing.
    /// </summary>
    internal void RevokeSourceOpen(FormOpenCommand? command)
    {
        _sourceOpens.Revoke(command?.OpenToken);
        if (command?.PasswordToken is { } token) lock (_passwordGate) _passwordDialogs.Remove(token);
    }

    /// <summary>
    /// Expired entries are purged on every lookup. A token must be 64 characters, the length of the
    /// 32 random bytes in hex made at issue; an unknown or expired token gives 409
    /// password_dialog_expired.
    /// </summary>
    FormService.PasswordDialog PasswordPending(string token)
    {
        lock (_passwordGate)
        {
            foreach (string expired in _passwordDialogs.Where(p => p.Value.Expires <= DateTimeOffset.UtcNow)
                .Select(p => p.Key).ToArray()) _passwordDialogs.Remove(expired);
            if (token.Length != 64 || !_passwordDialogs.TryGetValue(token, out PasswordDialog? pending))
                throw new ApiException(409, "password_dialog_expired", "Okno zmiany hasła wygasło. Otwórz je ponownie.");
            return pending;
        }
    }

    (XmlForm Form, PascalPreparedScript Script, string Fingerprint) PasswordSource()
    {
        // Loads the virtual 00_system password form, checks its shape, prepares its script and
        // computes a fingerprint of config and script sources.
        XmlForm form = _catalog.VirtualForm("00_system", "dk_password:password");
        var document = _catalog.ReadFormConfig(form);
        var table = document.Descendants("table").Single(t => (string?)t.Attribute("name") == form.Table
            && (string?)t.Attribute("idname") == form.Variant);
        // Refused unless the table is virtual, the form has exactly one script, and all five
        // dialog fields exist and are not persisted.
        if ((string?)table.Attribute("maintable") != "virtual" || form.Scripts.Count != 1
            || !new[] { "stare", "nowe", "nowep", "data_wazn", "data_wazn_sel" }
                .All(name => form.Fields.Any(f => f.Name == name && !f.Persist)))
            throw SourcePasswordScript.Refused();
        // The script is prepared with the password host capabilities for the save routine and the
        // period-change routine.
        var script = _pascal.WithHostCapabilities(SourcePasswordScript.Capabilities)
            .Prepare(form.Scripts[0], ["fonsavebefore", "fonchange_dodata_wazn_sel"]);
        // The error lists at most three diagnostics, each as code, routine and line.
        if (!script.Analysis.IsSupported) throw new ApiException(422, "password_source_invalid",
            "Nie można przygotować źródłowej walidacji hasła: " + form.ScriptNames[0] + " / fonsavebefore. " +
            string.Join("; ", script.Analysis.Diagnostics.Take(3).Select(d => d.Code + " / " + d.Routine + ":" + d.Line)) + ". " +
            "Sprawdź zgodność źródła z adapterem.");
        // The fingerprint covers the unformatted config XML plus script source hashes sorted
        // case-insensitively by key as key:value; a change to either gives a new hash, so a dialog
        // issued earlier is rejected as changed.
        string pack = document.ToString(System.Xml.Linq.SaveOptions.DisableFormatting) +
            string.Concat(script.SourceHashes.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
                .Select(p => p.Key + ":" + p.Value));
        return (form, script, Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(pack))));
    }

    /// <summary>
    /// Issued only from the dk_users form, inside a session, when the script context and session
    /// scope point at the same record.
    /// </summary>
    FormOpenCommand IssuePasswordDialog(XmlForm origin, FormSessionScope scope, PascalExecutionContext context,
        string parameters, string? sessionId, DbConnection c, DbTransaction tx, ConnectionInfo info, LicenseStatus? license, CancellationToken ct)
    {
        if (origin.Table != "dk_users" || sessionId == null || context.RecordId != scope.RecordId)
            throw SourcePasswordScript.Refused();
        // An unsaved user (record "0") gets a validation error instead of a refusal.
        if (scope.RecordId == "0") throw new ApiException(422, "password_user_unsaved",
            "Najpierw zapisz użytkownika, a potem ustaw jego hasło.") { IsValidation = true };
        // Defaults are computed with empty context values, so the parameters alone must resolve to
        // exactly one entry, id equal to the current record.
        var relation = SourceContextRelation.Defaults(parameters, scope.RecordId, new Dictionary<string, string?>(), false);
        if (relation.Count != 1 || relation.GetValueOrDefault("id") != scope.RecordId) throw SourcePasswordScript.Refused();
        _database.RequireAdministrationIdentityAsync(c, tx, info, ct, false).GetAwaiter().GetResult();
        _database.RequireTableAllowedAsync("dk_users", ct, true).GetAwaiter().GetResult();
        // The row is read so Version(row) records the user's row version at issue time.
        var row = ReadRecord(c, tx, info.Database, "dk_users", scope.RecordId, token: ct)
            .GetAwaiter().GetResult();
        var source = PasswordSource();
        RequireProgramAccess(source.Form, license);
        // Each dialog expires ten minutes after it is issued.
        var pending = new PasswordDialog(scope, sessionId, scope.RecordId, Version(row), source.Fingerprint,
            DateTimeOffset.UtcNow.AddMinutes(10));
        lock (_passwordGate)
        {
            foreach (string expired in _passwordDialogs.Where(p => p.Value.Expires <= DateTimeOffset.UtcNow).Select(p => p.Key).ToArray())
                _passwordDialogs.Remove(expired);
            // After purging, at most 64 dialogs may be pending; one more gives 429
            // password_dialog_limit.
            if (_passwordDialogs.Count >= 64) throw new ApiException(429, "password_dialog_limit", "Zamknij wcześniejsze okna zmiany hasła.");
            // 32 random bytes become 64 hex characters, matching the length check in
            // PasswordPending.
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            _passwordDialogs.Add(token, pending);
            // The command opens the password form as a new record and carries only the password
            // token.
            return new FormOpenCommand(source.Form.Module, source.Form.Key, "0", source.Form.Caption) { PasswordToken = token };
        }
    }

    /// <summary>
    /// Rebuilds the dialog view: token lookup, license, session lease, and fingerprint check come
    /// before any database work.
    /// </summary>
    public async Task<PasswordDialogView> PasswordDialogAsync(string token, CancellationToken ct)
    {
        PasswordDialog pending = PasswordPending(token);
        LicenseStatus license = await RequireLicense(ct);
        using FormSessions.Lease lease = await _sessions.AcquireAsync(pending.SessionId, pending.Scope, ct);
        var source = PasswordSource();
        if (source.Fingerprint != pending.Fingerprint) throw new ApiException(409, "password_source_changed",
            "Źródło zmiany hasła zmieniło się. Otwórz okno ponownie.");
        RequireProgramAccess(source.Form, license);
        return await _database.QueryAsync(async (c, t, info, cancel) =>
        {
            // Scope, administration identity and table access are checked again inside the query,
            // because the token may have been issued minutes earlier.
            await _database.RequireFormScopeAsync(c, t, info, pending.Scope.Module, pending.Scope.FormKey, pending.Scope.RecordId, pending.Scope, cancel);
            await _database.RequireAdministrationIdentityAsync(c, t, info, cancel, false);
            await _database.RequireTableAllowedAsync("dk_users", cancel, true);
            var row = await ReadRecord(c, t, info.Database, "dk_users", pending.AccountId, token: cancel);
            // The login falls back to the account id when the row has none; field captions come
            // from the five dialog fields only.
            return new PasswordDialogView(source.Form.Caption, row.GetValueOrDefault("login") ?? pending.AccountId,
                source.Form.Fields.Where(f => f.Name is "stare" or "nowe" or "nowep" or "data_wazn" or "data_wazn_sel")
                    .ToDictionary(f => f.Name, f => f.Caption), PasswordPeriods(source.Form));
        }, ct);
    }

    /// <summary>
    /// Single throws unless exactly one matching table and one data_wazn_sel field exist; each
    /// option becomes a choice of its id, or "" when absent, and its text.
    /// </summary>
    IReadOnlyList<LegacyFieldChoice> PasswordPeriods(XmlForm form)
    {
        var field = _catalog.ReadFormConfig(form).Descendants("table")
            .Single(t => (string?)t.Attribute("name") == form.Table && (string?)t.Attribute("idname") == form.Variant)
            .Descendants("field").Single(f => (string?)f.Attribute("name") == "data_wazn_sel");
        return field.Elements("option").Select(o => new LegacyFieldChoice((string?)o.Attribute("id") ?? "", o.Value, false)).ToArray();
    }

    /// <summary>
    /// Joins error messages only, masks each non-empty password value with "[ukryto]", falls back
    /// to a fixed message when no error was reported, and cuts the result to 2000 characters.
    /// </summary>
    static string SafePasswordMessages(PascalExecutionContext context, PasswordChangeRequest request)
    {
        string text = string.Join(" ", context.Messages.Where(m => m.Kind == "error").Select(m => m.Text));
        // Empty values are skipped because string.Replace throws on an empty search string.
        foreach (string value in new[] { request.CurrentPassword, request.NewPassword, request.RepeatPassword }.Where(s => s.Length > 0))
            text = text.Replace(value, "[ukryto]", StringComparison.Ordinal);
        return text.Length == 0 ? "Źródłowa walidacja odrzuciła hasło." : text[..Math.Min(text.Length, 2000)];
    }

    public async Task<PasswordChangeResult> ChangePasswordAsync(string token, PasswordChangeRequest request, CancellationToken ct)
    {
        // The same lookup, lease and fingerprint checks as PasswordDialogAsync run before anything
        // is saved.
        PasswordDialog pending = PasswordPending(token);
        LicenseStatus license = await RequireLicense(ct);
        using FormSessions.Lease lease = await _sessions.AcquireAsync(pending.SessionId, pending.Scope, ct);
        var source = PasswordSource();
        if (source.Fingerprint != pending.Fingerprint) throw new ApiException(409, "password_source_changed",
            "Źródło zmiany hasła zmieniło się. Otwórz okno ponownie.");
        RequireProgramAccess(source.Form, license);
        // The script sees the five dialog fields as entered; none of them is a table column.
        var save = new PasswordChangeSave
        {
            request = request, service = this, pending = pending, source = (source.Form, source.Script, source.Form.Module),
            context = new PascalExecutionContext(new Dictionary<string, string>
            {
                ["stare"] = request.CurrentPassword, ["nowe"] = request.NewPassword, ["nowep"] = request.RepeatPassword,
                ["data_wazn"] = request.Expiry, ["data_wazn_sel"] = request.Period
            }, "0", source.Form.Table, "new")
        };
        // Only a validity period that the source form offers may be chosen.
        if (request.Period != "0" && !PasswordPeriods(source.Form).Any(save.IsRequestedPeriod))
            throw new ApiException(422, "password_period", "Wybierz okres ważności hasła z listy.") { IsValidation = true };
        try
        {
            // SaveAsync runs inside the database mutation; an EmptyConfirmation thrown from it
            // ends the call below without closing the dialog.
            await _database.MutateAsync(_configuration, save.SaveAsync, true, ct);
        }
        catch (SourcePasswordScript.EmptyConfirmation)
        {
            // An empty password is stored only after the user confirms it; the dialog stays open.
            return new PasswordChangeResult(false, RequiresEmptyConfirmation: true);
        }
        // The dialog is closed only after a successful save, and the result carries the session
        // and the version set by the save.
        await new PasswordDialogClose { service = this, ct = ct, pending = pending, token = token }.CloseAsync();
        return new PasswordChangeResult(true, SessionId: pending.SessionId, Version: save.version);
    }

    /// <summary>
    /// The lookup makes an unknown or expired token fail before the shared close path runs.
    /// </summary>
    public Task CancelPasswordDialogAsync(string token, CancellationToken ct)
    {
        PasswordDialog pending = PasswordPending(token);
        return new PasswordDialogClose { service = this, ct = ct, pending = pending, token = token }.CloseAsync();
    }

    // Builds an unsaved sample of the current form for a chosen PDF template.
    internal async Task<Printing.SourcePrintDocument> PreparePdfTemplateSampleAsync(string module, string key,
        string id, PdfTemplateSampleRequest? request, CancellationToken ct)
    {
        // A missing request body gives 400 instead of a null dereference further on.
        if (request == null) throw new ApiException(400, "print_pdf_sample_request", "Brak żądania próbnego PDF.");
        var sample = new PdfTemplateSample { request = request, service = this, module = module, key = key, id = id };
        // Developer mode is required before the license, id or session is touched.
        sample.RequireDeveloperMode();
        sample.license = await RequireLicense(ct);
        ValidateId(id, false);
        // The scope combines the current database status with module, key and id, and the session
        // lease must match it.
        sample.scope = FormSessionScope.From(await _database.GetStatusAsync(ct), module, key, id);
        using FormSessions.Lease lease = await _sessions.AcquireAsync(request.SessionId, sample.scope, ct);
        sample.lease = lease;
        sample.form = lease.Plan.Form;
        RequireProgramAccess(sample.form, sample.license);
        // TemplateId must be 1 to 100 characters and match a single PDF template of the leased
        // layout; otherwise 422 print_pdf_sample_template, and SingleOrDefault throws if more than
        // one matches.
        sample.selected = request.TemplateId is { Length: > 0 and <= 100 }
            && lease.Plan.Layout.PrintTemplates.SingleOrDefault(sample.IsRequestedTemplate) is { IsPdf: true } template
            ? template
            : throw new ApiException(422, "print_pdf_sample_template", "Wybierz szablon PDF bieżącego formularza.");
        // Rendering runs in a database query with the lease still held, since the using scope ends
        // only after this await.
        return await _database.QueryAsync(sample.RenderAsync, ct);
    }
}
