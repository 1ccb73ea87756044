using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

internal sealed record SourceListLoader(string Module, string Field, string Table, string Key, XElement FieldSource, XElement OptionSource, IReadOnlyList<NavigationCondition> Conditions) {
    internal static bool IsField(LegacyFormLayoutField field) => field.Editor == "select" && !string.IsNullOrWhiteSpace(field.Attributes.GetValueOrDefault("listloader")) && string.IsNullOrEmpty(field.Attributes.GetValueOrDefault("btncode"));
    /// <summary>
    /// Builds a picker for a select field whose listloader names either "list" or "module.list";
    /// any ambiguity raises Unavailable.
    /// </summary>
    internal static SourceFieldPicker.Definition Read(XElement table, LegacyFormLayout layout, LegacyFormLayoutField field, Func<string, XDocument> config) {
        string[] parts = field.Attributes.GetValueOrDefault("listloader", "").Trim().Split('.');
        if (field.Editor != "select" || parts.Length is < 1 or > 2 || !ModuleName(parts[^1]) || parts.Length == 2 && !ModuleName(parts[0])) {
            throw Unavailable();
        }
        string module = parts.Length == 2 ? parts[0] : layout.Module, name = parts[^1];
        XElement physicalField = FormCatalog.PhysicalFields(table).SingleOrDefault(node => (string?)node.Attribute("name") == field.Name) ?? throw Unavailable();
        // Exactly one option with a table attribute must exist; none or several is rejected.
        XElement option = physicalField.Elements("option").Where(option => option.Attribute("table") is not null).Take(2).ToArray() is [var only] ? only : throw Unavailable();
        string targetTable = (string?)option.Attribute("table") ?? "";
        if (!FormCatalog.ValidIdentifier(targetTable)) {
            throw Unavailable();
        }
        // The key column defaults to "id" when idas is absent.
        string key = (string?)option.Attribute("idas") ?? "id";
        if (!FormCatalog.ValidIdentifier(key)) {
            throw Unavailable();
        }
        // A list may match by caption or name, and exactly one match is allowed across both.
        XElement[] lists = config(module).Descendants("lists_tables").Elements("list").Where(list => (string?)list.Attribute("caption") == name || (string?)list.Attribute("name") == name).Take(2).ToArray();
        XElement list = lists is [var value] ? value : throw Unavailable();
        // Works on a copy so the added key fields never alter the configuration document.
        var selected = new XElement(list);
        XElement[] tabs = selected.Elements("tab").ToArray();
        if (tabs.Length == 0) {
            // A list without tabs is treated as a single tab.
            tabs = [selected];
        }
        if (tabs.Length > 32) {
            throw Unavailable();
        }
        foreach (XElement tab in tabs) {
            // A key field is added only for a tab with one query on the target table, no inline
            // query text, and no field already qualifying to table.key, so the key is always
            // fetched.
            if (tab.Elements("query").Take(2).ToArray() is [var query] && (string?)query.Attribute("table") == targetTable && !tab.Elements("field").Any(node => SourceQueryIdentity.Qualify((string?)node.Attribute("name") ?? "", targetTable) == targetTable + "." + key) && string.IsNullOrWhiteSpace((string?)query.Attribute("query"))) {
                tab.Add(new XElement("field", new XAttribute("name", targetTable + "." + key), new XAttribute("type", "bigint")));
            }
        }
        // The identity hashes the table XML, module and original list, so a change to any of them
        // gives a new value.
        string identity = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(table.ToString(SaveOptions.DisableFormatting) + "\n" + module + "\n" + list.ToString(SaveOptions.DisableFormatting))));
        return new(field.Attributes.GetValueOrDefault("caption", "Wybierz rekord"), identity, selected, tabs) { Loader = new(module, field.Name, targetTable, key, physicalField, option, SourceFieldPicker.Conditions(list)) };
    }
    internal int KeyIndex(SourceFieldPicker.Query query, IReadOnlyList<SourceFieldPicker.Column> columns) {
        // The query must target the bound table and key, and exactly one real, non-display,
        // non-SQL column must hold the key.
        if (query.Table != Table || SourceQueryIdentity.Qualify(query.ImportIdField, Table) != Table + "." + Key || columns.Select((column, index) => (column, index)).Where(entry => entry.column.Table == Table && entry.column.Name == Key && !entry.column.DisplayOnly && entry.column.Source.Attribute("sql") is null).Take(2).ToArray() is not [var value]) {
            throw Unavailable();
        }
        return value.index;
    }
    private static bool ModuleName(string value) => value.Length is > 0 and <= 64 && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
    internal static ApiException Unavailable() => new(422, "field_listloader", "Nie można powiązać listloader z jednoznaczną listą i kluczem pola XML.");
}
