/*
 * Holds one source search result: status, root unit and source, counts, and problems.
 */
namespace RalroRen.Web.Pascal;

public sealed record PascalSourceSearch(string Status, string? RootUnit, string? RootSource,
    int SourceCount, IReadOnlyList<string> CheckedSources, IReadOnlyList<string> ImportProblems);
