/*
 * Fills the date-progress columns of a preview grid by evaluating each progress expression against
 * the row's date inputs. Dependency names are resolved to column positions once and reused for
 * every row. Warnings for progress columns with unavailable inputs are collected during the pass
 * and written into the column warnings only after all rows are processed.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private async Task MaterializeNavigationProgressColumnsAsync(
        DbConnection c, DbTransaction tx, ConnectionInfo info,
        NavigationItem item, SourceListRow sourceRow, RowPreview data, CancellationToken token)
    {
        // There is nothing to compute without a source projection or progress definitions, so the
        // grid is left untouched.
        if (item.SourceProjection == null || item.SourceProjection.DateProgress.Count == 0) return;
        var source = item.SourceProjection;
        var resolved = new Dictionary<string, int>();
        // This is a case-insensitive map from column name to column position, and TryAdd keeps the
        // earliest position when a name repeats.
        var indices = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var (column, index) in data.Columns.Select((column, index) => (column, index)))
            indices.TryAdd(column, index);
        var plans = new Dictionary<string, Dictionary<string, int>>();
        var warnings = new Dictionary<string, string>();
        // Resolves a dependency name to a column position. It tries the cache first, then the
        // alias target, then the last dot-separated segment (for example "t.Start" matches column
        // "Start"). Last, it looks for a single alias whose key ends in the name and whose target
        // is a non-progress column. Zero or several candidates raise a 422 error.
        int Index(SourceDateProgress progress, string name)
        {
            if (resolved.TryGetValue(name, out var existing)) return existing;
            var original = name;
            if (source.Aliases.TryGetValue(name, out var canonical)) name = canonical;
            if (indices.TryGetValue(name, out var found) || indices.TryGetValue(name.Split('.')[^1], out found))
                return resolved[original] = found;
            var native = source.Aliases
                .Where(pair => !source.DateProgress.ContainsKey(pair.Value) &&
                    pair.Key.Split('.')[^1].Equals(original, StringComparison.OrdinalIgnoreCase) &&
                    indices.ContainsKey(pair.Value))
                .Select(pair => indices[pair.Value]).Distinct().ToArray();
            if (native.Length == 1) return resolved[original] = native[0];
            throw new ApiException(422, "navigation_progress_dependency", native.Length > 1 ?
                $"Postęp czasu {progress.Name}: niejednoznaczne pole {original}." :
                $"Postęp czasu {progress.Name}: brakuje pola {original}.");
        }
        IReadOnlyList<object> Materialize(IReadOnlyList<object> row)
        {
            var updated = row.ToArray();
            foreach (var (name, progress) in source.DateProgress)
            {
                // Progress columns that are missing from the grid, already warned, or have a
                // warned dependency name keep their original cell values.
                if (!indices.TryGetValue(name, out var target) ||
                    data.ColumnWarnings.ContainsKey(name) ||
                    progress.Dependencies.Any(data.ColumnWarnings.ContainsKey)) continue;
                // Progress expressions are resolved once per grid.
                if (!plans.TryGetValue(name, out var inputs))
                    plans[name] = inputs = progress.Dependencies.ToDictionary(
                        n => n.Split('.')[^1], n => Index(progress, n), StringComparer.OrdinalIgnoreCase);
                // Checks warnings on the resolved column names, which can differ from the
                // dependency names after alias resolution.
                if (inputs.Values.Any(index => data.ColumnWarnings.ContainsKey(data.Columns[index])))
                {
                    updated[target] = null;
                    warnings[name] = $"Postęp czasu {progress.Name}: niedostępne pole daty. Sprawdź " +
                        "ostrzeżenia kolumn źródłowych.";
                    continue;
                }
                // The callback reads each reference through the plan's last-segment key from the
                // unmodified row, evaluates against today's date, and stores invariant-culture
                // text.
                updated[target] = progress.Evaluate(
                    reference => row[inputs[reference]], DateTime.Today)
                    .ToString(CultureInfo.InvariantCulture);
            }
            return updated;
        }
        for (var index = 0; index < data.Rows.Count; index++)
            data.Rows[index] = Materialize(data.Rows[index]);
        // Applied after the loop so that every row is checked against the same set of warnings.
        foreach (var (name, warning) in warnings)
            data.ColumnWarnings[name] = warning;
    }
}
