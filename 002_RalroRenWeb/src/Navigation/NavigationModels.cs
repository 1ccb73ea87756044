/*
 * Defines the request and result records for printing a navigation list, and builds lookup options
 * from one field element. Read copies the field under the output name, wraps it in a minimal
 * config document and hands that to LegacyFieldOptionsService.Parse.
 */
using System.Text.Json.Serialization;
using System.Xml.Linq;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Navigation;

/// <summary>
/// Any JSON property that matches no member makes deserialization fail instead of being ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record NavigationPrintRequest(
    string? TemplateId = null,
    IReadOnlyList<string>? SelectedIds = null,
    IReadOnlyList<string>? ExcludedIds = null,
    IReadOnlyList<string>? Columns = null,
    string? SortColumn = null,
    bool Descending = false,
    IReadOnlyDictionary<string, NavigationPanelValue>? Panels = null)
{
    public IReadOnlyList<SourceListRow>? SourceRows { get; init; }

    public IReadOnlyList<SourceListRow>? ExcludedSourceRows { get; init; }
}

public sealed record NavigationPrintResult(
    SourcePrintDocument PrintDocument,
    bool Cancelled,
    int Count,
    IReadOnlyList<PascalMessage> Messages);

public static class NavigationLookup
{
    public static LegacyFieldOptionsDefinition? Read(
        string  module,
        string  table,
        XElement field,
        string  output)
    {
        var type = field.Attribute("mtype")?.Value ?? "";

        // Only these four mtype values, and an output name that FormCatalog accepts, go on;
        // anything else, including a missing mtype, returns null.
        if ((type is not ("select" or "selectedit" or "usersname" or "username")) ||
            !FormCatalog.ValidIdentifier(output))
            return null;

        var copy = new XElement(field);
        copy.SetAttributeValue("name", output);

        // The copy turns "username" into "usersname", so both reach the parser as one type.
        if (type == "username") copy.SetAttributeValue("mtype", "usersname");

        // Nests the copy under config/tables/table with the given table name, so Parse can find it
        // by module and table.
        var legacy = new XDocument(
            new XElement("config",
                new XElement("tables",
                    new XElement("table",
                        new XAttribute("name", table),
                        copy))));

        return LegacyFieldOptionsService.Parse(
            legacy,
            module,
            table,
            "default",
            output);
    }
}
