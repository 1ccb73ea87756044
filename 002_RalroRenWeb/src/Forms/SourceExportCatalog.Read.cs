using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Modules;

namespace RalroRen.Web.Forms;

public static partial class SourceExportCatalog
{
    /// <summary>
    /// The export formats: the contact export plugin of the selected program, then one format per
    /// XML file in the "exports" folder of the merged modules root, in file-name order. A format
    /// file is &lt;export caption extension filter script multiselect if*...&gt; holding
    /// &lt;table name columns/&gt; entries ("*" for any table or every column; none means one
    /// "*" entry) and a &lt;template&gt; text with the {repeat_table}/{repeat_rows}/{repeat_fields}
    /// blocks the export writer fills. Its Id is "export:" and the file name; its fingerprint is
    /// the file's hash, so a changed file is noticed. A file that cannot be used stays listed with
    /// its Problem and is refused when run.
    /// </summary>
    internal static IReadOnlyList<SourceExportDefinition> Read(IConfiguration configuration)
    {
        var root = configuration["MergedModulesPath"] ?? "";
        var formats = new List<SourceExportDefinition>();
        if (SourceContactExport.Read(root, configuration["SelectedProgramId"]) is { } contact)
            formats.Add(contact);
        var directory = Path.Combine(root, "exports");
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(directory)) return formats;
        foreach (var path in ModuleFiles.EnumerateXml(directory))
            formats.Add(Format(directory, path));
        return formats;
    }

    private static SourceExportDefinition Format(string directory, string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        var file = "exports/" + Path.GetFileName(path);
        var fingerprint = PluginInstallationHooks.Fingerprint(path);
        SourceExportDefinition Broken(string problem) =>
            new("export:" + name, name, [], "", "", file, null!, fingerprint, problem) { Directory = directory };
        XElement? export;
        try
        {
            export = ModuleFiles.ReadXml(path).Root;
        }
        catch (Exception error) when (error is XmlException or IOException or InvalidDataException)
        {
            return Broken("Nie można odczytać definicji eksportu.");
        }
        if (export?.Name.LocalName != "export") return Broken("Plik nie zawiera elementu export.");
        var multiSelect = (string?)export.Attribute("multiselect") != "false";
        SourceExportTable[] tables = [.. export.Elements("table").Select(table => new SourceExportTable(
            (string?)table.Attribute("name") ?? "*", (string?)table.Attribute("columns") ?? "*", multiSelect))];
        var script = (string?)export.Attribute("script");
        var extension = ((string?)export.Attribute("extension") ?? "csv").Trim().TrimStart('.').ToLowerInvariant();
        var template = (string?)export.Element("template") ?? "";
        // A format is written from its template unless it is a workbook or runs its own script.
        var problem = string.IsNullOrWhiteSpace(script) || ModuleFiles.Exists(Path.Combine(directory, script))
            ? extension != "xlsx" && string.IsNullOrWhiteSpace(script) && template.Length == 0
                ? "Definicja eksportu nie ma szablonu."
                : null
            : "Brakuje skryptu eksportu " + script + ".";
        return new SourceExportDefinition("export:" + name, (string?)export.Attribute("caption") ?? name,
            tables.Length == 0 ? [new SourceExportTable("*", "*", multiSelect)] : tables, extension,
            (string?)export.Attribute("filter") ?? "", file, string.IsNullOrWhiteSpace(script) ? null! : script,
            fingerprint, problem!)
        {
            Conditions = SourceFieldPicker.Conditions(export),
            Template = template,
            Directory = directory
        };
    }
}
