/*
 * Turns a static legacy form layout into one resolved for the current user. GetAsync takes a
 * prepared layout or a catalog entry. It collects the layout's "if…" conditions through
 * RequiredConditions and requests a permission context for them and the layout table, along with
 * the license status. It then passes everything to ResolveContext, which sets the Hidden and
 * support flags on sections, pages, panels, fields, show tables, actions, print templates and
 * buttons. A condition this code cannot evaluate hides its element rather than being ignored.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

/// <summary>
/// Holds no per-request state; the three dependencies are read only by GetAsync, while the
/// resolving helpers are static and take the layout, license and context as arguments.
/// </summary>
public sealed class LegacyFormLayoutService
{
    private LegacyFormLayoutCatalog catalog;
    private DatabaseSession database;
    private LicenseService licenses;

    public LegacyFormLayoutService(LegacyFormLayoutCatalog catalog, DatabaseSession database, LicenseService licenses)
    {
        this.catalog = catalog;
        this.database = database;
        this.licenses = licenses;
    }

    /// <summary>
    /// Keeps only conditions whose attribute begins with lowercase "if" (the comparison is ordinal,
    /// so "If" is excluded). Print template conditions are appended after that filter and so are
    /// never filtered. A null vertical list or options button contributes nothing.
    /// </summary>
    internal static IReadOnlyList<NavigationCondition> RequiredConditions(LegacyFormLayout layout) => [.. layout.Sections.SelectMany(s => s.Conditions.Concat(s.Pages.SelectMany(p => p.Conditions)))
        .Concat(layout.Vertical?.Sections.SelectMany(s => s.Conditions.Concat(s.Pages.SelectMany(p => p.Conditions))) ?? [])
        .Concat(layout.Panels.SelectMany(p => p.Conditions))
        .Concat(layout.Fields.SelectMany(f => f.Conditions))
        .Concat(layout.ShowTables.SelectMany(t => t.Conditions))
        .Concat(layout.Actions.SelectMany(a => a.Conditions))
        .Concat(layout.StandardButtons.SelectMany(b => b.Conditions))
        .Concat(layout.OptionsButton?.Conditions ?? [])
        .Where(static c => c.Attribute.StartsWith("if", StringComparison.Ordinal))
        .Select(c => new NavigationCondition(c.Attribute, c.Value))
        .Concat(layout.PrintTemplates.SelectMany(t => t.Conditions))
        .Distinct()];

    /// <summary>
    /// preparedLayout lets a caller that already holds the layout skip the catalog lookup; the
    /// license and permission context are still fetched on every call.
    /// </summary>
    public async Task<LegacyFormLayout> GetAsync(string module, string key, CancellationToken ct, LegacyFormLayout? preparedLayout = null)
    {
        using var timing = OperationTrace.Measure("form.resolve-layout");
        var layout = preparedLayout ?? catalog.Get(module, key);
        var license = await licenses.StatusAsync(ct, false);
        // The permission context is requested for exactly the conditions collected from this
        // layout plus its table, which is what ResolveContext later evaluates against.
        var permissions = await database.GetNavigationPermissionContextAsync(ct, RequiredConditions(layout), layout.Table);
        return Resolve(layout, license, permissions);
    }

    internal LegacyFormLayout Resolve(LegacyFormLayout layout, LicenseStatus license, NavigationPermissionContext permissions) => ResolveContext(layout, license, permissions);

    /// <summary>
    /// A condition is known if NavigationConditions recognises it, or if it is a visible, show or
    /// forcevisible flag whose value parses as a boolean, such as "True" or "false". The parsed
    /// value is discarded here, and a value like visible=yes makes the condition unknown.
    /// </summary>
    private static bool Known(LegacyLayoutCondition condition) =>
        NavigationConditions.Known(new NavigationCondition(condition.Attribute, condition.Value))
        || condition.Attribute is "visible" or "show" or "forcevisible" && bool.TryParse(condition.Value, out _);

    /// <summary>
    /// Hides when the source already did, when any condition is unknown, or when
    /// NavigationConditions rejects the recognised ones under this license and context. Flags
    /// accepted only by the local Known check are left out of the rejection call.
    /// </summary>
    internal static bool IsHidden(bool sourceHidden, IReadOnlyList<LegacyLayoutCondition> conditions, LicenseStatus license, NavigationPermissionContext permissions) => sourceHidden
        || conditions.Any(condition => !Known(condition))
        || NavigationConditions.Rejection([.. conditions.Select(condition => new NavigationCondition(condition.Attribute, condition.Value)).Where(condition => NavigationConditions.Known(condition))], license, permissions) is not null;

    /// <summary>
    /// Points the context at the layout's own table and sets Editor when that table name contains
    /// dk_creator in any case, for example a table named DK_Creator_items.
    /// </summary>
    internal static NavigationPermissionContext LayoutPermissions(string table, NavigationPermissionContext permissions) =>
        permissions with { CurrentTable = table, Editor = table.Contains("dk_creator", StringComparison.OrdinalIgnoreCase) };

    /// <summary>
    /// Returns the SourceIdentity of each page, horizontal or vertical, whose own iftableexist or
    /// iftableexists condition, or one on its section, lists alternatives none of which is in
    /// existingTables. A section-level miss marks all its pages, a null result from
    /// TableAlternatives never counts as missing, and membership follows the comparer of
    /// existingTables.
    /// </summary>
    internal static HashSet<string> PagesWithMissingTables(LegacyFormLayout layout, IReadOnlySet<string> existingTables)
    {
        bool Missing(IEnumerable<LegacyLayoutCondition> conditions) => conditions.Any(condition => condition.Attribute is "iftableexist" or "iftableexists"
            && NavigationConditions.TableAlternatives(condition.Value) is { } alternatives && !alternatives.Any(existingTables.Contains));
        IEnumerable<LegacyFormPage> MissingPages(LegacyFormSection section) => Missing(section.Conditions) ? section.Pages : section.Pages.Where(page => Missing(page.Conditions));
        return [.. layout.Sections.Concat(layout.Vertical?.Sections ?? []).SelectMany(MissingPages).Select(page => page.SourceIdentity)];
    }

    internal static LegacyFormLayout ResolveContext(LegacyFormLayout layout, LicenseStatus license, NavigationPermissionContext permissions)
    {
        // Narrowed before any element is checked, so every local helper below sees the same
        // CurrentTable and Editor values.
        permissions = LayoutPermissions(layout.Table, permissions);
        bool Hidden(bool sourceHidden, IReadOnlyList<LegacyLayoutCondition> conditions) => IsHidden(sourceHidden, conditions, license, permissions);
        // A show table normally just gets its computed Hidden flag. The extra steps run only for a
        // hidden table, a logged-in user, a context that lists existing tables and a table with an
        // editor table name. They decide whether the absent editor table alone is hiding it, and
        // if so attach an UnavailableReason.
        LegacyFormShowTable ResolveTable(LegacyFormShowTable table)
        {
            var hidden = Hidden(table.Hidden, table.Conditions);
            if (!hidden || !permissions.LoggedIn || permissions.ExistingTables is not { } existing || LegacyChildActions.AsystentEditorTable(table) is not { } name)
                return table with { Hidden = hidden };
            // Missing means an iftableexist(s) test that has an alternative allowed by the program
            // and equal to the editor table name, or to mt_serials4 when placement is checked,
            // while none of its alternatives exists in the database, compared case-insensitively.
            bool Missing(LegacyLayoutCondition condition, bool placement) => condition.Attribute is "iftableexist" or "iftableexists"
                && NavigationConditions.TableAlternatives(condition.Value) is { } alternatives
                && alternatives.Any(candidate => NavigationConditions.TableAllowedByProgram(candidate, permissions)
                    && (candidate.Equals(name, StringComparison.OrdinalIgnoreCase) || placement && candidate.Equals("mt_serials4", StringComparison.OrdinalIgnoreCase)))
                && !alternatives.Any(candidate => existing.Contains(candidate, StringComparer.OrdinalIgnoreCase));
            // If nothing was missing, or the table stays hidden after dropping the missing
            // conditions, something else hides it and no message is attached.
            if (!table.Conditions.Any(condition => Missing(condition, false)) || Hidden(table.Hidden, [.. table.Conditions.Where(condition => !Missing(condition, false))]))
                return table with { Hidden = true };
            // The enclosing section and page, matched by identity across horizontal and vertical
            // sections, must also stay visible once their own missing-table conditions are
            // dropped; otherwise the table is hidden silently.
            foreach (var section in layout.Sections.Concat(layout.Vertical?.Sections ?? []))
            {
                var page = section.Pages.FirstOrDefault(page => page.SourceIdentity == table.PageIdentity);
                // Only a section holding the table's page, or the table's own section, is
                // examined.
                if (page is null && section.SourceIdentity != table.SectionIdentity) continue;
                if (Hidden(section.Hidden, [.. section.Conditions.Where(condition => !Missing(condition, true))]) || page is not null && Hidden(page.Hidden, [.. page.Conditions.Where(condition => !Missing(condition, true))]))
                    return table with { Hidden = true };
            }
            // Reached when the missing editor table is the only thing hiding the table, including
            // when no enclosing section matched; the table stays hidden but carries a message
            // naming that table.
            return table with { Hidden = true, UnavailableReason = $"Brak tabeli {name} w bieżącej bazie danych." };
        }
        LegacyFormPage ResolvePage(LegacyFormPage page) => page with { Hidden = Hidden(page.Hidden, page.Conditions) || page.Conditions.Any(condition => !Known(condition)) };

        // A null vertical layout stays null. Fields and actions also lose EditorSupported or
        // Supported when any condition is unknown, and print templates are resolved by
        // LegacyFormPrintTemplates with the narrowed context.
        var resolved = layout with
        {
            Vertical = layout.Vertical is { } vertical ? vertical with { Sections = [.. vertical.Sections.Select(section => section with { Hidden = Hidden(section.Hidden, section.Conditions) || section.Conditions.Any(condition => !Known(condition)), Pages = [.. section.Pages.Select(ResolvePage)] })] } : null,
            Sections = [.. layout.Sections.Select(section => section with { Hidden = Hidden(section.Hidden, section.Conditions), Pages = [.. section.Pages.Select(page => page with { Hidden = Hidden(page.Hidden, page.Conditions) })] })],
            Panels = [.. layout.Panels.Select(panel => panel with { Hidden = Hidden(panel.Hidden, panel.Conditions) })],
            Fields = [.. layout.Fields.Select(field => field with { Hidden = Hidden(field.Hidden, field.Conditions), EditorSupported = field.EditorSupported && field.Conditions.All(Known) })],
            ShowTables = [.. layout.ShowTables.Select(ResolveTable)],
            Actions = [.. layout.Actions.Select(action => action with { Hidden = Hidden(action.Hidden, action.Conditions), Supported = action.Supported && action.Conditions.All(Known) })],
            PrintTemplates = LegacyFormPrintTemplates.Resolve(layout, license, permissions)
        };
        var optionsButton = layout.OptionsButton;
        return resolved with
        {
            OptionsButton = optionsButton is null ? null : optionsButton with { Hidden = Hidden(optionsButton.Hidden, optionsButton.Conditions) || optionsButton.Conditions.Any(condition => !Known(condition)) },
            StandardButtons = [.. layout.StandardButtons.Select(button =>
            {
                // Apart from conditions, a UserStatus of 9 hides the save, delete and print
                // standard buttons.
                var hidden = Hidden(button.Hidden, button.Conditions)
                    || permissions.UserStatus == 9 && button.Name is "save" or "delete" or "print";
                return button with
                {
                    Hidden = hidden || button.Conditions.Any(condition => !Known(condition))
                };
            })]
        };
    }
}
