/*
 * Serves HTTP endpoints that list, read and change the .tpl templates of enabled modules, and that
 * launch a local Windows editor for a few known style and message paths. Every request first
 * passes the edition check in License. List, Load and Change give DatabaseSession a delegate that
 * resolves assets, not an already resolved value. Assets scans the script and merged roots and
 * keeps modules that pass the program selection, the license, the config checks and the
 * reparse-point checks, yielding each template key once. ReadOriginal returns a template's decoded
 * text plus a SHA-256 hex version, and Change expects a version of that same 64-character length.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Printing;
using RalroRen.Web.Programs;
using Microsoft.AspNetCore.Http.Features;

namespace RalroRen.Web.Tools;

internal sealed class SourceTemplateEditor
{
    /// <summary>
    /// Caps both the character count and the UTF-8 byte count of saved content in Change, and the
    /// bytes read in ReadOriginal; the Invalid message reports it as 2 MB.
    /// </summary>
    internal const int MaximumBytes = 2_000_000;
    internal const int MaximumRequestBytes = 12_008_192;
    private readonly IConfiguration configuration;
    private readonly FormCatalog formCatalog;
    private readonly ProgramSelection programSelection;
    private readonly LicenseService licenseService;
    private readonly DatabaseSession databaseSession;
    private readonly LocalDesktopPreferences desktopPreferences;

    public SourceTemplateEditor(
        IConfiguration config,
        FormCatalog forms,
        ProgramSelection programs,
        LicenseService licenses,
        DatabaseSession database,
        LocalDesktopPreferences desktop)
    {
        configuration = config;
        formCatalog = forms;
        programSelection = programs;
        licenseService = licenses;
        databaseSession = database;
        desktopPreferences = desktop;
    }

    /// <summary>
    /// Local launching needs Windows and available desktop preferences; a missing or false
    /// LanRemoteSession setting reads as false, so it does not block.
    /// </summary>
    private bool CanOpenFiles =>
        OperatingSystem.IsWindows() &&
        desktopPreferences.Available &&
        configuration.GetValue<bool>("LanRemoteSession") != true;

    /// <summary>
    /// All four routes share one prefix; the document GET takes scope, module, file and an optional
    /// id from the query string.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        var group = app.MapGroup("/api/tools/template-editor");
        group.MapGet("", async (
            SourceTemplateEditor editor,
            CancellationToken ct) => Results.Json(await editor.List(ct)));
        group.MapGet("/document", async (
            string scope,
            string module,
            string file,
            long? id,
            SourceTemplateEditor editor,
            CancellationToken ct) => Results.Json(await editor.Load(scope, module, file, id, ct)));
        group.MapPost("/document", async (
            SourceTemplateChange change,
            SourceTemplateEditor editor,
            CancellationToken ct) => Results.Json(await editor.Change(change, ct)));
        // Returns 204 on success, while failures surface as the ApiException thrown by OpenFile.
        group.MapPost("/local-file", async (
            SourceTemplateFile request,
            SourceTemplateEditor editor,
            CancellationToken ct) =>
        {
            await editor.OpenFile(request, ct);
            return Results.NoContent();
        });
    }

    private async Task<SourceTemplateListing> List(CancellationToken ct)
    {
        var license = await License(ct);
        var listing = await databaseSession.ListSourceTemplatesAsync(
            configuration,
            () => Assets(license).ToArray(),
            license,
            ct);
        // The flag is overwritten here, so a listing only offers local files when the license can
        // also write.
        return listing with { CanOpenFiles = CanOpenFiles && license.CanWrite };
    }

    /// <summary>
    /// The write check runs before the platform check, so a read-only license gets the read-only
    /// failure even where local opening is impossible.
    /// </summary>
    private async Task OpenFile(SourceTemplateFile request, CancellationToken ct)
    {
        var license = await License(ct);
        if (!license.CanWrite)
        {
            throw LicenseService.ReadOnlyFailure(null);
        }

        if (!CanOpenFiles)
        {
            throw new ApiException(403, "template_editor_local",
                "Inne pliki można otworzyć na stanowisku z Meteoryt Desktop.", null);
        }

        await databaseSession.OpenSourceTemplateFileAsync(
            request.Scope,
            () => OpenKnownFile(request.Kind),
            ct);
    }

    private void OpenKnownFile(string kind)
    {
        // When signed modules are required, style.css is refused and only userstyle.css stays
        // editable locally.
        if (kind == "style" && configuration.GetValue<bool>("EncryptedModulesRequired"))
        {
            throw new ApiException(403, "template_editor_local",
                "Plik style.css należy do podpisanego pakietu. " +
                "Własny arkusz otworzysz przez pozycję userstyle.css.", null);
        }

        var directory = Path.Combine(formCatalog.ScriptRoot, "data");
        // Only "messages" names a directory; the other kinds name files, and any unknown kind
        // becomes a 400 through Invalid.
        var directoryTarget = kind == "messages";
        var target = kind switch
        {
            "style" => Path.Combine(directory, "style.css"),
            "user-style" => LegacyUserPrintStyle.FilePath(configuration),
            "messages" => Path.Combine(directory, "tpl"),
            _ => throw Invalid()
        };
        var parent = Path.GetDirectoryName(target)!;
        // Direct treats missing paths as acceptable, so user-style passes even if its file or
        // folder does not exist yet, while style must exist as a file and messages as a directory.
        if (!Path.IsPathFullyQualified(target) || !Direct(parent) || !Direct(target) ||
            (kind == "style" && !File.Exists(target)) ||
            (directoryTarget && !Directory.Exists(target)))
        {
            throw new ApiException(404, "template_editor_local",
                "Wybrany plik lub katalog jest niedostępny w tej instalacji.", null);
        }

        // Explorer opens the messages folder; Notepad from the system directory opens either file.
        var app = directoryTarget
            ? Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.Windows), "explorer.exe")
            : Path.Combine(Environment.SystemDirectory, "notepad.exe");
        // With shell execute off and the path added through ArgumentList, the target is passed as
        // one argument rather than parsed by a shell.
        var info = new ProcessStartInfo(app)
        {
            UseShellExecute = false
        };
        info.ArgumentList.Add(target);
        try
        {
            if (kind == "user-style")
            {
                // The user style folder may not exist yet, so it is created right before Notepad
                // is started on the file.
                Directory.CreateDirectory(parent);
            }
            // The process handle is released at once; the request does not wait for the editor to
            // close.
            Process.Start(info)?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or IOException or UnauthorizedAccessException)
        {
            throw new ApiException(422, "template_editor_local",
                "Nie udało się otworzyć pliku w systemie Windows.", ex);
        }
    }

    private async Task<SourceTemplateDocument> Load(
        string scope,
        string module,
        string file,
        long? id,
        CancellationToken ct)
    {
        // Reading needs only the edition check, not write rights.
        var license = await License(ct);
        return await databaseSession.ReadSourceTemplateAsync(
            scope,
            () => Asset(license, module, file),
            id,
            ct);
    }

    private async Task<SourceTemplateDocument> Change(
        SourceTemplateChange change,
        CancellationToken ct)
    {
        var license = await License(ct);
        if (!license.CanWrite)
        {
            throw LicenseService.ReadOnlyFailure(null);
        }

        // 64 characters is the length of a hex SHA-256 string, as ReadOriginal produces: 32 bytes,
        // two hex digits each.
        if (change.Action is not ("save" or "copy" or "delete" or "restore") ||
            change.Version is not { Length: 64 })
        {
            throw Invalid();
        }

        // Only save and copy carry a name and content; delete and restore skip these checks.
        if (change.Action is "save" or "copy")
        {
            var name = change.Name?.Trim();
            // The character count is checked before the byte count as a cheaper reject, because
            // more characters than MaximumBytes always means more bytes. For example, 1,000,000
            // two-byte characters give exactly 2,000,000 bytes and pass, while one more fails.
            if (string.IsNullOrEmpty(name) || name.Length > 200 ||
                name.Any(char.IsControl) || change.Content is null ||
                change.Content.Length > MaximumBytes ||
                change.Content.Contains('\0') ||
                Encoding.UTF8.GetByteCount(change.Content) > MaximumBytes)
            {
                throw Invalid();
            }

            // The trimmed name replaces the submitted one, so trailing spaces never reach storage.
            change = change with { Name = name };
        }

        return await databaseSession.ChangeSourceTemplateAsync(
            configuration,
            () => Asset(license, change.Module, change.File),
            change,
            ct);
    }

    private async Task<LicenseStatus> License(CancellationToken ct)
    {
        var license = await licenseService.StatusAsync(ct, false);
        // Edition 2 or higher is required unless the license is a developer one; for example,
        // edition 1 without the developer flag is rejected with 403.
        if (!license.CanUse ||
            (license.EffectiveEdition < 2 && !license.Developer))
        {
            throw new ApiException(403, "template_editor_license",
                "Edytor szablonów wymaga licencji Professional lub wyższej.", null);
        }

        return license;
    }

    private SourceTemplateAsset Asset(LicenseStatus license, string module, string file)
    {
        // Both parts are validated before Assets combines module into a path.
        if (!FormCatalog.ValidIdentifier(module) || !TemplateName(file))
        {
            throw Invalid();
        }

        // The first case-insensitive match wins, and the script root is scanned before the merged
        // root.
        return Assets(license, module)
                .FirstOrDefault(asset => asset.File.Equals(
                    file,
                    StringComparison.OrdinalIgnoreCase)) ??
            throw new ApiException(404, "template_editor_source",
                "Nie znaleziono pliku w katalogu szablonów bieżącego programu.", null);
    }

    /// <summary>
    /// A lazy iterator, so work happens only as the caller enumerates; keys suppresses later
    /// duplicates regardless of case.
    /// </summary>
    private IEnumerable<SourceTemplateAsset> Assets(
        LicenseStatus license,
        string? onlyModule = null)
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Distinct keeps the scan from running twice when both roots are the same path.
        foreach (var root in new[] { formCatalog.ScriptRoot, formCatalog.MergedRoot }.Distinct(
            StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(root) || !Direct(root))
            {
                continue;
            }

            // A single module comes from the request, the selection's schema modules are used when
            // selection is enabled, and otherwise every subdirectory of the root is scanned.
            var entries = onlyModule is null
                ? programSelection.Enabled
                    ? programSelection.SchemaModules(license).Select(module => Path.Combine(root, module))
                    : Directory.EnumerateDirectories(root)
                : [Path.Combine(root, onlyModule)];
            foreach (var module in entries)
            {
                var name = Path.GetFileName(module);
                if (!FormCatalog.ValidIdentifier(name) ||
                    !programSelection.ContainsModule(name) ||
                    !programSelection.AllowsModule(name, license, true) ||
                    !Directory.Exists(module) || !Direct(module))
                {
                    continue;
                }

                var config = Path.Combine(module, "config.xml");
                // Neither config.xml nor its .mtl sibling may be a reparse point, and ModuleFiles
                // must report the config as present.
                if (!Direct(config) || !Direct(Path.ChangeExtension(config, ".mtl")) ||
                    !ModuleFiles.Exists(config))
                {
                    continue;
                }

                var tpl = Path.Combine(module, "tpl");
                if (!Directory.Exists(tpl) || !Direct(tpl))
                {
                    continue;
                }

                var templates = Directory.EnumerateFiles(tpl, "*.tpl")
                    .Where(path => TemplateName(Path.GetFileName(path)) && Direct(path))
                    .ToArray();
                // Modules without a valid template are left out of the listing entirely.
                if (templates.Length == 0)
                {
                    continue;
                }

                // The caption falls back to the folder name, then uses the root caption, else the
                // first table's caption.
                var caption = name;
                try
                {
                    var document = ModuleFiles.ReadXml(config).Root;
                    var title = (string?)document?.Attribute("caption") ??
                        (string?)document?.Element("tables")
                            ?.Element("table")?.Attribute("caption");
                    if (!string.IsNullOrWhiteSpace(title))
                    {
                        caption = title;
                    }
                }
                catch (Exception ex) when (ex is IOException or
                    InvalidDataException or UnauthorizedAccessException or
                    System.Xml.XmlException)
                {
                }

                foreach (var path in templates)
                {
                    var asset = new SourceTemplateAsset(
                        name,
                        caption,
                        Path.GetFileName(path),
                        path);
                    // Keys over 200 characters are dropped, as are any already yielded from an
                    // earlier root.
                    if (asset.Key.Length <= 200 && keys.Add(asset.Key))
                    {
                        yield return asset;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Length above 4 leaves at least one character before ".tpl": ".tpl" fails, and "a.tpl"
    /// passes; a leading dot and path separators are rejected too.
    /// </summary>
    private static bool TemplateName(string? file) =>
        file is { Length: > 4 and <= 196 } && file[0] != '.' &&
        file.EndsWith(".tpl", StringComparison.OrdinalIgnoreCase) &&
        !file.Any(c => char.IsControl(c) || c is '/' or '\\' or ':') &&
        file.IndexOfAny(Path.GetInvalidFileNameChars()) == -1;

    /// <summary>
    /// Paths that do not exist count as direct; existing ones must not carry the reparse-point
    /// attribute used by symlinks and junctions.
    /// </summary>
    private static bool Direct(string path) =>
        (!File.Exists(path) && !Directory.Exists(path)) ||
        (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;

    /// <summary>
    /// The version is the uppercase hex SHA-256 of the raw bytes, not of the decoded text.
    /// </summary>
    internal static (string Content, string Version) ReadOriginal(SourceTemplateAsset asset)
    {
        if (!Direct(asset.Path) || !File.Exists(asset.Path))
        {
            throw new ApiException(404, "template_editor_source",
                "Oryginalny plik szablonu nie jest dostępny.", null);
        }

        try
        {
            var bytes = ModuleFiles.ReadBytes(asset.Path, MaximumBytes);
            return (
                LegacyTemplateText.Decode(bytes),
                Convert.ToHexString(SHA256.HashData(bytes)));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or
            UnauthorizedAccessException or DecoderFallbackException)
        {
            // Size, format, access and decoding failures all map to 422.
            throw new ApiException(422, "template_editor_read",
                "Nie udało się odczytać szablonu .tpl. " +
                "Sprawdź rozmiar, kodowanie i dostęp do pliku.", ex);
        }
    }

    /// <summary>
    /// Shared 400 error for every bad template name, content, action or kind.
    /// </summary>
    private static ApiException Invalid() => new(400, "template_editor_input",
        "Sprawdź nazwę i treść szablonu. Nazwa może mieć do 200 znaków, " +
        "a treść do 2 MB.", null);

    /// <summary>
    /// Scope goes to DatabaseSession, while Kind selects the path in OpenKnownFile.
    /// </summary>
    private sealed record SourceTemplateFile(
        string Scope,
        string Kind);
}

/// <summary>
/// Deserialization fails on any JSON property not declared here.
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(
    System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record SqlCaptureRequest(
    string ConnectionId,
    bool Enabled);

/// <summary>
/// Omitted fields default to read mode, unconfirmed, and a limit of 200; unknown properties are
/// rejected.
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(
    System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record SqlExecuteRequest(
    string ConnectionId,
    string Sql,
    string Mode = "read",
    bool Confirmed = false,
    int Limit = 200);
