/*
 * Checks one field action on an open form inside a database call, then reports whether it passed
 * without a search-hook veto. The nested verifier confirms the form session and that the field's
 * action definition still matches the form configuration. It also checks that the field is visible
 * and editable and that the stored record version matches the lease. Then it attaches the native
 * host, runs either the search scripts or the import scripts with CSV data, and validates the
 * resulting state. Failed checks throw rather than return false, so a false result comes only from
 * the veto.
 */
using System.Data.Common;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    public async Task<bool> ValidateFieldAsync(
        BridgeScope scope,
        string key,
        string id,
        FormObjectRequest request,
        FormLease lease,
        PascalExecutionContext context,
        FormLease? parentLease,
        IReadOnlyList<string> searchScripts,
        string searchHook,
        IReadOnlyList<string> importScripts,
        LicenseStatus license,
        string? csv,
        CancellationToken cancellation)
    {
        string module = scope.ModuleOrThrow;
        FormFieldActionDefinition definition = FormFieldActions.Parse(request.Field);
        List<HookRun> runs = [];
        // Set inside the local function and read after the database call returns.
        bool veto = false;

        async Task<bool> VerifyFieldsAsync(
            DbConnection c,
            DbTransaction tx,
            RalroRen.Web.Database.ConnectionInfo info,
            CancellationToken token,
            string? csv)
        {
            FormSessionScope session = await _access.RequireFormScopeAsync(
                c,
                tx,
                info,
                module,
                key,
                id,
                scope,
                token);
            XDocument document = _configuration.ReadFormConfig(lease.Plan.Form);
            LegacyFormLayout structure = LegacyFormLayoutCatalog.Parse(
                document,
                module,
                lease.Plan.Form.Table,
                lease.Plan.Form.Variant);
            if (SourceNativeFieldActions.Read(structure, request.Field) != definition)
                throw new ApiException(409, "field_action_changed", "Definicja przycisku zmieniła się. Otwórz formularz ponownie.");
            NavigationPermissionContext foundation = await _access.GetNavigationPermissionContextAsync(
                c,
                tx,
                info,
                token,
                LegacyFormLayoutService.RequiredConditions(structure),
                lease.Plan.Form.Table);
            // Copies the shared permission context but swaps in the values being edited, so layout
            // conditions are evaluated against unsaved input.
            NavigationPermissionContext permission = foundation with { FieldValues = context.Values };
            LegacyFormLayout layout = new LegacyFormLayoutService(
                new LegacyFormLayoutCatalog(_configuration),
                _access,
                _files)
                .Resolve(structure, license, permission);
            LegacyFormLayoutField? field = layout.Fields.SingleOrDefault(value => value.Name == request.Field);
            // Any single condition makes the field unavailable. Host values are compared as
            // strings, and a missing key gives null, which matches none of the patterns. For
            // example, "field:Name:Enabled" set to "0" blocks the action, while an absent key does
            // not.
            if (field is null ||
                field.Hidden ||
                lease.Plan.Form.Fields.Single(value => value.Name == request.Field).ReadOnly ||
                context.HostValues.GetValueOrDefault($"field:{request.Field}:Visible") is "false" or "0" ||
                context.HostValues.GetValueOrDefault("field:$form:Enabled") is "false" or "0" ||
                context.HostValues.GetValueOrDefault($"field:{request.Field}:Enabled") is "false" or "0" ||
                context.HostValues.GetValueOrDefault($"field:{request.Field}:EditorEnabled") is "false" or "0" ||
                context.HostValues.GetValueOrDefault($"field:{request.Field}:ReadOnly") is "true" or "1")
                throw SourceNativeFieldActions.Unavailable();
            // An id of "0" means a record not yet stored, so no row is read and the version check
            // below is skipped.
            Dictionary<string, string?>? current = id == "0"
                ? null
                : await ReadRecord(
                    c,
                    tx,
                    info.Database,
                    lease.Plan.Form.Table,
                    id,
                    false,
                    token);
            // A changed version means someone else saved the record after this lease was taken.
            if (id != "0" && (current is null || Version(current) != lease.Version))
                throw new ApiException(409, "record_changed", "Rekord zmienił się. Otwórz formularz ponownie.");
            PascalExecutionContext relatedContext = await PrepareRelatedParentAsync(
                lease.Parent,
                parentLease,
                lease.Plan.Form,
                id,
                c,
                tx,
                info,
                license,
                token,
                executeParentNativeFields: false,
                verifyParent: true);
            AttachNativeHost(
                lease.Plan,
                context,
                c,
                tx,
                info,
                id,
                token,
                license,
                relatedContext,
                null,
                false,
                null);
            // Search scripts run only when there is neither CSV data nor a captcha token; with a
            // captcha token and no CSV, no scripts run here.
            if (csv is null && request.CaptchaToken is null)
            {
                await FormLifecyclePlan.RunAsync(
                    searchScripts,
                    searchHook,
                    context,
                    runs);
                // A veto needs a run of this exact hook returning "false", ignoring case and
                // surrounding whitespace. So " FALSE " vetoes, but "0" does not.
                veto = runs.Any(run =>
                    run.Hook == searchHook &&
                    run.Result.Trim().Equals("false", StringComparison.OrdinalIgnoreCase));
            }
            else if (csv is not null)
            {
                // The snapshot is taken only for company forms, before the import scripts alter
                // the values, so the registry changes can be found by comparison afterwards.
                Dictionary<string, string>? companyRegistryBefore =
                    SourceSetupForms.IsCompany(lease.Plan.Form)
                        ? new Dictionary<string, string>(context.Values, StringComparer.OrdinalIgnoreCase)
                        : null;
                await FormLifecyclePlan.RunAsync(
                    importScripts,
                    "fonget_ceidg",
                    context,
                    runs,
                    csv,
                    definition.Prefix);
                if (companyRegistryBefore is not null)
                    SourceSetupForms.RememberCompanyRegistryChanges(
                        lease.Plan.Form,
                        context,
                        companyRegistryBefore);
            }
            // These checks come after the scripts so they see any values the scripts changed; each
            // one throws on failure.
            lease.Plan.ValidateFields(context);
            RequireCompletedNativeDatabase(context);
            RequireRelatedChildValues(lease.Parent, context);
            RequireUnchangedRelatedParent(relatedContext, parentLease?.Context);
            FormSessions.ValidateState(context);
            return true;
        }

        bool verified = await _access.WithDatabaseAsync(
            null,
            false,
            (c, tx, info, token) => VerifyFieldsAsync(c, tx, info, token, csv),
            cancellation);
        // Both parts are needed: verification must complete and no search hook may have vetoed.
        return verified && !veto;
    }
}
