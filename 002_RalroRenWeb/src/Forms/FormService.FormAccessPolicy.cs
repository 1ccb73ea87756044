/*
 * Decides how a form may run and be saved: it chooses which Pascal host to attach, checks the
 * license and program selection, validates submitted values and record ids, and reports whether
 * the setup editors can open. Read-only and locked state passes between methods as string entries
 * in context.HostValues. ProtectReadOnlyForm writes keys such as "policy:read-only" and
 * "field:$form:Enabled", and IsReadOnlyForm and RequireSourceSaveAvailable read them back. Setup
 * forms may write to a private database only when the connection points at the locally created
 * embedded database. Rejections are thrown as ApiException with an HTTP-style status and a code.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Picks the host in a fixed order: the virtual result dialog marker first, then native record
    /// forms, then ordinary non-setup forms, and setup forms last. Writing is allowed only when the
    /// form was not marked read-only by policy and the caller did not pass readOnly.
    /// </summary>
    private IPascalHost AttachNativeHost(FormLifecyclePlan plan, PascalExecutionContext context, DbConnection c, DbTransaction? tx, ConnectionInfo info, string? id, CancellationToken token, Licensing.LicenseStatus? license, PascalExecutionContext? parent = null, SourcePrintHost? previousPrinting = null, bool readOnly = false, SourceRuntimeBuffers? virtualBuffers = null)
    {
        bool allowWrite = !IsReadOnlyForm(context) && !readOnly;
        // HostAttachment (FormService.SaveStepsAndHostAttachment.cs) wires buffers, printing and file inputs into the attached host.
        var attachment = new HostAttachment { service = this, plan = plan, context = context, allowWrite = allowWrite, c = c, tx = tx, info = info,
            license = license, token = token, id = id, previousPrinting = previousPrinting, virtualBuffers = virtualBuffers };
        // Every branch below returns through this wrapper, so the attachment settings built above
        // apply to whichever host is chosen.
        IPascalHost Attach(IPascalHost host) => attachment.Attach(host)!;
        // Only the presence of the marker key matters, not its value. This branch receives no
        // allowWrite flag, unlike the others.
        if (context.HostValues.ContainsKey("native:virtual-result-dialog")) return Attach(InvoiceFormPascalHost.AttachVirtualResult(context, c, tx, info, plan.Form, plan.Source, token, license, _configuration));
        if (plan.NativeRecord) return Attach(InvoiceFormPascalHost.AttachSource(context, c, tx, info, plan.Form, plan.Source, allowWrite, token, parent, license, _configuration));
        // Unlike the native-record branch, ordinary forms are attached with a null parent context.
        if (!plan.NativeSetup) return Attach(InvoiceFormPascalHost.Attach(context, c, tx, info, plan.Form, plan.Source, allowWrite, token, null, license, _configuration));
        // companySettings is true only for the company form on a connection that is not the
        // private database. Any other setup form must target the private database, or
        // RequirePrivateSetupTarget throws 403.
        bool companySettings = SourceSetupForms.IsCompany(plan.Form) && !PrivateSetupAllowed(info);
        if (!companySettings) RequirePrivateSetupTarget(info);
        var creation = SourceCompanyCreation.Get(context);
        // A pending company creation takes precedence, then editing company settings. Otherwise a
        // general authorization is built and labelled "company" or "ceidg" according to the form.
        var authorization = creation is not null ? SetupDatabaseAuthorization.ForCompanyCreation(_database, _configuration, info, context, creation) : companySettings ? SetupDatabaseAuthorization.ForCompanySettings(_database, _configuration, info, context.LoginIdentity.UserId, id) : new SetupDatabaseAuthorization(_database, _configuration, info, SourceSetupForms.IsCompany(plan.Form) ? "company" : "ceidg", context.LoginIdentity.UserId, id);
        return Attach(SetupFormPascalHost.Attach(context, c, tx, info, plan.Form, plan.Source, allowWrite, token, license, _configuration, authorization));
    }

    /// <summary>
    /// Only the exact string "true" counts. A missing key or any other value leaves the form
    /// writable.
    /// </summary>
    private static bool IsReadOnlyForm(PascalExecutionContext context) => context.HostValues.GetValueOrDefault("policy:read-only") == "true";

    private static ApiException ReadOnlyFormFailure() => new(403, "form_read_only", "Ten formularz służy tylko do podglądu. Konto nie ma prawa dodawania, edycji ani wykonywania akcji formularza.");

    private static ApiException LockedFormSaveFailure() => new(422, "form_locked", "Formularz jest zablokowany do edycji. Jeśli przycisk „Odblokuj” jest dostępny, kliknij go i ponów akcję.");

    /// <summary>
    /// saveStarted means a save already ran during this action, so a second save requested by the
    /// script is refused. After that, a form whose Enabled value is "false" is refused as locked.
    /// </summary>
    private static void RequireSourceSaveAvailable(PascalExecutionContext context, bool saveStarted)
    {
        if (saveStarted) throw new ApiException(422, "form_source_save", "Skrypt tej akcji wywołał zapis formularza po raz drugi. Operacja została przerwana.");
        if (context.HostValues.GetValueOrDefault("field:$form:Enabled") == "false") throw LockedFormSaveFailure();
    }

    /// <summary>
    /// True only for show, activate, close or cancel requests that carry no values and no field,
    /// button, print, dialog or token data. For example, "show" with empty values qualifies, but
    /// "show" with a Field set does not.
    /// </summary>
    private static bool ReadOnlyWindowEvent(FormEventRequest request) =>
        request.Lifecycle is "show" or "activate" or "close" or "cancel" && request.Values.Count == 0 &&
        request.Field is null && request.Page is null && request.Section is null && request.Button is null &&
        !request.ButtonItem.HasValue && request.EventKind is null && !request.KeyCode.HasValue && !request.Print &&
        request.PrintTemplateId is null && request.PrintVersion is null && request.ResumeToken is null &&
        request.ConfirmationToken is null && !request.ConfirmationAnswer.HasValue && request.SelectionToken is null &&
        request.SelectedId is null && !request.CaretStart.HasValue && request.InputAnswer is null &&
        !request.InputCancelled.HasValue;

    private static void ProtectReadOnlyForm(PascalExecutionContext context, XmlForm form)
    {
        // Keeps the form's previous Enabled value before it is overwritten, defaulting to "true"
        // when absent, so it stays readable under read:FormEnabled.
        context.HostValues["read:FormEnabled"] = context.HostValues.GetValueOrDefault("field:$form:Enabled", "true");
        context.HostValues["policy:read-only"] = "true";
        // Setting this to "false" also makes RequireSourceSaveAvailable reject saves with
        // form_locked.
        context.HostValues["field:$form:Enabled"] = "false";
        foreach (FormField field in form.Fields) context.HostValues[$"field:{field.Name}:ReadOnly"] = "true";
        // Every button except btnDrukuj (matched case-insensitively) is disabled, so printing
        // stays available on a read-only form.
        foreach (var button in context.Buttons.Where(button => !button.Name.Equals("btnDrukuj", StringComparison.OrdinalIgnoreCase)))
            context.HostValues[$"button:{button.Name}:Enabled"] = "false";
    }

    private void RequirePrivateSetupTarget(ConnectionInfo info) { if (!PrivateSetupAllowed(info)) throw new ApiException(403, "setup_private_database", "Konfiguracja wymaga własnej prywatnej bazy serwera programu."); }

    /// <summary>
    /// Three paths: a company creation checks its own target plus the administration identity; a
    /// non-company form, or a company form on the private database, needs only the private target;
    /// a company form on another server also needs write permission and the administration
    /// identity.
    /// </summary>
    private async Task RequireSetupFormTargetAsync(XmlForm form, DbConnection c, DbTransaction? tx, ConnectionInfo info, CancellationToken ct, SourceCompanyCreation? creation = null)
    {
        if (creation is not null) { creation.RequireTarget(_database, _configuration, info); await _database.RequireAdministrationIdentityAsync(c, tx, info, ct, false); return; }
        if (!SourceSetupForms.IsCompany(form) || PrivateSetupAllowed(info)) { RequirePrivateSetupTarget(info); return; }
        _database.RequireWritePermission(_configuration, info, true);
        await _database.RequireAdministrationIdentityAsync(c, tx, info, ct, false);
    }

    private bool PrivateSetupAllowed(ConnectionInfo info) => info.Host == "127.0.0.1" && info.Port == _configuration.GetValue<int>("EmbeddedDatabasePort", 3377) && _database.IsCreatedLocalTarget(info.Host, info.Port, info.Database, info.Username);

    /// <summary>
    /// Returns an object with company and ceidg editor entries. The checks run in order: a refused
    /// license throws, then the program is checked, then the connection and session, then a
    /// read-only license, then whether the server is the private one. The first failure marks both
    /// editors unavailable.
    /// </summary>
    public async Task<object> SourceSetupEditorsAsync(CancellationToken ct)
    {
        var licenseStatus = await RequireLicense(ct);
        var status = await _database.GetStatusAsync(ct);
        if (!ProgramAllows("00_system", "dk_company", licenseStatus) || !ProgramAllows("00_system", "dk_variables", licenseStatus)) return Result("Wybrany program nie udostępnia tych ustawień modułu System.");
        var connection = status.Connection;
        if (connection is null || status.ApplicationSession is null) return Result("Połącz się z bazą i zaloguj jako Administrator aplikacji, aby edytować te ustawienia.");
        if (licenseStatus?.ReadOnly == true) return Result(Licensing.LicenseService.ReadOnlyFailure(licenseStatus).Message);
        // On a server that is not private, both editors stay closed, each with its own guidance.
        if (!PrivateSetupAllowed(connection)) return new
        {
            company = SetupEditor("dk_company:default", false, null, false, "Otwórz Ustawienia → Dane o firmie, aby edytować rekord firmy na tym serwerze."),
            ceidg = SetupEditor("dk_variables:default", false, null, false, "Ustawienie aktualizacji CEIDG można edytować tylko w lokalnej bazie utworzonej przez Meteoryt Desktop.")
        };
        return await _database.QueryAsync<object>(async (c, tx, info, token) =>
        {
            RequirePrivateSetupTarget(info);
            await _database.RequireFormScopeAsync(c, tx, info, "00_system", "dk_company:default", "1", null, token);
            IReadOnlyList<Column> companyColumns = await Columns(c, tx, info.Database, "dk_company", token);
            IReadOnlyList<Column> variableColumns = await Columns(c, tx, info.Database, "dk_variables", token);
            // The company editor needs an id column and a record with id 1.
            bool companyExists = companyColumns.Any(column => column.Name == "id") && await ReadRecord(c, tx, info.Database, "dk_company", "1", false, token) is not null;
            var rows = new List<(string Id, string Name, string? Value)>();
            // Editing CEIDG needs all four columns. Without them no query runs and rows stays
            // empty.
            bool variableSchema = variableColumns.Any(column => column.Name == "id") && variableColumns.Any(column => column.Name == "nazwa") && variableColumns.Any(column => column.Name == "wartosc") && variableColumns.Any(column => column.Name == "row_status");
            if (variableSchema)
            {
                // LIMIT 2 is enough to tell zero, one, or several matching entries apart. ORDER BY
                // id makes the chosen row stable. The third column, row_status, is read into
                // Value.
                await using var command = DatabaseSession.Command(c, tx, $"SELECT id,nazwa,row_status FROM {DatabaseSession.Identifier(info.Database)}.`dk_variables` WHERE nazwa=@name ORDER BY id LIMIT 2");
                BusinessDb.AddWithValue(command.Parameters, "@name", "aktualizuj_z_ceidg_wydruk");
                await using var reader = await command.ExecuteReaderAsync(token);
                while (await reader.ReadAsync(token)) rows.Add((PascalDatabaseHost.Text(reader.GetValue(0)), PascalDatabaseHost.Text(reader.GetValue(1)), reader.IsDBNull(2) ? null : PascalDatabaseHost.Text(reader.GetValue(2))));
            }
            XmlForm company = _catalog.Get("00_system", "dk_company:default"), variables = _catalog.Get("00_system", "dk_variables:default");
            var variableDiagnostics = Diagnostics(variables);
            bool variableValid = variableDiagnostics.Count == 0;
            // Valid only for exactly one row with the expected name, a row_status of null, empty
            // or "0", and a positive integer id. NumberStyles.None rejects signs and spaces. For
            // example, ("15", name, null) passes, while an id of "0" or "-3", or a row_status of
            // "1", fails.
            bool currentValid = rows.Count == 1 && rows[0].Name == "aktualizuj_z_ceidg_wydruk" && rows[0].Value is null or "" or "0" && long.TryParse(rows[0].Id, NumberStyles.None, CultureInfo.InvariantCulture, out long id) && id > 0;
            // A missing entry may be created only when the table structure and the variables form
            // are both usable.
            bool resetVariable = rows.Count == 0 && variableSchema && variableValid;
            // Reasons are checked in order: schema, form diagnostics (first three joined),
            // duplicate entries, then an invalid single entry. Zero rows on a valid schema gives
            // no reason, because reset is offered instead.
            string? variableReason = !variableSchema ? "W tabeli dk_variables brakuje pól wymaganych do edycji aktualizacji CEIDG. Sprawdź strukturę modułu System." : !variableValid ? string.Join(" ", variableDiagnostics.Take(3)) : rows.Count > 1 ? "W tabeli dk_variables jest więcej niż jeden wpis ustawienia aktualizacji CEIDG. Administrator musi ustalić, który wpis ma obowiązywać." : rows.Count == 1 && !currentValid ? "Wpis ustawienia aktualizacji CEIDG jest nieaktywny albo ma nieprawidłowy identyfikator. Administrator musi zweryfikować ten wpis." : null;
            var companyDiagnostics = Diagnostics(company);
            // A missing record 1 is reported before any form diagnostics.
            string? companyReason = !companyExists ? "W tabeli dk_company brakuje rekordu firmy o identyfikatorze 1." : companyDiagnostics.Count != 0 ? string.Join(" ", companyDiagnostics.Take(3)) : null;
            return new
            {
                company = SetupEditor(company.Key, companyReason is null, companyExists ? "1" : null, false, companyReason),
                ceidg = SetupEditor(variables.Key, currentValid && variableValid, currentValid ? rows[0].Id : null, resetVariable, variableReason)
            };
        }, ct);
        // One editor entry: the form key, whether it can be opened, the record it opens, whether a
        // missing setting may be created, and why it is unavailable.
        static object SetupEditor(string key, bool available, string? recordId, bool reset, string? reason) =>
            new { key, available, recordId, reset, reason };
        // Both editors unavailable for the same reason.
        static object Result(string reason) => new
        {
            company = SetupEditor("dk_company:default", false, null, false, reason),
            ceidg = SetupEditor("dk_variables:default", false, null, false, reason)
        };
    }

    private static IReadOnlyList<LegacyFieldOptionsDefinition> SelectorDefinitions(FormLifecyclePlan plan) => plan.Options;

    /// <summary>
    /// An option counts as blocked only on a native host, and only when it is bound to a field that
    /// exists and is not required. Diagnostics leaves such options out of its unsupported-option
    /// messages.
    /// </summary>
    private static bool BlockedNativeOption(FormLifecyclePlan plan, LegacyFieldOptionsDefinition option) => plan.NativeHost && plan.Form.Fields.Any(field => field.Name.Equals(option.Field, StringComparison.OrdinalIgnoreCase) && !field.Required);

    private async Task<Licensing.LicenseStatus?> RequireLicense(CancellationToken ct)
    {
        // With no license service the state is null, and null passes. Only an explicit CanUse of
        // false throws.
        Licensing.LicenseStatus? state = _licenses is null ? null : await _licenses.StatusAsync(ct, false);
        if (state?.CanUse == false) throw new ApiException(403, "license_required", "Licencja nie zezwala na pracę.");
        return state;
    }
    /// <summary>
    /// The module must be configured. If program selection is absent or disabled, that is enough.
    /// Otherwise a license is required, and it must allow both the module and the table.
    /// </summary>
    private bool ProgramAllows(string module, string table, Licensing.LicenseStatus? license) => Programs.ProgramSelection.ConfiguredModule(_configuration, module) && (_programs?.Enabled != true || (license is not null && _programs.AllowsModule(module, license, false) && _programs.AllowsTable(table, license)));

    /// <summary>
    /// Checks run in order: a program is selected, the program allows the module and table (403),
    /// then the form is not hidden (404).
    /// </summary>
    private void RequireProgramAccess(XmlForm form, Licensing.LicenseStatus? license)
    {
        _programs?.RequireSelected();
        if (!ProgramAllows(form.Module, form.Table, license)) throw new ApiException(403, "form_program_restriction", "Wybrany program lub jego licencja nie udostępnia tego modułu i tabeli.");
        if (form.Hidden) throw new ApiException(404, "form_hidden", "Ten formularz jest obecnie ukryty.");
    }

    /// <summary>
    /// An empty context value becomes null only when the stored record has that key with a null
    /// value. This keeps a stored NULL apart from stored empty text. For example, "" with stored
    /// null gives null, and "" with stored "" gives "".
    /// </summary>
    private static Dictionary<string, string?> DtoValues(PascalExecutionContext context, IReadOnlyDictionary<string, string>? stored) => context.Values.ToDictionary(v => v.Key, v => v.Value.Length == 0 && stored is not null && stored.TryGetValue(v.Key, out var storedValue) && storedValue is null ? null : v.Value, StringComparer.OrdinalIgnoreCase);


    /// <summary>
    /// Runs the policy checks in sequence, and the first failing check throws: physical key and
    /// navigation identity, campaign history id, field availability, checklists, client-side edits,
    /// invoice kind, then a pending discount.
    /// </summary>
    internal static void ValidateNativePolicy(XmlForm form, PascalExecutionContext context, IReadOnlyDictionary<string, string?> values, IReadOnlySet<string>? serverStorage = null, bool allowInvoiceDiscount = false)
    {
        RequirePhysicalKeyInput(context, values);
        SourceNavigationFormIdentity.RequireInput(context, values);
        // Applies only when both the policy id and a submitted d_id exist. A different d_id is
        // rejected.
        if (context.HostValues.TryGetValue(CampaignHistoryContactPolicy, out string? historyId) && values.TryGetValue("d_id", out string? submittedHistoryId) && submittedHistoryId != historyId) throw CampaignHistoryChanged();
        // When server-stored fields are given, they are left out of the availability check, and
        // enabled-control rules are also enforced.
        if (serverStorage is not null && serverStorage.Count > 0)
        {
            SourceControlEnabled.RequireInput(form, context, values);
            SourceFieldRules.RequireAvailable(form, context, values.Where(pair => !serverStorage.Contains(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase));
        }
        else SourceFieldRules.RequireAvailable(form, context, values);
        SourceChecklists.RequireAvailable(form, context, values);
        SourceFieldBindings.RequireClientEdit(form, context, values);
        // For an existing sales invoice (RecordId not "0"), the submitted id_dl is checked against
        // the current one so the document kind cannot change.
        if (form is not null && form.Module == "04_faktury" && form.Key == "dk_faktury:idsprzedazowa" && context.RecordId != "0" && values.TryGetValue("id_dl", out string? kind)) InvoiceDocumentPolicy.RequireStableKind(context.Values.GetValueOrDefault("id_dl", ""), kind ?? "");
        // Unless the caller allows it, a changed draft discount must be confirmed before the
        // action continues.
        if (!allowInvoiceDiscount && InvoiceBuyerService.ChangedDraftDiscount(form, context, values)) throw new ApiException(422, "invoice_discount_pending", "Zatwierdź zmianę rabatu w formularzu faktury przed wykonaniem tej akcji.") { IsValidation = true };
    }

    /// <summary>
    /// Each key with this prefix names a field whose dictionary was unavailable. After the script
    /// runs, that field's value must still equal the original, with a missing value treated as "".
    /// </summary>
    private static void RequireUnchangedInactiveOptions(PascalExecutionContext context, IReadOnlyDictionary<string, string> original)
    {
        const string prefix = "policy:inactive-options:";
        foreach (string field in context.HostValues.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)).Select(key => key[prefix.Length..]))
            if (context.Values.GetValueOrDefault(field, "") != original.GetValueOrDefault(field, "")) throw new ApiException(422, "field_options_inactive_changed", $"Źródłowy skrypt zmienił niedostępny słownik: {field}. Otwórz formularz po udostępnieniu wymaganej tabeli.");
    }

    /// <summary>
    /// Only submitted fields are checked. Non-blob values go through storage conversion, whose
    /// errors propagate. Non-empty time values and non-empty SQL dates must also parse with the
    /// invariant culture.
    /// </summary>
    internal static void ValidateNativeInput(XmlForm form, IReadOnlyDictionary<string, string> values)
    {
        foreach (FormField field in form.Fields.Where(field => values.ContainsKey(field.Name)))
        {
            string value = values[field.Name] ?? "";
            if (!SourceBinaryFields.Blob(field.Type)) ConvertValue(field, value);
            if ((field.Type == "time" && value.Length > 0) || (SourceTemporalFields.SqlDate(field.Type) && !SourceTemporalFields.IsEmptySqlDate(value)))
                if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    throw new ApiException(422, "date_format", $"Wpisz poprawną datę w polu: {field.Caption}");
        }
    }

    /// <summary>
    /// For script errors, the first five diagnostic messages are joined; any other error gives its
    /// own message.
    /// </summary>
    private static string SafeHookError(Exception error) => error is PascalRuntimeException script ? string.Join(" ", script.Diagnostics.Take(5).Select(d => d.Message)) : error.Message;

    private static void ValidateRequest(XmlForm form, Dictionary<string, string?>? values)
    {
        // Rejects null input, more than 1000 entries, or more than 2,000,000 characters of keys
        // and values in total. The sum uses long so large inputs cannot overflow, and null values
        // count as zero.
        if (values is null || values.Count > 1000 || values.Sum(kv => (long)(kv.Key.Length + (kv.Value?.Length ?? 0))) > 2_000_000) throw new ApiException(400, "invalid_form", "Podaj wartości źródłowego formularza.");
        SourcePrivateFields.ValidateInput(form, values);
        // Each key must match a form field case-insensitively. The match excludes the field named
        // exactly "mod_przelicz", so such a key is refused as unknown.
        if (values.Keys.Any(key => !form.Fields.Any(field => string.Equals(field.Name, key, StringComparison.OrdinalIgnoreCase) && field.Name != "mod_przelicz"))) throw new ApiException(400, "unknown_field", "Żądanie zawiera pole spoza edytowalnego formularza XML.");
    }

    /// <summary>
    /// An empty list means the form can be prepared and used. Otherwise it holds readable reasons.
    /// </summary>
    private List<string> Diagnostics(XmlForm form)
    {
        try
        {
            var prepared = Prepare(form);
            var diagnostics = prepared.Plan.Diagnostics.Concat(prepared.Options.Where(o => !o.Supported && !BlockedNativeOption(prepared.Plan, o)).SelectMany(o => o.Diagnostics)).ToList();
            AddWorkflowDiagnostics(form, diagnostics);
            return diagnostics;
        }
        catch (Exception exception) when (exception is IOException or ApiException or PascalRuntimeException)
        {
            // Exceptions whose code contains "unsupported" are returned as diagnostics but not
            // recorded as errors. Other exception types are not caught here.
            if (exception is not ApiException api || !api.Code.Contains("unsupported", StringComparison.Ordinal)) _errors?.RecordException(exception, "forms", "prepare/source", "form_prepare_failed");
            return ["Nie można przygotować źródłowego formularza: " + SafeHookError(exception)];
        }
    }

    private static void AddWorkflowDiagnostics(XmlForm form, List<string> diagnostics)
    {
        // The fiscal invoice variant always gets this diagnostic, which makes it non-empty.
        if (form.Table == "dk_faktury" && form.Variant == "faktura_fiskalna")
            diagnostics.Add("Sprzedaż detaliczna wymaga adaptera numeracji i dokumentów fiskalnych; formularz jest tylko do odczytu.");
    }

    /// <summary>
    /// Only script files that exist are analysed. The result holds each of the two save hook names
    /// at most once, compared case-insensitively.
    /// </summary>
    private string[] Hooks(XmlForm form) => form.Scripts.Where(Modules.ModuleFiles.Exists).SelectMany(s => _pascal.Analyze(s, "fonsavebefore", "fonsaveafter").AvailableHooks).Where(s => s.Equals("fonsavebefore", StringComparison.OrdinalIgnoreCase) || s.Equals("fonsaveafter", StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// Skips read-only fields, select and selectedit editors, supported checklists, fields without
    /// options, and empty values. Any other value must match an option value exactly, case
    /// included.
    /// </summary>
    private static void ValidateFields(XmlForm form, Dictionary<string, string?> values) { foreach (var field in form.Fields.Where(f => !f.ReadOnly)) { var value = values.GetValueOrDefault(field.Name) ?? ""; var editor = field.Editor; if (editor is not ("select" or "selectedit") && field.Checklist is not { Supported: true } && field.Options.Count > 0 && value.Length > 0 && !field.Options.Any(o => o.Value == value)) throw new ApiException(422, "invalid_option", $"Wybierz poprawną wartość pola: {field.Caption}") { FieldErrors = new Dictionary<string, string> { [field.Name] = $"Wybierz poprawną wartość pola: {field.Caption}" } }; } }
    private static object? ConvertValue(FormField field, string? value) => SourceFieldRules.Storage(field, value);
    private bool WriteAllowed(ConnectionInfo info) => WriteBlockReason(info) is null;
    /// <summary>
    /// Turns the permission exception into its message, so null means writing is permitted.
    /// </summary>
    private string? WriteBlockReason(ConnectionInfo info)
    {
        try
        {
            _database.RequireWritePermission(_configuration, info, true);
            return null;
        }
        catch (ApiException exception) { return exception.Message; }
    }
    /// <summary>
    /// Only plain digits are accepted. With allowNew, "0" is accepted for a new record; otherwise
    /// the id must be at least 1.
    /// </summary>
    private static void ValidateId(string id, bool allowNew = false) { if (!long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out long value) || value < (allowNew ? 0 : 1)) throw new ApiException(400, "invalid_id", "Podaj poprawny identyfikator rekordu."); }
    private static bool ManagedEditor(string editor) => SourceScalarEditors.Managed(editor);
}
