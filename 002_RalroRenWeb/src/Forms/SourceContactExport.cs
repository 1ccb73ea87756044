/*
 * Builds the contact export's definition from a plugin manifest XML and normalises the CSV file
 * name a user gives for that export. Read finds the manifest through
 * SourceExportCatalog.PluginManifest and takes the first form under the root's forms element. The
 * form's named controls become the fields, and the onclick of its first button becomes the submit
 * hook. Width and height are checked by Number. The result describes a single dk_firmy table in
 * csv format, with a .pas path beside the manifest and a fingerprint of the manifest file. Filters
 * maps filter keys to dk_firmy column names.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

public sealed record SourceContactExportOwner(string Id, string Caption);

public sealed record SourceContactExportForm(
    string Title,
    string Description,
    string Page,
    string Submit,
    int? Width,
    int? Height,
    bool Maximized,
    IReadOnlyList<SourceContactExportField> Fields);

internal static class SourceContactExport
{
    internal const string Id = "plugin:eksport_dane_kontaktowe";
    internal const string Table = "dk_firmy";

    /// <summary>
    /// Trims the name, then rejects it with a 422 if it is over 96 characters or holds a control
    /// character or any character from Path.GetInvalidFileNameChars. That list includes '/', so a
    /// path with a directory is refused. The length is checked before ".csv" is stripped, so the
    /// extension counts toward the 96. A trailing ".csv" in any case is removed and the name
    /// re-trimmed, and an empty result falls back to "dane_kontaktowe". For example, " Klienci.CSV
    /// " becomes "Klienci.csv".
    /// </summary>
    internal static string FileName(string? value)
    {
        var name = (value ?? "").Trim();
        if (name.Length > 96 || name.Any(ch =>
                char.IsControl(ch) || Path.GetInvalidFileNameChars().Contains(ch)))
            throw new ApiException(
                422, "export_file_name", "Podaj samą nazwę pliku, bez katalogu.");
        if (name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            name = name[..^4].TrimEnd();
        if (name.Length == 0) name = "dane_kontaktowe";
        return name + ".csv";
    }

    /// <summary>
    /// Keys are compared ordinally, so they are case-sensitive. Only "opiekun" is renamed, to the
    /// id_opiekun column; every other key is its own column name.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> Filters =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["opiekun"] = "id_opiekun",
            ["wojewodztwo"] = "wojewodztwo",
            ["nazwa"] = "nazwa",
            ["symbol"] = "symbol",
            ["branza"] = "branza",
            ["obroty_firmy"] = "obroty_firmy",
            ["rabat"] = "rabat",
            ["godziny_pracy"] = "godziny_pracy",
            ["forma_platnosci"] = "forma_platnosci",
            ["waluta_kod"] = "waluta_kod"
        };

    /// <summary>
    /// Reads the contact export plugin's manifest (the program's own plugin.xml first, as
    /// SourceExportCatalog.PluginManifest picks it): its first root/forms/form is the contact form,
    /// the named controls in it are the fields and its button's handler is the submit hook. Null
    /// when the manifest or the form is missing.
    /// </summary>
    internal static SourceExportDefinition? Read(string root, string? program)
    {
        // A blank root returns null before any manifest lookup or file access.
        if (string.IsNullOrWhiteSpace(root))
            return null;
        string manifest = SourceExportCatalog.PluginManifest(root, program ?? "", "eksport_dane_kontaktowe");
        string path = Path.Combine(root, manifest);
        if (!RalroRen.Web.Modules.ModuleFiles.Exists(path))
            return null;
        // Only the first form element is used. A manifest without a root element also leaves form
        // null.
        var export = new Export { form = XDocument.Load(path).Root?.Elements("forms").Elements("form").FirstOrDefault()! };
        if (export.form is null)
            return null;
        // Descendants reaches controls nested at any depth. Buttons, scripts, labels and controls
        // without a name are skipped. A missing caption or value becomes an empty string.
        var fields = export.form.Descendants()
            .Where(control => control.Name.LocalName is not ("button" or "script" or "label")
                && !string.IsNullOrEmpty((string?)control.Attribute("name")))
            .Select(control => new SourceContactExportField((string)control.Attribute("name")!,
                (string?)control.Attribute("caption") ?? "", control.Name.LocalName, (string?)control.Attribute("value") ?? ""))
            .ToList();
        // Maximized is true only for the exact attribute text "true", so "True" or "1" give false.
        var form = new SourceContactExportForm((string?)export.form.Attribute("caption") ?? "",
            (string?)export.form.Attribute("description") ?? "", (string?)export.form.Attribute("name") ?? "",
            (string?)export.form.Descendants("button").FirstOrDefault()?.Attribute("onclick") ?? "",
            Number("width", ref export), Number("height", ref export),
            (string?)export.form.Attribute("maximized") == "true", fields);
        // The script path only swaps the extension: "dir/plugin.xml" gives "dir/plugin.pas".
        return new SourceExportDefinition(Id, form.Title, [new SourceExportTable(Table, "", true)], "csv", "",
            manifest, Path.ChangeExtension(manifest, ".pas"), RalroRen.Web.Modules.PluginInstallationHooks.Fingerprint(path), null!)
        {
            ContactForm = form
        };
    }

    /// <summary>
    /// Accepts only whole numbers from 1 to 10000. For example, "800" gives 800, while "0", "abc"
    /// and "20000" each give null.
    /// </summary>
    private static int? Number(string name, ref Export export)
    {
        var value = (string?)export.form.Attribute(name);
        if (!int.TryParse(value, out var number) || number <= 0 || number > 10000)
            return null;
        return number;
    }

    private struct Export
    {
        public XElement form;
    }
}
