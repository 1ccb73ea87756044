/*
 * Loads the embedded JSON scenario catalog and validates it, throwing on the first bad entry. The
 * other helpers take what Read returns: Find picks a scenario by source and routine, Current
 * checks a file against its recorded SHA-256, and Arguments converts a case's JSON values.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RalroRen.Web.Modules;

namespace RalroRen.Web.Tools;

public static class ApplicationTestScenarios
{
    public const string Resource = "ApplicationTestScenarios.json";

    public static IReadOnlyList<ApplicationScenario> Read()
    {
        using var stream = typeof(ApplicationTestScenarios).Assembly.GetManifestResourceStream(Resource)
            ?? throw new InvalidOperationException("Brak katalogu scenariuszy testowych.");
        // Unknown JSON properties make deserialization throw rather than being dropped.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };
        var items = JsonSerializer.Deserialize<ApplicationScenario[]>(stream, options) ?? [];
        // The whole catalog is rejected if it has over 64 entries or repeats a source and routine
        // pair, compared ignoring case.
        if (items.Length > 64 || items.GroupBy(c => c.Source + "|" + c.Routine, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1)) throw new InvalidOperationException("Nieprawidłowy katalog scenariuszy.");
        foreach (var scenario in items)
        {
            // Source must be a relative .pas path of at most 300 characters with no "." or ".."
            // segments. The hash must be 64 hex digits. Each scenario needs 1 to 8 cases, each
            // with at most 6 scalar arguments.
            var bad = string.IsNullOrWhiteSpace(scenario.Id) || scenario.Source.Length > 300 || Path.IsPathRooted(scenario.Source) || scenario.Source.Split('/', '\\').Any(p => p is "." or "..") || !scenario.Source.EndsWith(".pas", StringComparison.OrdinalIgnoreCase) || scenario.SourceSha256.Length != 64 || !scenario.SourceSha256.All(Uri.IsHexDigit) || scenario.Cases.Length is < 1 or > 8 || scenario.Cases.Any(c => c.Arguments.Length > 6 || c.Arguments.Any(a => a.ValueKind is not (JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)) || c.Expected.Length > 1000);
            if (bad) throw new InvalidOperationException("Nieprawidłowy scenariusz: " + scenario.Id);
        }
        return items;
    }

    /// <summary>
    /// Only the query's backslashes are normalised, so "a\b.pas" matches a catalog entry "a/b.pas".
    /// </summary>
    public static ApplicationScenario? Find(IReadOnlyList<ApplicationScenario> scenarios, string source, string routine) => scenarios.SingleOrDefault(s => s.Source.Equals(source.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase) && s.Routine.Equals(routine, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// ToHexString returns uppercase, so the comparison ignores case.
    /// </summary>
    public static bool Current(ApplicationScenario scenario, string path) => Convert.ToHexString(SHA256.HashData(ModuleFiles.ReadBytes(path, 50_000_000))).Equals(scenario.SourceSha256, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any change to a case's arguments or expectations yields a different version string.
    /// </summary>
    public static string ExpectationVersion(ApplicationScenario scenario) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(scenario.Cases))));

    public static object?[] Arguments(ApplicationScenarioCase sample) => sample.Arguments.Select(a => a.ValueKind switch { JsonValueKind.String => (object?)a.GetString(), JsonValueKind.Number => a.GetDecimal(), JsonValueKind.True => true, JsonValueKind.False => false, _ => throw new InvalidOperationException("Niedozwolony argument scenariusza.") }).ToArray();
}
