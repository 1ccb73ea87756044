namespace RalroRen.Web.Database;

// Programmer-facing diagnostic for missing service resources.
public sealed record ApiResourceDiagnostic(
    string ConfigurationKey,
    string Directory,
    bool DirectoryExists,
    IReadOnlyList<string> ExpectedFiles,
    string Hint,
    int? ProgramId = null);
