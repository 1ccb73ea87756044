/*
 * Returns the value behind an "explorator" action on a form record: either the action's path
 * itself or the record's value for the field that path names. Access is checked first: program
 * licence, form scope, source view context and, for related forms, the parent record and child
 * relation. Then the record is read and the layout is resolved against the record's values. Any
 * step that finds the target missing or hidden throws SourceDirectoryPreview.Unavailable.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    public async Task<string?> ReadFormFieldValueAsync(
        DbConnection connection,
        DbTransaction? transaction,
        FormSessions.Lease lease,
        LicenseStatus? license,
        string module,
        string key,
        string id,
        FormSessionScope scope,
        string sourceIdentity,
        Func<string, bool> hasVisibilityOverride,
        ConnectionInfo info,
        CancellationToken ct,
        FormSessions.Lease? parentLease = null)
    {
        var form = lease.Plan.Form;
        RequireProgramAccess(form, license);
        await _database.RequireFormScopeAsync(
            connection, transaction, info, module, key,
            id, scope, ct);
        await RequireSourceViewContextAsync(
            lease.Context, form,
            connection, transaction, info, ct, false);
        // The parent scope's values are passed on to the child-row check below.
        var parentScope = await PrepareRelatedParentAsync(
            lease.Parent,
            parentLease,
            form,
            id,
            connection,
            transaction,
            info,
            license,
            ct,
            false,
            false);
        var related = lease.Parent;
        // A parent without an edit target must list this record in one of its show tables. The
        // table is the one whose SourceIdentity matches the parent's, and SingleOrDefault throws
        // if more than one matches.
        if (related is not null && related.EditTarget is null)
        {
            var relatedLayout = new LegacyFormLayoutCatalog(_catalog)
                .Get(related.Scope.Module, related.Scope.FormKey);
            var show = relatedLayout.ShowTables.SingleOrDefault(
                table => table.SourceIdentity == related.SourceIdentity)
                ?? throw SourceDirectoryPreview.Unavailable();
            await RequireChildRowAsync(
                show,
                related.Scope.RecordId!,
                id,
                parentScope.Values
                .ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value),
                connection,
                transaction,
                info,
                ct,
                related.RelationId);
        }
        var row = await ReadRecord(
            connection,
            transaction,
            info.Database,
            form.Table,
            id,
            false,
            ct,
            PhysicalKeyName(lease.Context));
        // A missing record is reported as unavailable, the same as a hidden one.
        if (row is null) throw SourceDirectoryPreview.Unavailable();
        var layout = LegacyFormLayoutCatalog.Parse(
            _catalog.ReadFormConfig(form),
            module,
            form.Table,
            form.Variant);
        // The record's values go into the permission context, with nulls turned into empty
        // strings, so layout conditions are resolved against this row.
        var permission = await _database.GetNavigationPermissionContextAsync(
                connection, transaction, info, ct,
                LegacyFormLayoutService.RequiredConditions(layout),
                form.Table)
            with
            {
                FieldValues = row.ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value ?? "")
            };
        var resolved = LegacyFormLayoutService.ResolveContext(
            layout, license, permission);
        // Only a visible explorator action with this identity qualifies. A second match makes
        // SingleOrDefault throw.
        var action = resolved.Actions.SingleOrDefault(item =>
            item.SourceIdentity == sourceIdentity
            && item.Kind == "explorator"
            && !item.Hidden);
        // && binds tighter than ||, so any one of three things rejects the action: its section is
        // hidden, a page with its page identity is hidden, or a visibility override exists for its
        // named page. Only the presence of an override is checked, not its value.
        if (action is null
            || resolved.Sections.Any(section =>
                section.SourceIdentity == action.SectionIdentity
                && section.Hidden
                || section.Pages.Any(page =>
                    page.SourceIdentity == action.PageIdentity
                    && (page.Hidden || section.Hidden)))
            || action.PageName is { } pageName
            && (hasVisibilityOverride(
                    "field:$page:" + pageName + ":TabVisible")
                || hasVisibilityOverride(
                    "field:$page:" + pageName + ":Visible")))
        {
            throw SourceDirectoryPreview.Unavailable();
        }
        if (!action.Supported)
        {
            throw SourceDirectoryPreview.InvalidDefinition(
                action.CommandDiagnostic);
        }
        // A missing "path" attribute gives an empty path.
        var path = action.Attributes.GetValueOrDefault("path", "");
        var field = SourceDirectoryPreview.Field(path);
        // If the path names no field, the path string itself is the result.
        if (field is null) return path;
        // A named field must also be a visible resolved field with no Visible override; otherwise
        // it is unavailable.
        if (!resolved.Fields.Any(item => item.Name == field && !item.Hidden)
            || hasVisibilityOverride("field:" + field + ":Visible"))
        {
            throw SourceDirectoryPreview.Unavailable();
        }
        // A null or absent field value is returned as an empty string.
        return row.GetValueOrDefault(field) ?? "";
    }
}
