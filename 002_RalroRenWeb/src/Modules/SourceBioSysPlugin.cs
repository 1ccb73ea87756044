/*
 * Exposes a BioSys import plugin through two endpoints: GET returns the form text when the plugin
 * is available, and POST runs it. LoadCurrent needs a configured import scope and a usable,
 * writable license before Load checks the installed plugin.xml manifest and plugin.pas script and
 * derives a revision hash from them. RunAsync compares the client's revision and scope with that
 * hash. It then runs the script's hook with a host that accepts one BioSYS_IO call, and only after
 * that performs the database import. Most structural mismatches raise the same 422 validation
 * error from DefinitionChanged.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Modules;

internal sealed record BioSysPluginForm(string Menu, string Title, string Description, string Button, string Scope, string Revision);

internal sealed class SourceBioSysPlugin(BioSysPluginForm form, PascalPreparedScript script)
{
    /// <summary>
    /// Host functions the prepared script is allowed to call, looked up case-insensitively;
    /// PluginHost below answers these calls at run time.
    /// </summary>
    private static readonly PascalHostCapabilities Capabilities = new()
    {
        Functions = new Dictionary<string, PascalHostFunctionSignature>(StringComparer.OrdinalIgnoreCase)
        {
            ["BioSYS_IO"] = new("string", 0, 0, true),
            ["sm"] = new("string", 1, 1, true)
        }
    };
    private const string Hook = "test", Import = "BioSYS_IO";
    internal BioSysPluginForm Form => form;

    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/plugins/biosys", async (FormCatalog catalog, PluginInstallations installations,
            PascalRuntime runtime, DatabaseSession database, LicenseService licenses, ErrorJournal journal, CancellationToken ct) =>
        {
            SourceBioSysPlugin? plugin = await LoadCurrent(catalog, installations, runtime, database, licenses, journal, ct);
            return Results.Json(new { Form = plugin?.Form });
        });
        app.MapPost("/api/plugins/biosys", async (BioSysPluginRequest request, FormCatalog catalog, PluginInstallations installations,
            PascalRuntime runtime, DatabaseSession database, LicenseService licenses, ErrorJournal journal, CancellationToken ct) =>
        {
            // A null from LoadCurrent (no scope, unusable or read-only license, plugin not
            // installed, or plugin.pas missing) turns into a 403 here, not the 422 used for a
            // changed definition.
            SourceBioSysPlugin? plugin = await LoadCurrent(catalog, installations, runtime, database, licenses, journal, ct)
                ?? throw new ApiException(403, "biosys_plugin_unavailable", "Wtyczka BioSys wymaga instalacji i skonfigurowanego czytnika dla bieżącej bazy.") { IsValidation = true };
            int inserted = await plugin.RunAsync(request, database, ct);
            return Results.Json(new { Inserted = inserted });
        });
    }

    internal static SourceBioSysPlugin? Load(string root, int program, string scope,
        PluginInstallations installations, PascalRuntime runtime, ErrorJournal? journal = null)
    {
        InstalledPluginSource? installed = installations.FindInstalled(root, program, "BioSYS");
        if (installed is null) return null;
        XDocument? manifest = PluginInstallationHooks.ReadManifest(Path.Combine(installed.Directory, "plugin.xml"),
            out string definition, installed.ManifestHash);
        // The manifest must be readable and its root element must be named root; anything else
        // counts as a changed definition.
        XElement form = manifest?.Root is { Name.LocalName: "root" } ? manifest.Root : throw DefinitionChanged();
        // One requires exactly one match, so a duplicated menu entry or form is rejected just like
        // a missing one.
        XElement trigger = One(form.Elements("menu").SelectMany(element => element.Elements("menu"))
            .Where(element => (string?)element.Attribute("code") == "showForm:UruchomFunkcje"));
        XElement pascalForm = One(form.Elements("forms").SelectMany(element => element.Elements("form"))
            .Where(element => (string?)element.Attribute("name") == "UruchomFunkcje"));
        XElement button = One(pascalForm.Descendants("button").Where(element => (string?)element.Attribute("onclick") == Hook));
        if ((string?)One(pascalForm.Elements("script")).Attribute("src") != "plugin.pas") throw DefinitionChanged();
        string file = Path.Combine(installed.Directory, "plugin.pas");
        if (!ModuleFiles.Exists(file))
        {
            journal?.RecordMissingPlugin("plugins/BioSYS/plugin.pas", "plugins/biosys");
            return null;
        }
        // When an .mts file sits next to plugin.pas, that file's attributes are checked instead,
        // and a reparse point such as a symbolic link rejects the plugin.
        string preferred = Path.ChangeExtension(file, ".mts");
        if ((File.GetAttributes(File.Exists(preferred) ? preferred : file) & FileAttributes.ReparsePoint) != 0)
            throw DefinitionChanged();
        // Only the test hook is requested, so the check below fails if the script lacks it, gives
        // it arguments, or declares it outside the unit named plugin.
        PascalPreparedScript script = runtime.ForModuleRoot(root).WithHostCapabilities(Capabilities).Prepare(file, [Hook]);
        if (!script.Analysis.IsSupported || !script.HookSignatures.TryGetValue(Hook, out var signature)
            || signature.ArgumentCount != 0 || !signature.UnitName.Equals("plugin", StringComparison.OrdinalIgnoreCase))
            throw DefinitionChanged();
        // The revision is the hex SHA-256 of the manifest text plus the per-file source hashes,
        // sorted by file name case-insensitively so dictionary order cannot change it; editing the
        // manifest or any source file yields a new revision.
        string revision = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { Manifest = definition,
            Sources = script.SourceHashes.OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase) })));
        return new(new BioSysPluginForm(Text(trigger, "caption"), Text(pascalForm, "title"), Text(pascalForm, "description"),
            Text(button, "caption"), scope, revision), script);
    }

    internal async Task<int> RunAsync(BioSysPluginRequest request, DatabaseSession database, CancellationToken ct)
    {
        // A form loaded before the plugin or the scope changed no longer matches and is refused.
        if (request.Revision != form.Revision || request.Scope != form.Scope) throw DefinitionChanged();
        PluginHost host = new();
        PascalExecutionResult result = await script.ExecuteAsync(Hook, new(new Dictionary<string, string>(), "0", "", "biosys-plugin")
        {
            Host = host,
            Cancellation = ct
        }, []);
        // The hook must have run, must have called BioSYS_IO (the host refuses a second call), and
        // must not return "false" in any letter case; only then does the import start.
        if (!result.HookFound || !host.Requested || result.Result.Equals("false", StringComparison.OrdinalIgnoreCase))
            throw DefinitionChanged();
        // The request scope is safe to pass on here because it was compared with form.Scope at the
        // start.
        return await database.ImportBioSysManuallyAsync(new(request.Scope, false), ct);
    }

    internal static async Task<SourceBioSysPlugin?> LoadCurrent(FormCatalog catalog, PluginInstallations installations, PascalRuntime runtime,
        DatabaseSession database, LicenseService licenses, ErrorJournal journal, CancellationToken ct)
    {
        BioSysManualImportOptions options = await database.GetBioSysManualImportOptionsAsync(ct);
        if (options.Scope is null) return null;
        LicenseStatus license = await licenses.StatusAsync(ct, false);
        return license.CanUse && !license.ReadOnly ? Load(catalog.ScriptRoot, license.Product, options.Scope, installations, runtime, journal) : null;
    }

    private static XElement One(IEnumerable<XElement> elements)
    {
        // Take(2) stops after two elements, which is enough to tell one match from several; three
        // matches still give length 2 and throw.
        XElement[] matches = elements.Take(2).ToArray();
        return matches.Length == 1 ? matches[0] : throw DefinitionChanged();
    }

    private static string Text(XElement element, string attribute)
    {
        string? text = (string?)element.Attribute(attribute);
        // Missing, empty, or longer-than-256-character attributes all throw.
        return text is { Length: > 0 and <= 256 } ? text : throw DefinitionChanged();
    }

    private static ApiException DefinitionChanged() => new(422, "biosys_plugin_source",
        "Manifest, skrypt lub sesja wtyczki BioSys zmieniły się. Otwórz ponownie menu Dodatki.") { IsValidation = true };

    /// <summary>
    /// Created fresh for each run, so Requested records whether this execution asked for the
    /// import.
    /// </summary>
    private sealed class PluginHost : IPascalHost
    {
        internal bool Requested { get; private set; }
        /// <summary>
        /// Reading any host global aborts the run.
        /// </summary>
        public object? GetGlobal(string name) => throw DefinitionChanged();
        public object? Invoke(string name, IReadOnlyList<object?> arguments)
        {
            // sm with one argument always returns an empty string and may be called any number of
            // times.
            if (name.Equals("sm", StringComparison.OrdinalIgnoreCase) && arguments.Count == 1) return "";
            // Any other function name, BioSYS_IO called with arguments, or a second BioSYS_IO call
            // aborts the run.
            if (!name.Equals(Import, StringComparison.OrdinalIgnoreCase) || arguments.Count != 0 || Requested) throw DefinitionChanged();
            Requested = true;
            return "";
        }
    }
}
