/*
 * Exposes a sales table to Pascal scripts as a TVirtualStringTree host object. Scripts can only
 * set focus, read the selection count, get the first node and rebuild the selection from it.
 * Validate checks the incoming view, and the object then keeps its own set of selected ids. Each
 * successful command rewrites one JSON effect in the execution context's host values, and anything
 * else fails with a 409 conflict.
 */
using System.Collections.Frozen;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal sealed class SourceFormTableFocus(
    PascalExecutionContext context, FormTableFocusView view, string? firstId)
    : IPascalHostObject {
    internal const string Effect = "table:ActiveTreeFocus";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    internal static readonly PascalHostObjectSignature Contract = new(
        new Dictionary<string, PascalHostMemberSignature>(StringComparer.OrdinalIgnoreCase) {
            ["SetFocus"] = new("void", 0, 0, true, false, true),
            ["ClearSelection"] = new("void", 0, 0, true, false, true),
            ["SelectedCount"] = new("integer", 0, 0, true, false, false),
            ["GetFirst"] = new("PVirtualNode", 0, 1, true, false, true),
            ["AddToSelection"] = new("void", 1, 1, true, false, true)
        }, null, false);
    private readonly FirstNode first = new();
    private readonly HashSet<string> selection =
        new(view.SelectedIds, StringComparer.Ordinal);
    /// <summary>
    /// A random id created once per instance and sent with every effect, so all commands from one
    /// object share it.
    /// </summary>
    private readonly string token = Guid.NewGuid().ToString("N");
    private bool focus;
    private bool changed;

    /// <summary>
    /// Rejects a blank identity or one over 512 characters, a bad page token, a null list, more
    /// than 200 ids, or any null, invalid or duplicate id. The returned view holds its ids in a
    /// fresh array.
    /// </summary>
    internal static FormTableFocusView Validate(FormTableFocusView view) {
        if (string.IsNullOrWhiteSpace(view.SourceIdentity) ||
            view.SourceIdentity.Length > 512 ||
            !SourceListCellReferences.ValidToken(view.FirstCellPage) ||
            view.SelectedIds is null || view.SelectedIds.Count > 200 ||
            view.SelectedIds.Any(id => id is null ||
                !SourceListRow.ValidPhysical(id)) ||
            view.SelectedIds.Distinct(StringComparer.Ordinal).Count() !=
                view.SelectedIds.Count) throw Unavailable();
        return view with { SelectedIds = view.SelectedIds.ToArray() };
    }

    public string PascalType => "TVirtualStringTree";

    /// <summary>
    /// Only SelectedCount is a real property, and it is returned as a decimal. Any other name runs
    /// as a call with no arguments, so reading GetFirst also yields the node.
    /// </summary>
    public object GetMember(string name) =>
        name.Equals("SelectedCount", StringComparison.OrdinalIgnoreCase)
            ? (decimal)selection.Count
            : InvokeMember(name, []);

    public object GetIndex(IReadOnlyList<object?> indexes) =>
        throw Unavailable();

    public void SetMember(string name, object? value) => throw Unavailable();

    public void SetIndex(IReadOnlyList<object?> indexes, object? value) =>
        throw Unavailable();

    public object InvokeMember(
        string name, IReadOnlyList<object?> arguments) {
        switch (name.ToLowerInvariant()) {
            case "getfirst" when arguments.Count <= 1:
                SourceListSelectionTree.RequireFlat(arguments, 0);
                // This returns before the effect write, so getting the node changes nothing. It
                // gives nil when the view has no first row, and otherwise always the same node
                // instance.
                return firstId is null ? PascalNil.Instance : first;
            case "setfocus" when arguments.Count == 0:
                focus = true;
                break;
            case "clearselection" when arguments.Count == 0:
                changed = true;
                selection.Clear();
                break;
            // Only the exact node returned by GetFirst is accepted. Re-adding an id already in the
            // set leaves changed as it was.
            case "addtoselection" when arguments.Count == 1 &&
                    firstId is not null && ReferenceEquals(arguments[0], first):
                changed |= selection.Add(firstId);
                break;
            default:
                throw Unavailable();
        }
        // Writes the whole state so far. Example: with selected ids [a] and first id b,
        // ClearSelection then AddToSelection give ExpectedSelection [a], Selection [b] and Focus
        // false. If the selection never changed, Selection stays null.
        context.HostValues[Effect] = JsonSerializer.Serialize(
            new FocusCommand(
                token, view.SourceIdentity, view.FirstCellPage,
                view.SelectedIds,
                changed ? selection.ToArray() : null, focus), Json);
        return PascalNil.Instance;
    }

    internal static ApiException Unavailable() => new(409,
        "form_table_focus_scope",
        "Tabela sprzedaży zmieniła się lub nie jest dostępna w bieżącym oknie. Odśwież pozycje.",
        null);

    private sealed record FocusCommand(
        string Token,
        string SourceIdentity,
        string FirstCellPage,
        IReadOnlyList<string> ExpectedSelection,
        IReadOnlyList<string>? Selection,
        bool Focus);

    /// <summary>
    /// Opaque marker for the first row; every member throws, so scripts can only hand it back to
    /// AddToSelection.
    /// </summary>
    private sealed class FirstNode : IPascalHostObject {
        public string PascalType => "PVirtualNode";
        public object GetMember(string name) => throw Unavailable();
        public object GetIndex(IReadOnlyList<object?> indexes) =>
            throw Unavailable();
        public object InvokeMember(
            string name, IReadOnlyList<object?> arguments) =>
            throw Unavailable();
        public void SetMember(string name, object? value) =>
            throw Unavailable();
        public void SetIndex(IReadOnlyList<object?> indexes, object? value) =>
            throw Unavailable();
    }
}
