/*
 * Reads one form template from an XML definition element. It finds the single child element with
 * the given name, then works out and checks the table, variant (idname) and relation identifiers.
 * It then collects up to 128 uniquely named fields, each with its attributes and options in
 * document order. Problems are raised through SourceGanttDefinition.Bad, and a missing optional
 * element yields null.
 */
using System.Collections.ObjectModel;
using System.Xml.Linq;
using RalroRen.Web.Forms;
namespace RalroRen.Web.Navigation;
/// <summary>Pole formularza odczytane z definicji XML: nazwa, atrybuty i opcje w kolejności zapisu.
/// </summary>
internal sealed record SourceGanttFormField(string Name, IReadOnlyDictionary<string, string> Attributes,
    IReadOnlyList<SourceGanttFormOption> Options);
/// <summary>Główny szablon albo opcjonalne podrzędne okno szczegółów. <c>ParentField</c>
/// pochodzi z atrybutu relation.</summary>
internal sealed record SourceGanttFormTemplate(string Table, string Variant, string? ParentField,
    IReadOnlyList<SourceGanttFormField> Fields)
{
    /// <summary>Brak atrybutu table oznacza szablon korzystający z tabeli zastępczej.</summary>
    internal bool Inline { get; init; }

    internal static SourceGanttFormTemplate? Read(XElement source, string name, string? fallback, bool optional)
    {
        XElement[] templates = [.. source.Elements(name)];
        // Being optional only excuses zero elements; two or more still throw on the next line.
        if (templates.Length == 0 && optional) return null;
        if (templates.Length != 1) throw SourceGanttDefinition.Bad("Wymagane jest jedno " + name + ".");
        XElement template = templates[0];
        // The table attribute takes precedence, and the fallback is used only when the attribute
        // is absent; if both are missing, the empty string fails the identifier check.
        string table = ((string?)template.Attribute("table") ?? fallback ?? "").Trim();
        if (!FormCatalog.ValidIdentifier(table)) throw SourceGanttDefinition.Bad(name + " wymaga poprawnej tabeli.");
        string idName = ((string?)template.Attribute("idname") ?? "").Trim();
        // A blank or whitespace-only idname becomes the variant "default".
        if (idName.Length == 0) idName = "default";
        if (!FormCatalog.ValidIdentifier(idName)) throw SourceGanttDefinition.Bad(name + " zawiera niepoprawne idname.");
        string? parentField = (string?)template.Attribute("relation");
        if (parentField is not null && !FormCatalog.ValidIdentifier(parentField))
            throw SourceGanttDefinition.Bad(name + " zawiera niepoprawne pole relation.");
        // Field names are compared case-insensitively, so "Start" and "start" count as duplicates.
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        List<SourceGanttFormField> fields = [];
        foreach (XElement field in template.Elements("field"))
        {
            string fieldName = (string?)field.Attribute("name") ?? "";
            // The count is checked before adding, so the 129th field throws.
            if (!FormCatalog.ValidIdentifier(fieldName) || !names.Add(fieldName) || fields.Count >= 128)
                throw SourceGanttDefinition.Bad(name + " wymaga do 128 różnych pól formularza.");
            fields.Add(new SourceGanttFormField(fieldName, Attributes(field),
                field.Elements("option").Select(option => new SourceGanttFormOption(Attributes(option), option.Value)).ToArray()));
        }
        // Inline depends only on whether the table attribute is missing, even when a fallback
        // supplied the table.
        return new SourceGanttFormTemplate(table, idName, parentField,
            fields.AsReadOnly()) { Inline = template.Attribute("table") is null };
    }
    internal static IReadOnlyDictionary<string, string> Attributes(XElement element)
        => new ReadOnlyDictionary<string, string>(element.Attributes()
            .ToDictionary(a => a.Name.LocalName, a => a.Value, StringComparer.OrdinalIgnoreCase));
}
