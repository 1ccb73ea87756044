/*
 * Exposes a column's fixed list of choices to Pascal scripts as three read-only host objects: the
 * list (Count and integer indexing), each indexed item, and that item's two-line Strings view,
 * holding internal value then caption. Indexing goes through Index, which accepts any value whose
 * invariant text is a whole number, and then Require, which bounds it. Every rejected operation
 * raises the same Failure diagnostic. Contracts publishes member signatures by Pascal type name.
 */
using System.Globalization;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>Read-only Pascal adapter over a column's list of choices.</summary>
public sealed class PascalColumnCombo(IReadOnlyList<LegacyFieldChoice> choices) : IPascalHostObject
{
    private IReadOnlyList<LegacyFieldChoice> _choices = choices;

    public string PascalType => "TColumnComboItems";

    /// <summary>Locates an internal value, ignoring case and surrounding whitespace.</summary>
    public int IndexOf(string value)
    {
        // Blank input never matches, even a blank choice. Otherwise the first choice whose trimmed
        // value equals the trimmed input wins, so duplicates resolve to the lower index.
        if (value.Trim().Length == 0) return -1;
        for (var index = 0; index < _choices.Count; index++)
            if (string.Equals(_choices[index].Value.Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase)) return index;
        return -1;
    }

    /// <summary>Reads an internal value by integer index.</summary>
    public string ValueAt(object index)
    {
        // An index of -1 yields an empty string, so a miss from IndexOf can be passed straight
        // back. Any other out-of-range or fractional index, such as 1.5, throws.
        var position = Index(index);
        return position != -1 ? _choices[Require(position, _choices.Count)].Value : "";
    }

    public object? GetMember(string name) => name.Equals("Count", StringComparison.OrdinalIgnoreCase) ? _choices.Count : throw Failure();
    /// <summary>
    /// Exactly one index is allowed: items[0] wraps the first choice in an Item, while items[0, 0]
    /// or an index equal to Count throws.
    /// </summary>
    public object? GetIndex(IReadOnlyList<object?> indexes) =>
        indexes.Count == 1 ? new Item(_choices[Require(Index(indexes[0]), _choices.Count)]) : throw Failure();
    public void SetMember(string name, object? value) => throw Failure();
    public void SetIndex(IReadOnlyList<object?> indexes, object? value) => throw Failure();
    public object? InvokeMember(string name, IReadOnlyList<object?> arguments) => throw Failure();

    /// <summary>
    /// The value is parsed from its invariant string form, so ints, decimals and numeric text
    /// behave alike. For example, "2" and 2.0 both give 2, while "2.5", "abc" or a value beyond the
    /// int range throws.
    /// </summary>
    private static int Index(object? value)
    {
        if (!decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Number,
            CultureInfo.InvariantCulture, out var index) || index != decimal.Truncate(index) ||
            index < int.MinValue || index > int.MaxValue) throw Failure();
        return (int)index;
    }

    private static int Require(int index, int count) => index < 0 || index >= count ? throw Failure() : index;

    private static PascalRuntimeException Failure() => new([new PascalDiagnostic("host_column_combo",
        "Nieobsługiwana operacja lub indeks źródłowej listy wyboru.")]);

    /// <summary>
    /// Keys ignore case and match the PascalType values returned by the adapters in this class.
    /// </summary>
    public static IReadOnlyDictionary<string, PascalHostObjectSignature> Contracts { get; } = new Dictionary<string, PascalHostObjectSignature>(StringComparer.OrdinalIgnoreCase)
    {
        ["TColumnComboItems"] = new(new Dictionary<string, PascalHostMemberSignature> { ["Count"] = new("integer", 0, 0, true, false, false), ["Add"] = new("TColumnComboItem", 0, 0, true, false, true), ["Clear"] = new("void", 0, 0, true, false, true), ["Delete"] = new("void", 1, 1, true, false, true) }, "TColumnComboItem", false),
        ["TColumnComboItem"] = new(new Dictionary<string, PascalHostMemberSignature> { ["Strings"] = new("TColumnComboStrings", 0, 0, true, false, false) }, null, false),
        ["TColumnComboStrings"] = new(new Dictionary<string, PascalHostMemberSignature> { ["Count"] = new("integer", 0, 0, true, false, false), ["Text"] = new("string", 0, 0, true, true, false), ["Strings"] = new("TColumnComboStrings", 0, 0, true, false, false), ["Add"] = new("integer", 1, 1, true, false, true), ["Clear"] = new("void", 0, 0, true, false, true), ["Delete"] = new("void", 1, 1, true, false, true) }, "string", true)
    };
    private sealed class Item(LegacyFieldChoice choice) : IPascalHostObject
    {
        public string PascalType => "TColumnComboItem";
        public object? GetMember(string name) => name.Equals("Strings", StringComparison.OrdinalIgnoreCase) ? new Strings(choice) : throw Failure();
        public void SetMember(string name, object? value) => throw Failure();
        public object? GetIndex(IReadOnlyList<object?> indexes) => throw Failure();
        public void SetIndex(IReadOnlyList<object?> indexes, object? value) => throw Failure();
        public object? InvokeMember(string name, IReadOnlyList<object?> arguments) => throw Failure();
    }

    private sealed class Strings(LegacyFieldChoice choice) : IPascalHostObject
    {
        public string PascalType => "TColumnComboStrings";
        /// <summary>
        /// Lowercasing the name makes lookup case-insensitive. Text for value "A" and caption
        /// "Alpha" is "A\r\nAlpha\r\n".
        /// </summary>
        public object? GetMember(string name) => name.ToLowerInvariant() switch
        {
            "count" => 2,
            "text" => choice.Value + "\r\n" + choice.Caption + "\r\n",
            "strings" => this,
            _ => throw Failure()
        };
        /// <summary>
        /// Index 0 is the value and 1 the caption; Require with a count of 2 rejects any other
        /// index.
        /// </summary>
        public object? GetIndex(IReadOnlyList<object?> indexes) => indexes.Count == 1
            ? (Require(Index(indexes[0]), 2) == 0 ? choice.Value : choice.Caption)
            : throw Failure();
        public void SetMember(string name, object? value) => throw Failure();
        public void SetIndex(IReadOnlyList<object?> indexes, object? value) => throw Failure();
        public object? InvokeMember(string name, IReadOnlyList<object?> arguments) => throw Failure();
    }
}
