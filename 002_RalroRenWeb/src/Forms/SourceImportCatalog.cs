/*
 * Discovers import definitions in the "imports" folder under the configured merged modules path
 * and turns each into a SourceImportDefinition that describes its table, file filter, script and
 * readiness status. Read collects the XML and .bml files, parses each one and keeps only those
 * whose root element is named export. Each kept definition gets a status from its condition
 * attributes, its table and its template script, plus a fingerprint and its if-conditions. A file
 * that cannot be read becomes a source-error entry instead of stopping the scan, and the result is
 * sorted by caption, then id.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

public sealed record SourceImportDefinition(
    string Id, string Caption, string Table, string Extension, string Filter,
    string XmlFile, string? Script, string Status, string Detail)
{
    /// <summary>
    /// Upper-case hex SHA-256 of the root element serialized without formatting, so any change to
    /// the definition's XML changes it; error entries keep it empty.
    /// </summary>
    public string Fingerprint { get; init; } = "";
    /// <summary>
    /// Holds the root's attributes whose names start with "if"; kept out of JSON output.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<NavigationCondition> Conditions { get; init; } = Array.Empty<NavigationCondition>();
}

public static class SourceImportCatalog
{
    public static IReadOnlyList<SourceImportDefinition> Read(IConfiguration configuration)
    {
        ModuleSourcePaths.Configure(configuration);
        string? root = configuration["MergedModulesPath"];
        // A missing setting or a missing imports folder yields an empty list, not an error.
        if (string.IsNullOrWhiteSpace(root)) return Array.Empty<SourceImportDefinition>();
        string imports = Path.GetFullPath(Path.Combine(root, "imports"));
        if (!Directory.Exists(imports)) return Array.Empty<SourceImportDefinition>();
        var list = new List<SourceImportDefinition>();
        string[] files = ModuleFiles.EnumerateXml(imports)
            .Concat(Directory.EnumerateFiles(imports, "*.bml"))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray();
        foreach (var file in files)
        {
            // The id is the bare file name with its extension, so a.xml and a.bml are separate
            // entries.
            string xmlFile = "modules/imports/" + Path.GetFileName(file);
            string id = Path.GetFileName(file);
            try
            {
                // For orders.xml with orders.mtl beside it, the reparse check below runs on
                // orders.mtl; for a .bml file, or an XML file without an .mtl, it runs on the file
                // itself.
                string selected = Path.GetExtension(file).Equals(".xml", StringComparison.OrdinalIgnoreCase)
                                  && File.Exists(Path.ChangeExtension(file, ".mtl"))
                    ? Path.ChangeExtension(file, ".mtl") : file;
                // A symbolic link or junction raises IOException, which the catch below turns into
                // a source-error entry.
                if ((File.GetAttributes(selected) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Dowiązania nie są źródłem importerów.");
                XElement? root2;
                if (Path.GetExtension(file).Equals(".bml", StringComparison.OrdinalIgnoreCase))
                {
                    // The .bml file is capped at 2097152 bytes when read and 2097152 characters
                    // when parsed, and DTDs are prohibited; exceeding a limit or a DTD raises
                    // XmlException.
                    using var buffer = new MemoryStream(ModuleFiles.ReadBytes(file, 2097152));
                    using var reader = XmlReader.Create(buffer,
                        new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null!, MaxCharactersInDocument = 2097152 });
                    root2 = XDocument.Load(reader).Root;
                    // This path does no include handling, so a .bml that uses include is reported
                    // as an error.
                    if (root2 is not null && root2.Descendants("include").Any())
                        throw new IOException("BML include wymaga źródła XML.");
                }
                else root2 = ModuleFiles.ReadXml(file).Root;

                // A file whose root is missing or not named export is skipped without any entry.
                if (root2?.Name.LocalName != "export") continue;
                string caption = (string?)root2.Attribute("caption") ?? id;
                string table = (string?)root2.Element("table")?.Attribute("name") ?? "";
                var filename = root2.Element("filename");
                var template = root2.Element("template");
                string? template2 = (string?)template?.Attribute("src");
                // Later checks overwrite earlier ones. Example: a definition with an if attribute,
                // a valid table and an existing .pas ends as condition-review-required; the same
                // definition without a table element ends as source-error.
                string status = "execution-adapter-required";
                string detail = "Importer wymaga adaptera wykonania frun (plik, transakcja i zapis dokumentu). Odkrycie definicji nie wykonuje importu.";
                bool havePos = root2.Attributes().Any(a => a.Name.LocalName is "if" or "query" or "hidden");
                if (havePos)
                {
                    status = "condition-review-required";
                    detail = "Definicja ma warunek widoczności; wymaga oceny w kontekście bieżącej bazy.";
                }
                if (!FormCatalog.ValidIdentifier(table))
                {
                    status = "source-error";
                    detail = "Brak poprawnej tabeli w elemencie table.";
                }
                else if (string.IsNullOrWhiteSpace(template2)
                         || Path.GetFileName(template2) != template2 || template2.IndexOfAny(['/', '\\', ':']) >= 0
                         || !Path.GetExtension(template2).Equals(".pas", StringComparison.OrdinalIgnoreCase))
                {
                    status = "source-error";
                    detail = "Brak poprawnego template src wskazującego lokalny plik PAS.";
                }
                else if (!ModuleFiles.Exists(Path.Combine(imports, template2)))
                {
                    status = "source-missing";
                    detail = "Brak skryptu: modules/imports/" + template2;
                }

                list.Add(new SourceImportDefinition(
                    id, caption, table, (string?)filename?.Attribute("ext") ?? "",
                    (string?)filename?.Attribute("filter") ?? "", xmlFile, template2, status, detail)
                { Fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                        root2.ToString(SaveOptions.DisableFormatting)))), Conditions = root2.Attributes()
                    .Where(a => a.Name.LocalName.StartsWith("if", StringComparison.Ordinal))
                    .Select(a => new NavigationCondition(a.Name.LocalName, a.Value)).ToArray() });
            }
            catch (Exception exception) when (exception is XmlException or IOException or UnauthorizedAccessException
                or InvalidDataException)
            {
                list.Add(new SourceImportDefinition(
                    id, id, "", "", "", xmlFile, null, "source-error",
                    "Nie można odczytać definicji XML. Sprawdź plik " + xmlFile + " i jego include."));
            }
        }

        // Captions are compared with the current culture, so the order can differ between server
        // cultures; equal captions fall back to ordinal id order.
        return list.OrderBy(r => r.Caption, StringComparer.CurrentCultureIgnoreCase).ThenBy(r => r.Id, StringComparer.Ordinal).ToArray();
    }
}
