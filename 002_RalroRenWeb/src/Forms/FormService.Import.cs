/*
 * Defines the request shape for applying saved form data templates and the rules for importing a
 * directory's subfolders as new records. SourceDirectoryImport gates the feature on the license.
 * It parses a navigation item's configuration into a path field, a title field and a title
 * template. It then lists the immediate subfolders, with titles built from that template.
 * DirectoryImportResult carries the outcome back.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

/// <summary>
/// Unknown JSON properties make deserialization fail instead of being silently dropped.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record FormDataTemplateRequest(
  string SessionId,
  string? TemplateId = null,
  string? Revision = null,
  string? Name = null,
  Dictionary<string, string?>? Values = null,
  Dictionary<string, string?>? CurrentValues = null,
  bool FillEmpty = true,
  int Offset = 0);

internal sealed record SourceDirectoryImport(string PathField, string TitleField, string TitleTemplate)
{
  /// <summary>
  /// Trial licenses qualify regardless of edition; other modes need effective edition 4 or higher,
  /// and read-only licenses never qualify.
  /// </summary>
  internal static bool Allowed(LicenseStatus license) => license.CanUse
    && !license.ReadOnly
    && (license.Mode == "trial" || LegacyLicensePolicy.EffectiveEdition(license) >= 4);

  internal static SourceDirectoryImport? Read(NavigationItem item)
  {
    if (!item.Supported || item.NavigateOnly || !FormCatalog.ValidIdentifier(item.Table)
      || item.Table.StartsWith("view_", StringComparison.OrdinalIgnoreCase)
      || !item.Actions.Contains("add")
      || !item.FilterAttributes.TryGetValue("importdirectoriessupport", out var configuration))
    {
      return null;
    }

    // Splitting into at most three parts keeps later semicolons in the template, so
    // "dir;title;%name% (a;b)" yields template "%name% (a;b)".
    var parts = configuration.Split(';', 3, StringSplitOptions.TrimEntries);
    if (parts is not [{ } path, { } title, { } template] || !FormCatalog.ValidIdentifier(path)
      || !FormCatalog.ValidIdentifier(title) || path.Equals(title, StringComparison.OrdinalIgnoreCase)
      || path.Equals("id", StringComparison.OrdinalIgnoreCase) || title.Equals("id", StringComparison.OrdinalIgnoreCase)
      || template.Length > 1000 || template.Any(char.IsControl))
    {
      return null;
    }

    // An empty template falls back to the bare folder name.
    return new SourceDirectoryImport(path, title, template.Length == 0 ? "%name%" : template);
  }

  internal IReadOnlyList<(string Path, string VisibleTitle)> ReadChildren(string directory, CancellationToken ct)
  {
    try
    {
      var result = new List<(string Path, string VisibleTitle)>();
      foreach (var path in Directory.EnumerateDirectories(Path.GetFullPath(directory)))
      {
        ct.ThrowIfCancellationRequested();
        var name = Path.GetFileName(path);
        if (name.StartsWith('.'))
        {
          continue;
        }

        // The check runs before adding, so exactly 500 visible subfolders pass and a 501st fails.
        if (result.Count == 500)
        {
          throw new ApiException(422, "directory_import_limit",
            "Wybierz folder zawierający do 500 bezpośrednich podfolderów.");
        }

        // A single regex pass substitutes both tokens, so a folder name containing "%path%" is not
        // expanded again.
        var title = Regex.Replace(TitleTemplate, "%name%|%path%", match => match.Value == "%name%" ? name : path);
        result.Add((path, title));
      }

      // Enumeration order is not guaranteed, so results are sorted case-insensitively by full
      // path.
      result.Sort((left, right) => StringComparer.OrdinalIgnoreCase.Compare(left.Path, right.Path));
      return result;
    }
    catch (Exception exception)
    when (exception is IOException or UnauthorizedAccessException or ArgumentException)
    {
      // Only I/O, access and path-argument failures are mapped here; cancellation and the limit
      // error propagate unchanged.
      throw new ApiException(422, "directory_import_read", "Nie można odczytać podfolderów z wybranego katalogu.");
    }
  }
}

public sealed record DirectoryImportResult(bool Cancelled, int Count);
