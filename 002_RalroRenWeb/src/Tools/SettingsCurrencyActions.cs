/*
 * Builds the currency settings menu from the list_dk_waluty definition in the 00_system XML and
 * runs its context actions. Definition turns that list into a validated navigation item. MenuAsync
 * pairs the item with license status and marks which actions may run without a selection.
 * ExecuteAsync passes requests to the list action service.
 */
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Tools;

public sealed record SettingsCurrencyMenu(string Scope, string Caption, IReadOnlyList<NavigationContextAction> Actions);

public sealed class SettingsCurrencyActions
{
    FormCatalog forms; DatabaseSession database; LicenseService licenses; ModuleStartupRuntime startup; NavigationListActionService lists;

    public SettingsCurrencyActions(FormCatalog forms, DatabaseSession database, LicenseService licenses,
        ModuleStartupRuntime startup, NavigationListActionService lists)
    { this.forms = forms; this.database = database; this.licenses = licenses; this.startup = startup; this.lists = lists; }

    internal NavigationItem Definition()
    {
        var system = forms.ReadConfig("00_system");
        // Take(2) is enough to tell a single match from duplicates, and both zero and several
        // matches are rejected.
        var currentList = system.Descendants("list").Where(element => (string?)element.Attribute("caption") == "list_dk_waluty").Take(2).ToArray();
        if (currentList.Length != 1) throw new ApiException(422, "settings_currency_source", "Nie znaleziono jednoznacznej definicji list_dk_waluty w XML modułu 00_system.");
        var current = currentList[0];
        var item = XmlSourceLocations.Clone(current);
        var tableCaption = (string?)system.Descendants("table").FirstOrDefault(table => (string?)table.Attribute("name") == "dk_waluty")?.Attribute("caption");
        item.Name = "item";
        item.SetAttributeValue("name", "currencies");
        // The caption comes from the dk_waluty table, or "Waluty" when that table or its caption
        // is missing.
        item.SetAttributeValue("caption", tableCaption ?? "Waluty");
        var menu = new XElement("menu", new XAttribute("name", "settings_currencies"), new XAttribute("caption", tableCaption ?? "Waluty"), item);
        // Each ancestor is rebuilt with its attributes only and wraps the previous level, so the
        // cloned item gets a parent chain like the source's, without siblings.
        foreach (var ancestor in current.Ancestors())
        {
            var copy = new XElement(ancestor.Name, ancestor.Attributes(), menu);
            XmlSourceLocations.Copy(ancestor, copy);
            menu = copy;
        }
        var definition = NavigationCatalog.ReadCurrentItem("00_system", "settings_currencies", item);
        // Rejects a definition that points at another table, is unsupported or only navigates.
        if (definition.Table != "dk_waluty" || !definition.Supported || definition.NavigateOnly) throw new ApiException(422, "settings_currency_source", "Źródłowe menu walut nie wskazuje obsługiwanej listy dk_waluty.");
        return definition;
    }

    public async Task<SettingsCurrencyMenu> MenuAsync(CancellationToken ct = default)
    {
        var definition = Definition();
        var status = await licenses.StatusAsync(ct);
        var menu = await database.CurrencySettingsMenuAsync(definition, status, null, ct);
        return menu with { Actions = menu.Actions.Select(action =>
        {
            // Unsupported actions and actions with an empty handler are returned unchanged.
            if (!action.Supported || action.Handler.Length == 0) return action;
            // Selection becomes optional when a source reference entry resolves for the action; a
            // Pascal runtime error leaves the action as it was.
            try { return action with { SelectionOptional = SourceReferenceListEntry.Resolve(definition, action, startup) is not null }; }
            catch (Pascal.PascalRuntimeException) { return action; }
        }).ToArray() };
    }

    public async Task<NavigationContextResult> ExecuteAsync(string? scope, NavigationContextRequest request, CancellationToken ct = default)
    {
        var definition = Definition();
        var status = await licenses.StatusAsync(ct);
        // Awaited before dispatch, so an exception from the scoped menu query stops the action
        // from running.
        await database.CurrencySettingsMenuAsync(definition, status, scope, ct);
        // The method group is passed, so the list service can rebuild the definition itself.
        return await lists.SettingsContextAsync(Definition, request, ct);
    }
}
