/*
 * Reports "source_missing" diagnostics as short file-name messages that carry no host path. Other
 * diagnostics get a full location line.
 */
namespace RalroRen.Web.Pascal;

/// <summary>Structured "legacy code exists, but this .PAS file is absent" contract.</summary>
public static class PascalMissingSource
{
    public const string ApiCode = "pascal_file_missing";
    public const string NoticeKind = "pascal-file-missing";

    /// <summary>
    /// An empty list returns false, so the absence of diagnostics is never read as a missing file.
    /// </summary>
    public static bool OnlyMissing(IReadOnlyList<PascalDiagnostic> diagnostics) =>
        diagnostics.Count > 0 && diagnostics.All(diagnostic => diagnostic.Code == "source_missing");

    /// <summary>
    /// Keeps a message that already starts with "Brak pliku:". Otherwise it uses only the file name
    /// from SourcePath, or a generic line when there is no path. Duplicates are dropped and at most
    /// three lines are joined.
    /// </summary>
    public static string Message(IReadOnlyList<PascalDiagnostic> diagnostics) =>
        string.Join("\n", diagnostics.Select(diagnostic => diagnostic.Message.StartsWith("Brak pliku:", StringComparison.Ordinal)
            ? diagnostic.Message : string.IsNullOrWhiteSpace(diagnostic.SourcePath)
                ? "Brak pliku PAS." : "Brak pliku: " + Path.GetFileName(diagnostic.SourcePath))
            .Distinct(StringComparer.Ordinal).Take(3));

    /// <summary>Use for public diagnostic details; source_missing must not reveal a host path.</summary>
    public static string Describe(PascalDiagnostic diagnostic, string? fallback = null) =>
        diagnostic.Code == "source_missing" ? Message([diagnostic]) : (diagnostic.SourcePath ?? fallback ??
            diagnostic.UnitName) + ":" + diagnostic.Line + ":" + diagnostic.Column + " " +
            diagnostic.UnitName + "." + diagnostic.Routine + ": " + diagnostic.Message;
}
