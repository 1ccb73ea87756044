/*
 * Builds category choices from a flat list of nodes, each captioned with the names on its path
 * from the top ancestor down, joined by " > ". The first pass checks every node and indexes it by
 * id, and the second pass follows parent links for each node. Bad input throws a 422 ApiException.
 */
namespace RalroRen.Web.Forms;

/// <summary>Buduje wartości kategorii z legacy drzewa wraz ze ścieżką od korzenia.</summary>
public static class SourceCategoryOptions
{
    /// <summary>Tworzy opcje dla wszystkich węzłów katalogu; opcjonalnie tylko ze ścieżką sięgającą korzenia.</summary>
    public static IReadOnlyList<LegacyFieldChoice> Build(IReadOnlyList<Node> nodes, bool requireRoot = false)
    {
        if (nodes.Count > 5000) throw Invalid("Katalog kategorii przekracza limit 5000 wpisów.");
        Dictionary<string, Node> byId = new(StringComparer.Ordinal);
        foreach (Node node in nodes)
        {
            // Ids must be positive, while a parent may be 0. TryAdd rejects duplicate ids.
            if (!long.TryParse(node.Id, out long id) || id <= 0 || !long.TryParse(node.Parent, out long parent) || parent < 0 || node.Name.Length > 1000
                || !byId.TryAdd(node.Id, node)) throw Invalid("Katalog ma nieprawidłowe lub powtórzone identyfikatory kategorii.");
        }
        List<LegacyFieldChoice> unsorted = new();
        foreach (Node node in nodes)
        {
            List<string> names = new();
            HashSet<string> seen = new(StringComparer.Ordinal);
            string cursor = node.Id;
            while (byId.TryGetValue(cursor, out Node? current))
            {
                // The walk ends at a parent id that is not in the map, such as "0". The seen set
                // catches cycles and caps the depth at 128.
                if (!seen.Add(cursor) || seen.Count > 128) throw Invalid("Drzewo kategorii zawiera cykl lub przekracza limit głębokości.");
                names.Add(current.Name);
                cursor = current.Parent;
            }
            // With requireRoot, a node is dropped when its chain ends at a missing parent other
            // than "0".
            if (requireRoot && cursor != "0") continue;
            // Names are collected from the leaf upward. For example, leaf "B" under top node "A"
            // becomes "A > B".
            names.Reverse();
            string caption = string.Join(" > ", names);
            if (caption.Length > 4000) throw Invalid("Ścieżka kategorii przekracza limit etykiety.");
            unsorted.Add(new(node.Id, caption, false));
        }
        // Equal captions are ordered by id so the result order stays stable.
        return unsorted.OrderBy(choice => choice.Caption, StringComparer.CurrentCulture).ThenBy(choice => choice.Value, StringComparer.Ordinal).ToArray();
    }
    private static RalroRen.Web.Database.ApiException Invalid(string message) => new(422, "field_options_category", message, null);
    /// <summary>Reprezentuje jeden węzeł drzewa kategorii.</summary>
    public sealed record Node(string Id, string Parent, string Name);
}
