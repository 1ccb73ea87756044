/*
 * Implements a Pascal TStringList host object over one private list of strings. Scripts reach it
 * through member names matched case-insensitively, and every read, write or call other than Free
 * fails once the list has been freed. Limits on item count and string length are checked before
 * the list changes. Name/value pairs are items split at the first separator character. The Values,
 * Strings, Names and ValueFromIndex accessors read and write the owner's list directly, and a
 * static contract table describes each member's type and argument counts.
 */
using System.Globalization;
using System.Text;

namespace RalroRen.Web.Pascal;

public sealed class PascalStringList : IPascalHostObject
{
	/// <summary>
	/// Maximum item count. Add, ReplaceItems and SetItems enforce it, and new Values pairs go
	/// through Add, so they are held to it too.
	/// </summary>
	private const int ItemLimit = 50000;
	/// <summary>
	/// Maximum length of one string, also applied to whole Text, DelimitedText and CommaText input
	/// before it is split.
	/// </summary>
	private const int TextLimit = 500000;
	private readonly List<string> _items = [];
	/// <summary>
	/// _freed is set only by Free. _caseSensitive governs Sort, IndexOf and name lookups, while
	/// _strictDelimiter is read only when DelimitedText is parsed.
	/// </summary>
	private bool _freed, _caseSensitive, _strictDelimiter;
	private char _delimiter = ',', _quote = '"', _nameValueSeparator = '=';
	public string PascalType => "TStringList";
	/// <summary>
	/// Null means never assigned, and WriteBom then reads as true.
	/// </summary>
	internal bool? ExportWriteBom { get; set; }

	public object GetMember(string name)
	{
		EnsureLive();
		// Numbers come back as decimal. Text ends every item with CRLF, so ["a","b"] gives
		// "a\r\nb\r\n".
		return name.ToLowerInvariant() switch
		{
			"count" => (decimal)_items.Count,
			"text" => _items.Count == 0 ? "" : string.Join("\r\n", _items) + "\r\n",
			"delimiter" => _delimiter.ToString(),
			"quotechar" => _quote.ToString(),
			"namevalueseparator" => _nameValueSeparator.ToString(),
			"casesensitive" => _caseSensitive,
			"strictdelimiter" => _strictDelimiter,
			"delimitedtext" => FormatDelimited(_delimiter),
			"commatext" => FormatDelimited(','),
			"writebom" => ExportWriteBom ?? true,
			"values" => new Indexed(this, "Values"),
			"strings" => new Indexed(this, "Strings"),
			"names" => new Indexed(this, "Names"),
			"valuefromindex" => new Indexed(this, "ValueFromIndex"),
			_ => throw new ArgumentException("Nieznana właściwość TStringList.")
		};
	}

	public void SetMember(string name, object? value)
	{
		EnsureLive();
		switch (name.ToLowerInvariant())
		{
			// A null value throws the same InvalidCastException as a non-boolean one.
			case "writebom": ExportWriteBom = (bool)(value ?? throw new InvalidCastException()); break;
			// Empty text clears the list; a final newline must not create an empty line.
			case "text":
			{
				string text = PascalEvaluator.Text(value);
				CheckText(text);
				// Example: "a\r\nb\rc\n" becomes "a\nb\nc\n" and splits into ["a","b","c",""].
				// Only one trailing empty entry is dropped, so "a\n\n" keeps ["a",""].
				var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n').ToList();
				if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
				ReplaceItems(lines);
				break;
			}
			case "delimiter": _delimiter = Character(value); break;
			case "quotechar": _quote = Character(value); break;
			case "namevalueseparator": _nameValueSeparator = Character(value); break;
			case "casesensitive": _caseSensitive = (bool)(value ?? throw new InvalidCastException()); break;
			case "strictdelimiter": _strictDelimiter = (bool)(value ?? throw new InvalidCastException()); break;
			// DelimitedText uses the current Delimiter and StrictDelimiter, while CommaText always
			// uses a comma and non-strict parsing; both use the current QuoteChar.
			case "delimitedtext": ReplaceItems(ParseDelimited(PascalEvaluator.Text(value), _delimiter, _strictDelimiter)); break;
			case "commatext": ReplaceItems(ParseDelimited(PascalEvaluator.Text(value), ',', false)); break;
			default: throw new ArgumentException("Właściwość TStringList nie jest zapisywalna.");
		}
	}

	public object InvokeMember(string name, IReadOnlyList<object?> arguments)
	{
		// Free is safe to call more than once.
		if (name.Equals("Free", StringComparison.OrdinalIgnoreCase)) { _items.Clear(); _freed = true; return ""; }
		EnsureLive();
		switch (name.ToLowerInvariant())
		{
			case "add":
			{
				string value = PascalEvaluator.Text(arguments[0]);
				// Checking the count before adding keeps Count at or below ItemLimit. The return
				// value is the new item's index.
				CheckText(value); if (_items.Count >= ItemLimit) throw new ArgumentException("Przekroczono limit TStringList.");
				_items.Add(value); return (decimal)(_items.Count - 1);
			}
			case "clear": _items.Clear(); return "";
			// An index outside the list makes RemoveAt throw ArgumentOutOfRangeException.
			case "delete": _items.RemoveAt(Index(arguments[0])); return "";
			case "sort": _items.Sort(Comparer()); return "";
			// IndexOf honours CaseSensitive.
			case "indexof": return (decimal)_items.FindIndex(item => Comparer().Equals(item, PascalEvaluator.Text(arguments[0])));
			// Returns -1 when no item has that name.
			case "indexofname": return (decimal)NameIndex(PascalEvaluator.Text(arguments[0]));
			default: throw new ArgumentException("Nieznana metoda TStringList.");
		}
	}

	/// <summary>
	/// Replaces the items with the given texts, under the same limits as Add.
	/// </summary>
	internal void SetItems(IEnumerable<string> items)
	{
		EnsureLive();
		// The input is enumerated once and fully checked before the list is cleared, so a failure
		// leaves the old items in place.
		var values = items.ToList();
		foreach (var value in values) CheckText(value);
		if (values.Count > ItemLimit) throw new ArgumentException("Przekroczono limit TStringList.");
		_items.Clear();
		_items.AddRange(values);
	}

	/// <summary>
	/// Default indexer, equivalent to Strings[i].
	/// </summary>
	public object GetIndex(IReadOnlyList<object?> indexes) { EnsureLive(); OneIndex(indexes); return _items[Index(indexes[0])]; }
	public void SetIndex(IReadOnlyList<object?> indexes, object? value)
	{
		EnsureLive(); OneIndex(indexes);
		string text = PascalEvaluator.Text(value);
		CheckText(text);
		_items[Index(indexes[0])] = text;
	}

	// Returns the raw name portion of a stored item; items without a separator
	// have no name.
	private string Name(int index)
	{
		string item = _items[index];
		// Only the first separator splits the item, so "a=b=c" has name "a".
		int cut = item.IndexOf(_nameValueSeparator);
		return cut < 0 ? "" : item[..cut];
	}

	private string Value(int index)
	{
		string item = _items[index];
		// "a=b=c" has value "b=c", and an item without a separator has value "".
		int cut = item.IndexOf(_nameValueSeparator);
		return cut < 0 ? "" : item[(cut + 1)..];
	}

	private int NameIndex(string name)
	{
		StringComparison comparison = _caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
		for (int i = 0; i < _items.Count; i++)
		{
			ReadOnlySpan<char> item = _items[i];
			int cut = item.IndexOf(_nameValueSeparator);
			// An item without a separator has cut -1 and never matches. Without CaseSensitive,
			// "KEY" matches the item "key=1".
			if (cut == name.Length && item[..cut].Equals(name, comparison)) return i;
		}
		return -1;
	}

	private StringComparer Comparer() => _caseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
	private void EnsureLive() { if (_freed) throw new ArgumentException("TStringList został zwolniony."); }
	private static void CheckText(string text) { if (text.Length > TextLimit) throw new ArgumentException("Przekroczono limit tekstu TStringList."); }
	/// <summary>
	/// The text must be exactly one character long; anything else throws InvalidCastException.
	/// </summary>
	private static char Character(object? value) { string s = PascalEvaluator.Text(value); if (s == null || s.Length != 1) throw new InvalidCastException(); return s[0]; }
	/// <summary>
	/// 2.0 is accepted and 2.5 throws. A whole number outside the int range makes the cast throw
	/// OverflowException.
	/// </summary>
	private static int Index(object? value) { decimal d = Convert.ToDecimal(value, CultureInfo.InvariantCulture); if (d != decimal.Truncate(d)) throw new InvalidCastException(); return (int)d; }
	private static void OneIndex(IReadOnlyList<object?> indexes) { if (indexes.Count != 1) throw new ArgumentException("TStringList wymaga jednego indeksu."); }
	private void ReplaceItems(List<string> values)
	{
		// Item lengths are not checked here: callers have already checked the whole text, and
		// every parsed item is a piece of it.
		if (values.Count > ItemLimit) throw new ArgumentException("Przekroczono limit TStringList.");
		_items.Clear(); _items.AddRange(values);
	}
	/// <summary>
	/// Items containing the delimiter, the quote or whitespace are quoted, with inner quotes
	/// doubled. For example, he"y becomes "he""y" and a b becomes "a b", while an empty item stays
	/// empty.
	/// </summary>
	private string FormatDelimited(char delimiter) => string.Join(delimiter, _items.Select(item => item.Any(character => character == delimiter || character == _quote || char.IsWhiteSpace(character))
		? _quote + item.Replace(_quote.ToString(), new string(_quote, 2), StringComparison.Ordinal) + _quote
		: item));
	private List<string> ParseDelimited(string text, char delimiter, bool strict)
	{
		CheckText(text);
		var values = new List<string>();
		var current = new StringBuilder();
		bool quoted = false, started = false;
		for (int i = 0; i < text.Length; i++)
		{
			char ch = text[i];
			// Inside quotes, a doubled quote adds one quote character. Any other quote toggles
			// quoting even in mid-field, so a"b,c"d parses as the single field ab,cd.
			if (ch == _quote) { if (quoted && i + 1 < text.Length && text[i + 1] == _quote) { current.Append(ch); i++; } else quoted = !quoted; started = true; continue; }
			// In non-strict mode every character up to and including a space, control characters
			// among them, separates fields as the delimiter does.
			if (!quoted && (ch == delimiter || (!strict && ch <= ' ')))
			{
				// Non-strict parsing is whitespace-sensitive quirk, not synonym
				// for empty fields: runs of non-delimiter whitespace collapse.
				if (!started && ch != delimiter) continue;
				// Example: non-strict "a, b" gives ["a","b"] because the space after the comma is
				// skipped, but "a ,b" gives ["a","","b"] because the space ends "a" and the comma
				// then ends an empty field.
				values.Add(current.ToString()); current.Clear(); started = false; continue;
			}
			current.Append(ch);
			started = true;
		}
		// Throwing here comes before ReplaceItems, so the list keeps its old items.
		if (quoted) throw new ArgumentException("Niedomknięty tekst TStringList.");
		// A trailing delimiter adds a final empty field, so "a," gives ["a",""], and empty text
		// gives an empty list.
		if (started || (text.Length > 0 && text[^1] == delimiter)) values.Add(current.ToString());
		return values;
	}
	// Values["Name"], Names[i], ValueFromIndex[i] and Strings[i] share _items.
	private sealed class Indexed(PascalStringList owner, string kind) : IPascalHostObject
	{
		/// <summary>
		/// Yields the accessor type names used as keys in ObjectContracts, such as
		/// TStringListValues.
		/// </summary>
		public string PascalType => "TStringList" + kind;
		public object GetMember(string name) => throw new ArgumentException("Accessor TStringList nie ma właściwości.");
		public void SetMember(string name, object? value) => throw new ArgumentException("Accessor TStringList nie ma właściwości.");
		public object InvokeMember(string name, IReadOnlyList<object?> arguments) => throw new ArgumentException("Accessor TStringList nie ma metod.");
		public object GetIndex(IReadOnlyList<object?> indexes)
		{
			owner.EnsureLive(); OneIndex(indexes);
			// Values is indexed by name; the other kinds are indexed by integer position.
			if (kind == "Values")
			{
				int found = owner.NameIndex(PascalEvaluator.Text(indexes[0]));
				// A missing name reads as "".
				return found < 0 ? "" : owner.Value(found);
			}
			int slot = Index(indexes[0]);
			return kind switch { "Names" => owner.Name(slot), "ValueFromIndex" => owner.Value(slot), _ => owner._items[slot] };
		}
		public void SetIndex(IReadOnlyList<object?> indexes, object? rawValue)
		{
			owner.EnsureLive(); OneIndex(indexes);
			string value = PascalEvaluator.Text(rawValue);
			CheckText(value);
			if (kind == "Values")
			{
				string name = PascalEvaluator.Text(indexes[0]);
				CheckText(name);
				int found = owner.NameIndex(name);
				// Assigning an empty value deletes the pair, and deleting a missing name does
				// nothing.
				if (value.Length == 0) { if (found >= 0) owner._items.RemoveAt(found); return; }
				// The item is rebuilt from the name as written, so without CaseSensitive,
				// assigning Values["KEY"] over "key=1" stores "KEY=…".
				if (found >= 0) owner._items[found] = $"{name}{owner._nameValueSeparator}{value}";
				else owner.InvokeMember("Add", [$"{name}{owner._nameValueSeparator}{value}"]);
				return;
			}
			// The name part is kept. An item without a separator has an empty name, so assigning x
			// to "abc" gives "=x".
			if (kind == "ValueFromIndex") { int slot = Index(indexes[0]); owner._items[slot] = owner.Name(slot) + owner._nameValueSeparator + value; return; }
			if (kind == "Strings") { owner._items[Index(indexes[0])] = value; return; }
			// Only writes through Names reach this line.
			throw new ArgumentException("Names TStringList jest tylko do odczytu.");
		}
	}

	/// <summary>
	/// Keys are matched case-insensitively, as in the runtime dispatch. The four accessor entries
	/// carry the PascalType names that Indexed produces.
	/// </summary>
	public static IReadOnlyDictionary<string, PascalHostObjectSignature> ObjectContracts { get; } =
		new Dictionary<string, PascalHostObjectSignature>(StringComparer.OrdinalIgnoreCase)
		{
			["TStringList"] = new(
				new Dictionary<string, PascalHostMemberSignature>(StringComparer.OrdinalIgnoreCase)
				{
					["Count"] = new("integer", 0, 0, true, false, false),
					["Text"] = new("string", 0, 0, true, true, false),
					["DelimitedText"] = new("string", 0, 0, true, true, false),
					["CommaText"] = new("string", 0, 0, true, true, false),
					["Delimiter"] = new("char", 0, 0, true, true, false),
					["QuoteChar"] = new("char", 0, 0, true, true, false),
					["NameValueSeparator"] = new("char", 0, 0, true, true, false),
					["CaseSensitive"] = new("boolean", 0, 0, true, true, false),
					["StrictDelimiter"] = new("boolean", 0, 0, true, true, false),
					["WriteBom"] = new("boolean", 0, 0, true, true, false),
					["Values"] = new("TStringListValues", 0, 0, true, false, false),
					["Strings"] = new("TStringListStrings", 0, 0, true, false, false),
					["Names"] = new("TStringListNames", 0, 0, true, false, false),
					["ValueFromIndex"] = new("TStringListValueFromIndex", 0, 0, true, false, false),
					["Add"] = new("integer", 1, 1, false, false, true) { Effects = PascalNativeEffect.LocalState },
					["SaveToFile"] = new("void", 1, 2, false, false, true) { Effects = PascalNativeEffect.File },
					["LoadFromFile"] = new("void", 1, 1, false, false, true) { Effects = PascalNativeEffect.File },
					["Delete"] = new("void", 1, 1, false, false, true) { Effects = PascalNativeEffect.LocalState },
					["IndexOf"] = new("integer", 1, 1, false, false, true) { Effects = PascalNativeEffect.LocalState },
					["IndexOfName"] = new("integer", 1, 1, false, false, true) { Effects = PascalNativeEffect.LocalState },
					["Clear"] = new("void", 0, 0, false, false, true) { Effects = PascalNativeEffect.LocalState },
					["Sort"] = new("void", 0, 0, false, false, true) { Effects = PascalNativeEffect.LocalState },
					["Free"] = new("void", 0, 0, false, false, true) { Effects = PascalNativeEffect.LocalState }
				},
				"string",
				true),
			["TStringListValues"] = new(new Dictionary<string, PascalHostMemberSignature>(), "string", true),
			["TStringListStrings"] = new(new Dictionary<string, PascalHostMemberSignature>(), "string", true),
			["TStringListNames"] = new(new Dictionary<string, PascalHostMemberSignature>(), "string", false),
			["TStringListValueFromIndex"] = new(new Dictionary<string, PascalHostMemberSignature>(), "string", true)
		};
}
