/*
 * Opens, saves and closes the password-change dialog for a form field, and renders a sample PDF
 * preview of a print template, each under a checked form session scope. PasswordFieldAsync
 * acquires a session lease and hands a PasswordDialogIssue to the database query runner, which
 * calls IssueAsync with a live connection. PasswordChangeSave, PasswordDialogClose and
 * PdfTemplateSample follow the same pattern: the caller fills their public fields first, then runs
 * their async method. The small lookup classes carry the state behind predicates used for matching
 * tables, fields, host-call arguments and photo-review values.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using MySqlConnector;
using DatabaseSession = RalroRen.Web.Database.DatabaseSession;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Holds the split name whose first element selects an embedded planner table.
    /// </summary>
    private sealed class PlannerTableLookup
    {
        public string[] parts;

        /// <summary>
        /// A table matches only if it is an embedded planner, is not hidden and its name equals
        /// parts[0]; any later elements of parts are ignored here.
        /// </summary>
        internal bool Matches(LegacyFormShowTable table) => table.EmbeddedPlanner && table.Name == parts[0] && !table.Hidden;
    }

    private sealed class FieldNameLookup
    {
        public string name;

        internal bool Matches(LegacyFormLayoutField f) => f.Name == name;
    }

    /// <summary>
    /// Bundles one Pascal host call with its lifecycle action, raw arguments and license, so the
    /// checks below can read them without extra parameters.
    /// </summary>
    private sealed class HostCallScope
    {
        public PascalHostCallSite site;
        public FormLifecycleEvent action;
        public IReadOnlyList<object?> arguments;
        public FormService service;
        public LicenseStatus license;

        /// <summary>
        /// Tests against the first hook of the action, so the action must have at least one hook.
        /// </summary>
        internal bool IsTerminalStatement(FormPreparedScript script) => script.Script.IsTerminalHostStatement(site, action.Hooks[0]);

        /// <summary>
        /// Returns "" for an index past the end or a null argument, so callers can compare without
        /// null checks; values are formatted with the invariant culture.
        /// </summary>
        internal string Argument(int index) =>
            index >= arguments.Count ? "" : Convert.ToString(arguments[index], CultureInfo.InvariantCulture) ?? "";
        /// <summary>
        /// An empty second argument stands for "default": with arguments ("x", "") only a form
        /// whose Variant is "default" matches.
        /// </summary>
        internal bool MatchesVariant(XmlForm form) => form.Variant == (Argument(1).Length == 0 ? "default" : Argument(1));

        internal bool IsProgramAllowed(XmlForm form) => service.ProgramAllows(form.Module, form.Table, license);
    }

    /// <summary>
    /// Opens the password dialog for a source password field of an open form session.
    /// </summary>
    public async Task<FormOpenCommand> PasswordFieldAsync(string module, string key, string id,
        PasswordFieldRequest request, CancellationToken ct)
    {
        var license = await RequireLicense(ct);
        // The scope ties the request to the current database status, so a lease taken under
        // another status does not match.
        var scope = FormSessionScope.From(await _database.GetStatusAsync(ct), module, key, id);
        // The lease stays held until the query below finishes, because the lease is disposed only
        // when this method returns.
        using var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        var issue = new PasswordDialogIssue
        {
            service = this, module = module, key = key, id = id, scope = scope, lease = lease,
            license = license!, request = request
        };
        return await _database.QueryAsync(issue.IssueAsync, ct);
    }

    /// <summary>
    /// Carries the request state into IssueAsync, whose signature is fixed by the database query
    /// delegate.
    /// </summary>
    private sealed class PasswordDialogIssue
    {
        public FormService service;
        public string module;
        public string key;
        public string id;
        public FormSessionScope scope;
        public FormSessions.Lease lease;
        public LicenseStatus license;
        public PasswordFieldRequest request;
        /// <summary>
        /// Built on first use in IssueAsync from request.Field and reused after that.
        /// </summary>
        public Func<LegacyFormLayoutField, bool> fieldMatch;

        internal async Task<FormOpenCommand> IssueAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info, CancellationToken token)
        {
            await service._database.RequireFormScopeAsync(c, tx, info, module, key, id, scope, token);
            XDocument document = service._catalog.ReadFormConfig(lease.Plan.Form);
            LegacyFormLayout layout = LegacyFormLayoutCatalog.Parse(document, module, lease.Plan.Form.Table, lease.Plan.Form.Variant);
            NavigationPermissionContext permissions = await service._database.GetNavigationPermissionContextAsync(c, tx, info, token, LegacyFormLayoutService.RequiredConditions(layout), lease.Plan.Form.Table);
            // Replaces the field values in the permission context with the session's current
            // values, so conditions are evaluated against what the user is editing.
            permissions = permissions with { FieldValues = lease.Context.Values };
            LegacyFormLayout resolved = new LegacyFormLayoutService(new LegacyFormLayoutCatalog(service._catalog), service._database, service._licenses).Resolve(layout, license, permissions);
            // SingleOrDefault gives null when no field has the name and throws when two resolved
            // fields share it.
            LegacyFormLayoutField? field = resolved.Fields.SingleOrDefault(fieldMatch ??= f => f.Name == request.Field);
            // The dialog is allowed only for a source password field whose resolved editor is md5
            // and which is visible, enabled, writable and saved, and which has no runtime host
            // value that blocks it by policy, hides it, disables the form or field, or makes it
            // read-only; "false" or "0", and "true" or "1" for ReadOnly, count as set.
            bool sensitive = SourcePrivateFields.PasswordField(lease.Plan.Form, request.Field) && field != null && !field.Hidden && field.Editor == "md5" && field.Attributes.GetValueOrDefault("enabled") != "false" && field.Attributes.GetValueOrDefault("readonly") != "true" && field.Attributes.GetValueOrDefault("nosave") != "true" && lease.Context.HostValues.GetValueOrDefault("policy:blocked:" + request.Field) != "true" && !(lease.Context.HostValues.GetValueOrDefault("field:" + request.Field + ":Visible") is "false" or "0") && !(lease.Context.HostValues.GetValueOrDefault("field:$form:Enabled") is "false" or "0") && !(lease.Context.HostValues.GetValueOrDefault("field:" + request.Field + ":Enabled") is "false" or "0") && !(lease.Context.HostValues.GetValueOrDefault("field:" + request.Field + ":EditorEnabled") is "false" or "0") && !(lease.Context.HostValues.GetValueOrDefault("field:" + request.Field + ":ReadOnly") is "true" or "1");
            if (!sensitive)
            {
                throw SourcePasswordScript.Refused();
            }

            // Record id "0" has no stored row, so the version check applies only to existing
            // records.
            if (id != "0")
            {
                Dictionary<string, string> current = await ReadRecord(c, tx, info.Database, lease.Plan.Form.Table, id, false, token);
                if (Version(current) != lease.Version)
                {
                    throw new ApiException(409, "record_changed", "Rekord zmienił się. Otwórz formularz ponownie.");
                }
            }

            // The record is passed as the key string "id=<id>;", e.g. "id=42;" for record 42.
            return service.IssuePasswordDialog(lease.Plan.Form, scope, lease.Context, "id=" + id + ";", lease.Id, c, tx, info, license, token);
        }

        internal bool IsRequestedField(LegacyFormLayoutField f) => f.Name == request.Field;
    }

    private sealed class PasswordChangeSave
    {
        public PasswordChangeRequest request;
        public FormService service;
        public PasswordDialog pending;
        public PascalExecutionContext context;
        public (XmlForm form, PascalPreparedScript script, string module) source;
        public string version;
        public ConnectionInfo savedConnection;
        public Dictionary<string, string> committedAccount;

        internal bool IsRequestedPeriod(LegacyFieldChoice p) => p.Value == request.Period;

        /// <summary>
        /// Stores its results in version, savedConnection and committedAccount only after the
        /// update succeeds, so the caller reads them only when this returns true.
        /// </summary>
        internal async Task<bool> SaveAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info, CancellationToken cancel)
        {
            await service._database.RequireFormScopeAsync(c, tx, info, pending.Scope.Module, pending.Scope.FormKey, pending.Scope.RecordId, pending.Scope, cancel);
            await service._database.RequireAdministrationIdentityAsync(c, tx, info, cancel, false);
            await service._database.RequireTableAllowedAsync("dk_users", cancel, true);
            await RequireTransactionalTable(c, tx, info.Database, "dk_users", cancel);
            IReadOnlyList<Column> columns = await Columns(c, tx, info.Database, "dk_users", cancel);
            // Requires exactly one primary-key column, named id, a text-typed haslo and a
            // date-typed haslotermin. Only haslo's type has its length stripped: "varchar(64)"
            // becomes "varchar", while haslotermin must match exactly.
            if (columns.Count(col => col.Key == "PRI") != 1 || !columns.Any(col => col.Name == "id" && col.Key == "PRI") || !columns.Any(col => col.Name == "haslo" && col.Type.Split('(')[0] is "varchar" or "char" or "text" or "mediumtext" or "longtext") || !columns.Any(col => col.Name == "haslotermin" && col.Type is "date" or "datetime" or "timestamp"))
            {
                throw new ApiException(422, "password_schema", "Tabela dk_users wymaga klucza id, tekstowego haslo i daty haslotermin. Nie zmieniono struktury ani hasła.");
            }

            Dictionary<string, string> account = await ReadRecord(c, tx, info.Database, "dk_users", pending.AccountId, true, cancel);
            // The version read here must equal the one captured when the dialog opened; any change
            // to the account row in between aborts with 409.
            if (Version(account) != pending.Version)
            {
                throw new ApiException(409, "password_record_changed", "Dane użytkownika zmieniły się. Otwórz zmianę hasła ponownie.");
            }

            SourcePasswordScript variable = new(context, pending.AccountId, account.GetValueOrDefault("haslo") ?? "", request.ConfirmEmpty);
            // The script reaches password hashing through this host, so it must be set before any
            // script handler runs.
            context.Host = variable;
            // Period "0" skips the validity-date handler, leaving the expiry to fonsavebefore
            // alone.
            if (request.Period != "0")
            {
                source.script.Execute("fonchange_dodata_wazn_sel", context);
            }

            PascalExecutionResult execution = source.script.Execute("fonsavebefore", context);
            // Success needs three things: the handler returns exactly "falseclose", it actually
            // invoked the password host, and it raised no error message. Missing any one rejects
            // the change without writing.
            if (execution.Result != "falseclose" || !variable.Executed || context.Messages.Any(m => m.Kind == "error"))
            {
                throw new ApiException(422, "password_validation", SafePasswordMessages(context, request))
                {
                    IsValidation = true
                };
            }

            // The database name is quoted through Identifier, while the hash, expiry and id go in
            // as parameters.
            await using DbCommand update = DatabaseSession.Command(c, tx, "UPDATE " + DatabaseSession.Identifier(info.Database) + ".`dk_users` SET haslo=@hash,haslotermin=@expiry WHERE id=@id");
            BusinessDb.AddWithValue(update.Parameters, "@hash", variable.NewDigest);
            BusinessDb.AddWithValue(update.Parameters, "@expiry", variable.NewExpiry);
            BusinessDb.AddWithValue(update.Parameters, "@id", pending.AccountId);
            await update.ExecuteNonQueryAsync(cancel);
            // The row is read again after the update so the returned version matches the stored
            // hash and expiry.
            account = await ReadRecord(c, tx, info.Database, "dk_users", pending.AccountId, false, cancel);
            version = Version(account);
            savedConnection = info;
            committedAccount = account;
            return true;
        }
    }

    private sealed class PasswordDialogClose
    {
        public FormService service;
        public CancellationToken ct;
        public PasswordDialog pending;
        public string token;

        /// <summary>
        /// Rechecks the scope against the current database status before the dialog token is
        /// dropped, so a dialog from a different session cannot be closed here.
        /// </summary>
        internal async Task CloseAsync()
        {
            DatabaseStatus verification = await service._database.GetStatusAsync(ct);
            if (FormSessionScope.From(verification, pending.Scope.Module, pending.Scope.FormKey, pending.Scope.RecordId) != pending.Scope)
            {
                throw new ApiException(409, "password_dialog_scope", "Okno pochodzi z innej sesji.");
            }

            // Removal is done under _passwordGate, the lock that guards _passwordDialogs.
            lock (service._passwordGate)
            {
                service._passwordDialogs.Remove(token);
            }
        }
    }

    private sealed class PdfTemplateSample
    {
        public PdfTemplateSampleRequest request;
        public FormService service;
        public string module;
        public string key;
        public string id;
        public FormSessionScope scope;
        public FormSessions.Lease lease;
        public XmlForm form;
        public LegacyFormPrintTemplate selected;
        public LicenseStatus license;

        internal bool IsRequestedTemplate(LegacyFormPrintTemplate template) => template.Id == request.TemplateId;

        internal async Task<SourcePrintDocument> RenderAsync(DbConnection connection, DbTransaction? transaction, ConnectionInfo info, CancellationToken token)
        {
            // Developer mode is checked both before any work and again before publishing, so
            // switching it off while rendering stops the sample from being published.
            RequireDeveloperMode();
            await service._database.RequireFormScopeAsync(connection, transaction, info, module, key, id, scope, token);
            await service.RequireSourceViewContextAsync(lease.Context, form, connection, transaction, info, token, false);
            await service._database.RequireApplicationPrintAsync(connection, transaction, info, token);
            (string JavaScript, string Body) command = await service.ResolvePrintCommandAsync(lease.Plan, lease.Context, selected.Id, license, token, connection, transaction, info, true, false);
            // The sample runs in a fresh context with no field values and record id "0", isolated
            // from the session's data.
            PascalExecutionContext pascalExecutionContext = new(new Dictionary<string, string>(), "0", form.Table, form.Variant);
            SourcePrintHost sourcePrintHost = new(service._catalog, form, new PascalDatabaseHost(connection, transaction, info, pascalExecutionContext, false, token), pascalExecutionContext, service._configuration);
            sourcePrintHost.PreparePdfSample(command.JavaScript, selected.Caption);
            sourcePrintHost.PreparePreview();
            // Cancellation is checked once more after the in-memory preparation, before the job is
            // published.
            token.ThrowIfCancellationRequested();
            RequireDeveloperMode();
            // A null result from Publish becomes a 422 error rather than a null return.
            return sourcePrintHost.Publish(service._printJobs, null, null) ?? throw new ApiException(422, "print_pdf_sample_template", "Nie udało się utworzyć podglądu próbnego.");
        }

        internal void RequireDeveloperMode()
        {
            // A missing license service is treated the same as developer mode being off.
            if (service._licenses?.DeveloperEnabled != true)
            {
                throw new ApiException(403, "print_pdf_sample_developer", "Podgląd próbny szablonu PDF wymaga trybu developera.");
            }
        }
    }

    private sealed partial class PhotoListReviewCheck
    {
        public FormService service;
        public NavigationItem list;
        public NavigationContextAction action;
        public XmlForm ownerForm;
        public LicenseStatus license;
        public SourcePhotoListReview review;
        public Func<KeyValuePair<string, string>, bool> valueMismatch;

        /// <summary>
        /// A key absent from the review yields null, which counts as a difference for any non-null
        /// value.
        /// </summary>
        internal bool DiffersFromReview(KeyValuePair<string, string> pair) => review.Values.GetValueOrDefault(pair.Key) != pair.Value;
    }
}
