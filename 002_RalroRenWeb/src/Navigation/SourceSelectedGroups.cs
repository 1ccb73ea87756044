/*
 * Returns the selected group ids as one semicolon-separated string in tree order. ReadAsync hands
 * the filtering to SourceGroups.FilterAsync, and its callback formats the groups and selection, so
 * the result stays empty if the callback never runs.
 */
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Navigation;

internal static class SourceSelectedGroups
{
    internal static async Task<string> ReadAsync(System.Data.Common.DbConnection c,
        System.Data.Common.DbTransaction? tx, ConnectionInfo info, DatabaseSession database,
        NavigationItem list,
        IReadOnlyDictionary<string, NavigationPanelValue> panels, CancellationToken ct)
    {
        var result = "";
        await SourceGroups.FilterAsync(c, tx, info, database, list, panels, ct,
            (state, selected) => result = Format(state.Groups, selected), true);
        return result;
    }

    internal static string Format(IReadOnlyList<SourceGroup> groups, IReadOnlyList<string> selected)
    {
        var byParent = groups.ToLookup(group => group.ParentId, StringComparer.Ordinal);
        var ordered = new List<string>(groups.Count);
        var visited = new HashSet<string>(StringComparer.Ordinal);
        // Walks the tree depth-first with an explicit stack. Each group is listed before its
        // children.
        void Branch(SourceGroup root)
        {
            var pending = new Stack<SourceGroup>();
            pending.Push(root);
            while (pending.TryPop(out var group))
            {
                // The visited set skips groups already listed, which keeps shared or cyclic parent
                // links from repeating ids or looping forever.
                if (!visited.Add(group.Id)) continue;
                ordered.Add(group.Id);
                // Children are pushed in reverse so they pop in their original order.
                foreach (var child in byParent[group.Id].Reverse()) pending.Push(child);
            }
        }
        foreach (var root in byParent["0"]) Branch(root);
        // Groups not reachable from a parent id of "0" are then walked as extra roots in list
        // order. For groups A(parent 0), B(parent A), C(parent 0) with selection [C, B], the order
        // is A, B, C and the result is "B;C". Selected ids that are not among the groups are
        // dropped.
        foreach (var group in groups) Branch(group);
        var chosen = selected.ToHashSet(StringComparer.Ordinal);
        var result = new StringBuilder();
        var any = false;
        for (var index = 0; index < ordered.Count; index++)
            if (chosen.Contains(ordered[index])) { if (any) result.Append(';'); result.Append(ordered[index]); any = true; }
        return result.ToString();
    }
}
