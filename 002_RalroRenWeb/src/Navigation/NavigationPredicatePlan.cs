/*
 * Immutable records carrying a SQL predicate with its named parameters and columns, plus init-only
 * metadata set through object initializers.
 */
using System.Runtime.CompilerServices;

namespace RalroRen.Web.Navigation;

public sealed record NavigationParameter(string Name, object? Value);

public sealed record NavigationPredicatePlan(
    string Sql,
    IReadOnlyList<NavigationParameter> Parameters,
    IReadOnlyList<string> Columns)
{
    public bool ContextBound { get; init; }
    public IReadOnlyList<string> SourceTables { get; init; } = Array.Empty<string>();
    public IReadOnlySet<string> SourcePrimaryTables { get; init; } = new HashSet<string>();
    internal bool HasYearFilter { get; init; }
    /// <summary>
    /// Defaults to an empty string, unlike FlatValues, which stays null unless set.
    /// </summary>
    internal string FlatPredicate { get; init; } = "";
    internal IReadOnlyDictionary<string, object?>? FlatValues { get; init; }
}
