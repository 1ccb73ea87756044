/*
 * Turns a planner XML element into a showtable definition over dk_planner joined through
 * dk_planner_pr, chooses which form opens for a child table, and adds display labels to planner
 * snapshots. ShowTable returns null for any invalid input instead of throwing. The built query
 * must also be accepted by SourceJoinedRelation.TryLink. Target tries a popup module first, then
 * the embedded planner, then the catalog's resolvers. Present fills status names and formatted
 * timestamps for planner rows only.
 */
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>Nested planner and selection-window helpers retain their Delphi semantics without executing Pascal as text.</summary>
public static class SourcePlanner
{
    public static XElement? ShowTable(XElement source, string parent, string variant = "default")
    {
        if ((string?)source.Attribute("type") != "planner" || !FormCatalog.ValidIdentifier(parent)) return null;
        if (!Regex.IsMatch(variant, @"\A[A-Za-z0-9_:-]{1,100}\z")) return null;
        string caption = (string?)source.Attribute("name") ?? "";
        // NumberStyles.None admits digits only, so a sign or whitespace in folder rejects the
        // element; unknown attributes are allowed only when their names start with "if".
        if (!FormCatalog.ValidIdentifier(caption) || !int.TryParse((string?)source.Attribute("folder") ?? "0", NumberStyles.None, CultureInfo.InvariantCulture, out int folder) || folder < 0
            || source.Attributes().Any(a => a.Name.LocalName is not ("name" or "type" or "show" or "folder" or "target" or "default" or "caption" or "visible" or "maintask" or "queryadd" or "cid" or "vertical_target")
                && !a.Name.LocalName.StartsWith("if", StringComparison.Ordinal))) return null;
        string mainTask = (string?)source.Attribute("maintask") ?? "true";
        if (mainTask is not ("true" or "false")) return null;
        // The #id# placeholder becomes :id:, and the text must start with AND or OR because it is
        // appended straight after the where clause, for example " and status=0".
        string queryAdd = ((string?)source.Attribute("queryadd") ?? "").Replace("#id#", ":id:", StringComparison.OrdinalIgnoreCase).Trim();
        if (queryAdd.Length > 0 && !Regex.IsMatch(queryAdd, @"\A(?:AND|OR)\b", RegexOptions.IgnoreCase)) return null;
        // Parent "orders" gives scope "orders#" for the default variant and "orders#x" for variant
        // "x"; the where clause also matches link rows stored under the bare parent name.
        string scope = parent + "#" + (variant == "default" ? "" : variant);
        string where = "((dk_planner_pr.tabela='" + scope.Replace("'", "''", StringComparison.Ordinal) + "' OR dk_planner_pr.tabela='" + parent + "') AND dk_planner_pr.folder=" + folder.ToString(CultureInfo.InvariantCulture) + " AND dk_planner_pr.idr=:id:)" + (queryAdd.Length == 0 ? "" : " " + queryAdd);
        // New tasks get zadanie_glowne appended to the given defaults, and onadd writes a link row
        // tying the new planner id (%lastid%) to the current record (%selfid%), scope and folder.
        Dictionary<string, string> query = new() { ["table"] = "dk_planner", ["leftjoin"] = "dk_planner_pr#dk_planner.id=dk_planner_pr.idz", ["where"] = where, ["default"] = (string?)source.Attribute("default") + ";zadanie_glowne=" + (mainTask == "true" ? "1" : "0") + ";", ["buttons"] = "add;edit;print", ["onadd"] = "#wdb:add_record(*dk_planner_pr*,*idr:int=%selfid%;tabela=" + scope + ";folder:int=" + folder.ToString(CultureInfo.InvariantCulture) + ";idz:int=%lastid%*)" };
        if (SourceJoinedRelation.TryLink(parent, query) is null) return null;
        // Planner-only attributes are dropped while the rest are copied; the caption also becomes
        // biglabel, which defaults to "Lista zadań".
        return new XElement("showtable", source.Attributes().Where(a => a.Name.LocalName is not ("type" or "default" or "maintask" or "queryadd" or "folder")),
            new XAttribute("biglabel", (string?)source.Attribute("caption") ?? "Lista zadań"), new XElement("query", query.Select(pair => new XAttribute(pair.Key, pair.Value))),
            PlannerField("tytul", "Tytuł", "varchar"), PlannerField("postep", "Postęp", "progress"), PlannerField("add_time", "Data dodania", "datetime"), PlannerField("termin_koniec", "Termin zadania", "datetime"),
            PlannerField("status", "Status", "int", "select"));
    }

    public static XmlForm? Target(FormCatalog catalog, LegacyFormShowTable source, string module, string variant, Func<XmlForm, bool> allowed, string? targetTable = null)
        => Target(catalog, source, module, variant, allowed, targetTable, false);

    internal static XmlForm? Target(FormCatalog catalog, LegacyFormShowTable source, string module, string variant, Func<XmlForm, bool> allowed, string? targetTable, bool preview, LicenseStatus? rememberedLicense = null)
    {
        string table = targetTable ?? source.ParentLink.ChildTable;
        // When a popup module is set, a missing or disallowed form yields null with no fallback to
        // the other lookups.
        if (source.Attributes.TryGetValue("_g5_popup_module", out string? popupModule))
        {
            try
            {
                XmlForm form = catalog.Get(popupModule, table + ":" + variant);
                if (allowed(form)) return form;
            }
            catch (ApiException)
            {
                return null;
            }
            return null;
        }
        if (source.EmbeddedPlanner && table == "dk_planner")
        {
            // Several matching forms count as ambiguous and give null; none at all falls back to
            // the fixed planner module.
            XmlForm[] targets = catalog.ForModule(module).Where(form => form.Table == "dk_planner" && form.Variant == variant && allowed(form)).ToArray();
            if (targets.Length == 0)
            {
                try
                {
                    XmlForm form = catalog.Get("02_zaplanowane_zadania", "dk_planner:" + variant);
                    return allowed(form) ? form : null;
                }
                catch (ApiException) { return null; }
            }
            return targets.Length == 1 ? targets[0] : null;
        }
        // A remembered license selects the interactive editor resolver; otherwise the table form
        // resolver is used.
        if (!preview) return rememberedLicense is null ? catalog.ResolveTableForm(table, variant, module, allowed, true) : catalog.ResolveInteractiveEditor(table, variant, module, rememberedLicense, allowed);
        return catalog.ResolvePreviewEditor(table, variant, module, allowed);
    }

    internal static LegacyChildSnapshot Present(LegacyChildSnapshot snapshot, LegacyFormShowTable source)
    {
        if (!source.EmbeddedPlanner) return snapshot;
        // Existing display values are copied and only status is replaced, so labels for other
        // fields survive.
        Dictionary<string, IReadOnlyDictionary<string, string>> displayValues = new(snapshot.DisplayValues, StringComparer.OrdinalIgnoreCase)
        {
            ["status"] = new Dictionary<string, string> { ["0"] = "Zaplanowane", ["1"] = "Zrealizowane", ["2"] = "Anulowane", ["3"] = "W realizacji" }
        };
        foreach (string fieldName in new[] { "add_time", "termin_koniec" })
        {
            int index = snapshot.Data.Columns.ToList().IndexOf(fieldName);
            if (index < 0) continue;
            Dictionary<string, string> labels = new();
            foreach (IReadOnlyList<object?> row in snapshot.Data.Rows)
            {
                string raw = Convert.ToString(row[index], CultureInfo.InvariantCulture) ?? "";
                // The upper bound is the largest second DateTimeOffset.FromUnixTimeSeconds
                // accepts; zero gets an empty label, and non-numeric values get no label.
                if (long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) && value is >= 0 and <= 253_402_300_799)
                    labels[raw] = value == 0 ? "" : DateTimeOffset.FromUnixTimeSeconds(value).LocalDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            }
            displayValues[fieldName] = labels;
        }
        return snapshot with { DisplayValues = displayValues };
    }

    /// <summary>
    /// The editor type falls back to the data type when none is given.
    /// </summary>
    internal static XElement PlannerField(string field, string caption, string type, string? editor = null)
        => new("field", new XAttribute("name", field), new XAttribute("caption", caption), new XAttribute("type", type), new XAttribute("mtype", editor ?? type));
}
