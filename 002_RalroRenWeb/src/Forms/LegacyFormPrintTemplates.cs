/*
 * Turns the print elements under an XML form table into menu entries, then filters them and picks
 * one per request. Read parses each element with the if-attributes inherited from its ancestors
 * and marks every entry unavailable. Resolve keeps the entries whose conditions pass the licence
 * and permission check, marks them available and leaves at most one default. Select picks from a
 * layout's list by id or by default, and raises ApiException when nothing fits.
 */
namespace RalroRen.Web.Forms;

using System.Text.Json.Serialization;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;

/// <summary>One source-order element in an XML form print-template menu.</summary>
public sealed record LegacyFormPrintTemplate(string Id, string Caption, bool IsDefault,
    bool Available, string? UnavailableReason, string? Cid)
{
    /// <summary>
    /// Kept out of JSON; Read converts backslashes so the path always uses forward slashes.
    /// </summary>
    [JsonIgnore]
    public string File { get; init; } = "";

    /// <summary>
    /// Written only when true, since false is the default value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsPdf => File.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public IReadOnlyList<NavigationCondition> Conditions { get; init; } = [];
}

/// <summary>Reads the print-template menu declared directly beneath an XML form table.</summary>
public static class LegacyFormPrintTemplates
{
    /// <summary>Reads the print declarations of a table together with their inherited conditions.</summary>
    public static IReadOnlyList<LegacyFormPrintTemplate> Read(XElement table, string module)
    {
        // Taking 101 lets the count check detect an oversized menu without enumerating every
        // element.
        var declarations = table.Elements("print").Take(101).ToArray();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        if (declarations.Length > 100)
        {
            throw new ApiException(StatusCodes.Status422UnprocessableEntity,
                "print_menu_limit", "Zbyt wiele szablonów wydruku w XML.");
        }
        return declarations.Select(node =>
        {
            var id = (string?)node.Attribute("name") ?? "";
            // Names must be 1 to 100 characters and unique under ordinal comparison; the shared
            // set makes a repeated name fail at its second occurrence when ToArray runs the
            // projection.
            if (id.Length is 0 or > 100 || !ids.Add(id))
            {
                throw new ApiException(StatusCodes.Status422UnprocessableEntity,
                    "print_menu_identity", "Szablony wydruku wymagają jednoznacznych nazw w XML.");
            }
            // Reverse puts the outermost element first, so an ifModule on the table precedes an
            // ifRight on the print element itself.
            var conditions = node.AncestorsAndSelf().Reverse()
                .SelectMany(element => element.Attributes())
                .Where(attribute => attribute.Name.LocalName.StartsWith("if", StringComparison.Ordinal))
                .Select(attribute => new NavigationCondition(attribute.Name.LocalName, attribute.Value))
                .ToArray();
            // Caption falls back to the id; default is set only by a case-insensitive "true".
            return new LegacyFormPrintTemplate(id, (string?)node.Attribute("caption") ?? id,
                string.Equals((string?)node.Attribute("default"), "true", StringComparison.OrdinalIgnoreCase),
                false, null, (string?)node.Attribute("cid"))
            {
                File = ((string?)node.Attribute("file") ?? "").Replace('\\', '/'),
                Conditions = conditions
            };
        }).ToArray();
    }

    /// <summary>Applies navigation licence/permission filters while retaining the last default declaration.</summary>
    public static IReadOnlyList<LegacyFormPrintTemplate> Resolve(LegacyFormLayout layout,
        LicenseStatus license, NavigationPermissionContext permissions)
    {
        var visible = layout.PrintTemplates.Where(template =>
            NavigationConditions.Rejection(template.Conditions, license, permissions) is null).ToArray();
        // When several visible entries claim default, the last one wins; with none, the first
        // visible one does; with no visible entries, nothing is default.
        var selected = visible.LastOrDefault(template => template.IsDefault) ?? visible.FirstOrDefault();
        return visible.Select(template => template with
        {
            IsDefault = template.Id == selected?.Id, Available = true, UnavailableReason = null
        }).ToArray();
    }

    /// <summary>Selects an exact menu command; a missing identifier uses the default declaration.</summary>
    public static LegacyFormPrintTemplate? Select(LegacyFormLayout layout, string? id)
    {
        // Null only when there are no templates, no id was requested and templates are optional.
        if (layout.PrintTemplates.Count is 0 && id is null && !layout.PrintTemplatesRequired)
        {
            return null;
        }
        // SingleOrDefault throws rather than returning null when more than one entry matches.
        var selected = id is null
            ? layout.PrintTemplates.SingleOrDefault(template => template.IsDefault)
            : layout.PrintTemplates.SingleOrDefault(template => template.Id == id);
        if (selected is null)
        {
            throw new ApiException(StatusCodes.Status403Forbidden,
                "print_template_denied", "Ten szablon nie jest dostępny w bieżącym formularzu lub licencji.");
        }
        if (!selected.Available)
        {
            throw new ApiException(StatusCodes.Status422UnprocessableEntity,
                "print_template_unavailable", selected.UnavailableReason ?? "Szablon jest niedostępny.");
        }
        return selected;
    }
}
