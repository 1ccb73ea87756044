/*
 * Builds, from configuration, the selected legacy program (deserialized from JSON) and a version
 * string, with path and license context attached but kept out of JSON. TryInvoke resolves named
 * host calls in a fixed order: Paths answers first, then license-backed id and series calls, then
 * program name, version and series calls. Unknown names, or license calls made without a license,
 * return false. Bad arguments or missing data raise a PascalRuntimeException carrying an
 * "unsupported_host_call" diagnostic.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Programs;

/// <summary>
/// Zapewnia wersję i wybrany program w kontekście aplikacji webowej.
/// </summary>
public sealed record PascalProgramInfo(
    LegacyProgram? Program,
    string Version)
{
    /// <summary>
    /// Configuration key whose value is the JSON form of the selected LegacyProgram.
    /// </summary>
    public const string SelectionKey = "SelectedProgramMetadata";

    /// <summary>Wersja buildu zapisana w metadanych zestawu.</summary>
    public static string BuildVersion { get; } = typeof(PascalProgramInfo).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(attribute => attribute.Key == "LegacyProgramVersion")?
        .Value ?? "";

    [JsonIgnore]
    internal SourceApplicationPaths Paths { get; init; } = SourceApplicationPaths.Default;

    [JsonIgnore]
    internal LicenseStatus? License { get; init; }

    internal static PascalProgramInfo FromConfiguration(
        IConfiguration configuration,
        LicenseStatus license)
    {
        // The with-copy keeps Program, Version and Paths from the other overload and only adds
        // License.
        return FromConfiguration(configuration) with { License = license };
    }

    public static PascalProgramInfo FromConfiguration(
        IConfiguration configuration,
        string? version = null)
    {
        // A null configuration or an empty value leaves Program null.
        string? serialized = configuration?[SelectionKey];
        LegacyProgram? program = string.IsNullOrEmpty(serialized)
            ? null
            : JsonSerializer.Deserialize<LegacyProgram>(serialized);

        // Version precedence is the explicit argument, then the configured value, then
        // BuildVersion. With neither argument nor key it falls to BuildVersion, which is "" when
        // the assembly attribute is absent.
        return new PascalProgramInfo(program, version ?? configuration?["LegacyProgramVersion"] ?? BuildVersion)
        {
            Paths = configuration is null
                ? SourceApplicationPaths.Default
                : new SourceApplicationPaths(configuration),
        };
    }

    public bool TryInvoke(
        string name,
        IReadOnlyList<object?> args,
        out object? value)
    {
        // Paths gets the first chance, so a name it handles never reaches the cases below.
        if (Paths.TryInvoke(name, args, out value))
        {
            return true;
        }
        // Set before any false return, so the out value is always defined.
        value = PascalNil.Instance;

        switch (name.ToLowerInvariant())
        {
            case "getidprogram" or "getprogramserie":
                if (args.Count != 0) throw Unsupported("Funkcja wymaga wywołania bez argumentów.");
                // With no license attached, the call is reported as unhandled rather than as an
                // error.
                if (License is null) return false;
                if (!License.CanUse) throw Unsupported("Brak aktywnej licencji w kontekście programu.");
                // Product is formatted invariantly, so 42 becomes "42".
                value = name.ToLowerInvariant() == "getidprogram"
                    ? License.Product.ToString(CultureInfo.InvariantCulture)
                    : License.Series;
                return true;
            case "getprogramname" or "getprogramversion" or "seriaprogramu":
                break;
            default:
                return false;
        }
        if (args.Count != 0) throw Unsupported("Funkcja wymaga wywołania bez argumentów.");
        // Checked before the version test, so the series works even when Version is empty.
        if (name.ToLowerInvariant() == "seriaprogramu")
        {
            if (Program is null) throw Unsupported("Brak wybranego programu z katalogu ai.ini.");
            value = Program.Series;
            return true;
        }
        if (Version.Length == 0)
        {
            throw Unsupported("Brak wersji programu w formacie starego hosta.");
        }
        if (name.ToLowerInvariant() == "getprogramversion")
        {
            value = Version;
        }
        else
        {
            if (Program is null) throw Unsupported("Brak wybranego programu z katalogu ai.ini.");
            // For Name "A", Title "B", Series 3 and Version "1.2", this gives "A B 3 v1.2".
            value = $"{Program.Name} {Program.Title} {Program.Series.ToString(CultureInfo.InvariantCulture)} v{Version}";
        }
        return true;
    }

    private static PascalRuntimeException Unsupported(string detail)
    {
        // Wraps the single detail message in one diagnostic under the "unsupported_host_call"
        // code.
        return new PascalRuntimeException([
            new PascalDiagnostic(
                "unsupported_host_call",
                detail,
                0,
                0,
                null,
                null,
                null),
        ], null);
    }
}
