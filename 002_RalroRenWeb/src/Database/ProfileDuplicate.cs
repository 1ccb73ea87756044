/*
 * Emulates a narrow script host for duplicating one db_connections row and naming the copy. Invoke
 * accepts DuplicateRow for the configured source id, then a single Insert whose helper object
 * records a name, plus GetValue queries that read the new row's name back. The calls must come in
 * order: DuplicateRow sets _duplicated, which Insert and GetValue require; on the insert object,
 * Add must come before Execute, and Free blocks any later call. Execute with the new id stores the
 * name in Caption. Every other call shape throws a 422 ApiException.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Database;

// Emuluje kopiowanie wiersza db_connections i obsługuje dokładnie trzy polecenia zdarzenia Duplikuj.
internal sealed class ProfileDuplicate
{
    private const string Table = "db_connections";
    private readonly string _sourceId;
    private readonly string _nextId;
    private readonly int _nextNumeric;
    private readonly string _sourceCaption;
    /// <summary>
    /// Set by the first matching DuplicateRow, so a second DuplicateRow is refused.
    /// </summary>
    private bool _duplicated;
    /// <summary>
    /// Non-null after the first Insert, which keeps any further Insert from matching.
    /// </summary>
    private CaptionInsert? _insert;

    public ProfileDuplicate(int sourceId, int nextId, string sourceCaption)
    {
        _sourceId = sourceId.ToString(CultureInfo.InvariantCulture);
        _nextNumeric = nextId;
        _nextId = nextId.ToString(CultureInfo.InvariantCulture);
        _sourceCaption = sourceCaption;
        // The selection holds only the source row id.
        Selection = new SourceListSelectionTree([_sourceId]);
    }
    internal string? Caption { get; private set; }
    internal SourceListSelectionTree Selection { get; }
    internal object Invoke(string name, IReadOnlyList<object?> args)
    {
        switch (name.ToLowerInvariant())
        {
            // Arguments are compared by their invariant-culture text, so an integer 7 and the
            // string "7" both match source id 7.
            case "duplicaterow" when !_duplicated && args.Count == 2 && Text(args[0]) == Table && Text(args[1]) == _sourceId:
                _duplicated = true;
                // The new id goes back as a decimal, e.g. nextId 42 yields 42m.
                return (decimal)_nextNumeric;
            case "insert" when _duplicated && _insert is null && args.Count == 1 && Text(args[0]) == Table:
                return _insert = new CaptionInsert(this);
            // The query matches case-insensitively after trimming and collapsing whitespace, so
            // "select  name from db_connections\n where id=42" matches when the new id is 42. The
            // result is the source caption, not the name stored by Execute.
            case "getvalue" when _duplicated && args.Count == 2 && Text(args[1]) == "0"
                && CaptionQuery().Equals(Regex.Replace(Text(args[0]).Trim(), @"\s+", " "), StringComparison.OrdinalIgnoreCase):
                return _sourceCaption;
            default:
                throw Unsupported();
        }
    }
    private static string Text(object? value) =>
        Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    // Zapytanie używa identyfikatora nadanego przez DuplicateRow.
    private string CaptionQuery() =>
        "SELECT name FROM " + Table + " WHERE id=" + _nextId;
    private static ApiException Unsupported() => new(
        422,
        "profile_duplicate_scope",
        "Skrypt może zduplikować tylko wybrane połączenie i nadać nazwę nowej kopii.");
    /// <summary>
    /// Insert object handed to the script; it shares the owner's new id and writes the owner's
    /// Caption.
    /// </summary>
    private sealed class CaptionInsert(ProfileDuplicate owner) : IPascalHostObject
    {
        private string? _name;
        private bool _freed;
        public string PascalType => "TInsert";
        public object InvokeMember(string name, IReadOnlyList<object?> args)
        {
            // After Free, every member call fails, including a second Free.
            if (_freed) throw Unsupported();
            switch (name.ToLowerInvariant())
            {
                // Only one Add is accepted: column "name" with both type arguments "varchar". The
                // fourth argument becomes the caption text.
                case "add" when _name is null && args.Count == 4 && Text(args[0]) == "name"
                    && Text(args[1]) == "varchar" && Text(args[2]) == "varchar":
                    _name = Text(args[3]);
                    return "";
                // Runs once. It needs a prior Add, a Caption still unset, and the argument equal
                // to the new id.
                case "execute" when _name is not null && owner.Caption is null
                    && args.Count == 1 && Text(args[0]) == owner._nextId:
                    owner.Caption = _name;
                    return decimal.Parse(owner._nextId, CultureInfo.InvariantCulture);
                case "free" when args.Count == 0:
                    _freed = true;
                    return PascalNil.Instance;
                default:
                    throw Unsupported();
            }
        }
        public object GetMember(string name) => throw Unsupported();
        public void SetMember(string name, object? value) => throw Unsupported();
        public object GetIndex(IReadOnlyList<object?> indexes) => throw Unsupported();
        public void SetIndex(IReadOnlyList<object?> indexes, object? value) => throw Unsupported();
    }
}
